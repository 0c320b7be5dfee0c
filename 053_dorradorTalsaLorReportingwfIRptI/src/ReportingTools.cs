using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    /// <summary>Hilfen der Reports: Kennzeichen-Spalten, Spalteneinstellungen des Benutzers, Fußtext, optionale Felder.</summary>
    public class ReportingTools
    {
        public static void gAddAttributeColumns(ClientInfo oClientInfo, int lEntityID, clsRptHeader oHeader, bool bOptional, string sKeyField, ref string sAttrFields, ref string sAttrTable)
        {
            string sGroupFields = "";
            gAddAttributeColumns(oClientInfo, lEntityID, oHeader, bOptional, sKeyField, ref sAttrFields, ref sAttrTable, ref sGroupFields);
        }

        /// <summary>
        /// Hängt je Kennzeichen der Entität lEntityID (tdAttributeTargets) eine Spalte "Attr_Name" an den Kopf
        /// und ergänzt Felder (", av.Attr_Name AS Attr_Name"), den Join auf tdAttributeValues über sKeyField
        /// und die Gruppierfelder. bOptional: Spalten erscheinen nur, wenn der Benutzer sie einblendet.
        /// </summary>
        public static void gAddAttributeColumns(ClientInfo oClientInfo, int lEntityID, clsRptHeader oHeader, bool bOptional, string sKeyField, ref string sAttrFields, ref string sAttrTable, ref string sAttrGroupFields)
        {
            string sAlias = "rav" + lEntityID.ToString();
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "a.AttributeName,a.AttributeDesc",
                "tdAttributes a INNER JOIN tdAttributeTargets t ON a.AttributeName=t.AttributeName", "t.AttributeEntity=@Entity",
                new QueryParams("Entity", lEntityID), "", "a.SortKey,a.AttributeDesc");
            if (rs.EOF) return;
            while (!rs.EOF)
            {
                string sName = "Attr_" + rs["AttributeName"].sValue;
                oHeader.gAddItem("100", rs["AttributeDesc"].sValue, wfEnumAligns.wfEnumAlignsLeft, sName, bOptional ? (int)wfEnumRptHeaderStyles.wfRptHeaderOptional : 0);
                sAttrFields += ", " + sAlias + "." + sName + " AS " + sName;
                sAttrGroupFields += ", " + sAlias + "." + sName;
                rs.MoveNext();
            }
            sAttrTable += " LEFT JOIN tdAttributeValues " + sAlias + " ON " + sAlias + ".EntityID=" + lEntityID.ToString() + " AND " + sAlias + ".RecordID=" + sKeyField;
        }

        /// <summary>
        /// Ob der Benutzer die Spalte sColDesc in seiner aktuellen Einstellung des Reports sichtbar hat
        /// (tsReportingSettingCols.ShowCol, nur wenn der Report Benutzereinstellungen hat, wie im Runner);
        /// sonst bDefault.
        /// </summary>
        public static bool gbSettingShowCol(ClientInfo oClientInfo, string sReport, string sColDesc, bool bDefault = false)
        {
            var oParams = new QueryParams("Setting", oClientInfo.oSessionCache.gsGetValue("Reporting", "Settings", "Name", sReport))
                .AddParamString("Report", sReport)
                .AddParamString("User", oClientInfo.oClientProperties.sCurrentUser)
                .AddParamString("Col", Dictionary.gsTranslate(oClientInfo, sColDesc));
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "c.ShowCol",
                "tsReportingSettings s INNER JOIN tsReportingSettingCols c ON s.SettingID=c.SettingID",
                "s.ReportingSettingName=@Setting AND s.UserName=@User AND c.ColDesc=@Col" +
                " AND EXISTS (SELECT * FROM tsReportingPage p WHERE p.ReportingName=@Report AND p.UserSettings<>0)", oParams);
            return rs.EOF ? bDefault : rs["ShowCol"].bValue;
        }

        /// <summary>Text unter jeder Seite des laufenden Reports (Sitzung), gelesen vom Runner.</summary>
        public static bool gbSetReportFooterText(ClientInfo oClientInfo, string sText)
        {
            return oClientInfo.oSessionCache.gbSetValue("Reporting", "Footer", "Text", sText);
        }

        /// <summary>Liefert den Fußtext und löscht ihn, damit er nicht am nächsten Report hängt.</summary>
        public static string gsGetReportFooterText(ClientInfo oClientInfo)
        {
            string sText = oClientInfo.oSessionCache.gsGetValue("Reporting", "Footer", "Text", "");
            oClientInfo.oSessionCache.gbClearValue("Reporting", "Footer", "Text");
            return sText;
        }

        /// <summary>Optionale Felder der Entität (tsEntityOptionalFields) als ausblendbare Spalten, ohne sExcludeFields.</summary>
        public static bool gbAddOptionalFieldsHeader(ClientInfo oClientInfo, clsRptHeader oHeader, string sEntityName, string sExcludeFields)
        {
            foreach (string[] aField in maGetOptionalFields(oClientInfo, sEntityName, sExcludeFields, ""))
                oHeader.gAddItem("100", aField[1], wfEnumAligns.wfEnumAlignsLeft, aField[2], (int)wfEnumRptHeaderStyles.wfRptHeaderOptional);
            return true;
        }

        /// <summary>Die Ausdrücke derselben Felder, kommagetrennt, mit sTable durch sAlias ersetzt.</summary>
        public static string gsGetOptionalFieldsSQL(ClientInfo oClientInfo, string sEntityName, string sExcludeFields, string sTable, string sAlias)
        {
            var aFields = new List<string>();
            foreach (string[] aField in maGetOptionalFields(oClientInfo, sEntityName, sExcludeFields, sTable))
                aFields.Add(aField[0].Replace(sTable + ".", sAlias + "."));
            return string.Join(", ", aFields);
        }

        /// <summary>{Ausdruck, Bezeichnung, Spaltenname}; Spaltenname ist das Feld hinter "Tabelle." oder OF_PosIndex.</summary>
        private static List<string[]> maGetOptionalFields(ClientInfo oClientInfo, string sEntityName, string sExcludeFields, string sTable)
        {
            var aExclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in (sExcludeFields ?? "").Split(',')) aExclude.Add(s.Trim());
            var aRet = new List<string[]>();
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PosIndex,FieldName,FieldDesc,PartnerID,ModuleID", "tsEntityOptionalFields",
                "EntityName=@Entity", new QueryParams("Entity", sEntityName), "", "PosIndex");
            while (!rs.EOF)
            {
                string sField = rs["FieldName"].sValue;
                int lDot = sField.IndexOf('.');
                string sName = lDot > 0 && System.Text.RegularExpressions.Regex.IsMatch(sField, @"^\w+\.\w+$") ? sField.Substring(lDot + 1) : "OF_" + rs["PosIndex"].lValue.ToString();
                if (!aExclude.Contains(sName) && AddInModules.gbModuleAvailable(oClientInfo, rs["PartnerID"].sValue, rs["ModuleID"].sValue))
                    aRet.Add(new[] { sField, rs["FieldDesc"].sValue, sName });
                rs.MoveNext();
            }
            return aRet;
        }
    }
}
