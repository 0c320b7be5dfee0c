/*
 * Checks the EU VAT numbers of customers or suppliers as a batch server process. The run starts
 * only if the company's own VAT number is a valid German one. A semicolon-separated parameter
 * string then becomes a WHERE clause that selects the records, and each selected ID is processed
 * on its own. A record whose stored check is still confirmed is skipped; otherwise its number is
 * tested locally against a per-country pattern and, if that passes, sent over HTTPS to a remote
 * confirmation service whose XML reply is parsed into an EUVATResult. Each processed record gets a
 * new tdEUVATCheck row and is pointed at it through EUVATCheckID, with the Type chosen in
 * bOpenBatch deciding the table at every step.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Implements the batch server process: open, list items, open batch, process each item, close.
    /// </summary>
    public class EUUStIDAnalysis : dorrador.Sys.Main.IServerProcess
    {
        /// <summary>
        /// Only Suppliers gets its own branch in the switches below; Customers and any other value
        /// fall to the customer branch.
        /// </summary>
        public enum wfType { Customers, Suppliers }

        #region IServerProcess

        /// <summary>
        /// Takes the first two characters of the own number as its country, so bValidateVATNumber's
        /// prefix comparison always agrees and the DE pattern decides. For example, 'DE123456789'
        /// passes, while 'DE12345' fails with code 209 and the translated message is added to the
        /// client's error list.
        /// </summary>
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // Die Eigene Ust ID muss erfasst sein
            string sTaxEUCountry = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EUVATNumber"); 
            string sCountry = StringFunctions.Left(sTaxEUCountry, 2);
            int lErrorCode = 0;
            if (sCountry.ToUpper() != "DE" || !bValidateVATNumber(oClientInfo, sTaxEUCountry, sCountry, ref lErrorCode))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte tragen Sie unter Administration/Grundlagen eine gültige eigene EUUStID ein, um die Prüfung durchführen zu können"));
                return false;
            }
            return true;
        }

        //------------------------------------------------------------------------------------------
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // Uses the same semicolon layout that gsGetClause reads: more than nine fields is the
            // filter dialog with the type at index 8, exactly three is a single record with the
            // type at index 1.
            string[] sWords = sParams.Split(new char[] { ';' });
            if (sWords.Length > 9)
            {
                oParams.set_Prop("Type", DataTypeFunctions.glCInt(sWords[8]));
            }
            else if (sWords.Length == 3)
            {
                // bProcessItem only tests whether CheckDate exists, not its value, so a
                // single-record run rechecks even a still-confirmed record.
                oParams.set_Prop("CheckDate", false);
                oParams.set_Prop("Type", DataTypeFunctions.glCInt(sWords[1]));
            }
            oParams.set_Prop("Print", "nein");
            // bVATConfirmed uses this as the cutoff day unless it equals DateTime.MinValue, in
            // which case the one-year rule applies instead.
            oParams.set_Prop("DueDate", DataTypeFunctions.gdtCDate(ClientValues.gvntGetClientValue(oClientInfo, "CheckVAT_DueDate")));
            return true;
        }

        //------------------------------------------------------------------------------------------
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        //------------------------------------------------------------------------------------------
        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }

        //------------------------------------------------------------------------------------------
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            FastString sbItemIDs = new FastString();
            bool bFirst = false;
            int lType = 0;
            string sClause = gsGetClause(oClientInfo, sParams, ref lType);
            string sKeyField;
            string sFromClause;
            switch (lType)
            {
                case (int)wfType.Suppliers:
                    sKeyField = "c.SupplierID";
                    // The left join keeps never-checked records so that the filter can test
                    // EUVATCheckDate IS NULL.
                    sFromClause = "tdSuppliers c left join tdEUVATCheck on c.EUVATCheckID=tdEUVATCheck.PosID";
                    break;
                default:    // Customers
                    sKeyField = "c.CustomerID";
                    sFromClause = "tdCustomers c left join tdEUVATCheck on c.EUVATCheckID=tdEUVATCheck.PosID";
                    break;
            }
            FastRecordset frsDB = DataMethods.gfrsGetFastRecordset(oClientInfo, sKeyField, sFromClause, sClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            while (!frsDB.EOF)
            {
                // Separators go only between IDs: rows 4, 9 and 12 give '4;9;12', and no rows give
                // an empty list.
                if (bFirst)
                    sbItemIDs.bAppend(";");
                else
                    bFirst = true;

                sbItemIDs.bAppend(frsDB[0].sValue);
                frsDB.MoveNext();
            }
            sItemList = sbItemIDs.sString;
            return true;
        }

        //------------------------------------------------------------------------------------------
        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            int lID = DataTypeFunctions.glCInt(sItemID);
            int lType = oParams.get_lProp("Type");
            string sPrint = oParams.get_sProp("Print");
            string sTableName;
            string sWhereClause;
            switch (lType)
            {
                case (int)wfType.Suppliers:
                    sTableName = "tdSuppliers c ";
                    sWhereClause = "c.SupplierID=" + lID.ToString();
                    break;
                default:    // Customers
                    sTableName = "tdCustomers c ";
                    sWhereClause = "c.CustomerID=" + lID.ToString();
                    break;
            }
            // The inner join on tdAddresses means a record without an address yields no row and is
            // skipped by the EOF return below.
            sTableName += "inner join tdAddresses a on c.AddressID=a.AddressID left join tdEUVATCheck on c.EUVATCheckID=tdEUVATCheck.PosID";
            // The first six fields are read by position below and the check fields by name, so
            // this order must stay in step with both.
            string sFieldList = "c.TaxEUCountry,c.EUVATNumber,a.Name1,a.Street,a.PostalCode,a.City,EUVATErrorCode,EUVATCheckDate,EUVATValidFrom,EUVATValidTill";
            string sUstId_1 = string.Empty;
            string sUstId_2 = string.Empty;
            string sCompanieName = string.Empty;
            string sStreet = string.Empty;
            string sPostalCode = string.Empty;
            string sCity = string.Empty;

            var rs = DataMethods.grsGetDBRecordset(oClientInfo, sFieldList, sTableName, sWhereClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (rs.EOF)
                return true;
            // Skipping here keeps still-confirmed records untouched, compared against the DueDate
            // stored by bOpenBatch.
            if (!oParams.bPropExists("CheckDate") && bVATConfirmed(rs["EUVATErrorCode"].lValue, rs["EUVATCheckDate"].dtValue, rs["EUVATValidFrom"].dtValue, rs["EUVATValidTill"].dtValue, oParams.get_dtProp("DueDate")))
                return true;

            // Column 0 is TaxEUCountry and column 1 is EUVATNumber, so sUstId_2 holds the country
            // and sUstId_1 the number.
            sUstId_2 = rs[0].sValue;
            sUstId_1 = rs[1].sValue;
            sCompanieName = rs[2].sValue;
            sStreet = rs[3].sValue;
            sPostalCode = rs[4].sValue;
            sCity = rs[5].sValue;

            int lEUVATErrorCode = 0;
            // The row ID is reserved before any outcome so that every branch inserts under it and
            // the final update can point the record at it.
            int lEUVATCheckID = RecordID.glGetNextRecordID(oClientInfo, "tdEUVATCheck");

            // A number rejected locally (code 201 or 209) is stored without a request. An
            // exception inside the validator returns false with code 0, and that case goes on to
            // the request.
            if (!bValidateVATNumber(oClientInfo, sUstId_1, sUstId_2, ref lEUVATErrorCode) && lEUVATErrorCode != 0)
            {
                mlDBExecuteInsert(oClientInfo, lID, lType, lEUVATCheckID, sUstId_1, sUstId_2, lEUVATErrorCode);
            }
            else
            {
                // The number is passed as msGetQueryString's sUstId_2 parameter, and the own
                // number is added there.
                string sURL = msGetQueryString(oClientInfo, sUstId_1, sCompanieName, sCity, sPostalCode, sStreet, sPrint);
                string sContent = string.Empty; 
                if (bGetHttpContent(oClientInfo, sURL, ref sContent))
                {
                    mlDBExecuteInsert(oClientInfo, lID, lType, lEUVATCheckID, sUstId_1, sUstId_2, sContent);
                }
                else
                    mlDBExecuteInsert(oClientInfo, lID, lType, lEUVATCheckID, sUstId_1, sUstId_2, 999);
            }
            // The method's result is true only when exactly one customer or supplier row was
            // updated.
            switch (lType)
            {
                case (int)wfType.Suppliers:
                    return mbUpdateSuppliers(oClientInfo, lEUVATCheckID, lID);
                default:    // Customers
                    return mbUpdateCustomers(oClientInfo, lEUVATCheckID, lID);
            }
        }

        #endregion

        /// <summary>
        /// Parses the service reply and stores its error code, the returned name and address fields
        /// and the validity dates.
        /// </summary>
        private int mlDBExecuteInsert(ClientInfo oClientInfo, int lID, int lType, int lEUVATCheckID, string sEUVATNumber, string sTaxEUCountry, string sContent)
        {
            Dictionary<string, string> oRowValues = new Dictionary<string, string>();
            oRowValues["PosID"] = lEUVATCheckID.ToString();
            EUVATResult oEUVATResult = moGetEUVATResult(sContent);
            mbSetRowValues(oClientInfo, lType, oRowValues, lID, sEUVATNumber, sTaxEUCountry, oEUVATResult);
            return DataMethods2.glDBExecute(oClientInfo, msGetInsertQuery(oRowValues));
        }

        /// <summary>
        /// Used when there is no reply, storing only the IDs, the check time, the error code, the
        /// number and the country.
        /// </summary>
        private int mlDBExecuteInsert(ClientInfo oClientInfo, int lID, int lType, int lEUVATCheckID, string sEUVATNumber, string sTaxEUCountry, int lEUVATErrorCode)
        {
            Dictionary<string, string> oRowValues = new Dictionary<string, string>();
            oRowValues["PosID"] = lEUVATCheckID.ToString();
            mbSetRowValues(oClientInfo, lType, oRowValues, lID, sEUVATNumber, sTaxEUCountry, lEUVATErrorCode);
            return DataMethods2.glDBExecute(oClientInfo, msGetInsertQuery(oRowValues));
        }

        /// <summary>
        /// Keys and Values of one Dictionary enumerate in the same order, so each column lines up
        /// with its value; values must already be SQL literals.
        /// </summary>
        private string msGetInsertQuery(Dictionary<string, string> oRowValues)
        {
            StringBuilder sbText = new StringBuilder();
            sbText.Append("INSERT INTO tdEUVATCheck (");
            sbText.Append(String.Join(",", oRowValues.Keys));
            sbText.Append(") VALUES (");
            sbText.Append(String.Join(",", oRowValues.Values));
            sbText.Append(")");
            return sbText.ToString();
        }

        /// <summary>
        /// The ID column name follows lType, and the check date is the current local time of the
        /// server process.
        /// </summary>
        private bool mbSetRowValues(ClientInfo oClientInfo, int lType, Dictionary<string, string> oRowValues, int lID, string sEUVATNumber, string sTaxEUCountry, int lEUVATErrorCode)
        {
            switch (lType)
            {
                case (int)wfType.Suppliers:
                    oRowValues["SupplierID"] = lID.ToString();
                    break;
                default:    // Customers
                    oRowValues["CustomerID"] = lID.ToString();
                    break;
            }
            oRowValues["EUVATCheckDate"] = DataTools.gsDateTime2Sql(DateTime.Now);
            oRowValues["EUVATErrorCode"] = lEUVATErrorCode.ToString();
            oRowValues["EUVATNumber"] = sEUVATNumber.gs2Sql(15);
            oRowValues["TaxEUCountry"] = sTaxEUCountry.gs2Sql(3);
            return true;
        }

        /// <summary>
        /// Calls the error-code overload first for the common columns, then adds the reply fields.
        /// </summary>
        private bool mbSetRowValues(ClientInfo oClientInfo, int lType, Dictionary<string, string> oRowValues, int lID, string sEUVATNumber, string sTaxEUCountry, EUVATResult oEUVATResult)
        {
            mbSetRowValues(oClientInfo, lType, oRowValues, lID, sEUVATNumber, sTaxEUCountry, oEUVATResult.lEUVATErrorCode);
            oRowValues["EUVATResultName"] = oEUVATResult.sEUVATResultName.gs2Sql(1);
            oRowValues["EUVATResultCity"] = oEUVATResult.sEUVATResultCity.gs2Sql(1);
            oRowValues["EUVATResultPostalCode"] = oEUVATResult.sEUVATResultPostalCode.gs2Sql(1);
            oRowValues["EUVATResultStreet"] = oEUVATResult.sEUVATResultStreet.gs2Sql(1);
            // A date the reply lacked or that failed to parse is DateTime.MinValue and is written
            // as such.
            oRowValues["EUVATValidFrom"] = DataTools.gsDateTime2Sql(oEUVATResult.dtValidFrom);
            oRowValues["EUVATValidTill"] = DataTools.gsDateTime2Sql(oEUVATResult.dtValidTill);
            return true;
        }

        /// <summary>
        /// With no due date, bVATConfirmed applies its one-year rule.
        /// </summary>
        public static bool gbVATConfirmed(int lErrorCode, DateTime dtEUVATCheckDate, DateTime dtEUVATValidFrom, DateTime dtEUVATValidTill)
        {
            return bVATConfirmed(lErrorCode, dtEUVATCheckDate, dtEUVATValidFrom, dtEUVATValidTill, DateTime.MinValue);
        }

        /// <summary>
        /// A stored check is confirmed only when it exists, is recent enough, has one of the listed
        /// codes, and its check date lies inside the reported validity range.
        /// </summary>
        internal static bool bVATConfirmed(int lErrorCode, DateTime dtEUVATCheckDate, DateTime dtEUVATValidFrom, DateTime dtEUVATValidTill, DateTime dtDueDate)
        {
            if (dtEUVATCheckDate == DateTime.MinValue)
                return false;   // never checked

            if (dtDueDate == DateTime.MinValue)
            {   
                // A check made 400 days ago plus one year is already past, so it returns false;
                // one made 300 days ago passes this test.
                if (dtEUVATCheckDate.AddYears(1) <= DateTime.Now)
                    return false;   // verify again if date is older than 1 year
            }
            else
            {
                // Only the date part is compared: a check made on the due day itself counts as
                // stale, one made the day after does not.
                if (dtEUVATCheckDate.Date <= dtDueDate)
                    return false;   // verify again if due date is passed
            }

            switch (lErrorCode)
            {
                case 200:
                case 218:
                case 219:
                case 222:
                case 223:
                    // A missing ValidTill means open-ended, and a missing ValidFrom is MinValue,
                    // so the lower bound then always holds.
                    if (dtEUVATCheckDate >= dtEUVATValidFrom && (dtEUVATValidTill == DateTime.MinValue || dtEUVATCheckDate <= dtEUVATValidTill))
                        return true;
                    break;
            }
            return false;
        }

        /// <summary>
        /// True only when exactly one supplier row received the new check ID.
        /// </summary>
        private bool mbUpdateSuppliers(ClientInfo oClientInfo, int lEUVATCheckID, int lSupplierID)
        {
            return DataMethods2.glDBUpdate(oClientInfo, "tdSuppliers", "EUVATCheckID=" + lEUVATCheckID.ToString(), "SupplierID=" + lSupplierID.ToString()) == 1;
        }

        /// <summary>
        /// True only when exactly one customer row received the new check ID.
        /// </summary>
        private bool mbUpdateCustomers(ClientInfo oClientInfo, int lEUVATCheckID, int lCustomerID)
        {
            return DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "EUVATCheckID=" + lEUVATCheckID.ToString(), "CustomerID=" + lCustomerID.ToString()) == 1;
        }

        /// <summary>
        /// Builds a GET query from the own number plus the partner's number, name, city, postal
        /// code and street, each URL-encoded and joined with '&amp;'.
        /// </summary>
        private string msGetQueryString(ClientInfo oClientInfo, string sUstId_2, string sCompanyName, string sCity, string sPostalCode, string sStreet, string sPrint)
        {
            // The own number is read here, so callers pass only the partner data.
            string sUstId_1 = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EUVATNumber");
            List<string> oParams = new List<string>();
            oParams.Add("UstId_1=" + StringFunctions.gsEncodeStringURL(sUstId_1));
            oParams.Add("UstId_2=" + StringFunctions.gsEncodeStringURL(sUstId_2));
            oParams.Add("Firmenname=" + StringFunctions.gsEncodeStringURL(sCompanyName));
            oParams.Add("Ort=" + StringFunctions.gsEncodeStringURL(sCity));
            oParams.Add("PLZ=" + StringFunctions.gsEncodeStringURL(sPostalCode));
            oParams.Add("Strasse=" + StringFunctions.gsEncodeStringURL(sStreet));
            return "https://evatr.bff-online.de/evatrRPC?"+String.Join("&", oParams);
        }

        /// <summary>
        /// Each data node is expected to hold exactly two strings, a key and its value; other
        /// shapes and unknown keys are ignored, and fields never found keep their defaults.
        /// </summary>
        private EUVATResult moGetEUVATResult(string sContent)
        { 
            EUVATResult oResult = new EUVATResult();
           
            XmlDocument oDocument = new XmlDocument();
            oDocument.loadXML(sContent);
            var oNodes = oDocument.selectNodes("//params/param/value/array/data");
            if (oNodes != null)
            {
                foreach (XmlNode oNode in oNodes)
                {
                    if (oNode != null)
                    {
                        var oItems = oNode.selectNodes("value/string");
                        if (oItems != null && oItems.length == 2)
                        {
                            switch (oItems.get_item(0).text)
                            {
                                case "ErrorCode":
                                    // A code that does not parse leaves 0, which bVATConfirmed
                                    // does not accept.
                                    int.TryParse(oItems.get_item(1).text, out oResult.lEUVATErrorCode);
                                    break;
                                case "Erg_Name":
                                    oResult.sEUVATResultName = oItems.get_item(1).text;
                                    break;
                                case "Erg_Ort":
                                    oResult.sEUVATResultCity = oItems.get_item(1).text;
                                    break;
                                case "Erg_PLZ":
                                    oResult.sEUVATResultPostalCode = oItems.get_item(1).text;
                                    break;
                                case "Erg_Str":
                                    oResult.sEUVATResultStreet = oItems.get_item(1).text;
                                    break;
                                case "Gueltig_ab":
                                    // DateTime.TryParse uses the current culture, and text it
                                    // cannot read leaves DateTime.MinValue.
                                    DateTime.TryParse(oItems.get_item(1).text, out oResult.dtValidFrom);
                                    break;
                                case "Gueltig_bis":
                                    DateTime.TryParse(oItems.get_item(1).text, out oResult.dtValidTill);
                                    break;
                            }
                        }
                    }
                }
            }
            return oResult;
        }

        /// <summary>
        /// Returns the WHERE clause and sets lType through the ref parameter; any other field count
        /// leaves lType at 0 and only the closing condition.
        /// </summary>
        public static string gsGetClause(ClientInfo oClientInfo, string sParams, ref int lType)
        {
            string sClause = string.Empty;

            string[] sWords = sParams.Split(new char[] { ';' });
            lType = 0;

            // Fields 0 to 8 are from-number, to-number, group, include-subgroups flag, country,
            // foreign-division flag, check-status option, deactivated flag and type.
            if (sWords.Length > 9)  // Filter dialog
            {
                string sFromID = sWords[0];
                string sToID = sWords[1];
                string sGroup = sWords[2];
                bool bChild = DataTypeFunctions.gbCBool(sWords[3]);
                string sCountry = sWords[4];
                bool bForeignDivision = DataTypeFunctions.gbCBool(sWords[5]);
                int lVATError = DataTypeFunctions.glCInt(sWords[6]);
                bool bDeactivated = DataTypeFunctions.gbCBool(sWords[7]);
                lType = DataTypeFunctions.glCInt(sWords[8]);

                if (sFromID.bIsNotNullOrEmpty())
                {
                    switch (lType)
                    {
                        case (int)wfType.Suppliers:
                            sClause = sClause.gsClauseAnd("SupplierNumber >= " + sFromID.gs2Sql());
                            break;
                        default:    // Customers
                            sClause = sClause.gsClauseAnd("CustomerNumber >= " + sFromID.gs2Sql());
                            break;
                    }
                }
                if (sToID.bIsNotNullOrEmpty())
                {
                    switch (lType)
                    {
                        case (int)wfType.Suppliers:
                            sClause = sClause.gsClauseAnd("SupplierNumber <= " + sToID.gs2Sql());
                            break;
                        default:    // Customers
                            sClause = sClause.gsClauseAnd("CustomerNumber <= " + sToID.gs2Sql());
                            break;
                    }
                }
                if (sCountry.bIsNotNullOrEmpty())
                    sClause = sClause.gsClauseAnd("c.TaxEUCountry = " + sCountry.gs2Sql());

                // With the subgroup flag, the group's tree path plus '%' selects it and every
                // group below it; if the group has no tree value, only the group itself matches.
                if (!string.IsNullOrEmpty(sGroup))
                {
                    // The quoted group is reused in the tree lookup and in every comparison below.
                    sGroup = sGroup.gs2Sql();
                    switch (lType)
                    {
                        case (int)wfType.Suppliers:
                            if (!bChild)
                                sClause = DataTools.gsClauseAnd(sClause, "c.SupplierGroup=" + sGroup);
                            else
                            {
                                string sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + sGroup, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (sGroupTree.bIsNotNullOrEmpty())
                                    sClause = DataTools.gsClauseAnd(sClause, "c.SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sGroupTree + "%").gs2Sql() + ")");
                                else
                                    sClause = DataTools.gsClauseAnd(sClause, "c.SupplierGroup=" + sGroup);
                            }
                            break;
                        default:    // Customers
                            if (!bChild)
                                sClause = DataTools.gsClauseAnd(sClause, "c.CustomerGroup=" + sGroup);
                            else
                            {
                                string sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sGroup, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (sGroupTree.bIsNotNullOrEmpty())
                                    sClause = DataTools.gsClauseAnd(sClause, "c.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sGroupTree + "%").gs2Sql() + ")");
                                else
                                    sClause = DataTools.gsClauseAnd(sClause, "c.CustomerGroup=" + sGroup);
                            }
                            break;
                    }
                }
                // Unless foreign divisions are wanted, records of the current division or with no
                // division remain.
                if (!bForeignDivision)
                    sClause = DataTools.gsClauseAnd(sClause, "(c.Division=" + oClientInfo.oClientProperties.lDivisionNr.ToString() + " OR c.Division IS NULL OR c.Division=0)");
                // When this flag is set, only records with InActive=0 remain.
                if (bDeactivated)
                    sClause = DataTools.gsClauseAnd(sClause, "c.InActive=0");

                // Option 1 is the SQL form of bVATConfirmed without a due date (never checked, 365
                // days or older, or a code outside the list), option 3 keeps listed codes only,
                // and 0 or other values add nothing.
                switch (lVATError)
                {
                    case 1:
                        sClause = DataTools.gsClauseAnd(sClause, "(EUVATCheckDate IS NULL OR datediff(day,EUVATCheckDate,getdate())>=365 OR EUVATErrorCode NOT IN(200,218,219,222,223))");
                        break;
                    case 2: // Noch nicht überprüft
                        sClause = DataTools.gsClauseAnd(sClause, "EUVATCheckDate IS NULL");
                        break;
                    case 3:
                        sClause = DataTools.gsClauseAnd(sClause, "EUVATErrorCode IN (200,218,219,222,223)");
                        break;
                }
            }
            else if (sWords.Length == 3)    // Task on single customer/supplier
            {
                // Single-record form: field 0 is the ID and field 1 the type; the third field is
                // not read here.
                int lID = DataTypeFunctions.glCInt(sWords[0]);
                lType = DataTypeFunctions.glCInt(sWords[1]);
                switch (lType)
                {
                    case (int)wfType.Suppliers:
                        sClause = "c.SupplierId=" + lID.ToString();
                        break;
                    default:    // Customers
                        sClause = "c.CustomerId=" + lID.ToString();
                        break;
                }
            }
            // Added in every form, so German numbers and blank ones, e.g. 'DE123456789' or '  ',
            // never enter the list.
            sClause = DataTools.gsClauseAnd(sClause, "LEFT(c.EUVATNumber, 2)<>'DE' AND replace(c.EUVATNumber, ' ', '')<>''");
            return sClause;
        }

        /// <summary>
        /// Fetches the URL with a plain GET and returns the body; any exception is logged with the
        /// URL and yields false, leaving sResult as passed in.
        /// </summary>
        private bool bGetHttpContent(ClientInfo oClientInfo, string sUrl, ref string sResult)
        {
            try
            {
                // SecurityProtocol is static, so this setting applies to all later connections in
                // the process as well.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Uri site = new Uri(sUrl.Trim());
                HttpWebRequest wrGETURL = (HttpWebRequest)WebRequest.Create(site);
                using (StreamReader reader = new StreamReader(wrGETURL.GetResponse().GetResponseStream()))
                {
                    sResult = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "Fehler beim Auslesen der Seite") + " " + sUrl + StringFunctions.vbCrLf() + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a number without network access: 201 for an empty number or a prefix that differs
        /// from the country, 209 for a pattern mismatch, and true without a check for countries
        /// that have no pattern.
        /// </summary>
        public static bool bValidateVATNumber(ClientInfo oClientInfo, string sEUVATNumber, string sTaxEUCountry, ref int lErrorCode)
        {
            lErrorCode = 0;
            try
            {
                if (string.IsNullOrEmpty(sEUVATNumber))
                { 
                    lErrorCode = 201;
                    return false;
                }

                // An empty country falls back to the company's Country property.
                if (string.IsNullOrEmpty(sTaxEUCountry))
                    sTaxEUCountry = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country");

                string expr = msGetPattern(sTaxEUCountry);
                if (string.IsNullOrEmpty(expr))
                   return true;

                // The prefix comparison ignores case and runs before trimming: country 'FR' with
                // 'DE123456789' gives 201, as does a number with leading spaces.
                if (StringFunctions.LCase(StringFunctions.Left(sTaxEUCountry, 2)) != StringFunctions.LCase(StringFunctions.Left(sEUVATNumber, 2)))
                { 
                    lErrorCode = 201;
                    return false;
                }
                // Matching is case-sensitive on the trimmed number: 'ATU12345678' fits the AT
                // pattern, while 'ATU1234567' gives 209.
                Regex reg = new Regex(expr, RegexOptions.IgnorePatternWhitespace);
                if (reg.IsMatch(sEUVATNumber.Trim()))
                    return true;

                lErrorCode = 209;
                return false;
            }
            catch (Exception ex)
            {
                // Logs the translated message with the exception and returns false while
                // lErrorCode stays 0, which bProcessItem treats as no local rejection.
                string sExMessage = Dictionary.gsTranslate(oClientInfo, "Interner Fehler bei der {0} Nummer Prüfung");
                oClientInfo.LogSysEvent(String.Format(sExMessage, "EU USt.ID") + ":" + StringFunctions.vbCrLf() + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Maps a country code, ignoring case, to an anchored pattern with an optional prefix;
        /// unknown codes get an empty string, which the caller treats as nothing to check.
        /// </summary>
        private static string msGetPattern(string sTaxEUCountry)
        { 
            // Regulärer Ausdruck für ganze USt-Id-Länder

            switch (sTaxEUCountry.ToUpper())
            {
                case "AT":
                    return "^(AT)?U[0-9]{8}$";
                case "BE":
                    return "^(BE)?0?[0-9]{9}$";
                case "BG":
                    return "^(BG)?[0-9]{9,10}$";
                case "CY":
                    return "^(CY)?[0-9]{8,8}[A-Z]{1,1}$";
                case "CZ": 
                    return "^(CZ)?[0-9]{8,10}$";
                case "DE":
                    return "^(DE)?[0-9]{9}$";
                case "DK": 
                    return "^(DK)?[0-9]{8}$";
                case "EE":
                    return "^(EE)?[0-9]{9}$";
                // This country is keyed as EL, and the pattern accepts either EL or GR as prefix.
                case "EL":
                    return "^(EL|GR)?[0-9]{9}$";
                case "ES":
                    return "^(ES)?[0-9A-Z][0-9]{7}[0-9A-Z]$";
                case "FI":
                    return "^(FI)?[0-9]{8}$";
                case "FR": 
                    return "^(FR)?[0-9A-Z]{2}[0-9]{9}$";
                case "GB": 
                    // Accepts nine or twelve digits, or two letters followed by three digits.
                    return "^(GB)?([0-9]{9}([0-9]{3})?|[A-Z]{2}[0-9]{3})$";
                case "HU": 
                    return "^(HU)?[0-9]{8}$";
                case "IE":
                    return "^(IE)?([0-9][0-9A-Z][0-9]{5}[A-Z]|[0-9]{7}[A-W][A-I])$";
                case "IT": 
                    return "^(IT)?[0-9]{11}$";
                case "LT": 
                    return "^(LT)?([0-9]{9}|[0-9]{12})$";
                case "LU": 
                    return "^(LU)?[0-9]{8}$";
                case "LV": 
                    return "^(LV)?[0-9]{11}$";
                case "MT": 
                    return "^(MT)?[0-9]{8}$";
                case "NL": 
                    return "^(NL)?[0-9]{9}B[0-9]{2}$";
                case "PL": 
                    return "^(PL)?[0-9]{10}$";
                case "PT": 
                    return "^(PT)?[0-9]{9}$";
                case "RO": 
                    // Any run of two to ten digits is accepted.
                    return "^(RO)?[0-9]{2,10}$";
                case "SE": 
                    return "^(SE)?[0-9]{12}$";
                case "SI": 
                    return "^(SI)?[0-9]{8}$";
                case "SK": 
                    return "^(SK)?[0-9]{10}";
                case "HR":
                    return "^(HR)?[0-9]{11}";
            }
            return "";
        }
    }

    /// <summary>
    /// Holds a parsed reply; fields the reply lacked stay null, 0 or DateTime.MinValue.
    /// </summary>
    public class EUVATResult
    {
        public int lEUVATErrorCode;
        public string sEUVATResultName;
        public string sEUVATResultCity;
        public string sEUVATResultPostalCode;
        public string sEUVATResultStreet;
        public DateTime dtValidFrom;
        public DateTime dtValidTill;

        /// <summary>
        /// Maps the one-letter result codes A to D to translated labels, looked up without regard
        /// to case, so 'a' and 'A' give the same label.
        /// </summary>
        public static Dictionary<string, string> goResults(ClientInfo oClientInfo)
        {
            Dictionary<string, string> oResults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            oResults.Add("A", Dictionary.gsTranslate(oClientInfo, "stimmt überein"));
            oResults.Add("B", Dictionary.gsTranslate(oClientInfo, "stimmt nicht überein"));
            oResults.Add("C", Dictionary.gsTranslate(oClientInfo, "nicht angefragt"));
            oResults.Add("D", Dictionary.gsTranslate(oClientInfo, "vom EU-Mitgliedsstaat nicht mitgeteilt"));
            return oResults;
        }
    }
}
