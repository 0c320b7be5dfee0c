/*
 * Turns rows from a temporary import table into accounting booking positions, running as a server
 * process that a host drives through the IServerProcess methods. bGetItemList returns the current
 * user's import row IDs. bOpenBatch parses the dialog XML into the shared oParams object, and
 * bProcessItem reads those parameters for each row. For each row, bProcessItem finds or creates a
 * booking session for the row's period and fills a SessionPos from the row and an optional booking
 * template. It then adds tax, cost accounting and open items, saves the position and copies the
 * row's attributes. The public static lookups resolve account, cost center, cost objective and tax
 * key text into database IDs.
 */
using System;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.TalsaLor.Base.Attributes;
using static dorrador.Sys.Data.PublicEnums;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	public class BookingSession : IServerProcess
	{
		//serverprozesse standardprozeduren
		public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
		{
			// Builds a semicolon-separated list of ImportPosID values, for example "12;15;18",
			// from rows owned by the current user's initials and sorted by BookingDate.
			FastString sItemListBuilder = new FastString();
			// bFirst takes whatever bAppend returned for the previous item, so a separator is
			// written before an item only after an earlier append reported true; an empty table
			// yields an empty list.
			bool bFirst = false;
			string sOrder = "BookingDate";
			FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ImportPosID", "tsTempImportBookingSession", "ImportUserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "", sOrder, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			while (!frs.EOF)
			{
				if (bFirst) sItemListBuilder.bAppend(";");
				bFirst = sItemListBuilder.bAppend(frs[0].lValue);
				frs.MoveNext();
			}
			sItemList = sItemListBuilder.sString;
			return true;
		}
		public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
		{
			return true;
		}
		public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			// Fills oParams, which every later bProcessItem call in the batch reads for session
			// description, default booking date, user name and journal.
			return mbGetBookingSessionParams(oClientInfo, sParams, ref oParams);
		}
		public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
		{
			// The item ID arrives as text from the list built in bGetItemList and is converted
			// back to the numeric ImportPosID.
			int lID = DataTypeFunctions.glCInt(sItemID);
			string sWhere = "ImportPosID=" + lID;
			Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempImportBookingSession", sWhere, "", "", wfEnumDataSources.wfDataSourceDefault);
			// A row that no longer exists fails the item without adding an error message.
			if (rs.EOF) return false;

			DateTime dtBooking = rs["BookingDate"].dtValue;
			int lDivisionNr = rs["DivisionNr"].lValue;
			int lPeriodNr = 0;

			// Buchungssitzung ermitteln
			int lSessionID = mlGetSessionId(oClientInfo, oParams, ref dtBooking, ref lPeriodNr, lDivisionNr);
			if (lSessionID == 0)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Buchungssitzung."));
				return false;
			}

			DateTime dtDocument = rs["DocumentDate"].dtValue;
			// A missing document date falls back to the booking date, which may itself have come
			// from the batch parameters.
			if (dtDocument == DateTime.MinValue) dtDocument = dtBooking;
			SessionPos oSessionPos = new SessionPos();

			// Rohdaten des Buchungstemplates zuweisen
			oSessionPos.oMember.set_Prop("SessionID", lSessionID);
			oSessionPos.oMember.set_Prop("DivisionNr", lDivisionNr);
			oSessionPos.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
			oSessionPos.oMember.set_Prop("DocumentDate", dtDocument);
			oSessionPos.oMember.set_Prop("DocumentNumber", rs["DocumentNumber"].sValue);
			oSessionPos.oMember.set_Prop("DocumentNumber2", rs["DocumentNumber2"].sValue);
			oSessionPos.oMember.set_Prop("BookingDate", dtBooking);
			oSessionPos.oMember.set_Prop("BookingPeriod", lPeriodNr);
			oSessionPos.oMember.set_Prop("CreditAccount", rs["CreditAccountID"].lValue);
			oSessionPos.oMember.set_Prop("CreditAccountType", rs["CreditAccountType"].lValue);
			oSessionPos.oMember.set_Prop("DebitAccount", rs["DebitAccountID"].lValue);
			oSessionPos.oMember.set_Prop("DebitAccountType", rs["DebitAccountType"].lValue);
			oSessionPos.oMember.set_Prop("BookingAmount", rs["BookingAmount"].cValue);
			oSessionPos.oMember.set_Prop("BookingMemo", rs["BookingMemo"].sValue);
			string sTaxKey = rs["TaxKey"].sValue;
			// Without an imported tax key, the position determines its own key; otherwise the
			// imported text is stored as given.
			if (string.IsNullOrEmpty(sTaxKey))
			{
				oSessionPos.bInitTaxKey(oClientInfo);
			}
			else
			{
				oSessionPos.oMember.set_Prop("TaxKey", sTaxKey);
			}
			oSessionPos.oMember.set_Prop("CurrUnit", rs["CurrUnit"].sValue);
			oSessionPos.oMember.set_Prop("CurrRate", rs["CurrRate"].dValue);

			if (rs["BookingTemplate"].sValue.Length > 0)
			{
				int lTemplateID;

				// The template name is looked up first by description, then by short name, and
				// only active templates count; if neither matches, values are derived from the
				// accounts instead.
				lTemplateID = DataMethods.glGetDBValue(oClientInfo, "TemplateID", "tdBookingTemplates", "InActive=0 AND TemplateDesc=" + rs["BookingTemplate"].sValue.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				if (lTemplateID == 0) lTemplateID = DataMethods.glGetDBValue(oClientInfo, "TemplateID", "tdBookingTemplates", "InActive=0 AND ShortName=" + rs["BookingTemplate"].sValue.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				if (lTemplateID > 0)
					oSessionPos.bInitTemplateValues(oClientInfo, lTemplateID);
				else
					oSessionPos.bInitTemplateValuesFromAccounts(oClientInfo);
			}
			else
			{
				oSessionPos.bInitTemplateValuesFromAccounts(oClientInfo);
			}

			// Runs after template or account initialisation, because mSetTaxAmount reads TaxType
			// and TaxKey, which that step may have set on the position.
			mSetTaxAmount(oClientInfo, oSessionPos);

			int lPaymentCondition = rs["PaymentCondition"].lValue;

			// Kostenrechnung setzen

			int lCostCenterId = rs["CostCenterId"].lValue;
			int lCostObjectiveId = rs["CostObjectiveId"].lValue;
			int lProjectId = rs["ProjectID"].lValue;
			oSessionPos.bAddCostAcc(oClientInfo, lCostCenterId, lCostObjectiveId, lProjectId);

			if (!string.IsNullOrEmpty(rs["BookingText"].sValue)) oSessionPos.oMember.set_Prop("BookingText", rs["BookingText"].sValue);

			// OpenItemType is not taken from the import row; it is whatever the template or
			// account initialisation left on the position, and 0 means no open item handling.
			var eOpenItemType = (wfEnumOpenItemTypes)oSessionPos.oMember.get_lProp("OpenItemType", 0);
			if (eOpenItemType != 0)
			{
				if (eOpenItemType == wfEnumOpenItemTypes.wfEnumOpenItemTypeCreation || eOpenItemType == wfEnumOpenItemTypes.wfEnumOpenItemTypeCreation)
				{
					oSessionPos.bInitDefaultPaymentOpenItems(oClientInfo);
					if (lPaymentCondition != 0)
					{
						foreach (SessionPosOpenItem oOpenItem in oSessionPos.oOpenItems)
						{
							oOpenItem.bSetPaymentCondition(oClientInfo, lPaymentCondition);
						}
					}
				}
				else
				{
					// For other open item types, a single open item is created by hand and
					// numbered with the document number, falling back to the second document
					// number; if both are empty, the item fails before anything is saved.
					SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
					oOpenItem.bInitCreation(oClientInfo, oSessionPos);

					string sDocumentNumber = oSessionPos.oMember.get_sProp("DocumentNumber", "");
					if (string.IsNullOrEmpty(sDocumentNumber))
					{
						sDocumentNumber = oSessionPos.oMember.get_sProp("DocumentNumber2", "");
						if (string.IsNullOrEmpty(sDocumentNumber))
						{
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Belegnummer fehlt."));
							return false;
						}
					}
					oOpenItem.oMember.set_Prop("OpenItemNumber", sDocumentNumber);

					if (eOpenItemType == wfEnumOpenItemTypes.wfEnumOpenItemTypeFinancialCharges)
					{
						// For financial charges the invoiced amounts are the negated booking
						// amounts, for example a BookingAmount of 100 gives InvoicedAmount -100,
						// in both currency and internal currency.
						oOpenItem.oMember.set_Prop("InvoicedAmount", -oSessionPos.oMember.get_cProp("BookingAmount", 0m));
						oOpenItem.oMember.set_Prop("InvoicedAmountInternal", -oSessionPos.oMember.get_cProp("BookingAmountInternal", 0m));
					}

					if (lPaymentCondition != 0) oOpenItem.bSetPaymentCondition(oClientInfo, lPaymentCondition);
					oSessionPos.oOpenItems.bAdd(oOpenItem);
				}
			}

			try
			{
				DynamicObject olParams = new DynamicObject();
				olParams.set_Prop("SessionPos", oSessionPos);
				olParams.set_Prop("rs", rs);
				// Event handlers receive the unsaved position and the source recordset and can
				// change the position before it is saved.
				SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AccountingImportBookingSession", "ProcessItem", "", olParams);

				// Saves with amount validation turned off and booking period validation turned on,
				// so a position in a closed period fails here even though its session was found.
				if (oSessionPos.bSave(oClientInfo, bValidateAmount: false, bValidateBookingPeriod: true))
				{
					// SessionID für spätere Dokumentenzuordnung merken
					ClientValues.gbSetClientValue(oClientInfo, "AccountingImportBookingSessionID", lSessionID);

					// Attribute kopieren
					int lPosID = oSessionPos.oMember.get_lProp("PosID", 0);
					// Attribute rows are keyed by the temporary ImportPosID (lID), but their
					// values are written against the new PosID of the saved position.
					FastRecordset frsAttributes = DataMethods.gfrsGetFastRecordset(oClientInfo,
																				   "Name,Value",
																				   "tsTempImportBookingSessionAttr",
																				   "PosID=" + lID,
																				   "",
																				   "",
																				   PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					while (!frsAttributes.EOF)
					{
						// Drops the first five characters of the stored attribute name before it
						// is used as the attribute name; a shorter name throws, the catch below
						// records it, and the item reports false although the position was already
						// saved.
						string sName = frsAttributes[0].sValue.Substring(5);
						string sValue = frsAttributes[1].sValue;
						AttributeFields.gbSetAttributeValue(oClientInfo, 8500, lPosID, sName, sValue);
						frsAttributes.MoveNext();
					}

					return true;
				}
			}
			catch (Exception ex)
			{
				oClientInfo.oErrors.bAdd(ex.Message);
				oClientInfo.LogSysEvent(ex.ToString());
			}
			// Reached when the save returns false or any step inside the try throws; exceptions
			// are added to the client errors and logged in full.
			return false;
		}
		public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			return true;
		}
		public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
		{
			return true;
		}

		private bool mbGetBookingSessionParams(ClientInfo oClientInfo, string sParams, ref DynamicObject oParams)
		{
			XmlDocument oXml = new XmlDocument();
			if (oXml.loadXML(sParams))
			{
				XmlNode oXmlNode = oXml.selectSingleNode("//txtSessionDesc");
				// An empty session description falls back to the translated default text.
				if (oXmlNode.text.bIsNullOrEmpty()) oParams.set_Prop("SessionDesc", Dictionary.gsTranslate(oClientInfo, "Buchungsimport")); else oParams.set_Prop("SessionDesc", oXmlNode.text);
				oXmlNode=oXml.selectSingleNode("//txtBookingDate");
				// The booking date is stored as the raw dialog text and read back as a date; if
				// that read gives DateTime.MinValue (the same value as DateTime(0)), the client's
				// current booking date is used instead.
				oParams.set_Prop("BookingDate",oXmlNode.text);
				if (oParams.get_dtProp("BookingDate", new DateTime((long)0)) == DateTime.MinValue) oParams.set_Prop("BookingDate", oClientInfo.oClientProperties.dtBookingDate);
				oXmlNode=oXml.selectSingleNode("//txtUserName");
				if (string.IsNullOrEmpty(oXmlNode.text)) oParams.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser); else oParams.set_Prop("UserName", oXmlNode.text);
				oXmlNode = oXml.selectSingleNode("//txtBookingJournalID");
				// The journal ID is also stored as text and later read as an integer, where 0
				// means no journal.
				oParams.set_Prop("BookingJournalID", oXmlNode.text);
				return true;
			}

			oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler in den Dialoginformationen."));
			return false;
		}

		private static int mlGetSessionId(ClientInfo oClientInfo, DynamicObject oParams, ref DateTime dtBookingDate, ref int lBookingPeriod, int lDivisionNr)
		{
			// The batch date replaces the row date only when the row had none; the result flows
			// back to the caller through ref.
			if (dtBookingDate == DateTime.MinValue) dtBookingDate = oParams.get_dtProp("BookingDate", new DateTime((long)0));
			lBookingPeriod = Period.glDate2Period(oClientInfo, dtBookingDate);
			// A period that fails the period check returns 0, which the caller reports as a
			// session creation error.
			if (!Methods.gbCheckBookingPeriod(oClientInfo, lBookingPeriod)) return 0;
			// The period number is appended to the description, for example description
			// "Buchungsimport" and period 7 give "Buchungsimport (7)", so rows from different
			// periods end up in different sessions.
			string sSessionDesc = oParams.get_sProp("SessionDesc", "") + " (" + lBookingPeriod.ToString() + ")";

			int lBookingJournalID = oParams.get_lProp("BookingJournalID", 0);

			// Buchungssitzung ermitteln
			int lSessionID = Methods.mlGetSessionId(oClientInfo, lDivisionNr, sSessionDesc, 0, lBookingPeriod, lBookingJournalID);
			if (lSessionID == 0)
			{
				Session oSession = SessionMethods.goCreateNewSession(oClientInfo, lDivisionNr, sSessionDesc, wfEnumSessionTypes.wfSessionTypeBookingSkr04);
				oSession.oMember.set_Prop("BookingDate", dtBookingDate);
				oSession.oMember.set_Prop("BookingPeriod", lBookingPeriod);
				oSession.oMember.set_Prop("ProcessType", DataTypeFunctions.glCInt(wfEnumProcessTypes.wfEnumProcessTypeBatch));
				oSession.oMember.set_Prop("UserName", oParams.get_sProp("UserName", ""));
				if (lBookingJournalID != 0) oSession.oMember.set_Prop("BookingJournalID", lBookingJournalID);
				// If the insert fails, 0 is returned and the item is not processed.
				if (oSession.bInsert(oClientInfo)) return oSession.oMember.get_lProp("SessionID", 0);
				return 0;
			}
			return lSessionID;
		}

		public static wfEnumAccountTypes glGetAccountType(ClientInfo oClientInfo, string sAccountNumber, ref int lAccountID)
		{
			return glGetAccountType(oClientInfo, sAccountNumber, ref lAccountID, oClientInfo.oClientProperties.lDivisionNr);
		}
		public static wfEnumAccountTypes glGetAccountType(ClientInfo oClientInfo, string sAccountNumber, ref int lAccountID, int lDivisionNr)
		{
			// Resolves an account number to an ID and a type, with lAccountID as the output; blank
			// input returns type None with ID 0.
			if (string.IsNullOrWhiteSpace(sAccountNumber))
			{
				lAccountID = 0;
				return wfEnumAccountTypes.wfEnumAccountTypeNone;
			}

			// Sachkonto
			QueryParams oParams = new QueryParams("Account", sAccountNumber);
			oParams.AddParamInt("DivisionNr", lDivisionNr);
			// The first match wins, in this order: impersonal accounts of the division by number,
			// then by DATEV number, then division 0 by number and by DATEV number, then customers
			// and then suppliers, each by number and then by DATEV account. For example, "1200"
			// that matches no impersonal account but a customer number returns Debitor with that
			// CustomerID.
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "DivisionNr=@DivisionNr AND @Account=AccountNumber", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeImpersonal;

			// DATEV Nummern beachten.
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "DivisionNr=@DivisionNr AND @Account=DATEVAccount", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeImpersonal;

			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "DivisionNr=0 AND @Account=AccountNumber", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeImpersonal;

			// DATEV Nummern beachten.
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "DivisionNr=0 AND @Account=DATEVAccount", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeImpersonal;


			// Debitor
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "CustomerID", "tdCustomers", "CustomerNumber=@Account", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeDebitor;

			// DATEV Nummern beachten.
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "CustomerID", "tdCustomers", "DatevAccount=@Account", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeDebitor;


			// Kreditor
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "SupplierID", "tdSuppliers", "SupplierNumber=@Account", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeCreditor;

			// DATEV Nummern beachten.
			lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "SupplierID", "tdSuppliers", "DatevAccount=@Account", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
			if (lAccountID != 0) return wfEnumAccountTypes.wfEnumAccountTypeCreditor;


			// When nothing matches, lAccountID holds 0 from the last failed lookup.
			return wfEnumAccountTypes.wfEnumAccountTypeNone;
		}

		public static int glGetCostCenterId(ClientInfo oClientInfo, string sCostCenterNumber)
		{
			// Blank input returns 0 without querying; otherwise 0 also means no cost center has
			// that number.
			if (string.IsNullOrWhiteSpace(sCostCenterNumber)) return 0;

			return DataMethods.glGetDBValue(oClientInfo, "CostCenterID", "tdCostCenter", "CostCenterNumber=" + sCostCenterNumber.gs2Sql(), 0, wfEnumDataSources.wfDataSourceDefault);
		}

		public static int glGetCostObjectivesId(ClientInfo oClientInfo, string sCostObjectiveNumber)
		{
			// Blank input returns 0 without querying; otherwise 0 also means no cost objective has
			// that number.
			if (string.IsNullOrWhiteSpace(sCostObjectiveNumber)) return 0;

			return DataMethods.glGetDBValue(oClientInfo, "CostObjectiveID", "tdCostObjectives", "CostObjectiveNumber=" + sCostObjectiveNumber.gs2Sql(), 0, wfEnumDataSources.wfDataSourceDefault);
		}

		public static int glGetTaxKey(ClientInfo oClientInfo, string sTaxKeyName)
		{
			return glGetTaxKey(oClientInfo, sTaxKeyName, 0);
		}

		public static int glGetTaxKey(ClientInfo oClientInfo, string sTaxKeyName, int lImportFormat)
		{
			return glGetTaxKey(oClientInfo, sTaxKeyName, lImportFormat, oClientInfo.oClientProperties.lDivisionNr);
		}

		public static int glGetTaxKey(ClientInfo oClientInfo, string sTaxKeyName, int lImportFormat, int lDivisionNr)
		{
			int lTaxKey = 0;
			if (!string.IsNullOrWhiteSpace(sTaxKeyName))
			{
				// A nonzero import format first looks up the code in the format-specific code
				// table for the division.
				if (lImportFormat != 0)
				{
					QueryParams oParamsB = new QueryParams("DivisionNr", lDivisionNr);
					oParamsB.AddParamString("Code", sTaxKeyName);
					oParamsB.AddParamInt("TemplateID", lImportFormat);
					lTaxKey = DataMethods.glGetDBValuePQ(oClientInfo,
																 "TaxKey",
																 "tdBookingImportTaxCodes",
																 "BookingTemplateID=@TemplateID AND DivisionNr=@DivisionNr AND Code=@Code",
																 oParamsB,
																 0,
																 wfEnumDataSources.wfDataSourceDefault);
				}

				// Without a format-specific match, the tax key table is tried by name, then by
				// numeric key, then by external name. For example, "19" that matches no name is
				// converted with glCInt and matched as key 19; non-numeric text skips that step. 0
				// means no match.
				if (lTaxKey == 0)
				{
					QueryParams oParams = new QueryParams("Code", sTaxKeyName);
					lTaxKey = DataMethods.glGetDBValuePQ(oClientInfo, "TaxKey", "tdTaxKeys", "TaxKeyName=@Code", oParams, 0, wfEnumDataSources.wfDataSourceDefault);

					if (lTaxKey == 0 && DataTypeFunctions.IsNumeric(sTaxKeyName)) lTaxKey = DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys", "TaxKey=" + DataTypeFunctions.glCInt(sTaxKeyName).ToString(), 0, wfEnumDataSources.wfDataSourceDefault);

					if (lTaxKey == 0) lTaxKey = DataMethods.glGetDBValuePQ(oClientInfo, "TaxKey", "tdTaxKeys", "TaxKeyNameExtern=@Code", oParams, 0, wfEnumDataSources.wfDataSourceDefault);
				}
			}

			return lTaxKey;
		}

		internal static void mSetTaxAmount(ClientInfo oClientInfo, SessionPos oSessionPos)
		{
			// MwSt-Betrag ermitteln
			if (oSessionPos.oMember.get_lProp("TaxType", 0) != 0)
			{
				int lTaxKey = oSessionPos.oMember.get_lProp("TaxKey", 0);
				// Tax is computed from the booking amount and rounded to the position's currency
				// unit, and the internal tax amount is computed from the internal amount and
				// rounded to the internal currency of the booking period.
				oSessionPos.oMember.set_Prop("TaxAmount", Currencies.gcCurrRound(oClientInfo, Sys.Main.Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSessionPos.oMember.get_cProp("BookingAmount", 0m), false), oSessionPos.oMember.get_sProp("CurrUnit", "")));
				oSessionPos.oMember.set_Prop("TaxAmountInternal", Currencies.gcCurrRound(oClientInfo, Sys.Main.Tax.gcGetTaxValue2(oClientInfo, lTaxKey, oSessionPos.oMember.get_cProp("BookingAmountInternal", 0m), false), Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0))));
			}
		}
	}
}
