/*
 * Holds one resource that is allocated to a planned appointment. It carries the user initials and
 * the descriptions shown for it, together with the plan, allocation, resource and state values
 * that AppointmentResources uses to find the entry and delete it.
 */
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Resources;

namespace dorrador.TalsaLor.Base.General
{
    public class AppointmentResource
    {
        private DynamicObject moDynamic;

        private string msUserInitials;
        private string msResourceDesc;
        private int mlResourceID;
        /// <summary>
        /// Backing value for lState; it holds the planning state of this resource.
        /// </summary>
        private Planning.wfEnumPlanningState mlResourceStateID;
        private string msAllocationDesc;
        private int mlPlanningAllocationID;
        private int mlPlanID;

        public Planning.wfEnumPlanningState lState
        {
            get { return mlResourceStateID; }
            set { mlResourceStateID = value; }
        }

        /// <summary>
        /// Identifies the allocation row inside a plan; bRemove(ClientInfo, AppointmentResource)
        /// matches entries on this value and passes it to Planning.bDelResource.
        /// </summary>
        public int lPlanningAllocationID
        {
            get
            {
                return mlPlanningAllocationID;
            }
            set
            {
                mlPlanningAllocationID = value;
            }
        }
        /// <summary>
        /// Plan the allocation belongs to; it is used to initialise Planning and to look up the
        /// linked task in tsTasks.
        /// </summary>
        public int lPlanID
        {
            get
            {
                return mlPlanID;
            }
            set
            {
                mlPlanID = value;
            }
        }
        /// <summary>
        /// Resource key compared by bExists and by bRemove(ClientInfo, int).
        /// </summary>
        public int lResourceID
        {
            get
            {
                return mlResourceID;
            }
            set
            {
                mlResourceID = value;
            }
        }         
        /// <summary>
        /// Used as the UserName filter when the resource's task rows are deleted.
        /// </summary>
        public string sUserInitials
        {
            get
            {
                return msUserInitials;
            }
            set
            {
                msUserInitials = value;
            }
        }
        public string sResourceDesc
        {
            get
            {
                return msResourceDesc;
            }
            set
            {
                msResourceDesc = value;
            }
        }        
        public string sAllocationDesc
        {
            get
            {
                return msAllocationDesc;
            }
            set
            {
                msAllocationDesc = value;
            }
        }
    }
}
