/*
 * Turns one staged ZUGFeRD import row from tdZUGFeRDTempAccountingImport, with its positions, into
 * a booking-session position carrying an open item, inside a database transaction. The public
 * overloads fill missing arguments with 0 and end in the transactional wrapper. The wrapper calls
 * mlCreateZUGFeRDAccountingBooking and commits only when a PosID above zero comes back. The worker
 * resolves the session, template, accounts, amounts, tax keys and cost allocations, saves the
 * position, deletes the staging rows, then links the source document and updates the protocol row.
 * A return of 0 means failure, with messages collected in oClientInfo.oErrors.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Email;
using dorrador.Sys.Document;
using dorrador.Sys.Permissions;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	public class ZUGFeRD
	{
		/// <summary>
		/// Shortest overload: no staging row ID, template, division or mail folder, so the staging
		/// row is chosen by the current user and the template is looked up later.
		/// </summary>
		public static int glCreateZUGFeRDAccountingBooking(ClientInfo oClientInfo, int lProtocolID)
		{
			return ZUGFeRD.glCreateZUGFeRDAccountingBooking(oClientInfo, lProtocolID, 0, 0);
		}

		public static int glCreateZUGFeRDAccountingBooking(ClientInfo oClientInfo, int lProtocolID, int lTempAccountingImportID, int lTemplateId)
		{
			return ZUGFeRD.glCreateZUGFeRDAccountingBooking(oClientInfo, lProtocolID, lTempAccountingImportID, lTemplateId, 0, 0);
		}

		public static int glCreateZUGFeRDAccountingBooking(ClientInfo oClientInfo, int lProtocolID, int lTempAccountingImportID, int lTemplateId, int lDivisionNr)
		{
			return ZUGFeRD.glCreateZUGFeRDAccountingBooking(oClientInfo, lProtocolID, lTempAccountingImportID, lTemplateId, lDivisionNr, 0);
		}

		/// <summary>
		/// Es dürfen keine Beträge negativ sein !
		/// </summary>
		public static int glCreateZUGFeRDAccountingBooking(ClientInfo oClientInfo, int lProtocolID, int lTempAccountingImportID, int lTemplateId, int lDivisionNr, int lFolderID)
		{
			int lPosID = 0;

			// Any exception leaves lPosID at 0, so the check below rolls back whatever the worker
			// had written before it threw.
			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

				lPosID = mlCreateZUGFeRDAccountingBooking(oClientInfo, lProtocolID, lTempAccountingImportID, lTemplateId, lDivisionNr, lFolderID);

			}
			catch (Exception ex)
			{
				oClientInfo.LogSysEvent("Fehler bei ZUGFeRD-Buchung: " + ex.ToString());
				oClientInfo.oErrors.bAdd("Fehler bei ZUGFeRD-Buchung: " + ex.Message);
			}

			// Commit and rollback depend only on the returned PosID; early returns of 0 from the
			// worker also roll back, including the staging-row deletes, which run between these
			// calls.
			if (lPosID > 0)
			{
				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
			}
			else
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
			}

			return lPosID;
		}


		/// <summary>
		/// Returns the new PosID or 0. With a staging ID the call runs in mail-import mode, where
		/// missing supplier, payment condition, journal or account only add an error and processing
		/// goes on; otherwise those cases return 0 at once.
		/// </summary>
		private static int mlCreateZUGFeRDAccountingBooking(ClientInfo oClientInfo, int lProtocolID, int lTempAccountingImportID, int lTemplateId, int lDivisionNr, int lFolderID)
		{
			// Es dürfen keine Beträge negativ sein !

			bool bIsMailImport;
			string sWhere;
			// Without a staging ID the row is picked by the current user among rows with no
			// MailID; only the first row of the result is used, because rsTemp is never advanced.
			if (lTempAccountingImportID == 0)
			{
				sWhere = "(MailID IS NULL OR MailID=0) AND UserInitials = " + oClientInfo.oClientProperties.sCurrentUser.gs2Sql();
				bIsMailImport = false;
			}
			else
			{
				sWhere = "TempAccountingImportID=" + lTempAccountingImportID;
				bIsMailImport = true;
			}

			Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "TempAccountingImportID,BookingDate,DocumentDate,SupplierID,TotalAmount,CurrUnit,PaymentConditionID,idcDtaRefNr,OrigOrderNumber,BookingText,DocumentID,BookingJournalID,SessionID,MailID", "tdZUGFeRDTempAccountingImport", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (rsTemp.EOF)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Keine Daten vorhanden."));
				return 0;
			}

			int lSupplierID = rsTemp["SupplierID"].lValue;
			if (lSupplierID == 0)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Kein Lieferant festgelegt."));
				if (!bIsMailImport) return 0;
			}

			// A row without a payment condition falls back to the supplier's PaymentConditions;
			// with supplier 0 this lookup searches for SupplierID=0.
			int lPaymentConditionID = rsTemp["PaymentConditionID"].lValue;
			if (lPaymentConditionID == 0)
			{
				lPaymentConditionID = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lPaymentConditionID == 0)
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Keine Zahlungskondition festgelegt."));
					if (!bIsMailImport) return 0;
				}
			}

			DateTime dtDocumentDate = rsTemp["DocumentDate"].dtValue;

			int lSessionID = rsTemp["SessionID"].lValue;

			// An existing SessionID is reused; otherwise a new session is obtained from the row's
			// journal, else the division's default journal, dated with the row's BookingDate.
			if (lSessionID == 0)
			{
				int lBookingJournalID = rsTemp["BookingJournalID"].lValue;
				if (lBookingJournalID == 0) lBookingJournalID = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_Booking_DefaultJournal", 0, oClientInfo.oClientProperties.lDivisionNr);
				if (lBookingJournalID == 0)
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal ist nicht konfiguriert."));
					if (!bIsMailImport) return 0;
				}

				DateTime dtBookingDate = rsTemp["BookingDate"].dtValue;

				if (lDivisionNr == 0)
				{
					lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
				}

				int lNewBookingNumber = 0;
				lSessionID = Methods.glGetSessionId(oClientInfo, lDivisionNr, "ZUGFeRD-Buchungsimport", dtBookingDate, lBookingJournalID, ref lNewBookingNumber, 12);
				// Unlike the checks above, a failed session lookup stops both import modes.
				if (lSessionID == 0) return 0;
			}

			int lMailID = 0;
			if (bIsMailImport) lMailID = rsTemp["MailID"].lValue;

			// Each position column falls back to the header value through ISNULL, and rows with
			// equal effective tax key, account, text, project, cost center and cost objective are
			// merged with their Amount summed. Example: two lines of 40 and 60 on the same account
			// and tax key become one position of 100.
			string sPosColumns = "ISNULL(zaip.TaxKey, zai.TaxKey) AS TaxKey,ISNULL(zaip.ImpersonalAccountID, zai.ImpersonalAccountID) AS ImpersonalAccountID,ISNULL(zaip.BookingText, zai.BookingText) AS BookingText,ISNULL(zaip.ProjectID, zai.ProjectID) AS ProjectID,ISNULL(zaip.CostCenterID, zai.CostCenterID) AS CostCenterID,ISNULL(zaip.CostObjectiveID, zai.CostObjectiveID) AS CostObjectiveID,SUM(zaip.Amount) AS Amount";
			string sPosGroup = "ISNULL(zaip.TaxKey, zai.TaxKey),ISNULL(zaip.ImpersonalAccountID, zai.ImpersonalAccountID),ISNULL(zaip.BookingText, zai.BookingText),ISNULL(zaip.ProjectID, zai.ProjectID),ISNULL(zaip.CostCenterID, zai.CostCenterID),ISNULL(zaip.CostObjectiveID, zai.CostObjectiveID)";
			string sPosTables = "tdZUGFeRDTempAccountingImport zai INNER JOIN tdZUGFeRDTempAccountingImportPos zaip ON zai.TempAccountingImportID = zaip.TempAccountingImportID ";
			// Re-read from the row so that the position query and the later deletes target the row
			// actually found, also in user mode where the argument was 0.
			lTempAccountingImportID = rsTemp["TempAccountingImportID"].lValue;

			Recordset rsPos = DataMethods.grsGetDBRecordset(oClientInfo, sPosColumns, sPosTables, "zai.TempAccountingImportID = " + lTempAccountingImportID, sPosGroup, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (rsPos.EOF)
			{
				oClientInfo.oErrors.bAdd("Fehler bei ZUGFeRD-Buchung: Keine Positionen für Import vorhanden");
				return 0;
			}

			string sCurrUnit = rsTemp["CurrUnit"].sValue;
			// An empty currency falls back to the internal currency of the current period.
			if (sCurrUnit.bIsNullOrEmpty()) sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);

			//Post erzeugen:
			SessionPos oSessionPos = new SessionPos();
			if (!oSessionPos.bInitSessionValues(oClientInfo, lSessionID)) return 0;

			// No template given: the header TotalAmount, or the sum of positions when it is 0,
			// decides between the normal and the negative standard-template property. Example:
			// positions 100 and -130 sum to -30, so EmailInvoice_StandardBookingTemplateIDNeg is
			// read.
			if (lTemplateId == 0)
			{
				//Buchungstextvorlage von E-Mail eingang nehm, z.B. bei E-Mail Import
				//Standardbuchungsvorlage holen und initialisieren:
				decimal cTotalAmount = rsTemp["TotalAmount"].cValue;
				if (cTotalAmount == 0m)
				{
					if (rsPos.RecordCount == 1)
					{
						cTotalAmount = rsPos["Amount"].cValue;
					}
					else
					{
						while (!rsPos.EOF)
						{
							cTotalAmount = cTotalAmount + rsPos["Amount"].cValue;
							rsPos.MoveNext();
						}
						// Rewinds the recordset so the booking loops below start again at the
						// first position.
						rsPos.MoveFirst();
					}
				}

				bool bIsNeg = cTotalAmount < 0m;
				string sTemplateProperty;
				if (bIsNeg)
				{
					sTemplateProperty = "EmailInvoice_StandardBookingTemplateIDNeg";
				}
				else
				{
					sTemplateProperty = "EmailInvoice_StandardBookingTemplateID";
				}


				// The mail folder's setting wins; the general property is read only when the
				// folder yields 0, and 5 is the last fallback.
				if (lFolderID > 0)
				{
					lTemplateId = FolderFunctions.glGetMailFolderProperty(oClientInfo, lFolderID, sTemplateProperty);
				}

				if (lTemplateId == 0)
				{
					lTemplateId = GeneralProperties.glGetGeneralProperty(oClientInfo, sTemplateProperty, (object)null);
					if (lTemplateId == 0)
					{
						//Ansonsten muss wohl eine Templatevorgabe genutzt werden: 
						lTemplateId = 5; //Standard Buchungsbeleg ohne Währung
					}
				}
			}

			// The template must be applied before the properties below, because the document
			// numbers and booking text only get import values where the template left them empty.
			if (!oSessionPos.bInitTemplateValues(oClientInfo, lTemplateId)) return 0;


			//BookingText durch Template vorgegeben?
			string sBookingText = oSessionPos.oMember.get_sProp("BookingText", "");
			if (oSessionPos.oMember.get_sProp("DocumentNumber", "").bIsNullOrEmpty()) oSessionPos.oMember.set_Prop("DocumentNumber", rsTemp["OrigOrderNumber"].sValue);
			if (oSessionPos.oMember.get_sProp("DocumentNumber2", "").bIsNullOrEmpty()) oSessionPos.oMember.set_Prop("DocumentNumber2", rsTemp["OrigOrderNumber"].sValue);
			oSessionPos.oMember.set_Prop("CurrUnit", sCurrUnit);
			oSessionPos.oMember.set_Prop("DocumentDate", dtDocumentDate);
			oSessionPos.oMember.set_Prop("idcDtaRefNr", rsTemp["idcDtaRefNr"].sValue);

			//Konto:
			if (lSupplierID != 0)
			{
				// When CreditAccountType is 3 the supplier goes on the credit side and position
				// accounts on the debit side; for any other value the sides are swapped.
				if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 3) oSessionPos.oMember.set_Prop("CreditAccount", lSupplierID);
				else oSessionPos.oMember.set_Prop("DebitAccount", lSupplierID);
			}


			//Betrag:
			oSessionPos.oMember.set_Prop("BookingAmount", Math.Abs(rsTemp["TotalAmount"].cValue));

			if (sBookingText.bIsNullOrEmpty()) oSessionPos.oMember.set_Prop("BookingText", rsTemp["BookingText"].sValue);

			// Set from the header total without sign; in the single-position case a zero header
			// total is replaced by the position amount just below.
			if (rsPos.RecordCount == 1)  //Nur eine Position?
			{
				if (rsTemp["TotalAmount"].cValue == 0)
				{
					//TotalAmount nicht gefüllt (kann bei E-Mail importen passieren):
					oSessionPos.oMember.set_Prop("BookingAmount", Math.Abs(rsPos["Amount"].cValue));
				}

				int lPosAccountID = rsPos["ImpersonalAccountID"].lValue;
				if (lPosAccountID != 0)
				{
					if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 3) oSessionPos.oMember.set_Prop("DebitAccount", lPosAccountID);
					else oSessionPos.oMember.set_Prop("CreditAccount", lPosAccountID);
				}
				else
				{
					oClientInfo.oErrors.bAdd("Kein Konto festgelegt");
					if (!bIsMailImport) return 0;
				}



				// An empty tax key lets the session position derive its own; otherwise the
				// position's key is set and the tax amount is then recalculated.
				if (rsPos["TaxKey"].sValue.bIsNullOrEmpty()) oSessionPos.bInitTaxKey(oClientInfo);
				else oSessionPos.oMember.set_Prop("TaxKey", rsPos["TaxKey"].lValue);
				BookingSession.mSetTaxAmount(oClientInfo, oSessionPos);

				string sText = rsPos["BookingText"].sValue;
				// The position text is used only when neither the template nor the header gave a
				// booking text.
				if (!string.IsNullOrEmpty(sText) && string.IsNullOrEmpty(oSessionPos.oMember.get_sProp("BookingText", "")))
				{
					//innerer Buchungstext aus E-Mail Import:
					oSessionPos.oMember.set_Prop("BookingText", sText);
				}

				int lCostCenterID = rsPos["CostCenterID"].lValue;
				int lCostObjectiveID = rsPos["CostObjectiveID"].lValue;
				int lProjectID = rsPos["ProjectID"].lValue;
				oSessionPos.bAddCostAcc(oClientInfo, lCostCenterID, lCostObjectiveID, lProjectID);


			}
			else
			{
				// Several positions: each becomes a split on the position with its own account,
				// unsigned amount, tax key, text and cost allocation, and cTotalPos adds up
				// booking plus tax amount of all splits.
				decimal cTotalPos = 0;
				//mehrere Positionen:
				while (!rsPos.EOF)
				{
					//Splitting anlegen:
					SessionPosSplit oSessionPosSplit = new SessionPosSplit();
					oSessionPosSplit.bInitCreation(oClientInfo, oSessionPos);

					int lPosAccountID = rsPos["ImpersonalAccountID"].lValue;
					if (lPosAccountID != 0) oSessionPosSplit.oMember.set_Prop("AccountID", lPosAccountID);
					else
					{
						oClientInfo.oErrors.bAdd("Kein Konto festgelegt");
						if (!bIsMailImport) return 0;
					}

					oSessionPosSplit.oMember.set_Prop("BookingAmount", Math.Abs(rsPos["Amount"].cValue));

					if (rsPos["TaxKey"].sValue.bIsNullOrEmpty()) oSessionPosSplit.bInitTaxKey(oClientInfo);
					else oSessionPosSplit.oMember.set_Prop("TaxKey", rsPos["TaxKey"].lValue);

					string sText = rsPos["BookingText"].sValue;
					if (!string.IsNullOrEmpty(sText))
					{
						oSessionPosSplit.oMember.set_Prop("SplitBookingText", sText);
					}

					int lCostCenterID = rsPos["CostCenterID"].lValue;
					int lCostObjectiveID = rsPos["CostObjectiveID"].lValue;
					int lProjectID = rsPos["ProjectID"].lValue;
					oSessionPosSplit.bInitCostAcc(oClientInfo, lCostCenterID, lCostObjectiveID, lProjectID);

					oSessionPos.oSplits.bAdd(oSessionPosSplit);

					cTotalPos = cTotalPos + oSessionPosSplit.oMember.get_cProp("BookingAmount", 0m) + oSessionPosSplit.oMember.get_cProp("TaxAmount", 0m);

					rsPos.MoveNext();
				}

				//differenz ausgleichen:
				decimal cDiff = oSessionPos.oMember.get_cProp("BookingAmount", 0m) - cTotalPos;
				// Any gap between the header amount and the split total goes onto the first split.
				// Example: header 119.00, splits summing to 118.99 give cDiff 0.01, so the first
				// split's BookingAmount grows by 0.01.
				if (cDiff != 0m)
				{
					SessionPosSplit oFirstSplit = oSessionPos.oSplits.get_oItem(0);
					oFirstSplit.oMember.set_Prop("BookingAmount", oFirstSplit.oMember.get_cProp("BookingAmount", 0m) + cDiff);
				}



				// The counter-account on the position is cleared, because in the split case the
				// accounts sit on the splits.
				if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == 3) oSessionPos.oMember.set_Prop("DebitAccount", null);
				else oSessionPos.oMember.set_Prop("CreditAccount", null);
			}


			//Offener Posten:
			SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
			// One open item is created from the position, with the position's amounts as paid
			// amounts, and gets the payment condition only when it differs from the one already
			// set.
			oOpenItem.bInitCreation(oClientInfo, oSessionPos);
			string sInvoiceNumber = rsTemp["OrigOrderNumber"].sValue;
			// Without an original order number the open item number is made unique enough by a
			// timestamp text.
			if (sInvoiceNumber.bIsNullOrEmpty()) sInvoiceNumber = "Zugferd-Import " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
			oOpenItem.oMember.set_Prop("OpenItemNumber", sInvoiceNumber);
			oOpenItem.oMember.set_Prop("PayedAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0m));
			oOpenItem.oMember.set_Prop("PayedAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0m));
			if (lPaymentConditionID != 0)
			{
				if (oOpenItem.oMember.get_lProp("PaymentCondition", 0) != lPaymentConditionID) oOpenItem.bSetPaymentCondition(oClientInfo, lPaymentConditionID);
			}


			oSessionPos.oOpenItems.bAdd(oOpenItem);

			//BookingText ermitteln:
			string sBookingText2 = oSessionPos.oMember.get_sProp("BookingText", "");

			// For mail imports the mail subject becomes the booking memo and replaces the
			// placeholder $5 in the booking text.
			if (lMailID > 0)
			{
				//Betreff hinzufügen:
				string sSubject = DataMethods.gsGetDBValue(oClientInfo, "Subject", "tdMailInfos", "MailID=" + lMailID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				oSessionPos.oMember.set_Prop("BookingMemo", sSubject);
				if (sBookingText2.Contains("$5"))
				{
					sBookingText2 = sBookingText2.Replace("$5", sSubject);
				}
			}

			//Notanker:
			if (string.IsNullOrWhiteSpace(sBookingText2))
			{
				//Buchungstext importieren:
				sBookingText2 = rsTemp["BookingText"].sValue;
				// Last resort order: template or position text, then the header booking text, then
				// a translated default text.
				if (string.IsNullOrEmpty(sBookingText2))
				{
					//Aus Vorgabe:
					sBookingText2 = Dictionary.gsTranslate(oClientInfo, "E-Mail-Buchungseingang");
				}
			}
			oSessionPos.oMember.set_Prop("BookingText", sBookingText2.Left(200));



			//Position anlegen:
			bool bSuccess = oSessionPos.bSave(oClientInfo, true, true);

			//Import Datensatz löschen:
			sWhere = "TempAccountingImportID=" + lTempAccountingImportID;
			// Staging rows are deleted whether or not the save succeeded; positions go first, then
			// the header.
			DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImportPos", sWhere);
			DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImport", sWhere);

			// The PosID set by the save decides the result; 0 skips document linking and the
			// protocol update, and makes the wrapper roll back.
			int lYield = oSessionPos.oMember.get_lProp("PosID", 0);

			if (lYield != 0)
			{
				int lDocumentID = rsTemp["DocumentID"].lValue;
				if (lDocumentID > 0)
				{
					//Dokumentgruppe holen:
					string sDocumentGroup = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Accounting_Booking_DefaultDocumentGroup", (object)null, oClientInfo.oClientProperties.lDivisionNr);

					// The default document group is kept only if it exists in tdDocumentGroups;
					// oGroupQp is non-null exactly when the group survives this check, which the
					// update below depends on.
					QueryParams oGroupQp = null;
					if (!string.IsNullOrEmpty(sDocumentGroup))
					{
						oGroupQp = new QueryParams("Group", sDocumentGroup);
						if (!DataMethods.gbDBExistsPQ(oClientInfo, "1", "tdDocumentGroups", "DocumentGroupName=@Group", oGroupQp, PublicEnums.wfEnumDataSources.wfDataSourceClient))
						{
							sDocumentGroup = null;
						}
					}

					//Dokumentverknüpfung anlegen:
					if (DocDocumentsT.gbAddDocumentRef(oClientInfo, lDocumentID, lYield, 45))
					{
						if (!string.IsNullOrEmpty(sDocumentGroup))
						{
							// The document's group is set only when it has none yet, so a group
							// assigned earlier is kept.
							oGroupQp.AddParamInt("DocumentID", lDocumentID);
							//Gruppe des Dokuments setzen:
							DataMethods2.glDBUpdatePQ(oClientInfo, "tdDocuments", "DocumentGroup=@Group", "DocumentGroup IS NULL AND DocumentID=@DocumentID", oGroupQp);
						}

						//Freigabe der Benutzergruppe:
						//Dokument freigeben:
						string sUserGroup = GeneralProperties.gsGetGeneralProperty(oClientInfo, "EmailInvoice_PermissionUserGroup");
						// Read permission for the configured user group and the SystemDoc reset
						// are applied only after the document reference was added.
						if (!string.IsNullOrEmpty(sUserGroup))
						{
							ItemApprovals.gbSetItemApproval(oClientInfo, 6000, lDocumentID, Permissions.wfEnumPermissions.wfPermissionRead, sUserGroup);
						}

						if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "EmailInvoice_SetDocumentsNotSystem"))
						{
							DataMethods2.glDBUpdate(oClientInfo, "tdDocuments", "SystemDoc=0", "DocumentID=" + lDocumentID);
						}
					}
				}

				// The protocol row whose PosID equals lProtocolID records the new session
				// position.
				if (lProtocolID != 0) DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDImport", "SessionPosID=" + lYield, "PosID=" + lProtocolID);
			}

			return lYield;
		}
	}
}
