/*
 * Builds a paged address report that lists each address with its attribute values folded into one
 * text column, filtered by attribute criteria from an XML parameter string. The report body method
 * and the page-count method both call msGetClause, so the WHERE clause and the row count are built
 * from the same filter. msGetClause turns the dialog XML into SQL conditions: moGetAttrXml renames
 * the element tags, masGetAttributes picks the selected attributes, and mGetOperator splits a
 * leading comparison operator off each value. The entity permission clause is always ANDed in,
 * even when no attribute filter is given.
 */
using System;
using System.Text.RegularExpressions;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;


namespace dorrador.TalsaLor.Reporting.CRMBaseLists
{
    
    public class AttributesList : IRptInterface
    {
        /// <summary>
        /// Cache entry for one attribute column, built once per page so the description and type
        /// are not queried again for every row.
        /// </summary>
        class clsAttrItem
        {
            public string sDesc;
            public int lType;
            //  0 Text
            //  1 Ganze zahl
            //  2 Währung
            //  3 Datum
            //  4 Ja/Nein
            //  7 Multi-Attribut-Auswahl
            //  8 Single-Attribut-Auswahl
            // 10 Textbereich
        }

        string IRptInterface.gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            //Der Caption muss übersetzt werden
            string sRet = Dictionary.gsTranslate(oClientInfo, "Kennzeichenliste");

            return sRet;
        }

        string IRptInterface.gsGetRptInfoString(ClientInfo oClientInfo, string sParams, dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            return "";
        }

        clsRptHeader IRptInterface.goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            //Der komplette Kopfbereich wird in diese Funktion generiert.

            clsRptHeader oRpt = new clsRptHeader();

            // The eight header items follow the same order as the selected columns after the
            // address ID; the "Kennzeichen" column gets "*" as its width instead of a number.
            oRpt.gAddItem("60", "Nummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("130", "Name", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("*", "Kennzeichen", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("130", "Straße", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("100", "PLZ, Ort", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("100", "Telefon", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("100", "Fax", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oRpt.gAddItem("150", "E-Mail", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            //Überschriften im ersten Feld müssen übersetzt werden ...
            oRpt.gbTranslateDescriptions(oClientInfo);
            return oRpt;
        }

