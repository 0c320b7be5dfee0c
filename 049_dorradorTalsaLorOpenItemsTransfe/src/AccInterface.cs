/*
 * Turns sales and purchase orders into booking-session positions, split lines, cost-accounting
 * lines and open items in the accounting module, and can reverse those bookings later.
 * goInitTransfer must run first: it reads the per-division settings and finds or creates the sales
 * and purchase booking sessions, then returns a clsTransfer object that the caller passes back as
 * oTransfer to every other method. gbStartTransfer checks a batch, and gbProcessTransfer looks up
 * one transfer row and hands it to the sales or purchase routine. Each routine writes its
 * positions inside one database transaction and reports their PosIDs as a semicolon list, or "-1"
 * when nothing was booked. gbUndoProcess reads that list back and deletes the positions, and
 * gCloseTransfer runs last to drop empty sessions that goInitTransfer created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Document;

using dorrador.TalsaLor.Accounting.Main;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Purchase.Orders;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting.FMS
{
	/// <summary>
	/// The class has no fields of its own. All state that must survive between calls is kept in the
	/// clsTransfer object built by goInitTransfer, which every public method receives as an untyped
	/// object and casts back.
	/// </summary>
	public class AccInterface : dorrador.TalsaLor.OpenItems.TransferAccounting.AccInterface
	{
		/// <summary>
		/// Reports the accepted item types as a semicolon-separated list and always succeeds. Only
		/// types 1 and 2 lead to a booking in gbProcessTransfer; any other type leaves its result
		/// false.
		/// </summary>
		public bool gbCheckTransferTypes(Sys.Data.ClientInfo oClientInfo, ref string sTypes)
		{
			sTypes = "1;2;7";
			return true;
		}

		/// <summary>
		/// Resolves a transfer row to its item type and item ID, then dispatches to the sales or
		/// purchase routine. On success sExternalID receives either the semicolon-joined PosIDs of
		/// every position written or "-1" when the order needed no booking. gbUndoProcess later
		/// reads that value back from the batch items and parses it the same way.
		/// </summary>
		public bool gbProcessTransfer(Sys.Data.ClientInfo oClientInfo, object oTransfer, int lTransferID, ref string sExternalID)
		{
			bool bReturn = false;
			int lItemType, lItemID;
			Recordset rstTransfer;
			// Casting a null object to a class type yields null in C#, so this cast does not throw
			// when oTransfer is null. The null check below still catches that case.
			clsTransfer oTrs = (clsTransfer)oTransfer;

			if (oTransfer == null) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Verarbeiten der Buchung: Schnittstelle nicht initialisiert"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}
			// Reads the item type and item ID of exactly one transfer row. When the ID matches no
			// row, EOF is set and the method reports an internal error instead of dispatching.
			rstTransfer = DataMethods.grsGetDBRecordset(oClientInfo, "ItemType,ItemID", "tdTransferAccounting", "TransferID=" + Convert.ToString(lTransferID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (rstTransfer.EOF) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Verarbeiten der Buchung: TransferID ungültig"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}
			lItemType = rstTransfer.get_Fields("ItemType").lValue;
			lItemID = rstTransfer.get_Fields("ItemID").lValue;
			// The recordset is closed before dispatching, so it is not held open while the sales
			// or purchase routine runs its own queries and its transaction.
			rstTransfer.Close();

			// Item type 1 goes to the sales order routine and 2 to the purchase order routine,
			// each receiving lItemID as the order ID. For any other type bReturn keeps its initial
			// false.
			if (lItemType == 1) bReturn = mbTransferSalesOrder(oClientInfo, oTrs, lItemID, ref sExternalID);
			else if (lItemType == 2) bReturn = mbTransferPurchaseOrder(oClientInfo, oTrs, lItemID, ref sExternalID);

			return bReturn;
		}

		/// <summary>
		/// Reverses what a transfer booked for one batch item. It reads the stored external ID list
		/// and undoes and deletes each referenced booking-session position in list order. It stops
		/// at the first failure, so positions handled before that point stay deleted.
		/// </summary>
		public bool gbUndoProcess(Sys.Data.ClientInfo oClientInfo, object oTransfer, int lBatchItemID)
		{
			string sExternalID;
			string[] sExternalIDs; 
			int lLoop;
			bool bReturn;
			int lPosID;
			clsTransfer oTrs = (clsTransfer)oTransfer;

			if (oTransfer == null) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Löschen der Buchung: Schnittstelle nicht initialisiert"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}

			// The external ID is the value sExternalID held after a successful transfer: PosIDs
			// joined by ';', or "-1" when nothing was booked. An empty value means the reference
			// is unknown, and nothing is deleted.
			sExternalID = DataMethods.gsGetDBValue(oClientInfo, "ExternalID", "tdTransferAccountingBatchItems", "BatchItemID=" + Convert.ToString(lBatchItemID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (sExternalID.bIsNullOrEmpty()) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Der Buchungsverweis konnte nicht ermittelt werden. Die Buchung wurde nicht gelöscht."), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}

			// Lists built by appending ";"+PosID can start with a separator, as in ";15;16". The
			// separator is dropped so the split yields "15" and "16" and no empty first entry.
			if (StringFunctions.Left(sExternalID, 1) == ";") sExternalID = StringFunctions.Mid(sExternalID, 2);
			sExternalIDs = sExternalID.Split(';');

			// UBound returns the last index of the array, so the loop covers every entry,
			// including the single entry of a one-value list.
			for (lLoop = 0; lLoop <= Sys.Tools.BasicFunctions.UBound(sExternalIDs); lLoop++) {
				bReturn = false;
				// A negative entry, such as the "-1" written for orders with nothing to book, has
				// no position behind it and counts as already undone.
				if (DataTypeFunctions.glCInt(sExternalIDs[lLoop]) < 0) bReturn = true;
				else {
					// An entry that converts to 0 is not a usable PosID. The method aborts here
					// with an error, and positions already deleted earlier in the loop stay
					// deleted.
					if (DataTypeFunctions.glCInt(sExternalIDs[lLoop]) == 0) {
						oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Der Buchungsverweis konnte nicht ermittelt werden. Die Buchung wurde nicht gelöscht."), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
						return false;
					}
					lPosID = DataTypeFunctions.glCInt(sExternalIDs[lLoop]);

					SessionPos oPos = new SessionPos();
					// When the position cannot be loaded, it is treated as already gone and counts
					// as success. When it loads, its booking must be undone first, and only a
					// successful undo leads to the delete.
					if (oPos.bLoad(oClientInfo, lPosID, true)) {
						if (oPos.bUndoProcess(oClientInfo, 1)) bReturn = SessionPos.bDelete(oClientInfo, lPosID);
					} else bReturn = true;

					if (! bReturn) {
						// The generic message naming the failing entry is added only when no error
						// was recorded yet. A more specific message from load, undo or delete
						// therefore stays the only one shown.
						if (oClientInfo.oErrors.lCount() == 0) oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Unbekannter Fehler beim Löschen der Buchung $1").Replace("$1", sExternalIDs[lLoop]), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Runs after all items of a transfer have been processed. It removes only the sessions
		/// that goInitTransfer created in this run and that stayed empty, and then raises an
		/// after-event that carries the transfer object.
		/// </summary>
		public void gCloseTransfer(Sys.Data.ClientInfo oClientInfo, object oTransfer)
		{
			clsTransfer oTrs = (clsTransfer)oTransfer;

			if (oTransfer != null) {
				// Sessions found and reused by goInitTransfer are never deleted here, even when
				// they hold no positions, because only a created session sets bSessionCreatedSales
				// or bSessionCreatedPurchase.
				if (oTrs.bSessionCreatedSales) {
					if (! DataMethods.gbDBExists(oClientInfo, "PosID", "tdBookingSessionPos", "SessionID=" + Convert.ToString(oTrs.lSessionIDSales), PublicEnums.wfEnumDataSources.wfDataSourceClient))
						DataMethods2.glDBDelete(oClientInfo, "tdBookingSessions", "SessionID=" + Convert.ToString(oTrs.lSessionIDSales));
				}
				if (oTrs.bSessionCreatedPurchase) {
					if (! DataMethods.gbDBExists(oClientInfo, "PosID", "tdBookingSessionPos", "SessionID=" + Convert.ToString(oTrs.lSessionIDPurchase), PublicEnums.wfEnumDataSources.wfDataSourceClient))
						DataMethods2.glDBDelete(oClientInfo, "tdBookingSessions", "SessionID=" + Convert.ToString(oTrs.lSessionIDPurchase));
				}

				// Handlers of the close event get the whole transfer object, including session IDs
				// and settings, so they can act on the sessions that were used.
				DynamicObject oParams = new DynamicObject();
				oParams.set_Prop("Transfer", oTrs);
				SysEvents.gbRaiseAfterEventObject(oClientInfo, "FMSTransfer", "CloseTransfer", "", oParams);
			}
		}

		/// <summary>
		/// Builds the transfer state used by all later calls. It reads the booking journals,
		/// determines the booking date and period, finds or creates one open sales session and one
		/// purchase session, and loads the per-division settings. Every failure adds an error and
		/// returns null, so callers must check for null before passing the result on.
		/// </summary>
		public object goInitTransfer(Sys.Data.ClientInfo oClientInfo, int lSettingDivisionNr)
		{
			clsTransfer oTrs = new clsTransfer();
			DateTime dtBookingDate;
			int lYear, lBookingJournalID;
			string sOrderBy;
			int lLoop;
			Session oSession;
			string sDesc;
			int lBookingJournalIDPurchase;

			oTrs.lAppType = 7; // FMS
			oTrs.lSettingDivisionNr = lSettingDivisionNr;

			// A missing journal setting reads as 0 and stops initialisation. Without a journal, no
			// session could be matched or created.
			lBookingJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingJournalID' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lBookingJournalID == 0) {
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Buchungsjournal für die Übergabe an."));
				return null;
			}

			// These client defaults are kept unless the open-batch date range or an explicit
			// booking date in the session cache overrides them below.
			dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;
			lYear = oClientInfo.oClientProperties.lCurrentPeriod;
			// When a batch date range is cached, both dates must be valid, and they must map to
			// the same period. For example, a range from 28 March to 2 April that spans two
			// periods is rejected with the cross-period error.
			if (oClientInfo.oSessionCache.gbExistsValue("Accounting", "TransferOpenBatch", "DateFrom")) {
				DateTime dtDateFrom = DataTypeFunctions.gdtCDate(oClientInfo.oSessionCache.gvntGetValue("Accounting", "TransferOpenBatch", "DateFrom", DataTypeFunctions.dtNull));
				DateTime dtDateTo = DataTypeFunctions.gdtCDate(oClientInfo.oSessionCache.gvntGetValue("Accounting", "TransferOpenBatch", "DateTo", DataTypeFunctions.dtNull));
				if (DataTypeFunctions.gbDate(dtDateFrom) && DataTypeFunctions.gbDate(dtDateTo)) {
					int lPeriodF = Period.glDate2Period(oClientInfo, dtDateFrom);
					int lPeriodT = Period.glDate2Period(oClientInfo, dtDateTo);
					if (lPeriodF != lPeriodT) {
						oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Buchungs-Übergaben können nicht periodenübergreifend vorgenommen werden. Bitte wählen Sie die Datumseingrenzung innerhalb einer Periode."), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
						return null;
					}
					lYear = lPeriodF;
					// When the range lies in a period other than the current one, the booking date
					// moves to the range end so that new sessions fall inside that period. For
					// example, with current period 5 and a range inside period 4, dtBookingDate
					// becomes DateTo.
					if (lYear != oClientInfo.oClientProperties.lCurrentPeriod) dtBookingDate = dtDateTo;
				}
			}
			// An explicit booking date in the cache overrides both values computed above. The
			// period falls back to the value reached so far when no BookingPeriod is cached.
			if (oClientInfo.oSessionCache.gbExistsValue("Accounting", "Transfer", "BookingDate")) {
				dtBookingDate = DataTypeFunctions.gdtCDate(oClientInfo.oSessionCache.gvntGetValue("Accounting", "Transfer", "BookingDate", dtBookingDate));
				lYear = oClientInfo.oSessionCache.glGetValue("Accounting", "Transfer", "BookingPeriod", lYear);
			}
			oTrs.lBookingPeriod = lYear;
			oTrs.dtBookingDate = dtBookingDate;
			// A booking division of 0, meaning the setting is absent, falls back to the division
			// whose settings are being used.
			oTrs.lBookingDivisionNr = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingDivision' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (oTrs.lBookingDivisionNr == 0) oTrs.lBookingDivisionNr = lSettingDivisionNr;

			// lLoop is used here only as a holder for the cached batch-first value. It stays -1
			// when that value is absent.
			lLoop = -1;
			if (oClientInfo.oSessionCache.gbExistsValue("Accounting", "TransferOpenBatch", "CurrentTransferAccountingBatchFirst")) {
				lLoop = oClientInfo.oSessionCache.glGetValue("Accounting", "TransferOpenBatch", "CurrentTransferAccountingBatchFirst", -1);
			}
			bool bSessionPerBatch = false;
			// The setting that forces a new session per batch is read only when no batch-first
			// value is cached, or when that value is -1. Otherwise bSessionPerBatch stays false
			// and a matching existing session is reused.
			if (lLoop == -1) {
				bSessionPerBatch = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='TransferFMSCreateNewSession' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}

			// When sales and purchase documents must go to different sessions, sessions are told
			// apart by ReferenceID 1 for sales and 2 for purchase, both in the search filter and
			// on creation.
			bool bSessionSalesPurch = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='TransferFMSSalesPurchaseDifferentSession' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (! bSessionPerBatch) {
				// Despite its name, sOrderBy is a WHERE clause. It finds an unfixed session of
				// type 2 that matches the division, journal, booking date and period, and the
				// lookup returns its SessionID, or 0 when none exists.
				sOrderBy = "SessionType=2  AND DivisionNr=" + Convert.ToString(oTrs.lBookingDivisionNr) + " AND BookingJournalID=" + Convert.ToString(lBookingJournalID) + " AND BookingDate=" + DataTools.gsDate2Sql(dtBookingDate) + " AND BookingPeriod=" + Convert.ToString(lYear) + " AND IsFixed=0";
				if (bSessionSalesPurch) sOrderBy = Extensions.gsClauseAnd(sOrderBy, "ReferenceID=1");
				oTrs.lSessionIDSales = DataMethods.glGetDBValue(oClientInfo, "SessionID", "tdBookingSessions", sOrderBy, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}
			// A new sales session is created when no match was found, or always when a session per
			// batch is wanted. Its properties mirror the search filter, so a later goInitTransfer
			// with the same values finds it again.
			if (oTrs.lSessionIDSales == 0) {
				// The description gets a numeric suffix when needed so that it differs from
				// existing session descriptions, as msGetBookingSessionDesc shows.
				sDesc = msGetBookingSessionDesc(oClientInfo, dtBookingDate, true);
				oSession = SessionMethods.goCreateNewSession(oClientInfo, sDesc, 2);
				oSession.oMember.set_Prop("SessionType", 2);
				oSession.oMember.set_Prop("DivisionNr", oTrs.lBookingDivisionNr);
				oSession.oMember.set_Prop("BookingJournalID", lBookingJournalID);
				oSession.oMember.set_Prop("BookingPeriod", lYear);
				oSession.oMember.set_Prop("BookingDate", dtBookingDate);
				if (bSessionSalesPurch) oSession.oMember.set_Prop("ReferenceID", 1);
				if (! oSession.bInsert(oClientInfo)) {
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Buchungssitzung für die Übergabe."));
					return null;
				}
				// The SessionID assigned on insert is stored for all later positions.
				// bSessionCreatedSales lets gCloseTransfer delete the session if it ends up empty.
				oTrs.lSessionIDSales = oSession.oMember.get_lProp("SessionID", 0);
				oTrs.bSessionCreatedSales = true;
			}

			// These settings are read once per transfer and then used by every sales and purchase
			// order routine, so a change to the settings takes effect only on the next
			// goInitTransfer.
			oTrs.sBookingTextSales = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTextSales' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oTrs.bUseOwnNumberForSG = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseOwnNumberForSG' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oTrs.bUseOwnNumberForSR = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseOwnNumberForSR' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oTrs.bUseDefaultAccountOnEmptyRevenueCodes = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseDefaultAccountOnEmptyRevenueCodes' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oTrs.bUseCurrentDivisionAccountTransform = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseCurrentDivisionAccountTransform' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oTrs.bSetDefaultCostCenterOnEmpty = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='SetDefaultCostCenterAccountTransform' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			oTrs.bSetDefaultCostObjectiveOnEmpty = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='SetDefaultCostObjectiveAccountTransform' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// The purchase journal is required as well. This check comes after the sales session
			// may already have been inserted, so a null return can leave that session in place.
			lBookingJournalIDPurchase = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingJournalIDPurchase' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lBookingJournalIDPurchase == 0) {
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Buchungsjournal für die Übergabe der Einkaufsbelege an."));
				return null;
			}

			// Purchase sessions are found or created the same way as sales sessions, but with the
			// purchase journal and, when sessions are separated, ReferenceID 2.
			if (! bSessionPerBatch) {
				sOrderBy = "SessionType=2  AND DivisionNr=" + Convert.ToString(oTrs.lBookingDivisionNr) + " AND BookingJournalID=" + Convert.ToString(lBookingJournalIDPurchase) + " AND BookingDate=" + DataTools.gsDate2Sql(dtBookingDate) + " AND BookingPeriod=" + Convert.ToString(lYear) + " AND IsFixed=0";
				if (bSessionSalesPurch) sOrderBy = Extensions.gsClauseAnd(sOrderBy, "ReferenceID=2");
				oTrs.lSessionIDPurchase = DataMethods.glGetDBValue(oClientInfo, "SessionID", "tdBookingSessions", sOrderBy, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}
			if (oTrs.lSessionIDPurchase == 0) {
				sDesc = msGetBookingSessionDesc(oClientInfo, dtBookingDate, false);
				oSession = SessionMethods.goCreateNewSession(oClientInfo, sDesc, 2);
				oSession.oMember.set_Prop("SessionType", 2);
				oSession.oMember.set_Prop("DivisionNr", oTrs.lBookingDivisionNr);
				oSession.oMember.set_Prop("BookingJournalID", lBookingJournalIDPurchase);
				oSession.oMember.set_Prop("BookingPeriod", lYear);
				oSession.oMember.set_Prop("BookingDate", dtBookingDate);
				if (bSessionSalesPurch) oSession.oMember.set_Prop("ReferenceID", 2);
				if (! oSession.bInsert(oClientInfo)) {
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Buchungssitzung für die Übergabe."));
					return null;
				}
				oTrs.lSessionIDPurchase = oSession.oMember.get_lProp("SessionID", 0);
				oTrs.bSessionCreatedPurchase = true;
			}

			oTrs.sBookingTextPurchase = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTextPurchase' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// A non-empty user name here turns on the warning tasks that the order routines create
			// when a document number was already used in a booking.
			oTrs.sTaskUser = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingWarningUser' AND DivisionNr=" + Convert.ToString(lSettingDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			return oTrs;
		}

		/// <summary>
		/// Checks, per batch, whether the transfer may start. The edition must be licensed, and for
		/// a batch with an ID its date range must be valid and lie in one period. bFirstBatch is
		/// not read here.
		/// </summary>
		public bool gbStartTransfer(Sys.Data.ClientInfo oClientInfo, object oTransfer, DynamicObject oProperties, bool bFirstBatch)
		{
			DateTime dtBatchDate, dtBatchDate2;
			clsTransfer oTrs = (clsTransfer)oTransfer;

			if (oTransfer == null) return false;
			// The edition check accepts either of the two editions named in the list. Without one,
			// the interface refuses to run and records an error.
			if (! Sys.Permissions.Editions.gbCheckDBEditions(oClientInfo, "FMS,KFM2")) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Bitte lizenzieren Sie das Modul dorrador.FMS zum Verwenden dieser Schnittstelle."), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}

			oTrs.lBatchID = oProperties.get_lProp("BatchID", 0);
			// A batch ID of 0 is accepted without any date check, and the method succeeds straight
			// away.
			if (oTrs.lBatchID == 0) return true;

			dtBatchDate = oProperties.get_dtProp("DateFrom", new DateTime());
			dtBatchDate2 = oProperties.get_dtProp("DateTo", new DateTime());
			if (! DataTypeFunctions.gbDate(dtBatchDate) || ! DataTypeFunctions.gbDate(dtBatchDate2)) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Keine gültige Datumsangabe."), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}
			// This is the same single-period rule that goInitTransfer applies to the cached date
			// range, checked here against the properties of the batch being started.
			if (Period.glDate2Period(oClientInfo, dtBatchDate) != Period.glDate2Period(oClientInfo, dtBatchDate2)) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Buchungs-Übergaben können nicht periodenübergreifend vorgenommen werden. Bitte wählen Sie die Datumseingrenzung innerhalb einer Periode."), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Customer master data is not transferred by this interface. The method always returns
		/// false and leaves sExternalID unchanged.
		/// </summary>
		public bool gbTransferCustomer(Sys.Data.ClientInfo oClientInfo, object oTransfer, int lCustomerID, ref string sExternalID)
		{
			return false;
		}

		/// <summary>
		/// Supplier master data is not transferred either. The method always returns false and
		/// leaves sExternalID unchanged.
		/// </summary>
		public bool gbTransferSupplier(Sys.Data.ClientInfo oClientInfo, object oTransfer, int lSupplierID, ref string sExternalID)
		{
			return false;
		}

		/// <summary>
		/// No open-item XML is produced for customers. The method always returns an empty string,
		/// whatever customer ID is passed.
		/// </summary>
		public string gsXmlGetOpenItemsCust(Sys.Data.ClientInfo oClientInfo, object oTransfer, int lCustomerID)
		{
			return "";
		}

		/// <summary>
		/// Books one sales order: a turnover position with customer open items per payment,
		/// optional payment bookings, optional stock-out bookings, and for a final invoice the
		/// settlement of down-payment open items. It also links documents to the new positions.
		/// Everything from the first save to the commit runs in one transaction, and every failure
		/// after BeginTrans rolls back. Events let handlers cancel or change bookings. On success
		/// sExternalID gets the ';'-joined PosIDs, or "-1".
		/// </summary>
		private bool mbTransferSalesOrder(ClientInfo oClientInfo, clsTransfer oTransfer, int lOrderID, ref string sExternalID)
		{
			SalesOrder oOrder = new SalesOrder();
			dorrador.Sys.Tools.Collection oAccCategory = null;
			GroupedOrderPos oAccCat;
			int lBookingType;
			bool bIsCredit = false;
			bool bIsCreditNote = false;
			bool bReturn;
			int lLoop;
			int lCustomerID;
			string sOrderType = "";
			string sReferenceText = "";
			SessionPos oPos = null;

			if (! oOrder.gbLoad(oClientInfo, lOrderID, false)) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Belegs $1").Replace("$1", Convert.ToString(lOrderID)), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}
			// The order must belong to the booking period. A BookingPeriod in the session cache
			// takes precedence over the period fixed when the transfer was initialised.
			int lPeriod = oTransfer.lBookingPeriod;
			if (oClientInfo.oSessionCache.gbExistsValue("Accounting", "Transfer", "BookingPeriod")) lPeriod = oClientInfo.oSessionCache.glGetValue("Accounting", "Transfer", "BookingPeriod", lPeriod);
			if (oOrder.oMember.get_lProp("BookingPeriod", 0) != lPeriod) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Der Beleg liegt außerhalb der gewählten Periode"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}

			string sExternalIDDeleted = "";
			// Any debtor open item already recorded for this order is deleted before the new
			// bookings are built. The returned flag and external ID are not used afterwards.
			OpenItems.Accounting.OIDebtAccounting.gbDeleteOpenItem(oClientInfo, oOrder.lOrderID, false, ref sExternalIDDeleted);

			bool bTransferOrder = false;
			string sSessionPosIDs = "";
			int lStockAccType;
			int lOrderType;
			DynamicObject oParams;
			bool bPaymentBooking, bDirectPayment;
			// The stock-booking mode is read first because it decides whether a zero-sum order can
			// still need bookings.
			lStockAccType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseProductStockBooking'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// An order with OrderSum 0 is still transferred when any position of type 1 or 2 has
			// non-zero turnover. For example, positions of +50 and -50 sum to zero but still need
			// bookings.
			if (oOrder.oMember.get_cProp("OrderSum", 0) == 0) {
				foreach (SalesOrderPos oBookPos in oOrder.Positions) {
					if ((oBookPos.oMember.get_lProp("PosType", 0) == 1 || oBookPos.oMember.get_lProp("PosType", 0) == 2) && oBookPos.oMember.get_cProp("Turnover", 0) != 0) {
						bTransferOrder = true;
						break;
					}
				}
				// With nothing to book and no stock booking configured, the order succeeds with
				// the "-1" marker, which gbUndoProcess skips as having nothing behind it.
				if (! bTransferOrder && lStockAccType == 0) {
					sExternalID = "-1";
					return true; // nur Leerposten
				}
			} else bTransferOrder = true;

			// The Fincancials value of the order type decides the booking. A credit note (1) swaps
			// the debit and credit sides, while cancellations (2, 3) keep the invoice sides and
			// negate the amounts.
			lOrderType = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + Convert.ToString(oOrder.oMember.get_lProp("OrderType", 0)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lOrderType == 1) bIsCreditNote = true; // Creditnote
			else if (lOrderType == 2 || lOrderType == 3) bIsCredit = true; // Cancellation, Cancellation PayReq

			// The turnover position is built only when there is turnover to book. When it is
			// skipped, oPos stays null and sOrderType stays empty for the events and the payment
			// text below.
			if (bTransferOrder) {
				switch (lOrderType) {
					case 1: // Creditnote
						sOrderType = Dictionary.gsTranslate(oClientInfo, "Gutschrift"); break;
					case 2: // Cancellation
						sOrderType = Dictionary.gsTranslate(oClientInfo, "Stornorechnung"); break;
					case 3: // Cancellation PayReq
						sOrderType = Dictionary.gsTranslate(oClientInfo, "Storno Anzahlungsrechnung"); break;
					case -3: // PayReq
						sOrderType = Dictionary.gsTranslate(oClientInfo, "Anzahlungsrechnung"); break;
					case -4: // Final Invoice
						sOrderType = Dictionary.gsTranslate(oClientInfo, "Schlussrechnung"); break;
					default: // Invoice
						sOrderType = Dictionary.gsTranslate(oClientInfo, "Rechnungsausgang"); break;
				}
				// sReferenceText keeps the plain translated type label. Both the configured
				// booking text and the stock text use it for the $1 placeholder.
				sReferenceText = sOrderType;

				if (oTransfer.sBookingTextSales.bIsNotNullOrEmpty()) {
					sOrderType = oTransfer.sBookingTextSales;
					// $10 and $11 are replaced before $1, because replacing $1 first would turn
					// "$10" into the label followed by "0". A project number is used only when the
					// order has a ProjectID greater than 0.
					if (sOrderType.Contains("$10")) {
						sOrderType = sOrderType.Replace("$10", oOrder.oMember.get_lProp("ProjectID", 0) > 0 ? DataMethods.gsGetDBValue(oClientInfo, "ProjectNumber", "tdProjects", "ProjectID=" + Convert.ToString(oOrder.oMember.get_lProp("ProjectID", 0)), "", PublicEnums.wfEnumDataSources.wfDataSourceClient) : string.Empty);
					}
					if (sOrderType.Contains("$11")) {
						sOrderType = sOrderType.Replace("$11", oOrder.oMember.get_sProp("PaymentRefInfo", ""));
					}
					sOrderType = sOrderType.Replace("$1", sReferenceText);
					sOrderType = sOrderType.Replace("$2", oOrder.oMember.get_sProp("OrderNumber", ""));
					sOrderType = sOrderType.Replace("$3", oOrder.oMember.get_sProp("CustomerNumber", ""));
					sOrderType = sOrderType.Replace("$4", oOrder.oMember.get_sProp("Matchcode", ""));
					sOrderType = sOrderType.Replace("$5", oOrder.oMember.get_sProp("ReferenceText", ""));
					sOrderType = sOrderType.Replace("$6", oOrder.oMember.get_sProp("ReferenceOrderNumber", ""));
					sOrderType = sOrderType.Replace("$7", oOrder.oMember.get_sProp("MainReferenceNumner", ""));
					sOrderType = sOrderType.Replace("$8", oOrder.oMember.get_sProp("Name1", ""));
					sOrderType = sOrderType.Replace("$9", oOrder.oMember.get_sProp("Name2", ""));
					// The finished text is cut to its first 200 characters.
					sOrderType = StringFunctions.Left(sOrderType, 200);
				}

				// The position is bound to the sales session that goInitTransfer found or created.
				oPos = new SessionPos();
				oPos.bInitSessionValues(oClientInfo, oTransfer.lSessionIDSales);
				oPos.oMember.set_Prop("SessionID", oTransfer.lSessionIDSales);
				oPos.oMember.set_Prop("DivisionNr", oTransfer.lBookingDivisionNr);
				// Down-payment requests and their cancellations get one interim-invoice flag, and
				// final invoices get the other. Other order types set no flag here.
				if (lOrderType == -3 || lOrderType == 3) { // PayReq, Cancellation PayReq
					oPos.oMember.set_Prop("SessionPosFlags", wfEnumSessionPosFlags.ecInterimInvoiceFlag2);
				} else if (lOrderType == -4) { // Final Invoice
					oPos.oMember.set_Prop("SessionPosFlags", wfEnumSessionPosFlags.ecInterimInvoiceFlag1);
				}
				oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("OrderNumber", ""));
				oPos.oMember.set_Prop("ReferenceText", oOrder.oMember.get_sProp("PaymentRefInfo", ""));
				oPos.oMember.set_Prop("DocumentDate", oOrder.oMember.get_dtProp("OrderDate", new DateTime()));
				oPos.oMember.set_Prop("BookingDate", oOrder.oMember.get_dtProp("BookingDate", new DateTime()));
				oPos.oMember.set_Prop("BookingPeriod", oOrder.oMember.get_lProp("BookingPeriod", 0));
				oPos.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
				if (oOrder.oMember.get_lProp("PeriodAdjustmentFrom", 0) > 0) oPos.oMember.set_Prop("PeriodAdjustmentFrom", oOrder.oMember.get_lProp("PeriodAdjustmentFrom", 0));
				if (oOrder.oMember.get_lProp("PeriodAdjustmentTo", 0) > 0) oPos.oMember.set_Prop("PeriodAdjustmentTo", oOrder.oMember.get_lProp("PeriodAdjustmentTo", 0));
				oPos.oMember.set_Prop("VATNumber", oOrder.oMember.get_sProp("VATNumber", ""));
				oPos.oMember.set_Prop("TaxEUCountry", oOrder.oMember.get_sProp("TaxEUCountry", ""));
				// EU triangular trade method 1 fixes the flag as on, and 2 fixes it as off. Any
				// other value leaves both properties unset here.
				int lTriangularTrade = oOrder.oMember.get_lProp("EUTriangularTradeMethod", 0);
				if (lTriangularTrade == 1) {
					oPos.oMember.set_Prop("FixEUTriangularTrade", -1);
					oPos.oMember.set_Prop("EUTriangularTrade", -1);
				} else if (lTriangularTrade == 2) {
					oPos.oMember.set_Prop("FixEUTriangularTrade", -1);
					oPos.oMember.set_Prop("EUTriangularTrade", 0);
				}

				// The personal account is picked in order: the order's customer, then the
				// InvoiceTo customer when it is set, then the central transactor's customer when
				// that transactor takes open items and has a non-zero customer.
				lCustomerID = oOrder.oMember.get_lProp("CustomerID", 0);
				if (oOrder.oMember.get_lProp("InvoiceTo", 0) != 0) lCustomerID = oOrder.oMember.get_lProp("InvoiceTo", 0);
				if (oOrder.oMember.get_lProp("CentralTransactor", 0) != 0) {
					int lTransactorID = oOrder.oMember.get_lProp("CentralTransactor", 0);
					if (DataMethods.glGetDBValue(oClientInfo, "TakeOpenItems", "tdCentralTransactors", "TransactorID=" + Convert.ToString(lTransactorID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient) != 0) {
						int lTransactorCustomerID = DataMethods.glGetDBValue(oClientInfo, "TransactorCustomerID", "tdCentralTransactors", "TransactorID=" + Convert.ToString(lTransactorID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lTransactorCustomerID != 0) lCustomerID = lTransactorCustomerID;
					}
				}

				// Only the customer side is set here. The impersonal revenue side is filled later
				// from the grouped account, or it is left to the splits when the booking is split.
				if (bIsCreditNote) {
					oPos.oMember.set_Prop("CreditAccount", lCustomerID);
					oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
					oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				} else {
					oPos.oMember.set_Prop("DebitAccount", lCustomerID);
					oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
					oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				}
				oPos.oMember.set_Prop("CurrUnit", oOrder.oMember.get_sProp("CurrUnit", ""));
				oPos.oMember.set_Prop("CurrRate", oOrder.oMember.get_dProp("CurrRate", 0d));

				// An order without tax lines returns false here, before any transaction has been
				// started.
				if (oOrder.Taxes.lCount() == 0) return false;

				// The ratio maps invoiced amounts to their discountable share. With gross 119.00
				// and a discountable sum of 100.00 it is about 0.8403. When gross is 0 it stays 1,
				// which also avoids dividing by zero.
				decimal curCashDiscountAmount = 1;
				if (oOrder.oMember.get_cProp("OrderSumGross", 0) != 0) curCashDiscountAmount = oOrder.oMember.get_cProp("OrderSumCashDiscountable", 0) / oOrder.oMember.get_cProp("OrderSumGross", 0);
				// Cancellations book the gross and tax sums with negated signs. Credit notes keep
				// positive amounts because their sides are already swapped.
				if (bIsCredit) {
					oPos.oMember.set_Prop("BookingAmount", -oOrder.oMember.get_cProp("OrderSumGross", 0));
					oPos.oMember.set_Prop("TaxAmount", -oOrder.oMember.get_cProp("TaxSum", 0));
				} else {
					oPos.oMember.set_Prop("BookingAmount", oOrder.oMember.get_cProp("OrderSumGross", 0));
					oPos.oMember.set_Prop("TaxAmount", oOrder.oMember.get_cProp("TaxSum", 0));
				}

				// The position is split when the order has more than one tax line, or, as checked
				// next, when its single tax line groups into more than one account.
				bool bSplit = oOrder.Taxes.lCount() > 1;

				if (! bSplit) {
					// With one tax line, its positions are grouped once. A null result means the
					// grouping has already recorded an error, and an empty result also aborts.
					oAccCategory = mcolGetGroupedSalesOrderPos(oTransfer, oClientInfo, oOrder, oOrder.Taxes.get_oItem(0), lOrderType);
					if (oAccCategory == null) return false;
					if (oAccCategory.Count() == 0) return false;
					if (oAccCategory.Count() > 1) bSplit = true;
				}

				if (! bSplit) {
					// In the single-group case, an order whose total and group net sum are both
					// zero needs no booking and returns "-1".
					oAccCat = (GroupedOrderPos)oAccCategory[0];
					if (oOrder.oMember.get_cProp("OrderSum", 0) == 0 && oAccCat.cNetSum == 0) {
						sExternalID = "-1";
						return true; // nur Leerposten
					}
					// SetAccountCost is called before the group's account and cost fields are read
					// below, so any change it makes to them is what gets booked.
					oAccCat.SetAccountCost(oClientInfo, oTransfer.lBookingDivisionNr, oTransfer.bSetDefaultCostCenterOnEmpty, oTransfer.bSetDefaultCostObjectiveOnEmpty);
					if (bIsCreditNote) oPos.oMember.set_Prop("DebitAccount", oAccCat.lAccount);
					else oPos.oMember.set_Prop("CreditAccount", oAccCat.lAccount);
					oPos.oMember.set_Prop("TaxKey", oAccCat.lTaxKey);
					// A cost-accounting line is added only when at least one cost dimension, such
					// as cost center, cost object or project, is set.
					if (oAccCat.lCostCenter != 0 || oAccCat.lCostObject != 0 || oAccCat.lProjectID != 0) {
						SessionPosCostAcc oCostAcc = new SessionPosCostAcc();
						oCostAcc.bInitCreation(oClientInfo, oPos);
						oCostAcc.oMember.set_Prop("CostCenter", oAccCat.lCostCenter);
						oCostAcc.oMember.set_Prop("CostObjective", oAccCat.lCostObject);
						oCostAcc.oMember.set_Prop("ProjectID", oAccCat.lProjectID);
						// For cancellations the group's net sum is negated in place, so the cost
						// line carries the same sign as the negated booking amount of the
						// position.
						if (bIsCredit) oAccCat.cNetSum = -oAccCat.cNetSum;
						if (bIsCreditNote) {
							oCostAcc.oMember.set_Prop("CreditAmount", 0);
							oCostAcc.oMember.set_Prop("DebitAmount", oAccCat.cNetSum);
							oCostAcc.oMember.set_Prop("DebitAmountInternal", Currencies.gcCurrConvert(oClientInfo, oAccCat.cNetSum, oPos.oMember.get_dtProp("BookingDate", new DateTime()), oPos.oMember.get_sProp("CurrUnit", ""), oPos.oMember.get_dProp("CurrRate", 0d)));
						} else {
							oCostAcc.oMember.set_Prop("DebitAmount", 0);
							oCostAcc.oMember.set_Prop("CreditAmount", oAccCat.cNetSum);
							oCostAcc.oMember.set_Prop("CreditAmountInternal", Currencies.gcCurrConvert(oClientInfo, oAccCat.cNetSum, oPos.oMember.get_dtProp("BookingDate", new DateTime()), oPos.oMember.get_sProp("CurrUnit", ""), oPos.oMember.get_dProp("CurrRate", 0d)));
						}
						oPos.oCostAccs.bAdd(oCostAcc);
					}
				} else { // Split
					// The sentinel starts very low so that the largest positive split wins for
					// invoices. For cancellations it starts at +999999999 and tracks the most
					// negative split, because all their amounts are negated.
					decimal curMaxBookingAmount = -999999999;
					if (bIsCredit) curMaxBookingAmount = -curMaxBookingAmount; // invert for sorted amount: positive or negative or both
					decimal curBookingAmountTotal = 0;
					decimal curBookingAmountTotalTax = 0;
					SessionPosSplit oSplitMax = null;
					foreach (SalesOrderTax oSalesTax in oOrder.Taxes) {
						// With several tax lines, each tax line is grouped separately. With a
						// single tax line, the collection from the check above is reused, and that
						// collection already has more than one group.
						if (oOrder.Taxes.lCount() > 1) oAccCategory = mcolGetGroupedSalesOrderPos(oTransfer, oClientInfo, oOrder, oSalesTax, lOrderType);
						if (oAccCategory == null) return false;
						foreach (GroupedOrderPos oEntry in oAccCategory) {
							oEntry.SetAccountCost(oClientInfo, oTransfer.lBookingDivisionNr, oTransfer.bSetDefaultCostCenterOnEmpty, oTransfer.bSetDefaultCostObjectiveOnEmpty);
							SessionPosSplit oSplit = new SessionPosSplit();
							oSplit.bInitCreation(oClientInfo, oPos);
							oSplit.oMember.set_Prop("AccountID", oEntry.lAccount);
							if (bIsCredit) {
								// Each split carries the gross amount, net plus tax, with negated
								// signs for cancellations. For example, net 100.00 and tax 19.00
								// give 119.00, or -119.00.
								oSplit.oMember.set_Prop("BookingAmount", -oEntry.cNetSum - oEntry.cTaxSum);
								oSplit.oMember.set_Prop("TaxAmount", -oEntry.cTaxSum);
								if (curMaxBookingAmount > oSplit.oMember.get_cProp("BookingAmount", 0)) {
									oSplitMax = oSplit;
									curMaxBookingAmount = oSplit.oMember.get_cProp("BookingAmount", 0);
								}
							} else {
								oSplit.oMember.set_Prop("BookingAmount", oEntry.cNetSum + oEntry.cTaxSum);
								oSplit.oMember.set_Prop("TaxAmount", oEntry.cTaxSum);
								if (curMaxBookingAmount < oSplit.oMember.get_cProp("BookingAmount", 0)) {
									oSplitMax = oSplit;
									curMaxBookingAmount = oSplit.oMember.get_cProp("BookingAmount", 0);
								}
							}
							oSplit.oMember.set_Prop("CostCenter", oEntry.lCostCenter);
							oSplit.oMember.set_Prop("CostObjective", oEntry.lCostObject);
							oSplit.oMember.set_Prop("ProjectID", oEntry.lProjectID);
							oSplit.oMember.set_Prop("TaxKey", oEntry.lTaxKey);
							// Groups that come from down-payment positions are marked on their
							// split with SplitPosFlags 4.
							if (oEntry.bIsPrePaymentPos) {
								oSplit.oMember.set_Prop("SplitPosFlags", 4);
							}
							// Splits with a zero amount are left out and do not count toward the
							// totals used in the correction below.
							if (oSplit.oMember.get_cProp("BookingAmount", 0) != 0) {
								oPos.oSplits.bAdd(oSplit);
								curBookingAmountTotal += oSplit.oMember.get_cProp("BookingAmount", 0);
								curBookingAmountTotalTax += oSplit.oMember.get_cProp("TaxAmount", 0);
							}
						}
					}
					// Rounding differences go onto the largest split. For example, with a header
					// of 238.00 and splits of 119.01 and 119.00 summing to 238.01, the 119.01
					// split becomes 119.00. The tax difference is handled the same way.
					if (oSplitMax != null) {
						if (curBookingAmountTotal != oPos.oMember.get_cProp("BookingAmount", 0)) oSplitMax.oMember.set_Prop("BookingAmount", oSplitMax.oMember.get_cProp("BookingAmount", 0) - (curBookingAmountTotal - oPos.oMember.get_cProp("BookingAmount", 0)));
						if (curBookingAmountTotalTax != oPos.oMember.get_cProp("TaxAmount", 0)) oSplitMax.oMember.set_Prop("TaxAmount", oSplitMax.oMember.get_cProp("TaxAmount", 0) - (curBookingAmountTotalTax - oPos.oMember.get_cProp("TaxAmount", 0)));
					}
					// When every split was zero, the turnover position is not saved. The payment,
					// stock and settlement steps below still run.
					if (oPos.oSplits.lCount() == 0) {
						bTransferOrder = false;
					}
				}

				// Credit notes use the swapped template setting. A template ID of 0 means the
				// template values are derived from the accounts already set on the position.
				if (bIsCreditNote) {
					lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDSwap'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				} else {
					lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateID'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}
				if (lBookingType == 0) {
					if (! oPos.bInitTemplateValuesFromAccounts(oClientInfo)) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
						return false;
					}
				} else if (! oPos.bInitTemplateValues(oClientInfo, lBookingType)) {
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
					return false;
				}
				oPos.oMember.set_Prop("BookingText", sOrderType);
				oPos.oMember.set_Prop("SessionPosSource", 1);
				oPos.oMember.set_Prop("ReferenceEntityID", 3000); // Sales Order
				oPos.oMember.set_Prop("ReferenceRecordID", oOrder.lOrderID);
				oPos.oMember.set_Prop("ReferenceGUID", oOrder.oMember.get_sProp("OrderGUID", ""));
				// After the template is applied, the position's tax type must be the sales type.
				// Otherwise the order aborts before anything is saved.
				if (oPos.oMember.get_lProp("TaxType", 0) != (int)wfEnumTaxTypes.wfEnumTaxTypeSales) {
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone. Steuertyp der Konten konnte nicht zugeordnet werden."));
					return false;
				}

				// lLoop counts the open items added so far and drives the suffix of their numbers.
				lLoop = 0;
				foreach (SalesOrderPayment oPayment in oOrder.Payments) {
					SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
					oOpenItem.bInitCreation(oClientInfo, oPos);
					int lBookingOrderID = 0;
					// The open-item number defaults to the order number. A manual open-item number
					// replaces it, and lBookingOrderID -1 then blocks the reference lookup below.
					string sOrderNumberCredit = oOrder.oMember.get_sProp("OrderNumber", "");
					if (oOrder.oMember.get_sProp("ManualOpenItemNumber", "").bIsNotNullOrEmpty()) {
						sOrderNumberCredit = oOrder.oMember.get_sProp("ManualOpenItemNumber", "");
						lBookingOrderID = -1;
					}
					// With the own-number settings, credit notes or cancellations keep their own
					// number instead of the referenced order's number.
					if ((bIsCreditNote && oTransfer.bUseOwnNumberForSG) || (bIsCredit && oTransfer.bUseOwnNumberForSR)) lBookingOrderID = -1;
					// Otherwise a credit note or cancellation takes the number of its referenced
					// order, so it offsets that order's open item. This happens only when the
					// referenced order's type has a non-zero Fincancials value and a non-empty
					// number.
					if ((bIsCredit || bIsCreditNote) && lBookingOrderID == 0) {
						lBookingOrderID = oOrder.oMember.get_lProp("ReferenceOrderID", 0);
						if (lBookingOrderID > 0) {
							int lRefReferenceType = DataMethods.glGetDBValue(oClientInfo, "OrderType", "tdSalesOrders", "OrderID=" + Convert.ToString(lBookingOrderID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
							int lFinancials = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + Convert.ToString(lRefReferenceType), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
							if (lFinancials != 0) {
								string sOrderNumberRef = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + Convert.ToString(lBookingOrderID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
								if (sOrderNumberRef.bIsNotNullOrEmpty()) sOrderNumberCredit = sOrderNumberRef;
							}
						}
					}
					// The first open item uses the plain number, and later ones get ".1", ".2" and
					// so on. For example, three payments on R1001 give R1001, R1001.1 and R1001.2.
					if (lLoop == 0) oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit);
					else oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit + "." + Convert.ToString(lLoop));
					oOpenItem.oMember.set_Prop("PaymentCondition", oPayment.oMember.get_lProp("PaymentCondition", 0));
					oOpenItem.oMember.set_Prop("CollectionType", oPayment.oMember.get_sProp("CollectionType", ""));
					oOpenItem.oMember.set_Prop("CashDiscountPercent1", oPayment.oMember.get_cProp("CashDiscountPercent1", 0));
					oOpenItem.oMember.set_Prop("CashDiscountPercent2", oPayment.oMember.get_cProp("CashDiscountPercent2", 0));
					oOpenItem.oMember.set_Prop("CashDiscountDuration1", oPayment.oMember.get_lProp("CashDiscountDuration1", 0));
					oOpenItem.oMember.set_Prop("CashDiscountDuration2", oPayment.oMember.get_lProp("CashDiscountDuration2", 0));
					oOpenItem.oMember.set_Prop("PaymentTarget", oPayment.oMember.get_lProp("PaymentTarget", 0));
					oOpenItem.oMember.set_Prop("ValutaDate", oPayment.oMember.get_dtProp("ValutaDate", new DateTime()));
					// Credit notes and cancellations invoice negative amounts, so their open items
					// reduce the customer balance.
					if (bIsCreditNote || bIsCredit) oOpenItem.oMember.set_Prop("InvoicedAmount", -oPayment.oMember.get_cProp("PaymentSum", 0));
					else oOpenItem.oMember.set_Prop("InvoicedAmount", oPayment.oMember.get_cProp("PaymentSum", 0));
					// The discountable share follows the order-wide ratio. With the ratio 100/119,
					// an invoiced 59.50 gives about 50.00.
					oOpenItem.oMember.set_Prop("InvoicedCashDiscountable", oOpenItem.oMember.get_cProp("InvoicedAmount", 0) * curCashDiscountAmount);
					oOpenItem.oMember.set_Prop("HasSumCashDiscountable", -1);
					oOpenItem.oMember.set_Prop("CreditCard", oPayment.oMember.get_sProp("CreditCard", ""));
					oOpenItem.oMember.set_Prop("CreditCardNumber", oPayment.oMember.get_sProp("CreditCardNumber", ""));
					oOpenItem.oMember.set_Prop("CreditCardValidTo", oPayment.oMember.get_lProp("CreditCardValidTo", 0));
					oOpenItem.oMember.set_Prop("CreditCardPermission", oPayment.oMember.get_sProp("CreditCardPermission", ""));
					oOpenItem.oMember.set_Prop("CreditCardHolder", oPayment.oMember.get_sProp("CreditCardHolder", ""));
					oOpenItem.oMember.set_Prop("CreditCardCheckNumber", oPayment.oMember.get_sProp("CreditCardCheckNumber", ""));
					oOpenItem.oMember.set_Prop("BankDataID", oPayment.oMember.get_lProp("BankDataID", 0));
					oOpenItem.oMember.set_Prop("RepresentativeID", oOrder.oMember.get_lProp("RepresentativeID", 0));
					// Payments with a zero sum are not added, and they use up no number suffix.
					if (oPayment.oMember.get_cProp("PaymentSum", 0) != 0) {
						oPos.oOpenItems.bAdd(oOpenItem);
						lLoop++;
					}
				}
			}

			// Dynamische Parameterübergabe
			oParams = new DynamicObject();
			// Handlers of this event get the order, the prepared position, which may be null, and
			// the flag. They can change the position or switch the turnover booking off.
			oParams.set_Prop("SalesOrder", oOrder);
			oParams.set_Prop("SessionPos", oPos);
			oParams.set_Prop("TurnoverBooking", bTransferOrder);
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "FMSTransfer", "SalesTurnoverBooking", "", oParams);
			// The flag read back from the event decides whether the turnover position is saved.
			bTransferOrder = oParams.get_bProp("TurnoverBooking", false);

			// The transaction starts only here. All earlier returns happen before it and need no
			// rollback.
			oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

			// Sales Turnover
			if (bTransferOrder) {
				// When saving fails, any partly stored position is deleted and the transaction is
				// rolled back, so nothing of this order remains.
				bReturn = oPos.bSave(oClientInfo, true, true);
				if (! bReturn) {
					SessionPos.bDelete(oClientInfo, oPos.oMember.get_lProp("PosID", 0));
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return false;
				}
				// When a warning user is configured and the document number was already used in a
				// booking, a task dated and due today is created for that user. The booking itself
				// still goes ahead.
				if (bReturn && oTransfer.sTaskUser.bIsNotNullOrEmpty()) {
					string sWarnText = "";
					if (! oPos.bCheckDocumentNumber(oClientInfo, ref sWarnText)) {
						dorrador.TalsaLor.Base.General.Task oTask = new dorrador.TalsaLor.Base.General.Task();
						oTask.gbNew(oClientInfo);
						DynamicObject oTsk = oTask.oMember;
						oTsk.set_Prop("UserName", oTransfer.sTaskUser);
						oTsk.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
						oTsk.set_Prop("TaskDate", DateTime.Today);
						oTsk.set_Prop("TaskDueDate", DateTime.Today);
						oTsk.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
						oTsk.set_Prop("TaskType", 2);
						string sTaskText = Entities.gsGetEntityDesc(oClientInfo, "SalesOrders", lOrderID) + StringFunctions.vbCrLf() + " - " + Dictionary.gsTranslate(oClientInfo, "Diese Belegnummer wurde bereits für eine Buchung verwendet.");
						oTsk.set_Prop("TaskDesc", Dictionary.gsTranslate(oClientInfo, "Warnung bei ERP-Übergabe"));
						oTsk.set_Prop("TaskText", sTaskText);
						oTask.glSave(oClientInfo);
					}
				}
				// The turnover PosID becomes the first entry of the list returned as sExternalID.
				if (bReturn) sSessionPosIDs = oPos.oMember.get_sProp("PosID", "");
			} else bReturn = true;

			// Payment bookings are considered only when the turnover step succeeded.
			bPaymentBooking = bReturn;
			bDirectPayment = false;
			if (bPaymentBooking) {
				// DirectPayment -1 books every payment. 1 books only the payments whose collection
				// type is marked as direct payment. Any other value books none.
				int lDirectPayment = DataMethods.glGetDBValue(oClientInfo, "DirectPayment", "tdSalesOrderTypes", "OrderType=" + Convert.ToString(oOrder.oMember.get_lProp("OrderType", 0)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lDirectPayment == -1) bPaymentBooking = true;
				else if (lDirectPayment == 1) {
					bPaymentBooking = true;
					bDirectPayment = true;
				} else bPaymentBooking = false;
			}
			// Even when the order type allows it, payment bookings need the CreatePaymentBookings
			// setting of the division.
			if (bPaymentBooking) bPaymentBooking = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='CreatePaymentBookings'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

			oParams = new DynamicObject();
			oParams.set_Prop("Order", oOrder);
			oParams.set_Prop("PaymentBooking", bPaymentBooking);
			// Handlers can switch payment bookings on or off for the whole order through the
			// PaymentBooking flag.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "FMSTransfer", "SalesPaymentBooking", "", oParams);
			bPaymentBooking = oParams.get_bProp("PaymentBooking", false);

			if (bPaymentBooking) {
				lLoop = 0;
				foreach (SalesOrderPayment oPayment in oOrder.Payments) {
					// In direct-payment mode, a payment is skipped unless its collection type
					// exists with DirectPayment set to -1.
					if (bDirectPayment) {
						if (! DataMethods.gbDBExists(oClientInfo, "ct.DirectPayment", "tdCollectionTypes ct", "ct.CollectionTypeID=" + Extensions.gs2Sql(oPayment.oMember.get_sProp("CollectionType", "")) + " AND ct.DirectPayment=-1", PublicEnums.wfEnumDataSources.wfDataSourceClient)) continue;
					}
					// Each payment gets its own position in the sales session. The customer is on
					// the credit side and the payment account on the debit side.
					oPos = new SessionPos();
					oPos.bInitSessionValues(oClientInfo, oTransfer.lSessionIDSales);
					oPos.oMember.set_Prop("SessionID", oTransfer.lSessionIDSales);
					oPos.oMember.set_Prop("DivisionNr", oTransfer.lBookingDivisionNr);
					oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("OrderNumber", ""));
					oPos.oMember.set_Prop("DocumentDate", oOrder.oMember.get_dtProp("OrderDate", new DateTime()));
					oPos.oMember.set_Prop("BookingDate", oOrder.oMember.get_dtProp("BookingDate", new DateTime()));
					oPos.oMember.set_Prop("BookingPeriod", oOrder.oMember.get_lProp("BookingPeriod", 0));
					oPos.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);

					lCustomerID = oOrder.oMember.get_lProp("CustomerID", 0);
					if (oOrder.oMember.get_lProp("InvoiceTo", 0) != 0) lCustomerID = oOrder.oMember.get_lProp("InvoiceTo", 0);
					if (oOrder.oMember.get_lProp("CentralTransactor", 0) != 0) {
						int lTransactorID = oOrder.oMember.get_lProp("CentralTransactor", 0);
						if (DataMethods.glGetDBValue(oClientInfo, "TakeOpenItems", "tdCentralTransactors", "TransactorID=" + Convert.ToString(lTransactorID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient) != 0) lCustomerID = DataMethods.glGetDBValue(oClientInfo, "TransactorCustomerID", "tdCentralTransactors", "TransactorID=" + Convert.ToString(lTransactorID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					}
					oPos.oMember.set_Prop("CreditAccount", lCustomerID);
					oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
					oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					oPos.oMember.set_Prop("CurrUnit", oOrder.oMember.get_sProp("CurrUnit", ""));
					oPos.oMember.set_Prop("CurrRate", oOrder.oMember.get_dProp("CurrRate", 0d));

					oPos.oMember.set_Prop("BookingAmount", oPayment.oMember.get_cProp("PaymentSum", 0));
					// The payment account comes from the chain in mlGetPaymentAccount. When all
					// sources give 0, the transaction rolls back with an error.
					oPos.oMember.set_Prop("DebitAccount", mlGetPaymentAccount(oClientInfo, oOrder, oPayment, oTransfer));
					if (oPos.oMember.get_lProp("DebitAccount", 0) == 0) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde noch kein Zahlungskonto in den Grundlagen hinterlegt"));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}

					// Payment positions use their own template setting. A value of 0 again means
					// the template is derived from the accounts.
					lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentDebt'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lBookingType == 0) {
						if (! oPos.bInitTemplateValuesFromAccounts(oClientInfo)) {
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone für Zahlungen. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
					} else if (! oPos.bInitTemplateValues(oClientInfo, lBookingType)) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone für Zahlungen."));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
					// The payment text is the turnover booking text followed by the translated
					// payment word, cut to 200 characters.
					oPos.oMember.set_Prop("BookingText", StringFunctions.Left(sOrderType + " " + Dictionary.gsTranslate(oClientInfo, "Zahlung"), 200));
					oPos.oMember.set_Prop("SessionPosSource", 1);
					oPos.oMember.set_Prop("ReferenceEntityID", 3000);
					oPos.oMember.set_Prop("ReferenceRecordID", oOrder.lOrderID);
					oPos.oMember.set_Prop("ReferenceGUID", oOrder.oMember.get_sProp("OrderGUID", ""));

					SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
					oOpenItem.bInitCreation(oClientInfo, oPos);
					// The open item must carry the same number as the turnover open item so that
					// the payment offsets it. The same manual-number rule and ".n" suffix apply.
					int lBookingOrderID = 0;
					string sOrderNumberCredit = oOrder.oMember.get_sProp("OrderNumber", "");
					if (oOrder.oMember.get_sProp("ManualOpenItemNumber", "").bIsNotNullOrEmpty()) {
						sOrderNumberCredit = oOrder.oMember.get_sProp("ManualOpenItemNumber", "");
						lBookingOrderID = -1;
					}
					if (lLoop == 0) oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit);
					else oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit + "." + Convert.ToString(lLoop));
					// Discount percentage 1 is taken off the payment. For example, 200.00 at 2 %
					// gives a discount of 4.00 and a paid amount of 196.00, using commercial
					// rounding to two places.
					decimal curPaymentSum = oPayment.oMember.get_cProp("PaymentSum", 0);
					decimal curCashDiscountPercent1 = oPayment.oMember.get_cProp("CashDiscountPercent1", 0);
					decimal curCashDiscountPercent = 0;
					if (curCashDiscountPercent1 > 0) {
						curCashDiscountPercent = DataTypeFunctions.gcRound((curPaymentSum * curCashDiscountPercent1) / 100, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
						curPaymentSum -= curCashDiscountPercent;
					}
					// For credit notes and cancellations, the reference number is worked out again
					// as for the turnover open items, and the paid amount and discount are
					// negated, so 196.00 and 4.00 become -196.00 and -4.00.
					if ((bIsCredit || bIsCreditNote) && lBookingOrderID == 0) {
						sOrderNumberCredit = oOrder.oMember.get_sProp("OrderNumber", "");
						if (oOrder.oMember.get_sProp("ManualOpenItemNumber", "").bIsNotNullOrEmpty()) {
							sOrderNumberCredit = oOrder.oMember.get_sProp("ManualOpenItemNumber", "");
							lBookingOrderID = -1;
						}
						if ((bIsCreditNote && oTransfer.bUseOwnNumberForSG) || (bIsCredit && oTransfer.bUseOwnNumberForSR)) lBookingOrderID = -1;
						if ((bIsCredit || bIsCreditNote) && lBookingOrderID == 0) {
							lBookingOrderID = oOrder.oMember.get_lProp("ReferenceOrderID", 0);
							if (lBookingOrderID > 0) {
								int lRefReferenceType = DataMethods.glGetDBValue(oClientInfo, "OrderType", "tdSalesOrders", "OrderID=" + Convert.ToString(lBookingOrderID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
								int lFinancials = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + Convert.ToString(lRefReferenceType), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
								if (lFinancials != 0) {
									string sOrderNumberRef = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + Convert.ToString(lBookingOrderID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
									if (sOrderNumberRef.bIsNotNullOrEmpty()) sOrderNumberCredit = sOrderNumberRef;
								}
							}
						}
						if (lLoop == 0) oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit);
						else oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit + "." + Convert.ToString(lLoop));
						curPaymentSum = -curPaymentSum;
						curCashDiscountPercent = -curCashDiscountPercent;
					}
					oOpenItem.oMember.set_Prop("PayedAmount", curPaymentSum);
					oOpenItem.oMember.set_Prop("CashDiscount", curCashDiscountPercent);
					oPos.oOpenItems.bAdd(oOpenItem);
					// The position books the net paid amount, not the full PaymentSum set earlier.
					oPos.oMember.set_Prop("BookingAmount", curPaymentSum);

					// Dynamische Parameterübergabe
					oParams = new DynamicObject();
					oParams.set_Prop("Order", oOrder);
					oParams.set_Prop("SessionPos", oPos);
					// Handlers can change the booking amount. A resulting 0 means the payment
					// position is not saved.
					SysEvents.gbRaiseBeforeEventObject(oClientInfo, "FMSTransfer", "SalesPaymentBookingPos", "", oParams);
					curPaymentSum = oPos.oMember.get_cProp("BookingAmount", 0);

					if (curPaymentSum != 0) {
						bool bPaymentSaved = oPos.bSave(oClientInfo, true, true);
						if (! bPaymentSaved) {
							SessionPos.bDelete(oClientInfo, oPos.oMember.get_lProp("PosID", 0));
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
						// Each saved payment PosID is appended after a ';'.
						if (oPos.oMember.get_lProp("PosID", 0) != 0) sSessionPosIDs = sSessionPosIDs + ";" + oPos.oMember.get_sProp("PosID", "");
					}
					// The suffix counter goes up for every payment that reaches this point,
					// whether or not its position was saved.
					lLoop++;
				}
			}

			// Invoice for Stock
			if (! bIsCreditNote && lStockAccType != 0) {
				// Stock-out bookings run for invoices and cancellations only, never for credit
				// notes, and only when stock booking is enabled.
				string sTextMatchcode, sTextProduct;

				string sOrderText = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTextStockOut'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				bool bErrorOnStockBooking = false;
				// Mode 1 values every goods position, and other non-zero modes value only products
				// flagged for stock booking. A zero value while the error setting is on sets
				// bErrorOnStockBooking and rolls back.
				Sys.Tools.Collection oAccCategoryStock = mcolGetGroupedSalesOrderPosStock(oTransfer, oClientInfo, oOrder.lOrderID, lStockAccType == 1, ref bErrorOnStockBooking);
				if (bErrorOnStockBooking) {
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return false;
				}
				foreach (GroupedOrderPosStock oAccCat3 in oAccCategoryStock) {
					sTextMatchcode = sOrderText;
					// $10 and $11 are replaced before $1 for the same reason as in the turnover
					// text. In this text, $5 and $6 stand for the product number and the product
					// matchcode, looked up only when they occur.
					if (sTextMatchcode.Contains("$10")) {
						sTextMatchcode = sTextMatchcode.Replace("$10", oOrder.oMember.get_lProp("ProjectID", 0) > 0 ? DataMethods.gsGetDBValue(oClientInfo, "ProjectNumber", "tdProjects", "ProjectID=" + Convert.ToString(oOrder.oMember.get_lProp("ProjectID", 0)), "", PublicEnums.wfEnumDataSources.wfDataSourceClient) : string.Empty);
					}
					if (sTextMatchcode.Contains("$11")) { 
						sTextMatchcode = sTextMatchcode.Replace("$11", oOrder.oMember.get_sProp("PaymentRefInfo", ""));
					}
					sTextMatchcode = sTextMatchcode.Replace("$1", sReferenceText);
					sTextMatchcode = sTextMatchcode.Replace("$2", oOrder.oMember.get_sProp("OrderNumber", ""));
					sTextMatchcode = sTextMatchcode.Replace("$3", oOrder.oMember.get_sProp("CustomerNumber", ""));
					sTextMatchcode = sTextMatchcode.Replace("$4", oOrder.oMember.get_sProp("Matchcode", ""));
					sTextMatchcode = sTextMatchcode.Replace("$8", oOrder.oMember.get_sProp("Name1", ""));
					sTextMatchcode = sTextMatchcode.Replace("$9", oOrder.oMember.get_sProp("Name2", ""));
					if (StringFunctions.InStr(-1, sTextMatchcode, "$5", true) > 0) {
						sTextProduct = "";
						if (oAccCat3.lProductID != 0) sTextProduct = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + Convert.ToString(oAccCat3.lProductID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						sTextMatchcode = sTextMatchcode.Replace("$5", sTextProduct);
					}
					if (StringFunctions.InStr(-1, sTextMatchcode, "$6", true) > 0) {
						sTextProduct = "";
						if (oAccCat3.lProductID != 0) sTextProduct = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProducts", "ProductID=" + Convert.ToString(oAccCat3.lProductID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						sTextMatchcode = sTextMatchcode.Replace("$6", sTextProduct);
					}
					sTextMatchcode = StringFunctions.Left(sTextMatchcode, 200);

					// Both the stock account and the cost account must be known, from the product
					// or from the default settings. Otherwise the transaction rolls back.
					if (oAccCat3.lAccount == 0 || oAccCat3.lAccount2 == 0) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde kein Standardkonto für die Wareneinsatzbuchung angegeben."));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
					oAccCat3.SetAccountCost(oClientInfo, oTransfer.lBookingDivisionNr, oTransfer.bSetDefaultCostCenterOnEmpty, oTransfer.bSetDefaultCostObjectiveOnEmpty);

					oPos = new SessionPos();
					oPos.bInitSessionValues(oClientInfo, oTransfer.lSessionIDSales);
					oPos.oMember.set_Prop("SessionID", oTransfer.lSessionIDSales);
					oPos.oMember.set_Prop("DivisionNr", oTransfer.lBookingDivisionNr);
					oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("OrderNumber", ""));
					oPos.oMember.set_Prop("DocumentDate", oOrder.oMember.get_dtProp("OrderDate", new DateTime()));
					oPos.oMember.set_Prop("BookingDate", oOrder.oMember.get_dtProp("BookingDate", new DateTime()));
					oPos.oMember.set_Prop("BookingPeriod", oOrder.oMember.get_lProp("BookingPeriod", 0));
					oPos.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
					// Stock amounts are booked in the internal currency of the current period and
					// without tax.
					oPos.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod));
					oPos.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypeNone);
					oPos.oMember.set_Prop("TaxDirection", wfEnumTaxDirections.ecInputOutput);
					oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					// For invoices, the cost account (lAccount2) is debited and the stock account
					// (lAccount) is credited. The swapped branch applies to credit notes.
					if (bIsCreditNote) {
						oPos.oMember.set_Prop("DebitAccount", oAccCat3.lAccount);
						oPos.oMember.set_Prop("CreditAccount", oAccCat3.lAccount2);
					} else {
						oPos.oMember.set_Prop("DebitAccount", oAccCat3.lAccount2);
						oPos.oMember.set_Prop("CreditAccount", oAccCat3.lAccount);
					}
					// The net sum is rounded to the precision of the internal currency before it
					// is booked.
					oAccCat3.cNetSum = Currencies.gcCurrRound(oClientInfo, oAccCat3.cNetSum, oPos.oMember.get_sProp("CurrUnit", ""));
					if (bIsCredit) oPos.oMember.set_Prop("BookingAmount", -oAccCat3.cNetSum);
					else oPos.oMember.set_Prop("BookingAmount", oAccCat3.cNetSum);

					if (oAccCat3.lCostCenter != 0 || oAccCat3.lCostObject != 0 || oAccCat3.lProjectID != 0) {
						SessionPosCostAcc oCostAcc = new SessionPosCostAcc();
						oCostAcc.bInitCreation(oClientInfo, oPos);
						oCostAcc.oMember.set_Prop("CostCenter", oAccCat3.lCostCenter);
						oCostAcc.oMember.set_Prop("CostObjective", oAccCat3.lCostObject);
						oCostAcc.oMember.set_Prop("ProjectID", oAccCat3.lProjectID);
						// The net sum is negated in place for cancellations, so the cost line
						// matches the negated booking amount. Which side gets the amount depends
						// on whether the position's debit or credit account carries costs.
						if (bIsCredit) oAccCat3.cNetSum = -oAccCat3.cNetSum;
						if (oPos.bDebitCost(oClientInfo)) {
							oCostAcc.oMember.set_Prop("DebitAmount", oAccCat3.cNetSum);
							oCostAcc.oMember.set_Prop("DebitAmountInternal", oAccCat3.cNetSum);
						}
						if (oPos.bCreditCost(oClientInfo)) {
							oCostAcc.oMember.set_Prop("CreditAmount", oAccCat3.cNetSum);
							oCostAcc.oMember.set_Prop("CreditAmountInternal", oAccCat3.cNetSum);
						}
						oPos.oCostAccs.bAdd(oCostAcc);
					}
					// Stock-out positions use their own template setting, which falls back to
					// account-derived values when it is 0.
					lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDStockOut'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lBookingType == 0) {
						if (! oPos.bInitTemplateValuesFromAccounts(oClientInfo)) {
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Bestandsabgangs-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
					} else if (! oPos.bInitTemplateValues(oClientInfo, lBookingType)) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone des Bestandsabgangs."));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
					oPos.oMember.set_Prop("BookingText", sTextMatchcode);
					oPos.oMember.set_Prop("SessionPosSource", 1);
					oPos.oMember.set_Prop("ReferenceEntityID", 3000); // Sales Order
					oPos.oMember.set_Prop("ReferenceRecordID", oOrder.lOrderID);
					oPos.oMember.set_Prop("ReferenceGUID", oOrder.oMember.get_sProp("OrderGUID", ""));

					// Groups with a zero value are not saved and add no PosID.
					if (oAccCat3.cNetSum != 0) {
						bReturn = oPos.bSave(oClientInfo, true, true);
						if (! bReturn) {
							SessionPos.bDelete(oClientInfo, oPos.oMember.get_lProp("PosID", 0));
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
						sSessionPosIDs = sSessionPosIDs + ";" + Convert.ToString(oPos.oMember.get_lProp("PosID", 0));
					}
				}
			}
				
			// A final invoice settles the down-payment requests behind it. The MainPosIDs of its
			// positions lead to the initial orders, and from there to request orders of
			// Fincancials type -3 for the same customer.
			if (lOrderType == -4) { // Final Invoice
				string sOrders = "";
				foreach (SalesOrderPos oSalesOrderPos in oOrder.Positions) {
					if (oSalesOrderPos.oMember.get_lProp("MainPosID", 0) != 0) {
						if (sOrders.bIsNotNullOrEmpty()) sOrders += ",";
						sOrders += Convert.ToString(oSalesOrderPos.oMember.get_lProp("MainPosID", 0));
					}
				}
				if (sOrders.bIsNotNullOrEmpty()) {
					string sWhere = "sot.Fincancials = -3 AND so.CustomerID=" + Convert.ToString(oOrder.oMember.get_lProp("CustomerID", 0)) + " AND so.ReferenceOrderID IN (SELECT InitialOrderID FROM tdSalesOrderMainPos WHERE MainPositionID IN (" + sOrders + "))";
					Recordset rstPayReqs = DataMethods.grsGetDBRecordset(oClientInfo, "so.OrderNumber", "tdSalesOrders so INNER JOIN tdSalesOrderTypes sot ON so.OrderType=sot.OrderType", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
					while (! rstPayReqs.EOF) {
						string sWhere2;
						// The open item is searched under the order's customer, and also under the
						// InvoiceTo customer when one is set.
						if (oOrder.oMember.get_lProp("InvoiceTo", 0) != 0) sWhere2 = " CustomerID IN (" + Convert.ToString(oOrder.oMember.get_lProp("CustomerID", 0)) + "," + Convert.ToString(oOrder.oMember.get_lProp("InvoiceTo", 0)) + ")";
						else sWhere2 = " CustomerID = " + Convert.ToString(oOrder.oMember.get_lProp("CustomerID", 0));

						int lOpenItemID = DataMethods.glGetDBValue(oClientInfo, "OpenItemID", "tdOpenItemsDebtMain", "OpenItemNr=" + Extensions.gs2Sql(rstPayReqs.get_Fields("OrderNumber").sValue) + " AND " + sWhere2, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						// The remaining balance is invoiced minus cash discount minus paid, all in
						// internal amounts. For example, 1190.00 - 0 - 1000.00 leaves 190.00 to
						// settle.
						decimal curOpenSum = DataMethods.gcGetDBValue(oClientInfo, "SumInvoicedInternal - SumCashDiscountInternal - SumPayedInternal", "tdOpenItemsDebtMain", "OpenItemID=" + Convert.ToString(lOpenItemID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (curOpenSum != 0) {
							// An open balance is closed with a booking in the sales session on the
							// order's booking date. An empty result means failure and rolls back,
							// "-1" means no position was written, and any other result is appended
							// to the PosID list.
							sWhere2 = OpenItemBooking.gsOpenItemCompleteDebt(oClientInfo, lOpenItemID, 0, 0, 0, oTransfer.lSessionIDSales, Dictionary.gsTranslate(oClientInfo, "Ausbuchen Anzahlungs-OP"), 1, oOrder.oMember.get_dtProp("BookingDate", new DateTime()));
							if (sWhere2.bIsNullOrEmpty()) {
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}
							if (sWhere2 != "-1") sSessionPosIDs = sSessionPosIDs + ";" + sWhere2;
						}
						rstPayReqs.MoveNext();
					}
				}
			}

			// Document Reference
			if (StringFunctions.Left(sSessionPosIDs, 1) == ";") sSessionPosIDs = StringFunctions.Mid(sSessionPosIDs, 2);
			// Documents linked to the order whose group has AddAccountingReference set are linked
			// to every new position. For example, two documents and three PosIDs give six links.
			if (! string.IsNullOrEmpty(sSessionPosIDs)) {
				Recordset rstDoc = DataMethods.grsGetDBRecordset(oClientInfo, "d.DocumentID", "tdDocumentReferences dr INNER JOIN tsDocumentReferenceTypes drt ON dr.TypeID=drt.TypeID AND drt.EntityName='SalesOrders' INNER JOIN tdDocuments d ON dr.DocumentID=d.DocumentID LEFT JOIN tdDocumentGroups dg ON d.DocumentGroup=dg.DocumentGroupName", "dg.AddAccountingReference=-1 AND dr.ReferenceID=" + Convert.ToString(lOrderID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (! rstDoc.EOF) {
					string[] sReferences = sSessionPosIDs.Split(';');
					foreach (string sReference in sReferences) {
						int lPosID = DataTypeFunctions.glCInt(sReference);
						if (lPosID != 0) {
							rstDoc.MoveFirst();
							while (! rstDoc.EOF) {
								DocDocumentsT.gbAddDocumentRef(oClientInfo, rstDoc.get_Fields("DocumentID").lValue, lPosID, 45);
								rstDoc.MoveNext();
							}
						}
					}
				}
			}

			// An after-event handler can veto the whole order by setting Rollback, which undoes
			// every position written since BeginTrans.
			oParams = new DynamicObject();
			oParams.set_Prop("Order", oOrder);
			oParams.set_Prop("Transfer", oTransfer);
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "FMSTransfer", "TransferSalesOrder", "", oParams);
			if (oParams.get_bProp("Rollback", false)) {
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}

			// Commit happens only after every booking step and the document links have succeeded.
			oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

			// An order that wrote no positions reports "-1", so gbUndoProcess finds nothing to
			// delete.
			if (sSessionPosIDs.bIsNullOrEmpty()) sSessionPosIDs = "-1";
			sExternalID = sSessionPosIDs;
			// bReturn holds the result of the last save that ran, or true when the turnover step
			// was skipped.
			return bReturn;
		}

		/// <summary>
		/// Books one purchase order: the turnover position with supplier open items, optional
		/// stock-in bookings and the document links, all in one transaction. Unlike the sales
		/// routine, it has no payment bookings, no down-payment settlement and no final event, and
		/// it books stock for credit notes as well. Only credit notes (1) and cancellations (2) are
		/// special, and every other type is booked as an incoming invoice.
		/// </summary>
		private bool mbTransferPurchaseOrder(ClientInfo oClientInfo, clsTransfer oTransfer, int lOrderID, ref string sExternalID)
		{
			PurchaseOrder oOrder = new PurchaseOrder();
			dorrador.Sys.Tools.Collection oAccCategory = null;
			GroupedOrderPos oAccCat;
			int lBookingType;
			bool bInputOrder = false;
			bool bIsCredit = false;

			if (! oOrder.gbLoad(oClientInfo, lOrderID, false)) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Belegs $1").Replace("$1", Convert.ToString(lOrderID)), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}
			int lPeriod = oTransfer.lBookingPeriod;
			if (oClientInfo.oSessionCache.gbExistsValue("Accounting", "Transfer", "BookingPeriod")) lPeriod = oClientInfo.oSessionCache.glGetValue("Accounting", "Transfer", "BookingPeriod", lPeriod);
			if (oOrder.oMember.get_lProp("BookingPeriod", 0) != lPeriod) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Der Beleg liegt außerhalb der gewählten Periode"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return false;
			}

			string sExternalIDDeleted = "";
			// Any creditor open item already recorded for this order is deleted before the new
			// booking is built.
			OpenItems.Accounting.OICredAccounting.gbDeleteOpenItem(oClientInfo, oOrder.lOrderID, false, ref sExternalIDDeleted);

			bool bTransferOrder;
			DateTime dtSupplierDate;
			bool bPurchaseReferenceToDocumentNumber;
			bool bReturn;
			int lStockAccType;
			// Here the zero-sum shortcut returns "-1" whenever no goods position has turnover,
			// whatever the stock-booking setting.
			if (oOrder.oMember.get_cProp("OrderSum", 0) == 0) {
				bool bGotItems = false;
				foreach (PurchaseOrderPos oBookPos in oOrder.Positions) {
					if ((oBookPos.oMember.get_lProp("PosType", 0) == 1 || oBookPos.oMember.get_lProp("PosType", 0) == 2) && oBookPos.oMember.get_cProp("Turnover", 0) != 0) {
						bGotItems = true;
						break;
					}
				}
				if (! bGotItems) {
					sExternalID = "-1";
					return true; // nur Leerposten
				}
			}

			bTransferOrder = true;
			int lOrderType = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdPurchaseOrderTypes", "OrderType=" + Convert.ToString(oOrder.oMember.get_lProp("OrderType", 0)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			string sOrderType, sReferenceText;
			// bInputOrder marks credit notes, which have their sides swapped. bIsCredit marks
			// cancellations, which have their amounts negated.
			switch (lOrderType) {
				case 1: // Creditnote
					sOrderType = Dictionary.gsTranslate(oClientInfo, "Gutschrift");
					bInputOrder = true;
					break;
				case 2: // Cancellation
					sOrderType = Dictionary.gsTranslate(oClientInfo, "Stornorechnung");
					bIsCredit = true;
					break;
				default: // Invoice
					sOrderType = Dictionary.gsTranslate(oClientInfo, "Rechnungseingang");
					break;
			}
			sReferenceText = sOrderType;
			// $10 is replaced before $1 so that the "$1" prefix of "$10" is not replaced first. $3
			// is the supplier number, and $11 is not used in purchase texts.
			if (oTransfer.sBookingTextPurchase.bIsNotNullOrEmpty()) {
				sOrderType = oTransfer.sBookingTextPurchase;
				if (sOrderType.Contains("$10")) {
					sOrderType = sOrderType.Replace("$10", oOrder.oMember.get_lProp("ProjectID", 0) > 0 ? DataMethods.gsGetDBValue(oClientInfo, "ProjectNumber", "tdProjects", "ProjectID=" + Convert.ToString(oOrder.oMember.get_lProp("ProjectID", 0)), "", PublicEnums.wfEnumDataSources.wfDataSourceClient) : string.Empty);
				}
				sOrderType = sOrderType.Replace("$1", sReferenceText);
				sOrderType = sOrderType.Replace("$2", oOrder.oMember.get_sProp("OrderNumber", ""));
				sOrderType = sOrderType.Replace("$3", oOrder.oMember.get_sProp("SupplierNumber", ""));
				sOrderType = sOrderType.Replace("$4", oOrder.oMember.get_sProp("Matchcode", ""));
				sOrderType = sOrderType.Replace("$5", oOrder.oMember.get_sProp("ReferenceText", ""));
				sOrderType = sOrderType.Replace("$6", oOrder.oMember.get_sProp("ReferenceOrderNumber", ""));
				sOrderType = sOrderType.Replace("$7", oOrder.oMember.get_sProp("MainReferenceNumber", ""));
				sOrderType = sOrderType.Replace("$8", oOrder.oMember.get_sProp("Name1", ""));
				sOrderType = sOrderType.Replace("$9", oOrder.oMember.get_sProp("Name2", ""));
				sOrderType = StringFunctions.Left(sOrderType, 200);
			}

			SessionPos oPos = new SessionPos();
			oPos.bInitSessionValues(oClientInfo, oTransfer.lSessionIDPurchase);
			oPos.oMember.set_Prop("SessionID", oTransfer.lSessionIDPurchase);
			oPos.oMember.set_Prop("DivisionNr", oTransfer.lBookingDivisionNr);
			oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("OrderNumber", ""));
			dtSupplierDate = DateTime.MinValue;
			// With the PurchaseSupplierDateAsOrderDate setting on, a supplier date later than
			// DateTime.MinValue becomes the document date. Otherwise the order date is used.
			if (DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='PurchaseSupplierDateAsOrderDate' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
				dtSupplierDate = oOrder.oMember.get_dtProp("SupplierDate", new DateTime());
			}
			if (dtSupplierDate > DateTime.MinValue) {
				oPos.oMember.set_Prop("DocumentDate", dtSupplierDate);
			} else {
				oPos.oMember.set_Prop("DocumentDate", oOrder.oMember.get_dtProp("OrderDate", new DateTime()));
			}
			oPos.oMember.set_Prop("BookingDate", oOrder.oMember.get_dtProp("BookingDate", new DateTime()));
			oPos.oMember.set_Prop("BookingPeriod", oOrder.oMember.get_lProp("BookingPeriod", 0));
			oPos.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
			oPos.oMember.set_Prop("VATNumber", oOrder.oMember.get_sProp("VATNumber", ""));
			oPos.oMember.set_Prop("TaxEUCountry", oOrder.oMember.get_sProp("TaxEUCountry", ""));
			if (oOrder.oMember.get_lProp("PeriodAdjustmentFrom", 0) > 0) oPos.oMember.set_Prop("PeriodAdjustmentFrom", oOrder.oMember.get_lProp("PeriodAdjustmentFrom", 0));
			if (oOrder.oMember.get_lProp("PeriodAdjustmentTo", 0) > 0) oPos.oMember.set_Prop("PeriodAdjustmentTo", oOrder.oMember.get_lProp("PeriodAdjustmentTo", 0));
			bPurchaseReferenceToDocumentNumber = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='PurchaseReferenceToDocumentNumber' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// With the reference setting on, the supplier's reference number becomes the document
			// number and the own order number moves to DocumentNumber2, but only when a reference
			// number exists.
			if (bPurchaseReferenceToDocumentNumber) {
				if (oOrder.oMember.get_sProp("ReferenceOrderNumber", "").bIsNotNullOrEmpty()) {
					oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("ReferenceOrderNumber", ""));
					oPos.oMember.set_Prop("DocumentNumber2", oOrder.oMember.get_sProp("OrderNumber", ""));
				}
			}

			// The personal account is the supplier, or the InvoiceFrom supplier when that is set.
			int lSupplierID = oOrder.oMember.get_lProp("SupplierID", 0);
			if (oOrder.oMember.get_lProp("InvoiceFrom", 0) != 0) lSupplierID = oOrder.oMember.get_lProp("InvoiceFrom", 0);
			// Credit notes put the supplier on the debit side. Invoices and cancellations put it
			// on the credit side, with the expense side filled from the groups.
			if (bInputOrder) {
				oPos.oMember.set_Prop("DebitAccount", lSupplierID);
				oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
				oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
			} else {
				oPos.oMember.set_Prop("CreditAccount", lSupplierID);
				oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
				oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
			}
			oPos.oMember.set_Prop("CurrUnit", oOrder.oMember.get_sProp("CurrUnit", ""));
			oPos.oMember.set_Prop("CurrRate", oOrder.oMember.get_dProp("CurrRate", 0d));

			if (oOrder.Taxes.lCount() == 0) return false;

			decimal curCashDiscountAmount = 1;
			// This is the same discountable ratio as for sales: the discountable sum divided by
			// gross, or 1 when gross is 0.
			if (oOrder.oMember.get_cProp("OrderSumGross", 0) != 0) curCashDiscountAmount = oOrder.oMember.get_cProp("OrderSumCashDiscountable", 0) / oOrder.oMember.get_cProp("OrderSumGross", 0);
			if (bIsCredit) {
				oPos.oMember.set_Prop("BookingAmount", -oOrder.oMember.get_cProp("OrderSumGross", 0));
				oPos.oMember.set_Prop("TaxAmount", -oOrder.oMember.get_cProp("TaxSum", 0));
			} else {
				oPos.oMember.set_Prop("BookingAmount", oOrder.oMember.get_cProp("OrderSumGross", 0));
				oPos.oMember.set_Prop("TaxAmount", oOrder.oMember.get_cProp("TaxSum", 0));
			}

			// The split rule is the same as for sales: several tax lines, or one tax line with
			// several account groups.
			bool bSplit = oOrder.Taxes.lCount() > 1;

			if (! bSplit) {
				oAccCategory = mcolGetGroupedPurchaseOrderPos(oTransfer, oClientInfo, oOrder, oOrder.Taxes.get_oItem(0));
				if (oAccCategory == null) return false;
				if (oAccCategory.Count() == 0) return false;
				if (oAccCategory.Count() > 1) bSplit = true;
			}

			if (! bSplit) {
				oAccCat = (GroupedOrderPos)oAccCategory[0];
				if (oOrder.oMember.get_cProp("OrderSum", 0) == 0 && oAccCat.cNetSum == 0) {
					sExternalID = "-1";
					return true; // nur Leerposten
				}
				oAccCat.SetAccountCost(oClientInfo, oTransfer.lBookingDivisionNr, oTransfer.bSetDefaultCostCenterOnEmpty, oTransfer.bSetDefaultCostObjectiveOnEmpty);
				if (bInputOrder) oPos.oMember.set_Prop("CreditAccount", oAccCat.lAccount);
				else oPos.oMember.set_Prop("DebitAccount", oAccCat.lAccount);
				oPos.oMember.set_Prop("TaxKey", oAccCat.lTaxKey);
				if (oAccCat.lCostCenter != 0 || oAccCat.lCostObject != 0 || oAccCat.lProjectID != 0) {
					SessionPosCostAcc oCostAcc = new SessionPosCostAcc();
					oCostAcc.bInitCreation(oClientInfo, oPos);
					oCostAcc.oMember.set_Prop("CostCenter", oAccCat.lCostCenter);
					oCostAcc.oMember.set_Prop("CostObjective", oAccCat.lCostObject);
					oCostAcc.oMember.set_Prop("ProjectID", oAccCat.lProjectID);
					// For cancellations, the group's net sum is negated in place so the cost line
					// matches the negated booking amount.
					if (bIsCredit) oAccCat.cNetSum = -oAccCat.cNetSum;
					if (bInputOrder) {
						oCostAcc.oMember.set_Prop("DebitAmount", 0);
						oCostAcc.oMember.set_Prop("CreditAmount", oAccCat.cNetSum);
						oCostAcc.oMember.set_Prop("CreditAmountInternal", Currencies.gcCurrConvert(oClientInfo, oAccCat.cNetSum, oPos.oMember.get_dtProp("BookingDate", new DateTime()), oPos.oMember.get_sProp("CurrUnit", ""), oPos.oMember.get_dProp("CurrRate", 0d)));
					} else {
						oCostAcc.oMember.set_Prop("CreditAmount", 0);
						oCostAcc.oMember.set_Prop("DebitAmount", oAccCat.cNetSum);
						oCostAcc.oMember.set_Prop("DebitAmountInternal", Currencies.gcCurrConvert(oClientInfo, oAccCat.cNetSum, oPos.oMember.get_dtProp("BookingDate", new DateTime()), oPos.oMember.get_sProp("CurrUnit", ""), oPos.oMember.get_dProp("CurrRate", 0d)));
					}
					oPos.oCostAccs.bAdd(oCostAcc);
				}
			} else { // Split
				// The sentinel works as on the sales side: very low for invoices to find the
				// largest split, and inverted for cancellations to find the most negative one.
				decimal curMaxBookingAmount = -999999999;
				if (bIsCredit) curMaxBookingAmount = -curMaxBookingAmount;
				decimal curBookingAmountTotal = 0;
				decimal curBookingAmountTotalTax = 0;
				SessionPosSplit oSplitMax = null;
				foreach (PurchaseOrderTax oPurchaseTax in oOrder.Taxes) {
					if (oOrder.Taxes.lCount() > 1) oAccCategory = mcolGetGroupedPurchaseOrderPos(oTransfer, oClientInfo, oOrder, oPurchaseTax);
					if (oAccCategory == null) return false;
					foreach (GroupedOrderPos oEntry in oAccCategory) {
						SessionPosSplit oSplit = new SessionPosSplit();
						oSplit.bInitCreation(oClientInfo, oPos);
						oSplit.oMember.set_Prop("AccountID", oEntry.lAccount);
						// The split's AccountID is taken before SetAccountCost is called here. The
						// cost dimensions below are read after it.
						oEntry.SetAccountCost(oClientInfo, oTransfer.lBookingDivisionNr, oTransfer.bSetDefaultCostCenterOnEmpty, oTransfer.bSetDefaultCostObjectiveOnEmpty);
						if (bIsCredit) {
							oSplit.oMember.set_Prop("BookingAmount", -oEntry.cNetSum - oEntry.cTaxSum);
							oSplit.oMember.set_Prop("TaxAmount", -oEntry.cTaxSum);
							if (curMaxBookingAmount > oSplit.oMember.get_cProp("BookingAmount", 0)) {
								oSplitMax = oSplit;
								curMaxBookingAmount = oSplit.oMember.get_cProp("BookingAmount", 0);
							}
						} else {
							oSplit.oMember.set_Prop("BookingAmount", oEntry.cNetSum + oEntry.cTaxSum);
							oSplit.oMember.set_Prop("TaxAmount", oEntry.cTaxSum);
							if (curMaxBookingAmount < oSplit.oMember.get_cProp("BookingAmount", 0)) {
								oSplitMax = oSplit;
								curMaxBookingAmount = oSplit.oMember.get_cProp("BookingAmount", 0);
							}
						}
						oSplit.oMember.set_Prop("CostCenter", oEntry.lCostCenter);
						oSplit.oMember.set_Prop("CostObjective", oEntry.lCostObject);
						oSplit.oMember.set_Prop("ProjectID", oEntry.lProjectID);
						oSplit.oMember.set_Prop("TaxKey", oEntry.lTaxKey);
						if (oSplit.oMember.get_cProp("BookingAmount", 0) != 0) {
							oPos.oSplits.bAdd(oSplit);
							curBookingAmountTotal += oSplit.oMember.get_cProp("BookingAmount", 0);
							curBookingAmountTotalTax += oSplit.oMember.get_cProp("TaxAmount", 0);
						}
					}
				}
				// The header and split totals are reconciled by adjusting the largest split,
				// exactly as for sales orders.
				if (oSplitMax != null) {
					if (curBookingAmountTotal != oPos.oMember.get_cProp("BookingAmount", 0)) oSplitMax.oMember.set_Prop("BookingAmount", oSplitMax.oMember.get_cProp("BookingAmount", 0) - (curBookingAmountTotal - oPos.oMember.get_cProp("BookingAmount", 0)));
					if (curBookingAmountTotalTax != oPos.oMember.get_cProp("TaxAmount", 0)) oSplitMax.oMember.set_Prop("TaxAmount", oSplitMax.oMember.get_cProp("TaxAmount", 0) - (curBookingAmountTotalTax - oPos.oMember.get_cProp("TaxAmount", 0)));
				}
				if (oPos.oSplits.lCount() == 0) {
					bTransferOrder = false;
				}
			}

			// Credit notes use the swapped purchase template. A value of 0 again derives the
			// template from the accounts.
			if (bInputOrder) lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPurchaseSwap'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			else lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPurchase'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lBookingType == 0) {
				if (! oPos.bInitTemplateValuesFromAccounts(oClientInfo)) {
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
					return false;
				}
			} else if (! oPos.bInitTemplateValues(oClientInfo, lBookingType)) {
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
				return false;
			}
			oPos.oMember.set_Prop("BookingText", sOrderType);
			oPos.oMember.set_Prop("SessionPosSource", 1);
			oPos.oMember.set_Prop("ReferenceEntityID", 4000); // Purchase Order
			oPos.oMember.set_Prop("ReferenceRecordID", oOrder.lOrderID);
			oPos.oMember.set_Prop("ReferenceGUID", oOrder.oMember.get_sProp("OrderGUID", ""));
			// After the template is applied, the tax type must be the purchase type. Otherwise
			// nothing is saved.
			if (oPos.oMember.get_lProp("TaxType", 0) != (int)wfEnumTaxTypes.wfEnumTaxTypePurchase) {
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone. Steuertyp der Konten konnte nicht zugeordnet werden."));
				return false;
			}

			// This setting lets the supplier's reference number become the open-item number.
			bool bEnsureOpenItemReference = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OpenItemNumberPurchaseReference'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

			int lLoop = 0;
			foreach (PurchaseOrderPayment oPayment in oOrder.Payments) {
				SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
				oOpenItem.bInitCreation(oClientInfo, oPos);

				int lBookingOrderID = 0;
				string sOrderNumberCredit = oOrder.oMember.get_sProp("OrderNumber", "");
				// When a reference number is used, lBookingOrderID -1 blocks the referenced-order
				// lookup. Without the document-number setting, the reference also goes to
				// DocumentNumber2.
				if (bEnsureOpenItemReference && oOrder.oMember.get_sProp("ReferenceOrderNumber", "").bIsNotNullOrEmpty()) {
					sOrderNumberCredit = oOrder.oMember.get_sProp("ReferenceOrderNumber", "");
					lBookingOrderID = -1;
					if (! bPurchaseReferenceToDocumentNumber) oPos.oMember.set_Prop("DocumentNumber2", oOrder.oMember.get_sProp("ReferenceOrderNumber", ""));
				}
				// Credit notes and cancellations take the referenced order's number. When that
				// number is empty, they fall back to their own number and reset the ID.
				if ((bIsCredit || bInputOrder) && lBookingOrderID == 0) {
					lBookingOrderID = oOrder.oMember.get_lProp("ReferenceOrderID", 0);
					if (lBookingOrderID > 0) {
						sOrderNumberCredit = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdPurchaseOrders", "OrderID=" + Convert.ToString(lBookingOrderID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (sOrderNumberCredit.bIsNullOrEmpty()) {
							sOrderNumberCredit = oOrder.oMember.get_sProp("OrderNumber", "");
							lBookingOrderID = 0;
						}
					}
				}
				// The numbering is the same as for sales: a plain number first, then ".1", ".2"
				// for later non-zero payments.
				if (lLoop == 0) oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit);
				else oOpenItem.oMember.set_Prop("OpenItemNumber", sOrderNumberCredit + "." + Convert.ToString(lLoop));
				oOpenItem.oMember.set_Prop("PaymentCondition", oPayment.oMember.get_lProp("PaymentCondition", 0));
				oOpenItem.oMember.set_Prop("CollectionType", oPayment.oMember.get_sProp("CollectionType", ""));
				oOpenItem.oMember.set_Prop("CashDiscountPercent1", oPayment.oMember.get_cProp("CashDiscountPercent1", 0));
				oOpenItem.oMember.set_Prop("CashDiscountPercent2", oPayment.oMember.get_cProp("CashDiscountPercent2", 0));
				oOpenItem.oMember.set_Prop("CashDiscountDuration1", oPayment.oMember.get_lProp("CashDiscountDuration1", 0));
				oOpenItem.oMember.set_Prop("CashDiscountDuration2", oPayment.oMember.get_lProp("CashDiscountDuration2", 0));
				oOpenItem.oMember.set_Prop("PaymentTarget", oPayment.oMember.get_lProp("PaymentTarget", 0));
				oOpenItem.oMember.set_Prop("ValutaDate", oPayment.oMember.get_dtProp("ValutaDate", new DateTime()));
				if (bInputOrder || bIsCredit) oOpenItem.oMember.set_Prop("InvoicedAmount", -oPayment.oMember.get_cProp("PaymentSum", 0));
				else oOpenItem.oMember.set_Prop("InvoicedAmount", oPayment.oMember.get_cProp("PaymentSum", 0));
				oOpenItem.oMember.set_Prop("InvoicedCashDiscountable", oOpenItem.oMember.get_cProp("InvoicedAmount", 0) * curCashDiscountAmount);
				oOpenItem.oMember.set_Prop("HasSumCashDiscountable", -1);
				oOpenItem.oMember.set_Prop("CreditCard", oPayment.oMember.get_sProp("CreditCard", ""));
				oOpenItem.oMember.set_Prop("CreditCardNumber", oPayment.oMember.get_sProp("CreditCardNumber", ""));
				oOpenItem.oMember.set_Prop("CreditCardValidTo", oPayment.oMember.get_lProp("CreditCardValidTo", 0));
				oOpenItem.oMember.set_Prop("CreditCardPermission", oPayment.oMember.get_sProp("CreditCardPermission", ""));
				oOpenItem.oMember.set_Prop("CreditCardHolder", oPayment.oMember.get_sProp("CreditCardHolder", ""));
				oOpenItem.oMember.set_Prop("CreditCardCheckNumber", oPayment.oMember.get_sProp("CreditCardCheckNumber", ""));
				oOpenItem.oMember.set_Prop("BankDataID", oPayment.oMember.get_lProp("BankDataID", 0));
				if (oPayment.oMember.get_cProp("PaymentSum", 0) != 0) {
					oPos.oOpenItems.bAdd(oOpenItem);
					lLoop++;
				}
			}

			// The transaction starts only after the position is fully prepared, so all earlier
			// returns leave nothing to roll back.
			oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

			string sSessionPosIDs = "";
			if (bTransferOrder) {
				bReturn = oPos.bSave(oClientInfo, true, true);
				if (! bReturn) {
					SessionPos.bDelete(oClientInfo, oPos.oMember.get_lProp("PosID", 0));
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return false;
				}
				// The turnover PosID becomes the first entry of the returned list.
				if (bReturn) sSessionPosIDs = oPos.oMember.get_sProp("PosID", "");
				if (bReturn && oTransfer.sTaskUser.bIsNotNullOrEmpty()) {
					string sWarnText = "";
					if (! oPos.bCheckDocumentNumber(oClientInfo, ref sWarnText)) {
						dorrador.TalsaLor.Base.General.Task oTask = new dorrador.TalsaLor.Base.General.Task();
						oTask.gbNew(oClientInfo);
						DynamicObject oTsk = oTask.oMember;
						oTsk.set_Prop("UserName", oTransfer.sTaskUser);
						oTsk.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
						oTsk.set_Prop("TaskDate", DateTime.Today);
						oTsk.set_Prop("TaskDueDate", DateTime.Today);
						oTsk.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
						oTsk.set_Prop("TaskType", 2);
						string sTaskText = Entities.gsGetEntityDesc(oClientInfo, "PurchaseOrders", lOrderID) + StringFunctions.vbCrLf() + " - " + Dictionary.gsTranslate(oClientInfo, "Diese Belegnummer wurde bereits für eine Buchung verwendet.");
						oTsk.set_Prop("TaskDesc", Dictionary.gsTranslate(oClientInfo, "Warnung bei ERP-Übergabe"));
						oTsk.set_Prop("TaskText", sTaskText);
						oTask.glSave(oClientInfo);
					}
				}
			} else bReturn = true;

			// Invoice for Stock
			lStockAccType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseProductStockBooking'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Stock-in bookings run for every order type when stock booking is enabled, including
			// credit notes, which have their sides swapped.
			if (lStockAccType != 0) {
				string sTextMatchcode, sTextProduct;

				string sOrderText = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTextStockIn'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// A null result means an account could not be resolved and an error is already
				// recorded, so the transaction rolls back.
				oAccCategory = mcolGetGroupedPurchaseOrderPosStock(oTransfer, oClientInfo, oOrder, lStockAccType == 1);
				if (oAccCategory == null) {
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return false;
				}
				foreach (GroupedOrderPosStock oAccCat3 in oAccCategory) {
					sTextMatchcode = sOrderText;
					if (sTextMatchcode.Contains("$10")) {
						sTextMatchcode = sTextMatchcode.Replace("$10", oOrder.oMember.get_lProp("ProjectID", 0) > 0 ? DataMethods.gsGetDBValue(oClientInfo, "ProjectNumber", "tdProjects", "ProjectID=" + Convert.ToString(oOrder.oMember.get_lProp("ProjectID", 0)), "", PublicEnums.wfEnumDataSources.wfDataSourceClient) : string.Empty);
					}
					sTextMatchcode = sTextMatchcode.Replace("$1", sReferenceText);
					sTextMatchcode = sTextMatchcode.Replace("$2", oOrder.oMember.get_sProp("OrderNumber", ""));
					sTextMatchcode = sTextMatchcode.Replace("$3", oOrder.oMember.get_sProp("SupplierNumber", ""));
					sTextMatchcode = sTextMatchcode.Replace("$4", oOrder.oMember.get_sProp("Matchcode", ""));
					sTextMatchcode = sTextMatchcode.Replace("$8", oOrder.oMember.get_sProp("Name1", ""));
					sTextMatchcode = sTextMatchcode.Replace("$9", oOrder.oMember.get_sProp("Name2", ""));
					if (StringFunctions.InStr(-1, sTextMatchcode, "$5", true) > 0) {
						sTextProduct = "";
						if (oAccCat3.lProductID != 0) sTextProduct = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + Convert.ToString(oAccCat3.lProductID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						sTextMatchcode = sTextMatchcode.Replace("$5", sTextProduct);
					}
					if (StringFunctions.InStr(-1, sTextMatchcode, "$6", true) > 0) {
						sTextProduct = "";
						if (oAccCat3.lProductID != 0) sTextProduct = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProducts", "ProductID=" + Convert.ToString(oAccCat3.lProductID), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						sTextMatchcode = sTextMatchcode.Replace("$6", sTextProduct);
					}
					sTextMatchcode = StringFunctions.Left(sTextMatchcode, 200);

					// Both the expense or inventory-change account and the stock account are
					// needed. A missing one rolls back.
					if (oAccCat3.lAccount == 0 || oAccCat3.lAccount2 == 0) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde kein Standardkonto für die Warenbestandsbuchung angegeben."));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
					oAccCat3.SetAccountCost(oClientInfo, oTransfer.lBookingDivisionNr, oTransfer.bSetDefaultCostCenterOnEmpty, oTransfer.bSetDefaultCostObjectiveOnEmpty);

					oPos = new SessionPos();
					oPos.bInitSessionValues(oClientInfo, oTransfer.lSessionIDPurchase);
					oPos.oMember.set_Prop("SessionID", oTransfer.lSessionIDPurchase);
					oPos.oMember.set_Prop("DivisionNr", oTransfer.lBookingDivisionNr);
					oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("OrderNumber", ""));
					oPos.oMember.set_Prop("DocumentDate", oOrder.oMember.get_dtProp("OrderDate", new DateTime()));
					oPos.oMember.set_Prop("BookingDate", oOrder.oMember.get_dtProp("BookingDate", new DateTime()));
					oPos.oMember.set_Prop("BookingPeriod", oOrder.oMember.get_lProp("BookingPeriod", 0));
					oPos.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
					// The same reference-number rule as for the turnover position applies to each
					// stock position.
					if (bPurchaseReferenceToDocumentNumber) {
						if (oOrder.oMember.get_sProp("ReferenceOrderNumber", "").bIsNotNullOrEmpty()) {
							oPos.oMember.set_Prop("DocumentNumber", oOrder.oMember.get_sProp("ReferenceOrderNumber", ""));
							oPos.oMember.set_Prop("DocumentNumber2", oOrder.oMember.get_sProp("OrderNumber", ""));
						}
					}
					oPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					oPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					// For invoices, the stock account (lAccount2) is debited and the expense
					// account (lAccount) is credited. Credit notes swap the two.
					if (bInputOrder) {
						oPos.oMember.set_Prop("DebitAccount", oAccCat3.lAccount);
						oPos.oMember.set_Prop("CreditAccount", oAccCat3.lAccount2);
					} else {
						oPos.oMember.set_Prop("DebitAccount", oAccCat3.lAccount2);
						oPos.oMember.set_Prop("CreditAccount", oAccCat3.lAccount);
					}
					oPos.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod));
					oPos.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypeNone);
					oPos.oMember.set_Prop("TaxDirection", wfEnumTaxDirections.ecInputOutput);
					// Purchase turnover is in order currency, so it is converted to the internal
					// currency at the order's booking date and rate before booking.
					oAccCat3.cNetSum = Currencies.gcCurrConvert(oClientInfo, oAccCat3.cNetSum, oOrder.oMember.get_dtProp("BookingDate", new DateTime()), oOrder.oMember.get_sProp("CurrUnit", ""), oOrder.oMember.get_dProp("CurrRate", 0d));
					if (bIsCredit) oPos.oMember.set_Prop("BookingAmount", -oAccCat3.cNetSum);
					else oPos.oMember.set_Prop("BookingAmount", oAccCat3.cNetSum);

					if (oAccCat3.lCostCenter != 0 || oAccCat3.lCostObject != 0 || oAccCat3.lProjectID != 0) {
						SessionPosCostAcc oCostAcc = new SessionPosCostAcc();
						oCostAcc.bInitCreation(oClientInfo, oPos);
						oCostAcc.oMember.set_Prop("CostCenter", oAccCat3.lCostCenter);
						oCostAcc.oMember.set_Prop("CostObjective", oAccCat3.lCostObject);
						oCostAcc.oMember.set_Prop("ProjectID", oAccCat3.lProjectID);
						// For cancellations, the net sum is negated so the cost line carries the
						// same sign as the negated booking.
						if (bIsCredit) oAccCat3.cNetSum = -oAccCat3.cNetSum;
						if (bInputOrder) {
							oCostAcc.oMember.set_Prop("CreditAmount", 0);
							oCostAcc.oMember.set_Prop("DebitAmount", oAccCat3.cNetSum);
							oCostAcc.oMember.set_Prop("DebitAmountInternal", oAccCat3.cNetSum);
						} else {
							oCostAcc.oMember.set_Prop("DebitAmount", 0);
							oCostAcc.oMember.set_Prop("CreditAmount", oAccCat3.cNetSum);
							oCostAcc.oMember.set_Prop("CreditAmountInternal", oAccCat3.cNetSum);
						}
						oPos.oCostAccs.bAdd(oCostAcc);
					}
					// Credit notes use the swapped stock-in template, and other types use the
					// normal one.
					if (bInputOrder) lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDStockInSwap'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					else lBookingType = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDStockIn'  AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lBookingType == 0) {
						if (! oPos.bInitTemplateValuesFromAccounts(oClientInfo)) {
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Bestandszugangs-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
					} else if (! oPos.bInitTemplateValues(oClientInfo, lBookingType)) {
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone des Bestandszugangs."));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
					oPos.oMember.set_Prop("BookingText", sTextMatchcode);
					oPos.oMember.set_Prop("SessionPosSource", 1);
					oPos.oMember.set_Prop("ReferenceEntityID", 4000); // Purchase Order
					oPos.oMember.set_Prop("ReferenceRecordID", oOrder.lOrderID);
					oPos.oMember.set_Prop("ReferenceGUID", oOrder.oMember.get_sProp("OrderGUID", ""));

					// Zero-valued groups are not saved and add no PosID.
					if (oAccCat3.cNetSum != 0) {
						bReturn = oPos.bSave(oClientInfo, true, true);
						if (! bReturn) {
							SessionPos.bDelete(oClientInfo, oPos.oMember.get_lProp("PosID", 0));
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
						sSessionPosIDs = sSessionPosIDs + ";" + Convert.ToString(oPos.oMember.get_lProp("PosID", 0));
					}
				}
			}

			// Document Reference
			if (! string.IsNullOrEmpty(sSessionPosIDs)) {
				// Documents of the purchase order whose group has AddAccountingReference set are
				// linked to each PosID in the list.
				Recordset rstDoc = DataMethods.grsGetDBRecordset(oClientInfo, "d.DocumentID", "tdDocumentReferences dr INNER JOIN tsDocumentReferenceTypes drt ON dr.TypeID=drt.TypeID AND drt.EntityName='PurchaseOrders' INNER JOIN tdDocuments d ON dr.DocumentID=d.DocumentID LEFT JOIN tdDocumentGroups dg ON d.DocumentGroup=dg.DocumentGroupName", "dg.AddAccountingReference=-1 AND dr.ReferenceID=" + Convert.ToString(lOrderID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (! rstDoc.EOF) {
					string[] sReferences = sSessionPosIDs.Split(';');
					foreach (string sReference in sReferences) {
						int lPosID = DataTypeFunctions.glCInt(sReference);
						if (lPosID != 0) {
							rstDoc.MoveFirst();
							while (! rstDoc.EOF) {
								DocDocumentsT.gbAddDocumentRef(oClientInfo, rstDoc.get_Fields("DocumentID").lValue, lPosID, 45);
								rstDoc.MoveNext();
							}
						}
					}
				}
			}

			// Commit follows the last booking and the document links. No after-event runs for
			// purchase orders.
			oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

			if (sSessionPosIDs.bIsNullOrEmpty()) sSessionPosIDs = "-1";
			// sExternalID is set only when bReturn is true. Otherwise the caller's value is left
			// untouched.
			if (bReturn) sExternalID = sSessionPosIDs;
			return bReturn;
		}

		/// <summary>
		/// Groups the goods positions of one tax line by account, cost center, cost object, project
		/// and down-payment flag, summing net and tax. It then corrects rounding so that the group
		/// totals equal the order's tax line. It returns null after recording an error, and an
		/// empty collection when no position matches. lBookingType receives the order type's
		/// Fincancials value.
		/// </summary>
		private Sys.Tools.Collection mcolGetGroupedSalesOrderPos(clsTransfer oTransfer, ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderTax oSalesTax, int lBookingType)
		{
			Sys.Tools.Collection oAccCategory;
			int lPosType;
			GroupedOrderPos oAccCat = null;
			GroupedOrderPos oAccCatMaxNet = null;
			int lTaxKey, lCostCenter, lCostObject, lOrderCostCenter, lOrderCostObjective, lOrderProject;
			string sAccTemplate;
			int lTemplateAcc;
			int lAccount;
			string sRevenueCode;

			decimal curTaxDummy;
			decimal curBookingAmountTotal = 0;
			decimal curBookingAmountTotalTax = 0;
			lTaxKey = oSalesTax.lTaxKey;
			lOrderCostCenter = oSalesOrder.oMember.get_lProp("CostCenter", 0);
			lOrderCostObjective = oSalesOrder.oMember.get_lProp("CostObjective", 0);

			// The sales variant of the lookup passes true. A tax key without a default account
			// stops grouping, because that account is the last fallback for every position.
			sAccTemplate = TaxKeysTaxCodes.gsGetAccountTemplate(oClientInfo, true, lTaxKey, oTransfer.lAccountTransformDivisionNr);
			lTemplateAcc = TaxKeysTaxCodes.glGetDefaultAccount(oClientInfo, true, lTaxKey, oTransfer.lAccountTransformDivisionNr);
			if (lTemplateAcc == 0) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Kontenzuordnung für Steuerschlüssel $1 fehlt").Replace("$1", Convert.ToString(lTaxKey)), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return null;
			}

			oAccCategory = new Sys.Tools.Collection();

			foreach (SalesOrderPos oPos in oSalesOrder.Positions) {
				lPosType = oPos.oMember.get_lProp("PosType", 0);
				// Only positions of type 1 or 2 with exactly this tax key are grouped.
				if ((lPosType == 1 || lPosType == 2) && lTaxKey == oPos.oMember.get_lProp("TaxKey", 0)) {
					// Position cost center and cost object fall back to the order's values when
					// they are 0. The project always comes from the order.
					if (oPos.oMember.get_lProp("CostCenter", 0) == 0) lCostCenter = lOrderCostCenter;
					else lCostCenter = oPos.oMember.get_lProp("CostCenter", 0);
					if (oPos.oMember.get_lProp("CostObjective", 0) == 0) lCostObject = lOrderCostObjective;
					else lCostObject = oPos.oMember.get_lProp("CostObjective", 0);
					lOrderProject = oSalesOrder.oMember.get_lProp("ProjectID", 0);
					bool bUseImpersonalAccount = false;
					// Down-payment requests and their cancellations book every position to the
					// fixed down-payment account of the order's division, and a missing account is
					// an error.
					if (lBookingType == -3 || lBookingType == 3) { // PayReq, Cancellation PayReq
						lAccount = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts", "AccountName='PrePayReq' AND DivisionNr=" + Convert.ToString(oSalesOrder.oMember.get_lProp("DivisionNr", 0)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lAccount == 0) {
							string sError = Dictionary.gsTranslate(oClientInfo, "Bitte hinterlegen Sie unter Rechnungswesen/Finanzbuchhaltung/Grundlagen/Festkonten das Konto für \"Angeforderte Anzahlungen\".");
							oClientInfo.oErrors.bAdd(0, sError, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
							return null;
						}
					} else if (lBookingType == -4 && (oPos.oMember.get_lProp("PositionFlags", 0) & 4) != 0) { // Final Invoice, interim invoice position
						lAccount = dorrador.TalsaLor.Accounting.Main.BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.ecPayReqRevenue, lTaxKey, oSalesOrder.oMember.get_lProp("DivisionNr", 0));
						if (lAccount == 0) {
							string sError = Dictionary.gsTranslate(oClientInfo, "Bitte hinterlegen Sie unter Rechnungswesen/Finanzbuchhaltung/Grundlagen/Standardkonten das Konto für \"Erhaltene Anzahlungen\" für Steuerschlüssel $1.").Replace("$1", Convert.ToString(lTaxKey));
							oClientInfo.oErrors.bAdd(0, sError, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
							return null;
						}
						bUseImpersonalAccount = true;
					} else if (oPos.oMember.get_lProp("SalesAccountID", 0) != 0) lAccount = oPos.oMember.get_lProp("SalesAccountID", 0);
					else if (sAccTemplate.bIsNotNullOrEmpty() && 
							   (msHasCodes(oClientInfo, sAccTemplate, oSalesOrder.oMember.get_sProp("RevenueCode", ""), oPos.oMember.get_sProp("RevenueCode", "")) || !oTransfer.bUseDefaultAccountOnEmptyRevenueCodes)) {
						// A template is used when it exists and either a revenue code is available
						// or the empty-code default is off. An empty filled template aborts
						// grouping.
						sRevenueCode = msFillRevenueTemplate(oClientInfo, sAccTemplate, oSalesOrder.oMember.get_sProp("RevenueCode", ""), oPos.oMember.get_sProp("RevenueCode", ""));
						if (sRevenueCode.bIsNullOrEmpty()) return null;
						// The filled account number is looked up among impersonal accounts of
						// division 0 or the booking division, and a missing account is an error
						// naming the position.
						lAccount = DataMethods.glGetDBValue(oClientInfo, "AccountID", "tdImpersonalAccounts", "AccountNumber=" + DataTools.gsStr2Sql(sRevenueCode) + " AND (DivisionNr=0 OR DivisionNr=" + Convert.ToString(oTransfer.lBookingDivisionNr) + ")", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lAccount == 0) {
							string sError = Dictionary.gsTranslate(oClientInfo, "Erlöskonto $1 nicht angelegt (Pos $2).").Replace("$1", sRevenueCode).Replace("$2", oPos.oMember.get_sProp("PosNumber", ""));
							oClientInfo.oErrors.bAdd(0, sError, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
							return null;
						}
					} else lAccount = lTemplateAcc;
					// Dynamische Parameterübergabe
					DynamicObject oParams = new DynamicObject();
					// Handlers can replace the account or cancel the whole grouping by setting
					// CancelText, which is recorded as the error.
					oParams.set_Prop("Transfer", oTransfer);
					oParams.set_Prop("Order", oSalesOrder);
					oParams.set_Prop("Pos", oPos);
					oParams.set_Prop("Tax", oSalesTax);
					oParams.set_Prop("RevenueTemplate", sAccTemplate);
					oParams.set_Prop("Account", lAccount);
					SysEvents.gbRaiseAfterEventObject(oClientInfo, "TransferAccountingFMS", "SalesPosAccount", "", oParams);
					if (oParams.get_sProp("CancelText", "").bIsNotNullOrEmpty()) {
						oClientInfo.oErrors.bAdd(0, oParams.get_sProp("CancelText", ""), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
						return null;
					}
					// The account is read back after the event. A handler that clears it leaves 0.
					lAccount = oParams.get_lProp("Account", 0);
					bool bFound = false;
					foreach (GroupedOrderPos oAccCat2 in oAccCategory) {
						// The prepayment flag is part of the key, so down-payment positions never
						// merge with normal revenue on the same account.
						if (oAccCat2.lAccount == lAccount && oAccCat2.lCostCenter == lCostCenter && oAccCat2.lCostObject == lCostObject && oAccCat2.lProjectID == lOrderProject && oAccCat2.bIsPrePaymentPos == bUseImpersonalAccount) {
							oAccCat = oAccCat2;
							bFound = true;
							break;
						}
					}
					if (! bFound) {
						oAccCat = new GroupedOrderPos();
						oAccCat.lTaxKey = lTaxKey;
						oAccCat.lAccount = lAccount;
						oAccCat.lCostCenter = lCostCenter;
						oAccCat.lCostObject = lCostObject;
						oAccCat.lProjectID = lOrderProject;
						oAccCat.bIsPrePaymentPos = bUseImpersonalAccount;
						oAccCategory.Add(oAccCat);
					}
					// Tax is rounded per position to two places with Math.Round, which rounds half
					// to even by default, so the summed tax can differ from the tax line.
					decimal curTurnover = oPos.oMember.get_cProp("Turnover", 0);
					decimal curTurnoverTax = Math.Round(Tax.gcGetTaxValue2(oClientInfo, lTaxKey, curTurnover, true), 2);
					curBookingAmountTotal += curTurnover;
					curBookingAmountTotalTax += curTurnoverTax;
					oAccCat.cNetSum += curTurnover;
					oAccCat.cTaxSum += curTurnoverTax;
					// Rounding corrections go onto the group holding the largest tax sum as
					// tracked during the loop.
					if (oAccCatMaxNet == null) oAccCatMaxNet = oAccCat;
					else if (oAccCat.cTaxSum > oAccCatMaxNet.cTaxSum) oAccCatMaxNet = oAccCat;
				}
			}
			if (oAccCategory.Count() == 0) {
				return oAccCategory; // nur Leerposten
			}
			// For example, three positions whose tax rounds to 0.63 each give 1.89 against a tax
			// line of 1.90, and the correction adds 0.01 to the largest group.
			if (curBookingAmountTotalTax != oSalesTax.cTaxValue) {
				curTaxDummy = curBookingAmountTotalTax - oSalesTax.cTaxValue;
				oAccCatMaxNet.cTaxSum = oAccCatMaxNet.cTaxSum - curTaxDummy;
			}
			// With a PriceType other than 0, the tax base is treated as gross, so the net sums
			// must equal base minus tax. For example, a base of 119.00 and tax of 19.00 expect
			// 100.00 net.
			if (oSalesOrder.oMember.get_lProp("PriceType", 0) != 0) {
				if (curBookingAmountTotal != oSalesTax.cTaxBase - oSalesTax.cTaxValue) {
					curTaxDummy = curBookingAmountTotal - (oSalesTax.cTaxBase - oSalesTax.cTaxValue);
					oAccCatMaxNet.cNetSum = oAccCatMaxNet.cNetSum - curTaxDummy;
				}
			} else {
				if (curBookingAmountTotal != oSalesTax.cTaxBase) {
					curTaxDummy = curBookingAmountTotal - oSalesTax.cTaxBase;
					oAccCatMaxNet.cNetSum = oAccCatMaxNet.cNetSum - curTaxDummy;
				}
			}
			// Handlers receive the finished collection and can adjust groups before the order
			// routine builds bookings from them.
			DynamicObject oDyn = new DynamicObject();
			oDyn.set_Prop("Col", oAccCategory);
			oDyn.set_Prop("Transfer", oTransfer);
			oDyn.set_Prop("Order", oSalesOrder);
			oDyn.set_Prop("OrderTax", oSalesTax);
			oDyn.set_Prop("BookingType", lBookingType);
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "FMSAccInterface", "GetGroupedSalesOrderPos", "", oDyn);
			return oAccCategory;
		}

		/// <summary>
		/// This is the purchase counterpart of the sales grouping. It uses expense codes and the
		/// purchase account, there are no down-payment rules, and the grouping key has no
		/// prepayment flag.
		/// </summary>
		private Sys.Tools.Collection mcolGetGroupedPurchaseOrderPos(clsTransfer oTransfer, ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderTax oPurchaseTax)
		{
			Sys.Tools.Collection oAccCategory;
			int lPosType;
			GroupedOrderPos oAccCat = null;
			GroupedOrderPos oAccCatMaxNet = null;
			int lTaxKey, lCostCenter, lCostObject, lProject, lOrderCostCenter, lOrderCostObjective, lOrderProject;
			string sAccTemplate;
			int lTemplateAcc;
			int lAccount;
			string sRevenueCode;
			lTaxKey = oPurchaseTax.lTaxKey;
			lOrderCostCenter = oPurchaseOrder.oMember.get_lProp("CostCenter", 0);
			lOrderCostObjective = oPurchaseOrder.oMember.get_lProp("CostObjective", 0);
			lOrderProject = oPurchaseOrder.oMember.get_lProp("ProjectID", 0);

			// The purchase variant of the lookup passes false. A missing default account again
			// stops grouping.
			sAccTemplate = TaxKeysTaxCodes.gsGetAccountTemplate(oClientInfo, false, lTaxKey, oTransfer.lAccountTransformDivisionNr);
			lTemplateAcc = TaxKeysTaxCodes.glGetDefaultAccount(oClientInfo, false, lTaxKey, oTransfer.lAccountTransformDivisionNr);
			if (lTemplateAcc == 0) {
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Kontenzuordnung für Steuerschlüssel $1 fehlt").Replace("$1", Convert.ToString(lTaxKey)), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return null;
			}

			oAccCategory = new Sys.Tools.Collection();
			decimal curTaxDummy;
			decimal curBookingAmountTotal = 0;
			decimal curBookingAmountTotalTax = 0;

			foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions) {
				lPosType = oPos.oMember.get_lProp("PosType", 0);
				if ((lPosType == 1 || lPosType == 2) && lTaxKey == oPos.oMember.get_lProp("TaxKey", 0)) {
					if (oPos.oMember.get_lProp("CostCenter", 0) == 0) lCostCenter = lOrderCostCenter;
					else lCostCenter = oPos.oMember.get_lProp("CostCenter", 0);
					if (oPos.oMember.get_lProp("CostObjective", 0) == 0) lCostObject = lOrderCostObjective;
					else lCostObject = oPos.oMember.get_lProp("CostObjective", 0);
					// Unlike the sales grouping, the position's own project is used when it is
					// set, and the order project is used only as a fallback.
					if (oPos.oMember.get_lProp("ProjectID", 0) == 0) lProject = lOrderProject;
					else lProject = oPos.oMember.get_lProp("ProjectID", 0);
					// The account is picked in order: the position's PurchaseAccountID, then the
					// filled expense template, then the tax key's default account.
					if (oPos.oMember.get_lProp("PurchaseAccountID", 0) != 0) lAccount = oPos.oMember.get_lProp("PurchaseAccountID", 0);
					else if (sAccTemplate.bIsNotNullOrEmpty() &&
							   (msHasCodes(oClientInfo, sAccTemplate, oPurchaseOrder.oMember.get_sProp("ExpenseCode", ""), oPos.oMember.get_sProp("ExpenseCode", "")) || !oTransfer.bUseDefaultAccountOnEmptyRevenueCodes)) {
						sRevenueCode = msFillRevenueTemplate(oClientInfo, sAccTemplate, oPurchaseOrder.oMember.get_sProp("ExpenseCode", ""), oPos.oMember.get_sProp("ExpenseCode", ""));
						if (sRevenueCode.bIsNullOrEmpty()) return null;
						lAccount = DataMethods.glGetDBValue(oClientInfo, "AccountID", "tdImpersonalAccounts", "AccountNumber=" + DataTools.gsStr2Sql(sRevenueCode) + " AND (DivisionNr=0 OR DivisionNr=" + Convert.ToString(oTransfer.lBookingDivisionNr) + ")", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lAccount == 0) {
							string sError = Dictionary.gsTranslate(oClientInfo, "Aufwandskonto $1 nicht angelegt (Pos $2).").Replace("$1", sRevenueCode).Replace("$2", oPos.oMember.get_sProp("PosNumber", ""));
							oClientInfo.oErrors.bAdd(0, sError, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
							return null;
						}
					} else lAccount = lTemplateAcc;
					// Dynamische Parameterübergabe
					DynamicObject oParams = new DynamicObject();
					oParams.set_Prop("Transfer", oTransfer);
					oParams.set_Prop("Order", oPurchaseOrder);
					oParams.set_Prop("Pos", oPos);
					oParams.set_Prop("Tax", oPurchaseTax);
					oParams.set_Prop("RevenueTemplate", sAccTemplate);
					oParams.set_Prop("Account", lAccount);
					SysEvents.gbRaiseAfterEventObject(oClientInfo, "TransferAccountingFMS", "PurchasePosAccount", "", oParams);
					if (oParams.get_sProp("CancelText", "").bIsNotNullOrEmpty()) {
						oClientInfo.oErrors.bAdd(0, oParams.get_sProp("CancelText", ""), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
						return null;
					}
					lAccount = oParams.get_lProp("Account", 0);
					bool bFound = false;
					foreach (GroupedOrderPos oAccCat2 in oAccCategory) {
						// Positions merge when account, cost center, cost object and project all
						// match.
						if (oAccCat2.lAccount == lAccount && oAccCat2.lCostCenter == lCostCenter && oAccCat2.lCostObject == lCostObject && oAccCat2.lProjectID == lProject) {
							bFound = true;
							oAccCat = oAccCat2;
							break;
						}
					}
					if (! bFound) {
						oAccCat = new GroupedOrderPos();
						oAccCat.lTaxKey = lTaxKey;
						oAccCat.lAccount = lAccount;
						oAccCat.lCostCenter = lCostCenter;
						oAccCat.lCostObject = lCostObject;
						oAccCat.lProjectID = lProject;
						oAccCategory.Add(oAccCat);
					}
					decimal curTurnover = oPos.oMember.get_cProp("Turnover", 0);
					decimal curTurnoverTax = Math.Round(Tax.gcGetTaxValue2(oClientInfo, lTaxKey, curTurnover, true), 2);
					curBookingAmountTotal += curTurnover;
					curBookingAmountTotalTax += curTurnoverTax;
					oAccCat.cNetSum += curTurnover;
					oAccCat.cTaxSum += curTurnoverTax;
					if (oAccCatMaxNet == null) oAccCatMaxNet = oAccCat;
					else if (oAccCat.cTaxSum > oAccCatMaxNet.cTaxSum) oAccCatMaxNet = oAccCat;
				}
			}
			if (oAccCategory.Count() == 0) {
				return oAccCategory; // nur Leerposten
			}
			// Tax and net differences against the purchase tax line are moved onto the group with
			// the largest tax sum, as in the sales grouping.
			if (curBookingAmountTotalTax != oPurchaseTax.cTaxValue) {
				curTaxDummy = curBookingAmountTotalTax - oPurchaseTax.cTaxValue;
				oAccCatMaxNet.cTaxSum = oAccCatMaxNet.cTaxSum - curTaxDummy;
			}
			if (oPurchaseOrder.oMember.get_lProp("PriceType", 0) != 0) {
				if (curBookingAmountTotal != oPurchaseTax.cTaxBase - oPurchaseTax.cTaxValue) {
					curTaxDummy = curBookingAmountTotal - (oPurchaseTax.cTaxBase - oPurchaseTax.cTaxValue);
					oAccCatMaxNet.cNetSum = oAccCatMaxNet.cNetSum - curTaxDummy;
				}
			} else {
				if (curBookingAmountTotal != oPurchaseTax.cTaxBase) {
					curTaxDummy = curBookingAmountTotal - oPurchaseTax.cTaxBase;
					oAccCatMaxNet.cNetSum = oAccCatMaxNet.cNetSum - curTaxDummy;
				}
			}
			DynamicObject oDyn = new DynamicObject();
			oDyn.set_Prop("Col", oAccCategory);
			oDyn.set_Prop("Transfer", oTransfer);
			oDyn.set_Prop("Order", oPurchaseOrder);
			oDyn.set_Prop("OrderTax", oPurchaseTax);
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "FMSAccInterface", "GetGroupedPurchaseOrderPos", "", oDyn);

			return oAccCategory;
		}

		/// <summary>
		/// Fills an account-number template. Runs of x take the position code, y the order code,
		/// and z the position code or else the order code. Each code is left-padded with zeros to
		/// the run length. For example, template "8xxx0" with position code "12" gives "80120".
		/// </summary>
		private string msFillRevenueTemplate(ClientInfo oClientInfo, string sRevenueTemplate, string sRevenueCodeOrder, string sRevenueCodePos)
		{
			int lLoop, lLen;
			string sReplace = "", sRevenueCode = "";
			string sTemplate = sRevenueTemplate;

			for (lLoop = 1; lLoop <= 3; lLoop++) {
				if (lLoop == 1) { sReplace = "x"; sRevenueCode = sRevenueCodePos; }
				else if (lLoop == 2) { sReplace = "y"; sRevenueCode = sRevenueCodeOrder; }
				else if (lLoop == 3) { sReplace = "z"; sRevenueCode = sRevenueCodePos.bIsNotNullOrEmpty() ? sRevenueCodePos : sRevenueCodeOrder; }
				lLen = 0;
				// Only the longest run of each letter, up to five characters, is found. Replace
				// then swaps every occurrence of that exact run.
				for (int lLoop2 = 5; lLoop2 >= 1; lLoop2--) { // max 5 BU code length allowed
					if (StringFunctions.InStr(1, sTemplate, new string(Convert.ToChar(sReplace), lLoop2), false) != 0) {
						lLen = lLoop2;
						break;
					}
				}
				// One leading zero is dropped before padding, so code "05" becomes "5" and fills a
				// three-character run as "005".
				if (StringFunctions.Left(sRevenueCode, 1) == "0") sRevenueCode = StringFunctions.Mid(sRevenueCode, 2);
				if (lLen > 0) {
					// A code longer than the run records an error but still fills the run. Right
					// keeps the last characters, so code "1234" in a run of 3 becomes "234".
					if (StringFunctions.Len(sRevenueCode) > lLen) oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler bei Konten-Erlöscode-Ermittlung") + " " + sRevenueTemplate + " " + sRevenueCode, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					sTemplate = sTemplate.Replace(new string(Convert.ToChar(sReplace), lLen), StringFunctions.Right("00000" + sRevenueCode, lLen));
				}
			}
			return sTemplate;
		}

		/// <summary>
		/// Finds the debit account for a payment booking. It tries in order: the payment's account,
		/// the order's account, the collection-type account for the booking division, the
		/// collection type's own account, and the general Sales_PaymentAccount property. It returns
		/// the first non-zero value as a boxed int.
		/// </summary>
		private object mlGetPaymentAccount(ClientInfo oClientInfo, SalesOrder oOrder, SalesOrderPayment oPayment, clsTransfer oTransfer)
		{
			int lDebitAccount, lDivision;
			string sCollType;

			lDebitAccount = oPayment.oMember.get_lProp("PaymentAccountID", 0);
			if (lDebitAccount != 0) return lDebitAccount;

			lDebitAccount = oOrder.oMember.get_lProp("PaymentAccount", 0);
			if (lDebitAccount != 0) return lDebitAccount;

			lDivision = oTransfer.lBookingDivisionNr;
			sCollType = oPayment.oMember.get_sProp("CollectionType", "");
			// Collection-type lookups run only when the payment has a collection type. The
			// division-specific account wins over the general one.
			if (sCollType.bIsNotNullOrEmpty()) {
				lDebitAccount = DataMethods.glGetDBValue(oClientInfo, "PaymentAccountID", "tdCollectionTypeAccounts", "DivisionNr=" + Convert.ToString(lDivision) + " AND CollectionType=" + Extensions.gs2Sql(sCollType), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lDebitAccount != 0) return lDebitAccount;
				lDebitAccount = DataMethods.glGetDBValue(oClientInfo, "PaymentAccountID", "tdCollectionTypes", "CollectionTypeID=" + Extensions.gs2Sql(sCollType), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lDebitAccount != 0) return lDebitAccount;
			}
			
			lDebitAccount = GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_PaymentAccount", null);
			return lDebitAccount;
		}

		/// <summary>
		/// Values the goods positions of a sales order for stock-out bookings, grouped by stock
		/// account, cost account and cost dimensions. With ProductStockBookingSinglePos set, each
		/// position gets its own group. A zero value with the error setting on sets bError and
		/// returns null.
		/// </summary>
		private Sys.Tools.Collection mcolGetGroupedSalesOrderPosStock(clsTransfer oTransfer, ClientInfo oClientInfo, int lOrderID, bool bAll, ref bool bError)
		{
			Sys.Tools.Collection oAccCategory = new Sys.Tools.Collection();
			GroupedOrderPosStock oAccCat = null;
			int lOrderCostCenter, lOrderCostObjective;
			int lPosType, lTaxKey;
			int lProductID;
			int lAccount, lAccount2;

			SalesOrder oSalesOrder = new SalesOrder();
			// The order is loaded again by its ID. When loading fails, the empty collection is
			// returned and no stock booking is made.
			if (! oSalesOrder.gbLoad(oClientInfo, lOrderID, false)) return oAccCategory;
			// Combinations are resolved on this fresh copy so that their component positions can
			// be valued. Positions marked as combination sums are skipped below.
			SalesOrderPosMethods.gbResolveCombinations(oClientInfo, oSalesOrder, false, null);
			lOrderCostCenter = oSalesOrder.oMember.get_lProp("CostCenter", 0);
			lOrderCostObjective = oSalesOrder.oMember.get_lProp("CostObjective", 0);
			int lDefAccStockIn = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='DefaultStockInAccountID' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			int lDefAccStockOut = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='DefaultStockOutAccountID' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			bool bBookStockAccPos = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='ProductStockBookingSinglePos' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			int lValuation = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='ProductStockBookingValuation' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			bool bErrorOnNullValue = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='ProductStockBookingErrorOnNullValue' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			int lOrderProject;
			bool bTaken;
			foreach (SalesOrderPos oPos in oSalesOrder.Positions) {
				lPosType = oPos.oMember.get_lProp("PosType", 0);
				lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
				lProductID = oPos.oMember.get_lProp("ProductID", 0);
				bool bSingle = true;
				if (lPosType != 1 && lPosType != 2) bSingle = false;
				// Outside mode 1, only products flagged for stock booking are valued.
				if (bSingle && ! bAll) bSingle = DataMethods.gbGetDBValue(oClientInfo, "UseProductStockBooking", "tdProducts", "ProductID=" + Convert.ToString(lProductID), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (oPos.oMember.get_lProp("CombinationsMark", 0) == 1) bSingle = false; // sum combined position
				if (bSingle) {
					int lCostCenter, lCostObject;
					if (oPos.oMember.get_lProp("CostCenter", 0) == 0) lCostCenter = lOrderCostCenter;
					else lCostCenter = oPos.oMember.get_lProp("CostCenter", 0);
					if (oPos.oMember.get_lProp("CostObjective", 0) == 0) lCostObject = lOrderCostObjective;
					else lCostObject = oPos.oMember.get_lProp("CostObjective", 0);
					lOrderProject = oSalesOrder.oMember.get_lProp("ProjectID", 0);
					// lAccount is the product's stock account, or the default stock-in account,
					// and lAccount2 is the product's cost account, or the default stock-out
					// account.
					lAccount = DataMethods.glGetDBValue(oClientInfo, "ProductStockAccountID", "tdProducts", "ProductID=" + Convert.ToString(lProductID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lAccount == 0) lAccount = lDefAccStockIn;
					lAccount2 = DataMethods.glGetDBValue(oClientInfo, "ProductCostAccountID", "tdProducts", "ProductID=" + Convert.ToString(lProductID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lAccount2 == 0) lAccount2 = lDefAccStockOut;
					bTaken = false;
					if (! bBookStockAccPos) {
						foreach (GroupedOrderPosStock oAccCat2 in oAccCategory) {
							if (oAccCat2.lAccount == lAccount && oAccCat2.lAccount2 == lAccount2 && oAccCat2.lCostCenter == lCostCenter && oAccCat2.lCostObject == lCostObject && oAccCat2.lProjectID == lOrderProject) {
								bTaken = true;
								oAccCat = oAccCat2;
								break;
							}
						}
					}
					if (! bTaken) {
						oAccCat = new GroupedOrderPosStock();
						oAccCat.lAccount = lAccount;
						oAccCat.lAccount2 = lAccount2;
						oAccCat.lCostCenter = lCostCenter;
						oAccCat.lCostObject = lCostObject;
						oAccCat.lProjectID = lOrderProject;
						if (bBookStockAccPos) oAccCat.lProductID = lProductID;
						oAccCategory.Add(oAccCat);
					}
					// The value is the valuation price times the base quantity. For example, 12.50
					// for 4 units gives 50.00.
					decimal curSum = mcGetPosStockValuation(oClientInfo, oSalesOrder, oPos, lValuation) * oPos.oMember.get_cProp("BaseQuantity", 0);
					// The non-short-circuit & evaluates both operands, and for bool it gives the
					// same result as &&.
					if (curSum == 0 & bErrorOnNullValue) {
						string sErr = Dictionary.gsTranslate(oClientInfo, "Fehler bei Wareneinsatzbuchung Position $1: Wert ist 0");
						sErr = sErr.Replace("$1", oPos.oMember.get_sProp("PosNumber", "") + ": " + oPos.oMember.get_sProp("ProductNumber", "") + ", " + oPos.oMember.get_sProp("Name1", ""));
						oClientInfo.oErrors.bAdd(sErr);
						bError = true;
						return null;
					}
					oAccCat.cNetSum += curSum;
				}
			}
			return oAccCategory;
		}

		/// <summary>
		/// Values purchase goods positions for stock-in bookings at their turnover. lAccount is the
		/// expense or inventory-change account, and lAccount2 is the product stock account or the
		/// default stock-in account. It returns null after recording an error.
		/// </summary>
		private Sys.Tools.Collection mcolGetGroupedPurchaseOrderPosStock(clsTransfer oTransfer, ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, bool bAll)
		{
			Sys.Tools.Collection oAccCategory;
			int lPosType;
			GroupedOrderPosStock oAccCat = null;
			int lTaxKey, lCostCenter, lCostObject, lOrderCostCenter, lOrderCostObjective, lOrderProject;
			string sAccTemplate;
			int lTemplateAcc;
			int lAccount;
			int lAccount2;
			string sRevenueCode;
			lOrderCostCenter = oPurchaseOrder.oMember.get_lProp("CostCenter", 0);
			lOrderCostObjective = oPurchaseOrder.oMember.get_lProp("CostObjective", 0);

			bool bBookStockAccPos = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='ProductStockBookingSinglePos' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			int lDefAccStockIn = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='DefaultStockInAccountID' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// With inventory change on, the offset account is the product's inventory-change
			// account, or the default one, and no expense-account logic is used.
			bool bUseInventoryChange = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='UseInventoryChange' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			int lDefAccInventoryChange = 0;
			if (bUseInventoryChange) {
				lDefAccInventoryChange = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='DefaultInventoryChangeAccountID' AND DivisionNr=" + Convert.ToString(oTransfer.lSettingDivisionNr), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}

			oAccCategory = new Sys.Tools.Collection();
			foreach (PurchaseOrderPos oPos in oPurchaseOrder.Positions) {
				lPosType = oPos.oMember.get_lProp("PosType", 0);
				lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
				bool bSingle = true;
				if (lPosType != 1 && lPosType != 2) bSingle = false;
				if (bSingle && ! bAll) bSingle = DataMethods.gbGetDBValue(oClientInfo, "UseProductStockBooking", "tdProducts", "ProductID=" + Convert.ToString(oPos.oMember.get_lProp("ProductID", 0)), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (bSingle) {
					// Template and default account are looked up per position by its tax key. A
					// missing default account aborts even when inventory change is on.
					sAccTemplate = TaxKeysTaxCodes.gsGetAccountTemplate(oClientInfo, false, lTaxKey, oTransfer.lAccountTransformDivisionNr);
					lTemplateAcc = TaxKeysTaxCodes.glGetDefaultAccount(oClientInfo, false, lTaxKey, oTransfer.lAccountTransformDivisionNr);
					if (lTemplateAcc == 0) {
						oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Kontenzuordnung für Steuerschlüssel $1 fehlt").Replace("$1", Convert.ToString(lTaxKey)), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
						return null;
					}
					if (oPos.oMember.get_lProp("CostCenter", 0) == 0) lCostCenter = lOrderCostCenter;
					else lCostCenter = oPos.oMember.get_lProp("CostCenter", 0);
					if (oPos.oMember.get_lProp("CostObjective", 0) == 0) lCostObject = lOrderCostObjective;
					else lCostObject = oPos.oMember.get_lProp("CostObjective", 0);
					lOrderProject = oPurchaseOrder.oMember.get_lProp("ProjectID", 0);
					if (bUseInventoryChange) {
						lAccount = DataMethods.glGetDBValue(oClientInfo, "ProductInventoryChangeAccountID", "tdProducts", "ProductID=" + Convert.ToString(oPos.oMember.get_lProp("ProductID", 0)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lAccount == 0) {
							lAccount = lDefAccInventoryChange;
							if (lAccount == 0) {
								string sError = Dictionary.gsTranslate(oClientInfo, "Bestandsveränderungskonto nicht angelegt.") + " " + oPos.oMember.get_sProp("ProductNumber", "");
								oClientInfo.oErrors.bAdd(0, sError, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
								return null;
							}
						}
					} else if (oPos.oMember.get_lProp("PurchaseAccountID", 0) != 0) {
						lAccount = oPos.oMember.get_lProp("PurchaseAccountID", 0);
					} else if (sAccTemplate.bIsNotNullOrEmpty() &&
							   (msHasCodes(oClientInfo, sAccTemplate, oPurchaseOrder.oMember.get_sProp("ExpenseCode", ""), oPos.oMember.get_sProp("ExpenseCode", "")) || !oTransfer.bUseDefaultAccountOnEmptyRevenueCodes)) {
						sRevenueCode = msFillRevenueTemplate(oClientInfo, sAccTemplate, oPurchaseOrder.oMember.get_sProp("ExpenseCode", ""), oPos.oMember.get_sProp("ExpenseCode", ""));
						if (sRevenueCode.bIsNullOrEmpty()) return null;
						lAccount = DataMethods.glGetDBValue(oClientInfo, "AccountID", "tdImpersonalAccounts", "AccountNumber=" + DataTools.gsStr2Sql(sRevenueCode) + " AND (DivisionNr=0 OR DivisionNr=" + Convert.ToString(oTransfer.lBookingDivisionNr) + ")", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lAccount == 0) {
							string sError = Dictionary.gsTranslate(oClientInfo, "Aufwandskonto $1 nicht angelegt (Pos $2).").Replace("$1", sRevenueCode).Replace("$2", oPos.oMember.get_sProp("PosNumber", ""));
							oClientInfo.oErrors.bAdd(0, sError, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
							return null;
						}
					} else lAccount = lTemplateAcc;
					// A product without a stock account falls back to the default stock-in
					// setting. Both accounts are checked for 0 by the caller.
					lAccount2 = DataMethods.glGetDBValue(oClientInfo, "ProductStockAccountID", "tdProducts", "ProductID=" + Convert.ToString(oPos.oMember.get_lProp("ProductID", 0)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lAccount2 == 0) lAccount2 = lDefAccStockIn;
					bool bFound = false;
					if (! bBookStockAccPos) {
						foreach (GroupedOrderPosStock oAccCat2 in oAccCategory) {
							if (oAccCat2.lAccount == lAccount && oAccCat2.lAccount2 == lAccount2 && oAccCat2.lCostCenter == lCostCenter && oAccCat2.lCostObject == lCostObject && oAccCat2.lProjectID == lOrderProject) {
								bFound = true;
								oAccCat = oAccCat2;
								break;
							}
						}
					}
					if (! bFound) {
						oAccCat = new GroupedOrderPosStock();
						oAccCat.lAccount = lAccount;
						oAccCat.lAccount2 = lAccount2;
						oAccCat.lCostCenter = lCostCenter;
						oAccCat.lCostObject = lCostObject;
						oAccCat.lProjectID = lOrderProject;
						if (bBookStockAccPos) oAccCat.lProductID = oPos.oMember.get_lProp("ProductID", 0);
						oAccCategory.Add(oAccCat);
					}
					// The value is the position's turnover in order currency. The caller converts
					// it to the internal currency before booking.
					decimal curTurnover = oPos.oMember.get_cProp("Turnover", 0);
					oAccCat.cNetSum += curTurnover;
				}
			}
			return oAccCategory;
		}

		/// <summary>
		/// Builds a session description from a translated label and the date in the current
		/// culture's short format. It adds "_1" up to "_50" until no existing session has that
		/// description.
		/// </summary>
		private string msGetBookingSessionDesc(ClientInfo oClientInfo, DateTime dtBookingDate, bool bSales)
		{
			string sTest, sTestDesc;
			if (bSales) sTestDesc = Dictionary.gsTranslate(oClientInfo, "Belegverarbeitung") + " " + dtBookingDate.ToShortDateString();
			else sTestDesc = Dictionary.gsTranslate(oClientInfo, "Einkaufsbelegverarbeitung") + " " + dtBookingDate.ToShortDateString();
			for (int lLoop = 0; lLoop <= 50; lLoop++) {
				if (lLoop == 0) sTest = sTestDesc;
				else sTest = sTestDesc + "_" + lLoop.ToString();
				if (! DataMethods.gbDBExists(oClientInfo, "SessionDesc", "tdBookingSessions", "SessionDesc=" + Extensions.gs2Sql(sTest), PublicEnums.wfEnumDataSources.wfDataSourceClient)) return sTest;
			}
			// When all 51 candidates are taken, the plain description is returned even though it
			// already exists.
			return sTestDesc;
		}

		/// <summary>
		/// Returns the unit value of a sales position for stock bookings. Valuation 0 uses the
		/// position's own ValuationPrice, and other valuations read the matching field from the
		/// product stock info. Positions without a product give 0.
		/// </summary>
		private decimal mcGetPosStockValuation(ClientInfo oClientInfo, SalesOrder oSalesOrder, SalesOrderPos oPos, int lValuation)
		{
			if (oPos == null) return 0;
			if (lValuation == 0) return oPos.oMember.get_cProp("ValuationPrice", 0);
			int lProductID, lVariantID;
			string sIDName, sFieldName;

			lProductID = oPos.oMember.get_lProp("ProductID", 0);
			if (lProductID == 0) return 0;
			lVariantID = 0;
			// For products with variant prices, the first variant on the position decides the
			// stock row. Otherwise VariantID 0 is used.
			bool bVariant = DataMethods.glGetDBValue(oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + Convert.ToString(lProductID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient) != 0;
			if (bVariant) {
				if (oPos.Variants.Count() > 0) lVariantID = ((SalesOrderPosVar)oPos.Variants[0]).oMember.get_lProp("VariantID", 0);
			}
			sIDName = "ProductID=" + Convert.ToString(lProductID);
			// Division-dependent products read the row of the order's division, and all others
			// read division 0.
			bool bDivisionDep = DataMethods.glGetDBValue(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + Convert.ToString(lProductID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient) != 0;
			if (bDivisionDep) sIDName += " AND DivisionNr=" + Convert.ToString(oSalesOrder.oMember.get_lProp("DivisionNr", 0));
			else sIDName += " AND DivisionNr=0";

			decimal curValuation;
			sFieldName = dorrador.TalsaLor.Stock.StockValuation.Valuation.gsGetValuationPriceField(oClientInfo, (dorrador.TalsaLor.Stock.StockValuation.Valuation.wfEnumStockRevenueBase)lValuation);
			curValuation = DataMethods.gcGetDBValue(oClientInfo, sFieldName, "tdProductStockInfo", Extensions.gsClauseAnd(sIDName, "VariantID=" + Convert.ToString(lVariantID)), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// A variant row with value 0 falls back to the basic row when the field name starts
			// with calc, or when it starts with valuation and the product's revenue base is 5 or
			// 8.
			if (curValuation == 0 && lVariantID != 0) {
				// calc/manual can be blank in variant record
				bool lTakeAlwaysBasic = false;
				if (StringFunctions.LCase(StringFunctions.Left(sFieldName, 4)) == "calc") lTakeAlwaysBasic = true;
				else if (StringFunctions.LCase(StringFunctions.Left(sFieldName, 9)) == "valuation") {
					int lValueBase = DataMethods.glGetDBValue(oClientInfo, "RevenueBase", "tdProducts", "ProductID=" + Convert.ToString(lProductID), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (lValueBase == 5 || lValueBase == 8) lTakeAlwaysBasic = true;
				}
				if (lTakeAlwaysBasic == true)
					curValuation = DataMethods.gcGetDBValue(oClientInfo, sFieldName, "tdProductStockInfo", Extensions.gsClauseAnd(sIDName, "VariantID=0"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
			}
			return curValuation;
		}

		/// <summary>
		/// Tells whether the template can be filled from available codes: x or z with a position
		/// code, or y or z with an order code. For example, "8yyy0" with only a position code gives
		/// false.
		/// </summary>
		private bool msHasCodes(ClientInfo oClientInfo, string sRevenueTemplate, string sCodeOrder, string sCodePos)
		{
			if ((StringFunctions.InStr(-1, sRevenueTemplate, "x", false) > 0 || StringFunctions.InStr(-1, sRevenueTemplate, "z", false) > 0) && sCodePos.bIsNotNullOrEmpty()) return true;
			else if ((StringFunctions.InStr(-1, sRevenueTemplate, "y", false) > 0 || StringFunctions.InStr(-1, sRevenueTemplate, "z", false) > 0) && sCodeOrder.bIsNotNullOrEmpty()) return true;
			else return false;
		}
	}
}
