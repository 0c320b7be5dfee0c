/*
 * Static helpers for asset bookings and pools. They sum net or gross booking amounts from
 * tdAssetBookings joined to its booking types, write purchase price and current value back to
 * tdAssets, and build the WHERE fragments used to filter pool and pool-member assets. They also
 * create the accrual booking batch, record one error text per batch and asset, and test whether an
 * asset is already accrued. The batch ID is stored as a client value, and the error rows are keyed
 * by batch ID and asset ID.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;



namespace dorrador.TalsaLor.Accounting.Assets
{
    public class AssetFunctions
    {
        /// <summary>
        /// Recomputes PurchasePrice from purchase-relevant bookings and CurrentValue from all
        /// bookings, both net of tax and rounded to the internal currency. It returns true whenever
        /// it returns.
        /// </summary>
        public static bool gbUpdateAssetValues(ClientInfo oClientInfo, int lAssetID)
        {
            string sClauseAsset = "AssetID=" + lAssetID.ToString();
           
            // Direction 0 uses -IsCalcPurchase, so a purchase-relevant type (-1) adds as +1. Other
            // directions keep their sign: a net booking of 1000 with direction -1 counts as -1000.
            string sSumExprn = "SUM((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end))";
            string sTablePurchase = "tdAssetBookings ab INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID";
            string sCurrency = Currencies.gsCurrUnitInternal(oClientInfo, -1);

            // Restricting to IsCalcPurchase=-1 gives the purchase price. The sum at 348 drops this
            // filter to get the carrying amount.
            decimal cPurchasePrice = oClientInfo.gcGetDBValue(sSumExprn, sTablePurchase, sClauseAsset + " AND abt.IsCalcPurchase=-1");
            cPurchasePrice = Currencies.gcCurrRound(oClientInfo, cPurchasePrice, sCurrency);

            decimal cCarryingAmount = oClientInfo.gcGetDBValue(sSumExprn, sTablePurchase, sClauseAsset);
            cCarryingAmount = Currencies.gcCurrRound(oClientInfo, cCarryingAmount, sCurrency);

            DataMethods2.glDBUpdate(oClientInfo, "tdAssets", "PurchasePrice=" + cPurchasePrice.gs2Sql() + ", CurrentValue=" + cCarryingAmount.gs2Sql(), sClauseAsset);

            return true;
        }


        /// <summary>
        /// Net purchase price up to and including dtCurrentDate. With DateTime.MinValue, every
        /// booking is counted.
        /// </summary>
        public static decimal gcGetCurrentPurchasePrice(ClientInfo oClientInfo, int lAssetID, DateTime dtCurrentDate)
        {         
            string sSumExprn = "SUM((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end))";
            string sTablePurchase = "tdAssetBookings ab INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID";
            string sClausePurchase = "abt.IsCalcPurchase=-1 AND AssetID=" + lAssetID.ToString();
            // Comparing against the next day with < takes in every booking on dtCurrentDate,
            // including ones with a time part.
            if (dtCurrentDate > DateTime.MinValue)
                sClausePurchase = sClausePurchase.gsClauseAnd("BookingDate<" + DataTools.gsDate2Sql(dtCurrentDate.AddDays(1)));

            return oClientInfo.gcGetDBValue(sSumExprn, sTablePurchase, sClausePurchase);
        }

        /// <summary>
        /// Same signed sum as the net variant, but on the gross BookingAmountInternal, tax
        /// included.
        /// </summary>
        public static decimal gcGetCurrentAssetValue(ClientInfo oClientInfo, int lAssetID, DateTime dtDate = default(DateTime), bool bBefore = false)
        {
            string sClauseAsset = "AssetID=" + lAssetID.ToString();            
            string sSumExprn = "SUM(ab.BookingAmountInternal * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end))";
            string sTablePurchase = "tdAssetBookings ab INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID";
            
            // With bBefore the given day is excluded; otherwise it is included through the
            // next-day bound. No date filter is added unless gbDate() holds for dtDate.
            if (dtDate.gbDate())
            {
                if (bBefore)
                    sClauseAsset = DataTools.gsClauseAnd(sClauseAsset, "BookingDate<" + DataTools.gsDate2Sql(dtDate));
                else
                    sClauseAsset = DataTools.gsClauseAnd(sClauseAsset, "BookingDate<" + DataTools.gsDate2Sql(dtDate.AddDays(1)));
            }

            decimal cAssetBookingValue = oClientInfo.gcGetDBValue(sSumExprn, sTablePurchase, sClauseAsset);
            return cAssetBookingValue;
        }


        /// <summary>
        /// Net of tax, otherwise identical to gcGetCurrentAssetValue.
        /// </summary>
        public static decimal gcGetCurrentNettoAssetValue(ClientInfo oClientInfo, int lAssetID, DateTime dtDate = default(DateTime), bool bBefore = false)
        {
            string sClauseAsset = "AssetID=" + lAssetID.ToString();            
            string sSumExprn = "SUM((ab.BookingAmountInternal-ab.TaxAmountInternal) * (case BookingDirection when 0 then -IsCalcPurchase else BookingDirection end))";
            string sTablePurchase = "tdAssetBookings ab INNER JOIN tdAssetBookingTypes abt ON ab.BookingType=abt.TypeID";

            if (dtDate.gbDate())
            {
                if (bBefore)
                    sClauseAsset = DataTools.gsClauseAnd(sClauseAsset, "BookingDate<" + DataTools.gsDate2Sql(dtDate));
                else
                    sClauseAsset = DataTools.gsClauseAnd(sClauseAsset, "BookingDate<" + DataTools.gsDate2Sql(dtDate.AddDays(1)));
            }

            return oClientInfo.gcGetDBValue(sSumExprn, sTablePurchase, sClauseAsset);
        }

        /// <summary>
        /// Sums net amounts flipped by SignRevers, not by BookingDirection. Each filter is added
        /// only when its flag holds: a MinValue date, direction Both or type 0 leaves that filter
        /// out.
        /// </summary>
        public static decimal gcGetNettoBookingAmount(ClientInfo oClientInfo, int lAssetID, int lBookingType, int lBookingDirection, DateTime dtStartDate, DateTime dtEndDate)
        {
            string sClause = "b.AssetID=" + lAssetID.ToString();

            sClause = sClause.gsClauseAnd("b.BookingDate>=" + dtStartDate.gs2Sql(), dtStartDate > DateTime.MinValue);
            sClause = sClause.gsClauseAnd("b.BookingDate<" + dtEndDate.AddDays(1).gs2Sql(), dtEndDate > DateTime.MinValue);
            sClause = sClause.gsClauseAnd("t.BookingDirection=" + lBookingDirection.ToString(), lBookingDirection!=(int)wfBookingDirection.Both);
            sClause = sClause.gsClauseAnd("t.BookingType=" + lBookingType.ToString(), lBookingType!=0);

            return oClientInfo.gcGetDBValue("SUM((CASE ISNULL(t.SignRevers,0) WHEN 0 THEN 1 ELSE -1 END) * (b.BookingAmountInternal-b.TaxAmountInternal))", "tdAssetBookings b INNER JOIN tdAssetBookingTypes t ON t.TypeID=b.BookingType", sClause);
        }

        public static decimal gcGetNettoBookingAmount(ClientInfo oClientInfo, int lAssetID, int lBookingType, int lBookingDirection, int lFinancialYear)
        {
            // BookingPeriod is compared as year followed by three digits. A year of 5 gives the
            // range 5000 to 5999.
            string sClause = "b.AssetID=" + lAssetID.ToString() + " AND b.BookingPeriod>=" + lFinancialYear.ToString() + "000 AND b.BookingPeriod<=" + lFinancialYear.ToString() + "999";
           
            sClause = sClause.gsClauseAnd("t.BookingDirection=" + lBookingDirection.ToString(), lBookingDirection != (int)wfBookingDirection.Both);
            sClause = sClause.gsClauseAnd("t.BookingType=" + lBookingType.ToString(), lBookingType != 0);

            return oClientInfo.gcGetDBValue("SUM((CASE ISNULL(t.SignRevers,0) WHEN 0 THEN 1 ELSE -1 END) * (b.BookingAmountInternal-b.TaxAmountInternal))", "tdAssetBookings b INNER JOIN tdAssetBookingTypes t ON t.TypeID=b.BookingType", sClause);
        }

        public static string gsGetAssetNumber(ClientInfo oClientInfo, int lAssetID)
        {
            return oClientInfo.gsGetDBValue("AssetNumber", "tdAssets", "AssetID=" + lAssetID.ToString());
        }

        /// <summary>
        /// The first ';'-separated part of sParams is the accrual period. A missing or non-numeric
        /// part gives 0, which records an error and returns 0.
        /// </summary>
        public static int glCreateAssetBookingBatch(ClientInfo oClientInfo, string sParams)
        {
            int lBatchID = 0;
            int lAccrualMonth = sParams.Split(';')[0].glCInt();
            if (lAccrualMonth == 0)
            {
                oClientInfo.oErrors.bAdd(oClientInfo.gsTranslate("Fehler bei der Parameterübergabe."));
                return 0;
            }

            string sBatchCaption = oClientInfo.gsTranslate("Abschreibungsbuchungen Anlagen") + " " + Period.gsGetPeriodCaption(oClientInfo, lAccrualMonth);
            // The caption is cut to 50 characters.
            sBatchCaption = sBatchCaption.Left(50);
            AssetBookingBatch oAssetBookingBatch = AssetBookingBatch.goCreateNewBatch(oClientInfo, sBatchCaption, oClientInfo.oClientProperties.dtBookingDate);
           
            // The properties must be set before bInsert so they are saved with the new batch.
            oAssetBookingBatch.oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            oAssetBookingBatch.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oAssetBookingBatch.oMember.set_Prop("BookingDate", AssetAccrualDateFunctions.gdtGetBookingDateFromPeriod(oClientInfo, lAccrualMonth));


            if (oAssetBookingBatch.bInsert(oClientInfo))
                lBatchID = oAssetBookingBatch.oMember.get_lProp("BatchID");
            else
                oClientInfo.oErrors.bAdd(oClientInfo.gsTranslate("Fehler beim Erstellen des Buchungs-Batchobjektes."));

            // This is stored even when the insert failed, so the client value then holds 0.
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingAccrual_AssetBookingBatchID", lBatchID);

            return lBatchID;
        }

        /// <summary>
        /// Matches assets whose CurrentValue is above LastCarryingAmount.
        /// </summary>
        public static string gsGetClauseFilterFullyAccrualedAssets()
        {
            return "tdAssets.CurrentValue>tdAssets.LastCarryingAmount";
        }

        /// <summary>
        /// Pool flags are stored as -1 for true, which is why these clauses compare against -1.
        /// </summary>
        public static string gsGetClauseOnlyPoolAssets()
        {
            return "tdAssets.IsVirtualPool=-1";
        }        

        public static string gsGetClauseFilterPoolAssets()
        {
            return "tdAssets.IsVirtualPool<>-1";
        }     
       
        public static string gsGetClauseOnlyPoolMemberAssets()
        {
            return "tdAssets.AssetIDVirtualPool<>0";
        }

        public static string gsGetClauseFilterPoolMemberAssets()
        {
            return "tdAssets.AssetIDVirtualPool=0";
        }

        /// <summary>
        /// True only when exactly one row was updated.
        /// </summary>
        public static bool gbUpdateAssetIDVirtualPool(ClientInfo oClientInfo, int lAssetID, int lVirtualPoolID)
        {
            string sUpdate = "AssetIDVirtualPool=" + lVirtualPoolID.ToString();
            string sClause = "AssetID=" + lAssetID.ToString();

            return DataMethods2.glDBUpdate(oClientInfo, "tdAssets", sUpdate, sClause) == 1;
        }

        public static bool gbUpdateAssetLifetimePercental(ClientInfo oClientInfo, int lAssetID, decimal cLifetimePercental)
        {
            string sUpdate = "LifetimePercental=" + cLifetimePercental.Str();
            string sClause = "AssetID=" + lAssetID.ToString();

            return DataMethods2.glDBUpdate(oClientInfo, "tdAssets", sUpdate, sClause) == 1;
        }

        /// <summary>
        /// Reads the counter, adds one and writes it back as two separate calls.
        /// </summary>
        internal static void IncreaseClientValue(ClientInfo oClientInfo, string sValueName)
        {
            ClientValues.gbSetClientValue(oClientInfo, sValueName, ClientValues.glGetClientValue(oClientInfo, sValueName) + 1);
        }

        /// <summary>
        /// Keeps one error row per batch and asset. The first call inserts it and later calls
        /// overwrite the text, so the last message wins.
        /// </summary>
        internal static void mInvalidBooking(ClientInfo oClientInfo, int lBatchID, int lAssetID, string sErrorText)
        {
            try
            {
                QueryParams qp = new QueryParams("BatchID", lBatchID);
                qp.AddParamInt("AssetID", lAssetID);
                qp.AddParamString("ErrorText", sErrorText);

                string sStatement = "INSERT INTO tdAssetBookingBatchErrPos (BatchID,AssetID,ErrorText) SELECT @BatchID,@AssetID,@ErrorText WHERE NOT EXISTS (SELECT 1 FROM tdAssetBookingBatchErrPos WHERE BatchID=@BatchID AND AssetID=@AssetID)";
                // Zero affected rows means the row already existed, so its text is updated
                // instead.
                if (DataMethods2.glDBExecutePQ(oClientInfo, sStatement, qp) == 0)
                {
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdAssetBookingBatchErrPos", "ErrorText=@ErrorText", "BatchID=@BatchID AND AssetID=@AssetID", qp);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as error events and not rethrown, so the caller carries on.
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
        }

        /// <summary>
        /// An asset ID of 0 gives false. Otherwise true when the asset has an accrual booking (type
        /// 9) or belongs to a pool.
        /// </summary>
        public static bool gbAssetAlreadyAccrualed(ClientInfo oClientInfo, int lAssetID)
        {
            if (lAssetID == 0)
                return false;

            QueryParams qp = new QueryParams("AssetID", lAssetID);
            string sClause = "AssetID=@AssetID AND BookingType=" + ((int)wfEnumAssetBookingType.wfBookingTypeAccrual).ToString();
            return (
                    oClientInfo.gbDBExistsPQ("AssetBookingID", "tdAssetBookings", sClause, qp) ||
                    oClientInfo.gbDBExistsPQ("AssetID", "tdAssets", "AssetIDVirtualPool<>0 AND AssetID=@AssetID", qp)
                   );
        }
    }

}
