/*
 * Caches the HTML of the element's children in table tsTempWPCache, keyed by element ID and a
 * string built from the configured request and customer values. Children are drawn directly, with
 * no cache, when CacheTime is zero, cookies are off or editorial mode is on. Otherwise a stored
 * entry younger than CacheTime minutes is replayed together with the header and body-end script
 * includes it recorded, while older entries of the element are deleted. On a miss the children are
 * drawn into a buffer, the script includes they added are found by comparing against a snapshot,
 * and a row plus the HTML memo is written before the HTML is output. Customer values come from one
 * recordset, opened lazily and shared across msGetCustomerValue calls through a ref parameter.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Linq;
using System.Collections.Generic;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class CacheContainer : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {

            if (!bReadProps())
            {
                return false;
            }

            int lCacheTime = oProps.lProp("CacheTime", 0);
            // CacheTime is in minutes, as used with AddMinutes below, and 0 turns caching off.
            if (lCacheTime == 0 || !moPortalInfo.bUseCookies || moPortalInfo.bEditorialMode)
            {

                bDrawChildElements(osHTML);
                return true;
            }

            // This stays 0 unless KeyCustomer resolves the template customer. msGetCustomerValue
            // gets it by value and resolves the template customer itself when it receives 0.
            int lCustomerID = 0;

            // The key starts with ';' and each chosen part is followed by ';'. For example,
            // KeyLang with language 'de' plus KeyLoggedIn for a logged-in user gives ';de;True;'.
            string sKey = ";";
            if (oProps.bProp("KeyLang"))
                sKey += moPortalInfo.sLanguage + ";";
            if (oProps.bProp("KeyLoggedIn"))
                sKey += moPortalInfo.oLogInInfo.bLoggedIn.ToString() + ";";
            if (oProps.bProp("KeyAddress"))
                sKey += moPortalInfo.oLogInInfo.lAddressID.ToString() + ";";
            if (oProps.bProp("KeyContact"))
                sKey += moPortalInfo.oLogInInfo.lContactID.ToString() + ";";
            if (oProps.bProp("KeyCustomer"))
            {
                if (lCustomerID == 0)
                    lCustomerID = ProductFunctions.glGetTemplateCustomer(moPortalInfo);
                sKey += lCustomerID.ToString() + ";";
            }
            if (oProps.bProp("KeyPermissionGroups"))
                sKey += moPortalInfo.oLogInInfo.sPermissionGroups + ";";
            if (oProps.bProp("KeyProduct"))
                sKey += Toolfunctions.gsGetWebPortalParam(moPortalInfo, "ProductID") + ";";
            if (oProps.bProp("KeyProductCatalog"))
                sKey += Toolfunctions.gsGetWebPortalParam(moPortalInfo, "CurrentCatalogID") + ";";
            if (oProps.bProp("KeyText"))
                sKey += Toolfunctions.gsGetWebPortalParam(moPortalInfo, "TextID") + ";";

            // The first msGetCustomerValue call opens this recordset, and later calls reuse it
            // through the ref parameter, so the customer query runs at most once per draw. It is
            // closed once the key is complete.
            FastRecordset frsCustomer = null;
            if (oProps.bProp("CustomerPriceList"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.PriceListID, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerPriceType"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.PriceType, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerCurrUnit"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.CurrencyUnit, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerDiscountList"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.DiscountListID, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerPriceGroup"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.PriceGroup, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerTaxation"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.Taxation, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerProducts"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.OptionalField_CustomerProducts, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerProductsProduct"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.OptionalField_CustomerProductsProduct, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerProductGroups"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.OptionalField_CustomerProductGroups, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerProductGroupsProduct"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.OptionalField_CustomerProductGroupsProduct, lCustomerID, ref frsCustomer) + ";";
            if (oProps.bProp("CustomerGroup"))
                sKey += msGetCustomerValue(wfEnumCustomerCacheFields.CustomerGroup, lCustomerID, ref frsCustomer) + ";";

            // AddKeys is split on ';'. The tokens $CustomerPriceList$ and $CustomerCurrUnit$ map
            // to customer fields, and any other entry is read as a web portal parameter name.
            if (oProps.sProp("AddKeys").bIsNotNullOrEmpty())
            {
                string[] akeys = oProps.sProp("AddKeys", "").Split(";");
                foreach (string akey in akeys)
                {
                    if (akey == "$CustomerPriceList$")
                        sKey += msGetCustomerValue(wfEnumCustomerCacheFields.PriceListID, lCustomerID, ref frsCustomer) + ";";
                    else if (akey == "$CustomerCurrUnit$")
                        sKey += msGetCustomerValue(wfEnumCustomerCacheFields.CurrencyUnit, lCustomerID, ref frsCustomer) + ";";
                    else
                        sKey += Toolfunctions.gsGetWebPortalParam(moPortalInfo, akey) + ";";
                }
            }


            if (frsCustomer != null)
                frsCustomer.Close();

            // A key longer than 100 characters bypasses the cache entirely, so the children are
            // drawn fresh and nothing is stored.
            if (sKey.Len() > 100)
            {
                bDrawChildElements(osHTML);
                return true;
            }

            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            //Cache gültig ?

            string sSQLCustomer = "ElementID = @ElementID AND CacheKey = @CacheKey";
            // The same ElementID/CacheKey filter and parameters are used for the age lookup, the
            // cached read and the memo update below.
            QueryParams oQueryParams = new QueryParams();
            oQueryParams.AddParam("ElementID", base.lElementID);
            oQueryParams.AddParam("CacheKey", sKey);

            // Entries whose EntryDate is before this cut-off count as stale; e.g. CacheTime 30 at
            // 12:00 puts the cut-off at 11:30.
            DateTime dtMin = DateTime.Now.AddMinutes(-lCacheTime);

            //Cache löschen, wenn nicht mehr gültig 
            DateTime dtLastCall = DataMethods.gdtGetDBValuePQ(oClientInfo, "EntryDate", "tsTempWPCache", sSQLCustomer, oQueryParams, new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // The lookup falls back to new DateTime(0) when no row matches. The entry's age is
            // checked only when gbDate accepts the value.
            if (DataTypeFunctions.gbDate(dtLastCall))
            {

                if (dtLastCall < dtMin)
                {
                    // This deletes every stale entry of this element, not only the one for this
                    // key. Execution then falls through to rebuild and store a fresh entry.
                    DataMethods2.glDBDelete(oClientInfo, "tsTempWPCache", "ElementID=" + base.lElementID.ToString() + " AND EntryDate<" + dtMin.gs2Sql(true));
                    dtLastCall = DataTypeFunctions.dtNull; //nicht mehr gültig->löschen
                }
                else
                {
                    //ist noch gültig
                    FastRecordset frsCache = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "CacheHTML,HeaderScripts,BodyEndScripts", "tsTempWPCache", sSQLCustomer, oQueryParams, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    // Columns follow the select order: 0 is CacheHTML, 1 HeaderScripts, 2
                    // BodyEndScripts. The stored ';'-joined script lists are registered again so
                    // the page still includes them on a hit. If the row is gone by now, nothing is
                    // appended, yet the method still returns true.
                    if (frsCache.EOF == false)
                    {
                        osHTML.bAppend(frsCache[0].sValue);

                        if (!string.IsNullOrWhiteSpace(frsCache[1].sValue)) // HeaderScripts
                        {
                            foreach (string sScript in frsCache[1].sValue.Split(';'))
                            {
                                moPortalInfo.gbAddHeaderScriptInclude(sScript);
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(frsCache[2].sValue)) // BodyEndScripts
                        {
                            foreach (string sScript in frsCache[2].sValue.Split(';'))
                            {
                                moPortalInfo.gbAddBodyEndScriptInclude(sScript);
                            }
                        }
                    }
                    frsCache.Close();
                    return true;
                }
            }

            /***** not in cache *******/
            //New Cache

            FastString osTMP = new FastString();
            // These are copies of the script includes registered before the children draw, so the
            // ones the children add can be picked out afterward.
            List<string> oBeforeScripts = new List<string>();
            List<string> oBeforeBodyEndScripts = new List<string>();

            if (moPortalInfo.CollectionHeaderScriptIncldues != null)
            {
                foreach (string sScript in moPortalInfo.CollectionHeaderScriptIncldues)
                {
                    oBeforeScripts.Add(sScript);
                }
            }

            if (moPortalInfo.CollectionBodyEndScriptIncldues != null)
            {
                foreach (string sScript in moPortalInfo.CollectionBodyEndScriptIncldues)
                {
                    oBeforeBodyEndScripts.Add(sScript);
                }
            }

            // The children render into a separate buffer so their HTML can be stored before it is
            // appended to the real output.
            bDrawChildElements(osTMP);

            string sCache = osTMP.sString;
            string sHeaderScripts = string.Empty;
            string sBodyEndScripts = string.Empty;

            // The list is scanned only when its count changed. Entries missing from the snapshot
            // are joined with a trailing ';', e.g. 'a.js;b.js;'. A script the children register
            // that was already present before is not recorded.
            if (moPortalInfo.CollectionHeaderScriptIncldues != null && moPortalInfo.CollectionHeaderScriptIncldues.Count() != oBeforeScripts.Count())
            {
                foreach (string sScript in moPortalInfo.CollectionHeaderScriptIncldues)
                {
                    if (!oBeforeScripts.Contains(sScript))
                    {
                        sHeaderScripts += sScript + ";";
                    }
                }
            }

            if (moPortalInfo.CollectionBodyEndScriptIncldues != null && moPortalInfo.CollectionBodyEndScriptIncldues.Count() != oBeforeBodyEndScripts.Count())
            {
                foreach (string sScript in moPortalInfo.CollectionBodyEndScriptIncldues)
                {
                    if (!oBeforeBodyEndScripts.Contains(sScript))
                    {
                        sBodyEndScripts += sScript + ";";
                    }
                }
            }


            // The row is inserted without CacheHTML, and that memo column is written separately
            // afterward by gbUpdateMemoPQ. EntryDate is the current time, which the age check
            // compares against the cut-off on later requests.
            string sSQL = "INSERT INTO tsTempWPCache(" +
                "ElementID, " +
                "CacheKey, " +
                "EntryDate," +
                "BodyEndScripts," +
                "HeaderScripts) " +
                "VALUES(" +
                base.lElementID.ToString() + "," +
                sKey.gs2Sql() + "," +
                DateTime.Now.gs2Sql(true) + "," +
                sBodyEndScripts.gs2Sql() + "," +
                sHeaderScripts.gs2Sql() + ")";
            // Any exception from the insert is discarded, and the memo update and the output below
            // still run.
            try
            {
                DataMethods2.glDBExecute(oClientInfo, sSQL);
            }
            catch (Exception)
            { }

            // This writes the HTML into the row matched by ElementID and CacheKey, the same filter
            // the lookup uses.
            DataMethods2.gbUpdateMemoPQ(oClientInfo, "tsTempWPCache", "CacheHTML", sCache, sSQLCustomer, oQueryParams);

            osHTML.bAppend(sCache);
            return true;
        }

        /// <summary>
        /// Returns one customer column as a string for the cache key. It returns an empty string
        /// when the customer row is missing, or when any step throws, in which case the error is
        /// logged with the field name. A customer ID of 0 is replaced by the template customer.
        /// </summary>
        private string msGetCustomerValue(wfEnumCustomerCacheFields lCustomerCacheField, int lCustomerID, ref FastRecordset frsCustomer)
        {

            string sReturn = string.Empty;


            try
            {

                if (lCustomerID == 0)
                    lCustomerID = ProductFunctions.glGetTemplateCustomer(moPortalInfo);


                int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");

                #region Felder für SQL sammeln

                // The column list is built once per instance. The seven fixed columns sit at
                // indexes 0 to 6, matching the non-negative enum values. Optional subqueries are
                // appended after them, and only for properties that are set.
                if (moCustomerFields == null)
                {

                    moCustomerFields = new List<string>();
                    moCustomerFields.Add("c.PriceListID");
                    moCustomerFields.Add("c.DiscountListID");
                    moCustomerFields.Add("c.PriceType");
                    moCustomerFields.Add("c.CurrencyUnit");
                    // PriceGroup falls back to the customer group's value when the customer's own
                    // value is NULL or an empty string.
                    moCustomerFields.Add("ISNULL(NULLIF(c.PriceGroup,''), cg.PriceGroup) AS PriceGroup");
                    moCustomerFields.Add("c.Taxation");
                    moCustomerFields.Add("c.CustomerGroup");

                    if (oProps.bProp("CustomerProducts"))
                        mAddOptionalCustomerField("CustomerProducts", "(SELECT TOP 1 CustomerID FROM tdProductCustomers WHERE tdProductCustomers.CustomerID=c.CustomerID)");
                    // The ProductID parameter read at the start of this call is written into the
                    // SQL text, so the product used is the one current when the list is first
                    // built.
                    if (oProps.bProp("CustomerProductsProduct"))
                        mAddOptionalCustomerField("CustomerProductsProduct", "(SELECT TOP 1 CustomerID FROM tdProductCustomers WHERE tdProductCustomers.CustomerID=c.CustomerID AND tdProductCustomers.ProductID=" + lProductID.ToString() + ")");
                    if (oProps.bProp("CustomerProductGroups"))
                        mAddOptionalCustomerField("CustomerProductGroups", "(SELECT TOP 1 CustomerID FROM tdProductGroupCustomers WHERE tdProductGroupCustomers.CustomerID=c.CustomerID)");
                    if (oProps.bProp("CustomerProductGroupsProduct"))
                        mAddOptionalCustomerField("CustomerProductGroupsProduct", "(SELECT TOP 1 CustomerID FROM tdProductGroupCustomers WHERE tdProductGroupCustomers.CustomerID=c.CustomerID AND tdProductGroupCustomers.ProductGroup=(SELECT ProductGroup FROM tdProducts WHERE ProductID=" + lProductID.ToString() + "))");

                }
                #endregion

                // The customer query runs only when no recordset was passed in, and later calls
                // read other columns of the same row. Because of the inner join, a customer whose
                // CustomerGroup has no matching tdCustomerGroups row yields no row.
                if (frsCustomer == null)
                {
                    QueryParams oParamsCustomer = new QueryParams("CustomerID", lCustomerID);

                    string sColumns = moCustomerFields.Aggregate((x, y) => x + ", " + y);

                    frsCustomer = DataMethods.gfrsGetFastRecordsetCachePQ(moPortalInfo.oClientInfo, sColumns, "tdCustomers c INNER JOIN tdCustomerGroups cg ON cg.CustomerGroupName=c.CustomerGroup", "c.CustomerID=@CustomerID", oParamsCustomer);

                    // With no row this call returns an empty string, but frsCustomer stays
                    // assigned, so later calls skip the query.
                    if (frsCustomer.EOF)
                    {
                        sReturn = string.Empty;
                        return sReturn;
                    }

                }


                // Fixed fields use their enum value as the column index. The negative optional
                // values are replaced by the index recorded when their subquery was added. For
                // example, if only CustomerProductGroups is set, it sits at index 7.
                int iIndex = (int)lCustomerCacheField;
                if (lCustomerCacheField == wfEnumCustomerCacheFields.OptionalField_CustomerProducts)
                    iIndex = mlGetOptionalCustomerFieldIndex("CustomerProducts");
                if (lCustomerCacheField == wfEnumCustomerCacheFields.OptionalField_CustomerProductsProduct)
                    iIndex = mlGetOptionalCustomerFieldIndex("CustomerProductsProduct");
                if (lCustomerCacheField == wfEnumCustomerCacheFields.OptionalField_CustomerProductGroups)
                    iIndex = mlGetOptionalCustomerFieldIndex("CustomerProductGroups");
                if (lCustomerCacheField == wfEnumCustomerCacheFields.OptionalField_CustomerProductGroupsProduct)
                    iIndex = mlGetOptionalCustomerFieldIndex("CustomerProductGroupsProduct");

                sReturn = frsCustomer[iIndex].sValue;
            }
            catch (Exception oException)
            {
                moPortalInfo.oClientInfo.LogSysEvent("Fehler bei Ermittlung des Kundenfelds bei Cache-Container (" + lCustomerCacheField.ToString() + "): " + oException.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return sReturn;
        }

        /// <summary>
        /// This records the index the subquery will have, which is the current list count, before
        /// appending it. Dictionary.Add throws if the same name is added twice.
        /// </summary>
        private void mAddOptionalCustomerField(string sFieldName, string sFieldSQL)
        {

            if (moOptionalFieldIndexes == null)
                moOptionalFieldIndexes = new Dictionary<string, int>();

            moOptionalFieldIndexes.Add(sFieldName, moCustomerFields.Count());
            moCustomerFields.Add(sFieldSQL);
        }
        /// <summary>
        /// The lookup throws KeyNotFoundException for a name that was never added;
        /// msGetCustomerValue catches and logs that.
        /// </summary>
        private int mlGetOptionalCustomerFieldIndex(string sFieldName)
        {
            return moOptionalFieldIndexes[sFieldName];
        }


        /// <summary>
        /// These are the column expressions of the customer query, in column index order.
        /// </summary>
        private List<string> moCustomerFields;
        /// <summary>
        /// Maps optional field names to their column index in moCustomerFields.
        /// </summary>
        private Dictionary<string, int> moOptionalFieldIndexes;

        /// <summary>
        /// Non-negative values are the column indexes of the fixed fields. Negative values only
        /// mark optional fields, whose index is looked up at runtime.
        /// </summary>
        private enum wfEnumCustomerCacheFields
        {
            PriceListID = 0,
            DiscountListID = 1,
            PriceType = 2,
            CurrencyUnit = 3,
            PriceGroup = 4,
            Taxation = 5,
            CustomerGroup = 6,
            OptionalField_CustomerProducts = -1,
            OptionalField_CustomerProductsProduct = -2,
            OptionalField_CustomerProductGroups = -3,
            OptionalField_CustomerProductGroupsProduct = -4,
        }




    }
}
