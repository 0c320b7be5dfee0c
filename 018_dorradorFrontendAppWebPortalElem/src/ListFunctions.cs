/*
 * Builds list-query helpers for the portal. One method turns a configured filter clause into
 * usable SQL text by filling in login IDs and, only when asked for, the shop's product filter. The
 * other creates an empty recordset with seven price-scale columns and adds one row per configured
 * scale quantity. Both read everything they need from the PortalInfo passed in and keep no state
 * of their own.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
    /// <summary>
    /// Public Class ListFunctions
    /// </summary>
    public class ListFunctions
    {
        /// <summary>
        /// Verfügbare Platzhalter: $Login_RepresentativeID$, $Login_CustomerID$, $ProductClause$
        /// </summary>
        public static string gsReplaceSettingClause(PortalInfo oPortalInfo, string sSettingClause)
        {
            // A null or empty clause returns "" at once, so login info is not read.
            if (!sSettingClause.bIsNotNullOrEmpty())
            {
                return "";
            }
            else
            {
                // The variable is reused for the customer ID below.
                var rep = oPortalInfo.oLogInInfo.lRepresentativeID;
                // A zero ID is written into the clause as -1. For example, a representative ID of
                // 0 turns "RepID = $Login_RepresentativeID$" into "RepID = -1".
                if (rep == 0) rep = -1;
                sSettingClause = StringFunctions.Replace(sSettingClause, "$Login_RepresentativeID$", rep, false);

                // The customer ID follows the same zero-to--1 rule as the representative ID.
                rep = oPortalInfo.oLogInInfo.lCustomerID;
                if (rep == 0) rep = -1;
                sSettingClause = StringFunctions.Replace(sSettingClause, "$Login_CustomerID$", rep, false);

                // The product clause is fetched only when the placeholder is present, since a
                // nonzero InStr result means it was found.
                if (StringFunctions.InStr(-1, sSettingClause, "$ProductClause$", false) != 0)
                {
                    var sProdClause = dorrador.FrontendApp.WebPortal.Shop.ProductFunctions.gsGetProductListClause(oPortalInfo);
                    // An empty product clause becomes "1=1". The placeholder is still replaced,
                    // and the surrounding condition stays a true expression.
                    if (!sProdClause.bIsNotNullOrEmpty()) sProdClause = "1=1";
                    sSettingClause = StringFunctions.Replace(sSettingClause, "$ProductClause$", sProdClause, false);
                }

                return sSettingClause;
            }
        }

        /// <summary>
        /// lRecordCount is written only when scale quantities exist; otherwise the caller's value
        /// is left as it was.
        /// </summary>
        public static Recordset grsGetProductScalesCustomer(PortalInfo oPortalInfo, ref int lRecordCount)
        {
            Recordset trsProductScales = null;

            // The "1=2" condition returns no rows, so this only yields the column layout: seven
            // constant empty-string columns named after the price-list enum.
            trsProductScales = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "'' AS " + Enums.sColumnName(Enums.ePriceList.PriceQuant) + ", '' AS " + Enums.sColumnName(Enums.ePriceList.ProductDiscountQuant) + ", '' AS " + Enums.sColumnName(Enums.ePriceList.ProductDiscountQuantVariant) + ", '' AS " + Enums.sColumnName(Enums.ePriceList.ProductPrice2Quant) + ", '' AS " + Enums.sColumnName(Enums.ePriceList.ProductPrice2QuantVariant) + ", '' AS " + Enums.sColumnName(Enums.ePriceList.ProductPriceQuant) + ", '' AS " + Enums.sColumnName(Enums.ePriceList.ProductPriceQuantVariant), "tdPriceListProducts", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            var sQuantityClause = dorrador.FrontendApp.WebPortal.Shop.ProductFunctions.gsGetProductScaleQuantities(oPortalInfo);

            if (!String.IsNullOrEmpty(sQuantityClause))
            {
                // A string such as "10;0;50" splits into three entries. The "0" entry is skipped,
                // which leaves two rows: 10 and 50.
                var sQuantityArgs = sQuantityClause.Split(';');

                foreach (string sQuantity in sQuantityArgs)
                {
                    if (sQuantity == "0")
                    {
                        continue;
                    }

                    trsProductScales.AddNew();
                    // Only the first column receives the quantity.
                    trsProductScales[0].Value = sQuantity;
                }

                // Moves back to the first row so callers read from the start after the appends.
                trsProductScales.MoveFirst();
                lRecordCount = trsProductScales.RecordCount;
            }

            return trsProductScales;

        }


    }

}
