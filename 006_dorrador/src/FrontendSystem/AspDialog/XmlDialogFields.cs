/*
 * Keeps an ordered list of XmlDialogField objects in a Collection that is created on first use. It
 * supports inserting at a position, removing, counting and enumerating. bClear drops the
 * collection, so lCount reports 0 and the next bAdd or GetEnumerator builds a fresh one.
 */
using System;
using System.Runtime.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Collections;
namespace dorrador.FrontendSystem.AspDialog
{
    public class XmlDialogFields : IEnumerable
    {
        Collection mcolFields;

        [IndexerName("oItem")]
        public XmlDialogField this[int lIndex] { get { return (XmlDialogField)mcolFields.get_Item(lIndex); } }

        public int lCount() { if (mcolFields == null) return 0; else return mcolFields.Count(); }

        public bool bAdd(XmlDialogField oField, int lPos = -1)
        {
            if (mcolFields == null)
                mcolFields = new Collection();

            // A negative or beyond-count position appends; any other position is passed to the
            // collection as the insert position, with an empty key.
            if (lPos < 0 || lPos > mcolFields.Count())
                mcolFields.Add(oField);
            else
                mcolFields.Add(oField, "", lPos);
            return true;
        }

        public bool bRemove(int lIndex)
        {
            if (mcolFields == null) return false;
            else if (lIndex > mcolFields.Count()) return false;

            mcolFields.Remove(lIndex);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            if (mcolFields == null)
                mcolFields = new Collection();

            return mcolFields.GetEnumerator();
        }

        public bool bClear()
        {
            mcolFields = null;
            return true;
        }
    }
}
