/*
 * Produces a paged asset report for one booking period through the report interface: column
 * header, body rows, per-group and grand-total footers, caption and info strings. The private
 * helpers build the SQL pieces (joined tables, filter clause, sort order) from the XML parameter
 * string. The methods share state on the instance: the period dates, loaded lazily from the
 * parameters by the date check; the page size, set when pages are counted; and the attribute
 * fields, table and column count, set when the header is built. Body rows and footers compute
 * per-asset values through AssetFunctions with the same booking-type codes and the same split for
 * assets retired in the end date's year, so footer totals add up the quantities shown in the rows.
 */
using System;
using System.Linq;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.TalsaLor.Accounting.Assets;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

// ***
// *** Declarations
// ***

namespace dorrador.TalsaLor.Reporting.Assets
{
    // ***
    // *** Class AssetList
    // ***

    public class AssetList : IRptInterface
    {
        #region Private Fields

        /// <summary>
        /// Rows per body page. It is set only in glGetRptPageCount, and only when at least one row
        /// matches, and grsGetRptBody reads it as the page length.
        /// </summary>
        int mlPageSize;

        /// <summary>
        /// Report period. DateTime.MinValue marks "not loaded yet": msCheckDates reads both dates
        /// from the parameters only while the start date still has that value.
        /// </summary>
        DateTime mdtStartDate;
        DateTime mdtEndDate;
        /// <summary>
        /// Extra SELECT fields and joins for attribute columns. goGetRptHeader fills them and
        /// grsGetRptBody appends them, so the body has no attribute columns until the header has
        /// been built.
        /// </summary>
        string sAttrFields = string.Empty;
        string sAttrTable = string.Empty;
        /// <summary>
        /// Number of columns added by the attribute call in goGetRptHeader. The footer pads this
        /// many blank cells so that its cells stay aligned with the header.
        /// </summary>
        int mlAttributeColumns = 0;

        #endregion


        // *************************************************************************
        // *** Get report page count
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // ***              sInfoText   = Optional information
        // *** 	Value:	     Number of pages (if there was an error: -1)
        // *************************************************************************

        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {
            int lCount;
            // Any date error yields 0 pages. This call is also where the period is first loaded
            // from sParams.
            if (msCheckDates(oClientInfo, sParams) != string.Empty) return 0;
            // Counts over the same tables and clause that the body query uses, so the page count
            // matches the pages the body returns.
            lCount = DataMethods.glGetDBCount(oClientInfo, msGetTables(), msGetClause(oClientInfo, sParams), "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lCount > 0)
            {
                this.mlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                // Ceiling division without floating point. For example, 101 rows at 50 per page
                // give (100 / 50) + 1 = 3 pages, and 100 rows give (99 / 50) + 1 = 2 pages.
                return ((lCount - 1) / this.mlPageSize) + 1;
            }
            return 0;

        }


        // *************************************************************************
        // *** Get footer
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // ***              sRepeatParam= Additional information on repetetive entries
        // *** 	Value:	     Footer values
        // *************************************************************************

        public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // A null extra clause makes this the grand total over every matching asset.
            // sRepeatParam is not read.
            return mGetRptFooter(oClientInfo, sParams, null);
        }


        // *************************************************************************
        // *** Get footer
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // ***              sAddClause  = Additional condition
        // *** 	Value:	     Footer values
        // *************************************************************************

