/*
 * Provides static accounting helpers that work through DataMethods and GeneralProperties, using
 * the passed ClientInfo for database access, settings and the shared error list. The
 * default-account lookup turns an account type into a column of tdBookingDefaultAccounts, tries
 * the caller's division first and then division 0, and checks that the account found may be posted
 * from that division. Closing and reopening enforce the order of periods within a year, update
 * tdPeriods and append to tdPeriodLog. The split methods spread a cash discount or payment of an
 * open item over the tax keys and cost assignments of its booking position, prorate and round per
 * currency, and let the largest part absorb the rounding remainder. Failures add translated text
 * to oClientInfo.oErrors and return 0, false or an empty collection.
 */
namespace dorrador.TalsaLor.Accounting.Main
{
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using System;
    using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

    /// <summary>
    /// Holds no fields, and every member is static, so the methods depend only on their arguments,
    /// the settings and the database. Callers should read oClientInfo.oErrors after a 0, false or
    /// empty result, because most failure paths report there rather than throw.
    /// </summary>
    public class BasicFunctions
    {
        /// <summary>
        /// Convenience overload that never forces the not-due VAT column. A zero division and a
        /// dtDate left at its default pass through unchanged, and the full overload resolves them
        /// to the client's current division and booking date.
        /// </summary>
        public static int glGetDefaultAccount(ClientInfo oClientInfo, wfEnumDefaultAccountTypes lAccountType, int lTaxKey, int lDivisionNr = 0, DateTime dtDate = default(DateTime))
        {
            return glGetDefaultAccount(oClientInfo, lAccountType, lTaxKey, lDivisionNr, dtDate, false);
        }

        /// <summary>Get the default account for the selected default account type and the tax key</summary>
        /// <param name="oClientInfo">The <see cref="T:dorrador.Sys.Data.ClientInfo"/> object of current application instance.</param>
        /// <param name="lAccountType">The default account type.</param>
        /// <param name="lTaxKey">The tax key of the default account.</param>
        /// <param name="lDivisionNr">The division number of the default account.</param>
        /// <param name="dtDate">The date for the default account. It defines the sort order.</param>
        /// <param name="bForceNotDueVAT">if <c>true</c> default account for not due VAT will be used.</param>
        public static int glGetDefaultAccount(ClientInfo oClientInfo, wfEnumDefaultAccountTypes lAccountType, int lTaxKey, int lDivisionNr, DateTime dtDate, bool bForceNotDueVAT)
        {
            // Zero means no division was given. The client's current division then serves both for
            // the first query and for the final check that the found account belongs to this
            // division.
            if (lDivisionNr == 0)
            {
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
            }
            // A date that gbDate rejects falls back to the client's booking date. That date is the
            // cut-off for the ValidFrom filter, so it decides which dated default is in force.
            if (!DataTypeFunctions.gbDate(dtDate))
            {
                dtDate = oClientInfo.oClientProperties.dtBookingDate;
            }
            // sField names the column of tdBookingDefaultAccounts that holds the account ID for
            // the requested type. Each case sets it exactly once, and the default branch returns
            // before it is used.
            string sField = "";
            switch (lAccountType)
            {
                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseCashDiscount:
                    sField = "PurchaseCashDiscountAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseRevenue:
                    sField = "PurchaseRevenueAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVAT:
                    sField = "PurchaseVATAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesCashDiscount:
                    sField = "SalesCashDiscountAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesRevenue:
                    sField = "SalesRevenueAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVAT:
                    sField = "SalesVATAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseOIComplete:
                    sField = "PurchaseOICompleteAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesOIComplete:
                    sField = "SalesOICompleteAccount";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATNotDue:
                    sField = "PurchaseVATAccountNotDue";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATNotDue:
                    sField = "SalesVATAccountNotDue";
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATAuto:
                    // The automatic purchase type resolves to the not-due column when the caller
                    // forces it or the purchase taxation setting is non-zero. Otherwise it
                    // resolves to the regular VAT column. Because || short-circuits, the setting
                    // is read only when bForceNotDueVAT is false.
                    if (!(bForceNotDueVAT || gbGetTaxationMethodNotDue(oClientInfo, false)))
                    {
                        sField = "PurchaseVATAccount";
                    }
                    else
                    {
                        sField = "PurchaseVATAccountNotDue";
                    }
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATAuto:
                    // Makes the same choice for the automatic sales type, but reads the sales
                    // taxation setting (bSales true) in place of the purchase one.
                    if (!(bForceNotDueVAT || gbGetTaxationMethodNotDue(oClientInfo, true)))
                    {
                        sField = "SalesVATAccount";
                    }
                    else
                    {
                        sField = "SalesVATAccountNotDue";
                    }
                    break;

                case wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesReceivedPrePayments:
                    sField = "SalesReceivedPrePayments";
                    break;

                // An enum value without a case is reported with its name appended to the
                // translated message. Returning 0 gives callers the same "no account" result as an
                // unsuccessful lookup.
                default:
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unbekannter Kontentyp:") + lAccountType.ToString());
                    return 0;
            }
            // Keeps only rows for this tax key and division that are already valid on dtDate. A
            // NULL ValidFrom counts as valid from the start.
            string sWhere = "TaxKey=" + lTaxKey + " AND (DivisionNr=" + lDivisionNr + ") AND (ValidFrom IS NULL OR ValidFrom<=" + DataTools.gsDate2Sql(dtDate) + ")";
            // The sort is appended to the WHERE text, so rows with a later ValidFrom come first
            // and the newest valid default is read. The value defaults to 0 when no row matches.
            sWhere = sWhere + " ORDER BY ValidFrom DESC";
            int lRet = DataMethods.glGetDBValue(oClientInfo, sField, "tdBookingDefaultAccounts", sWhere, 0, wfEnumDataSources.wfDataSourceClient);
            // A zero result means no division-specific default exists. The lookup then retries
            // against the division-0 rows unless Accounting_AccountDivisions is exactly 1.
            if (lRet == 0)
            {
                // The setting is read with a null default and division 0. Any value other than 1,
                // including 0, allows the fallback.
                int lAccountDivisions = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_AccountDivisions", null, 0, 0);
                if (lAccountDivisions != 1)
                {
                    // Uses the same filter with DivisionNr fixed at 0. These rows act as the
                    // shared default when a division has no row of its own.
                    sWhere = "TaxKey=" + lTaxKey + " AND DivisionNr=0 AND (ValidFrom IS NULL OR ValidFrom<=" + DataTools.gsDate2Sql(dtDate) + ")";
                    sWhere = sWhere + " ORDER BY ValidFrom DESC";
                    lRet = DataMethods.glGetDBValue(oClientInfo, sField, "tdBookingDefaultAccounts", sWhere, 0, wfEnumDataSources.wfDataSourceClient);
                }
            }
            // Whichever query supplied the account, it must be postable from the requested
            // division. For lDivisionNr 2, an account whose DivisionNr is 0 or 2 passes. One with
            // DivisionNr 3 produces an error and a result of 0.
            if (lRet != 0)
            {
                // One parameter object serves both follow-up queries on tdImpersonalAccounts. Each
                // of them filters by the same AccountID.
                QueryParams oParams = new QueryParams("AccountID", lRet);
                int lAccountDivision = DataMethods.glGetDBValuePQ(oClientInfo, "DivisionNr", "tdImpersonalAccounts", "AccountID=@AccountID", oParams, 0, wfEnumDataSources.wfDataSourceClient);
                if ((lAccountDivision != 0) && (lAccountDivision != lDivisionNr))
                {
                    string sAccountNumber = DataMethods.gsGetDBValuePQ(oClientInfo, "AccountNumber", "tdImpersonalAccounts", "AccountID=@AccountID", oParams, "", wfEnumDataSources.wfDataSourceClient);
                    string sMessage = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto $1 kann nicht von der Betriebsstätte $2 bebucht werden. Bitte prüfen Sie die Konfigutation der Standardkonten.");
                    // $1 becomes the account number followed by the account ID in parentheses, and
                    // $2 becomes the division that attempted the posting.
                    sMessage = StringFunctions.Replace(sMessage, "$1", sAccountNumber + " (" + lRet + ")", true);
                    sMessage = StringFunctions.Replace(sMessage, "$2", lDivisionNr, true);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return 0;
                }
            }
            return lRet;
        }

