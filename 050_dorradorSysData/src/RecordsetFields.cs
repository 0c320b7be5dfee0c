/*
 * Holds the fields of one recordset in a position list with a case-insensitive name index. gAdd
 * numbers each field by its position, and the name lookups read that position back from the index.
 * Remove takes the field out of this list and its value out of every row array of the owning
 * recordset, then renumbers and reindexes what is left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.Sys.Data
{
    /// <summary>The fields of a recordset, by position or (case-insensitive) name.</summary>
    public class RecordsetFields : IEnumerable<Field>
    {
        private readonly Recordset moRs;
        private readonly List<Field> moList = new List<Field>();
        /// <summary>
        /// The name maps to the position of the first field added with it, so a later field of the
        /// same name can only be reached by position.
        /// </summary>
        private readonly Dictionary<string, int> moIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal RecordsetFields(Recordset oRs) { moRs = oRs; }

        public int Count() => moList.Count;
        public Field this[int lIndex] => moList[lIndex];
        public Field this[string sName] => moIndex.TryGetValue(sName, out int i) ? moList[i] : throw new IndexOutOfRangeException("Field not found: " + sName);
        public bool get_bItemExists(string sName) => moIndex.ContainsKey(sName);
        internal Field goFind(string sName) => moIndex.TryGetValue(sName, out int i) ? moList[i] : null;

        internal void gAdd(Field oField)
        {
            oField.mlIndex = moList.Count;
            moList.Add(oField);
            if (!moIndex.ContainsKey(oField.Name)) moIndex[oField.Name] = oField.mlIndex;
        }

        /// <summary>Drops a field and its values from all rows.</summary>
        public void Remove(string sName)
        {
            if (!moIndex.TryGetValue(sName, out int l)) return;
            moList.RemoveAt(l);
            // Each row is rebuilt without the value at position l, so a row of three values with l
            // = 1 keeps those at 0 and 2. Without this, row values would line up with the wrong
            // fields.
            for (int i = 0; i < moRs.moRows.Count; i++) moRs.moRows[i] = moRs.moRows[i].Where((o, j) => j != l).ToArray();
            moIndex.Clear();
            // Every field after the removed one moves down one place, so positions and the index
            // must be rebuilt.
            for (int i = 0; i < moList.Count; i++) { moList[i].mlIndex = i; if (!moIndex.ContainsKey(moList[i].Name)) moIndex[moList[i].Name] = i; }
        }

        public IEnumerator<Field> GetEnumerator() => moList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => moList.GetEnumerator();
    }
}
