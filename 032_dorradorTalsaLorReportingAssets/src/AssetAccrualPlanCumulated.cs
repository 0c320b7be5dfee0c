/*
 * Builds a cumulated depreciation plan report. For each year from the earliest purchase year
 * onward, every selected asset gets a row with its linear, declining and declining-to-linear
 * accrual amounts and the residual values they leave. glGetRptPageCount drives the work: it calls
 * mrsCreateBodyRecordset, which loads assets through mGetAssetBaseValues, walks the years carrying
 * each asset's residuals forward, and fills mrsBody, the per-year sum dictionaries, mbGroup and
 * msError. The header, group footer, info strings and body paging all read those fields
 * afterwards, so they give meaningful results only once the page count has been requested. Rows
 * are grouped by year only when more than one asset is selected.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

using dorrador.TalsaLor.Accounting.Assets;
using dorrador.TalsaLor.Reporting.wfIRptInterface;

using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Xml.XmlFunctions;

using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Assets
{
	/// <summary>
	/// Implements the reporting interface. The instance fields hold the state of one report build,
	/// and glGetRptPageCount replaces them each time it runs.
	/// </summary>
	public class AssetAccrualPlanCumulated : IRptInterface
    {
		/// <summary>
		/// Rows per page, taken from the reporting page-size setting. It is set only when the body
		/// has rows, so it stays 0 for an empty report.
		/// </summary>
		private int mlPageSize;
		/// <summary>
		/// The full body built by glGetRptPageCount; grsGetRptBody returns it whole or copies pages
		/// out of it.
		/// </summary>
		private Recordset mrsBody;
        /// <summary>
        /// True when more than one asset was loaded. It renames column 0 to RptGroupYear, drops the
        /// year header column and turns on the per-year group footer.
        /// </summary>
        private bool mbGroup;
        /// <summary>
        /// Per-year sums keyed by year: mcSumValue holds the actual accruals, and the other three
        /// hold the linear, declining and declining-to-linear accruals; each is recreated on every
        /// non-empty body build.
        /// </summary>
        private Dictionary<int, decimal> mcSumValue;
        private Dictionary<int, decimal> mcSumLin;
        private Dictionary<int, decimal> mcSumDegr;
        private Dictionary<int, decimal> mcSumDegrLin;

        #region Interface-Implementierung
        /// <summary>
        /// Builds the body and all per-run state, then derives the page count by integer division
        /// plus one. For example, 60 rows with a page size of 25 gives 60 / 25 = 2, plus 1, which
        /// is 3 pages.
        /// </summary>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
            // Seitenweite des Reports ermitteln
            mrsBody = mrsCreateBodyRecordset(oClientInfo, sParams);
            int lRecordCount = mrsBody.RecordCount;
            // An empty body reports zero pages without reading the page-size setting.
            if (lRecordCount == 0) return 0; else
            {
                mlPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
                return (lRecordCount / mlPageSize) + (int)1;
            }
		}

		/// <summary>
		/// Returns no overall report footer; totals appear only in the per-year group footers.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
            return null;
		}

		/// <summary>
		/// Produces a sum row for one year group, and only when grouping is active; otherwise it
		/// returns null.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            if (mbGroup)
            {
                clsRptFooter oFooter = new clsRptFooter();

                // Five blank cells come first, so the translated label lands in the sixth cell.
                for (int i = 0; i <= 4; i++) oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                // The group value is the year stored in RptGroupYear, and it is the key into all
                // four sum dictionaries.
                int lYear = glCInt(vntGroupValue);
                decimal cSum = new decimal();

                // Each sum is preceded by one blank cell, which alternates the four sums with
                // blanks in cells 8, 10, 12 and 14. This follows the header's alternation of
                // accrual and residual-value columns. A year missing from a dictionary yields an
                // empty cell rather than a zero.
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                if (mcSumValue.TryGetValue(lYear, out cSum)) oFooter.gAddItem(gsFormatNumber(cSum, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                else oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                if (mcSumLin.TryGetValue(lYear, out cSum)) oFooter.gAddItem(gsFormatNumber(cSum, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                else oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                if (mcSumDegr.TryGetValue(lYear, out cSum)) oFooter.gAddItem(gsFormatNumber(cSum, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                else oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                if (mcSumDegrLin.TryGetValue(lYear, out cSum)) oFooter.gAddItem(gsFormatNumber(cSum, 2), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                else oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                // Six trailing blank cells bring the footer to 20 cells in total.
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oFooter.gAddItem(string.Empty, PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");

                return oFooter;
            }
            else return null;
        }

        /// <summary>
        /// Defines the 21 body columns. mrsCreateBodyRecordset writes them by position, so moving
        /// an index here requires moving the matching rsData[n] assignment too.
        /// </summary>
        private Recordset mrsCreateFormatRecordset()
		{
			Recordset rsFormat = new Recordset();
            // Column 0 holds the year in both modes; only its name changes to RptGroupYear when
            // rows are grouped.
            if (mbGroup) rsFormat.AddField(new Field(rsFormat, 0, "RptGroupYear", 50, DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger));
            else rsFormat.AddField(new Field(rsFormat, 0, "Year", 50, DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger));
            rsFormat.AddField(new Field(rsFormat, 1, "AssetGroupName", 50, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
			rsFormat.AddField(new Field(rsFormat, 2, "AccountNumber", 50, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));

			// EntityAssets receives the AssetID of the row's asset.
			rsFormat.AddField(new Field(rsFormat, 3, "EntityAssets", 10, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
			rsFormat.AddField(new Field(rsFormat, 4, "AssetNumber", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
			rsFormat.AddField(new Field(rsFormat, 5, "AssetDesc", 300, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));

			rsFormat.AddField(new Field(rsFormat, 6, "AssetAccrualVariantName", 50, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
            rsFormat.AddField(new Field(rsFormat, 7, "Currency", 30, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
			rsFormat.AddField(new Field(rsFormat, 8, "PurchasePrice", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));

            // Value and ValueR hold the actual accrual and residual, copied from the linear or the
            // declining pair depending on AccrualType. The three following pairs are linear,
            // declining and declining-to-linear accrual, each with its residual.
            rsFormat.AddField(new Field(rsFormat, 9, "Value", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 10, "ValueR", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 11, "Linear", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 12, "LinearR", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 13, "Degr", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 14, "DegrR", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 15, "DegrLin", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 16, "DegrLinR", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble));
            rsFormat.AddField(new Field(rsFormat, 17, "DivisionNr", 300, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
            // Hinweis carries the translated note written when the purchase price differs from the
            // previous year's.
            rsFormat.AddField(new Field(rsFormat, 18, "Hinweis", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
            rsFormat.AddField(new Field(rsFormat, 19, "CostCenterNumber", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));
            rsFormat.AddField(new Field(rsFormat, 20, "CostObjectiveNumber", 100, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));

            return rsFormat;
		}

		/// <summary>
		/// The header texts are German dictionary keys, translated in one step by
		/// gbTranslateDescriptions at the end. The year column is left out when grouping, because
		/// the year then appears in the group header text.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader RptHeader = new clsRptHeader();
            if (!mbGroup) RptHeader.gAddItem("50", "Nutzungsjahr", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			RptHeader.gAddItem("100", "Anlagengruppe", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            RptHeader.gAddItem("100", "Sachkonto Anlagegut", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "AccountNumber", 512);

            RptHeader.gAddItem("60", "Anlagennummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            RptHeader.gAddItem("*", "Anlagenbeschreibung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            RptHeader.gAddItem("100", "Variante", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "AssetAccrualVariantName", 512);
            RptHeader.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

            RptHeader.gAddItem("100", "Anschaffungspreis", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            RptHeader.gAddItem("100", "tatsächliche AfA", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            RptHeader.gAddItem("100", "Restbuchwert", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            // These columns are built as item objects, setting size, text, alignment and style
            // field by field instead of through the gAddItem overloads.
            clsRptHeaderItem RptHeaderItem = new clsRptHeaderItem();
            RptHeaderItem.sSize = "100";
            RptHeaderItem.sDesc = "lineare AfA";
            RptHeaderItem.nAlign = PublicEnums.wfEnumAligns.wfEnumAlignsRight;
            RptHeader.gAddItem(RptHeaderItem);

            RptHeaderItem = new clsRptHeaderItem();
            RptHeaderItem.sSize = "100";
            RptHeaderItem.sDesc = "Restbuchwert (lin)";
            RptHeaderItem.nAlign = PublicEnums.wfEnumAligns.wfEnumAlignsRight;
            RptHeaderItem.nStyles = 512;
            RptHeader.gAddItem(RptHeaderItem);

            RptHeader.gAddItem("100", "degressive AfA", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            RptHeader.gAddItem("100", "Restbuchwert (deg)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);

            RptHeaderItem = new clsRptHeaderItem();
            RptHeaderItem.sSize = "100";
            RptHeaderItem.sDesc = "degressiv-lineare AfA";
            RptHeaderItem.nAlign = PublicEnums.wfEnumAligns.wfEnumAlignsRight;
            RptHeader.gAddItem(RptHeaderItem);

            RptHeaderItem = new clsRptHeaderItem();
            RptHeaderItem.sSize = "100";
            RptHeaderItem.sDesc = "Restbuchwert (deg-lin)";
            RptHeaderItem.nAlign = PublicEnums.wfEnumAligns.wfEnumAlignsRight;
            RptHeaderItem.nStyles = 512;
            RptHeader.gAddItem(RptHeaderItem);

            RptHeader.gAddItem("110", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "DivisionNr", 512);
            RptHeader.gAddItem("100", "Hinweis", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            RptHeader.gAddItem("100", "KSt.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            RptHeader.gAddItem("100", "KTr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);

            RptHeader.gbTranslateDescriptions(oClientInfo);
			return RptHeader;
		}

		/// <summary>
		/// The caption is the translated dictionary key.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
            return Dictionary.gsTranslate(oClientInfo, "Kumulierter Abschreibungsplan");
		}

        /// <summary>
        /// Supplies the text for an empty report and for each year group's header; every other info
        /// string request returns an empty string.
        /// </summary>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
        {
            if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoNoContent)
            {
                // Load errors collected by mGetAssetBaseValues replace the standard no-records
                // message, so an empty report can show why assets were skipped.
                if (this.msError != string.Empty) return msError;
                else return Dictionary.gsTranslate(oClientInfo, "Es wurden keine Datensätze für diese Selektion gefunden.");
            }
            else if (nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // RptGroupValue in the parameters carries the year of the group being rendered.
                string sGroupValue = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue");
                return Dictionary.gsTranslate(oClientInfo, "Nutzungsjahr") + ": " + sGroupValue;
            }
            else return string.Empty;
        }

        /// <summary>
        /// Holds the load errors from mGetAssetBaseValues, separated by "&lt;BR&gt;". It is only
        /// appended to, so repeated body builds on the same instance add to the earlier text.
        /// </summary>
        private string msError = string.Empty;

        /// <summary>
        /// A page number of -1 requests the whole body; any other value is treated as a 1-based
        /// page number.
        /// </summary>
        public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
            if (lPage == -1) return mrsBody;
            else return mrsGetRecordsetPage(mrsBody, lPage);
		}

		private Recordset mrsGetRecordsetPage(Recordset rsSource, int lPage)
		{
			// Pages are 1-based. For example, page 3 with a page size of 25 copies up to 25 rows
			// starting at offset (3 - 1) * 25 = 50.
			return DataTools.grsCopyRecordset(rsSource, ((lPage - 1) * mlPageSize), mlPageSize);
		}
        #endregion
        #region interne Methoden

        /// <summary>
        /// Buchungswert zurückgeben
        /// </summary>
        private decimal mcGetBookingValue(decimal cBaseValue, ref decimal cAccrualValue, decimal cLastCarryingAmount)
        {
            // The accrual is rounded commercially to two decimals before it is capped and
            // subtracted. Because it is a ref parameter, the caller gets back the final, possibly
            // reduced accrual and uses that value for the sums and the accrual columns.
            cAccrualValue = DataTypeFunctions.gcRound(cAccrualValue, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

            // Prüfung auf Restbuchwert
            if (cBaseValue - cAccrualValue < cLastCarryingAmount) cAccrualValue = cBaseValue - cLastCarryingAmount;

            // Subtracting the capped accrual keeps the residual from going below
            // LastCarryingAmount. For example, base 100, accrual 150 and limit 1 gives 100 - 150 <
            // 1, so the accrual becomes 99 and the residual 1. With base 1000 and accrual 333.333,
            // the accrual rounds to 333.33 and the residual is 666.67.
            cBaseValue -= cAccrualValue;
            cBaseValue = DataTypeFunctions.gcRound(cBaseValue, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

            return cBaseValue;
        }

        /// <summary>
        /// Loads the selected assets, then walks the years, carrying each asset's three residual
        /// values forward in its AssetData. It adds a row per asset for each displayed year and
        /// accumulates the per-year sums used by the group footer.
        /// </summary>
        private Recordset mrsCreateBodyRecordset(ClientInfo oClientInfo, string sParams)
		{
            // Counts the expired assets met during one year's pass. When it equals the asset count
            // at the top of the next pass, every asset has expired and the loop ends.
            int lIndex = 0;

            decimal cBookingValue;

            // Every row shows the internal currency unit.
            string sCurrency = Currencies.gsCurrUnitInternal(oClientInfo);

            Dictionary<int, AssetData> dctAssets = mGetAssetBaseValues(oClientInfo, sParams);
            // With exactly one asset, rows are not grouped, and the year appears as an ordinary
            // column.
            mbGroup = dctAssets.Count > 1;
            Recordset rsData = mrsCreateFormatRecordset();
            // With no assets, the empty formatted recordset is returned and the sum dictionaries
            // are left as they were. goGetRptGroupFooter returns null in that case because mbGroup
            // is false.
            if (dctAssets.Count == 0) return rsData;

            int lFromYear = 0;
            // The start year is the purchase year of the first entry. This relies on the
            // dictionary yielding entries in the order they were added, which follows the query's
            // PurchaseDate sort.
            Dictionary<int, AssetData>.KeyCollection.Enumerator itKeys = dctAssets.Keys.GetEnumerator();
            if (itKeys.MoveNext())
            {
                lFromYear = dctAssets[itKeys.Current].PurchaseDate.Year;
            }

            // The period that ends the business year, passed on to mlGetCurrentPeriod for each
            // year.
            int lYearEndPeriod = AssetAccrualPlan.mlGetYearEndPeriod(oClientInfo);

            // Last purchase price seen per AssetID, used to detect price changes from one year to
            // the next.
            Dictionary<int, decimal> dctPurchasePrices = new Dictionary<int, decimal>();

            string sChangedMinus = Dictionary.gsTranslate(oClientInfo, "Minderung innerhalb des Geschäftsjahres");
            string sChangedPlus = Dictionary.gsTranslate(oClientInfo, "Erhöhung innerhalb des Geschäftsjahres");

            // Year bounds from the selection; a value of 0 leaves that side open.
            int lStartYear = XmlFunctions.glGetXMLTextValue(sParams, "cboYearFrom", 0);
            int lEndYear = XmlFunctions.glGetXMLTextValue(sParams, "cboYearTo", 0);

            mcSumValue = new Dictionary<int, decimal>();
            mcSumLin = new Dictionary<int, decimal>();
            mcSumDegr = new Dictionary<int, decimal>();
            mcSumDegrLin = new Dictionary<int, decimal>();

            // Walks at most 101 years starting from the first purchase year. Years before
            // cboYearFrom are still calculated so residual values carry forward correctly, but
            // they add no rows.
            for (int i = 0; i <= 100; i++)
            {
                if (lIndex == dctAssets.Count) break;
                lIndex = 0;
                int lYear = lFromYear + i;
                // Stops once past the upper bound. Assets purchased after it were already excluded
                // by mGetAssetBaseValues.
                if (lEndYear > 0 && lYear > lEndYear) break;

                // With both bounds 0, every year is displayed. With only cboYearFrom set, earlier
                // years are computed without being shown.
                bool bDisplayYear = ((lStartYear <= 0 || lYear >= lStartYear) && (lEndYear <= 0 || lYear <= lEndYear));

                // Fresh year keys are added on each pass, so Add meets no duplicate. A displayed
                // year with no bookings therefore has a zero sum rather than a missing entry.
                mcSumValue.Add(lYear, decimal.Zero);
                mcSumLin.Add(lYear, decimal.Zero);
                mcSumDegr.Add(lYear, decimal.Zero);
                mcSumDegrLin.Add(lYear, decimal.Zero);

                Sleep(100);

                foreach(AssetData oAsset in dctAssets.Values)
                {
                    // Expired assets count toward ending the loop and get no row.
                    if (oAsset.Expired)
                    {
                        lIndex++; 
                        continue;
                    }
                    // An asset is skipped for years before its purchase year.
                    if (oAsset.PurchaseDate.Year > lYear) continue;

                    DateTime dtPeriodEndDate = DateTime.MinValue;
                    // mlGetCurrentPeriod returns the period for this year and fills in
                    // dtPeriodEndDate. Assets whose depreciation starts after that date get no row
                    // and no accrual for the year.
                    int lPeriod = AssetAccrualPlan.mlGetCurrentPeriod(oClientInfo, lYear, lYearEndPeriod, ref dtPeriodEndDate);
                    if (oAsset.DepreciationStartDate > dtPeriodEndDate) continue;

                    // The purchase price is read as of the period end, so later price adjustments
                    // show up in the year they apply.
                    decimal cPurchasePrice = AssetFunctions.gcGetCurrentPurchasePrice(oClientInfo, oAsset.AssetID, dtPeriodEndDate);
                    if (bDisplayYear)
                    {
                        // Rows are added only for displayed years. Every later rsData[n] write in
                        // this pass targets this row, so those writes stay guarded by
                        // bDisplayYear.
                        rsData.AddNew();
                        rsData[0].Value = lYear;
                        rsData[1].Value = oAsset.AssetGroupName;
                        rsData[2].Value = oAsset.AssetAccountNumber;
                        rsData[5].Value = oAsset.AssetDesc;
                        rsData[3].Value = oAsset.AssetID;
                        rsData[4].Value = oAsset.AssetNumber;
                        rsData[6].Value = oAsset.AssetAccrualVariantName;
                        rsData[7].Value = sCurrency;
                        rsData[8].Value = cPurchasePrice;
                        rsData[17].Value = oAsset.DivisionNr;
                        rsData[19].Value = oAsset.CostCenterNumber;
                        rsData[20].Value = oAsset.CostObjectiveNumber;
                    }

                    // A price change shifts the linear residual by the difference. For example,
                    // last year's price 1000, this year's 1200 and a residual of 800 gives a
                    // residual of 1000 and the increase note; in an asset's first year, the linear
                    // residual simply starts at the purchase price.
                    if (dctPurchasePrices.ContainsKey(oAsset.AssetID))
                    {
                        if (bDisplayYear)
                        {
                            if (dctPurchasePrices[oAsset.AssetID] > cPurchasePrice) rsData[18].Value = sChangedMinus;
                            else if (dctPurchasePrices[oAsset.AssetID] < cPurchasePrice) rsData[18].Value = sChangedPlus;
                        }
                        oAsset.cLinearBookingValue += cPurchasePrice - dctPurchasePrices[oAsset.AssetID];
                    }
                    else oAsset.cLinearBookingValue = cPurchasePrice;
                    // The price is stored after the comparison, so next year compares against this
                    // year's price.
                    dctPurchasePrices[oAsset.AssetID] = cPurchasePrice;

                    // The linear accrual is calculated only while the linear residual is above
                    // LastCarryingAmount; otherwise 0 is passed through mcGetBookingValue.
                    if (oAsset.cLinearBookingValue > oAsset.LastCarryingAmount)
                    {
                        // Pool assets zero their declining and declining-to-linear residuals, so
                        // those branches below skip their own calculation whenever
                        // LastCarryingAmount is zero or more. The linear accrual comes from the
                        // pool calculation on PurchasePrice and Lifetime.
                        if (oAsset.AssetIsPool)
                        {
                            oAsset.cDegrBookingValue = 0;
                            oAsset.cDegrLinBookingValue = 0;
                            cBookingValue = TalsaLor.Accounting.Assets.AssetAccrualFunctions.gcCalcPoolAccrualValue(oClientInfo, oAsset.PurchasePrice, oAsset.Lifetime, oAsset.AssetID);
                        }
                        else cBookingValue = AssetAccrualFunctions.gcCalcLinearAccrualValue(oClientInfo, oAsset.AssetID, lPeriod, true);
                    }
                    else cBookingValue = 0;
                    // Applies the cap, updates the carried linear residual, and leaves the final
                    // accrual in cBookingValue.
                    oAsset.cLinearBookingValue = mcGetBookingValue(oAsset.cLinearBookingValue, ref cBookingValue, oAsset.LastCarryingAmount);
                    if (bDisplayYear)
                    {
                        // The linear accrual is summed and shown only for displayed years.
                        mcSumLin[lYear] += cBookingValue;
                        if (bDisplayYear)
                        {
                            rsData[11].Value = cBookingValue;
                            rsData[12].Value = oAsset.cLinearBookingValue;
                        }
                        // AccrualType 0 copies the linear pair into the actual columns 9 and 10
                        // and into mcSumValue.
                        if (oAsset.AccrualType == 0)
                        {
                            mcSumValue[lYear] += cBookingValue;
                            if (bDisplayYear)
                            {
                                rsData[9].Value = cBookingValue;
                                rsData[10].Value = oAsset.cLinearBookingValue;
                            }
                        }
                    }

                    // The declining residual is handled the same way: it is calculated only while
                    // above LastCarryingAmount.
                    if (oAsset.cDegrBookingValue > oAsset.LastCarryingAmount)
                    {
                        // AccrualType 7 uses the linear table calculation; every other type
                        // applies the declining calculation to the current declining residual.
                        if (oAsset.AccrualType == 7)
                        {
                            cBookingValue = TalsaLor.Accounting.Assets.AssetAccrualFunctions.gcCalcLinearTableAccrualValue(oClientInfo, oAsset.AssetID, lPeriod, true);
                        }
                        else
                        {
                            cBookingValue = AssetAccrualFunctions.gcCalcDecliningAccrualValue(oClientInfo, oAsset.AssetID, lPeriod, oAsset.cDegrBookingValue, true);
                        }
                    }
                    else cBookingValue = 0;
                    oAsset.cDegrBookingValue = mcGetBookingValue(oAsset.cDegrBookingValue, ref cBookingValue, oAsset.LastCarryingAmount);
                    if (bDisplayYear)
                    {
                        mcSumDegr[lYear] += cBookingValue;
                        if (bDisplayYear)
                        {
                            rsData[13].Value = cBookingValue;
                            rsData[14].Value = oAsset.cDegrBookingValue;
                        }
                        // AccrualTypes 3 and 7 take the declining pair as the actual values. A
                        // type other than 0, 3 or 7 leaves columns 9 and 10 empty and adds nothing
                        // to mcSumValue.
                        if (oAsset.AccrualType == 3 || oAsset.AccrualType == 7)
                        {
                            mcSumValue[lYear] += cBookingValue;
                            if (bDisplayYear)
                            {
                                rsData[9].Value = cBookingValue;
                                rsData[10].Value = oAsset.cDegrBookingValue;
                            }
                        }
                    }

                    // The declining-to-linear residual switches methods at AccrualChange; without
                    // a change date, it follows the plain linear calculation.
                    if (oAsset.cDegrLinBookingValue > oAsset.LastCarryingAmount)
                    {
                        if (oAsset.AccrualChange != DataTypeFunctions.dtNull)
                        {
                            // In the change year, the remaining lifetime from the change date sets
                            // one accrual amount from the current residual. That amount is stored
                            // on the asset and reused for the change year and every later year.
                            if (lYear == oAsset.AccrualChange.Year)
                            {
                                int lChangedLifetimeMonths = TalsaLor.Accounting.Assets.AssetAccrualDateFunctions.glGetRemainingLifetimeMonths(oClientInfo, oAsset.AssetID, oAsset.AccrualChange);
                                oAsset.cChangedAccrualValue = TalsaLor.Accounting.Assets.AssetAccrualFunctions.gcCalcDecToLinearAccrualValue(oClientInfo, oAsset.AssetID, lPeriod, lChangedLifetimeMonths, oAsset.cDegrLinBookingValue, true);
                                
                            }
                            // Before the change year, the declining calculation runs on the
                            // declining-to-linear residual itself.
                            if (lYear < oAsset.AccrualChange.Year)
                            {
                                cBookingValue = AssetAccrualFunctions.gcCalcDecliningAccrualValue(oClientInfo, oAsset.AssetID, lPeriod, oAsset.cDegrLinBookingValue, true);
                            }
                            else cBookingValue = oAsset.cChangedAccrualValue;
                        }
                        else cBookingValue = AssetAccrualFunctions.gcCalcLinearAccrualValue(oClientInfo, oAsset.AssetID, lPeriod, true);
                    }
                    else cBookingValue = 0;
                    // The cap in mcGetBookingValue trims the reused amount in the final year, so
                    // the residual stops at LastCarryingAmount.
                    oAsset.cDegrLinBookingValue = mcGetBookingValue(oAsset.cDegrLinBookingValue, ref cBookingValue, oAsset.LastCarryingAmount);
                    // This sum is updated for every calculated year, not only for displayed ones.
                    mcSumDegrLin[lYear] += cBookingValue;
                    if (bDisplayYear)
                    {
                        rsData[15].Value = cBookingValue;
                        rsData[16].Value = oAsset.cDegrLinBookingValue;
                    }
                }
            }
            return rsData;
		}

		/// <summary>
		/// Reads the selection from the XML parameters, queries the matching assets and returns
		/// them keyed by AssetID, in purchase order. Rows that fail to load are left out, and their
		/// errors are collected in msError.
		/// </summary>
		private Dictionary<int, AssetData> mGetAssetBaseValues(ClientInfo oClientInfo, string sParams)
		{
			int lStartYear = XmlFunctions.glGetXMLTextValue(sParams, "cboYearFrom", 0);
			int lEndYear = XmlFunctions.glGetXMLTextValue(sParams, "cboYearTo", 0);

            string sWhereClause = string.Empty;
			if (lEndYear != 0)
			{
                // A start year after the end year returns no assets, which leads to the no-content
                // message.
                if (lStartYear > lEndYear) return new Dictionary<int, AssetData>();
				// Only an upper bound on the purchase year is applied, because assets bought
				// before cboYearFrom still depreciate within the range and must be walked from
				// their purchase year.
				sWhereClause = "DATEPART(yyyy,a.PurchaseDate)<=" + lEndYear.ToString();
			}

			string sValue = XmlFunctions.gsGetXMLText(sParams, "txtAsset", "");
			// Each optional filter is added only when its parameter is non-empty. IDs pass through
			// glCInt and names through gs2Sql before entering the SQL text.
			sWhereClause = DataTools.gsClauseAnd(sWhereClause, "a.AssetID=" + DataTypeFunctions.glCInt(sValue).ToString(), Extensions.bIsNotNullOrEmpty(sValue));

			sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetGroup", "");
			sWhereClause = DataTools.gsClauseAnd(sWhereClause, "a.AssetGroupName=" + Extensions.gs2Sql(sValue), Extensions.bIsNotNullOrEmpty(sValue));

			sValue = XmlFunctions.gsGetXMLText(sParams, "txtImpersonalAccount", "");
			sWhereClause = DataTools.gsClauseAnd(sWhereClause, "a.AssetAccountID=" + DataTypeFunctions.glCInt(sValue).ToString(), Extensions.bIsNotNullOrEmpty(sValue));

			sValue = XmlFunctions.gsGetXMLText(sParams, "txtAssetAccrualVariantName", "");
			sWhereClause = DataTools.gsClauseAnd(sWhereClause, "a.AssetAccrualVariantName=" + Extensions.gs2Sql(sValue), Extensions.bIsNotNullOrEmpty(sValue));

            // Without chkAllDivisions, the query is limited to the client's current division.
            if (Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", ""))) sWhereClause = DataTools.gsClauseAnd(sWhereClause, "a.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

            // Inactive assets are excluded unless chkShowInActive converts to true.
            if (!DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "chkShowInActive", ""))) sWhereClause = Extensions.gsClauseAnd(sWhereClause, "a.InActive=0");

            // The report's column settings decide whether the cost center and cost object columns
            // are visible.
            bool bShowCostCenter = TalsaLor.Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "AssetAccrualPlanCumulated", "KSt.");
            bool bShowCostObject = TalsaLor.Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, "AssetAccrualPlanCumulated", "KTr.");

            string sFinFields = "a.PurchaseDate,a.PurchasePrice,a.Lifetime,LifetimePercental,AssetIDVirtualPool,IsVirtualPool,LastCarryingAmount";
            sFinFields += ",AccrualType,a.AssetNumber,a.AssetDesc,a.AssetID,ia.AccountNumber as AssetAccountNumber,a.AssetGroupName";
            sFinFields += ",a.AssetAccrualVariantName,a.DivisionNr,a.AssetCostCenterID,a.AssetCostObjectiveID,a.AssetAfACostObjectiveID,a.AssetAfACostObjectiveID,a.DepreciationStart";

            // The inner join drops assets whose variant name has no row in tdAssetAccrualVariants;
            // the account join is a left join, so a missing account only leaves the number empty.
            System.Text.StringBuilder oTables = new System.Text.StringBuilder("tdAssets a");
            oTables.Append(" INNER JOIN tdAssetAccrualVariants v ON a.AssetAccrualVariantName=v.AssetAccrualVariantName");
            oTables.Append(" LEFT JOIN tdImpersonalAccounts ia ON a.AssetAccountID=ia.AccountID");

            // The cost joins are added only for visible columns. Otherwise, NULL aliases keep
            // CostCenterNumber and CostObjectiveNumber in the result, so the reads below work
            // either way.
            if (bShowCostCenter) 
            {
                oTables.Append(" LEFT JOIN tdCostCenter cc ON cc.CostCenterID=a.AssetCostCenterID");
                sFinFields += ",cc.CostCenterNumber";
            }
            else
            {
                sFinFields += ",NULL AS CostCenterNumber";
            }
            if (bShowCostObject) 
            {
                oTables.Append(" LEFT JOIN tdCostObjectives co ON co.CostObjectiveID=a.AssetCostObjectiveID");
                sFinFields += ",co.CostObjectiveNumber";
            }
            else
            {
                sFinFields += ",NULL AS CostObjectiveNumber";
            }
            // Sorting by purchase date is what lets mrsCreateBodyRecordset take its start year
            // from the first entry.
            string sSort = "a.PurchaseDate,a.AssetNumber";


            Recordset rsAssets = DataMethods.grsGetDBRecordset(oClientInfo, sFinFields, oTables.ToString(), sWhereClause,
                "", sSort);

            Dictionary<int, AssetData> dctAssets = new Dictionary<int, AssetData>();

            while (!rsAssets.EOF)
            {
                // AssetData reads its values from the current row and reports through Loaded
                // whether that succeeded.
                AssetData oData = new AssetData(oClientInfo, rsAssets);
                if (oData.Loaded)
                {
                    oData.CostCenterNumber = rsAssets["CostCenterNumber"].sValue;
                    oData.CostObjectiveNumber = rsAssets["CostObjectiveNumber"].sValue;
                    // Entries are keyed by AssetID, so a later row with the same ID replaces the
                    // earlier one.
                    dctAssets[rsAssets["AssetID"].lValue] = oData;
                }
                else
                {
                    // Failed rows are skipped and their error text is kept for the no-content
                    // message.
                    msError = msError + oData.sError + "<BR>";
                }
                rsAssets.MoveNext();
            }

            return dctAssets;
		}

        #endregion
    }
}
