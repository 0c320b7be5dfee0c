/*
 * Lists asset bookings as a journal, one row per booking, grouped by asset and ordered by asset
 * number, then by position date. An optional asset ID from the sParams XML narrows the rows, and a
 * division filter applies unless all divisions are requested. After fetching a page, grsGetRptBody
 * splits each amount into a debit or credit column, turns account IDs into descriptions by account
 * type, and replaces the error-text column with a status icon. The page count and the body share
 * msGetTables and msGetClause, so they count and list the same rows.
 */
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;


namespace dorrador.TalsaLor.Reporting.Assets
{
    public class AssetBookingJournalPos : IRptInterface
    {
        /// <summary>
        /// Same rounding as elsewhere, e.g. 21 rows at page size 20 gives 20 / 20 + 1 = 2 pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            int lDBCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            if (lDBCount > 0)
                return (lDBCount - 1) / lPageSize + 1;
            else
                return 0;
        }

        /// <summary>
        /// No report footer and no group footer are produced, so no totals appear for this report.
        /// </summary>
        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            return null;
        }

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            return null;
        }

        /// <summary>
        /// The header columns follow the order of the visible fields in grsGetRptBody: date, type,
        /// text, debit account and amount, credit account and amount, currency, the two reference
        /// documents and the state.
        /// </summary>
        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();
            oHeader.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderDefault);
            oHeader.gAddItem("150", "Buchungstyp", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderDefault);
            oHeader.gAddItem("150", "Buchungstext", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderDefault);
            oHeader.gAddItem("90", "Konto Soll", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderDefault);
            oHeader.gAddItem("50", "Soll", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderIsBold);
            oHeader.gAddItem("90", "Konto Haben", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderDefault);
            oHeader.gAddItem("50", "Haben", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", PublicEnums.wfEnumHeaderAttributes.wfHeaderIsBold);
            oHeader.gAddItem("30", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "VK-Referenzbeleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("100", "EK-Referenzbeleg", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 0);
            oHeader.gAddItem("20", "Zustand", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 0);

            oHeader.gbTranslateDescriptions(oClientInfo);
           
            return oHeader;
        }

        /// <summary>
        /// Soll, Haben and both account-number columns are selected as empty strings and filled in
        /// the loop. State first holds the raw ErrorText, which the loop tests before replacing it
        /// with an icon.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            StringBuilder oFields = new StringBuilder();
            oFields.Append("b.AssetID AS RptGroupValue,b.PosDate,bt.TypeDesc");
            oFields.Append(",b.AssetBookingID AS EntityAssetBookings,b.BookingText");
            oFields.Append(",'' AS DebitAccountNr,'' AS Soll,'' AS CreditAccountNr,'' AS Haben,b.CurrUnit");
            oFields.Append(",b.SalesOrderID AS EntitySalesOrders,so.OrderNumber AS SalesOrderNr");
            oFields.Append(",b.PurchaseOrderID AS EntityPurchaseOrders, po.OrderNumber AS PurchaseOrderNr");
            oFields.Append(",b.ErrorText AS State");
            oFields.Append(",bt.BookingDirection AS hiddenBookingDirection,b.BookingAmount as hiddenBookingAmount, b.NotTransferable as hiddenNotTransferable");
            oFields.Append(",b.BookingPosID AS hiddenBookingPosID, b.CreditAccount, b.CreditAccountType AS hiddenCreditAccountType");
            oFields.Append(",b.DebitAccount, b.DebitAccountType AS hiddenDebitAccountType");

            string sTables = msGetTables();
            string sClause = msGetClause(oClientInfo, sParams);

            // Ordering by asset number keeps all rows of one asset together, which the grouping on
            // RptGroupValue (the asset ID) relies on.
            string sOrderBy = "a.AssetNumber,b.PosDate";
            string sGroupBy = string.Empty;

            int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            Recordset rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, oFields.ToString(), sTables, sClause, sGroupBy, sOrderBy);
            while (!rs.EOF)
            {
                // A direction of -1 puts the amount, formatted with two decimals, into the credit
                // (Haben) column. Every other direction value puts it into the debit (Soll)
                // column, and the other column stays empty.
                if (rs["hiddenBookingDirection"].lValue == -1)
                    rs["Haben"].Value = DataTypeFunctions.gsFormatNumber(rs["hiddenBookingAmount"].cValue, 2);
                else
                    rs["Soll"].Value = DataTypeFunctions.gsFormatNumber(rs["hiddenBookingAmount"].cValue, 2); 

                // The checks have a fixed priority: not-transferable shows the red flag even when
                // error text exists, then error text shows the error icon, then a positive booking
                // position shows the processed icon. Otherwise State keeps its raw, empty
                // ErrorText value.
                if (rs["hiddenNotTransferable"].bValue)
                    rs["State"].Value = "<img SRC=\"../../images/listview/FlagRed.gif\">";
                else if (rs["State"].sValue.bIsNotNullOrEmpty())
                    rs["State"].Value = "<img SRC=\"../../images/stock/position_error.gif\">";
                else if (rs["hiddenBookingPosID"].lValue > 0)
                    rs["State"].Value = "<img SRC=\"../../images/stock/position_processed.gif\">";

                // An account ID of 0 means no account, and the column stays empty. Type 1 looks up
                // impersonal accounts, type 2 customers and type 3 suppliers, and any other type
                // also leaves the column empty.
                if (rs["CreditAccount"].lValue!=0)
                {
                    switch (rs["hiddenCreditAccountType"].lValue)
                    {
                        case 1:
                            rs["CreditAccountNr"].Value = Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", rs["CreditAccount"].lValue, 3);
                            break;
                        case 2:
                            rs["CreditAccountNr"].Value = Entities.gsGetEntityDesc(oClientInfo, "Customers", rs["CreditAccount"].lValue, 3);
                            break;
                        case 3:
                            rs["CreditAccountNr"].Value = Entities.gsGetEntityDesc(oClientInfo, "Suppliers", rs["CreditAccount"].lValue, 3);
                            break;
                    }
                }
                if (rs["DebitAccount"].lValue!=0)
                {
                    switch (rs["hiddenDebitAccountType"].lValue)
                    {
                        case 1:
                            rs["DebitAccountNr"].Value = Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", rs["DebitAccount"].lValue, 3);
                            break;
                        case 2:
                            rs["DebitAccountNr"].Value = Entities.gsGetEntityDesc(oClientInfo, "Customers", rs["DebitAccount"].lValue, 3);
                            break;
                        case 3:
                            rs["DebitAccountNr"].Value = Entities.gsGetEntityDesc(oClientInfo, "Suppliers", rs["DebitAccount"].lValue, 3);
                            break;
                    }
                }
                rs.MoveNext();
            }
            return rs;
        }

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            return Dictionary.gsTranslate(oClientInfo, "Anlagenbuchungen");
        }

        /// <summary>
        /// The group header shows the description of the asset whose ID arrives in RptGroupValue.
        /// Info kinds other than the group header and no-content fall through and return an empty
        /// string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sInfoString = string.Empty;
            switch (nInfoString)
            {
                case PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader:
                    int lAssetID = XmlFunctions.glGetXMLTextValue(sParams, "RptGroupValue");
                    sInfoString = Entities.gsGetEntityDesc(oClientInfo, "Assets", lAssetID, 3);
                    break;
                case PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent:
                    sInfoString = Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
                    break;
            }
            return sInfoString;
        }

        #region Helpers


        /// <summary>
        /// The INNER JOINs drop bookings whose type or asset row is missing. The LEFT JOINs keep
        /// bookings without purchase or sales orders, leaving those order numbers null.
        /// </summary>
        private string msGetTables()
        {
            StringBuilder sTables = new StringBuilder("tdAssetBookings b INNER JOIN tdAssetBookingTypes bt ON b.BookingType=bt.TypeID");
            sTables.Append(" LEFT JOIN tdPurchaseOrders po on po.OrderID=b.PurchaseOrderID LEFT JOIN tdSalesOrders so on so.OrderID=b.SalesOrderID");
            sTables.Append(" INNER JOIN tdAssets a ON a.AssetID=b.AssetID");
            return sTables.ToString();
        }

        /// <summary>
        /// A missing or zero txtAsset adds no asset filter, so every asset's bookings are listed.
        /// If chkAllDivisions is also set, the clause stays an empty string and no filter is
        /// applied at all.
        /// </summary>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            string sClause = string.Empty;
            int lAssetID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtAsset", ""));
            if (lAssetID != 0)
                sClause = "b.AssetID=" + lAssetID;

            if ((XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty() == true))
                sClause = DataTools.gsClauseAnd(sClause, "a.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            return sClause;
        }

        #endregion
    }
}