        /// <summary>
        /// Decides whether an account takes part in cost accounting. The account's own CostAcc
        /// value decides first: 2 means off and -1 means on. Any other value defers to the CostAcc
        /// flag of the account's type.
        /// </summary>
        public static bool gbAccountCostAcc(ClientInfo oClientInfo, int lAccountID)
        {
            // ID 0 stands for no account, so false is returned without touching the database.
            if (lAccountID == 0)
            {
                return false;
            }
            // A missing account row yields the default 0 and falls through to the type check.
            // There AccountType also reads as 0, so the result is false.
            int lRet = DataMethods.glGetDBValue(oClientInfo, "CostAcc", "tdImpersonalAccounts", "AccountID=" + lAccountID, 0, wfEnumDataSources.wfDataSourceClient);
            if (lRet == 2)
            {
                return false;
            }
            if (lRet == -1)
            {
                return true;
            }
            // An account with no type (0, or a missing row) gets false instead of querying
            // tdImpersonalAccountTypes.
            int lAccountType = DataMethods.glGetDBValue(oClientInfo, "AccountType", "tdImpersonalAccounts", "AccountID=" + lAccountID, 0, wfEnumDataSources.wfDataSourceClient);
            if (lAccountType == 0)
            {
                return false;
            }
            lRet = DataMethods.glGetDBValue(oClientInfo, "CostAcc", "tdImpersonalAccountTypes", "TypeID=" + lAccountType, 0, wfEnumDataSources.wfDataSourceClient);
            // Any non-zero type flag counts as on, so both -1 and 1 give true.
            if (lRet != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the client's current division when default cost center and cost objective settings
        /// have to fill zeros.
        /// </summary>
        public static bool gbGetAccountCost(ClientInfo oClientInfo, int lAccountID, ref int lCostCenter, ref int lCostObjective)
        {
            return gbGetAccountCost(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, lAccountID, ref lCostCenter, ref lCostObjective);
        }

        /// <summary>
        /// Fills lCostCenter and lCostObjective from the account and returns true. For ID 0 or a
        /// missing account it returns false and leaves both ref values as the caller passed them.
        /// </summary>
        public static bool gbGetAccountCost(ClientInfo oClientInfo, int lDivisionNr, int lAccountID, ref int lCostCenter, ref int lCostObjective)
        {
            if (lAccountID == 0)
            {
                return false;
            }
            // Columns are read by position below, so index 0 is CostCenter and index 1 is
            // CostObjective. Reordering this list would swap them.
            dorrador.Sys.Data.FastRecordset fastRecordset = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "CostCenter,CostObjective", "tdImpersonalAccounts", "AccountID=" + lAccountID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (fastRecordset.EOF)
            {
                return false;
            }
            lCostCenter = fastRecordset[0].lValue;
            lCostObjective = fastRecordset[1].lValue;
            // A zero cost center is replaced by the division's Accounting_DefaultCostCenter
            // setting, which may itself be 0. The method still returns true in that case.
            if (lCostCenter == 0)
            {
                lCostCenter = dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_DefaultCostCenter", 0, lDivisionNr, 0);
            }
            // The cost objective is replaced in the same way, independently of whether the cost
            // center was replaced.
            if (lCostObjective == 0)
            {
                lCostObjective = dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_DefaultCostObjective", 0, lDivisionNr, 0);
            }
            return true;
        }

        /// <summary>
        /// Returns the CurrUnit of an impersonal account, with an empty string as the lookup
        /// default for a missing row.
        /// </summary>
        public static string gsGetAccountCurr(ClientInfo oClientInfo, int lAccountID)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdImpersonalAccounts", "AccountID=" + lAccountID, "", wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Picks the entity set from the account type (impersonal accounts, customers or suppliers)
        /// and asks Entities for the description of the ID, passing 1 in all three cases. Any other
        /// account type returns an empty string.
        /// </summary>
        public static string gsGetAccountNumber(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType)
        {
            switch (lAccountType)
            {
                case wfEnumAccountTypes.wfEnumAccountTypeImpersonal:
                    return Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", lAccountID, 1);

                case wfEnumAccountTypes.wfEnumAccountTypeDebitor:
                    return Entities.gsGetEntityDesc(oClientInfo, "Customers", lAccountID, 1);

                case wfEnumAccountTypes.wfEnumAccountTypeCreditor:
                    return Entities.gsGetEntityDesc(oClientInfo, "Suppliers", lAccountID, 1);
            }
            return "";
        }

        /// <summary>
        /// Returns the currency of the account's postings in tdBookingJournalPos within an optional
        /// date range. When nothing was posted, it falls back to the currency of the account's
        /// master record.
        /// </summary>
        public static string gsGetUniqueBookingCurrUnit(ClientInfo oClientInfo, int lAccountID, wfEnumAccountTypes lAccountType, DateTime dtStartDate, DateTime dtEndDate)
        {
            // The numeric account type is filtered together with the ID, so postings for the same
            // ID under another account type are not counted.
            string whereClause = "AccountType=" + ((int)lAccountType) + " AND AccountID=" + lAccountID;
            // Each date bound is passed with gbDate's verdict as the condition for adding it to
            // the clause. An unset start or end therefore leaves that side of the range open. With
            // neither date set, every posting of the account is considered.
            whereClause = DataTools.gsClauseAnd(whereClause, " BookingDate>=" + DataTools.gsDate2Sql(dtStartDate), dorrador.Sys.Tools.DataTypeFunctions.gbDate(dtStartDate));
            whereClause = DataTools.gsClauseAnd(whereClause, " BookingDate<=" + DataTools.gsDate2Sql(dtEndDate), dorrador.Sys.Tools.DataTypeFunctions.gbDate(dtEndDate));
            Recordset recordset = DataMethods.grsGetDBRecordset(oClientInfo, "CurrUnit", "tdBookingJournalPos", whereClause, "CurrUnit", "", wfEnumDataSources.wfDataSourceClient);
            string sCurrUnit = "";
            // Exactly one returned row is taken as the account's single currency and returned
            // directly.
            if (recordset.RecordCount == 1)
            {
                return recordset[0].sValue;
            }
            // With no rows in range, the currency comes from the master record. Impersonal
            // accounts store it in CurrUnit, while customers and suppliers store it in
            // CurrencyUnit.
            if (recordset.RecordCount == 0)
            {
                switch (lAccountType)
                {
                    case wfEnumAccountTypes.wfEnumAccountTypeImpersonal:
                        return DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdImpersonalAccounts", "AccountID=" + lAccountID, "", wfEnumDataSources.wfDataSourceClient);

                    case wfEnumAccountTypes.wfEnumAccountTypeDebitor:
                        return DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lAccountID, "", wfEnumDataSources.wfDataSourceClient);

                    case wfEnumAccountTypes.wfEnumAccountTypeCreditor:
                        return DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdSuppliers", "SupplierID=" + lAccountID, "", wfEnumDataSources.wfDataSourceClient);
                }
            }
            // Reached with more than one row, or with no rows and an account type that has no
            // case. Both give an empty string.
            return sCurrUnit;
        }

        /// <summary>
        /// Closes one period. It refuses an already closed period, or one that still has open
        /// earlier periods in the same year. It then tries to journalize every unfixed session of
        /// the period. Only if all sessions succeed does it mark the period closed and locked and
        /// write a log entry.
        /// </summary>
        public static bool gbClosePeriod(ClientInfo oClientInfo, int lPeriod)
        {
            // if period is already closed, return
            if (dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "PeriodClosed", "tdPeriods", "Period=" + lPeriod,
                false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                // The translated message stays in oClientInfo.oErrors for the caller, and nothing
                // is changed in the database.
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Diese Periode ist bereits abgeschlossen."));
                return false;
            }

            // The code treats a period number as year * 1000 plus the period within the year, so
            // integer division yields the year. For example, period 7012 gives 7.
            int lFirstPeriod = (lPeriod / 1000);
            // The year and "001" are joined as text, so for 7012 the filter reads Period>=7001 AND
            // Period<7012 AND PeriodClosed=0. Any earlier period of the same year that is still
            // open blocks the close.
            string sWhere = "Period>=" + lFirstPeriod + "001 AND Period<" + lPeriod + " AND PeriodClosed=0";
            if (dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "Period", "tdPeriods", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Diese Periode kann nicht abgeschlossen werden, da im gleichen Geschäftsjahr noch vorangegangene offene Perioden existieren."));
                return false;
            }

            // Counts sessions that could not be fixed. The loop continues after a failure, so
            // every session of the period is attempted.
            int sessions = 0;
            // Fetches only sessions of this period that are not yet fixed (IsFixed=0). Already
            // fixed sessions are not revisited.
            dorrador.Sys.Data.Recordset rsSession = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo,
                "SessionID", "tdBookingSessions", "BookingPeriod=" + lPeriod + " AND IsFixed=0", "", "",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rsSession.EOF)
            {
                // gbFixSession may add its own error messages. These are cleared below if any
                // session fails.
                if (!dorrador.TalsaLor.Accounting.Main.SessionMethods.gbFixSession(oClientInfo, rsSession[0].lValue))
                {
                    sessions += 1;
                }

                rsSession.MoveNext();
            }

            // Sessions that were fixed successfully stay fixed even when another one fails; only
            // the close itself is refused. The individual session errors are replaced by one
            // summary message.
            if (sessions > 0)
            {
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Diese Periode kann nicht abgeschlossen werden, da nicht alle Buchungssitzungen journalisiert werden konnten."));
                return false;
            }

            // Writes -1 as the true value to both PeriodClosed and IsLocked. gbUnClosePeriod
            // resets both together. The update's return value is not checked.
            dorrador.Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdPeriods", "PeriodClosed=-1,IsLocked=-1", "Period=" + lPeriod);
            // The log entry follows the update with bIsLocked true, marking this as a closing.
            gbWritePeriodLog(oClientInfo, lPeriod, true);

            return true;
        }

        /// <summary>
        /// Reopens a closed period. This is allowed only while its fiscal year is not closed, and
        /// only for the latest closed period of that year, so periods are reopened in the reverse
        /// order of closing.
        /// </summary>
        public static bool gbUnClosePeriod(ClientInfo oClientInfo, int lPeriod)
        {
            // Uses the same year * 1000 numbering as gbClosePeriod. The year check below reads
            // MIN(IsClosed) over that year's tdYearsClosed rows as a boolean. With no row, the
            // default false lets the reopening continue.
            int year = (lPeriod / 1000);
            // if fiscal year is already closed return with error
            if (dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "MIN(IsClosed)", "tdYearsClosed", "YearNumber=" + year, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) )
            {
                string alert = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Das Geschäftsjahr $1 wurde bereits abgeschlossen, daher kann die Periode nicht geöffnet werden.");
                // $1 is replaced by the year number derived above.
                alert = dorrador.Sys.Tools.StringFunctions.Replace(alert, "$1", year.ToString(), true);
                oClientInfo.oErrors.bAdd(alert);
                return false;
            }
            
            // if period is not closed return
            if (!dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "PeriodClosed", "tdPeriods", "Period=" + lPeriod,
                false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Diese Periode ist nicht abgeschlossen."));
                return false;
            }

            // check if period to unclose is the last closed one
            string sWhere = "Period>" + lPeriod + " AND Period<=" + year + "999 AND PeriodClosed=-1";
            // For period 7012 the filter is Period>7012 AND Period<=7999 AND PeriodClosed=-1. Any
            // later closed period in the same year blocks the reopening.
            if (dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "Period", "tdPeriods", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Nur die jeweils letzte Periode kann entsperrt werden."));
                return false;
            }

            // Clears both flags set by gbClosePeriod and sets ReOpened=-1. gbClosePeriod does not
            // write ReOpened, so the mark remains after a later close.
            dorrador.Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdPeriods", "PeriodClosed=0,IsLocked=0,ReOpened=-1", "Period=" + lPeriod);
            // Logged with bIsLocked false to record the reopening next to the earlier closing
            // entries.
            gbWritePeriodLog(oClientInfo, lPeriod, false);

            return true;
        }

