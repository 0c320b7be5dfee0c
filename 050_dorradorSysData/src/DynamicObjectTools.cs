using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>DynamicObject ↔ table rows: the properties named like a table's columns become SQL.</summary>
    public static class DynamicObjectTools
    {
        /// <summary>Properties from the fields of the current row.</summary>
        public static bool gbInit(DynamicObject oDyn, Recordset oRs)
        {
            if (oRs == null || oRs.EOF) return false;
            foreach (Field f in oRs.Fields) oDyn.set_Prop(f.Name, f.Value is DBNull ? null : f.Value);
            return true;
        }

        /// <summary>Properties from XML (as DynamicObject.gbNew).</summary>
        public static bool gbInit(DynamicObject oDyn, string sXml) => oDyn.gbNew(sXml);

        /// <summary>(column, SQL literal) of the properties that are columns of oRs, except sSkipFields (comma list).</summary>
        private static List<KeyValuePair<string, string>> maPairs(DynamicObject oDyn, Recordset oRs, string sSkipFields)
        {
            var oSkip = new HashSet<string>((sSkipFields ?? "").Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            var a = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < oDyn.lPropertyCount; i++)
            {
                var oProp = oDyn.get_oProperty(i);
                Field f = oRs?.get_Unsafe(oProp.sName);
                if ((oRs == null || f != null) && !oSkip.Contains(oProp.sName))
                    a.Add(new KeyValuePair<string, string>(f?.Name ?? oProp.sName, mbEmptyNonText(f, oProp.vntValue) ? msEmptyValue(f) : DataTools.gsValue2Sql(oProp.vntValue)));
            }
            return a;
        }

        /// <summary>"" into a number or date column: what SQL Server makes of it (0, 1900-01-01), which PostgreSQL would refuse.</summary>
        private static bool mbEmptyNonText(Field f, object vnt) => f != null && vnt is string s && s.Length == 0
            && f.Type != DataTypeFunctions.wfEnumDataTypes.wfDataTypeString && f.Type != DataTypeFunctions.wfEnumDataTypes.wfDataTypeBinary;
        private static string msEmptyValue(Field f) => f.Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate || f.Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime
            || f.Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime ? DataTools.gsValue2Sql(new DateTime(1900, 1, 1)) : "0";

        /// <summary>Appends "col,…" and "value,…" for an INSERT (oRs: a recordset of the table, e.g. WHERE 1=2).</summary>
        public static bool gbBuildInsertExpression(ClientInfo oClientInfo, DynamicObject oDyn, Recordset oRs, string sSkipFields, ref string sFields, ref string sValues)
        {
            foreach (var o in maPairs(oDyn, oRs, sSkipFields))
            {
                sFields += (string.IsNullOrEmpty(sFields) ? "" : ",") + o.Key;
                sValues += (string.IsNullOrEmpty(sValues) ? "" : ",") + o.Value;
            }
            return true;
        }

        /// <summary>Appends "col=value,…" for an UPDATE.</summary>
        public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, DynamicObject oDyn, Recordset oRs, string sSkipFields, ref string sUpdate)
        {
            foreach (var o in maPairs(oDyn, oRs, sSkipFields)) sUpdate += (string.IsNullOrEmpty(sUpdate) ? "" : ",") + o.Key + "=" + o.Value;
            return true;
        }

        private static Recordset mrsTable(ClientInfo oClientInfo, string sTable) => DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, "1=2");

        /// <summary>INSERT statement of all properties (bOnlyTableFields: only those that are columns of sTable).</summary>
        public static string gsBuildInsertExpression(ClientInfo oClientInfo, DynamicObject oDyn, string sTable, bool bOnlyTableFields = false)
        {
            var a = maPairs(oDyn, bOnlyTableFields ? mrsTable(oClientInfo, sTable) : null, "");
            return "INSERT INTO " + sTable + " (" + string.Join(",", a.Select(o => o.Key)) + ") VALUES (" + string.Join(",", a.Select(o => o.Value)) + ")";
        }

        /// <summary>Inserts a row from the properties that are columns of sTable.</summary>
        public static bool gbInsertTable(ClientInfo oClientInfo, DynamicObject oDyn, string sTable, string sSkipFields)
        {
            var oRs = mrsTable(oClientInfo, sTable);
            string sFields = "", sValues = "";
            if (oRs == null || !gbBuildInsertExpression(oClientInfo, oDyn, oRs, sSkipFields, ref sFields, ref sValues) || sFields.Length == 0) return false;
            return DataMethods2.glDBExecute(oClientInfo, "INSERT INTO " + sTable + " (" + sFields + ") VALUES (" + sValues + ")") == 1;
        }

        /// <summary>Updates the rows of sWhere from the properties that are columns of sTable; true when one was written.</summary>
        public static bool gbUpdateTable(ClientInfo oClientInfo, DynamicObject oDyn, string sTable, string sWhere, string sSkipFields = "")
        {
            var oRs = mrsTable(oClientInfo, sTable);
            string sUpdate = "";
            if (oRs == null || !gbBuildUpdateExpression(oClientInfo, oDyn, oRs, sSkipFields, ref sUpdate) || sUpdate.Length == 0) return false;
            return DataMethods2.glDBUpdate(oClientInfo, sTable, sUpdate, sWhere) > 0;
        }

        /// <summary>Cuts text properties to the size of the columns of oRs.</summary>
        public static bool gbFixFieldLengths(ClientInfo oClientInfo, DynamicObject oDyn, Recordset oRs)
        {
            foreach (Field f in oRs.Fields)
            {
                if (f.Size <= 0 || f.Type != DataTypeFunctions.wfEnumDataTypes.wfDataTypeString || !oDyn.bPropExists(f.Name)) continue;
                string s = oDyn.get_sProp(f.Name);
                if (s.Length > f.Size) oDyn.set_Prop(f.Name, s.Substring(0, f.Size));
            }
            return true;
        }

        public static string gsXml(DynamicObject oDyn) => oDyn.gsXml();
    }
}
