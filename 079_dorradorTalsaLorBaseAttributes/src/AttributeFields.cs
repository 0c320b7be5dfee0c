using System;
using System.Globalization;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Base.Attributes
{
    /// <summary>
    /// Attribute values (Kennzeichen): one row per entity record in tdAttributeValues with a column
    /// Attr_&lt;AttributeName&gt; per attribute. Booleans are stored as -1/0.
    /// </summary>
    public static class AttributeFields
    {
        /// <summary>Sets the attribute of a record, adding its row when missing; false for an unknown attribute.</summary>
        public static bool gbSetAttributeValue(ClientInfo oClientInfo, int lEntityID, int lRecordID, string sAttributeName, object vntValue)
        {
            string sType = msGetColumnType(oClientInfo, sAttributeName);
            if (sType.Length == 0)
            {
                oClientInfo.oErrors.bAdd("Unknown attribute: " + sAttributeName);
                return false;
            }
            string sValue = vntValue is bool b ? (b ? "-1" : "0") : vntValue is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss")
                : Convert.ToString(vntValue is DBNull ? null : vntValue, CultureInfo.InvariantCulture);
            var oParams = new QueryParams().AddParamInt("Entity", lEntityID).AddParamInt("Rec", lRecordID);
            if (string.IsNullOrEmpty(sValue)) oParams.AddNoParam("Val"); else oParams.AddParamString("Val", sValue);
            string sExpr = "CAST(CAST(@Val AS varchar) AS " + sType + ")";
            if (DataMethods.gbDBExistsPQ(oClientInfo, "RecordID", "tdAttributeValues", "EntityID=@Entity AND RecordID=@Rec", oParams))
                DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdAttributeValues SET Attr_" + sAttributeName + "=" + sExpr + " WHERE EntityID=@Entity AND RecordID=@Rec", oParams);
            else
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdAttributeValues (EntityID, RecordID, Attr_" + sAttributeName + ") VALUES (@Entity, @Rec, " + sExpr + ")", oParams);
            return true;
        }

        /// <summary>The attribute value of a record as text ("" when not set).</summary>
        public static string gsGetAttributeValue(ClientInfo oClientInfo, int lEntityID, int lRecordID, string sAttributeName) =>
            Sys.Tools.DataTypeFunctions.gsCStr(gvntGetAttributeValue(oClientInfo, lEntityID, lRecordID, sAttributeName));

        /// <summary>The attribute value of a record; null when not set or unknown.</summary>
        public static object gvntGetAttributeValue(ClientInfo oClientInfo, int lEntityID, int lRecordID, string sAttributeName)
        {
            if (msGetColumnType(oClientInfo, sAttributeName).Length == 0) return null;
            var oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "Attr_" + sAttributeName, "tdAttributeValues", "EntityID=@Entity AND RecordID=@Rec",
                new QueryParams().AddParamInt("Entity", lEntityID).AddParamInt("Rec", lRecordID));
            return oRs.EOF || oRs[0].Value is DBNull ? null : oRs[0].Value;
        }

        // The column's SQL type; "" when the attribute has no column (also keeps the name out of the SQL then).
        private static string msGetColumnType(ClientInfo oClientInfo, string sAttributeName) =>
            DataMethods.gsGetDBValuePQ(oClientInfo, "udt_name", "information_schema.columns", "lower(table_name)='tdattributevalues' AND lower(column_name)=lower(@Col)",
                new QueryParams().AddParamString("Col", "Attr_" + sAttributeName));
    }
}