        /// <summary>
        /// Fetches one page of addresses with their attribute columns, then rewrites the empty
        /// Attributes column of each row as "Description: value" pairs joined by " &lt;BR&gt;".
        /// </summary>
        Recordset IRptInterface.grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            string sSQL;
            Recordset oRs;
            string sOrderField;
            string sWhere;
            string sPageSize = System.Convert.ToString(Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));

            // Attributes is selected as an empty NVARCHAR(255) only to give each row a writable
            // slot that is filled below; av.* brings in every Attr_ column of the attribute values
            // for entity 1000.
            sSQL = "SELECT a.AddressID AS EntityAddresses, " +
                   "a.AddressNumber, " +
                   "a.Name1, " +
                   "CAST('' AS NVARCHAR(255)) AS Attributes, " +
                   "a.Street, " +
                   "a.PostalCode + ' ' + a.City AS NewCity, " +
                   "a.PhoneNr, " +
                   "a.FaxNr, " +
                   "a.EMail, " +
                   "av.* " +
                   "FROM tdAddresses a " +
                   "LEFT JOIN tdAttributeValues av ON a.AddressID=av.RecordID AND av.EntityID=1000";

            sWhere = msGetClause(oClientInfo, sParams);
            sOrderField = XmlFunctions.gsGetXMLText(sParams, "cboOrder");
            // The sort field is pasted into SQL unquoted, so anything other than word characters,
            // dots, commas and spaces drops the ORDER BY entirely.
            if (sOrderField != null && !Regex.IsMatch(sOrderField, @"^[\w\.\, ]*$"))
            {
                sOrderField = "";
            }

            sSQL = sSQL + BasicFunctions.IIf(sWhere.bIsNotNullOrEmpty(), " WHERE " + sWhere, "");
            sSQL = sSQL + BasicFunctions.IIf(sOrderField.bIsNotNullOrEmpty(), " ORDER BY " + sOrderField, "");

            oRs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, System.Convert.ToInt32(sPageSize), sSQL);

            // Erzeuge temporäre Tabelle mit Attributinfos
            Collection oAttr = null;
            // Descriptions and types are only looked up when the page has rows; on an empty page
            // the collection stays null and the row loop below does not run.
            if (oRs.EOF == false)
            {
                oAttr = new Collection();
                foreach (Field oField in oRs.Fields)
                {
                    // Attribute columns are recognised by an "attr_" prefix compared in lower
                    // case; the attribute name used for lookup is the part after that prefix.
                    if (StringFunctions.LCase(StringFunctions.Left(oField.Name, 5)) == "attr_")
                    {
                        string sDesc = DataMethods.gsGetDBValue(oClientInfo, "AttributeDesc", "tdAttributes", "AttributeName=" + DataTools.gsStr2Sql(StringFunctions.Mid(oField.Name, 6)), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                        sDesc = Dictionary.gsTranslate(oClientInfo, sDesc);

                        clsAttrItem oItem = new clsAttrItem();
                        oItem.sDesc = sDesc;
                        oItem.lType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + DataTools.gsStr2Sql(StringFunctions.Mid(oField.Name, 6)), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);

                        // Keyed by the full field name so the row loop can find the entry with the
                        // same name.
                        oAttr.Add(oItem, oField.Name);
                    }
                }

            }
            //Ja und Nein übersetzen
            string[] sTrueFalse = new string[] { "Nein", "Ja" };
            // Index 0 holds "no" and index 1 holds "yes", matching how a stored "0" and any other
            // value are mapped below.
            Dictionary.gbTranslateArray(oClientInfo, ref sTrueFalse);

            while (oRs.EOF == false)
            {
                foreach (Field oField in oRs.Fields)
                {
                    if (StringFunctions.LCase(StringFunctions.Left(oField.Name, 5)) == "attr_")
                    {
                        // Attributes sind in der temporären Tabelle verfügbar
                        clsAttrItem oItem = null;
                        // A lookup failure is swallowed, leaving oItem null, so the raw field name
                        // is shown as the description.
                        try
                        {
                            oItem = (clsAttrItem)oAttr[oField.Name];
                        }
                        catch
                        {
                        }

                        string sValue = oField.sValue;
                        string sDesc;
                        if (oItem == null)
                        {
                            sDesc = oField.Name;
                        }
                        else
                        {
                            sDesc = oItem.sDesc;
                            // Wenn ja/nein und nicht leer dann wird ausgegeben in welcher form
                            if (oItem.lType == 4 && sValue.bIsNotNullOrEmpty())
                            {
                                if (sValue == "0")
                                {
                                    sValue = sTrueFalse[0];
                                }
                                else
                                {
                                    sValue = sTrueFalse[1];
                                }
                            }
                        }

                        // Only non-empty values are appended, and " <BR>" is put in front only
                        // when the column already has text, so no leading separator appears.
                        if (sValue.bIsNotNullOrEmpty())
                        {
                            oRs.Fields["Attributes"].Value = oRs.Fields["Attributes"].sValue + BasicFunctions.IIf(oRs.Fields["Attributes"].sValue.bIsNotNullOrEmpty(), " <BR>", "") + sDesc + ": " + sValue;
                        }
                    }

                }
                oRs.MoveNext();
            }

            return oRs;
        }

        /// <summary>
        /// No report footer is produced.
        /// </summary>
        clsRptFooter IRptInterface.goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        /// <summary>
        /// No group footer is produced.
        /// </summary>
        clsRptFooter IRptInterface.goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// Counts distinct address IDs over the same join and filter as the body, because the join
        /// can return more than one row per address.
        /// </summary>
        int IRptInterface.glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lRecs = 0;
            int lPageCount = 0;

            lRecs = DataMethods.glGetDBCount(oClientInfo, "tdAddresses a LEFT JOIN tdAttributeValues av ON a.AddressID = av.RecordID AND av.EntityID=1000",
                    msGetClause(oClientInfo, sParams), "DISTINCT a.AddressID", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);

            if (lRecs > 0)
            {
                int lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Rounds up: 45 records with a page size of 20 give (44 / 20) + 1 = 3 pages.
                lPageCount = ((lRecs - 1) / lPageSize) + 1;
                return lPageCount;
            }
            else
            {
                return 0;
            }

        }


        /// <summary>
        /// Returns the attribute filter combined with the entity permission clause, or an empty
        /// string when neither applies.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            int I;
            string sRet = "";
            string sOp = "";
            string sOp1;
            bool bIsOr;
            string sZus = "";
            string[] saAttr;
            //Konvertiere XML-String in XML-Format
            XmlDocument oXml = moGetAttrXml(sParams);

            if (oXml != null)
            {
                // A value of "-1" joins the attribute conditions with OR; any other value joins
                // them with AND.
                bIsOr = (oXml.selectSingleNode("//*/Use_SQL_Additiv").text == "-1");
                sOp1 = BasicFunctions.IIf(bIsOr, " OR ", " AND ");
                saAttr = masGetAttributes(oXml);
                //für alle gewählten Attribute Where-String generieren

                for (I = 0; I <= BasicFunctions.UBound(saAttr) - 1; I++)
                {
                    sZus = sZus + BasicFunctions.IIf(sZus.bIsNotNullOrEmpty(), sOp1, "");

                    //Operator abschneiden

                    string sName = saAttr[I];
                    // The value node name is "Attr" plus the attribute name; it exists because
                    // moGetAttrXml renamed the chk, txt and cbo tags.
                    string sValue = oXml.selectSingleNode("//*/Attr" + saAttr[I]).text;

                    int nType = (int)DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + DataTools.gsStr2Sql(sName), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                    // Removes a leading operator from the value and sets sOp, for example ">= 5"
                    // gives sOp ">=" and value "5"; without an operator sOp is "=".
                    mGetOperator(ref sOp, ref sValue);

                    // Lets users type "*" as a wildcard, which SQL LIKE needs as "%".
                    sValue = StringFunctions.Replace(sValue, "*", "%");

                    // Sonderfall bei Multiattributen
                    if (!(StringFunctions.InStr(-1, sValue, "%") == 0 && nType != 7) || nType == 8)
                    {
                        sRet = sRet + BasicFunctions.IIf(sRet.bIsNotNullOrEmpty(), sOp1, "") + "Attr_" + sName + " Like " + DataTools.gsStr2Sql(sValue);

                    }
                    else if (nType == 1 || nType == 4)
                    {
                        // Integer and yes/no attributes are compared as numbers after converting
                        // the value with glCInt.
                        sRet = sRet + BasicFunctions.IIf(sRet.bIsNotNullOrEmpty(), sOp1, "") + "Attr_" + sName + " " + sOp + " " + System.Convert.ToString(DataTypeFunctions.glCInt(sValue));

                    }
                    else if (nType == 2)
                    {
                        // Currency values go through gcCCur and Str before being placed in the
                        // SQL.
                        sRet = sRet + BasicFunctions.IIf(sRet.bIsNotNullOrEmpty(), sOp1, "") + "Attr_" + sName + " " + sOp + " " + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(sValue));

                    }
                    else if (nType == 3)
                    {
                        // Dates are formatted for SQL by gsDate2Sql and compared with the parsed
                        // operator.
                        sRet = sRet + BasicFunctions.IIf(sRet.bIsNotNullOrEmpty(), sOp1, "") + "Attr_" + sName + " " + sOp + " " + DataTools.gsDate2Sql(sValue);

                    }
                    else if (nType == 10)
                    {
                        // Text-area attributes always match as "contains", so "abc" becomes LIKE
                        // '%abc%'.
                        sValue = "%" + sValue + "%";
                        sRet = sRet + BasicFunctions.IIf(sRet.bIsNotNullOrEmpty(), sOp1, "") + "Attr_" + sName + " Like " + DataTools.gsStr2Sql(sValue);
                    }
                    else
                    {
                        // Any other type is compared as a quoted string with the parsed operator.
                        sRet = sRet + BasicFunctions.IIf(sRet.bIsNotNullOrEmpty(), sOp1, "") + "Attr_" + sName + " " + sOp + " " + DataTools.gsStr2Sql(sValue);
                    }



                }

                if (sZus.bIsNotNullOrEmpty())
                {
                    sZus = "(" + sZus + ")";
                }
                sRet = DataTools.gsClauseAnd(sRet, sZus);
            }

            string sEntityPermissionsWhere = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses", "");
            if (sEntityPermissionsWhere.bIsNotNullOrEmpty())
            {
                //Bei der Kennzeichenliste wird ohne alias aufgerufen
                sEntityPermissionsWhere = StringFunctions.Replace(sEntityPermissionsWhere, "tdAddresses.", "a.", false);
                sRet = DataTools.gsClauseAnd(sRet, sEntityPermissionsWhere);
            }

            return sRet;
        }




        /// <summary>
        /// Reads the txtAttributes XML and renames tags starting with chk, txt or cbo so they start
        /// with "Attr"; returns null when the result cannot be loaded, in which case msGetClause
        /// applies only permissions.
        /// </summary>
        private XmlDocument moGetAttrXml(string sParams)
        {
            var sXmlString = XmlFunctions.gsGetXMLText(sParams, "//*/txtAttributes", "");
            sXmlString = StringFunctions.Replace(sXmlString, "</chk", "</Attr");
            sXmlString = StringFunctions.Replace(sXmlString, "</txt", "</Attr");
            sXmlString = StringFunctions.Replace(sXmlString, "</cbo", "</Attr");
            sXmlString = StringFunctions.Replace(sXmlString, "<chk", "<Attr");
            sXmlString = StringFunctions.Replace(sXmlString, "<txt", "<Attr");
            sXmlString = StringFunctions.Replace(sXmlString, "<cbo", "<Attr");

            XmlDocument oXmlDoc = new XmlDocument();

            if (oXmlDoc.loadXML(sXmlString) == false)
            {
                return null;
            }
            else
            {
                return oXmlDoc;
            }
        }

        /// <summary>
        /// Collects attribute names from DlgParams children named "Use" plus the attribute name and
        /// set to "-1", for example UseColor gives "Color"; Use_SQL_Additiv is excluded because it
        /// holds the AND/OR switch.
        /// </summary>
        private string[] masGetAttributes(XmlDocument oXml)
        {
            XmlNodeList oParams = oXml.selectNodes("//DlgParams/*");

            string sAttr = "";
            foreach (XmlNode oNode in oParams)
            {
                if (StringFunctions.Left(oNode.nodeName, 3) == "Use" && oNode.nodeName != "Use_SQL_Additiv")
                {
                    if (oNode.text == "-1")
                    {
                        sAttr = sAttr + StringFunctions.Mid(oNode.nodeName, 4) + ";";
                    }
                }
            }

            string[] saRet;
            saRet = StringFunctions.Split(sAttr, ";");
            return saRet;
        }


        /// <summary>
        /// Two-character operators are checked first so "&lt;=" is not read as "&lt;" followed by
        /// "=5".
        /// </summary>
        void mGetOperator(ref string sOp, ref string sVal)
        {
            //Leerstellen löschen
            string sRet = StringFunctions.Replace(sVal, " ", "");
            string s = StringFunctions.Left(sRet, 1);
            string w = StringFunctions.Left(sRet, 2);
            sOp = "=";

            if (w == "<>" || w == "<=" || w == ">=")
            {
                sOp = w;
                sVal = StringFunctions.Mid(sRet, 3);
            }
            else
            {
                if (s == "=" || s == "<" || s == ">")
                {
                    sOp = s;
                    sVal = StringFunctions.Mid(sRet, 2);
                }

            }

        }


    }
}
