/*
 * Runs a depreciation posting batch over assets for one accounting period, driven by a host that
 * calls the IServerProcess methods in sequence. bOpenServerProcess validates the
 * "period;corrective" parameter string, creates a booking batch, resets the per-client counters
 * and stores the batch ID as a client value. bOpenBatch copies that ID onto the batch parameter
 * object. bGetItemList selects the asset IDs, and bProcessItem posts each asset's accrual plus any
 * correction lines. bCloseServerProcess runs pool depreciation at accrual-year end and publishes a
 * summary, while gGetAssetsMissingAccrualBookings separately estimates which assets still lack an
 * accrual for the preceding period.
 */
using System;
using System.Collections.Generic;
using System.Text;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>
    /// Keeps no instance fields, so all state between the host's calls travels through client
    /// values (counters, batch ID, summary text) and the DynamicObject passed to bOpenBatch and
    /// bProcessItem.
    /// </summary>
    public class AssetBookingAccrual : IServerProcess
    {
        #region IServerProcess Members

        /// <summary>
        /// Dieser Methode wird die dynamische ID des Objektes (bei komplexen Aufgaben) übergeben 
        /// am liebsten sollte hier übergeben werden, welche Datensätze verarbeitet werden sollen. 
        /// Wird der Aufruf z.B. von einem Assistenten aus übermittelt, so wird die Methode
        /// mit der DynID aufgerufen, die im Assistenten durch eine Veränderung der DynID
        /// verändert wurde. Sollen im Zuge dieser Aktionen z.B. Änderungen in einer zugehörigen
        /// Tabelle vorgenommen werden, so ist ein Auslesen und Blättern im Recordset erlaubt.
        /// Nach Aufruf dieser Methode wird die "bProcessItem"-Methode für jedes in der rsItemList
        /// vorhandene Nummer(ID) aufgerufen.
        /// </summary>
        /// <param name="sParams">optionale Parameter, die auch im ProcessItem zugänglich sind</param>
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // sParams is expected as "period;corrective"; both this method and bGetItemList read
            // index 0 as the period number and index 1 as the corrective flag.
            var sSplittedParams = StringFunctions.Split(sParams, ";");

            int lPeriod = DataTypeFunctions.glCInt(sSplittedParams[0]);
            // glCInt yields 0 for a missing or non-numeric period, so zero is treated as a
            // malformed parameter string.
            if (lPeriod == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe."));
                return false;
            }

            // The checks run in a fixed order (exists, not locked, not closed), and each failure
            // adds a translated error and aborts before any batch is created.
            if (!Period.gbPeriodExists(oClientInfo, lPeriod))
            {
                string s = "Die Buchungsperiode \"" + lPeriod.ToString() + "\" existiert nicht. " +
                           StringFunctions.vbCrLf() + "Bitte legen Sie zunächst die entsprechenden Buchungsperioden an.";
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, s));
                return false;
            }

            if (Period.gbPeriodLocked(oClientInfo, lPeriod))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode ist gesperrt."));
                return false;
            }

            if (Period.gbPeriodClosed(oClientInfo, lPeriod))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode ist bereits abgeschlossen."));
                return false;
            }

            // A journal for depreciation bookings must be configured as a general property; 0
            // means it is not set.
            int lJournalID = GeneralProperties.glGetGeneralProperty(oClientInfo, "AssetBookingJournalID");
            if (lJournalID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte konfigurieren Sie das Buchungsjournal für die Abschreibung."));
                return false;
            }

            // The corrective flag changes which general properties the validator requires, so it
            // is parsed before validation rather than later.
            bool bCorrectiveBookingValue = DataTypeFunctions.gbCBool(sSplittedParams[1]);
            string sError = AssetAccrualFunctions.fsValidateAccrualGeneralProperties(oClientInfo, lPeriod, bCorrectiveBookingValue);
            if (!string.IsNullOrEmpty(sError))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, sError));
                return false;
            }

            // The batch is created only after every check has passed, so a failed validation
            // leaves no empty batch behind; a returned ID of 0 means creation failed, and the
            // errors are expected to come from the callee.
            int lAssetBookingBatchID = AssetFunctions.glCreateAssetBookingBatch(oClientInfo, sParams);
            if (lAssetBookingBatchID == 0)
                return false;

            // The three counters are reset per run so that the summary built in
            // bCloseServerProcess reflects only this run; bProcessItem increments the invalid
            // counter through AssetFunctions.IncreaseClientValue.
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingAccrual_BookingOK", 0);
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingAccrual_BookingInvalid", 0);
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingAccrual_BookingErr", 0);
            // die im vorigen Schritt erstellte AssetBookingBatchID wird diesem globalen Objekt als Wert mitgegeben 
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingAccrual_AssetBookingBatchID", lAssetBookingBatchID);
            return true;
        }

        /// <summary>
        /// erstellt ein sog. Objekt-Batch
        /// Wird für den Aufruf ein Batch benötigt, so kann dies in dieser Methode erledigt werden.
        /// Das Batch wird dann normalerweise noch um die Properties des mitgegebenen "DynamicObject"-Objektes
        /// erweitert. Dabei ist aber auch ein Überschreiben von Werten möglich
        /// </summary>
        /// <param name="sParams">die mitgegebenen Parameter aus der "Konfigurationszeile"</param>
        /// <param name="oParams">die mitgegebene dynamische ID aus dem Assistenten und Parameterobjekt (Konfigurationszeile) </param>
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // Reads the batch ID stored at the end of bOpenServerProcess; 0 means that step did
            // not run or did not succeed, so the batch is refused.
            int lAssetBookingBatchID = ClientValues.glGetClientValue(oClientInfo, "AssetBookingAccrual_AssetBookingBatchID");
            if (lAssetBookingBatchID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen des Buchungs-Batchobjektes."));
                return false;
            }

            // die im vorigen Schritt erstellte Buchungs-Batch-ID wird diesem Batch-Objekt als Wert mitgegeben 
            oParams.set_Prop("AssetBookingBatchID", lAssetBookingBatchID);
            return true;
        }

        /// <summary>
        /// In dieser Methode werden die einzelnen IDs bestimmt, mit denen im Weiteren die "bProcessItem" 
        /// aufgerufen wird. Da-für können auch Tabellen aufgesucht bzw. Recordsets erzeugt werden.
        /// </summary>
        /// <param name="sParams">die mitgegebenen Parameter aus der Aufrufzeile</param>
        /// <param name="sItemList">die Itemliste muss in dieser Methode gefüllt werden</param>
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            // Re-parses the same "period;corrective" string because the host passes only sParams
            // here and no state is kept on the instance.
            var sSplittedParams = StringFunctions.Split(sParams, ";");

            int lPeriod = DataTypeFunctions.glCInt(sSplittedParams[0]);
            bool bCorrectiveBookingValue = DataTypeFunctions.gbCBool(sSplittedParams[1]);

            // ermittelt alle Anlagen für deren angegebene Periode eine Abschreibung-Buchung durchgeführt werden muss
            FastRecordset frs = AssetAccrualFunctions.gfrsGetAccrualAssets(oClientInfo, lPeriod, bCorrectiveBookingValue);
            FastString fs = new FastString();

            // Itemliste aufbauen 
            bool bAppendFirst = false;
            while (!frs.EOF)
            {
                if (bAppendFirst) fs.bAppend(";");
                bAppendFirst = fs.bAppend(frs[0].lValue);
                frs.MoveNext();
            }

            sItemList = fs.sString;
            return true;
        }


        /// <summary>
        /// Die einzelnen Items werden jeweils in dieser Methode verarbeitet
        /// </summary>
        /// <param name="sParams">die mitgegebenen Parameter aus der Konfigurationszeile</param>
        /// <param name="oParams">das mitgegebene Parameter-Objekt (bei Aufruf aus dem Assistenten beinhaltet dieses Objekt die dynamische ID)</param>
        /// <param name="sItemID">das zu verarbeitende Item</param>
        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            // The batch ID normally arrives through oParams from bOpenBatch; if it is absent, a
            // new batch is created from sParams so that the item can still be posted.
            int lAssetBookingBatchID = oParams.get_lProp("AssetBookingBatchID", 0);
            if (lAssetBookingBatchID == 0)
                lAssetBookingBatchID = AssetFunctions.glCreateAssetBookingBatch(oClientInfo, sParams);
            if (lAssetBookingBatchID == 0)
                return false;

            // sItemID is one entry of the list built in bGetItemList; an asset that cannot be
            // found returns false, while business-rule rejections below return true.
            int lAssetID = DataTypeFunctions.glCInt(sItemID);
            Recordset rsAsset = AssetAccrualFunctions.rsGetAssetData(oClientInfo, lAssetID);
            if (rsAsset.EOF)
                return false;

            string sAssetNumber = rsAsset["AssetNumber"].sValue;

            // Das Anlagenkonto prüfen
            int lAssetAccountID = rsAsset["AccountID"].lValue;
            // An asset without an account is logged, counted as invalid and recorded against the
            // batch, then returns true so that the run continues with the next item.
            if (lAssetAccountID == 0)
            {
                string s = Dictionary.gsTranslate(oClientInfo, "Das Anlagenkonto des Anlagegutes mit der Nummer $1 ist ungültig.");
                s = StringFunctions.Replace(s, "$1", sAssetNumber, true);
                oClientInfo.LogSysEvent(s, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingAccrual_BookingInvalid");
                AssetFunctions.mInvalidBooking(oClientInfo, lAssetBookingBatchID, lAssetID, Dictionary.gsTranslate(oClientInfo, "Das Anlagenkonto ist ungültig."));
                return true;
            }

            int lAccrualType = rsAsset["AccrualType"].lValue;
            int lBookingInterval = rsAsset["BookingInterval"].lValue;
            // The period is the first part of sParams ("period;corrective"), as in bOpenServerProcess.
            int lPeriod = DataTypeFunctions.glCInt(sParams.Split(';')[0]);

            // An asset whose depreciation starts after the date derived from the period (flag
            // false) is skipped silently: no booking is made and no counter changes.
            DateTime dtDepreciationStart = rsAsset["DepreciationStart"].dtValue;
            if (dtDepreciationStart > Period.gdtPeriod2Date(oClientInfo, lPeriod, false))
            {
                // Anlage wurde noch nicht genutzt
                return true;
            }

            // Wechsel von der degressiven zur linearen Abschreibung prüfen
            if (lAccrualType == (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeDeclining)
            {
                DateTime dtChangeDate = rsAsset["AccrualVariantChangeDate"].dtValue;
                string sLinearVarName = rsAsset["LinearVariantName"].sValue;
                // All three conditions must hold: no change date recorded yet, a linear variant
                // name set on the asset, and an existing linear variant row with that name and the
                // asset's booking interval.
                if (dtChangeDate == DataTypeFunctions.dtNull
                    && !string.IsNullOrEmpty(sLinearVarName)
                    && DataMethods.gbDBExists(oClientInfo, "1", "tdAssetAccrualVariants",
                        "AccrualType=" + ((long)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeLinear).ToString()
                        + " AND AssetAccrualVariantName=" + sLinearVarName.gs2Sql()
                        + " AND BookingInterval=" + lBookingInterval.ToString(), wfEnumDataSources.wfDataSourceClient))
                {
                    // The switch is considered every period for interval 0 (commented below as
                    // yearly) but for interval 1 only in the first period of the accrual year;
                    // other intervals never switch here.
                    if (lBookingInterval == 0 || (lBookingInterval == 1 && AssetAccrualDateFunctions.gbPeriodAccrualYearFirstPeriod(oClientInfo, lPeriod)))
                    {
                        DateTime dtPurchaseDate = rsAsset["PurchaseDate"].dtValue;
                        string sLinearVariantName = rsAsset["LinearVariantName"].sValue;
                        bool bUpdate = false;
                        // The change date is first calculated from the percental lifetime, the
                        // lifetime and the purchase date; a null result means no fixed date can be
                        // derived, and the amounts are compared instead.
                        DateTime dtValidAccrualChangeDate = AssetAccrualDateFunctions.gdtCalcChangeDate(oClientInfo, rsAsset["LifetimePercental"].cValue
                            , rsAsset["Lifetime"].lValue, dtPurchaseDate);
                        if (dtValidAccrualChangeDate == DataTypeFunctions.dtNull)
                        {
                            // Switches when the linear amount for this period is at least the
                            // declining amount. The change date then comes from the period, with
                            // flag true, and for the yearly interval it is moved back to the start
                            // of the accounting year.
                            decimal cDecValue = AssetAccrualFunctions.gcCalcDecliningAccrualValue(oClientInfo, lAssetID, lPeriod, decimal.Zero, false);
                            decimal cLinValue = AssetAccrualFunctions.gcCalcLinearAccrualValue(oClientInfo, lAssetID, lPeriod, false);
                            bUpdate = cLinValue >= cDecValue;
                            if (bUpdate)
                            {
                                dtValidAccrualChangeDate = Period.gdtPeriod2Date(oClientInfo, lPeriod, true);
                                if (lBookingInterval == 0) // Buchungsinterval jährlich
                                    dtValidAccrualChangeDate = AssetAccrualDateFunctions.gdtGetAccountingYearStartDate(oClientInfo, dtValidAccrualChangeDate);
                            }
                        }
                        else if (dtValidAccrualChangeDate.Year.ToString() == lPeriod.ToString().Substring(0, 4))
                        {
                            bUpdate = true;
                        }

                        if (bUpdate)
                        {
                            if (dtValidAccrualChangeDate != DateTime.MinValue)
                            {
                                // The change date is never placed before the purchase date.
                                if (dtValidAccrualChangeDate < dtPurchaseDate)
                                    dtValidAccrualChangeDate = dtPurchaseDate;
                                string sWhere = "AssetID=" + lAssetID.ToString();
                                sWhere = sWhere.gsClauseAnd("BookingType=" + ((long)wfEnumAssetBookingType.wfBookingTypeAccrual).ToString());
                                sWhere = sWhere.gsClauseAnd("BookingDate>=" + dtValidAccrualChangeDate.gs2Sql());
                                // The switch is skipped if an accrual booking already exists on or
                                // after the change date, because applying it retroactively would
                                // conflict with posted bookings.
                                if (!DataMethods.gbDBExists(oClientInfo, "AssetBookingID", "tdAssetBookings", sWhere, wfEnumDataSources.wfDataSourceClient))
                                {
                                    // The in-memory record and lAccrualType are updated and the
                                    // change is logged only when exactly one row was updated, so a
                                    // failed update leaves the asset declining for this run.
                                    if (DataMethods2.glDBUpdate(oClientInfo, "tdAssets", "AccrualVariantChangeDate=" + dtValidAccrualChangeDate.gs2Sql()
                                        + ",AssetAccrualVariantName=" + sLinearVariantName.gs2Sql(), "AssetID=" + lAssetID.ToString()) == 1)
                                    {
                                        rsAsset["AssetAccrualVariantName"].Value = sLinearVariantName;
                                        rsAsset["AccrualType"].Value = (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeLinear;
                                        lAccrualType = (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeLinear;
                                        Base.Updates.General.ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Assets", lAssetID.ToString(), "",
                                        Dictionary.gsTranslate(oClientInfo, "Lineare Abschreibung ab"), "", dtValidAccrualChangeDate.ToShortDateString());
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Abschreibungsvariante ist gültig
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "ValidateAccrualVariants", false))
            {
                if (!AssetAccrualFunctions.fbValidateAccrualVariant(oClientInfo, lAssetID))
                {
                    string s = Dictionary.gsTranslate(oClientInfo, "Die Abschreibungsvariante des Anlagegutes mit der Nummer $1 ist ungültig.");
                    s = StringFunctions.Replace(s, "$1", sAssetNumber, true);
                    oClientInfo.LogSysEvent(s, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingAccrual_BookingInvalid");
                    AssetFunctions.mInvalidBooking(oClientInfo, lAssetBookingBatchID, lAssetID, Dictionary.gsTranslate(oClientInfo, "Die Abschreibungsvariante ist ungültig."));
                    return true;
                }
            }

            // Pool assets only register with the pool here and return that result; no individual
            // booking or correction is created for them.
            switch (lAccrualType)
            {
                case (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypePool:
                    // Wird am Ende des Abschreibungslaufs einmalig verarbeitet.
                    return AssetAccrualFunctions.fbAddAssetToPool(oClientInfo, lAssetBookingBatchID, lPeriod, lAssetID);
            }

            // Abschreibung berechnen
            decimal cAssetAccrual = AssetAccrualFunctions.fcCalcAssetAccrual(oClientInfo, lAssetID, lPeriod, lAccrualType);

            // ohne Abschreibung kann es auch keine Abschreibungskorrektur geben
            if (cAssetAccrual == decimal.Zero)
                return true;

            // Corrections need a purchase date and a positive lifetime, since both enter the
            // pro-rata divisors. Without them only the main accrual booking at the end is posted;
            // lifetime is stored in years and converted to months.
            DateTime dtPurchaseDateVar = rsAsset["PurchaseDate"].dtValue;
            int lLifetimeInMonths = rsAsset["Lifetime"].lValue * 12;
            if (dtPurchaseDateVar > DateTime.MinValue && lLifetimeInMonths > 0)
            {
                if (lAccrualType == (long)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeLinear)
                {
                    // Each row is an earlier booking of the asset as returned for this period;
                    // rows with a zero amount are skipped, and each qualifying row can produce one
                    // separate correction line.
                    Recordset rs = AssetAccrualFunctions.rsGetAssetAccrualData(oClientInfo, lAssetID, lPeriod);
                    string sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

                    // Die Abschreibungsbetragskorrektur geschieht jetzt in einer extra Buchung
                    while (!rs.EOF)
                    {
                        decimal cBookAmount = rs["BookingAmount"].cValue;
                        if (cBookAmount != decimal.Zero)
                        {
                            DateTime dtBookingDate = rs["BookingDate"].dtValue;
                            int lBookingPeriod = rs["BookingPeriod"].lValue;
                            int lAttribType = rs["AttributionType"].lValue;
                            // die vorjahres Zwischenbuchungen fließen in die Neuberechnung mit ein. Ausklammern
                            // hier werden die Jahresabschreibungsbuchungen, sowie ggf. die Zwischenbuchungen im lfd. Jahr geholt
                            if ((lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalYear
                                && (dtBookingDate.Year > dtPurchaseDateVar.Year
                                && String.Equals(lPeriod.ToString().Substring(0, 4), dtBookingDate.Year.ToString(), StringComparison.OrdinalIgnoreCase)))
                            || (lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth
                                && lBookingPeriod == lPeriod))
                            {
                                // Abschreibungsbetragskorrektur (nur übernehmen, falls ungleich 0)
                                decimal cBookAmountCorrection;
                                cBookAmountCorrection = 0;
                                // Attribution type A spreads the amount over the whole lifetime
                                // from the purchase date. Example: amount 1200, lifetime 5 years =
                                // 60 months, 3 months from purchase to booking: 3 × round(1200 /
                                // 60) = 3 × 20 = 60.
                                if (lAttribType == (int)wfAttributionType.A)
                                {
                                    int lPeriodDiff = (int)DataTypeFunctions.DateDiff("m", dtPurchaseDateVar, dtBookingDate);
                                    if (lPeriodDiff > 0)
                                    {
                                        cBookAmountCorrection = lPeriodDiff * Currencies.gcCurrRound(oClientInfo, (cBookAmount / lLifetimeInMonths), sCurrUnit);
                                    }
                                }
                                else
                                {
                                    // Other attribution types are corrected only for the monthly
                                    // interval, only for rows after the first one in the
                                    // recordset, and only for increasing bookings.
                                    if (lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth
                                        && rs.AbsolutePosition > 0
                                        && rs["BookingDirection"].lValue == (int)wfBookingDirection.Increase)
                                    {
                                        DateTime dtDiffDate;
                                        // Months are counted from January 1 of the booking year
                                        // when the booking falls in a later year than the
                                        // purchase, otherwise from the purchase date.
                                        if (dtBookingDate.Year > dtPurchaseDateVar.Year)
                                        {
                                            dtDiffDate = new DateTime(dtBookingDate.Year, 1, 1);
                                        }
                                        else
                                        {
                                            dtDiffDate = dtPurchaseDateVar;
                                        }

                                        int lPeriodDiff = (int)DataTypeFunctions.DateDiff("m", dtDiffDate, dtBookingDate);
                                        if (lPeriodDiff > 0)
                                        {
                                            int lLifeTime = lLifetimeInMonths;
                                            // bei gekauften Anlagen, die nicht mit den Einkaufsdatum laufen:
                                            // Zeitraum von Einkauf bis 1.Januar abziehen
                                            if (dtDiffDate > dtPurchaseDateVar)
                                            {
                                                lLifeTime -= (int)DataTypeFunctions.DateDiff("m", dtPurchaseDateVar, dtDiffDate);
                                            }

                                            // Guards the division once the elapsed months have
                                            // used up the lifetime.
                                            if (lLifeTime > 0)
                                            {
                                                cBookAmountCorrection = lPeriodDiff * Currencies.gcCurrRound(oClientInfo, (cBookAmount / lLifeTime), sCurrUnit);
                                            }
                                        }
                                    }
                                }

                                if (cBookAmountCorrection != decimal.Zero)
                                {
                                    // Primanota-21836: Abschreibungsbetragskorrektur erfolgt auf separate Kontierungszeile
                                    AssetBookingPos oAssetBookingPosCorrection = mGetAssetBookingPos(oClientInfo, rsAsset, lPeriod, lAssetBookingBatchID, (int)wfEnumAssetBookingType.wfBookingTypeAccrualCorrection);
                                    // The position is built for a positive amount. A negative
                                    // correction is made positive, its type is changed to maintain
                                    // and the asset and accrual accounts are swapped, which
                                    // reverses the debit and credit set by mGetAssetBookingPos.
                                    if (cBookAmountCorrection < decimal.Zero)
                                    {
                                        cBookAmountCorrection = -cBookAmountCorrection;
                                        oAssetBookingPosCorrection.oMember.set_Prop("BookingType", (int)wfEnumAssetBookingType.wfBookingTypeAccrualMaintain);
                                        oAssetBookingPosCorrection.oMember.set_Prop("DebitAccount", rsAsset["AssetAccountID"].lValue);
                                        oAssetBookingPosCorrection.oMember.set_Prop("CreditAccount", rsAsset["AccrualAccountID"].lValue);
                                    }
                                    oAssetBookingPosCorrection.oMember.set_Prop("BookingText", String.Format(Dictionary.gsTranslate(oClientInfo, "Abschreibungskorrektur (Belegnummer {0}). Anlage {1}"), rs["DocumentNumber"].sValue, sAssetNumber));
                                    oAssetBookingPosCorrection.oMember.set_Prop("PosDate", rs["PosDate"].dtValue);
                                    oAssetBookingPosCorrection.oMember.set_Prop("BookingAmount", DataTypeFunctions.gsCStr(cBookAmountCorrection));
                                    // Each correction is posted right away as its own position in
                                    // the same batch, before the main accrual booking.
                                    oAssetBookingPosCorrection.bProcessItem(oClientInfo);
                                }
                            }
                        }
                        rs.MoveNext();
                    }
                }
                else
                {
                    // Declining monthly assets use another correction that looks at all bookings
                    // of the period's year; the bounds are built by suffixing the first four
                    // characters of the period, so a period starting with 2024 gives 2024000 to
                    // 2024999.
                    if (lAccrualType == (long)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeDeclining
                        && lBookingInterval == (int)wfEnumAssetAccrualInterval.wfAssetAccrualIntervalMonth)
                    {
                        string sYear = StringFunctions.Left(lPeriod.ToString(), 4);
                        int lStartPeriod = DataTypeFunctions.glCInt(sYear + "000");
                        int lEndPeriod = DataTypeFunctions.glCInt(sYear + "999");
                        Recordset rs = AssetAccrualFunctions.rsGetAssetAccrualData(oClientInfo, lAssetID, lStartPeriod, lEndPeriod);
                        string sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);
                        while (!rs.EOF)
                        {
                            decimal cBookAmount = rs["BookingAmount"].cValue;
                            if (cBookAmount != decimal.Zero)
                            {
                                DateTime dtBookingDate = rs["BookingDate"].dtValue;
                                int lBookingPeriod = rs["BookingPeriod"].lValue;
                                // Only rows booked in the current period produce a correction; the
                                // other rows of the year are read but skipped.
                                if (lBookingPeriod == lPeriod)
                                {
                                    DateTime dtDiffDate;
                                    if (dtBookingDate.Year > dtPurchaseDateVar.Year)
                                    {
                                        dtDiffDate = new DateTime(dtBookingDate.Year, 1, 1);
                                    }
                                    else
                                    {
                                        dtDiffDate = dtPurchaseDateVar;
                                    }
                                    int lPeriodDiff = (int)DataTypeFunctions.DateDiff("m", dtDiffDate, dtBookingDate);
                                    if (lPeriodDiff > 0)
                                    {
                                        decimal cBookAmountCorrection;
                                        cBookAmountCorrection = 0;
                                        // Counts the accrual bookings of this asset strictly
                                        // between the year bounds, so the bounds themselves are
                                        // excluded.
                                        int lPeriodCount = DataMethods.glGetDBCount(oClientInfo, "tdAssetBookings", "BookingType=" + ((long)wfEnumAssetBookingType.wfBookingTypeAccrual).ToString()
                                          + " AND AssetID=" + lAssetID.ToString() + " AND BookingPeriod>" + sYear + "000 AND BookingPeriod<" + sYear + "999", "*", wfEnumDataSources.wfDataSourceClient);
                                        if (lPeriodCount > 0)
                                        {
                                            decimal cLifetimePercent = AssetAccrualFunctions.gcGetRealLifetimePercental(oClientInfo, lAssetID, rsAsset["LifetimePercental"].cValue);
                                            // Amount × booked periods × rate / 100 / 12, rounded
                                            // in the period's currency unit. Example: 1000 × 3 ×
                                            // 20 / 100 / 12 = 50. The rate comes from
                                            // gcGetRealLifetimePercental, not directly from the
                                            // asset field.
                                            cBookAmountCorrection = Currencies.gcCurrRound(oClientInfo, cBookAmount * lPeriodCount * cLifetimePercent / 100 / 12, sCurrUnit);
                                        }
                                        if (cBookAmountCorrection != decimal.Zero)
                                        {
                                            // Primanota-21836: Abschreibungsbetragskorrektur erfolgt auf separate Kontierungszeile
                                            AssetBookingPos oAssetBookingPosCorrection = mGetAssetBookingPos(oClientInfo, rsAsset, lPeriod, lAssetBookingBatchID, (int)wfEnumAssetBookingType.wfBookingTypeAccrualCorrection);
                                            if (cBookAmountCorrection < decimal.Zero)
                                            {
                                                cBookAmountCorrection = -cBookAmountCorrection;
                                                oAssetBookingPosCorrection.oMember.set_Prop("BookingType", (int)wfEnumAssetBookingType.wfBookingTypeAccrualMaintain);
                                                oAssetBookingPosCorrection.oMember.set_Prop("DebitAccount", rsAsset["AssetAccountID"].lValue);
                                                oAssetBookingPosCorrection.oMember.set_Prop("CreditAccount", rsAsset["AccrualAccountID"].lValue);
                                            }
                                            oAssetBookingPosCorrection.oMember.set_Prop("BookingText", String.Format(Dictionary.gsTranslate(oClientInfo, "Abschreibungskorrektur (Belegnummer {0}). Anlage {1}"), rs["DocumentNumber"].sValue, sAssetNumber));
                                            oAssetBookingPosCorrection.oMember.set_Prop("PosDate", rs["PosDate"].dtValue);
                                            oAssetBookingPosCorrection.oMember.set_Prop("BookingAmount", DataTypeFunctions.gsCStr(cBookAmountCorrection));
                                            oAssetBookingPosCorrection.bProcessItem(oClientInfo);
                                        }

                                    }
                                }
                            }
                            rs.MoveNext();
                        }
                    }
                }
            }

            // The main accrual is posted last with the amount calculated before the corrections,
            // which are not deducted from it.
            AssetBookingPos oAssetBookingPos = mGetAssetBookingPos(oClientInfo, rsAsset, lPeriod, lAssetBookingBatchID, (int)wfEnumAssetBookingType.wfBookingTypeAccrual);
            oAssetBookingPos.oMember.set_Prop("BookingText", String.Format(Dictionary.gsTranslate(oClientInfo, "Abschreibungsbuchung laut Abschreibungsvariante. Anlage {0}"),
                                                                        sAssetNumber));

            oAssetBookingPos.oMember.set_Prop("BookingAmount", DataTypeFunctions.gsCStr(cAssetAccrual));
            oAssetBookingPos.bProcessItem(oClientInfo);

            return true;
        }

        /// <summary>
        /// Geschäftslogik Abschreibung: Abschreibungsbuchungspositionsobjekt holen
        /// </summary>
        /// <param name="oClientInfo">Mandanteninformationsobjekt</param>
        /// <param name="rsAsset">Anlagenrecordset</param>
        /// <param name="lPeriod">Periode</param>
        /// <param name="lBookingType">Buchungsart</param>
        /// <returns>das Objekt eine Buchungsposition</returns>
        public static AssetBookingPos GetAssetBookingPos(ClientInfo oClientInfo, Recordset rsAsset, int lPeriod, wfEnumAssetBookingType lBookingType)
        {
            // Public entry point that builds a position without a batch by passing batch ID 0.
            return mGetAssetBookingPos(oClientInfo, rsAsset, lPeriod, 0, (int)lBookingType);
        }

        /// <summary>
        /// Builds an unposted AssetBookingPos with the booking date, period, cost assignment,
        /// accounts and currency for one asset; the caller sets the text and amount and posts it
        /// with bProcessItem.
        /// </summary>
        private static AssetBookingPos mGetAssetBookingPos(ClientInfo oClientInfo, Recordset rsAsset, int lPeriod, int lBatchID, int lBookingType)
        {
            DateTime dtDate = AssetAccrualDateFunctions.gdtGetBookingDateFromPeriod(oClientInfo, lPeriod);
            int lAssetID = rsAsset["AssetID"].lValue;
            var oAssetBookingPos = new AssetBookingPos();
            oAssetBookingPos.bInitNew(oClientInfo, dtDate);
            oAssetBookingPos.oMember.set_Prop("PurchaseDate", rsAsset["PurchaseDate"].dtValue);
            oAssetBookingPos.oMember.set_Prop("BookingPeriod", lPeriod);
            oAssetBookingPos.oMember.set_Prop("BookingType", lBookingType);
            // Buchung zur AfA-Kostenstelle/-objekt falls vorhanden, 0002303
            if (lBookingType == (int)wfEnumAssetBookingType.wfBookingTypeAccrual)
            {
                oAssetBookingPos.oMember.set_Prop("CostCenter", rsAsset["AssetAfACostCenterID"].lValue);
                oAssetBookingPos.oMember.set_Prop("CostObjective", rsAsset["AssetAfACostObjectiveID"].lValue);
            }
            // 0002303
            if (oAssetBookingPos.oMember.get_lProp("CostCenter") == 0)
            {
                oAssetBookingPos.oMember.set_Prop("CostCenter", rsAsset["AssetCostCenterID"].lValue);
            }
            if (oAssetBookingPos.oMember.get_lProp("CostObjective") == 0)
            {
                oAssetBookingPos.oMember.set_Prop("CostObjective", rsAsset["AssetCostObjectiveID"].lValue);
            }

            oAssetBookingPos.oMember.set_Prop("BatchID", lBatchID);
            oAssetBookingPos.oMember.set_Prop("AssetID", lAssetID);
            // The document number is derived from asset, period and booking type, so a correction
            // and the main booking of the same asset and period receive different numbers.
            oAssetBookingPos.oMember.set_Prop("SetNotExist", rsAsset["SetNotExist"].bValue);
            oAssetBookingPos.oMember.set_Prop("DocumentNumber",
                        AssetAccrualFunctions.fsBuildBookingPosDocumentNumber(oClientInfo, lAssetID, lPeriod, lBookingType));
            // diese Kontierung geht von einer positiven Buchung aus, im AssetBookingBatch werden ggf Soll und Haben vertauscht
            oAssetBookingPos.oMember.set_Prop("DebitAccount", rsAsset["AccrualAccountID"].lValue);
            oAssetBookingPos.oMember.set_Prop("CreditAccount", rsAsset["AssetAccountID"].lValue);
            oAssetBookingPos.oMember.set_Prop("CreditAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oAssetBookingPos.oMember.set_Prop("DebitAccountType", (int)dorrador.TalsaLor.Accounting.Main.wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            // The currency unit is resolved per period, the same way the correction amounts in
            // bProcessItem were rounded.
            oAssetBookingPos.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(oClientInfo, lPeriod));
            oAssetBookingPos.oMember.set_Prop("AssetAccrualVariantName", rsAsset["AssetAccrualVariantName"].sValue);


            return oAssetBookingPos;
        }

        /// <summary>
        /// ...nach der letzten bProcessItem
        /// </summary>
        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // Am Ende des Abschreibungslaufes, falls in Geschäftsjahresende: 
            // wird der Abschreibungspool erst am Ende des Abschreibungslaufs verarbeitet, somit wird die Verarbeitung erst im bCloseServerProcess initiiert
            int iPeriod = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            if (AssetAccrualDateFunctions.gbPeriodAccrualYearEndPeriod(oClientInfo, iPeriod))
                AssetAccrualFunctions.fbExecutePoolAccrual(oClientInfo, sParams, iPeriod);

            string sInfo;
            // Reads the counters reset in bOpenServerProcess; invalid and error lines are added to
            // the summary only when their count is above zero, while the success line always
            // appears.
            int lBookingOk = ClientValues.glGetClientValue(oClientInfo, "AssetBookingAccrual_BookingOK");
            int lBookingInvalid = ClientValues.glGetClientValue(oClientInfo, "AssetBookingAccrual_BookingInvalid");
            int lBookingErr = ClientValues.glGetClientValue(oClientInfo, "AssetBookingAccrual_BookingErr");
            var oMeldungsText = new System.Text.StringBuilder();
            oMeldungsText.AppendLine(Dictionary.gsTranslate(oClientInfo, "Die Abschreibungsbuchungen wurden erzeugt."));
            oMeldungsText.AppendLine(lBookingOk.ToString() + " " + Dictionary.gsTranslate(oClientInfo, "Abschreibung(en) durchgeführt"));
            if (lBookingInvalid > 0)
                oMeldungsText.AppendLine(lBookingInvalid.ToString() + " " + Dictionary.gsTranslate(oClientInfo, "Abschreibungsvariant(en) ungültig"));
            if (lBookingErr > 0)
                oMeldungsText.AppendLine(lBookingErr.ToString() + " " + Dictionary.gsTranslate(oClientInfo, "Abschreibung(en) fehlerhaft"));

            sInfo = oMeldungsText.ToString();
            // The summary is left in a client value instead of being returned, so the caller has
            // to read it after the run.
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingAccrualInfo", sInfo);
            return true;
        }

        /// <summary>
        /// letzte Methode nach bCloseServerProcess
        /// </summary>
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // für uns ist hier nichts zu tun
            return true;
        }

        /// <summary>
        /// liefert eine Liste von Anlagen, deren Abschreibungsbuchung in einer bestimmten Periode noch fehlen
        /// </summary>
        /// <param name="lPeriod">Abschreibungsperiode, die zu prüfen ist</param>
        public static Dictionary<int, string> gGetAssetsMissingAccrualBookings(ClientInfo oClientInfo, int lPeriod)
        {
            // Uses bAllDivisions = true.
            return gGetAssetsMissingAccrualBookings(oClientInfo, lPeriod, true);
        }

        /// <summary>
        /// liefert eine Liste von Anlagen, deren Abschreibungsbuchung in einer bestimmten Periode noch fehlen
        /// </summary>
        /// <param name="lPeriod">Abschreibungsperiode, die zu prüfen ist</param>
        public static Dictionary<int, string> gGetAssetsMissingAccrualBookings(ClientInfo oClientInfo, int lPeriod, bool bAllDivisions)
        {
            var dict = new Dictionary<int, string>();

            // Works on the latest period before lPeriod, not on lPeriod itself; if there is no
            // earlier period, or it has no start date, an empty dictionary is returned.
            DateTime dtMaxStartDate = DataMethods.gdtGetDBValue(oClientInfo, "max(StartDate)", "tdPeriods",
                    "Period<" + lPeriod.ToString(), DateTime.MinValue, wfEnumDataSources.wfDataSourceClient);

            if (dtMaxStartDate == DateTime.MinValue) return dict;

            int lPeriodMax = DataMethods.glGetDBValue(oClientInfo, "max(Period)", "tdPeriods",
                "Period<" + lPeriod.ToString(), 0, wfEnumDataSources.wfDataSourceClient);

            if (lPeriodMax == 0) return dict;

            // The inner joins drop assets without a matching accrual variant or account, and the
            // left join keeps assets without a state.
            string sFrom = "tdAssets " +
                "INNER JOIN tdAssetAccrualVariants ON tdAssets.AssetAccrualVariantName=tdAssetAccrualVariants.AssetAccrualVariantName " +
                "LEFT JOIN tdAssetStates ON tdAssets.AssetStateName = tdAssetStates.AssetStateName " +
                "INNER JOIN tdImpersonalAccounts ia ON tdAssets.AssetAccountID=ia.AccountID";

            // The base clause is built for the preceding period and the division scope; the added
            // conditions keep active assets whose depreciation (or, if unset, purchase) started by
            // that period and whose value is still above the last carrying amount.
            string sWhere = AssetAccrualFunctions.msGetClause(oClientInfo, lPeriodMax, bAllDivisions);
            //bei Abgang des Anlagegutes hat sich der CurrentValue nicht verändert (Abgangswert = Buchwert der noch nicht abgeschrieben wurde)
            sWhere = sWhere.gsClauseAnd("ISNULL(DepreciationStart,PurchaseDate)<=" + dtMaxStartDate.gs2Sql());
            sWhere = sWhere.gsClauseAnd("tdAssets.CurrentValue>tdAssets.LastCarryingAmount");
            // Pool and correction variants are excluded, because they are not booked per asset by
            // the regular run.
            sWhere = sWhere.gsClauseAnd("tdAssetAccrualVariants.AccrualType NOT IN (" + ((long)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypePool).ToString()
                + "," + ((long)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeCorrection).ToString() + ")");
            sWhere = sWhere.gsClauseAnd("tdAssets.InActive=0");

            string sFields = "tdAssets.AssetID,tdAssets.AssetNumber,tdAssets.AccrualVariantChangeDate,tdAssets.LastCarryingAmount,tdAssets.CurrentValue,tdAssetAccrualVariants.AccrualType";

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sFrom, sWhere, "", "", wfEnumDataSources.wfDataSourceClient);
            while (!rs.EOF)
            {
                int lAssetID = rs["AssetID"].lValue;

                decimal cAssetAccrualValue;
                // Computes the accrual expected for the preceding period by variant type; unknown
                // types give 0 and are therefore never reported.
                switch (rs["AccrualType"].lValue)
                {
                    case (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeLinear:
                        {
                            DateTime dtAccrualChangeDate = rs["AccrualVariantChangeDate"].dtValue;
                            // An asset switched from declining to linear is calculated from its
                            // remaining lifetime and its value at the change date, rather than by
                            // the plain linear formula.
                            if (dtAccrualChangeDate != DataTypeFunctions.dtNull)
                            {

                                int lRemainingLifetimeMonths = AssetAccrualDateFunctions.glGetRemainingLifetimeMonths(oClientInfo, lAssetID, dtAccrualChangeDate);
                                decimal cCurrAssetValue = AssetFunctions.gcGetCurrentAssetValue(oClientInfo, lAssetID, dtAccrualChangeDate, false);
                                // im Umstellungjahr der Abschreibung wird linear umgestellt, daher lineare Abschreibung des Umstellungszeitpunktes ausgeben
                                cAssetAccrualValue = AssetAccrualFunctions.gcCalcDecToLinearAccrualValue(oClientInfo, lAssetID, lPeriodMax, lRemainingLifetimeMonths, cCurrAssetValue, false);
                            }
                            else
                                cAssetAccrualValue = AssetAccrualFunctions.gcCalcLinearAccrualValue(oClientInfo, lAssetID, lPeriodMax, false);
                            break;
                        }

                    case (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeDeclining:
                        {
                            cAssetAccrualValue = AssetAccrualFunctions.gcCalcDecliningAccrualValue(oClientInfo, lAssetID, lPeriodMax, decimal.Zero, false);
                            break;
                        }

                    case (int)wfEnumAssetAccrualVariantType.wfLinearTable:
                        {
                            cAssetAccrualValue = AssetAccrualFunctions.gcCalcLinearTableAccrualValue(oClientInfo, lAssetID, lPeriodMax, false);
                            break;
                        }

                    case (int)wfEnumAssetAccrualVariantType.wfNoAmortization:
                        {
                            // Takes the full current value, which the cap below limits to the
                            // amount above the carrying floor.
                            cAssetAccrualValue = rs["CurrentValue"].cValue;
                            break;
                        }

                    default:
                        {
                            cAssetAccrualValue = 0;
                            break;
                        }

                }

                // Caps the accrual so the value cannot fall below the last carrying amount.
                // Example: current 1000, last carrying 950, calculated 100: 1000 − 100 = 900 <
                // 950, so the accrual becomes 50 and the asset is reported.
                decimal cLastCarryingAmountValue = rs["LastCarryingAmount"].cValue;
                if (rs["CurrentValue"].cValue - cAssetAccrualValue < cLastCarryingAmountValue)
                    cAssetAccrualValue = rs["CurrentValue"].cValue - cLastCarryingAmountValue;

                // Assigning through the indexer means a duplicate asset ID from the joins
                // overwrites its entry instead of throwing.
                if (cAssetAccrualValue > decimal.Zero)
                    dict[lAssetID] = rs["AssetNumber"].sValue;

                rs.MoveNext();
            }
            return dict;
        }
        #endregion
    }
}
