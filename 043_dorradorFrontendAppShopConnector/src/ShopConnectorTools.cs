/*
 * Resolves web-shop identifiers to local records and creates local addresses, contacts, customers
 * and products, as static helpers over the shared database layer. Creation first copies missing
 * values from a template record chosen per shop, and for addresses and customers also per country.
 * It then reshapes name fields with goFormatAddress and builds an INSERT with a new id and a
 * number drawn from a number template. Afterwards it resolves title placeholders and writes a
 * shop-to-local mapping row, so later lookups find the record directly. Product export walks a
 * profile's field assignments in goGetProductFieldMapping, reading each value through
 * gsGetProductField and gsGetFormatedValue. Most failures are logged and returned as 0, false or
 * an empty string; a few paths throw.
 */
using dorrador.TalsaLor;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Sales.Prices;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;


namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>
    /// Holds no instance state; every member is static, and each call reads or writes the database
    /// through the ClientInfo it is given.
    /// </summary>
    public class ShopConnectorTools
    {

        /// <summary>
        /// Prüft Anzahl der Parameter und splittet die Semikolon-separierten Parameter.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lExpectedParamCount">Anzahl der erwarteten Parameter</param>
        /// <param name="sParamsString"></param>
        /// <param name="asParams">Array der Parameter</param>
        /// <returns></returns>
        public static bool mbGetParamsArray(ClientInfo oClientInfo, int lExpectedParamCount, string sParamsString, ref string[] asParams)
        {
            // A null parameter string makes Split throw; that exception is caught below like a
            // count mismatch, so the caller only ever sees false.
            try
            {
                asParams = sParamsString.Split(';');
                // UBound is the highest index, so with 3 expected parameters "a;b" gives upper
                // bound 1, which is below 2, and fails. Extra trailing parameters are accepted,
                // and an empty string still yields one empty element.
                if (BasicFunctions.UBound(asParams) < lExpectedParamCount - 1) throw new Exception("Fehler bei der Parameterübergabe an die Schnittstellenfunktion.");
            }
            catch (Exception ex)
            {
                // When the count check fails, asParams has already been assigned the short split
                // result, so callers must test the return value before reading it.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler bei der Parameterprüfung", ex, 1);
                return false;
            }
            return true;
        }

        #region Contact

        /// <summary>
        /// Gibt ContactID zu Mail zurück. Sucht bei mehreren Kontakten denjenigen mit jüngstem creationDate
        /// </summary>
        /// <param name="lShopID"></param>
        /// <param name="sEmail"></param>
        /// <returns></returns>
        public static int glContact(ClientInfo oClientInfo, int lShopID, string sEmail)
        {
            // Stays 0 when no row matches, which callers treat as "no contact found".
            int lResult = 0;

            // The inner joins only find contacts whose address also belongs to a customer; a
            // contact on an address without a customer is never returned.
            string sTable = "tdContacts co INNER JOIN tdAddresses a on co.AddressID = a.AddressID INNER JOIN tdCustomers c on c.AddressID = a.AddressID";

            // Rows are sorted by the customer's creation date, newest first, and only the first
            // row is read. Several contacts with the same e-mail therefore resolve to the one
            // whose customer is newest.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ContactID", sTable, "co.EMail=" + sEmail.gs2Sql(), "", "c.CreationDate DESC");
            if (!rs.EOF)
            {
                lResult = rs["ContactID"].lValue;
            } 

            return lResult;
        }

        #endregion

        #region Customer

        /// <summary>
        /// Gibt CustomerID zum Shopkunden zurück
        /// </summary>
        /// <param name="lShopID"></param>
        /// <param name="sShopCustomerID"></param>
        /// <returns></returns>
        public static int glCustomer(ClientInfo oClientInfo, int lShopID, string sShopCustomerID, string sCustomerNumberShop, string sEmail, int lDivisionID = 0)
        {
            string sTable;
            // Stays 0 on every failing branch, and the method returns 0 for "not found" or "could
            // not be resolved".
            int lCustomerID = 0;

            // Empty and "0" both mean the shop sent no customer id, so the mapping lookup is
            // skipped and the configured assignment field decides.
            if (sShopCustomerID.Length > 0 && sShopCustomerID != "0")
            {
                lCustomerID = ShopConnectorCustomer.glGetCustomerID(oClientInfo, lShopID, sShopCustomerID);
                if (lCustomerID > 0)
                {
                    return lCustomerID;
                }
            }
            // Ermittle Zuordnungsfeld.
            ShopConnectorConfig oShopConnectorConfig = new ShopConnectorConfig();
            // Without a loaded shop configuration there is no assignment rule, so resolution stops
            // here.
            if (!oShopConnectorConfig.bLoad(oClientInfo, lShopID))
            {
                return 0;
            }

            // The configured value picks exactly one strategy: "CustomerNumber", "EMail" or
            // "Attribute". Any other value, including the empty default, falls through to the
            // final else and returns 0.
            string sCustomerAssignmentField = oShopConnectorConfig.oMember.get_sProp("CustomerAssignmentField", "");
            // Matches the shop's customer number against local CustomerNumber among customers not
            // flagged Inactive = -1; if nothing matches, lCustomerID stays 0.
            if (sCustomerAssignmentField.Equals("CustomerNumber"))
            {
                //Über Kundennummer in tdCustomers.
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "Inactive<>-1 and CustomerNumber=" + sCustomerNumberShop.gs2Sql());
            }
            else if (sCustomerAssignmentField.Equals("EMail"))
            {
                //Über Kundenmail in tdAddresses.
                sTable = "tdCustomers c INNER JOIN tdAddresses a on c.AddressID = a.AddressID";
                // First looks for the e-mail on the customer's own address, among active
                // customers, newest first.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "CustomerID", sTable, "c.Inactive<>-1 and EMail=" + sEmail.gs2Sql(), "", "c.CreationDate DESC");
                if (!rs.EOF)
                {
                    lCustomerID = rs["CustomerID"].lValue;
                }
                else
                {
                    //Über Eintrag in tdContacts.
                    sTable = "tdContacts co INNER JOIN tdAddresses a on co.AddressID = a.AddressID INNER JOIN tdCustomers c on c.AddressID = a.AddressID";
                    // Fallback: the same e-mail on a contact whose address belongs to an active
                    // customer, again taking the newest customer.
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "CustomerID", sTable, "c.Inactive<>-1 and co.EMail=" + sEmail.gs2Sql(), "", "c.CreationDate DESC");
                    if (!rs.EOF)
                    {
                        lCustomerID = rs["CustomerID"].lValue;
                    }
                }
                // Both e-mail lookups failed, so no mapping row is written.
                if (lCustomerID == 0)
                {
                    return 0;
                }
            }
            else if (sCustomerAssignmentField.Equals("Attribute"))
            {
                // The attribute name comes from configuration and is inserted into the column name
                // ATTR_<name>; an empty name ends resolution with 0.
                string sCustomerAssignmentAttribute = oShopConnectorConfig.oMember.get_sProp("CustomerAssignmentAttribute", "");
                if (string.IsNullOrEmpty(sCustomerAssignmentAttribute))
                {
                    return 0;
                }

                sTable = "tdAttributeValues av INNER JOIN tdCustomers c ON c.AddressID = av.RecordID";
                // Compares the attribute column against the shop customer number. Attribute rows
                // are joined on the customer's AddressID, and unlike the other strategies this
                // filter does not exclude inactive customers.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "c.CustomerID", sTable, "EntityID=1000 AND ATTR_" + sCustomerAssignmentAttribute + " = " + sCustomerNumberShop.gs2Sql());
                if (rs.EOF)
                {
                    return 0;
                }
                // Only the first matching row is used; further matches are not considered.
                lCustomerID = rs["CustomerID"].lValue;
                rs.MoveNext();
            }
            else
            {
                return 0;
            }

            // A customer found by a fallback strategy is recorded against the shop's customer id,
            // so the next call with the same id returns at the mapping lookup above.
            if (lCustomerID > 0 &&
                 sShopCustomerID.Length > 0 && sShopCustomerID != "0")
            {
                ShopConnectorCustomer oShopConnectorCustomer = new ShopConnectorCustomer();
                oShopConnectorCustomer.oMember.set_Prop("CustomerID", lCustomerID);
                oShopConnectorCustomer.oMember.set_Prop("ShopID", lShopID);
                oShopConnectorCustomer.oMember.set_Prop("ShopCustomerID", sShopCustomerID);
                oShopConnectorCustomer.oMember.set_Prop("SyncDate", DateTime.Now);
                // If the mapping row cannot be stored, the method reports 0 even though a matching
                // customer exists.
                if (!oShopConnectorCustomer.bInsert(oClientInfo))
                {
                    return 0;
                }
            }

            // Here lCustomerID can still be 0, for example after a customer-number lookup without
            // a match.
            if (lCustomerID > 0)
            {
                return lCustomerID;
            }
            return 0;
        }

        #endregion

        #region Product

        /// <summary>
        /// ProductID zur mapping-Tabelle existiert.
        /// </summary>
        /// <param name="sShopProductID"></param>
        /// <returns></returns>
        public static bool gbCheckProductExists(ClientInfo oClientInfo, int lShopID, string sShopProductID, string sProductVariantID)
        {
            // The product counts as existing only if the mapping lookup yields a positive local
            // id; shop product id and variant id are both part of the lookup.
            if (ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, sShopProductID, sProductVariantID) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Liefert die Fields im Dictionary
        /// Achtung: durch Zeilenumbrüche bzw. Link-Generierung können DoubleKeys entstehen (z.B. wenn mehrere Links erzeugt werden sollen)
        /// </summary>
        /// <param name="lProductID"></param>
        /// <param name="lProductProfileID"></param>
        /// <returns></returns>
        public static Dictionary<string, string> goGetProductFieldMapping(ClientInfo oClientInfo, int lProductID, int lVariantID, int lProductProfileID, bool bOnlyLanguage = false, bool bDoubleFields = false)
        {
            // Keyed by the shop-side property name. Without bDoubleFields each key may occur once;
            // with it, repeated keys are merged into a comma-separated value.
            Dictionary<string, string> sFields = new Dictionary<string, string>();
            // Per assignment the query loads formatting limits, up to four parameter name/value
            // pairs, fixed text, mapping flags, and the local table/field to read from.
            string fields = @" ppfa.[MaxFieldLength]
                              ,ppfa.[Decimals]
                              ,ppfa.[Param1Name]
                              ,ppfa.[Param1Value]
                              ,ppfa.[Param2Name]
                              ,ppfa.[Param2Value]
                              ,ppfa.[Param3Name]
                              ,ppfa.[Param3Value]
                              ,ppfa.[Param4Name]
                              ,ppfa.[Param4Value]
                              ,ppfa.[FixText]
                              ,ppfa.[ShopFieldName]
                              ,pf.FieldID
	                          ,pf.FieldName
                              ,pf.TableName
	                          ,pf.FieldType
	                          ,pf.FieldDesc
                              ,ppfa.ValueMapping
                              ,ppfa.ForceEmpty
	                          ,stf.FieldName as PropName
	                          ,stf.FieldDesc as PropDesc ";
            // The left join keeps assignments that have no shop type field; for those the name
            // falls back to ShopFieldName below.
            string tables = @" [tdSCProductProfileFieldAssignments] ppfa
                              INNER JOIN [tdSCProductFields] pf
                              on ppfa.FieldID = pf.FieldID
                              LEFT JOIN [dbo].[tdSCShopTypeFields] stf
                              on ppfa.ShopTypeFieldID = stf.ShopTypeFieldID ";
            // Only the given profile's assignments are read, in the order the database returns
            // them, which also decides which duplicate is met first.
            string filter = "ppfa.ProductProfileID = " + lProductProfileID;
            // Restricts the result to language-dependent fields, identified by a first parameter
            // named "Language".
            if (bOnlyLanguage)
            {
                filter = filter.gsClauseAnd("ppfa.[Param1Name] = 'Language'");
            }
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, fields, tables, filter);
            while (!rs.EOF)
            {
                bool bAdd = false;
                // PropName comes from the shop type field; an empty one means the assignment's own
                // ShopFieldName is used as the key.
                string propName = rs["PropName"].sValue;
                if (string.IsNullOrEmpty(propName))
                {
                    propName = rs["ShopFieldName"].sValue;
                }
                string fixText = rs["FixText"].sValue;
                // The value starts as the fixed text. A database lookup replaces it when the fixed
                // text is empty or contains a "{" marker such as {pre}, {2} or a ">0" rule written
                // in braces.
                string value = rs["FixText"].sValue;
                if (string.IsNullOrEmpty(value) || fixText.Contains("{"))
                {
                    // value ist nicht ausgefüllt, ermittle Wert aus angegebener Tabelle/Field.
                    Dictionary<string, string> sParams = new Dictionary<string, string>();
                    // Equal parameter names overwrite each other, so unused slots with the same
                    // empty name collapse into a single entry holding the later value.
                    sParams[rs["Param1Name"].sValue] = rs["Param1Value"].sValue;
                    sParams[rs["Param2Name"].sValue] = rs["Param2Value"].sValue;
                    sParams[rs["Param3Name"].sValue] = rs["Param3Value"].sValue;
                    sParams[rs["Param4Name"].sValue] = rs["Param4Value"].sValue;
                    string sTable = rs["TableName"].sValue;
                    string Field = rs["FieldName"].sValue;
                    // gsGetProductField logs its own errors and returns an empty or partial
                    // result, so a failed lookup shows up here as an empty value, not an
                    // exception.
                    value = gsGetProductField(oClientInfo, lProductID, lVariantID, sTable, Field, sParams);
                    int maxFieldLength = rs["MaxFieldLength"].lValue;
                    int decimals = rs["Decimals"].lValue;
                    // Truncation to MaxFieldLength happens before rounding to Decimals; a
                    // non-numeric value with Decimals above 0 makes decimal.Parse throw out of
                    // this method.
                    value = gsGetFormatedValue(value, maxFieldLength, decimals);
                }

                // Setting bAdd to true means the field is skipped. A ">0" marker drops the field
                // whenever the looked-up value is exactly "0".
                if (fixText.Contains(">0") && value == "0")
                {
                    bAdd = true;
                }

                // Prepends the text between {pre} and {/pre} to a non-empty value. With fixed text
                // "{pre}EAN: {/pre}" and value "123", the start is 0+5=5 and the length is 10-5=5,
                // giving "EAN: 123".
                if (fixText.Contains("{pre}") && !string.IsNullOrEmpty(value) && value != "")
                {
                    value = fixText.Substring(fixText.IndexOf("{pre}") + 5, fixText.IndexOf("{/pre}") - 5) + value;
                }

                // With an empty value, the fixed text minus its "{2}" marker becomes the value,
                // acting as a default text.
                if (value.Length == 0 && fixText.Contains("{2}"))
                {
                    value = fixText.Replace("{2}", "");
                }

                // wenn Mapping definiert ist, versuche Wert zu mappen
                if (rs["ValueMapping"].lValue == -1)
                {
                    // When the assignment's ValueMapping flag is -1, the value is translated
                    // through the mapping table. Matching uses mfValue alone, and no match or an
                    // empty ShopValue keeps the original value.
                    string sShopValue = DataMethods.gsGetDBValue(oClientInfo, "ShopValue", "tdSCProductProfileFieldMappings", "mfValue=" + DataTools.gsStr2Sql(value));
                    if (sShopValue.Length > 0)
                    {
                        value = sShopValue;
                    }
                }

                // An empty value is skipped unless ForceEmpty is set; a non-zero ForceEmpty sends
                // the key with an empty string.
                if (string.IsNullOrEmpty(value) && rs["ForceEmpty"].lValue == 0)
                {
                    //kein Pflichtfeld -> ignorieren und mit nächstem Feld weiterarbeiten
                    bAdd = true;
                }

                if (!bAdd)
                {
                    //wenn gefundener Feldname schon vorkommt --> konfig-Fehler;
                    if (!bDoubleFields)
                    {
                        // A second assignment for the same key is treated as a configuration
                        // error: it is logged and the exception aborts the whole mapping,
                        // discarding fields gathered so far.
                        if (!sFields.ContainsKey(propName))
                        {
                            sFields.Add(propName, value);
                        }
                        else
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehlerhafte Konfiguration der Shopfelder. Bitte Konfiguration (Feldmapping) prüfen.", null, 0, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                            throw new Exception("Übertragung abgebrochen");
                        }
                    }
                    else
                    {
                        // With bDoubleFields, for example when several link fields share one key,
                        // the first value is stored as is.
                        if (!sFields.ContainsKey(propName))
                        {
                            sFields.Add(propName, value);
                        }
                        else
                        {
                            // Later values are appended with a comma, so values "a" and then "b"
                            // for one key end as "a,b".
                            sFields[propName] = sFields[propName] + "," + value;
                        }
                    }
                }
                // Advancing the recordset is the loop's only exit condition, so it must run even
                // for skipped fields.
                rs.MoveNext();
            }

            return sFields;
        }



        /// <summary>
        /// Applies two optional steps in a fixed order: cut to a maximum length, then round to a
        /// number of decimals; zero or negative limits skip the step.
        /// </summary>
        public static string gsGetFormatedValue(string sValue, int lMaxLength, int lDecimals)
        {
            // gsLeft keeps the leftmost lMaxLength characters, so a limit of 5 turns "ABCDEFG"
            // into "ABCDE".
            if (lMaxLength > 0)
            {
                sValue = sValue.gsLeft(lMaxLength);
            }
            // Only numeric text may reach this branch, because decimal.Parse uses the current
            // culture and throws on anything else.
            if (lDecimals > 0)
            {
                // decimal.Round defaults to rounding half to even, so with two decimals 2.345
                // becomes 2.34 and 2.355 becomes 2.36; the result is formatted with the current
                // culture.
                decimal d = decimal.Parse(sValue);
                d = decimal.Round(d, lDecimals);
                return d.ToString();
            }
            return sValue;
        }

        /// <summary>
        /// Returns the given price list id unchanged; neither the profile id nor the client info is
        /// read.
        /// </summary>
        public static int glGetPriceList(ClientInfo oClientInfo, int lProductProfileID, int lPriceListID)
        {
            return lPriceListID;
        }

        /// <summary>
        /// Reads one product value from the table named in the field assignment. The switch on
        /// table name decides which key column (variant, product or document reference) is used and
        /// which entries of sParameters are required.
        /// </summary>
        public static string gsGetProductField(ClientInfo oClientInfo, int lProductID, int lVariantID, string sTable, string sField, Dictionary<string, string> sParameters = null)
        {
            string result = "";
            try
            {
                // Without table or field there is nothing to query, so the empty string is
                // returned before any database access.
                if (string.IsNullOrEmpty(sTable) || string.IsNullOrEmpty(sField))
                {
                    return "";
                }
                // For variants the EAN number is read from the variant record, whatever table the
                // assignment names.
                if (lVariantID > 0 && sField == "EANNumber")
                {
                    sTable = "tdProductVariants";
                }
                // Missing keys in sParameters, or a null dictionary, throw inside a case; the
                // catch below logs the field name and returns the result gathered so far, normally
                // "".
                switch (sTable)
                {
                    case "tdProductVariants":
                        result = DataMethods.gsGetDBValue(oClientInfo, sField,
                                                            sTable, "VariantID=" + lVariantID.ToString());
                        break;
                    case "tdProducts":
                        result = DataMethods.gsGetDBValue(oClientInfo, sField,
                                                            sTable, "ProductID=" + lProductID.ToString());
                        break;
                    case "tdAttributes":
                        // Reads the column "Attr_" plus the AttributeName parameter from the
                        // attribute row with EntityID 2000 whose RecordID is the product id.
                        string sFilter = DataTools.gsClauseAnd(string.Empty, @"RecordID=" + lProductID.ToString());
                        sFilter = DataTools.gsClauseAnd(sFilter, "EntityID=2000");
                        result = DataMethods.gsGetDBValue(oClientInfo,
                                                            "Attr_" + sParameters["AttributeName"],
                                                            @"tdAttributeValues", sFilter);
                        break;
                    case "tdProductDesc":
                        sFilter = DataTools.gsClauseAnd(string.Empty, @"ProductID=" + lProductID.ToString());
                        // Texts are per language, so the Language parameter is required and is
                        // quoted through gs2Sql.
                        sFilter = DataTools.gsClauseAnd(sFilter, @"Language=" + sParameters["Language"].gs2Sql());
                        result = DataMethods.gsGetDBValue(oClientInfo, sField,
                                                            sTable, sFilter);
                        break;
                    case "tdPriceListProducts":
                        // Both parameters are optional: a missing key or unparsable text leaves 0.
                        // Convert.ToInt16 also leaves 0 for list ids above 32767, since the
                        // overflow is swallowed too.
                        int PriceListID = 0;
                        decimal product_quantity = 0;
                        try
                        {
                            PriceListID = Convert.ToInt16(sParameters["PriceListID"]);
                        }
                        catch { }

                        try
                        {
                            product_quantity = Convert.ToDecimal(sParameters["Quantity"]);
                        }
                        catch { }

                        // The list may first be swapped for its replacement list and then for an
                        // action list valid now for this product; a final id of 0 means no price.
                        PriceListID = SalesPrices.glGetPriceListReplace(oClientInfo, PriceListID, System.DateTime.Now);
                        PriceListID = SalesPrices.glGetPriceListActionList(oClientInfo, PriceListID, System.DateTime.Now, lProductID);

                        if (PriceListID == 0)
                        {
                            return "";
                        }

                        // Negative quantities are raised to 0, so such a request only matches
                        // tiers with Quantity 0 or below.
                        if (product_quantity < decimal.Zero) product_quantity = 0;

                        sFilter = DataTools.gsClauseAnd(string.Empty, @"ProductID=" + lProductID.ToString());
                        sFilter = DataTools.gsClauseAnd(sFilter, @"PriceListID=" + PriceListID.ToString());
                        // Only tiers whose Quantity does not exceed the requested quantity
                        // qualify; with a variant, the variant's rows are tried first.
                        sFilter = DataTools.gsClauseAnd(sFilter, @"Quantity<=" + product_quantity.ToString());
                        if (lVariantID > 0)
                        {
                            sFilter = DataTools.gsClauseAnd(sFilter, "VariantID=" + lVariantID.ToString());
                        }

                        // Sorted ascending by Quantity and only the first row is read. With tiers
                        // 0, 10 and 50 and quantity 20, rows 0 and 10 qualify and the row for 0 is
                        // used.
                        Recordset rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, sField,
                                                            sTable, sFilter,
                                                            "", "Quantity");
                        if (!rsPrice.EOF)
                        {
                            result = rsPrice[sField].sValue;
                        }
                        //kein Preis vorhanden - und VarianteID angegeben
                        else if (lVariantID > 0)
                        {
                            // No variant-specific price was found, so the same query runs without
                            // the VariantID condition and a product-level price row can apply.
                            sFilter = DataTools.gsClauseAnd(string.Empty, @"ProductID=" + lProductID.ToString());
                            sFilter = DataTools.gsClauseAnd(sFilter, @"PriceListID=" + PriceListID.ToString());
                            sFilter = DataTools.gsClauseAnd(sFilter, @"Quantity<=" + product_quantity.ToString());
                            rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, sField,
                                                                        sTable, sFilter,
                                                                        "", "Quantity");
                            if (!rsPrice.EOF)
                            {
                                result = rsPrice[sField].sValue;
                            }
                        }
                        // A price of exactly "0" is reported as no value, which the field mapping
                        // then skips unless ForceEmpty is set.
                        if (result == "0")
                        {
                            return "";
                        }
                        break;
                    case "tdDocuments":
                        // Returns the path of the first document in the requested group that
                        // references this product id.
                        string sDocumentGroup = sParameters["DocumentGroup"];
                        sFilter = DataTools.gsClauseAnd(string.Empty, "DocumentGroup=" + DataTools.gsStr2Sql(sDocumentGroup));
                        Recordset rsDoc = DataMethods.grsGetDBRecordset(oClientInfo, "DocumentPath", "tdDocuments d inner join tdDocumentReferences dc on d.documentid = dc.documentid and dc.referenceid = " + lProductID.ToString(), sFilter);
                        if (!rsDoc.EOF)
                        {
                            result = rsDoc["DocumentPath"].sValue;
                        }
                        break;
                    default:
                        // Any other table name means sField is an SQL expression evaluated against
                        // tdProducts aliased as p.
                        if (sParameters.Count > 0)
                        {
                            // $Param1$ is replaced with the value of the first entry the
                            // dictionary enumerates, not necessarily the entry named Param1.
                            sField = sField.Replace("$Param1$", sParameters.First().Value);
                        }
                        result = DataMethods.gsGetDBValue(oClientInfo, sField,
                                                            "tdProducts p",
                                                            "p.ProductID=" + lProductID.ToString());

                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the field name and not rethrown, so one bad assignment
                // does not stop the export.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Artikelexport - Fehler bei der Ermittlung Mappingwerte. " +
                                                       "Feld:" + sField + " - " + ex.Message, null, 0);
            }
            return result;
        }

        /// <summary>
        /// Creates a local product for a shop product by copying the shop's template product,
        /// overlaying oValues, then copying the template's attribute row and storing the
        /// shop-to-product mapping. A false return after the INSERT leaves the new product row in
        /// place.
        /// </summary>
        public static bool gbCreateProduct(ClientInfo oClientInfo, int lShopID, string sShopProductID, DynamicObject oValues)
        {
            // Each shop names one template product; without it no product can be created.
            int lTemplateProductID = DataMethods.glGetDBValue(oClientInfo, "TemplateProductID", "tdSCShops", "ShopID=" + lShopID.ToString());
            if (lTemplateProductID == 0)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Vorlageprodukt nicht angegeben",
                                                        null, lShopID);
                return false;
            }

            // The template row is loaded in full and reused as the new record, so every column not
            // overwritten below keeps the template's value.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProducts", "ProductID=" + lTemplateProductID.ToString());
            if (rs.EOF)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Das Vorlageprodukt konnte nicht gefunden werden.",
                                                        null, lShopID);
                return false;
            }
            // The new id must be set before the INSERT is built, otherwise the template's
            // ProductID would be inserted again.
            int lProductID = RecordID.glGetNextRecordID(oClientInfo, "tdProducts");
            rs.get_Fields("ProductID").Value = lProductID;
            // The general property supplies the number template, with "*" as its default.
            string sProductNumberTemplate = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_ShopconnectorProductNumber", "*");

            string sProductNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sProductNumberTemplate, "Products");

            rs.get_Fields("ProductNumber").Value = sProductNumber;
            // Storing the number in oValues also makes the caller see it; because the loop below
            // copies oValues, the number must be set before it runs.
            oValues.set_Prop("ProductNumber", sProductNumber);

            if (oValues != null)
            {
                foreach (DynamicObjectProperty prop in oValues)
                {
                    // Only properties whose names exist as columns are copied; every other
                    // property in oValues is ignored here.
                    if (rs.Fields.get_bItemExists(prop.sName)) rs.get_Fields(prop.sName).Value = prop.vntValue;
                }
            }
            // Creation date and user are set after the overlay, so values passed in oValues cannot
            // replace them.
            rs.get_Fields("CreationDate").Value = DateTime.Now;
            rs.get_Fields("CreationUser").Value = oClientInfo.oClientProperties.sCurrentUser;

           
            string sInsertSQL = DataTools.gsGetInsertStmt(rs, "tdProducts");
            // The INSERT must affect exactly one row. After it, msCheckProductNumberUnique draws
            // new numbers while another product already holds this one.
            if (DataMethods2.glDBExecute(oClientInfo, sInsertSQL) != 1)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Fehler beim anlegen des Produktes. (" + sInsertSQL + ")",
                                                        null, lShopID);
                return false;
            }

            //Property prüfen.
            sProductNumber = msCheckProductNumberUnique(oClientInfo, lProductID, sProductNumber, sProductNumberTemplate);


            //Kennzeichendaten übernehmen.
            Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "EntityID=2000 and RecordID=" + lTemplateProductID.ToString());
            // The template's attribute row (EntityID 2000, keyed by product id) is transferred
            // only when it exists; the new product's row may already exist, in which case it is
            // updated instead of inserted.
            if (rsAttributes.RecordCount > 0 && lProductID > 0)
            {
                //Evtl. schon vorhanden, z.B. durch EAN übertragung (nicht auschließbar)?
                if (DataMethods.gbDBExists(oClientInfo, "*", "tdAttributeValues", "RecordID=" + lProductID.ToString() + " AND EntityID=2000"))
                {
                    //Updaten.
                    string sFields = "RecordID,EntityID";
                    // RecordID, EntityID and every Attr_ property name in oValues form the column
                    // list handed to gbBuildUpdateExpression together with the template values.
                    foreach (DynamicObjectProperty prop in oValues)
                    {
                        if (prop.sName.StartsWith("Attr_")) sFields += "," + prop.sName;
                    }

                    Recordset rsParam = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "RecordID=" + lProductID.ToString() + " AND EntityID=2000");

                    DynamicObject oAttribValues = new DynamicObject();
                    // The template's attribute values are loaded into a DynamicObject so the
                    // shared update-expression builder can compare them with the existing row.
                    if (DynamicObjectTools.gbInit(oAttribValues, rsAttributes))
                    {

                        string sUpdateCondition = String.Empty;
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oAttribValues, rsParam,
                                        sFields, ref sUpdateCondition);
                        // An empty expression means there is nothing to change, so no UPDATE is
                        // sent.
                        if (!string.IsNullOrEmpty(sUpdateCondition)) DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", sUpdateCondition,
                        "RecordID=" + lProductID.ToString() + " AND EntityID=2000");
                    }
                }
                else
                {
                    //Einfügen.
                    rsAttributes.get_Fields("RecordID").Value = lProductID;
                    // The template attribute row, with RecordID switched to the new product, is
                    // inserted as it stands; a zero row count aborts with false after the product
                    // was already inserted.
                    string sInsertStmt = DataTools.gsGetInsertStmt(rsAttributes, "tdAttributeValues");
                    if (DataMethods2.glDBExecute(oClientInfo, sInsertStmt) == 0)
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Fehler beim Kopieren der Kennzeichendaten. (" + sInsertStmt + ")",
                                                        null, lShopID);
                        return false;
                    }
                }
            }
            // The recordset is closed whether or not attributes were copied.
            rsAttributes.Close();

            //Produkt Mapping einfügen.
            if (lProductID > 0)
            {
                // The mapping row links the shop's product id to the new local id; if it cannot be
                // stored the product exists locally without a link.
                ShopConnectorProduct oShopConnectorProduct = new ShopConnectorProduct();
                oShopConnectorProduct.oMember.set_Prop("ProductID", lProductID);
                oShopConnectorProduct.oMember.set_Prop("ShopID", lShopID);
                oShopConnectorProduct.oMember.set_Prop("ShopProductID", sShopProductID);
                oShopConnectorProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                if (!oShopConnectorProduct.bInsert(oClientInfo))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Fehler beim speichern der Produktzuordnung.",
                                                        null, lShopID);
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Address

        /// <summary>
        /// Updates an existing address from shop values: the name fields are formatted first, then
        /// only differences against the stored row are written.
        /// </summary>
        public static bool gbUpdateAddress(ClientInfo oClientInfo, int lShopID, int lAddressID, DynamicObject oValues, bool bIsB2B)
        {
            string fieldValueBuf = "";

            //Adressfelder formatieren
            oValues = goFormatAddress(oClientInfo, lShopID, oValues, bIsB2B);

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID.ToString());

            // false means the expression could not be built or no column differs, and in both
            // cases no UPDATE is sent.
            if (!DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oValues, rs, "AddressID", ref fieldValueBuf) || string.IsNullOrEmpty(fieldValueBuf))
            {
                return false;
            }
            // The update's row count is not checked; true only says an update statement was
            // issued.
            DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", fieldValueBuf, "AddressID=" + lAddressID.ToString());
            return true;
        }

        /// <summary>
        /// Fills Name1, Name2 and Matchcode from FirstName, LastName, Company and City according to
        /// the shop's B2B or B2C settings. oValues is modified in place and returned for chaining.
        /// </summary>
        public static DynamicObject goFormatAddress(ClientInfo oClientInfo, int lShopID, DynamicObject oValues, bool bIsB2B)
        {
            int iNameFieldConfig = 0;
            int iMatchcodeFieldConfig = 0;
            bool bIsPrivateAddress = false;
            // Each customer type has its own name and matchcode configuration columns; the
            // private-address flag exists only for B2C.
            if (bIsB2B)
            {
                iNameFieldConfig = DataMethods.glGetDBValue(oClientInfo, "B2BNameFieldConfig", "tdSCShops", "ShopID=" + lShopID.ToString());
                iMatchcodeFieldConfig = DataMethods.glGetDBValue(oClientInfo, "B2BMatchcodeFieldConfig", "tdSCShops", "ShopID=" + lShopID.ToString());
            }
            else
            {
                iNameFieldConfig = DataMethods.glGetDBValue(oClientInfo, "B2CNameFieldConfig", "tdSCShops", "ShopID=" + lShopID.ToString());
                iMatchcodeFieldConfig = DataMethods.glGetDBValue(oClientInfo, "B2CMatchcodeFieldConfig", "tdSCShops", "ShopID=" + lShopID.ToString());
                bIsPrivateAddress = DataMethods.gbGetDBValue(oClientInfo, "B2CIsPrivateAddress", "tdSCShops", "ShopID=" + lShopID.ToString());
            }

            //Name1+2 anlegen
            if (bIsB2B)
            {
                //Name-Feld zusammenstellen
                if (iNameFieldConfig == 0) // Company ist Name1
                {
                    // B2B config 0: the company is both Name1 and Matchcode.
                    oValues.set_Prop("Name1", oValues.get_sProp("Company", ""));
                    oValues.set_Prop("Matchcode", oValues.get_sProp("Company", ""));
                }
                else if (iNameFieldConfig == 1) // Vorname, Nachname ist Name1
                {
                    // B2B config 1: Name1 becomes "FirstName, LastName" even when one part is
                    // empty, so an empty first name gives ", L"; Matchcode stays the company.
                    oValues.set_Prop("Name1", oValues.get_sProp("FirstName", "") + ", " + oValues.get_sProp("LastName", ""));
                    oValues.set_Prop("Matchcode", oValues.get_sProp("Company", ""));
                }

                //Matchcode zusammenstellen
                if (iMatchcodeFieldConfig == 1)
                {
                    // B2B matchcode config 1 overrides the name step with "Company, City"; any
                    // other value keeps the Matchcode set above.
                    oValues.set_Prop("Matchcode", oValues.get_sProp("Company", "") + ", " + oValues.get_sProp("City", ""));
                }
            }
            else
            {
                // For configured shops the B2C address is flagged with "-1" in the
                // isPrivateaddress property.
                if (bIsPrivateAddress)
                {
                    //Kennzeichen "Private Adresse" in der VC setzen
                    oValues.set_Prop("isPrivateaddress", "-1");
                }


                //Name-Feld zusammenstellen
                if (iNameFieldConfig == 0) // Vorname ist Name1; Nachname in Name2
                {
                    // B2C config 0: first name "F" and last name "L" give Name1 "F", Name2 "L" and
                    // Matchcode "F, L"; with no last name, Matchcode is just "F".
                    oValues.set_Prop("Name1", oValues.get_sProp("FirstName", ""));
                    oValues.set_Prop("Name2", oValues.get_sProp("LastName", ""));
                    //Matchcode zusammenstellen
                    oValues.set_Prop("Matchcode", oValues.get_sProp("FirstName", ""));
                    if (oValues.get_sProp("Name2", "").bIsNotNullOrEmpty()) oValues.set_Prop("Matchcode", oValues.get_sProp("Matchcode", "") + ", " + oValues.get_sProp("Name2", ""));
                }
                else if (iNameFieldConfig == 1) // Nachname, Vorname ist Name1
                {
                    // B2C config 1: Name1 is "L, F", or just "L" when the first name is empty;
                    // Matchcode copies Name1.
                    oValues.set_Prop("Name1", oValues.get_sProp("LastName", ""));
                    if (oValues.get_sProp("FirstName", "").bIsNotNullOrEmpty()) oValues.set_Prop("Name1", oValues.get_sProp("Name1", "") + ", " + oValues.get_sProp("FirstName", ""));

                    //Matchcode zusammenstellen
                    oValues.set_Prop("Matchcode", oValues.get_sProp("Name1", ""));

                }
                else if (iNameFieldConfig == 2)
                {
                    // B2C config 2: Name1 is "F L", or just "L" without a first name; Matchcode
                    // copies Name1.
                    if (oValues.get_sProp("FirstName", "").bIsNotNullOrEmpty()) oValues.set_Prop("Name1", oValues.get_sProp("FirstName", "") + " " + oValues.get_sProp("LastName", ""));
                    else oValues.set_Prop("Name1", oValues.get_sProp("LastName", ""));

                    //Matchcode zusammenstellen
                    oValues.set_Prop("Matchcode", oValues.get_sProp("Name1", ""));
                }
                else if (iNameFieldConfig == 3)
                {
                    //Name1 = Nachname; Name2 = Vorname
                    oValues.set_Prop("Name1", oValues.get_sProp("LastName", ""));
                    // B2C config 3 swaps the order of config 0: Name1 holds the last name and
                    // Name2 the first name.
                    oValues.set_Prop("Name2", oValues.get_sProp("FirstName", ""));
                    //Matchcode zusammenstellen
                    oValues.set_Prop("Matchcode", oValues.get_sProp("Lastname", ""));
                    // The Matchcode taken from the Lastname property gets ", Name2" appended only
                    // when Name2 is filled.
                    if (oValues.get_sProp("Name2", "").bIsNotNullOrEmpty()) oValues.set_Prop("Matchcode", oValues.get_sProp("Matchcode", "") + ", " + oValues.get_sProp("Name2", ""));
                }
                else if (iNameFieldConfig == 4)
                {
                    //Name1 = Nachname Vorname
                    oValues.set_Prop("Name1", oValues.get_sProp("LastName", "") + " " + oValues.get_sProp("FirstName", ""));
                }

                //Matchcode zusammenstellen
                if (iMatchcodeFieldConfig == 1)
                {
                    // B2C matchcode configs 1 to 3 override whatever the name step set. Config 4
                    // above sets only Name1 as "L F", and values outside 0 to 4 set no name
                    // fields.
                    oValues.set_Prop("Matchcode", oValues.get_sProp("LastName", "") + ", " + oValues.get_sProp("City", ""));
                }
                else if (iMatchcodeFieldConfig == 2)
                {
                    // Config 2 yields "L, F, City", for example "L, F, Town".
                    oValues.set_Prop("Matchcode", oValues.get_sProp("LastName", "") + ", " + oValues.get_sProp("FirstName", "") + ", " + oValues.get_sProp("City", ""));
                }
                else if (iMatchcodeFieldConfig == 3)
                {
                    // Config 3 yields "L F, City", joining the names with a space instead of a
                    // comma.
                    oValues.set_Prop("Matchcode", oValues.get_sProp("LastName", "") + " " + oValues.get_sProp("FirstName", "") + ", " + oValues.get_sProp("City", ""));
                }
            }

            //Abteilung in "Name2" aufnehmen wenn gefüllt
            if (oValues.get_sProp("Department", "").bIsNotNullOrEmpty() && oValues.get_sProp("Name2", "").bIsNullOrEmpty())
            {
                // Department fills Name2 only when Name2 is still empty, so B2C configs 0 and 3
                // with a filled name keep their name there.
                oValues.set_Prop("Name2", oValues.get_sProp("Department", ""));
            }

            // The same object that came in is returned, now changed.
            return oValues;
        }

        /// <summary>
        /// Creates a new address from shop values and returns its id, or 0 when no INSERT could be
        /// built. The order is template fill, title handling, name formatting, INSERT, optional
        /// mapping row, then placeholder resolution.
        /// </summary>
        public static int glCreateAddress(ClientInfo oClientInfo, int lShopID, string sShopAddressID, DynamicObject oValues, bool bIsB2B, int CustomerID)
        {
            string sFields = "", sValues = "";
            try
            {
                // The template customer is chosen per shop and country; its address supplies
                // defaults for every field the shop did not send.
                int lTemplateCustomerID = glGetTemplateCustomerID(oClientInfo, lShopID, bIsB2B, oValues.get_sProp("Country", ""));
                if (lTemplateCustomerID > 0)
                {
                    //Vorlagekunde ermitteln.
                    int lTemplateAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString());
                    // The template address is loaded through the template customer's AddressID.
                    Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lTemplateAddressID.ToString());
                    if (!rsTemp.EOF)
                    {
                        //Werte aus Vorlagekunde einfügen wenn nicht schon gefüllt.
                        foreach (Field rsField in rsTemp.Fields)
                        {
                            // Copies only missing properties with a non-empty value; AddressNumber
                            // and AddressID are skipped because the new address gets its own.
                            if (!oValues.bPropExists(rsField.Name) && rsField.Name != "AddressNumber" && rsField.Name != "AddressID" && rsField.Value.ToString() != "")
                            {
                                oValues.set_Prop(rsField.Name, rsField.Value);
                            }
                        }
                    }
                }
                //Anrede.
                if (oValues.get_sProp("AddrTitle", "").bIsNotNullOrEmpty() && !bIsB2B)
                {
                    // A B2C title sent by the shop is kept as it is.
                    oValues.set_Prop("AddrTitle", oValues.get_sProp("AddrTitle", ""));
                }
                else if (bIsB2B)
                {
                    // B2B - Anredewert aus Shop-Parameter holen
                    string CompanyTitleID = DataMethods.gsGetDBValue(oClientInfo, "CompanyAddrTitle", "tdSCShops", "ShopID=" + lShopID.ToString());
                    // B2B addresses take the shop's company title, looked up in tdAddressTitles so
                    // only an existing TitleID is stored.
                    oValues.set_Prop("AddrTitle", DataMethods.gsGetDBValue(oClientInfo, "ISNULL(TitleID,'')", "tdAddressTitles", "TitleID=" + CompanyTitleID.gs2Sql()));

                    if (CompanyTitleID.bIsNullOrEmpty())
                    {
                        oValues.set_Prop("FormOfAddress", "");
                        oValues.set_Prop("ContactName", "");
                    }
                }
                else
                {
                    // B2C without a title: form of address and contact name are blanked so no
                    // template text remains.
                    oValues.set_Prop("FormOfAddress", "");
                    oValues.set_Prop("ContactName", "");
                }

                //Datumsfelder.
                oValues.set_Prop("CreationDate", DateTime.Now);
                // Creation and change dates are set to now and the creation user to the current
                // user.
                oValues.set_Prop("ChangeDate", DateTime.Now);
                oValues.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            }
            catch (System.Exception ex)
            {
                // Any failure in the template step is logged and creation continues with whatever
                // oValues holds at that point.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Anwenden der Adressvorlage auf neue Adresse", ex, 1);
            }

            // Formatiere ggf. Adressfeldinhalte 
            oValues = goFormatAddress(oClientInfo, lShopID, oValues, bIsB2B);

            // The condition 1=2 returns no rows, only the column layout that the insert-expression
            // builder matches properties against; AddressID is passed in the column list and
            // appended explicitly below.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2");
            if (!DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oValues, rs, "AddressID", ref sFields, ref sValues) || string.IsNullOrEmpty(sFields))
            {
                return 0;
            }

            //Adresse anlegen.
            int lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
            // Number template from the general property, replaced by "*" when empty.
            string sAddressNumberTemplate = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_ShopconnectorAddressNumber");

            if (sAddressNumberTemplate.bIsNullOrEmpty()) sAddressNumberTemplate = "*";

            string sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sAddressNumberTemplate, "Addresses");

            // AddressID and the generated number are appended after the builder's output, so the
            // INSERT always carries the new id.
            sFields += ",AddressID,AddressNumber";
            sValues += "," + lAddressID + ", " + DataTools.gsStr2Sql(sAddressNumber);
            if (sFields.bIsNotNullOrEmpty())
            {
                // InStr returns 0 when the text is absent, so creation date and user are added
                // only if the builder did not already include them.
                if (StringFunctions.InStr(1, sFields, "CreationDate", true) == 0)
                {
                    sFields += ",CreationDate";
                    sValues += "," + DataTools.gsDateTime2Sql(DateTime.Now);
                }
                if (StringFunctions.InStr(1, sFields, "CreationUser", true) == 0)
                {
                    sFields += ",CreationUser";
                    sValues += "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                }
            }
            string sInsertSQL = "INSERT INTO tdAddresses(" + sFields + ") VALUES(" + sValues + ")";

            // The INSERT's row count is not checked; the new id is returned and the caller cannot
            // tell whether the row exists.
            DataMethods2.glDBExecute(oClientInfo, sInsertSQL);
            oValues.set_Prop("AddressID", lAddressID);
            //Zuordnung speichern?
            if (sShopAddressID.Length > 0)
            {
                // A mapping row is written only when the shop supplied an address id; its insert
                // result is not checked.
                ShopConnectorAddress oShopConnectorAddress = new ShopConnectorAddress();
                oShopConnectorAddress.oMember.set_Prop("ShopID", lShopID);
                oShopConnectorAddress.oMember.set_Prop("AddressID", lAddressID);
                oShopConnectorAddress.oMember.set_Prop("ShopAddressID", sShopAddressID);
                oShopConnectorAddress.oMember.set_Prop("SyncDate", DateTime.Now);
                // After the mapping, mbReplaceAddressPlaceholders resolves title placeholders in
                // ContactName and FormOfAddress of the new row.
                oShopConnectorAddress.bInsert(oClientInfo);
            }
            //Adresstitel und FormOfAddress ergänzen.
            mbReplaceAddressPlaceholders(oClientInfo, lAddressID);
            // The id is also stored in oValues as AddressID for later use.
            return lAddressID;
        }
        #endregion

        #region Customer + Contact

        /// <summary>
        /// Ermittelt ContactTemplate für B2C bzw. B2B (B2B berücksichtigt Kontakttemplate in Länderzuordnungen)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lShopID"></param>
        /// <param name="bIsB2B"></param>
        /// <param name="sCountryShop"></param>
        /// <returns></returns>
        public static int glGetTemplateCustomerID(ClientInfo oClientInfo, int lShopID, bool bIsB2B, string sCountryShop)
        {
            // Returns 0 when neither a country-specific nor a shop-wide template is configured.
            int lTemplateCustomerID = 0;
            if (bIsB2B)
            {
                // A country row in tdSCShopCountries overrides the shop default. With an empty
                // country code, or no B2B template set for that country, the shop-wide B2B
                // template is used.
                if (sCountryShop.Length > 0)
                {
                    lTemplateCustomerID = DataMethods.glGetDBValue(oClientInfo, "B2BTemplateCustomerID", "tdSCShopCountries", "ShopID=" + lShopID.ToString() + " AND CountryID=" + sCountryShop.gs2Sql());
                }
                // 0 here means the country row was missing or had no template, so the shop-wide
                // value applies.
                if (lTemplateCustomerID == 0)
                {
                    lTemplateCustomerID = DataMethods.glGetDBValue(oClientInfo, "B2BTemplateCustomerID", "tdSCShops", "ShopID=" + lShopID.ToString());
                }
            }
            else
            {
                if (sCountryShop.Length > 0)
                {
                    lTemplateCustomerID = DataMethods.glGetDBValue(oClientInfo, "B2CTemplateCustomerID", "tdSCShopCountries", "ShopID=" + lShopID.ToString() + " AND CountryID=" + sCountryShop.gs2Sql());
                }
                if (lTemplateCustomerID == 0)
                {
                    lTemplateCustomerID = DataMethods.glGetDBValue(oClientInfo, "B2CTemplateCustomerID", "tdSCShops", "ShopID=" + lShopID.ToString());
                }
            }
            return lTemplateCustomerID;
        }

        /// <summary>
        /// Creates a customer from the template customer and returns its id. It creates an address
        /// first when lAddressID is 0, adds a main contact if configured, copies template
        /// attributes and conditions, and writes the shop mapping. Several steps throw after
        /// earlier rows were inserted.
        /// </summary>
        public static int glCreateCustomer(ClientInfo oClientInfo, int lShopID, string sShopCustomerID, string sCountryShop, DynamicObject oValues, bool bIsB2B, int lAddressID)
        {
            ShopConnectorConfig oShopConn = new ShopConnectorConfig();
            // The load result is not checked; the config only supplies optional number templates.
            oShopConn.bLoad(oClientInfo, lShopID);

            string sFields = "", sValues = "";

            //Vorlagekunde ermitteln.
            int lTemplateCustomerID = glGetTemplateCustomerID(oClientInfo, lShopID, bIsB2B, sCountryShop);

            // Without a template customer nothing is created, not even the address.
            if (lTemplateCustomerID == 0)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler Auftragsimport - Vorlagekunde B2C nicht vorhanden.",
                                                    null, lShopID);
                return 0;
            }

            // True when the shop's contact setting for this customer type is 1.
            bool bGenerateContact;

            if (bIsB2B)
            {
                bGenerateContact = DataMethods.gbDBExists(oClientInfo, "ShopID", "tdSCShops", "ShopID=" + lShopID.ToString() + " AND B2BContactConfig=1");
            }
            else
            {
                bGenerateContact = DataMethods.gbDBExists(oClientInfo, "ShopID", "tdSCShops", "ShopID=" + lShopID.ToString() + " AND B2CContactConfig=1");
            }

            string sAddressNumberTemplate = "";
            string sAddressNumber = "";



            //Namensfelder und Matchcode zusammenstellen
            if (lAddressID == 0)
            {
                //Formatiere ggf. Adressfeldinhalte 
                oValues = goFormatAddress(oClientInfo, lShopID, oValues, bIsB2B);

                // A new address is built only when the caller passes 0; for an existing address
                // oValues is used as given, without goFormatAddress.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2");
                bool bAdressupdateSucceeded = DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oValues, rs, "AddressID", ref sFields, ref sValues);
                if (!bAdressupdateSucceeded || string.IsNullOrEmpty(sFields))
                {
                    return 0;
                }
                // The id is drawn only after the INSERT expression was built successfully.
                lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                sAddressNumberTemplate = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_ShopconnectorAddressNumber");

                // Order of precedence for the address number template: the shop config's
                // TemplateAddressNumber, then the general property, then "*".
                if (oShopConn.oMember.get_sProp("TemplateAddressNumber", "").Length > 0)
                {
                    sAddressNumberTemplate = oShopConn.oMember.get_sProp("TemplateAddressNumber", "");
                }
                // "*" is the fallback when neither source gives a template.
                if (sAddressNumberTemplate.bIsNullOrEmpty()) sAddressNumberTemplate = "*";
                sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sAddressNumberTemplate, "Addresses");

                // AddressID and AddressNumber are appended after the builder's output; creation
                // date and user only when not already present.
                sFields += ",AddressID,AddressNumber";
                sValues += "," + lAddressID.ToString() + ", " + DataTools.gsStr2Sql(sAddressNumber);
                if (sFields.bIsNotNullOrEmpty())
                {
                    if (StringFunctions.InStr(1, sFields, "CreationDate", true) == 0)
                    {
                        sFields += ",CreationDate";
                        sValues += "," + DataTools.gsDateTime2Sql(DateTime.Now);
                    }
                    if (StringFunctions.InStr(1, sFields, "CreationUser", true) == 0)
                    {
                        sFields += ",CreationUser";
                        sValues += "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    }
                }

                string sInsertSQL = "INSERT INTO tdAddresses(" + sFields + ") VALUES(" + sValues + ")";

                // The INSERT result is not checked, and the following steps assume the row exists.
                DataMethods2.glDBExecute(oClientInfo, sInsertSQL);
                oValues.set_Prop("AddressID", lAddressID);
                //Adresstitel und FormOfAddress ergänzen.
                mbReplaceAddressPlaceholders(oClientInfo, lAddressID);

                //Zuordnung speichern?
                string sShopAddressIDAddress = oValues.get_sProp("ShopAddressID", "");
                // The shop address id is taken from the ShopAddressID property of oValues, unlike
                // glCreateAddress, which gets it as a parameter.
                if (sShopAddressIDAddress.bIsNotNullOrEmpty())
                {
                    ShopConnectorAddress oShopConnectorAddress = new ShopConnectorAddress();
                    oShopConnectorAddress.oMember.set_Prop("ShopID", lShopID);
                    oShopConnectorAddress.oMember.set_Prop("AddressID", lAddressID);
                    oShopConnectorAddress.oMember.set_Prop("ShopAddressID", sShopAddressIDAddress);
                    oShopConnectorAddress.oMember.set_Prop("SyncDate", DateTime.Now);
                    oShopConnectorAddress.bInsert(oClientInfo);
                }
            }


            //Contact.
            if (bGenerateContact && lAddressID != 0 &&
                 oValues.get_sProp("LastName", "").bIsNotNullOrEmpty())
            {
                // A contact is created only when configured, an address exists and a last name is
                // given. The lists are reset because the address INSERT used the same variables.
                sFields = "";
                sValues = "";

                // ContactMemo serves as the memo only when MemoText is empty.
                if (oValues.get_sProp("MemoText", "").bIsNullOrEmpty()) oValues.set_Prop("MemoText", oValues.get_sProp("ContactMemo", ""));
                // Matchcode in oValues becomes "L, F" for the contact; the later customer copy
                // reads the same property if tdCustomers has such a column.
                oValues.set_Prop("Matchcode", oValues.get_sProp("LastName", "") + ", " + oValues.get_sProp("FirstName", ""));

                // For a passed-in address the number was not generated here, so it is read from
                // the database.
                if (string.IsNullOrEmpty(sAddressNumber) && lAddressID > 0) sAddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());

                // The contact number derives from the address number: address "10025" gives
                // contact "10025.1".
                oValues.set_Prop("ContactNumber", sAddressNumber + ".1");
                // Both fields are filled from the title's standard templates with name
                // placeholders resolved; an unknown title gives "".
                oValues.set_Prop("FormOfAddress", msGetContactField(oClientInfo, "FormOfAddress", oValues));
                oValues.set_Prop("ContactName", msGetContactField(oClientInfo, "ContactName", oValues));

                // Language falls back from ContactLanguage to AddressLanguage to the session's
                // current language.
                oValues.set_Prop("Language", oValues.get_sProp("ContactLanguage", ""));
                if (oValues.get_sProp("Language", "").bIsNullOrEmpty()) oValues.set_Prop("Language", oValues.get_sProp("AddressLanguage", ""));
                if (oValues.get_sProp("Language", "").bIsNullOrEmpty()) oValues.set_Prop("Language", oClientInfo.oClientProperties.sCurrentLanguage);

                Recordset rsContact = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "1=2");
                // Address-only columns such as street and city are listed with the key columns;
                // AddressID and ContactID are appended explicitly afterwards.
                bool bContactUpdateSucceeded = DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oValues, rsContact, "AddressID,ContactID,Street,Country,PostalCode,City", ref sFields, ref sValues);
                if (bContactUpdateSucceeded && sFields.bIsNotNullOrEmpty())
                {
                    int lContactID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                    // MainContact -1 flags this contact as the address's main contact.
                    sFields += ",ContactID,AddressID,MainContact";
                    sValues += "," + lContactID.ToString() + "," + lAddressID.ToString() + ",-1";

                    // The shop's Birthday property is written into the birthdate column and
                    // converted with gsDateTime2Sql.
                    if (oValues.get_sProp("Birthday", "").Length > 0)
                    {
                        sFields += ",birthdate";
                        sValues += "," + DataTools.gsDateTime2Sql(oValues.get_sProp("Birthday", ""));
                    }

                    if (sFields.bIsNotNullOrEmpty())
                    {
                        if (StringFunctions.InStr(1, sFields, "CreationDate", true) == 0)
                        {
                            sFields += ",CreationDate";
                            sValues += "," + DataTools.gsDateTime2Sql(DateTime.Now);
                        }
                        if (StringFunctions.InStr(1, sFields, "CreationUser", true) == 0)
                        {
                            sFields += ",CreationUser";
                            sValues += "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                        }
                    }

                    string sInsertSQLContact = "INSERT INTO tdContacts(" + sFields + ") VALUES(" + sValues + ")";

                    DataMethods2.glDBExecute(oClientInfo, sInsertSQLContact);
                    // Fills ContactName and FormOfAddress from title templates only if they are
                    // still empty after msGetContactField.
                    mbReplaceContactsPlaceholders(oClientInfo, lContactID);
                }
            }


            //Neukunde anlegen.
            Recordset rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString());
            // Address and contact may already be stored when this throws.
            if (rsCustomer.EOF) throw new Exception("Der Vorlagekunde konnte nicht ermittelt werden!");
            // The copied template row gets the new id before any other field is changed.
            int lCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
            rsCustomer.get_Fields("CustomerID").Value = lCustomerID;
            // Customer number template precedence: shop config's TemplateCustomerNumber, then the
            // general property with default "*".
            string sCustomerNumberTemplate = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_ShopconnectorCustomerNumber", "*");
            if (oShopConn.oMember.get_sProp("TemplateCustomerNumber", "").Length > 0)
            {
                sCustomerNumberTemplate = oShopConn.oMember.get_sProp("TemplateCustomerNumber", "");
            }
            string sCustomerNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCustomerNumberTemplate, "Customers");
            rsCustomer.get_Fields("CustomerNumber").Value = sCustomerNumber;
            // Storing the number in oValues lets the copy loop and the caller see it.
            oValues.set_Prop("CustomerNumber", sCustomerNumber);

            if (oValues != null)
            {
                foreach (DynamicObjectProperty prop in oValues)
                {
                    // Only properties matching a column are copied; all other template columns
                    // keep the template's values.
                    if (rsCustomer.Fields.get_bItemExists(prop.sName)) rsCustomer.get_Fields(prop.sName).Value = prop.vntValue;
                }
            }

            // These two columns are dropped from the copied row so the INSERT built below leaves
            // them out.
            rsCustomer.Fields.Remove("LastReminderDate");
            rsCustomer.Fields.Remove("LastActivity");

            // Creation data and the address link are set last so neither the template nor oValues
            // can supply them.
            rsCustomer.get_Fields("CreationDate").Value = DateTime.Now;
            rsCustomer.get_Fields("CreationUser").Value = oClientInfo.oClientProperties.sCurrentUser;
            rsCustomer.get_Fields("AddressID").Value = lAddressID;
            string sInsertSQLCustomer = DataTools.gsGetInsertStmt(rsCustomer, "tdCustomers");
            // Exactly one inserted row counts as success; otherwise the method throws. After it,
            // msCheckCustomerNumberUnique draws a new number while the number is taken.
            if (DataMethods2.glDBExecute(oClientInfo, sInsertSQLCustomer) != 1) throw new Exception("Fehler bei der Anlage des Kunden!");

            //Property prüfen.
            sCustomerNumber = msCheckCustomerNumberUnique(oClientInfo, lCustomerID, sCustomerNumber, sCustomerNumberTemplate);
            //Kennzeichendaten übernehmen.
            lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString());
            // Customer attributes are rows with EntityID 1000 keyed by address id, so the
            // template's attributes are found through the template customer's AddressID.
            Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "EntityID=1000 and RecordID=" + lAddressID.ToString());
            if (rsAttributes.RecordCount > 0 && lCustomerID > 0)
            {
                // The new customer's AddressID becomes the target; a reused address may already
                // have attribute rows, which are then updated instead.
                lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
                //Evtl. schon vorhanden, z.B. durch EAN übertragung (nicht auschließbar)?
                if (DataMethods.gbDBExists(oClientInfo, "*", "tdAttributeValues", "RecordID=" + lAddressID.ToString() + " AND EntityID=1000"))
                {
                    //Updaten.
                    string sFieldsList = "RecordID,EntityID";
                    // RecordID, EntityID and the Attr_ property names from oValues form the column
                    // list handed to gbBuildUpdateExpression.
                    foreach (DynamicObjectProperty prop in oValues)
                    {
                        if (prop.sName.StartsWith("Attr_")) sFieldsList += "," + prop.sName;
                    }

                    Recordset rsParam = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "RecordID=" + lAddressID.ToString() + " AND EntityID=1000");
                    DynamicObject oAttribValues = new DynamicObject();
                    if (DynamicObjectTools.gbInit(oAttribValues, rsAttributes))
                    {
                        string sUpdateCondition = String.Empty;
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oAttribValues, rsParam,
                                                                    sFieldsList, ref sUpdateCondition);
                        if (!string.IsNullOrEmpty(sUpdateCondition)) DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", sUpdateCondition,
                        "RecordID=" + lAddressID.ToString() + " AND EntityID=1000");
                    }
                }
                else
                {
                    //Einfügen.
                    rsAttributes.get_Fields("RecordID").Value = lAddressID;
                    string sInsertStmt = DataTools.gsGetInsertStmt(rsAttributes, "tdAttributeValues");
                    // A failed attribute copy throws after the customer row was inserted.
                    if (DataMethods2.glDBExecute(oClientInfo, sInsertStmt) == 0) throw new Exception("Fehler beim Kopieren der Kennzeichendaten!");
                }
            }
            rsAttributes.Close();

            //Zahlungs- und Versandbedingungen übernehmen.
            sInsertSQLCustomer = "INSERT INTO tdCustomerPaymentConditions (ConditionID, CustomerID) SELECT ConditionID, " + lCustomerID.ToString() +
                                " FROM tdCustomerPaymentConditions " +
                                " WHERE tdCustomerPaymentConditions.CustomerID=" + lTemplateCustomerID.ToString() +
                                " AND NOT EXISTS (SELECT * From tdCustomerPaymentConditions CPC WHERE CPC.CustomerID = " + lCustomerID.ToString() +
                                " AND CPC.ConditionID=tdCustomerPaymentConditions.ConditionID)";
            // Copies the template's payment conditions; NOT EXISTS keeps a ConditionID the new
            // customer already has from being added twice.
            DataMethods2.glDBExecute(oClientInfo, sInsertSQLCustomer);
            sInsertSQLCustomer = "INSERT INTO tdCustomerShipmentConditions (ShipmentCondName, CustomerID) SELECT ShipmentCondName, " + lCustomerID.ToString() +
                                " FROM tdCustomerShipmentConditions " +
                                " WHERE tdCustomerShipmentConditions.CustomerID=" + lTemplateCustomerID.ToString() +
                                " AND NOT EXISTS (SELECT * From tdCustomerShipmentConditions CSP WHERE CSP.CustomerID = " + lCustomerID.ToString() +
                                " AND CSP.ShipmentCondName=tdCustomerShipmentConditions.ShipmentCondName)";
            // Shipment conditions are copied in the same way, matched by ShipmentCondName.
            DataMethods2.glDBExecute(oClientInfo, sInsertSQLCustomer);
            // The mapping is written only when the shop sent a customer id; a failed insert
            // returns 0 although the customer exists.
            if (lCustomerID > 0 && sShopCustomerID.Length > 0)
            {
                ShopConnectorCustomer oShopConnectorCustomer = new ShopConnectorCustomer();
                oShopConnectorCustomer.oMember.set_Prop("CustomerID", lCustomerID);
                oShopConnectorCustomer.oMember.set_Prop("ShopID", lShopID);
                oShopConnectorCustomer.oMember.set_Prop("ShopCustomerID", sShopCustomerID);
                oShopConnectorCustomer.oMember.set_Prop("SyncDate", DateTime.Now);
                if (!oShopConnectorCustomer.bInsert(oClientInfo))
                {
                    return 0;
                }
            }

            return lCustomerID;
        }
        #endregion

        #region CustomerNumberCheck
        /// <summary>
        /// Returns the final number. While another customer already holds it, a new number is drawn
        /// and written to this customer.
        /// </summary>
        private static string msCheckCustomerNumberUnique(ClientInfo oClientInfo, int lCustomerID, string sCustomerNumber, string sCutomerNumberTemplate)
        {
            int Count = 0;
            string sCheckCustomerNumber = sCustomerNumber;
            // The customer's own row is excluded, so the number just inserted does not count as a
            // clash.
            while (DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "CustomerID <> " + lCustomerID.ToString() + " AND CustomerNumber = " + sCheckCustomerNumber.gs2Sql()))
            {
                sCheckCustomerNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCutomerNumberTemplate, "Customers");
                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "CustomerNumber=" + sCheckCustomerNumber.gs2Sql(), "CustomerID=" + lCustomerID.ToString());
                Count = Count + 1;
                // Count reaches 11 after the eleventh draw, and that number is returned without
                // another check.
                if (Count > 10) return sCheckCustomerNumber;
            }

            return sCheckCustomerNumber;
        }
        #endregion

        #region ProductNumberCheck
        /// <summary>
        /// Same loop as the customer check, for product numbers in tdProducts.
        /// </summary>
        private static string msCheckProductNumberUnique(ClientInfo oClientInfo, int lProductID, string sProductNumber, string sProductNumberTemplate)
        {
            int Count = 0;
            string sCheckProductNumber = sProductNumber;
            // Only other products can cause a clash; the product's own row is excluded by id.
            while (DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", "ProductID <> " + lProductID.ToString() + " AND ProductNumber = " + sCheckProductNumber.gs2Sql()))
            {
                sCheckProductNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sProductNumberTemplate, "Products");
                DataMethods2.glDBUpdate(oClientInfo, "tdProducts", "ProductNumber=" + sCheckProductNumber.gs2Sql(), "ProductID=" + lProductID.ToString());
                Count = Count + 1;
                // After eleven redraws the last number is returned without checking it again.
                if (Count > 10) return sCheckProductNumber;
            }

            return sCheckProductNumber;
        }
        #endregion

        #region ContactFields
        /// <summary>
        /// Builds the form of address or contact name from the standard template of the contact's
        /// title; any other field name yields "".
        /// </summary>
        private static object msGetContactField(ClientInfo oClientInfo, string sField, DynamicObject oDyn)
        {
            string sResult = "";
            // Both templates come from the tdAddressTitles row whose TitleID equals the AddrTitle
            // property.
            if (sField == "FormOfAddress") sResult = DataMethods.gsGetDBValue(oClientInfo, "StdFormOfAddress", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")));
            else if (sField == "ContactName") sResult = DataMethods.gsGetDBValue(oClientInfo, "StdContactName", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")));
            // No template for the title means there are no placeholders to fill, so "" is
            // returned.
            if (sResult.bIsNullOrEmpty()) return ""; else
            {
                sResult = StringFunctions.Replace(sResult, "$ContactLastName$", oDyn.get_sProp("LastName", ""));
                sResult = StringFunctions.Replace(sResult, "$ContactFirstName$", oDyn.get_sProp("FirstName", ""));
                sResult = StringFunctions.Replace(sResult, "$ContactAddrTitle$", oDyn.get_sProp("AddrTitle", ""));
                string sContactTitle = oDyn.get_sProp("ContactTitle", "");
                // The contact title is replaced by its description; an empty property stays empty.
                if (sContactTitle.bIsNotNullOrEmpty()) sContactTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactTitleDesc", "tdContactTitles", "ContactTitleName=" + DataTools.gsStr2Sql(sContactTitle));
                sResult = StringFunctions.Replace(sResult, "$ContactTitle$", sContactTitle);

                // Removing an empty placeholder leaves extra spaces; replacing triples, then
                // doubles, collapses runs of two to four spaces into one, for example four spaces
                // to two and then to one.
                sResult = StringFunctions.Replace(sResult, "   ", " ");
                sResult = StringFunctions.Replace(sResult, "  ", " ");
                // The result is cut to 100 characters.
                sResult = StringFunctions.Left(sResult, 100);
                return sResult;
            }
        }
        #endregion

        #region Currency
        /// <summary>
        /// Maps the shop's currency code to the local currency unit configured for the shop.
        /// </summary>
        public static string gsGetCurrency(ClientInfo oClientInfo, int lShopID, string sShopCurrency)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdSCShopCurrencies", "ShopID=" + lShopID.ToString() + " AND ShopValue=" + sShopCurrency.gs2Sql());
        }

        #endregion

        /// <summary>
        /// The inner join restricts results to products with a webshop row, while the left join
        /// keeps products without a manufacturer.
        /// </summary>
        public static string msGetProductTables()
        {
            return "tdProducts p " +
                    " INNER JOIN tdWebshopProducts wp ON p.ProductID=wp.ProductID " +
                    " LEFT JOIN tdManufacturers mf ON p.ManufacturerID=mf.ManufacturerID ";
        }

        /// <summary>
        /// The p alias matches msGetProductTables, so both strings must be used together; Name1 and
        /// Name2 come back as pName1 and pName2.
        /// </summary>
        public static string msGetProductTableFields()
        {
            return "p.Matchcode, p.ProductNumber, p.Taxation, p.BaseUnit, p.PriceBaseUnit, p.PriceBaseUnitConversion, " +
                    " p.PriceUnit, p.BaseDecimals, p.ProductType, p.ProcurementTime, " +
                    " p.ProductWeight, p.InActive, p.Name1 AS pName1, p.Name2 AS pName2 ";
        }

        /// <summary>
        /// True when a free text for the product already exists in the given language.
        /// </summary>
        public static bool mbProductDescLanguageEntryExist(ClientInfo oClientInfo, int lProductID, string sLanguageID)
        {
            // Testet, ob bereits ein Freitext von Produkt vorhanden ist mit bestimmter Sprache (Für Export freier Produkt-Texte).
            bool bResult;

            string sFilter = DataTools.gsClauseAnd(string.Empty, "ProductID=" + lProductID.ToString());
            sFilter = DataTools.gsClauseAnd(sFilter, "Language=" + DataTools.gsStr2Sql(sLanguageID));

            // Existence check only; the text itself is not read.
            bResult = DataMethods.gbDBExists(oClientInfo, "*", "tdProductDesc", sFilter);
            return bResult;
        }

        /// <summary>
        /// Returns the shop-side tax value configured for a local tax id on this shop.
        /// </summary>
        public static string gsGetShopTaxType(ClientInfo oClientInfo, int lShopID, int lTaxID)
        {
            string sFilter = DataTools.gsClauseAnd(string.Empty, "ShopID=" + lShopID.ToString());
            sFilter = DataTools.gsClauseAnd(sFilter, "TaxID=" + lTaxID.ToString());
            string sValue = DataMethods.gsGetDBValue(oClientInfo, "ShopValue", "tdSCShopTaxProducts", sFilter);
            return sValue;
        }

        /// <summary>
        /// Recordset der Staffelpreise zu Produkt und Preisliste
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProductID"></param>
        /// <param name="lVariantID"></param>
        /// <param name="lPriceListID"></param>
        /// <returns></returns>
        public static Recordset grsGetProductPrices(ClientInfo oClientInfo, int lProductID, int lVariantID, int lPriceListID, bool bIncludeBasePrice = false)
        {
            // The join to tdPriceLists keeps only rows whose price list exists.
            string sMatchCode = " tdPriceListProducts INNER JOIN tdPriceLists " +
                                " ON tdPriceListProducts.PriceListID=tdPriceLists.PriceListID ";
            string sField = " Quantity, Price ";
            string sFilter = DataTools.gsClauseAnd(string.Empty, "tdPriceListProducts.ProductID=" + lProductID.ToString());
            sFilter = DataTools.gsClauseAnd(sFilter, "tdPriceListProducts.PriceListID=" + lPriceListID.ToString());
            // The variant condition is applied in every case, so products without variants must
            // pass 0 to match rows with VariantID 0.
            sFilter = DataTools.gsClauseAnd(sFilter, "tdPriceListProducts.VariantID=" + lVariantID.ToString());
            if (!bIncludeBasePrice)
            {
                // Rows with Quantity 0 are left out unless bIncludeBasePrice is set.
                sFilter = DataTools.gsClauseAnd(sFilter, "tdPriceListProducts.Quantity>0");
            }
            // Rows are sorted ascending by Quantity; only Quantity and Price are selected.
            Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, sField, sMatchCode,
                                              sFilter, "", "Quantity");
            return oRS;
        }

        /// <summary>
        /// Sums planned quantities for a product, optionally per variant and division, and converts
        /// the total into the requested unit.
        /// </summary>
        public static decimal gcGetProductAvailableStock(ClientInfo oClientInfo, int lProductID, int lVariantID, string sUnit, int lDivisionID)
        {
            string sFilter = "ProductID=" + lProductID.ToString() + "";

            // The setting is read for each comparison: 0 leaves out planning types 1 and 8, 2
            // keeps only positive quantities, and any other value adds no filter.
            if (GeneralProperties.glGetGeneralProperty(oClientInfo, "StockAvailableWithPurchase", 0) == 0)
                sFilter = sFilter.gsClauseAnd("PlanningType NOT IN (1,8)");
            else if (GeneralProperties.glGetGeneralProperty(oClientInfo, "StockAvailableWithPurchase", 0) == 2)      //2: Mit Bestellanforderung/Bestellung, nur wenn verfügbar
                sFilter = sFilter.gsClauseAnd("Quantity>0");

            // 0 means all variants, and a division id of 0 or less means all divisions.
            if (lVariantID != 0) sFilter = sFilter + " AND VariantID=" + lVariantID.ToString();
            if (lDivisionID > 0) sFilter = sFilter + " AND DivisionNr=" + lDivisionID.ToString();

            // NOLOCK reads without waiting on locks, so the sum can include uncommitted changes.
            decimal deQuantity = DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity)",
                                "tdProductPlanning WITH (NOLOCK)", sFilter);

            string sUnitResult = "";
            decimal deConversionRateProduct = 0;
            int lConversionDecimals = 4;

            // The conversion writes its result back into deQuantity through the ref parameter; its
            // boolean return is not checked.
            ProductUnit.gbConvertToTargetUnit(oClientInfo, deQuantity, sUnit, lProductID,
                                            ref deQuantity, ref sUnitResult, ref deConversionRateProduct, ref lConversionDecimals);

            return deQuantity;

        }


        #region => Check: tdAddresses
        /// <summary>
        /// Resolves title placeholders stored in the address's ContactName and FormOfAddress; true
        /// only when exactly one row was updated.
        /// </summary>
        private static bool mbReplaceAddressPlaceholders(ClientInfo oClientInfo, int lAddressID)
        {

            /* Placeholder auflösen, falls in den Felder Feld 'tdAddresses.ContactName' oder 'tdAddresses.FormOfAddress' vorkommen. */

            System.Text.StringBuilder oStringBuilder = new System.Text.StringBuilder("UPDATE tdAddresses SET ContactName=");

            // Only values that contain '$' are rewritten. First name maps to Name2 and last name
            // to Name1, matching the layout goFormatAddress builds for B2C config 0.
            oStringBuilder.Append("COALESCE(CASE WHEN ContactName like '%$%' THEN COALESCE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(ContactName,'$ContactFirstName$',ISNULL(a.Name2,'')),");
            oStringBuilder.Append("'$ContactLastName$',ISNULL(a.Name1,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' '),'') ELSE ContactName END,''),");
            oStringBuilder.Append("FormOfAddress=COALESCE(CASE WHEN FormOfAddress like '%$%' THEN COALESCE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(FormOfAddress,'$ContactFirstName$',ISNULL(a.Name2,'')),");
            oStringBuilder.Append("'$ContactLastName$',ISNULL(a.Name1,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' '),'') ELSE FormOfAddress END,'')");
            // The inner join to tdAddressTitles means an address whose AddrTitle matches no title
            // is not updated, and the method returns false.
            oStringBuilder.Append(" FROM tdAddresses AS a INNER JOIN tdAddressTitles AS at ON a.AddrTitle=at.TitleID LEFT JOIN tdContactTitles AS ct ON ct.ContactTitleName=a.AddrTitle");
            oStringBuilder.Append(" WHERE AddressID=" + lAddressID.ToString());

            // One double space is collapsed per field; longer gaps from empty placeholders can
            // remain.
            return DataMethods2.glDBExecute(oClientInfo, oStringBuilder.ToString()) == 1;
        }
        #endregion
        #region => Check: tdContacts
        /// <summary>
        /// Fills empty contact fields from the title's standard templates; true only when exactly
        /// one row was updated.
        /// </summary>
        private static bool mbReplaceContactsPlaceholders(ClientInfo oClientInfo, int lContactID)
        {
            /* Placeholder auflösen. */

            System.Text.StringBuilder oStringBuilder = new System.Text.StringBuilder("UPDATE tdContacts SET ContactName=");

            // NULLIF turns '' into NULL, so COALESCE keeps any existing text and uses the template
            // only for empty or NULL values, unlike the address version, which rewrites existing
            // text.
            oStringBuilder.Append("COALESCE(NULLIF(ContactName,''),REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(at.StdContactName,'$ContactFirstName$',");
            oStringBuilder.Append("ISNULL(a.FirstName,'')),'$ContactLastName$',ISNULL(a.LastName,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),");
            oStringBuilder.Append("'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' ')),FormOfAddress=");
            oStringBuilder.Append("COALESCE(NULLIF(FormOfAddress,''),REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(at.StdFormOfAddress,'$ContactFirstName$',ISNULL(a.FirstName,'')),");
            oStringBuilder.Append("'$ContactLastName$',ISNULL(a.LastName,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' '))");
            // As for addresses, a contact whose AddrTitle matches no title row is not updated.
            oStringBuilder.Append(" FROM tdContacts AS a INNER JOIN tdAddressTitles at ON a.AddrTitle=at.TitleID LEFT JOIN tdContactTitles AS ct ON ct.ContactTitleName=a.AddrTitle");
            oStringBuilder.Append(" WHERE ContactID=" + lContactID.ToString());

            // glCreateCustomer ignores this return value.
            return DataMethods2.glDBExecute(oClientInfo, oStringBuilder.ToString()) == 1;
        }
        #endregion


        #region LOGGING
        /// <summary>
        /// Writes one information log entry describing a request; returns true once the log call
        /// returns.
        /// </summary>
        public static bool bLogRequest(ClientInfo oClientInfo, int lShopID, string sMethode, string sURI, string sContent)
        {
            string sResult = string.Empty;
            // Null parts are left out. Method "GET" and URL "/x" with a null body give "METHODE:
            // GET - URL: /x - ".
            if (sMethode != null)
            {
                sResult += "METHODE: " + sMethode + " - ";
            }
            if (sURI != null)
            {
                sResult += "URL: " + sURI + " - ";
            }
            if (sContent != null)
            {
                sResult += "BODY: " + sContent + " - ";
            }
            ShopConnectorGeneral.CreateLogEntry(oClientInfo, sResult, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
            // Callers get true regardless of what was logged.
            return true;
        }
        #endregion

        /// <summary>
        /// Maps a shop language code to the local LanguageID through the shop's language table.
        /// </summary>
        public static string gsGetLanguage(ClientInfo oClientInfo, int lShopID, string sLanguage)
        {
            string sFilter;
            string sResult = string.Empty;
            // Region suffixes are cut, so "de-DE" is looked up as "de"; codes without a hyphen are
            // used as they are.
            if (sLanguage.Contains("-"))
            {
                sLanguage = sLanguage.Substring(0, sLanguage.IndexOf("-"));
            }
            sFilter = DataTools.gsClauseAnd(string.Empty, "ShopID=" + lShopID.ToString());
            sFilter = DataTools.gsClauseAnd(sFilter, "ShopValue=" + DataTools.gsStr2Sql(sLanguage));
            // Lookup is by shop and shop value.
            sResult = DataMethods.gsGetDBValue(oClientInfo, "LanguageID", "tdSCShopLanguages", sFilter);
            return sResult;
        }

    }
}