        /// <summary>
        /// Appends one row to tdPeriodLog with a new LogID from RecordID, the current user, the
        /// period, the lock state and the local time. It returns true without looking at the result
        /// of the execute call.
        /// </summary>
        public static bool gbWritePeriodLog(ClientInfo oClientInfo, int lPeriod, bool bIsLocked)
        {
            int lLogID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdPeriodLog");
            // The user name goes through gsStr2Sql and the timestamp through gsDateTime2Sql. The
            // ID, the period and the converted flag are numbers and are concatenated directly.
            string sSQL = "INSERT INTO tdPeriodLog(LogID,UserName,Period,IsLocked,LogDate)VALUES(" + lLogID + ", " + dorrador.Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ", " + lPeriod + ", " + dorrador.Sys.Tools.DataTypeFunctions.glCInt(bIsLocked) + ", " + dorrador.Sys.Data.DataTools.gsDateTime2Sql(System.DateTime.Now) + ") ";
            dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            return true;
        }

        /// <summary>
        /// Splits a customer open item's cash discount, in both document and internal currency,
        /// into CashDiscountSplit parts by tax key. When the primary cost settings are on, it also
        /// splits by cost center and objective. Parts are prorated by posted amounts and rounded
        /// per currency, and the largest part takes the rounding remainder so the parts add up to
        /// the inputs.
        /// </summary>
        public static dorrador.Sys.Tools.Collection mcolGetCashDiscountSplitCust(ClientInfo oClientInfo, string sOpenItemNumber, int lCustomerID, decimal cCashDiscount, decimal cCashDiscountInternal)
        {
            Sys.Tools.Collection collection = new Sys.Tools.Collection();
            CashDiscountSplit split;
            // The -2 default marks a missing open item and leads to an empty collection. The code
            // treats -1 as several tax keys and any other value as the item's single tax key.
            int lID = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdOpenItemsDebtMain", "OpenItemNr=" + DataTools.gsStr2Sql(sOpenItemNumber) + " AND CustomerID=" + lCustomerID.ToString(), -2, wfEnumDataSources.wfDataSourceClient);
            if (lID == -2)
            {
                return collection;
            }
            // The BookingID of the item's row with BookingSource=1 is used as the booking session
            // position. Here -2 again means that no such row exists.
            int lSessionPosID = DataMethods.glGetDBValue(oClientInfo, "BookingID", "tdOpenItemsDebtMain", "OpenItemNr=" + DataTools.gsStr2Sql(sOpenItemNumber) + " AND CustomerID=" + lCustomerID.ToString() + " AND BookingSource=1", -2, wfEnumDataSources.wfDataSourceClient);
            string sCurrUnit = string.Empty;
            string sCurrUnitInternal = string.Empty;
            // A position counts only if it has a currency. An empty CurrUnit sets lSessionPosID to
            // 0, which keeps the cost settings off and later sends a mixed-key item to an empty
            // result.
            if (lSessionPosID > 0)
            {
                sCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBookingSessionPos", "PosID=" + lSessionPosID, "", wfEnumDataSources.wfDataSourceClient);
                if (string.IsNullOrEmpty(sCurrUnit))
                {
                    lSessionPosID = 0;
                }
                else
                {
                    // The internal currency is taken for the position's booking period, so both
                    // rounding currencies match the original posting.
                    int lPeriod = DataMethods.glGetDBValue(oClientInfo, "BookingPeriod", "tdBookingSessionPos", "PosID=" + lSessionPosID, 0, wfEnumDataSources.wfDataSourceClient);
                    sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                }
            }
            bool bPrimaryCostCenter = false;
            bool bPrimaryCostObjective = false;
            int lCCDefaultReplacement = 0;
            int lCODefaultReplacement = 0;
            CashDiscountSplit key = null;
            bool bFound;
            decimal CashDiscountSum = 0.0m;
            decimal CashDiscountSumInternal = 0.0m;
            decimal RoundedSum = 0.0m;
            decimal RoundedSumInternal = 0.0m;
            CashDiscountSplit keyMax = null;
            // The primary cost settings are read for the client's current division, and only when
            // a usable position exists. Otherwise both flags stay false and both replacements stay
            // 0.
            if (lSessionPosID > 0)
            {
                bPrimaryCostCenter = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Accounting_GetPrimaryCostCenter", false, oClientInfo.oClientProperties.lDivisionNr, 0);
                bPrimaryCostObjective = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Accounting_GetPrimaryCostObjective", false, oClientInfo.oClientProperties.lDivisionNr, 0);
                // The replacement cost center is loaded only when that setting is on. With it off,
                // a zero cost center stays 0 in every part.
                if (bPrimaryCostCenter)
                {
                    lCCDefaultReplacement = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_PrimaryCostCenterReplacement", 0, oClientInfo.oClientProperties.lDivisionNr, 0);
                }
                // The replacement cost objective is loaded under the same rule, controlled by its
                // own setting.
                if (bPrimaryCostObjective)
                {
                    lCODefaultReplacement = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_PrimaryCostObjectiveReplacement", 0, oClientInfo.oClientProperties.lDivisionNr, 0);
                }
            }
            // Single tax key: the method starts from one part that holds the whole discount in
            // both currencies, with cost center and objective still 0.
            if (lID != -1)
            {
                split = new CashDiscountSplit
                {
                    lTaxKey = lID,
                    cCashDiscount = cCashDiscount,
                    cCashDiscountInternal = cCashDiscountInternal
                };
                // With either setting on, the discount follows the position's cost rows.
                // tdBookingSessionPosCostAcc is read first, and tdBookingSessionPosSplit only when
                // it has no rows. Amounts are absolute values, so debit and credit rows carry
                // equal weight.
                if (bPrimaryCostCenter | bPrimaryCostObjective)
                {
                    Recordset rsCost = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter,CostObjective,ABS(DebitAmount-CreditAmount) AS Amount,ABS(DebitAmountInternal-CreditAmountInternal) AS AmountInternal", "tdBookingSessionPosCostAcc", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
                    if (rsCost.EOF)
                    {
                        rsCost = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter,CostObjective,ABS(BookingAmount) AS Amount,ABS(BookingAmountInternal) AS AmountInternal", "tdBookingSessionPosSplit", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
                    }
                    // With a single cost row, the part keeps the full discount and only takes that
                    // row's cost center and objective, with zeros replaced.
                    if (rsCost.RecordCount == 1)
                    {
                        split.lCostCenter = rsCost["CostCenter"].lValue;
                        split.lCostObjective = rsCost["CostObjective"].lValue;
                        if (split.lCostCenter == 0)
                        {
                            split.lCostCenter = lCCDefaultReplacement;
                        }
                        if (split.lCostObjective == 0)
                        {
                            split.lCostObjective = lCODefaultReplacement;
                        }
                    }
                    else if (rsCost.EOF)
                    {
                        // With no cost row in either table, the part gets both replacement values.
                        split.lCostCenter = lCCDefaultReplacement;
                        split.lCostObjective = lCODefaultReplacement;
                    }
                    else
                    {
                        // Several cost rows: the part built above is not added. New parts are
                        // created for each distinct pair of cost center and objective, and rows
                        // with the same pair are merged.
                        while (!rsCost.EOF)
                        {
                            bFound = false;
                            // Searches the parts built so far linearly; key receives the matching
                            // part if one exists.
                            foreach (CashDiscountSplit oItem in collection)
                            {
                                if ((oItem.lCostCenter == rsCost["CostCenter"].lValue) && (oItem.lCostObjective == rsCost["CostObjective"].lValue))
                                {
                                    bFound = true;
                                    key = oItem;
                                    break;
                                }
                            }
                            if (bFound)
                            {
                                split = key;
                            }
                            else
                            {
                                split = new CashDiscountSplit
                                {
                                    lTaxKey = lID,
                                    lCostCenter = rsCost["CostCenter"].lValue,
                                    lCostObjective = rsCost["CostObjective"].lValue
                                };
                                collection.Add(split, "", -1, -1);
                            }
                            // New parts start at 0 and accumulate the row amounts as weights. The
                            // actual discount replaces these weights during proration.
                            split.cCashDiscount += rsCost["Amount"].cValue;
                            split.cCashDiscountInternal += rsCost["AmountInternal"].cValue;
                            CashDiscountSum += rsCost["Amount"].cValue;
                            CashDiscountSumInternal += rsCost["AmountInternal"].cValue;
                            rsCost.MoveNext();
                        }
                        // If either total is zero, proration would divide by zero. In that case
                        // the result is one part with the whole discount and the replacement cost
                        // values.
                        if ((CashDiscountSum == 0M) || (CashDiscountSumInternal == 0M))
                        {
                            collection = new Sys.Tools.Collection();
                            split = new CashDiscountSplit
                            {
                                lTaxKey = lID,
                                cCashDiscount = cCashDiscount,
                                cCashDiscountInternal = cCashDiscountInternal,
                                lCostCenter = lCCDefaultReplacement,
                                lCostObjective = lCODefaultReplacement
                            };
                            collection.Add(split, "", -1, -1);
                            return collection;
                        }
                        // Prorates each part as weight * discount / total, rounded in its
                        // currency. keyMax follows the part with the largest rounded internal
                        // amount, and a tie keeps the earlier part.
                        foreach (CashDiscountSplit oItem in collection)
                        {
                            if (keyMax == null)
                            {
                                keyMax = oItem;
                            }
                            if (oItem.lCostCenter == 0)
                            {
                                oItem.lCostCenter = lCCDefaultReplacement;
                            }
                            if (oItem.lCostObjective == 0)
                            {
                                oItem.lCostObjective = lCODefaultReplacement;
                            }
                            // Example with a two-decimal currency: weights 50, 30 and 20 (total
                            // 100) and a discount of 10.00 give 5.00, 3.00 and 2.00. Weights 1, 1
                            // and 1 give 3.333… each, which rounds to 3.33.
                            oItem.cCashDiscount = (oItem.cCashDiscount * cCashDiscount) / CashDiscountSum;
                            oItem.cCashDiscountInternal = (oItem.cCashDiscountInternal * cCashDiscountInternal) / CashDiscountSumInternal;
                            oItem.cCashDiscount = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscount, sCurrUnit);
                            oItem.cCashDiscountInternal = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscountInternal, sCurrUnitInternal);
                            RoundedSum += oItem.cCashDiscount;
                            RoundedSumInternal += oItem.cCashDiscountInternal;
                            if (oItem.cCashDiscountInternal > keyMax.cCashDiscountInternal)
                            {
                                keyMax = oItem;
                            }
                        }
                        // The largest part absorbs the rounding difference. With three parts of
                        // 3.33 (sum 9.99) and 10.00 to split, it becomes 3.33 - 9.99 + 10.00 =
                        // 3.34, so the parts again total 10.00. The external amount is adjusted on
                        // the same part, which was chosen by its internal amount.
                        keyMax.cCashDiscount = (keyMax.cCashDiscount - RoundedSum) + cCashDiscount;
                        keyMax.cCashDiscountInternal = (keyMax.cCashDiscountInternal - RoundedSumInternal) + cCashDiscountInternal;
                        // Iterates backwards so that removing an index does not shift parts that
                        // still need checking. A part is removed only when both of its amounts are
                        // zero.
                        for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
                        {
                            key = (CashDiscountSplit)collection[lIndex];
                            if ((key.cCashDiscount == 0M) && (key.cCashDiscountInternal == 0M))
                            {
                                collection.Remove(lIndex);
                            }
                        }
                        return collection;
                    }
                }
                // Reached with both cost settings off, or with zero or one cost row. The single
                // part is then the whole result.
                collection.Add(split, "", -1, -1);
                return collection;
            }
            // A mixed tax key without a usable booking position has nothing to split by, so the
            // result is an empty collection.
            if (lSessionPosID < 1)
            {
                return collection;
            }
            // The position's split rows supply the tax key and cost assignment of each portion,
            // weighted by BookingAmount and BookingAmountInternal.
            Recordset rsSplit = DataMethods.grsGetDBRecordset(oClientInfo, "BookingAmount,BookingAmountInternal,TaxKey,CostCenter,CostObjective", "tdBookingSessionPosSplit", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
            // With no split rows, the position's own tax key is used instead, and -1 is the
            // default for a missing position row.
            if (rsSplit.EOF)
            {
                int lPosTaxKey = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdBookingSessionPos", "PosID=" + lSessionPosID, -1, wfEnumDataSources.wfDataSourceClient);
                // Only a found tax key builds a part. Otherwise control reaches the split loop
                // below, which sees no rows, leaves both sums at 0 and returns an empty
                // collection.
                if (lPosTaxKey > -1)
                {
                    split = new CashDiscountSplit
                    {
                        lTaxKey = lPosTaxKey,
                        cCashDiscount = cCashDiscount,
                        cCashDiscountInternal = cCashDiscountInternal
                    };
                    // Uses the same cost distribution as the single-key path, but reads only
                    // tdBookingSessionPosCostAcc, since the split table has already proved empty
                    // for this position.
                    if (bPrimaryCostCenter | bPrimaryCostObjective)
                    {
                        Recordset rsCost = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter,CostObjective,ABS(DebitAmount-CreditAmount) AS Amount,ABS(DebitAmountInternal-CreditAmountInternal) AS AmountInternal", "tdBookingSessionPosCostAcc", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
                        // With one cost row, the single part takes its cost center and objective,
                        // zeros replaced, and keeps the whole discount.
                        if (rsCost.RecordCount == 1)
                        {
                            split.lCostCenter = rsCost["CostCenter"].lValue;
                            split.lCostObjective = rsCost["CostObjective"].lValue;
                            if (split.lCostCenter == 0)
                            {
                                split.lCostCenter = lCCDefaultReplacement;
                            }
                            if (split.lCostObjective == 0)
                            {
                                split.lCostObjective = lCODefaultReplacement;
                            }
                        }
                        else if (rsCost.EOF)
                        {
                            // With no cost row, both replacement values apply to the single part.
                            split.lCostCenter = lCCDefaultReplacement;
                            split.lCostObjective = lCODefaultReplacement;
                        }
                        else
                        {
                            // With several cost rows, parts are merged by cost center and
                            // objective and weighted by the absolute amounts.
                            while (!rsCost.EOF)
                            {
                                bFound = false;
                                foreach (CashDiscountSplit oItem in collection)
                                {
                                    if ((oItem.lCostCenter == rsCost["CostCenter"].lValue) && (oItem.lCostObjective == rsCost["CostObjective"].lValue))
                                    {
                                        bFound = true;
                                        key = oItem;
                                        break;
                                    }
                                }
                                if (bFound)
                                {
                                    split = key;
                                }
                                else
                                {
                                    split = new CashDiscountSplit
                                    {
                                        lTaxKey = lPosTaxKey,
                                        lCostCenter = rsCost["CostCenter"].lValue,
                                        lCostObjective = rsCost["CostObjective"].lValue
                                    };
                                    collection.Add(split, "", -1, -1);
                                }
                                split.cCashDiscount += rsCost["Amount"].cValue;
                                split.cCashDiscountInternal += rsCost["AmountInternal"].cValue;
                                CashDiscountSum += rsCost["Amount"].cValue;
                                CashDiscountSumInternal += rsCost["AmountInternal"].cValue;
                                rsCost.MoveNext();
                            }
                            // If either total is zero, the method falls back to one part with the
                            // whole discount and the replacement cost values rather than dividing
                            // by zero.
                            if ((CashDiscountSum == 0M) || (CashDiscountSumInternal == 0M))
                            {
                                collection = new Sys.Tools.Collection();
                                split = new CashDiscountSplit
                                {
                                    lTaxKey = lID,
                                    cCashDiscount = cCashDiscount,
                                    cCashDiscountInternal = cCashDiscountInternal,
                                    lCostCenter = lCCDefaultReplacement,
                                    lCostObjective = lCODefaultReplacement
                                };
                                collection.Add(split, "", -1, -1);
                                return collection;
                            }
                            // Prorates, rounds per currency and tracks the largest internal part,
                            // exactly as in the single-key path.
                            foreach (CashDiscountSplit oItem in collection)
                            {
                                if (keyMax == null)
                                {
                                    keyMax = oItem;
                                }
                                if (oItem.lCostCenter == 0)
                                {
                                    oItem.lCostCenter = lCCDefaultReplacement;
                                }
                                if (oItem.lCostObjective == 0)
                                {
                                    oItem.lCostObjective = lCODefaultReplacement;
                                }
                                oItem.cCashDiscount = (oItem.cCashDiscount * cCashDiscount) / CashDiscountSum;
                                oItem.cCashDiscountInternal = (oItem.cCashDiscountInternal * cCashDiscountInternal) / CashDiscountSumInternal;
                                oItem.cCashDiscount = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscount, sCurrUnit);
                                oItem.cCashDiscountInternal = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscountInternal, sCurrUnitInternal);
                                RoundedSum += oItem.cCashDiscount;
                                RoundedSumInternal += oItem.cCashDiscountInternal;
                                if (oItem.cCashDiscountInternal > keyMax.cCashDiscountInternal)
                                {
                                    keyMax = oItem;
                                }
                            }
                            // Moves the rounding remainder onto the largest internal part, then
                            // drops parts whose amounts both rounded to zero.
                            keyMax.cCashDiscount = (keyMax.cCashDiscount - RoundedSum) + cCashDiscount;
                            keyMax.cCashDiscountInternal = (keyMax.cCashDiscountInternal - RoundedSumInternal) + cCashDiscountInternal;
                            for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
                            {
                                key = (CashDiscountSplit)collection[lIndex];
                                if ((key.cCashDiscount == 0M) && (key.cCashDiscountInternal == 0M))
                                {
                                    collection.Remove(lIndex);
                                }
                            }
                            return collection;
                        }
                    }
                    // With the cost settings off, or with zero or one cost row, a single part
                    // carries the whole discount under the position's tax key.
                    collection.Add(split, "", -1, -1);
                    return collection;
                }
            }
            // Split rows present: rows are merged only when tax key, cost center and cost
            // objective all match, so one tax key can produce several parts with different cost
            // assignments.
            while (!rsSplit.EOF)
            {
                bFound = false;
                foreach (CashDiscountSplit oItem in collection)
                {
                    if (((oItem.lTaxKey == rsSplit["TaxKey"].lValue) && (oItem.lCostCenter == rsSplit["CostCenter"].lValue)) && (oItem.lCostObjective == rsSplit["CostObjective"].lValue))
                    {
                        bFound = true;
                        key = oItem;
                        break;
                    }
                }
                if (bFound)
                {
                    split = key;
                }
                else
                {
                    split = new CashDiscountSplit
                    {
                        lTaxKey = rsSplit["TaxKey"].lValue,
                        lCostCenter = rsSplit["CostCenter"].lValue,
                        lCostObjective = rsSplit["CostObjective"].lValue
                    };
                    collection.Add(split, "", -1, -1);
                }
                // Weights come from each row's BookingAmount and BookingAmountInternal, added to
                // the part and to the running totals.
                split.cCashDiscount += rsSplit["BookingAmount"].cValue;
                split.cCashDiscountInternal += rsSplit["BookingAmountInternal"].cValue;
                CashDiscountSum += rsSplit["BookingAmount"].cValue;
                CashDiscountSumInternal += rsSplit["BookingAmountInternal"].cValue;
                rsSplit.MoveNext();
            }
            // If either total is zero, no proration is possible and the result is empty. The
            // cost-row paths above fall back to a single part instead.
            if ((CashDiscountSum == 0M) || (CashDiscountSumInternal == 0M))
            {
                return new Sys.Tools.Collection();
            }
            // Zero cost values are replaced here, after merging. A part that had 0 and a part that
            // already held the replacement value therefore remain separate, even though both end
            // with the same numbers.
            foreach (CashDiscountSplit oItem in collection)
            {
                if (keyMax == null)
                {
                    keyMax = oItem;
                }
                if (oItem.lCostCenter == 0)
                {
                    oItem.lCostCenter = lCCDefaultReplacement;
                }
                if (oItem.lCostObjective == 0)
                {
                    oItem.lCostObjective = lCODefaultReplacement;
                }
                // Prorates and rounds as in the other paths, against the totals gathered from the
                // split rows.
                oItem.cCashDiscount = (oItem.cCashDiscount * cCashDiscount) / CashDiscountSum;
                oItem.cCashDiscountInternal = (oItem.cCashDiscountInternal * cCashDiscountInternal) / CashDiscountSumInternal;
                oItem.cCashDiscount = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscount, sCurrUnit);
                oItem.cCashDiscountInternal = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscountInternal, sCurrUnitInternal);
                RoundedSum += oItem.cCashDiscount;
                RoundedSumInternal += oItem.cCashDiscountInternal;
                if (oItem.cCashDiscountInternal > keyMax.cCashDiscountInternal)
                {
                    keyMax = oItem;
                }
            }
            // The part with the largest internal amount absorbs the difference between the rounded
            // sums and the inputs.
            keyMax.cCashDiscount = (keyMax.cCashDiscount - RoundedSum) + cCashDiscount;
            keyMax.cCashDiscountInternal = (keyMax.cCashDiscountInternal - RoundedSumInternal) + cCashDiscountInternal;
            // Walks backwards and removes parts whose amounts both rounded to zero.
            for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
            {
                key = (CashDiscountSplit)collection[lIndex];
                if ((key.cCashDiscount == 0M) && (key.cCashDiscountInternal == 0M))
                {
                    collection.Remove(lIndex);
                }
            }
            return collection;
        }

        /// <summary>
        /// Supplier counterpart of mcolGetCashDiscountSplitCust, reading tdOpenItemsCredMain
        /// instead of the customer table. It follows the same paths. The difference lies in the
        /// split-row path: rows are merged by tax key only, and each part keeps the cost assignment
        /// of the first row seen for its tax key.
        /// </summary>
        public static dorrador.Sys.Tools.Collection mcolGetCashDiscountSplitSupp(ClientInfo oClientInfo, string sOpenItemNumber, int lSupplierID, decimal cCashDiscount, decimal cCashDiscountInternal)
        {
            Sys.Tools.Collection collection = new Sys.Tools.Collection();
            CashDiscountSplit split;
            // The -2 default marks a missing open item and gives an empty collection; -1 marks a
            // mixed tax key.
            int lID = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdOpenItemsCredMain", "OpenItemNr=" + DataTools.gsStr2Sql(sOpenItemNumber) + " AND SupplierID=" + lSupplierID.ToString(), -2, wfEnumDataSources.wfDataSourceClient);
            if (lID == -2)
            {
                return collection;
            }
            bool bPrimaryCostCenter = false;
            bool bPrimaryCostObjective = false;
            int lCCDefaultReplacement = 0;
            int lCODefaultReplacement = 0;
            string sCurrUnit = string.Empty;
            string sCurrUnitInternal = string.Empty;
            // The position comes from the item's row with BookingSource=1, with -2 when there is
            // none.
            int lSessionPosID = DataMethods.glGetDBValue(oClientInfo, "BookingID", "tdOpenItemsCredMain", "OpenItemNr=" + DataTools.gsStr2Sql(sOpenItemNumber) + " AND SupplierID=" + lSupplierID.ToString() + " AND BookingSource=1", -2, wfEnumDataSources.wfDataSourceClient);
            if (lSessionPosID > 0)
            {
                sCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBookingSessionPos", "PosID=" + lSessionPosID, "", wfEnumDataSources.wfDataSourceClient);
                // A position without a currency is ignored by setting it to 0, as in the customer
                // method.
                if (string.IsNullOrEmpty(sCurrUnit))
                {
                    lSessionPosID = 0;
                }
                else
                {
                    int lPeriod = DataMethods.glGetDBValue(oClientInfo, "BookingPeriod", "tdBookingSessionPos", "PosID=" + lSessionPosID, 0, wfEnumDataSources.wfDataSourceClient);
                    sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                }
            }
            CashDiscountSplit key = null;
            bool bFound;
            decimal CashDiscountSum = 0.0m;
            decimal CashDiscountSumInternal = 0.0m;
            decimal RoundedSum = 0.0m;
            decimal RoundedSumInternal = 0.0m;
            CashDiscountSplit keyMax = null;
            // The cost settings and replacements for the current division are read only when a
            // usable position exists.
            if (lSessionPosID > 0)
            {
                bPrimaryCostCenter = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Accounting_GetPrimaryCostCenter", false, oClientInfo.oClientProperties.lDivisionNr, 0);
                bPrimaryCostObjective = GeneralProperties.gbGetGeneralProperty(oClientInfo, "Accounting_GetPrimaryCostObjective", false, oClientInfo.oClientProperties.lDivisionNr, 0);
                if (bPrimaryCostCenter)
                {
                    lCCDefaultReplacement = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_PrimaryCostCenterReplacement", 0, oClientInfo.oClientProperties.lDivisionNr, 0);
                }
                if (bPrimaryCostObjective)
                {
                    lCODefaultReplacement = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_PrimaryCostObjectiveReplacement", 0, oClientInfo.oClientProperties.lDivisionNr, 0);
                }
            }
            // Single tax key: one part holds the whole discount, possibly distributed over cost
            // rows below.
            if (lID != -1)
            {
                split = new CashDiscountSplit
                {
                    lTaxKey = lID,
                    cCashDiscount = cCashDiscount,
                    cCashDiscountInternal = cCashDiscountInternal
                };
                // Reads the cost accounting rows first and the split rows only as a fallback.
                // Absolute amounts serve as weights.
                if (bPrimaryCostCenter | bPrimaryCostObjective)
                {
                    Recordset rsCost = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter,CostObjective,ABS(DebitAmount-CreditAmount) AS Amount,ABS(DebitAmountInternal-CreditAmountInternal) AS AmountInternal", "tdBookingSessionPosCostAcc", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
                    if (rsCost.EOF)
                    {
                        rsCost = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter,CostObjective,ABS(BookingAmount) AS Amount,ABS(BookingAmountInternal) AS AmountInternal", "tdBookingSessionPosSplit", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
                    }
                    // With one cost row, the part takes its assignment, with zeros replaced by the
                    // replacement values.
                    if (rsCost.RecordCount == 1)
                    {
                        split.lCostCenter = rsCost["CostCenter"].lValue;
                        split.lCostObjective = rsCost["CostObjective"].lValue;
                        if (split.lCostCenter == 0)
                        {
                            split.lCostCenter = lCCDefaultReplacement;
                        }
                        if (split.lCostObjective == 0)
                        {
                            split.lCostObjective = lCODefaultReplacement;
                        }
                    }
                    else if (rsCost.EOF)
                    {
                        // With no cost row, the part gets both replacement values.
                        split.lCostCenter = lCCDefaultReplacement;
                        split.lCostObjective = lCODefaultReplacement;
                    }
                    else
                    {
                        // With several rows, the initial part is dropped, and parts are built per
                        // cost center and objective pair with merged weights.
                        while (!rsCost.EOF)
                        {
                            bFound = false;
                            foreach (CashDiscountSplit oItem in collection)
                            {
                                if ((oItem.lCostCenter == rsCost["CostCenter"].lValue) && (oItem.lCostObjective == rsCost["CostObjective"].lValue))
                                {
                                    bFound = true;
                                    key = oItem;
                                    break;
                                }
                            }
                            if (bFound)
                            {
                                split = key;
                            }
                            else
                            {
                                split = new CashDiscountSplit
                                {
                                    lTaxKey = lID,
                                    lCostCenter = rsCost["CostCenter"].lValue,
                                    lCostObjective = rsCost["CostObjective"].lValue
                                };
                                collection.Add(split, "", -1, -1);
                            }
                            split.cCashDiscount += rsCost["Amount"].cValue;
                            split.cCashDiscountInternal += rsCost["AmountInternal"].cValue;
                            CashDiscountSum += rsCost["Amount"].cValue;
                            CashDiscountSumInternal += rsCost["AmountInternal"].cValue;
                            rsCost.MoveNext();
                        }
                        // If either total is zero, one part with the whole discount and the
                        // replacement cost values avoids dividing by zero.
                        if ((CashDiscountSum == 0M) || (CashDiscountSumInternal == 0M))
                        {
                            collection = new Sys.Tools.Collection();
                            split = new CashDiscountSplit
                            {
                                lTaxKey = lID,
                                cCashDiscount = cCashDiscount,
                                cCashDiscountInternal = cCashDiscountInternal,
                                lCostCenter = lCCDefaultReplacement,
                                lCostObjective = lCODefaultReplacement
                            };
                            collection.Add(split, "", -1, -1);
                            return collection;
                        }
                        // Prorates, rounds per currency and tracks the largest internal part.
                        foreach (CashDiscountSplit oItem in collection)
                        {
                            if (keyMax == null)
                            {
                                keyMax = oItem;
                            }
                            if (oItem.lCostCenter == 0)
                            {
                                oItem.lCostCenter = lCCDefaultReplacement;
                            }
                            if (oItem.lCostObjective == 0)
                            {
                                oItem.lCostObjective = lCODefaultReplacement;
                            }
                            oItem.cCashDiscount = (oItem.cCashDiscount * cCashDiscount) / CashDiscountSum;
                            oItem.cCashDiscountInternal = (oItem.cCashDiscountInternal * cCashDiscountInternal) / CashDiscountSumInternal;
                            oItem.cCashDiscount = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscount, sCurrUnit);
                            oItem.cCashDiscountInternal = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscountInternal, sCurrUnitInternal);
                            RoundedSum += oItem.cCashDiscount;
                            RoundedSumInternal += oItem.cCashDiscountInternal;
                            if (oItem.cCashDiscountInternal > keyMax.cCashDiscountInternal)
                            {
                                keyMax = oItem;
                            }
                        }
                        // Moves the rounding remainder onto the largest part so the parts total
                        // the inputs.
                        keyMax.cCashDiscount = (keyMax.cCashDiscount - RoundedSum) + cCashDiscount;
                        keyMax.cCashDiscountInternal = (keyMax.cCashDiscountInternal - RoundedSumInternal) + cCashDiscountInternal;
                        // Removes, from the end, parts whose amounts both rounded to zero.
                        for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
                        {
                            key = (CashDiscountSplit)collection[lIndex];
                            if ((key.cCashDiscount == 0M) && (key.cCashDiscountInternal == 0M))
                            {
                                collection.Remove(lIndex);
                            }
                        }
                        return collection;
                    }
                }
                // With the cost settings off, or with at most one cost row, the single part is the
                // result.
                collection.Add(split, "", -1, -1);
                return collection;
            }
            // A mixed tax key without a usable position gives an empty collection.
            if (lSessionPosID < 1)
            {
                return collection;
            }
            // The position's split rows supply tax keys and weights for the mixed-key case.
            Recordset rsSplit = DataMethods.grsGetDBRecordset(oClientInfo, "BookingAmount,BookingAmountInternal,TaxKey,CostCenter,CostObjective,ProjectID", "tdBookingSessionPosSplit", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
            // With no split rows, the position's own tax key is looked up, defaulting to -1.
            if (rsSplit.EOF)
            {
                int lPosTaxKey = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdBookingSessionPos", "PosID=" + lSessionPosID, -1, wfEnumDataSources.wfDataSourceClient);
                // Only a found tax key builds a part. Otherwise the empty loop below leaves both
                // sums at 0 and returns an empty collection.
                if (lPosTaxKey > -1)
                {
                    split = new CashDiscountSplit
                    {
                        lTaxKey = lPosTaxKey,
                        cCashDiscount = cCashDiscount,
                        cCashDiscountInternal = cCashDiscountInternal
                    };
                    // Only the cost accounting table is read here, since the split table is empty
                    // for this position.
                    if (bPrimaryCostCenter | bPrimaryCostObjective)
                    {
                        Recordset rsCost = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter,CostObjective,ABS(DebitAmount-CreditAmount) AS Amount,ABS(DebitAmountInternal-CreditAmountInternal) AS AmountInternal", "tdBookingSessionPosCostAcc", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
                        // With one cost row, the single part takes its cost assignment, zeros
                        // replaced.
                        if (rsCost.RecordCount == 1)
                        {
                            split.lCostCenter = rsCost["CostCenter"].lValue;
                            split.lCostObjective = rsCost["CostObjective"].lValue;
                            if (split.lCostCenter == 0)
                            {
                                split.lCostCenter = lCCDefaultReplacement;
                            }
                            if (split.lCostObjective == 0)
                            {
                                split.lCostObjective = lCODefaultReplacement;
                            }
                        }
                        else if (rsCost.EOF)
                        {
                            // With no cost row, the single part gets the replacement values.
                            split.lCostCenter = lCCDefaultReplacement;
                            split.lCostObjective = lCODefaultReplacement;
                        }
                        else
                        {
                            // With several cost rows, parts are merged by cost pair and weighted
                            // by absolute amounts.
                            while (!rsCost.EOF)
                            {
                                bFound = false;
                                foreach (CashDiscountSplit oItem in collection)
                                {
                                    if ((oItem.lCostCenter == rsCost["CostCenter"].lValue) && (oItem.lCostObjective == rsCost["CostObjective"].lValue))
                                    {
                                        bFound = true;
                                        key = oItem;
                                        break;
                                    }
                                }
                                if (bFound)
                                {
                                    split = key;
                                }
                                else
                                {
                                    split = new CashDiscountSplit
                                    {
                                        lTaxKey = lPosTaxKey,
                                        lCostCenter = rsCost["CostCenter"].lValue,
                                        lCostObjective = rsCost["CostObjective"].lValue
                                    };
                                    collection.Add(split, "", -1, -1);
                                }
                                split.cCashDiscount += rsCost["Amount"].cValue;
                                split.cCashDiscountInternal += rsCost["AmountInternal"].cValue;
                                CashDiscountSum += rsCost["Amount"].cValue;
                                CashDiscountSumInternal += rsCost["AmountInternal"].cValue;
                                rsCost.MoveNext();
                            }
                            // If either total is zero, the method falls back to one part with the
                            // whole discount and the replacement cost values.
                            if ((CashDiscountSum == 0M) || (CashDiscountSumInternal == 0M))
                            {
                                collection = new Sys.Tools.Collection();
                                split = new CashDiscountSplit
                                {
                                    lTaxKey = lID,
                                    cCashDiscount = cCashDiscount,
                                    cCashDiscountInternal = cCashDiscountInternal,
                                    lCostCenter = lCCDefaultReplacement,
                                    lCostObjective = lCODefaultReplacement
                                };
                                collection.Add(split, "", -1, -1);
                                return collection;
                            }
                            // Prorates and rounds, remembering the largest internal part.
                            foreach (CashDiscountSplit oItem in collection)
                            {
                                if (keyMax == null)
                                {
                                    keyMax = oItem;
                                }
                                if (oItem.lCostCenter == 0)
                                {
                                    oItem.lCostCenter = lCCDefaultReplacement;
                                }
                                if (oItem.lCostObjective == 0)
                                {
                                    oItem.lCostObjective = lCODefaultReplacement;
                                }
                                oItem.cCashDiscount = (oItem.cCashDiscount * cCashDiscount) / CashDiscountSum;
                                oItem.cCashDiscountInternal = (oItem.cCashDiscountInternal * cCashDiscountInternal) / CashDiscountSumInternal;
                                oItem.cCashDiscount = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscount, sCurrUnit);
                                oItem.cCashDiscountInternal = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscountInternal, sCurrUnitInternal);
                                RoundedSum += oItem.cCashDiscount;
                                RoundedSumInternal += oItem.cCashDiscountInternal;
                                if (oItem.cCashDiscountInternal > keyMax.cCashDiscountInternal)
                                {
                                    keyMax = oItem;
                                }
                            }
                            // Applies the rounding remainder to the largest part.
                            keyMax.cCashDiscount = (keyMax.cCashDiscount - RoundedSum) + cCashDiscount;
                            keyMax.cCashDiscountInternal = (keyMax.cCashDiscountInternal - RoundedSumInternal) + cCashDiscountInternal;
                            // Drops parts whose amounts both ended as zero.
                            for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
                            {
                                key = (CashDiscountSplit)collection[lIndex];
                                if ((key.cCashDiscount == 0M) && (key.cCashDiscountInternal == 0M))
                                {
                                    collection.Remove(lIndex);
                                }
                            }
                            return collection;
                        }
                    }
                    // One part with the position's tax key holds the whole discount.
                    collection.Add(split, "", -1, -1);
                    return collection;
                }
            }
            // Merges by tax key only. Later rows with the same tax key add to the first part's
            // amounts, and their own cost center and objective are not used.
            while (!rsSplit.EOF)
            {
                bFound = false;
                foreach (CashDiscountSplit oItem in collection)
                {
                    if (oItem.lTaxKey == rsSplit["TaxKey"].lValue)
                    {
                        bFound = true;
                        key = oItem;
                        break;
                    }
                }
                if (bFound)
                {
                    split = key;
                }
                else
                {
                    split = new CashDiscountSplit
                    {
                        lTaxKey = rsSplit["TaxKey"].lValue,
                        lCostCenter = rsSplit["CostCenter"].lValue,
                        lCostObjective = rsSplit["CostObjective"].lValue
                    };
                    // Zeros are replaced when a part is created, not in the proration loop as in
                    // the customer method.
                    if (split.lCostCenter == 0)
                    {
                        split.lCostCenter = lCCDefaultReplacement;
                    }
                    if (split.lCostObjective == 0)
                    {
                        split.lCostObjective = lCODefaultReplacement;
                    }
                    collection.Add(split, "", -1, -1);
                }
                // Row amounts act as weights and are summed into the totals used for proration.
                split.cCashDiscount += rsSplit["BookingAmount"].cValue;
                split.cCashDiscountInternal += rsSplit["BookingAmountInternal"].cValue;
                CashDiscountSum += rsSplit["BookingAmount"].cValue;
                CashDiscountSumInternal += rsSplit["BookingAmountInternal"].cValue;
                rsSplit.MoveNext();
            }
            // If either total is zero, there is nothing to prorate against and the result is
            // empty.
            if ((CashDiscountSum == 0M) || (CashDiscountSumInternal == 0M))
            {
                return new Sys.Tools.Collection();
            }
            // Prorates and rounds each part; cost values were already settled when the part was
            // created.
            foreach (CashDiscountSplit oItem in collection)
            {
                if (keyMax == null)
                {
                    keyMax = oItem;
                }
                oItem.cCashDiscount = (oItem.cCashDiscount * cCashDiscount) / CashDiscountSum;
                oItem.cCashDiscountInternal = (oItem.cCashDiscountInternal * cCashDiscountInternal) / CashDiscountSumInternal;
                oItem.cCashDiscount = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscount, sCurrUnit);
                oItem.cCashDiscountInternal = Currencies.gcCurrRound(oClientInfo, oItem.cCashDiscountInternal, sCurrUnitInternal);
                RoundedSum += oItem.cCashDiscount;
                RoundedSumInternal += oItem.cCashDiscountInternal;
                if (oItem.cCashDiscountInternal > keyMax.cCashDiscountInternal)
                {
                    keyMax = oItem;
                }
            }
            // Applies the remainder to the part with the largest internal amount.
            keyMax.cCashDiscount = (keyMax.cCashDiscount - RoundedSum) + cCashDiscount;
            keyMax.cCashDiscountInternal = (keyMax.cCashDiscountInternal - RoundedSumInternal) + cCashDiscountInternal;
            // Removes, from the end, parts whose amounts both rounded to zero.
            for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
            {
                key = (CashDiscountSplit)collection[lIndex];
                if ((key.cCashDiscount == 0M) && (key.cCashDiscountInternal == 0M))
                {
                    collection.Remove(lIndex);
                }
            }
            return collection;
        }

        /// <summary>
        /// Returns true when the taxation setting for sales (bSales) or purchases is non-zero, read
        /// with division 0. glGetDefaultAccount uses this to route the automatic VAT types to the
        /// not-due columns.
        /// </summary>
        public static bool gbGetTaxationMethodNotDue(ClientInfo oClientInfo, bool bSales)
        {
            int value = GeneralProperties.glGetGeneralProperty(oClientInfo, bSales ? "Accounting_TaxationSales" : "Accounting_TaxationPurchase", null, 0, 0);
            return !(value == 0);
        }

        /// <summary>
        /// Calls method <see cref="M:dorrador.TalsaLor.Accounting.Main.BasicFunctions.mcolGetOpenItemPaymentSplitCust(dorrador.Sys.Data.ClientInfo,System.Int32,System.Int32,System.Decimal,System.Decimal)">mcolGetOpenItemPaymentSplitCust</see> with parameter cPayment=0.
        /// </summary>
        /// <param name="oClientInfo">The  <see cref="T:dorrador.Sys.Data.ClientInfo"/> object of current application instance.</param>
        /// <param name="lOpenItemID">ID of open item.</param>
        /// <param name="lCustomerID">The customer ID of the open item.</param>
        /// <param name="cPaymentInternal">The internal payment amount of the open item.</param>
        /// <returns>Collection of <see cref="T:dorrador.TalsaLor.Accounting.Main.OpenItemPaymentSplit">OpenItemPaymentSplit</see> objects.</returns>
        public static Collection mcolGetOpenItemPaymentSplitCust(ClientInfo oClientInfo, int lOpenItemID, int lCustomerID, decimal cPaymentInternal)
        {
            // Passes 0 as the document-currency payment. Both the single-part and the prorated
            // paths then leave every part's cPayment at 0.
            return mcolGetOpenItemPaymentSplitCust(oClientInfo, lOpenItemID, lCustomerID, cPaymentInternal, 0);
        }

        /// <summary>
        /// Calls method <see cref="M:dorrador.TalsaLor.Accounting.Main.BasicFunctions.mcolGetOpenItemPaymentSplitCust(dorrador.Sys.Data.ClientInfo,System.Int32,System.Int32,System.Decimal,System.Decimal,System.Decimal,System.Decimal)">mcolGetOpenItemPaymentSplitCust</see> with parameter cCashDiscountInternal=0 and cCashDiscount=0.
        /// </summary>
        /// <param name="oClientInfo">The  <see cref="T:dorrador.Sys.Data.ClientInfo"/> object of current application instance.</param>
        /// <param name="lOpenItemID">ID of open item.</param>
        /// <param name="lCustomerID">The customer ID of the open item.</param>
        /// <param name="cPaymentInternal">The internal payment amount of the open item.</param>
        /// <param name="cPayment">The external payment amount of the open item.</param>
        /// <returns>Collection of <see cref="T:dorrador.TalsaLor.Accounting.Main.OpenItemPaymentSplit">OpenItemPaymentSplit</see> objects.</returns>
        public static Collection mcolGetOpenItemPaymentSplitCust(ClientInfo oClientInfo, int lOpenItemID, int lCustomerID, decimal cPaymentInternal, decimal cPayment)
        {
            // Passes 0 for both cash discount amounts. These amounts only appear in the result
            // when the open item has a single tax key.
            return mcolGetOpenItemPaymentSplitCust(oClientInfo, lOpenItemID, lCustomerID, cPaymentInternal, cPayment, 0, 0);
        }


        /// <summary>
        /// Splits a payment on a customer open item by tax key, in internal and document currency.
        /// A single tax key gives one part carrying all the given amounts, including the cash
        /// discounts. A mixed key (-1) is spread over the booking position's split rows by their
        /// amounts, adding tax amounts when BookingSplitNet is set.
        /// </summary>
        public static dorrador.Sys.Tools.Collection mcolGetOpenItemPaymentSplitCust(ClientInfo oClientInfo, int lOpenItemID, int lCustomerID, decimal cPaymentInternal, decimal cPayment, decimal cCashDiscountInternal, decimal cCashDiscount)
        {
            Sys.Tools.Collection collection = new Sys.Tools.Collection();
            OpenItemPaymentSplit split;
            // Looks the open item up by ID rather than by number. -2 means the item is missing,
            // and -1 means mixed tax keys.
            int lID = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID + " AND CustomerID=" + lCustomerID.ToString(), -2, wfEnumDataSources.wfDataSourceClient);
            if (lID == -2)
            {
                return collection;
            }
            // Single tax key: no split is needed, and all five amounts are returned unchanged in
            // one part.
            if (lID != -1)
            {
                split = new OpenItemPaymentSplit
                {
                    lTaxKey = lID,
                    cPaymentInternal = cPaymentInternal,
                    cPayment = cPayment,
                    cCashDiscountInternal = cCashDiscountInternal,
                    cCashDiscount = cCashDiscount
                };
                collection.Add(split, "", -1, -1);
                return collection;
            }
            // Only reached for mixed tax keys. -2 means no row with BookingSource=1 exists.
            int lSessionPosID = DataMethods.glGetDBValue(oClientInfo, "BookingID", "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID + " AND CustomerID=" + lCustomerID.ToString() + " AND BookingSource=1", -2, wfEnumDataSources.wfDataSourceClient);
            string sCurrUnit = string.Empty;
            string sCurrUnitInternal = string.Empty;
            bool SplitNet = false;
            if (lSessionPosID > 0)
            {
                sCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBookingSessionPos", "PosID=" + lSessionPosID, "", wfEnumDataSources.wfDataSourceClient);
                // An empty currency sets the position to 0, which returns an empty collection
                // below.
                if (string.IsNullOrEmpty(sCurrUnit))
                {
                    lSessionPosID = 0;
                }
                else
                {
                    int lPeriod = DataMethods.glGetDBValue(oClientInfo, "BookingPeriod", "tdBookingSessionPos", "PosID=" + lSessionPosID, 0, wfEnumDataSources.wfDataSourceClient);
                    sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                    // BookingSplitNet decides whether the loop below adds tax amounts to the
                    // weights.
                    SplitNet = DataMethods.gbGetDBValue(oClientInfo, "BookingSplitNet", "tdBookingSessionPos", "PosID=" + lSessionPosID, false, wfEnumDataSources.wfDataSourceClient);
                }
            }
            OpenItemPaymentSplit key = null;
            bool bFound;
            decimal PaymentSum = 0m;
            decimal RoundedSumInternal = 0m;
            decimal PaymentSumExternal = 0m;
            decimal RoundedSumExternal = 0m;
            OpenItemPaymentSplit keyMax = null;
            // Only 0 returns here. The -2 default passes on, and the split query then runs with
            // SessionPosID=-2.
            if (lSessionPosID == 0)
            {
                return collection;
            }
            // Rows from the split table are merged into parts by tax key alone.
            Recordset recordset = DataMethods.grsGetDBRecordset(oClientInfo, "BookingAmount,BookingAmountInternal,TaxKey,TaxAmount,TaxAmountInternal,CostCenter,CostObjective", "tdBookingSessionPosSplit", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
            while (!recordset.EOF)
            {
                bFound = false;
                foreach (OpenItemPaymentSplit oItem in collection)
                {
                    if (oItem.lTaxKey == recordset["TaxKey"].lValue)
                    {
                        bFound = true;
                        key = oItem;
                        break;
                    }
                }
                if (bFound)
                {
                    split = key;
                }
                else
                {
                    split = new OpenItemPaymentSplit
                    {
                        lTaxKey = recordset["TaxKey"].lValue
                    };
                    collection.Add(split, "", -1, -1);
                }
                // Each row's net amounts are added to its part and to the totals.
                split.cPaymentInternal += recordset["BookingAmountInternal"].cValue;
                split.cPayment += recordset["BookingAmount"].cValue;
                PaymentSum += recordset["BookingAmountInternal"].cValue;
                PaymentSumExternal += recordset["BookingAmount"].cValue;
                // With BookingSplitNet set, the tax amounts are added as well, so tax keys are
                // weighted by gross amount. For example, net 100 with tax 19 weighs 119.
                if (SplitNet)
                {
                    split.cPaymentInternal += recordset["TaxAmountInternal"].cValue;
                    split.cPayment += recordset["TaxAmount"].cValue;
                    PaymentSum += recordset["TaxAmountInternal"].cValue;
                    PaymentSumExternal += recordset["TaxAmount"].cValue;
                }
                recordset.MoveNext();
            }
            // If either total is zero, proration is impossible and the result is empty. A
            // caller-side cPayment of 0 does not trigger this, because the totals come from the
            // rows.
            if ((PaymentSum == 0M) || (PaymentSumExternal == 0M))
            {
                return new Sys.Tools.Collection();
            }
            // Prorates internal and external amounts separately against their own totals. For
            // example, weights 60 and 40 with an internal payment of 50 give 30 and 20 before
            // rounding.
            foreach (OpenItemPaymentSplit oItem in collection)
            {
                if (keyMax == null)
                {
                    keyMax = oItem;
                }
                oItem.cPaymentInternal = (oItem.cPaymentInternal * cPaymentInternal) / PaymentSum;
                oItem.cPaymentInternal = Currencies.gcCurrRound(oClientInfo, oItem.cPaymentInternal, sCurrUnitInternal);
                RoundedSumInternal += oItem.cPaymentInternal;
                oItem.cPayment = (oItem.cPayment * cPayment) / PaymentSumExternal;
                oItem.cPayment = Currencies.gcCurrRound(oClientInfo, oItem.cPayment, sCurrUnit);
                RoundedSumExternal += oItem.cPayment;
                if (oItem.cPaymentInternal > keyMax.cPaymentInternal)
                {
                    keyMax = oItem;
                }
            }
            // The part with the largest internal amount takes the rounding remainder in both
            // currencies, so the parts sum to the two payment inputs.
            keyMax.cPaymentInternal = (keyMax.cPaymentInternal - RoundedSumInternal) + cPaymentInternal;
            keyMax.cPayment = (keyMax.cPayment - RoundedSumExternal) + cPayment;
            // Removes, from the end, parts whose internal amount is zero. Unlike the cash discount
            // splits, the external amount is not checked.
            for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
            {
                key = (OpenItemPaymentSplit)collection[lIndex];
                if (key.cPaymentInternal == 0M)
                {
                    collection.Remove(lIndex);
                }
            }
            return collection;
        }

        /// <summary>
        /// Computes the tax contained in an internal payment on a customer open item. It splits the
        /// payment by tax key and applies Tax.gcGetTaxValue2 to each part with a positive key. Each
        /// result is rounded in the internal currency before summing. A missing open item makes the
        /// customer lookup default to 0 for the split call.
        /// </summary>
        public static decimal gcGetOpenItemCustTaxSum(ClientInfo oClientInfo, int lOpenItemID, decimal cPaymentAmountInternal)
        {
            Sys.Tools.Collection colSplits = mcolGetOpenItemPaymentSplitCust(oClientInfo, lOpenItemID, DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID, 0, wfEnumDataSources.wfDataSourceClient), cPaymentAmountInternal);
            decimal cTax = 0M;
            // Passes -1 as the period to gsCurrUnitInternal, whereas the split methods pass the
            // position's booking period.
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);
            decimal cTaxSum = 0M;
            foreach (OpenItemPaymentSplit split in colSplits)
            {
                cTax = 0M;
                int lTaxKey = split.lTaxKey;
                // Parts with a tax key of 0 or below add nothing to the sum.
                if (lTaxKey > 0)
                {
                    cTax = Sys.Main.Tax.gcGetTaxValue2(oClientInfo, lTaxKey, split.cPaymentInternal, false);
                    // Rounds each part before adding, so the sum can differ from rounding the
                    // total tax once.
                    cTax = Currencies.gcCurrRound(oClientInfo, cTax, sCurrUnitInternal);
                    cTaxSum = (cTaxSum + cTax);
                }
            }
            return cTaxSum;
        }

        /// <summary>
        /// Calls method <see cref="M:dorrador.TalsaLor.Accounting.Main.BasicFunctions.mcolGetOpenItemPaymentSplitSupp(dorrador.Sys.Data.ClientInfo,System.Int32,System.Int32,System.Decimal,System.Decimal)">mcolGetOpenItemPaymentSplitSupp</see> with parameter by <c>cPayment = 0</c>.
        /// </summary>
        /// <param name="oClientInfo">The  <see cref="T:dorrador.Sys.Data.ClientInfo"/> object of current application instance.</param>
        /// <param name="lOpenItemID">ID of open item.</param>
        /// <param name="lSupplierID">The supplier ID of the open item.</param>
        /// <param name="cPaymentInternal">The internal payment amount of the open item.</param>
        /// <returns>Collection of <see cref="T:dorrador.TalsaLor.Accounting.Main.OpenItemPaymentSplit">OpenItemPaymentSplit</see> objects.</returns>
        public static Collection mcolGetOpenItemPaymentSplitSupp(ClientInfo oClientInfo, int lOpenItemID, int lSupplierID, decimal cPaymentInternal)
        {
            // Passes 0 as the document-currency payment, so every part's cPayment stays 0.
            return mcolGetOpenItemPaymentSplitSupp(oClientInfo, lOpenItemID, lSupplierID, cPaymentInternal, 0);
        }

        /// <summary>
        /// Splits the internal and external payment amounts of an open item by tax key.
        /// </summary>
        /// <param name="oClientInfo">The  <see cref="T:dorrador.Sys.Data.ClientInfo"/> object of current application instance.</param>
        /// <param name="lOpenItemID">ID of open item.</param>
        /// <param name="lSupplierID">The supplier ID of the open item.</param>
        /// <param name="cPaymentInternal">The internal payment amount of the open item.</param>
        /// <param name="cPayment">The external payment amount of the open item.</param>
        /// <returns>Collection of <see cref="T:dorrador.TalsaLor.Accounting.Main.OpenItemPaymentSplit">OpenItemPaymentSplit</see> objects.</returns>
        public static Collection mcolGetOpenItemPaymentSplitSupp(ClientInfo oClientInfo, int lOpenItemID, int lSupplierID, decimal cPaymentInternal, decimal cPayment)
        {
            // Supplier version of the payment split. It has no cash discount amounts, reads the
            // position without an empty-currency check, and continues into the queries when the
            // position lookup returns -2.
            Sys.Tools.Collection collection = new Sys.Tools.Collection();
            OpenItemPaymentSplit split;
            // -2 means the open item is missing, and -1 means mixed tax keys that need the
            // position's split rows.
            int lID = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID + " AND SupplierID=" + lSupplierID.ToString(), -2, wfEnumDataSources.wfDataSourceClient);
            if (lID == -2)
            {
                return collection;
            }
            // Single tax key: one part carries both payment amounts unchanged.
            if (lID != -1)
            {
                split = new OpenItemPaymentSplit();
                split.lTaxKey = lID;
                split.cPaymentInternal = cPaymentInternal;
                split.cPayment = cPayment;
                collection.Add(split, "", -1, -1);
                return collection;
            }
            OpenItemPaymentSplit key = null;
            bool bFound;
            decimal PaymentSum = 0M;
            decimal RoundedSumInternal = 0M;
            decimal PaymentSumExternal = 0M;
            decimal RoundedSumExternal = 0M;
            OpenItemPaymentSplit keyMax = null;
            // Looked up only for mixed keys. 0 returns an empty collection, while the -2 default
            // continues to the queries with PosID=-2.
            int lSessionPosID = DataMethods.glGetDBValue(oClientInfo, "BookingID", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID + " AND SupplierID=" + lSupplierID.ToString() + " AND BookingSource=1", -2, wfEnumDataSources.wfDataSourceClient);
            if (lSessionPosID == 0)
            {
                return collection;
            }
            // Currency, booking period and BookingSplitNet are read directly. An empty currency is
            // passed on to the rounding as it is.
            string sCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBookingSessionPos", "PosID=" + lSessionPosID, "", wfEnumDataSources.wfDataSourceClient);
            int lPeriod = DataMethods.glGetDBValue(oClientInfo, "BookingPeriod", "tdBookingSessionPos", "PosID=" + lSessionPosID, 0, wfEnumDataSources.wfDataSourceClient);
            bool SplitNet = DataMethods.gbGetDBValue(oClientInfo, "BookingSplitNet", "tdBookingSessionPos", "PosID=" + lSessionPosID, false, wfEnumDataSources.wfDataSourceClient);
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
            Recordset recordset = DataMethods.grsGetDBRecordset(oClientInfo, "BookingAmount,BookingAmountInternal,TaxKey,TaxAmount,TaxAmountInternal", "tdBookingSessionPosSplit", "SessionPosID=" + lSessionPosID, "", "", wfEnumDataSources.wfDataSourceClient);
            // Merges split rows by tax key and accumulates net amounts as weights.
            while (!recordset.EOF)
            {
                bFound = false;
                foreach (OpenItemPaymentSplit oItem in collection)
                {
                    if (oItem.lTaxKey == recordset["TaxKey"].lValue)
                    {
                        bFound = true;
                        key = oItem;
                        break;
                    }
                }
                if (bFound)
                {
                    split = key;
                }
                else
                {
                    split = new OpenItemPaymentSplit();
                    split.lTaxKey = recordset["TaxKey"].lValue;
                    collection.Add(split, "", -1, -1);
                }
                split.cPaymentInternal += recordset["BookingAmountInternal"].cValue;
                split.cPayment += recordset["BookingAmount"].cValue;
                PaymentSum += recordset["BookingAmountInternal"].cValue;
                PaymentSumExternal += recordset["BookingAmount"].cValue;
                // With BookingSplitNet set, tax amounts are added as well, so weights become gross
                // amounts.
                if (SplitNet)
                {
                    split.cPaymentInternal += recordset["TaxAmountInternal"].cValue;
                    split.cPayment += recordset["TaxAmount"].cValue;
                    PaymentSum += recordset["TaxAmountInternal"].cValue;
                    PaymentSumExternal += recordset["TaxAmount"].cValue;
                }
                recordset.MoveNext();
            }
            // If either total is zero, there is no proration and the result is empty.
            if ((PaymentSum == 0M) || (PaymentSumExternal == 0M))
            {
                return new Sys.Tools.Collection();
            }
            // Prorates each part against its currency's total and rounds it in that currency.
            foreach (OpenItemPaymentSplit oItem in collection)
            {
                if (keyMax == null)
                {
                    keyMax = oItem;
                }
                oItem.cPaymentInternal = (oItem.cPaymentInternal * cPaymentInternal) / PaymentSum;
                oItem.cPaymentInternal = Currencies.gcCurrRound(oClientInfo, oItem.cPaymentInternal, sCurrUnitInternal);
                RoundedSumInternal += oItem.cPaymentInternal;
                oItem.cPayment = (oItem.cPayment * cPayment) / PaymentSumExternal;
                oItem.cPayment = Currencies.gcCurrRound(oClientInfo, oItem.cPayment, sCurrUnit);
                RoundedSumExternal += oItem.cPayment;
                if (oItem.cPaymentInternal > keyMax.cPaymentInternal)
                {
                    keyMax = oItem;
                }
            }
            // The part with the largest internal amount takes the rounding remainder in both
            // currencies.
            keyMax.cPaymentInternal = (keyMax.cPaymentInternal - RoundedSumInternal) + cPaymentInternal;
            keyMax.cPayment = (keyMax.cPayment - RoundedSumExternal) + cPayment;
            // Removes, from the end, parts whose internal amount is zero.
            for (int lIndex = collection.Count() - 1; lIndex >= 0; lIndex += -1)
            {
                key = (OpenItemPaymentSplit)collection[lIndex];
                if (key.cPaymentInternal == 0M)
                {
                    collection.Remove(lIndex);
                }
            }
            return collection;
        }

        /// <summary>
        /// Supplier counterpart of gcGetOpenItemCustTaxSum. It finds the supplier of the open item
        /// (default 0), splits the internal payment by tax key, and sums the per-part tax.
        /// </summary>
        public static decimal gcGetOpenItemSuppTaxSum(ClientInfo oClientInfo, int lOpenItemID, decimal cPaymentAmountInternal)
        {
            Sys.Tools.Collection colSplits = mcolGetOpenItemPaymentSplitSupp(oClientInfo, lOpenItemID, DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID, 0, wfEnumDataSources.wfDataSourceClient), cPaymentAmountInternal);
            decimal cTax = 0M;
            // Takes the internal currency for period -1, as the customer version does, independent
            // of the posting's period.
            string sCurrUnitInternal = Currencies.gsCurrUnitInternal(oClientInfo, -1);
            decimal cTaxSum = 0M;
            foreach (OpenItemPaymentSplit split in colSplits)
            {
                cTax = 0M;
                int lTaxKey = split.lTaxKey;
                // Only parts with a positive tax key contribute tax.
                if (lTaxKey > 0)
                {
                    cTax = Sys.Main.Tax.gcGetTaxValue2(oClientInfo, lTaxKey, split.cPaymentInternal, false);
                    // Each part's tax is rounded before it is added to the sum.
                    cTax = Currencies.gcCurrRound(oClientInfo, cTax, sCurrUnitInternal);
                    cTaxSum = (cTaxSum + cTax);
                }
            }
            return cTaxSum;
        }
    }
}
