/*
 * Collects error entries in the order they are added, in one private list. bAdd and bAddErrObj
 * append to it and bClear empties it. The count and text readers filter by kind when a type is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.Sys.Data
{
    /// <summary>Error list of a session; callers read it after a false return.</summary>
    public class Errors
    {
        private readonly List<ErrorItem> moItems = new List<ErrorItem>();

        public bool bAdd(string sText) => bAdd(0, sText);

        /// <summary>
        /// Always returns true, so a caller can pass it straight on as a boolean result. Null text
        /// or source is stored as "", and the kind defaults to wfErrorTypeError (0).
        /// </summary>
        public bool bAdd(int lNumber, string sText, string sSource = "", PublicEnums.wfEnumErrorTypes nType = default(PublicEnums.wfEnumErrorTypes), int lLevel = 0)
        {
            moItems.Add(new ErrorItem { lNumber = lNumber, sText = sText ?? "", sSource = sSource ?? "", nType = nType, lLevel = lLevel });
            return true;
        }

        /// <summary>Adds an exception (message, source).</summary>
        public bool bAddErrObj(Exception oEx) => bAdd(oEx.HResult, oEx.Message, oEx.Source ?? "");

        public bool bClear() { moItems.Clear(); return true; }

        public int lCount() => moItems.Count;
        public int lCount(PublicEnums.wfEnumErrorTypes nType) => moItems.Count(o => o.nType == nType);

        /// <summary>
        /// The index is zero-based; an index outside 0..lCount()-1 throws.
        /// </summary>
        public ErrorItem oItem(int lIndex) => moItems[lIndex];

        /// <summary>All error texts, one a line.</summary>
        public string sErrText() => string.Join("\r\n", moItems.Select(o => o.sText));
        /// <summary>
        /// Gives an empty string when no entry has that kind.
        /// </summary>
        public string sErrText(PublicEnums.wfEnumErrorTypes nType) => string.Join("\r\n", moItems.Where(o => o.nType == nType).Select(o => o.sText));
    }
}