        private clsRptFooter mGetRptFooter(ClientInfo oClientInfo, string sParams, string sAddClause)
        {
            clsRptFooter oFooter = new clsRptFooter();
            string sClause;
            string sFieldList;
            Recordset rstData;

            decimal dStartPurchasePrice;
            decimal dPurchasePrice;
            decimal dStartNettoAssetValue;
            decimal dNettoAssetValue;
            decimal dIncreaseValue;
            decimal dDecreaseValue;
            decimal dAfAValue;
            decimal dExtraAfAValue;
            decimal dAccountValueChange;
            decimal dAccountExtraValueChange;
            decimal dOtherChanges;
            DateTime dtRetirementDate;
            // Footer cells map to header columns by position. These five blanks cover asset
            // number, description, category, group and status.
            for (int i = 0; i <= 4; i++) oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            sClause = msGetClause(oClientInfo, sParams);
            if (string.IsNullOrEmpty(sAddClause))
            {
                // With no group restriction, the label reads as a grand total. It sits in the
                // purchase-date column.
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            }
            else
            {
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                // The group footer narrows the report clause to the rows of one group value.
                sClause = sClause.gsClauseAnd(sAddClause);
            }
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            // A blank cell fills the retirement-date column, and the internal currency unit goes
            // under the currency column.
            oFooter.gAddItem(Currencies.gsCurrUnitInternal(oClientInfo, -1), PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            // Of these fields the loop reads only AssetID, NotExist and RetirementDate. Every
            // amount comes from AssetFunctions.
            sFieldList = "tdAssets.AssetID,tdAssets.PurchasePrice,tdAssets.NotExist,tdAssets.RetirementDate";
            // Unlike the body, this query is not paged, so the totals cover every page.
            rstData = DataMethods.grsGetDBRecordset(oClientInfo, sFieldList, msGetTables(), sClause, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            dStartPurchasePrice = 0.0M;
            dPurchasePrice = 0.0M;
            dStartNettoAssetValue = 0.0M;
            dNettoAssetValue = 0.0M;
            dIncreaseValue = 0.0M;
            dDecreaseValue = 0.0M;
            dAfAValue = 0.0M;
            dExtraAfAValue = 0.0M;
            dAccountValueChange = 0.0M;
            dAccountExtraValueChange = 0.0M;
            dOtherChanges = 0.0M;
            // The day before the period starts. It closes the "everything before the period"
            // booking ranges used for retired assets.
            DateTime endDate = this.mdtStartDate.AddDays(-1);

            while (!rstData.EOF)
            {
                int lAssetID = rstData[0].lValue;
                dStartPurchasePrice += AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, lAssetID, mdtStartDate);
                dStartNettoAssetValue += AssetFunctions.gcGetCurrentNettoAssetValue(oClientInfo, lAssetID, mdtStartDate, true);
                // Booking type 01 in the period feeds the increase column, and type 02 feeds the
                // AfA column, the same codes the body uses.
                dIncreaseValue += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 01, 0, this.mdtStartDate, this.mdtEndDate);
                dAfAValue += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 02, 0, this.mdtStartDate, this.mdtEndDate);
                dtRetirementDate = rstData["RetirementDate"].dtValue;
                // An asset flagged NotExist counts as retired when its retirement year equals the
                // end date's year. Only the years are compared, so an end date anywhere in that
                // year matches a retirement date anywhere in it.
                if (rstData["NotExist"].bValue && dtRetirementDate.Year == mdtEndDate.Year)
                {
                    // For a retired asset, the whole purchase price at the end date counts as
                    // decrease, and nothing is added to the end purchase price or the extra AfA
                    // total, matching the zeros the body shows.
                    dDecreaseValue += AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, lAssetID, this.mdtEndDate);
                    // Types 02 and 03 inside the period, plus the same types from the earliest
                    // date up to the day before the start, are all summed into the other-changes
                    // total.
                    dOtherChanges += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 02, 0, this.mdtStartDate, this.mdtEndDate)
                                     + AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 03, 0, this.mdtStartDate, this.mdtEndDate)
                                     + AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 02, 0, DateTime.MinValue, endDate)
                                     + AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 03, 0, DateTime.MinValue, endDate);
                }
                else
                {
                    // For an active asset, the end purchase price is added, the decrease comes
                    // from booking type 06, and the extra AfA from type 03.
                    dPurchasePrice += AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, lAssetID, this.mdtEndDate);
                    dDecreaseValue += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 06, 0, this.mdtStartDate, this.mdtEndDate);
                    dExtraAfAValue += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 03, 0, this.mdtStartDate, this.mdtEndDate);
                }
                dNettoAssetValue += AssetFunctions.gcGetCurrentNettoAssetValue(oClientInfo, lAssetID, this.mdtEndDate, false);
                // Type 05 feeds the "Umbuchung von" total and type 04 feeds "Umbuchung nach", in
                // the same order as the body's TransferTo and TransferFrom columns.
                dAccountValueChange += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 05, 0, this.mdtStartDate, this.mdtEndDate);
                dAccountExtraValueChange += AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lAssetID, 04, 0, this.mdtStartDate, this.mdtEndDate);

                rstData.MoveNext();
            }
            // These ten totals fill header columns 9 to 18: purchase price at start and end, book
            // value at start, increase, decrease, AfA, extra AfA, book value at end, and the two
            // transfer columns.
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dStartPurchasePrice, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dPurchasePrice, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dStartNettoAssetValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dIncreaseValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dDecreaseValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dAfAValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dExtraAfAValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dNettoAssetValue, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dAccountValueChange, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dAccountExtraValueChange, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            // Seven blanks cover the columns from lifetime through inventory number. That places
            // other changes in the last fixed column, the 26th.
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            oFooter.gAddItem(DataTypeFunctions.gsFormatNumber(dOtherChanges, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

            // One blank per attribute column. The count is only right after goGetRptHeader has run
            // on this instance.
            for (int i = 1; i <= mlAttributeColumns; i++) oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            return oFooter;
        }


        // *************************************************************************
        // *** Get group footer
        // ***
        // ***	Parameter:   oClientInfo   = Client information
        // ***              sParams       = Parameters
        // ***              vntGroupValue = Group value
        // *** 	Value:	     Footer values
        // *************************************************************************

        public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            string sAddClause = null;
            // cboGroup selects the grouping: 1 for asset group, 2 for category, anything else
            // above 0 for asset account. A value of 0 or less adds no clause, so the footer is
            // labelled as a grand total.
            int lGroup = XmlFunctions.glGetXMLTextValue(sParams, "cboGroup", 0);

            if (lGroup > 0)
            {
                // The group value becomes the right-hand side of a comparison. A null value
                // becomes " IS NULL", since "= NULL" would match nothing. For example, group 2
                // with value X gives tdAssetCategories.AssetCategoryDesc= followed by X as
                // rendered by gs2Sql.
                if (DataTypeFunctions.IsNull(vntGroupValue)) sAddClause = " IS NULL"; else sAddClause = "=" + Convert.ToString(vntGroupValue).gs2Sql();
                switch (lGroup)
                {
                    case 1:
                        sAddClause = "tdAssetGroups.AssetGroupDesc" + sAddClause; // Group asset groups
                        break;

                    case 2:
                        sAddClause = "tdAssetCategories.AssetCategoryDesc" + sAddClause; // Group asset categories
                        break;

                    // Values of 3 and above all group by the account ID. The body, though, adds a
                    // group column only for 3.
                    default:
                        sAddClause = "tdAssets.AssetAccountID" + sAddClause; // Group by asset account
                        break;
                }

            }
            return mGetRptFooter(oClientInfo, sParams, sAddClause);
        }


        // *************************************************************************
        // *** Get header
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // *** 	Value:	     Header values
        // *************************************************************************

        public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            clsRptHeader oHeader = new clsRptHeader();
            // Widths are strings. "*" lets the description column take the remaining width, and
            // the others are fixed sizes.
            oHeader.gAddItem("60", "Anlagennummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("*", "Anlagenbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Anlagenkategorie", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Anlagengruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Anlagenstatus", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Anschaffungsdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            // Columns that name a field and carry the SkipLine option pass that field name and
            // option to the report header item.
            oHeader.gAddItem("100", "Abgangsdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "RetirementDate", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            oHeader.gAddItem("100", "Anschaffungspreis Start", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Anschaffungspreis Ende", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Buchwert Start", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Zugang", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Abgang", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "AfA", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Sonder-AfA", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Buchwert Ende", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            oHeader.gAddItem("100", "Umbuchung von", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "TransferTo", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Umbuchung nach", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "TransferFrom", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Nutzungsdauer", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "Lifetime", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Sachkonto Anlagegut", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "AssetAccountnummer", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Sachkonto Abschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "AccrualAccountnummer", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("120", "Kostenträger", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("120", "Kostenstelle", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Abschreibungsvariante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "AssetAccrualVariantDesc", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Inventarnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "AssetInventoryNumber", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            oHeader.gAddItem("100", "Weitere Abschreibungsänderungen", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "OtherChanges", PublicEnums.rptEnumRptDBFieldOptions.SkipLine);
            // Counts the fixed columns (26) before the attribute call, so that the subtraction
            // below leaves just the added attribute columns.
            this.mlAttributeColumns = oHeader.gcolGetItems().Count();
            // Appends attribute columns to the header. It also fills sAttrFields and sAttrTable by
            // ref, for grsGetRptBody to append to its query.
            ReportingTools.gAddAttributeColumns(oClientInfo, 15000, oHeader, true, "tdAssets.AssetID", ref sAttrFields, ref sAttrTable);
            this.mlAttributeColumns = oHeader.gcolGetItems().Count() - mlAttributeColumns;
            // Descriptions are added in German and translated in one pass at the end.
            oHeader.gbTranslateDescriptions(oClientInfo, "", "*");
            return oHeader;
        }


        // *************************************************************************
        // *** Get recordset for report body
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // ***              lPage       = Page number
        // *** 	Value:	     Recordset
        // *************************************************************************

        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            StringBuilder sbFields = new StringBuilder();
            // The SELECT columns must follow the header columns by position. Apart from the two
            // fields prefixed "hidden", which feed the loop below, the 26 columns match the header
            // in order.
            sbFields.Append("tdAssets.AssetID AS hiddenAssetID,tdAssets.AssetNumber, tdAssets.AssetDesc,");
            sbFields.Append("tdAssetCategories.AssetCategoryDesc,tdAssetGroups.AssetGroupDesc,tdAssetStates.AssetStateDesc,tdAssets.PurchaseDate,tdAssets.RetirementDate,");
            // Empty-string placeholders reserve the computed columns. The loop below overwrites
            // them with formatted numbers.
            sbFields.Append("'' As InternalUnit, '' AS PurchasePriceStart, '' AS PurchasePriceEnd, '' As StartValue, '' As IncreaseValue,");
            sbFields.Append("'' As DecreaseValue, '' As AfAValue, '' As ExtraAfAValue, '' As EndValue");
            sbFields.Append(",'' AS TransferTo,'' AS TransferFrom");
            sbFields.Append(",tdAssets.Lifetime,a1.AccountNumber as AssetAccountNumber,a2.AccountNumber as AccrualAccountNumber");
            sbFields.Append(",co.CostObjectiveNumber");
            sbFields.Append(",cc.CostCenterNumber");
            sbFields.Append(",v.AssetAccrualVariantDesc,tdAssets.AssetInventoryNumber,'' AS OtherChanges, tdAssets.NotExist AS hiddenNotExist");
            // The grouping column is appended after the display columns. Group 0, or any value
            // other than 1 to 3, adds none.
            int lGroup = XmlFunctions.glGetXMLTextValue(sParams, "cboGroup", 0);
            switch (lGroup)
            {
                case 1:
                    sbFields.Append(",tdAssetGroups.AssetGroupDesc AS RptGroupAssetGroupDesc");
                    break;

                case 2:
                    sbFields.Append(",tdAssetCategories.AssetCategoryDesc AS RptGroupAssetCategoryDesc");
                    break;

                case 3:
                    sbFields.Append(",tdAssets.AssetAccountID AS RptGroupAssetAccountID");
                    break;

            }
            string sTables = msGetTables();
            string sClause = msGetClause(oClientInfo, sParams);
            string sOrder = msGetOrder(oClientInfo, sParams);
            string sFieldList = sbFields.ToString();
            // Attribute fields and joins are present only if goGetRptHeader ran first on this
            // instance.
            sFieldList += this.sAttrFields;
            sTables += this.sAttrTable;
            // Uses the page size stored by glGetRptPageCount, along with the same tables and
            // clause that the count used.
            Recordset rstData = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, this.mlPageSize, sFieldList, sTables, sClause, "", sOrder, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rstData.EOF)
            {
                string sUnit = Currencies.gsCurrUnitInternal(oClientInfo, -1);
                // The last day before the period, used for the pre-period AfA ranges of retired
                // assets.
                DateTime endDate= mdtStartDate.AddDays(-1);

                while (!rstData.EOF)
                {
                    int lID = rstData["hiddenAssetID"].lValue;
                    // AfA and extra AfA are computed once per row because the retired branch
                    // reuses them in other changes.
                    decimal dAfAValue = AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 2, 0, this.mdtStartDate, this.mdtEndDate);
                    decimal dExtraAfAValue = AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 3, 0, this.mdtStartDate, this.mdtEndDate);
                    rstData["InternalUnit"].Value = sUnit;
                    rstData["StartValue"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetCurrentNettoAssetValue(oClientInfo, lID, this.mdtStartDate, true), 2);
                    rstData["IncreaseValue"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 1, 0, this.mdtStartDate, this.mdtEndDate), 2);
                    rstData["AfAValue"].Value = DataTypeFunctions.gsFormatNumber(dAfAValue, 2);
                    rstData["EndValue"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetCurrentNettoAssetValue(oClientInfo, lID, this.mdtEndDate, false), 2);
                    rstData["PurchasePriceStart"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, lID, this.mdtStartDate), 2);
                    rstData["TransferTo"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 5, 0, this.mdtStartDate, this.mdtEndDate), 2);
                    rstData["TransferFrom"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 4, 0, this.mdtStartDate, this.mdtEndDate), 2);
                    DateTime dtRetirementDate = rstData["RetirementDate"].dtValue;
                    // The same retired-in-end-year test as the footer, so that footer totals equal
                    // the sum of these cells.
                    if (rstData["hiddenNotExist"].bValue && dtRetirementDate.Year == mdtEndDate.Year)
                    {
                        rstData["DecreaseValue"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, lID, this.mdtEndDate), 2);
                        rstData["OtherChanges"].Value = DataTypeFunctions.gsFormatNumber(dAfAValue
                                                        + dExtraAfAValue
                                                        + AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 02, 0, DateTime.MinValue, endDate)
                                                        + AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 03, 0, DateTime.MinValue, endDate), 2);
                        // A retired asset shows zero end purchase price and zero extra AfA. Its
                        // extra AfA moves into other changes instead.
                        rstData["PurchasePriceEnd"].Value = DataTypeFunctions.gsFormatNumber(0d, 2);
                        rstData["ExtraAfAValue"].Value = DataTypeFunctions.gsFormatNumber(0d, 2);
                    }
                    else
                    {
                        // An active asset shows type 06 bookings as its decrease, and its current
                        // purchase price at the end date.
                        rstData["DecreaseValue"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetNettoBookingAmount(oClientInfo, lID, 6, 0, this.mdtStartDate, this.mdtEndDate), 2);
                        rstData["PurchasePriceEnd"].Value = DataTypeFunctions.gsFormatNumber(AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, lID, this.mdtEndDate), 2);
                        rstData["ExtraAfAValue"].Value = DataTypeFunctions.gsFormatNumber(dExtraAfAValue, 2);
                    }
                    rstData.MoveNext();
                }
            }
            return rstData;
        }


        // *************************************************************************
        // *** Get caption
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // *** 	Value:	     Caption text
        // *************************************************************************

        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // Reads the date fields directly without loading them, so the caption shows the period
            // only after a date check has run.
            return (Dictionary.gsTranslate(oClientInfo, "Anlagenspiegel") + " " + mdtStartDate.ToShortDateString() + " - " + mdtEndDate.ToShortDateString());
        }


        // *************************************************************************
        // *** Get info string
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // ***              nInfoString = Description of information string
        // *** 	Value:	     Information string
        // *************************************************************************

        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            string sValue = string.Empty;
            string sDesc;
            int lGroup;
            switch (nInfoString)
            {
                case PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent: // No data exist
                    sValue = Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
                    break;

                case PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader: // Information about group
                    // RptGroupValue holds the group value for the header. "keine" is used when it
                    // is missing.
                    sDesc = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "keine");
                    lGroup = XmlFunctions.glGetXMLTextValue(sParams, "cboGroup", 0);
                    switch (lGroup)
                    {
                        case 1:
                            sValue = "Anlagengruppe: " + sDesc;
                            break;

                        case 2:
                            sValue = "Anlagenkategorie: " + sDesc;
                            break;

                        case 3:
                            // For account grouping the value is an ID, so a readable entity
                            // description is looked up instead of showing the raw value.
                            sValue = "Sachkonto Anlagegut: " + Entities.gsGetEntityDesc(oClientInfo, 7200, sDesc, Sys.Main.wfEnumEntityDescType.wfEntityDescTypeAuto);
                            break;

                    }
                    break;

                // Other info requests return the date error if there is one, and otherwise the
                // no-data message.
                default: // Check dates
                    string sCheck = msCheckDates(oClientInfo, sParams);
                    if (sCheck != string.Empty)
                    {
                        sValue = sCheck;
                    }
                    else
                    {
                        sValue = Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
                    }
                    break;

            }

            return sValue;
        }

        // -------------------------------------------------------------------------
        // --- Private functions
        // -------------------------------------------------------------------------

        #region Private functions

        // *************************************************************************
        // *** Get clause
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // *** 	Value:	     Clause
        // *************************************************************************

        string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            // Builds the WHERE clause as a chain of AND terms. Each optional filter is added only
            // when its parameter is present.
            string sClause = "";
            string sValue = "";

            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAsset", "");
            // A specific asset ID takes precedence. The asset-group filter applies only when
            // txtAsset is empty.
            if (sValue != string.Empty) sClause = DataTools.gsClauseAnd(sClause, "tdAssets.AssetID=" + DataTools.gsStr2Sql(sValue));
            else
            {
                sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetGroup", "");
                if (sValue != string.Empty) sClause = DataTools.gsClauseAnd(sClause, "tdAssets.AssetGroupName=" + DataTools.gsStr2Sql(sValue));
            }
            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetCategory", "");
            if (sValue != string.Empty) sClause = DataTools.gsClauseAnd(sClause, "tdAssets.CategoryName=" + DataTools.gsStr2Sql(sValue));
            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetLocation", "");
            if (sValue != string.Empty) sClause = DataTools.gsClauseAnd(sClause, "tdAssets.AssetLocationName=" + DataTools.gsStr2Sql(sValue));
            // Without chkAllDivisions, only assets of the client's current division are included.
            if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdAssets.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetState", "");

            if (sValue != string.Empty) sClause = DataTools.gsClauseAnd(sClause, "tdAssets.AssetStateName=" + DataTools.gsStr2Sql(sValue));
            // Inactive assets are excluded unless chkShowInActive is set.
            if (XmlFunctions.gsGetXMLText(sParams, "chkShowInActive", "").bIsNullOrEmpty()) sClause = sClause.gsClauseAnd("tdAssets.InActive=0");
            // AttributeClause is ANDed in exactly as it appears in the parameters.
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsGetXMLText(sParams, "AttributeClause", ""));
            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetCostCenterID", "");
            // This overload adds the term only when its last argument is true. The ID passes
            // through glCInt first, so it is inserted as an integer.
            sClause = DataTools.gsClauseAnd(sClause, "tdAssets.AssetCostCenterID=" + DataTypeFunctions.glCInt(sValue).ToString(), sValue != string.Empty);
            sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetCostObjectiveID", "");
            sClause = DataTools.gsClauseAnd(sClause, "tdAssets.AssetCostObjectiveID=" + DataTypeFunctions.glCInt(sValue).ToString(), sValue != string.Empty);
            // Assets bought after the period ends never appear.
            sClause = sClause.gsClauseAnd("tdAssets.PurchaseDate<=" + this.mdtEndDate.gs2Sql());
            if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkNotShowNull", "")))
            { // Do not show completely deprecated (fully depreciated) assets
                // Keeps an asset if its signed booking balance before the start is non-zero, with
                // the sign as BookingDirection, or the negated IsCalcPurchase when the direction
                // is 0. For example, a direction-0 booking with IsCalcPurchase 1 counts
                // negatively.
                string sCheck = "((select SUM((ab.BookingAmountInternal-ab.TaxAmountInternal)*(case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end)) from tdAssetBookings ab INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID where ab.AssetID=tdAssets.AssetID and ab.BookingDate<" + this.mdtStartDate.gs2Sql() + ")<>0";
                // An asset with a zero balance before the start is still kept if it has any
                // booking inside the period.
                sCheck += " OR exists(select 1 from tdAssetBookings b where b.AssetID=tdAssets.AssetID AND b.BookingDate>=" + this.mdtStartDate.gs2Sql() + " AND b.BookingDate<=" + this.mdtEndDate.gs2Sql() + ")";
                sCheck += ")";
                sClause = sClause.gsClauseAnd(sCheck);
            }
            // Do not show assets with Retirement Date before Start Date
            sClause = sClause.gsClauseAnd("(tdAssets.RetirementDate IS NULL OR tdAssets.RetirementDate>=" + this.mdtStartDate.gs2Sql() + ")");
            return sClause;
        }


        // *************************************************************************
        // *** Get tables for SQL statement
        // ***
        // ***	Value:	     Tables for SQL statement
        // *************************************************************************

        string msGetTables()
        {
            // The joins every query of this report shares, used by the count, the footer and the
            // body.
            StringBuilder sbTables = new StringBuilder("tdAssets");
            // asset accounts
            sbTables.Append(" LEFT JOIN tdImpersonalAccounts a1 on tdAssets.AssetAccountID=a1.AccountID");
            sbTables.Append(" LEFT JOIN tdImpersonalAccounts a2 on tdAssets.AccrualAccountID=a2.AccountID");
            // other numbers (asset group, accrual table)
            sbTables.Append(" INNER JOIN tdAssetGroups ON tdAssets.AssetGroupName=tdAssetGroups.AssetGroupName");
            sbTables.Append(" LEFT JOIN tdAssetAccrualTables ON tdAssets.AssetAccrualTableID=tdAssetAccrualTables.TableID");
            sbTables.Append(" LEFT JOIN tdAssetCategories ON tdAssets.CategoryName=tdAssetCategories.AssetCategoryName");
            sbTables.Append(" LEFT JOIN tdAssetStates ON tdAssets.AssetStateName=tdAssetStates.AssetStateName");
            sbTables.Append(" INNER JOIN tdAssetAccrualVariants v ON tdAssets.AssetAccrualVariantName=v.AssetAccrualVariantName");
            sbTables.Append(" LEFT JOIN tdCostObjectives co ON co.CostObjectiveID=tdAssets.AssetCostObjectiveID");
            sbTables.Append(" LEFT JOIN tdCostCenter cc ON cc.CostCenterID=tdAssets.AssetCostCenterID");
            return sbTables.ToString();
        }


        // *************************************************************************
        // *** Get dates
        // ***
        // ***	Parameter:   sParams = Parameters
        // *************************************************************************

        void mGetDates(string sParams)
        {
            // Reads the period bounds from txtBookingDateFrom and txtBookingDateTo.
            string sDate = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateFrom", "");

            // An empty or unparsable value leaves the field as it was, so the start date stays at
            // MinValue and the check reports a missing period.
            if (sDate != string.Empty && DataTypeFunctions.gbDate(sDate)) this.mdtStartDate = DataTypeFunctions.gdtCDate(sDate);
            sDate = XmlFunctions.gsGetXMLText(sParams, "txtBookingDateTo", "");
            if (sDate != string.Empty && DataTypeFunctions.gbDate(sDate)) this.mdtEndDate = DataTypeFunctions.gdtCDate(sDate);
        }


        // *************************************************************************
        // *** Check dates
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // *** 	Value:	     Error message
        // *************************************************************************

        string msCheckDates(ClientInfo oClientInfo, string sParams)
        {
            // Dates load only while the start date is unset. Once a valid start date is stored,
            // later calls with different parameters keep the first period.
            if (mdtStartDate == DateTime.MinValue) mGetDates(sParams);
            // Checks run in order: start date missing, start after the client's current booking
            // date, end date missing, start after end. The first failure's message is returned.
            if (mdtStartDate == DateTime.MinValue) return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine gültige Buchungsperiode an.");
            else if (mdtStartDate > oClientInfo.oClientProperties.dtBookingDate) return Dictionary.gsTranslate(oClientInfo, "Das Start-Buchungsdatum darf nicht größer als das aktuelle Buchungsdatum sein.");
            else if (mdtEndDate == DateTime.MinValue) return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine gültige Buchungsperiode an.");
            else if (mdtStartDate > mdtEndDate) return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie eine gültige Buchungsperiode an.");
            else return string.Empty;
        }


        // *************************************************************************
        // *** Get order
        // ***
        // ***	Parameter:   oClientInfo = Client information
        // ***              sParams     = Parameters
        // *** 	Value:	     Order
        // *************************************************************************

        string msGetOrder(ClientInfo oClientInfo, string sParams)
        {
            // Builds ORDER BY with "$1" as a placeholder for the direction, so that one replace at
            // the end applies ASC or DESC.
            string sOrder = string.Empty;
            string sOrderKey = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            bool bDescending = XmlFunctions.gsGetXMLText(sParams, "chkDescending", "") != string.Empty;
            int lGroupKey = XmlFunctions.glGetXMLTextValue(sParams, "cboGroup", 0);

            // The grouping column sorts first, which keeps each group's rows together for group
            // footers.
            switch (lGroupKey)
            {
                case 1:
                    sOrder = "tdAssetGroups.AssetGroupDesc";
                    // The group column takes the chosen direction only when the sort key is that
                    // same column. Otherwise it has none and sorts in the database's default
                    // order.
                    sOrder += (sOrderKey == "AssetGroup") ? " $1," : ",";
                    break;

                case 2:
                    sOrder = "tdAssetCategories.AssetCategoryDesc";
                    sOrder += (sOrderKey == "AssetCategory") ? " $1," : ",";
                    break;

                case 3:
                    sOrder = "tdAssets.AssetAccountID";
                    sOrder += (sOrderKey == "AssetAccountNumber") ? " $1," : ",";
                    break;
            }
            if (sOrderKey == "AssetNumber")
            {
                sOrder += "tdAssets.AssetNumber $1, tdAssets.AssetDesc ";
            }
            else if (sOrderKey == "AssetDesc")
            {
                sOrder += "tdAssets.AssetDesc $1, tdAssets.AssetNumber ";
            }
            else if (sOrderKey == "AssetAccountNumber")
            {
                sOrder += "AssetAccountNumber $1, tdAssets.AssetNumber ";
            }
            else if (sOrderKey == "AssetCategory")
            {
                // When grouping is already by category, sorting by category again is skipped and
                // only the description is added.
                if (lGroupKey == 2) sOrder += "tdAssets.AssetDesc ";
                else sOrder += "tdAssetCategories.AssetCategoryDesc $1, tdAssets.AssetDesc ";
            }
            else if (sOrderKey == "AssetGroup")
            {
                if (lGroupKey == 1) sOrder += "tdAssets.AssetDesc ";
                else sOrder += "tdAssetGroups.AssetGroupDesc $1, tdAssets.AssetDesc ";
            }
            // For example, group 1 with order key "AssetGroup" and descending gives
            // "tdAssetGroups.AssetGroupDesc DESC,tdAssets.AssetDesc ".
            if (bDescending) sOrder = StringFunctions.Replace(sOrder, "$1", "DESC", true);
            else sOrder = StringFunctions.Replace(sOrder, "$1", "ASC", true);
            return sOrder;
        }
        #endregion
    }
}
