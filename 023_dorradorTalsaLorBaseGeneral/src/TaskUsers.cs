using dorrador.Sys.Tools;
using System.Collections;

namespace dorrador.TalsaLor.Base.General
{


    /// <summary>
    /// Position-based collection of TaskUser objects. The inner collection stays null until first
    /// use, and lCount reports 0 in that case.
    /// </summary>
    public class TaskUsers : IEnumerable
    {
        private Collection mcolPositions;



        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public TaskUser this[int lIndex]
        {
            get { return (TaskUser)mcolPositions[lIndex]; }
        }


        public int lCount()
        {

            if (mcolPositions == null)
                return 0;

            return mcolPositions.Count();
        }

        /// <summary>
        /// Add a TaskUser object to the collection.
        /// </summary>
        /// <param name="oTaskUser">The TaskUser object to add</param>
        /// <param name="lPos">Position where to add the TaskUser object.
        /// -1 means "add at the end".</param>
        /// <returns>True, if successful.</returns>
        public bool bAdd(TaskUser oTaskUser, int lPos = -1)
        {

            if (mcolPositions == null)
                mcolPositions = new Collection();

            // A negative or out-of-range position appends at the end, so bAdd always succeeds.
            if (lPos < 0 || lPos > mcolPositions.Count())
                mcolPositions.Add(oTaskUser);
            else
                mcolPositions.Add(oTaskUser, "", lPos);

            return true;

        }

        public bool bRemove(int lIndex)
        {

            if (mcolPositions == null)
                return false;

            // Only the upper bound is checked; the index is handed on to Remove unchanged.
            if (lIndex > mcolPositions.Count())
                return false;

            mcolPositions.Remove(lIndex);
            return true;

        }

        public IEnumerator GetEnumerator()
        {
            // Must be initialized here when the array is in PostAssign
            if (mcolPositions == null)
                mcolPositions = new Collection();

            return mcolPositions.GetEnumerator();
        }

        /// <summary>
        /// Drops the whole inner collection; the next bAdd or enumeration creates a new empty one.
        /// </summary>
        public bool bClear()
        {
            mcolPositions = null;
            return true;
        }
    }
}
