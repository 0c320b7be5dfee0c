using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{



    /// <summary>
    /// Holds one user of a task; extra fields live in the lazily created dynamic member object.
    /// </summary>
    public class TaskUser
    {
        /// <summary>
		/// Object containing custom data.
		/// </summary>
		private DynamicObject moDynamic = null;

        /// <summary>
		/// Field for Property UserInitials.
		/// </summary>
		private string msUserInitials;


        /// <summary>
		/// Object containing custom data.
		/// </summary>
		public DynamicObject oMember
        {
            // Created on first access, so oMember never returns null.
            get
            {
                // Initialize the member object if it does not exist
                if (moDynamic == null)
                    moDynamic = new DynamicObject();

                return moDynamic;

            }	// get
        }


    }
}
