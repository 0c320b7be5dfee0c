/*
 * Determines tax identifiers and amounts: the tax ID for a customer's delivery country, the tax
 * group from the product and business-partner matrix, the tax key valid for a group, EU country
 * and date, and the tax amount for a key. Each lookup reads single values from client-side tables.
 * gcGetTaxRate2 and gcGetTaxValue2 keep each key's rate and calculation kind in the session cache
 * once read. glGetTaxGroup raises two before-events so handlers can replace its result or the
 * product tax it uses. gcGetTaxRate and gcGetTaxValue first resolve a key through glGetTaxKey and
 * then read the rate or compute the amount.
 */
using System;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using static dorrador.Sys.Tools.DataTypeFunctions;

namespace dorrador.Sys.Main
{
    public class Tax
    {
        #region Steuer auf Anlieferung beim Kunden

        public static int glGetCustomerDeliveryTax(ClientInfo oClientInfo, int lCustomerID, string sCountry)
        {
            // Callers that do not need the EU country get a throwaway buffer for the ref
            // parameter.
            string sTaxEUCountryDummy = "";
            return glGetCustomerDeliveryTax(oClientInfo, lCustomerID, sCountry, ref sTaxEUCountryDummy);
        }
        public static int glGetCustomerDeliveryTax(ClientInfo oClientInfo, int lCustomerID, string sCountry, ref string sTaxEUCountry)
        {
            int lTaxID, lAltTaxID;
            string sMandantCountry = "";

            // A customer without a row yields 0 here.
            lTaxID = DataMethods.glGetDBValue(oClientInfo, "Taxation", "tdCustomers", "CustomerID=" + lCustomerID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // The client's own country is read only when the customer's Taxation is 1, the only
            // case in which it is compared.
            if (lTaxID == 1)
                sMandantCountry = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country");

            // Taxation 1 with a delivery country equal to the client's country means domestic
            // taxation and clears sTaxEUCountry. Every other combination, including any other
            // Taxation value, reads the country's TaxEUCountry, which is empty when the country
            // has no row. The comparison is an exact, case-sensitive string match.
            if (lTaxID == 1 && sMandantCountry == sCountry)
            {
                //Steuerberechnung im Land des Mandanten
                sTaxEUCountry = "";
            }
            else
            {
                //Steuerberechnung außerhalb des Landes des Mandanten
                sTaxEUCountry = DataMethods.gsGetDBValue(oClientInfo, "TaxEUCountry", "tdCountries", "CountryID=" + sCountry.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // An override row for the customer's tax ID and delivery country, limited to
            // SalesTax=-1, replaces the result. The default -1 marks that no override exists; for
            // example, Taxation 1 delivered to a country whose row has AltTaxID 4 returns 4.
            lAltTaxID = DataMethods.glGetDBValue(oClientInfo, "AltTaxID", "tdTaxBusinessPartnersDelivery", "TaxID=" + lTaxID + " AND SalesTax=-1 AND DeliveryCountry=" + sCountry.gsStr2Sql(), -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lAltTaxID == -1)
                return lTaxID;
            else
                return lAltTaxID;
        }

        #endregion

        #region Steuergruppe
        /// <summary>
        /// Uses the current division of the client.
        /// </summary>
        public static int glGetTaxGroup(ClientInfo oClientInfo, bool bSalesTax, int lProduct, int lTaxBusinessPartner, string sEUCountry, int lPeriod = -1)
        {
            return glGetTaxGroup(oClientInfo, bSalesTax, lProduct, lTaxBusinessPartner, sEUCountry, lPeriod, oClientInfo.oClientProperties.lDivisionNr);
        }
        public static int glGetTaxGroup(ClientInfo oClientInfo, bool bSalesTax, int lProduct, int lTaxBusinessPartner, string sEUCountry, int lPeriod, int lDivisionNr)
        {
            int lProductTax;
            bool bExceeded = false;
            bool bSwitchTax;
            string sFieldName;
            string sWhere;

            // eV carries all inputs to the GetTaxGroup handlers. A handler that sets Return ends
            // the method with its Result and skips every lookup below.
            var eV = new DynamicObject();
            eV.set_Prop("SalesTax", bSalesTax);
            eV.set_Prop("Product", lProduct);
            eV.set_Prop("TaxBusinessPartner", lTaxBusinessPartner);
            eV.set_Prop("EUCountry", sEUCountry);
            eV.set_Prop("Period", lPeriod);
            eV.set_Prop("DivisionNr", lDivisionNr);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SysMainTax", "GetTaxGroup", "", eV);
            if (eV.get_bProp("Return"))
                return eV.get_lProp("Result");

            lProductTax = -1;

            // 0 stands for the current division, the same value the short overload passes.
            if (lDivisionNr == 0)
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

            //Prüfen ob Gebiete aktiviert wurden
            var sProductTaxEUCountry = "";
            // Any exception while reading the division's ProductTaxEUCountry is ignored and leaves
            // the value empty, so the area lookup is skipped.
            try
            {
                sProductTaxEUCountry = DataMethods.gsGetDBValueCache(oClientInfo, "ProductTaxEUCountry", "tdDivisions", "DivisionID=" + lDivisionNr, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            catch (Exception)
            {
            }
            // When the division names an area, the product's tax for that area is tried first. If
            // there is no row, lProductTax stays -1 and the later steps decide.
            if (sProductTaxEUCountry.bIsNotNullOrEmpty())
            {
                //Die Artikelsteuergruppe nach Gebiet ermitteln
                lProductTax = DataMethods.glGetDBValue(oClientInfo, "TaxID", "tdProductTaxes", "ProductID=" + lProduct + " AND EUCountry=" + sProductTaxEUCountry.gsStr2Sql(), -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            // The threshold logic applies only to sales tax with a non-empty EU country; otherwise
            // bExceeded stays false.
            if (sEUCountry.bIsNotNullOrEmpty())
            {
                // lPeriod / 1000 below is integer division, so a period of 2024003 gives TaxYear
                // 2024.
                if (lPeriod == -1)
                    lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;

                if (bSalesTax)
                {
                    //Prüfen, ob die Hierarchieschwelle überschritten wurde (rein innerorganisatorisches EU-Land)
                    bExceeded = DataMethods.gbGetDBValue(oClientInfo, "ThreSholdExeeded", "tdTaxEUThresholds", "EUCountry='99' AND TaxYear=" + (lPeriod / 1000), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The threshold counts as exceeded if the flag is set on either the EUCountry
                    // '99' row or the given country's row for that year. Missing rows count as not
                    // exceeded.
                    bExceeded = bExceeded || DataMethods.gbGetDBValue(oClientInfo, "ThreSholdExeeded", "tdTaxEUThresholds", "EUCountry=" + sEUCountry.gsStr2Sql() + " AND TaxYear=" + (lPeriod / 1000), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    //ist For dem Schwellwert oder erlaubt der Handelspartner keinen switch ...
                    bSwitchTax = DataMethods.gbGetDBValue(oClientInfo, "SwitchProductTax", "tdTaxBusinessPartners", "TaxID=" + lTaxBusinessPartner + " AND SalesTax=" + glCInt(bSalesTax), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // Both conditions are needed. The EU-country product tax then replaces any
                    // area result; if it has no row, lProductTax becomes -1 again and the product
                    // default below applies.
                    if (bExceeded & bSwitchTax)
                        //... andernfalls bestimme die EU-Steuergruppe
                        lProductTax = DataMethods.glGetDBValue(oClientInfo, "TaxID", "tdProductTaxes", "ProductID=" + lProduct + " AND EUCountry=" + sEUCountry.gsStr2Sql(), -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                }
            }

            // Falls back to the product's own Taxation, and to 1 when the product has no row.
            if (lProductTax == -1)
                lProductTax = DataMethods.glGetDBValue(oClientInfo, "Taxation", "tdProducts", "ProductID=" + lProduct, 1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // bExceeded selects the matrix column: TaxGroupThreshold when the threshold was
            // exceeded, TaxGroup otherwise.
            if (bExceeded)
                sFieldName = "TaxGroupThreshold";
            else
                sFieldName = "TaxGroup";


            // The second event receives the product tax chosen so far and may change it; whatever
            // ProductTax holds afterwards goes into the matrix lookup.
            eV.set_Prop("ProductTax", lProductTax);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SysMainTax", "GetTaxGroup2", "", eV);
            lProductTax = eV.get_lProp("ProductTax");

            // SalesTax is compared with glCInt(bSalesTax), the same conversion used for
            // tdTaxBusinessPartners above.
            sWhere = "TaxProduct=" + lProductTax + " AND TaxBusinessPartner=" + lTaxBusinessPartner + " AND SalesTax=" + glCInt(bSalesTax);

            // The matrix value is read through the cache and converted; no matching row gives "0"
            // and thus tax group 0.
            return DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oClientInfo, sFieldName, "tdTaxMatrix", sWhere, "0", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
        }
        #endregion

        #region Steuerschlüssel

        public static int glGetTaxKey(ClientInfo oClientInfo, int lTaxGroup, String sEUCountry, System.DateTime dtDate)
        {
            // Only keys that had started by dtDate, or that have no start date, qualify. The ORDER
            // BY appended to the condition puts the latest start first.
            string sWhere = " TaxGroup=" + lTaxGroup + " AND (StartDate<=" + dtDate.gsDate2Sql() + " OR StartDate Is Null) ";
            string sWhereSort;
            int lResult = -1;

            // With an EU country only that country's keys are searched; without one, only keys
            // whose TaxEUCountry is NULL.
            if (sEUCountry.bIsNotNullOrEmpty())
            {
                sWhereSort = sWhere + " AND TaxEUCountry=" + sEUCountry.gsStr2Sql() + " ORDER BY StartDate DESC";
                lResult = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys", sWhereSort, -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else
            {
                sWhereSort = sWhere + " AND TaxEUCountry IS NULL ORDER BY StartDate DESC";
                lResult = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys", sWhereSort, -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // If nothing is found, the search runs again without a country filter and with default
            // 0, so a group with no key at all returns 0.
            if (lResult == -1)
            {
                sWhere = sWhere + " ORDER BY StartDate DESC";
                lResult = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            return lResult;
        }

        public static decimal gcGetTaxRate(ClientInfo oClientInfo, int lTaxGroup, String sEUCountry, System.DateTime dtDate)
        {
            // Unlike gcGetTaxRate2, this rate read bypasses the session cache and uses a
            // parameterised query; a key without a row gives 0.
            int lTaxKey = glGetTaxKey(oClientInfo, lTaxGroup, sEUCountry, dtDate);
            return DataMethods.gcGetDBValuePQ(oClientInfo, "TaxRate", "tdTaxKeys", "TaxKey=@TaxKey", new QueryParams("TaxKey", lTaxKey), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        public static decimal gcGetTaxValue(ClientInfo oClientInfo, int lTaxGroup, String sEUCountry, System.DateTime dtDate, decimal cValue, bool bNet = true)
        {
            // Resolves the key as glGetTaxKey does, then computes through gcGetTaxValue2 with
            // bOverwriteEUTax false.
            int lTaxKey = glGetTaxKey(oClientInfo, lTaxGroup, sEUCountry, dtDate);
            return gcGetTaxValue2(oClientInfo, lTaxKey, cValue, bNet);
        }

        public static decimal gcGetTaxRate2(ClientInfo oClientInfo, int lTaxKey)
        {
            SessionCache oSCache = oClientInfo.oSessionCache;

            // The cache is keyed by table, field and the key as text. The first call for a key
            // reads the database and stores the value, including the 0 default for a missing key,
            // so later calls in the session do not query again.
            if (!oSCache.gbExistsValue("tdTaxKeys", "TaxRate", Convert.ToString(lTaxKey)))
                oSCache.gbSetValue("tdTaxKeys", "TaxRate", Convert.ToString(lTaxKey), DataMethods.gcGetDBValue(oClientInfo, "TaxRate", "tdTaxKeys", "TaxKey=" + lTaxKey, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

            return gcCCur(oSCache.gvntGetValue("tdTaxKeys", "TaxRate", Convert.ToString(lTaxKey), 0));
        }

        public static decimal gcGetTaxValue2(ClientInfo oClientInfo, int lTaxKey, decimal cValue, bool bNet = true)
        {
            return gcGetTaxValue2(oClientInfo, lTaxKey, cValue, bNet, false);
        }
        public static decimal gcGetTaxValue2(ClientInfo oClientInfo, int lTaxKey, decimal cValue, bool bNet, bool bOverwriteEUTax)
        {
            decimal cRate;
            int lKind;

            SessionCache oSCache = oClientInfo.oSessionCache;

            // Rate and calculation kind are cached the same way as in gcGetTaxRate2, and the rate
            // shares its cache entries.
            if (!oSCache.gbExistsValue("tdTaxKeys", "TaxRate", Convert.ToString(lTaxKey)))
                oSCache.gbSetValue("tdTaxKeys", "TaxRate", Convert.ToString(lTaxKey), DataMethods.gcGetDBValue(oClientInfo, "TaxRate", "tdTaxKeys", "TaxKey=" + lTaxKey, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

            cRate = gcCCur(oSCache.gvntGetValue("tdTaxKeys", "TaxRate", Convert.ToString(lTaxKey), 0));

            if (!oSCache.gbExistsValue("tdTaxKeys", "TaxCalculation", Convert.ToString(lTaxKey)))
                oSCache.gbSetValue("tdTaxKeys", "TaxCalculation", Convert.ToString(lTaxKey), DataMethods.glGetDBValue(oClientInfo, "TaxCalculation", "tdTaxKeys", "TaxKey=" + lTaxKey, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

            lKind = glCInt(oSCache.gvntGetValue("tdTaxKeys", "TaxCalculation", Convert.ToString(lTaxKey), 0));

            // bOverwriteEUTax makes a kind-2 key compute like kind 0.
            if (bOverwriteEUTax && lKind == 2)
                lKind = 0;


            decimal currResult = 0;
            // Kind 0 on a net value takes rate percent, so 100 at 19 gives 19. On a gross value it
            // extracts the included tax: 119 - 119*100/119 = 19.
            if (lKind == 0)
            {
                //Regelsteuer
                if (bNet)
                    currResult = cValue * cRate / 100;
                else
                    currResult = cValue - (cValue * 100 / (100 + cRate));
            }
            else if (lKind == 2)
            {
                //Inland nicht steuerbar: Rücktragung des EU-Umsatzes
                currResult = 0;
            }
            else if (bNet)
            {
                //Umsatzsteuerabzug
                if (cRate >= 100) return 0;
                // Any kind other than 0 and 2 grosses up a net value: 100 at 19 gives 100*100/81 -
                // 100 ≈ 23.46. The check above returns 0 for rates of 100 or more, where 100 -
                // cRate would be zero or negative. For a gross value the else branch takes rate
                // percent of it: 119 at 19 gives 119 - 96.39 = 22.61.
                currResult = cValue * 100 / (100 - cRate) - cValue;
            }
            else
                currResult = cValue - (cValue * (100 - cRate) / 100);

            // The amount is returned without rounding.
            return currResult;
        }
        #endregion        

        #region Zusatzsteuerschlüssel aus Steuerschlüssel ermitteln

        public static int glGetTaxKeyTaxCode(ClientInfo oClientInfo, int lAppType, int lTaxKey, System.DateTime dtDate = default(System.DateTime))
        {
            // When DataTypeFunctions.gbDate does not accept dtDate, the client's booking date is
            // used instead.
            if (!DataTypeFunctions.gbDate(dtDate))
                dtDate = oClientInfo.oClientProperties.dtBookingDate;

            // The latest key-code row that started on or before that date, or has no start date,
            // comes first; the default -1 marks that no row matches.
            string sWhere = "TaxAppType=" + lAppType + " AND Taxkey=" + lTaxKey + " AND (StartDate IS NULL OR Startdate<=" + dtDate.gsDate2Sql() + ")";
            sWhere = sWhere + " ORDER BY StartDate Desc";
            return DataMethods.glGetDBValue(oClientInfo, "TaxCode", "tdTaxKeysTaxCodes", sWhere, -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        public static int glGetTaxKeyTaxCode2(ClientInfo oClientInfo, int lAppType, int lTaxKey, System.DateTime dtDate = default(System.DateTime))
        {
            if (!DataTypeFunctions.gbDate(dtDate))
                dtDate = oClientInfo.oClientProperties.dtBookingDate;


            // Same lookup as glGetTaxKeyTaxCode, but it reads TaxCode2.
            string sWhere = "TaxAppType=" + lAppType + " AND Taxkey=" + lTaxKey + " AND (StartDate IS NULL OR Startdate<=" + dtDate.gsDate2Sql() + ")";
            sWhere = sWhere + " ORDER BY StartDate Desc";
            return DataMethods.glGetDBValue(oClientInfo, "TaxCode2", "tdTaxKeysTaxCodes", sWhere, -1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Unlike the other variants, dtDate has no default here, and the result is 0 rather than
        /// -1 when no row matches.
        /// </summary>
        public static int glGetTaxKeyTaxCode3(ClientInfo oClientInfo, int lAppType, int lTaxKey, System.DateTime dtDate)
        {
            if (!DataTypeFunctions.gbDate(dtDate))
                dtDate = oClientInfo.oClientProperties.dtBookingDate;

            string sWhere = "TaxAppType=" + lAppType + " AND Taxkey=" + lTaxKey + " AND (StartDate IS NULL OR Startdate<=" + dtDate.gsDate2Sql() + ")";
            sWhere = sWhere + " ORDER BY StartDate Desc";
            return DataMethods.glGetDBValue(oClientInfo, "TaxCode3", "tdTaxKeysTaxCodes", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// The string variants return "-1" as text when no row matches.
        /// </summary>
        public static string gsGetTaxKeyTaxCode(ClientInfo oClientInfo, int lAppType, int lTaxKey, System.DateTime dtDate = default(System.DateTime))
        {
            if (!DataTypeFunctions.gbDate(dtDate))
                dtDate = oClientInfo.oClientProperties.dtBookingDate;

            string sWhere = "TaxAppType=" + lAppType + " AND Taxkey=" + lTaxKey + " AND (StartDate IS NULL OR Startdate<=" + dtDate.gsDate2Sql() + ")";
            sWhere = sWhere + " ORDER BY StartDate Desc";
            return DataMethods.gsGetDBValue(oClientInfo, "TaxCode", "tdTaxKeysTaxCodes", sWhere, "-1", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        public static string gsGetTaxKeyTaxCode2(ClientInfo oClientInfo, int lAppType, int lTaxKey, System.DateTime dtDate = default(System.DateTime))
        {
            if (!DataTypeFunctions.gbDate(dtDate))
                dtDate = oClientInfo.oClientProperties.dtBookingDate;

            string sWhere = "TaxAppType=" + lAppType + " AND Taxkey=" + lTaxKey + " AND (StartDate IS NULL OR Startdate<=" + dtDate.gsDate2Sql() + ")";
            sWhere = sWhere + " ORDER BY StartDate Desc";
            return DataMethods.gsGetDBValue(oClientInfo, "TaxCode2", "tdTaxKeysTaxCodes", sWhere, "-1", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }
        #endregion


        #region Abfrage Steuergruppenbez.
        public static string gsGetTaxGroupDesc(ClientInfo oClientInfo, int lTaxKey)
        {

            // Resolves the key to its group and then the group's description. An unknown key gives
            // group 0, so the result is group 0's description if one exists, otherwise empty.
            int lTaxGroup = DataMethods.glGetDBValue(oClientInfo, "TaxGroup", "tdTaxKeys", "TaxKey=" + lTaxKey, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string sResult = DataMethods.gsGetDBValue(oClientInfo, "TaxGroupDesc", "tdTaxGroups", "TaxGroup=" + lTaxGroup, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return sResult;
        }
        #endregion
        #region Abfrage TaxCalculation eines Steuerschlüssels
        /// <summary>tdTaxKeys.TaxCalculation: 2 = tax computed on the gross amount (reverse charge, booked as input tax).</summary>
        public enum wfEnumTaxCalculations
        {
            taxCalcNetAmount = 1,
            taxCalcGrossOn = 2
        }

        /// <summary>
        /// Returns the raw TaxCalculation value, 0 for an unknown key, without the session cache
        /// that gcGetTaxValue2 uses.
        /// </summary>
        public static int glGetTaxCalculation(ClientInfo oClientInfo, int lTaxKey)
        {
            int lResult = DataMethods.glGetDBValue(oClientInfo, "TaxCalculation", "tdTaxKeys", "TaxKey=" + lTaxKey, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lResult;
        }

        #endregion
    }
}
