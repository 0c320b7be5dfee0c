/*
 * Holds every row of a query in memory as object arrays, one slot per field, with a cursor mlPos
 * that the Move methods shift and EOF and BOF test. Field objects read and write the current row
 * through gvntGetValue and gSetValue, which throw when the cursor is off the rows. Rows come from
 * a data reader in one pass, from AddNew or Insert, or from goCopy. The many indexer and getter
 * aliases all resolve to the same field lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>Buffered, ADO-like recordset; field names are looked up case-insensitively.</summary>
    public class Recordset
    {
        private readonly RecordsetFields moFields;
        internal List<object[]> moRows = new List<object[]>();
        private int mlPos;

        public Recordset() { moFields = new RecordsetFields(this); }

        /// <summary>Reads all rows of a data reader.</summary>
        public Recordset(System.Data.IDataReader oRd) : this()
        {
            // Schema data is read only from an Npgsql reader. Other readers give size 0, nullable
            // and not auto-increment, and size 0 makes a text field a memo.
            var oSchema = (oRd as Npgsql.NpgsqlDataReader)?.GetColumnSchema();
            for (int i = 0; i < oRd.FieldCount; i++)
            {
                var f = new Field(this, i, oRd.GetName(i), oSchema?[i].ColumnSize ?? 0, DataTools.gnDataType(oRd.GetFieldType(i)));
                f.IsNullable = oSchema?[i].AllowDBNull ?? true;
                f.IsAutoIncrement = oSchema?[i].IsAutoIncrement ?? false;
                AddField(f);
            }
            while (oRd.Read())
            {
                var a = new object[oRd.FieldCount];
                // GetValues fills the array in field order, so slot i belongs to the field with
                // index i.
                oRd.GetValues(a);
                moRows.Add(a);
            }
        }

        /// <summary>PostgreSQL gives unquoted names in lower case: takes their spelling from the SQL text where it has one.</summary>
        internal Recordset gRestoreNameCase(string sSql)
        {
            var oNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sSql, "[A-Za-z_][A-Za-z0-9_]*"))
                if (!oNames.TryGetValue(m.Value, out string s) || s == s.ToLowerInvariant()) oNames[m.Value] = m.Value;
            // Only field names that are all lower case are renamed, e.g. customerid from SELECT
            // CustomerID becomes CustomerID; names that already have capitals stay as they are.
            foreach (Field f in moFields) if (f.Name == f.Name.ToLowerInvariant() && oNames.TryGetValue(f.Name, out string s)) f.Name = s;
            return this;
        }

        /// <summary>A copy with the same fields and rows, positioned on the first row.</summary>
        internal Recordset goCopy()
        {
            // Creates the same runtime type, so a copy of a FastRecordset is still a
            // FastRecordset; true also allows a nonpublic parameterless constructor.
            var oRs = (Recordset)Activator.CreateInstance(GetType(), true);
            foreach (var o in moFields) oRs.AddField(new Field(oRs, o.mlIndex, o.Name, o.Size, o.Type));
            // Each row array is cloned, so setting values in the copy leaves this recordset's rows
            // unchanged, though the value objects themselves are shared.
            oRs.moRows = moRows.Select(a => (object[])a.Clone()).ToList();
            return oRs;
        }

        /// <summary>
        /// The cursor runs from -1 (before the first row) to RecordCount (after the last), and both
        /// ends read as EOF.
        /// </summary>
        public bool EOF => mlPos >= moRows.Count || mlPos < 0;
        public bool BOF => mlPos < 0 || moRows.Count == 0;
        public int RecordCount => moRows.Count;
        /// <summary>Position of the current row, 0 for the first.</summary>
        public int AbsolutePosition { get => mlPos; set => mlPos = value; }

        public void MoveFirst() => mlPos = 0;
        /// <summary>
        /// Stops at RecordCount, so repeated calls past the end stay at EOF.
        /// </summary>
        public void MoveNext() { if (mlPos < moRows.Count) mlPos++; }
        public void MovePrevious() { if (mlPos >= 0) mlPos--; }
        public void MoveLast() => mlPos = moRows.Count - 1;
        /// <summary>
        /// The fields stay; only the rows are removed.
        /// </summary>
        public void Close() { moRows.Clear(); mlPos = 0; }

        [System.Runtime.CompilerServices.IndexerName("Field")]
        public Field this[string sName] => get_Item(sName);
        [System.Runtime.CompilerServices.IndexerName("Field")]
        public Field this[int lIndex] => moFields[lIndex];
        [System.Runtime.CompilerServices.IndexerName("Field")]
        public Field this[object vntIndex] => vntIndex is string s ? get_Item(s) : moFields[Convert.ToInt32(vntIndex)];
        public Field get_Item(string sName) => moFields[sName];
        public Field get_Item(int lIndex) => moFields[lIndex];
        public Field get_Fields(string sName) => get_Item(sName);
        public Field get_Fields(int lIndex) => moFields[lIndex];
        public Field GetFields(string sName) => get_Item(sName);
        public Field GetItem(string sName) => get_Item(sName);
        public Field GetItem(int lIndex) => moFields[lIndex];
        public Field Item(string sName) => get_Item(sName);
        public Field oItem(string sName) => get_Item(sName);
        public Field RowValue(string sName) => get_Item(sName);
        public Field RowValue(int lIndex) => moFields[lIndex];
        /// <summary>Like get_Item, but null when the field is missing.</summary>
        public Field get_Unsafe(string sName) => moFields.goFind(sName);

        public RecordsetFields Fields => moFields;

        /// <summary>Adds a field (empty in the rows already there).</summary>
        public void AddField(Field oField)
        {
            moFields.gAdd(oField);
            // Each existing row array is rebuilt one slot longer, holding DBNull for the new
            // field.
            for (int i = 0; i < moRows.Count; i++) moRows[i] = moRows[i].Concat(new object[] { DBNull.Value }).ToArray();
        }

        /// <summary>Appends an empty row and makes it current.</summary>
        public void AddNew() => Insert(moRows.Count);

        /// <summary>Inserts an empty row at lPos and makes it current.</summary>
        public void Insert(int lPos)
        {
            // The new row holds one DBNull per field, and rows from lPos on shift down by one.
            moRows.Insert(lPos, Enumerable.Repeat<object>(DBNull.Value, moFields.Count()).ToArray());
            mlPos = lPos;
        }

        /// <summary>Removes the current row; the next row becomes current.</summary>
        public void Delete() { if (!EOF) moRows.RemoveAt(mlPos); }
        public void DeletePos() => Delete();

        internal object gvntGetValue(int lIndex)
        {
            if (EOF) throw new InvalidOperationException("No current record (EOF/BOF).");
            // A stored null reads back as DBNull, matching what a reader delivers.
            return moRows[mlPos][lIndex] ?? DBNull.Value;
        }

        internal void gSetValue(int lIndex, object vntValue)
        {
            if (EOF) throw new InvalidOperationException("No current record (EOF/BOF).");
            moRows[mlPos][lIndex] = vntValue ?? DBNull.Value;
        }

        /// <summary>One DynamicObject a row, properties named like the fields.</summary>
        public List<DynamicObject> goDynObjectList()
        {
            var oList = new List<DynamicObject>();
            foreach (var a in moRows)
            {
                var o = new DynamicObject();
                // DBNull becomes null, and every row is converted regardless of the cursor.
                foreach (var f in moFields) o.set_Prop(f.Name, a[f.mlIndex] is DBNull ? null : a[f.mlIndex]);
                oList.Add(o);
            }
            return oList;
        }

        /// <summary>INSERT statement for the current row.</summary>
        public string gsGetInsertStmt(string sTable) =>
            "INSERT INTO " + sTable + " (" + string.Join(",", moFields.Select(f => f.Name)) + ") VALUES (" + string.Join(",", moFields.Select(f => DataTools.gsValue2Sql(f.Value))) + ")";
    }
}
