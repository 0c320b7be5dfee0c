using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>SQL literals and clauses (T-SQL), recordset copies and XML.</summary>
    public static class DataTools
    {
        /// <summary>'text' with quotes doubled, cut to lMaxLen (0 = no limit).</summary>
        public static string gsStr2Sql(string sText, int lMaxLen = 0)
        {
            sText = sText ?? "";
            if (lMaxLen > 0 && sText.Length > lMaxLen) sText = sText.Substring(0, lMaxLen);
            return "'" + sText.Replace("'", "''") + "'";
        }
        public static string gs2Sql(string sText, int lMaxLen = 0) => gsStr2Sql(sText, lMaxLen);

        /// <summary>"= 'x'", or "IS NULL" for an empty text.</summary>
        public static string gsStr2SqlClause(string sText) => string.IsNullOrEmpty(sText) ? "IS NULL" : "=" + gsStr2Sql(sText);

        /// <summary>'yyyy-MM-dd'; NULL for no date (year 1 or before 1753).</summary>
        public static string gsDate2Sql(DateTime dtDate) => dtDate.Year < 1753 ? "NULL" : "'" + dtDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
        public static string gsDate2Sql(object vntDate) => vntDate is DateTime dt ? gsDate2Sql(dt) : DataTypeFunctions.gbDate(vntDate) ? gsDate2Sql(DataTypeFunctions.gdtCDate(vntDate)) : "NULL";
        public static string gsDateTime2Sql(DateTime dtDate) => dtDate.Year < 1753 ? "NULL" : "'" + dtDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "'";
        public static string gsDateTime2Sql(object vntDate) => vntDate is DateTime dt ? gsDateTime2Sql(dt) : DataTypeFunctions.gbDate(vntDate) ? gsDateTime2Sql(DataTypeFunctions.gdtCDate(vntDate)) : "NULL";
        public static string gsTime2Sql(DateTime dtTime) => "'" + dtTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "'";

        /// <summary>A value as SQL literal: NULL, numbers invariant, booleans -1/0, dates, texts quoted.</summary>
        internal static string gsValue2Sql(object vnt)
        {
            switch (vnt)
            {
                case null: case DBNull _: return "NULL";
                case bool b: return b ? "-1" : "0";
                case DateTime dt: return gsDateTime2Sql(dt);
                case string s: return gsStr2Sql(s);
                case byte[] a: return "'\\x" + BitConverter.ToString(a).Replace("-", "") + "'";
                case Enum e: return Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return gsStr2Sql(vnt.ToString());
            }
        }

        /// <summary>(a) AND (b); an empty part is left out, b also when bCondition is false.</summary>
        public static string gsClauseAnd(string sClause1, string sClause2, bool bCondition = true) => msJoin(sClause1, bCondition ? sClause2 : "", " AND ");
        public static string gsClauseOr(string sClause1, string sClause2, bool bCondition = true) => msJoin(sClause1, bCondition ? sClause2 : "", " OR ");
        private static string msJoin(string s1, string s2, string sOp) =>
            string.IsNullOrWhiteSpace(s1) ? (s2 ?? "") : string.IsNullOrWhiteSpace(s2) ? s1 : "(" + s1 + ")" + sOp + "(" + s2 + ")";

        public static bool gbStrIsEmpty(string s) => string.IsNullOrWhiteSpace(s);
        public static bool gbStrIsNotEmpty(string s) => !string.IsNullOrWhiteSpace(s);
        public static bool bIsNullOrEmpty(string s) => string.IsNullOrEmpty(s);
        public static bool bIsNotNullOrEmpty(string s) => !string.IsNullOrEmpty(s);

        /// <summary>The integers of a separated list, joined by "," for an IN (…) clause; others are dropped.</summary>
        public static string gsSeparetedIntStringToSQL(string sList, string sSeparator) =>
            string.Join(",", (sList ?? "").Split(new[] { sSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => int.TryParse(s, out _)));
        public static string gsHandleINStatementInt(ClientInfo oClientInfo, string sKey, string sList) => gsSeparetedIntStringToSQL(sList, ",");

        /// <summary>The first value of a query, as text ("" when none).</summary>
        public static string gsDLookup(ClientInfo oClientInfo, string sField, string sTable, string sWhere) => DataMethods.gsGetDBValue(oClientInfo, sField, sTable, sWhere, "");

        /// <summary>Type of a column as wfEnumDataTypes.</summary>
        internal static DataTypeFunctions.wfEnumDataTypes gnDataType(Type oType)
        {
            switch (Type.GetTypeCode(oType))
            {
                case TypeCode.Int16: case TypeCode.Int32: case TypeCode.Byte: return DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger;
                case TypeCode.Int64: return DataTypeFunctions.wfEnumDataTypes.wfDataTypeLong;
                case TypeCode.Decimal: return DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency;
                case TypeCode.Double: case TypeCode.Single: return DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble;
                case TypeCode.Boolean: return DataTypeFunctions.wfEnumDataTypes.wfDataTypeBoolean;
                case TypeCode.DateTime: return DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime;
            }
            return oType == typeof(TimeSpan) ? DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime
                : oType == typeof(byte[]) ? DataTypeFunctions.wfEnumDataTypes.wfDataTypeBinary : DataTypeFunctions.wfEnumDataTypes.wfDataTypeString;
        }

        /// <summary>Field and value lists of an INSERT from XML values and an XML table definition (see TableDefFunctions).</summary>
        public static bool gbBuildInsertExpression(string sXmlValues, string sTableDefFile, ref string sFields, ref string sValues, ref string sError, bool bDialogCtl = false, int lDialogRow = -1) =>
            Main.TableDefFunctions.gbBuildInsertExpression(new ClientInfo(), sXmlValues, sTableDefFile, ref sFields, ref sValues, ref sError, bDialogCtl, lDialogRow);
        /// <summary>SET part of an UPDATE from the changed XML values.</summary>
        public static bool gbBuildUpdateExpression(string sXmlOrig, string sXmlNew, string sTableDefFile, ref string sUpdate, ref string sError, bool bDialogCtl = false, int lDialogRow = -1) =>
            Main.TableDefFunctions.gbBuildUpdateExpression(new ClientInfo(), sXmlOrig, sXmlNew, sTableDefFile, ref sUpdate, ref sError, bDialogCtl, lDialogRow);

        public static string gsGetInsertStmt(Recordset oRs, string sTable) => oRs.gsGetInsertStmt(sTable);

        /// <summary>A copy: all rows (bStructureOnly: none), or lCount rows from position lStart.</summary>
        public static Recordset grsCopyRecordset(Recordset oRs, bool bStructureOnly = false)
        {
            var o = oRs.goCopy();
            if (bStructureOnly) o.moRows.Clear();
            return o;
        }
        public static Recordset grsCopyRecordset(this Recordset oRs, int lStart, int lCount)
        {
            var o = oRs.goCopy();
            o.moRows = o.moRows.Skip(lStart).Take(lCount).ToList();
            return o;
        }

        /// <summary>Appends the current row of oSource to oTarget (fields by name).</summary>
        public static bool gbAddRecord(Recordset oTarget, Recordset oSource)
        {
            oTarget.AddNew();
            foreach (Field f in oSource.Fields) if (oTarget.get_Unsafe(f.Name) is Field t) t.Value = f.Value;
            return true;
        }

        /// <summary>Sorts the rows by a field (position or name) and moves to the first.</summary>
        public static bool gbReOrderRs(ref Recordset oRs, int lField, bool bDescending = false) => mbSort(oRs, oRs[lField], bDescending);
        public static bool gbReOrderRs(ref Recordset oRs, string sField, bool bDescending = false) => mbSort(oRs, oRs[sField], bDescending);
        private static bool mbSort(Recordset oRs, Field oField, bool bDescending)
        {
            int i = oField.mlIndex;
            Comparison<object[]> f = (a, b) =>
            {
                object x = a[i] is DBNull ? null : a[i], y = b[i] is DBNull ? null : b[i];
                int l = x == null || y == null ? (x == null ? (y == null ? 0 : -1) : 1) : x is string sx ? string.Compare(sx, Convert.ToString(y), StringComparison.CurrentCultureIgnoreCase) : Comparer.Default.Compare(x, y);
                return bDescending ? -l : l;
            };
            oRs.moRows = oRs.moRows.OrderBy(a => a, Comparer<object[]>.Create(f)).ToList();
            oRs.MoveFirst();
            return true;
        }

        /// <summary>The current row as &lt;RECORD&gt;&lt;Field&gt;value&lt;/Field&gt;…&lt;/RECORD&gt;; bAllRecords: every row.</summary>
        public static string gsRecord2Xml(Recordset oRs, bool bAllRecords = false)
        {
            var s = new StringBuilder();
            if (bAllRecords) oRs.MoveFirst();
            while (!oRs.EOF)
            {
                s.Append("<RECORD>");
                foreach (Field f in oRs.Fields)
                    s.Append('<').Append(f.Name).Append('>').Append(System.Security.SecurityElement.Escape(f.Value is DateTime dt ? dt.ToString("s") : Convert.ToString(f.Value, CultureInfo.InvariantCulture))).Append("</").Append(f.Name).Append('>');
                s.Append("</RECORD>\r\n");
                if (!bAllRecords) break;
                oRs.MoveNext();
            }
            return s.ToString();
        }
        public static string gsRecordset2Xml(Recordset oRs, bool bAllRecords = true) => gsRecord2Xml(oRs, bAllRecords);

        /// <summary>Listenpreis brutto: the net amount leading sPrice ("99 €") plus the sales tax of the default tax group
        /// today, written back as "0.00 €"-text in the current culture. False when sPrice holds no amount.</summary>
        public static bool gbCalcListPrice(ClientInfo oClientInfo, ref string sPrice, string sContractType, string sContractID, params decimal[] acPositions)
        {
            var m = System.Text.RegularExpressions.Regex.Match(sPrice ?? "", @"^\s*-?[0-9.,]+");
            if (!m.Success || !decimal.TryParse(m.Value, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal cNet)) return false;
            int lTaxGroup = dorrador.Sys.Main.Tax.glGetTaxGroup(oClientInfo, true, 0, 0, "");
            decimal cGross = cNet + dorrador.Sys.Main.Tax.gcGetTaxValue(oClientInfo, lTaxGroup, "", DateTime.Today, cNet);
            sPrice = cGross.ToString("0.00", CultureInfo.CurrentCulture) + sPrice.Substring(m.Length);
            return true;
        }
    }
}
