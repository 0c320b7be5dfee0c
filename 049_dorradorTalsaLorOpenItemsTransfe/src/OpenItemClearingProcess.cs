/*
 * Books open items against a bank or clearing account, in batches, through the IServerProcess
 * sequence. bOpenServerProcess resets a status client value and bGetItemList reads the item IDs
 * from a per-type client value list. bOpenBatch looks up the batch's booking session and puts it
 * into oParams, and bProcessItem reads it from there, so bOpenBatch must run before any item. Each
 * item that loads becomes a saved session position carrying one open-item payment, linked to the
 * batch in tdOpenItemClearingBatchPos. For type "Cred", bCloseServerProcess then nets the batch's
 * supplier and customer bookings and books any non-zero balance as one more position.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.TalsaLor.OpenItems.Accounting;
using System;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting.FMS
{
	internal class OpenItemClearingProcess : IServerProcess
	{
		public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
		{
            // Resets the value that bCloseServerProcess sets to "OK;" plus the session ID after
            // booking a balance, so no earlier run's status remains.
            ClientValues.gbClearClientValue(oClientInfo, "OpenItemClearingInfo");
			return true;
		}

		public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
		{
			// The list key is "OpenItemClearing" plus Type, e.g. Type "Debt" reads
			// "OpenItemClearingDebt"; bCloseServerProcess clears the same key.
			string sType = XmlFunctions.gsGetXMLText(sParams, "Type");
            sItemList = ClientValues.gsGetClientValueList(oClientInfo, "OpenItemClearing"+sType);
			return true;
		}

		public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "BatchID"));
			// The session ID is stored in oParams because bProcessItem reads "SessionID" from
			// there rather than querying it again.
			int lSessionID = DataMethods.glGetDBValuePQ(oClientInfo, "SessionID", "tdOpenItemClearingBatches", "BatchID=@BatchID", new QueryParams("BatchID", lBatchID));
			oParams.set_Prop("SessionID", lSessionID);
			return true;
		}

		public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
		{
			string sType = XmlFunctions.gsGetXMLText(sParams, "Type");
			// Type "Debt" loads a customer item and any other value loads a supplier item; an item
			// that fails to load returns true, so it is skipped without an error and the run goes
			// on.
			int lOpenItemID = DataTypeFunctions.glCInt(sItemID); 
			OpenItemInfo oOpenItem = new OpenItemInfo();
			if (sType == "Debt")
			{
				if (!oOpenItem.bLoadOpenItemDebt(oClientInfo, lOpenItemID))
				{
					return true;
				}
			}
			else 
			{
				if (!oOpenItem.bLoadOpenItemCred(oClientInfo, lOpenItemID))
				{
					return true;
				}
			}

			int lSessionID = oParams.get_lProp("SessionID");
			int lAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "AccountID"));
			int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "BatchID"));
			DateTime dtBookingDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "BookingDate"));
			// A missing or unparsable BookingDate comes back as DateTime.MinValue and falls back
			// to the client's current booking date.
			if (dtBookingDate == DateTime.MinValue) dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;
			SessionPos oSessionPos = new SessionPos();
			// Session defaults are loaded first so that the booking date and document number set
			// next override them.
			oSessionPos.bInitSessionValues(oClientInfo, lSessionID);
			oSessionPos.oMember.set_Prop("BookingDate", dtBookingDate);
			if (oSessionPos.oMember.get_sProp("DocumentNumber", "").bIsNullOrEmpty())
			{
			    // Only when the session gives no document number: short date, batch ID and the
			    // next link-table record ID, e.g. batch 7 with MaxRecordID 41 gives "<date>-7-42".
			    oSessionPos.oMember.set_Prop("DocumentNumber", dtBookingDate.ToShortDateString() + "-" + lBatchID.ToString() + "-" + (DataMethods.glGetDBValue(oClientInfo, "MaxRecordID", "tsRecordIDs", "TableName='tdOpenItemClearingBatchPos'")+1).ToString());
			}
			string sCurrUnit = oOpenItem.oMember.get_sProp("CurrUnit", "");
						
			// The booked amount is the open amount less the largest cash discount allowed on the
			// booking date, e.g. open 100 with discount 2 books 98, and the discount is stored
			// separately on the open-item line.
			decimal cMaxCashDiscount = oOpenItem.cGetMaxCashDiscount(dtBookingDate, sCurrUnit);
			decimal cOpenAmount = oOpenItem.cGetOpenAmount(sCurrUnit);
			cOpenAmount -= cMaxCashDiscount;

			// A customer item debits the given account and credits the customer; a supplier item
			// debits the supplier and credits the given account. An item that is neither keeps the
			// session's accounts.
			if (oOpenItem.bCustomer)
			{
			    oSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
			    oSessionPos.oMember.set_Prop("DebitAccount", lAccountID);
			    oSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
			    oSessionPos.oMember.set_Prop("CreditAccount", oOpenItem.oMember.get_lProp("CustomerID"));
			}
			else if (oOpenItem.bSupplier)
			{
			    oSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
			    oSessionPos.oMember.set_Prop("DebitAccount", oOpenItem.oMember.get_lProp("SupplierID"));
			    oSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
			    oSessionPos.oMember.set_Prop("CreditAccount", lAccountID);
			}

			oSessionPos.oMember.set_Prop("BookingAmount", cOpenAmount);
			oSessionPos.oMember.set_Prop("CurrUnit", sCurrUnit);

			string sErrorInfo = null;
			// If no template can be derived from the accounts, the division's payment template
			// setting is used; its default 0 means no template is applied.
			if (!oSessionPos.bInitTemplateValuesFromAccounts(oClientInfo, ref sErrorInfo))
			{
				int lTemplateID;
				if (oOpenItem.bCustomer)
				{
				     lTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentDebt' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, 0);
				}
				else
				{
				     lTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentCred' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, 0);
				}

				if (lTemplateID > 0 && oSessionPos.bInitTemplateValues(oClientInfo, lTemplateID))
				{
					// The account assignment is written again after the template is applied, so
					// the accounts chosen above are the ones saved.
					if (oOpenItem.bCustomer)
					{
						oSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
						oSessionPos.oMember.set_Prop("DebitAccount", lAccountID);
						oSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
						oSessionPos.oMember.set_Prop("CreditAccount", oOpenItem.oMember.get_lProp("CustomerID"));
					}
					else if (oOpenItem.bSupplier)
					{
						oSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
						oSessionPos.oMember.set_Prop("DebitAccount", oOpenItem.oMember.get_lProp("SupplierID"));
						oSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
						oSessionPos.oMember.set_Prop("CreditAccount", lAccountID);
					}
				}
			}

			SessionPosOpenItem oNewSessionPosOpenItem = new SessionPosOpenItem();
			// The open-item line is created from the position, then given the payment, the
			// discount and the item number that tie it to the loaded open item.
			oNewSessionPosOpenItem.bInitCreation(oClientInfo, oSessionPos);
			oNewSessionPosOpenItem.oMember.set_Prop("PayedAmount", cOpenAmount);
			oNewSessionPosOpenItem.oMember.set_Prop("CashDiscount", cMaxCashDiscount);
			oNewSessionPosOpenItem.oMember.set_Prop("OpenItemNumber", oOpenItem.oMember.get_sProp("OpenItemNr"));
			oSessionPos.oOpenItems.bAdd(oNewSessionPosOpenItem);
			oSessionPos.bAddDefaultCostAcc(oClientInfo);
			// The position is saved with its open item and default cost accounting; a failed save
			// is detected through PosState below.
			oSessionPos.bSave(oClientInfo, true, true);

			int lPosID = oSessionPos.oMember.get_lProp("PosID"); 
			// A PosID of 0 means the position got no ID, so no link row is written; otherwise a
			// new record ID joins the batch to the session position.
			if (0 != lPosID)
			{
			    int lPosIDNew = RecordID.glGetNextRecordID(oClientInfo, "tdOpenItemClearingBatchPos");
			    QueryParams oParamsBatchPos = new QueryParams("PosID", lPosIDNew);
			    oParamsBatchPos.AddParamInt("BatchID", lBatchID);
				oParamsBatchPos.AddParamInt("SessionPosID", lPosID);
				oParamsBatchPos.AddParamDateTime("CreationDate", DateTime.Now);
				try
				{
					DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdOpenItemClearingBatchPos (PosID,BatchID,CreationDate,SessionPosID) VALUES (@PosID,@BatchID,@CreationDate,@SessionPosID)", oParamsBatchPos);
				}
				catch (Exception oException)
				{
					// An insert failure adds a translated error, logs the exception text and
					// returns false for this item.
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten"));
					oClientInfo.LogSysEvent(oException.Message);
					return false;
				}
			}


			int lPosState = oSessionPos.oMember.get_lProp("PosState");
			// PosState 2 is handled as a failed booking: pending errors are cleared and merged
			// into one message, e.g. "... (Nr.15): <error text>", or ending in "." when there is
			// no text.
			if (lPosState == 2)
			{
				string sErrorMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Buchung");
				if (0 != lPosID)
				{
					sErrorMessage += " (Nr." + lPosID.ToString() + ")";
				}
				string sErrMsg = oClientInfo.oErrors.sErrText();
				oClientInfo.oErrors.bClear();
				if (String.IsNullOrEmpty(sErrMsg))
				{
					sErrorMessage += ".";
				}
				else
				{
					sErrorMessage += ": " + sErrMsg;
				}
				oClientInfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			return true;
		}

		public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			// No batch-level work is needed on close; every item is saved as it is processed.
			return true;
		}

		public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
		{
			string sType = XmlFunctions.gsGetXMLText(sParams, "Type");
			// The item list is cleared for every type and for cancelled runs too, before the
			// balance step.
			ClientValues.gbClearClientValueList(oClientInfo, "OpenItemClearing" + sType);

			// Only supplier clearing ends with a balance booking; for "Debt" the close only clears
			// the list.
			if (sType == "Cred")
			{
				int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "BatchID"));
				int lSessionID = DataMethods.glGetDBValuePQ(oClientInfo, "SessionID", "tdOpenItemClearingBatches", "BatchID=@BatchID", new QueryParams("BatchID", lBatchID));
				int lCustomerID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "CustomerID"));
				int lSupplierID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "SupplierID"));
				int lPaymentCondition = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "PaymentCondition"));
				int lAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "AccountID"));
				DateTime dtBookingDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "BookingDate"));
				if (dtBookingDate == DateTime.MinValue) dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;

				string sClauseBP = "BatchID=" + lBatchID.ToString(); 
				string sTablesBP = "tdOpenItemClearingBatchPos p inner join tdBookingSessionPos sp on p.SessionPosID=sp.PosID";
				// Both sums run over this batch's linked positions using internal-currency
				// amounts: customer credits and supplier debits, each filtered on one account type
				// and the given partner ID.
				decimal lAmountCustomer = DataMethods.gcGetDBValue(oClientInfo, "SUM(sp.BookingAmountInternal)", sTablesBP, sClauseBP.gsClauseAnd("CreditAccountType=2 AND CreditAccount=" + lCustomerID.ToString()));
				decimal lAmountSupplier = DataMethods.gcGetDBValue(oClientInfo, "SUM(sp.BookingAmountInternal)", sTablesBP, sClauseBP.gsClauseAnd("DebitAccountType=3 AND DebitAccount=" + lSupplierID.ToString()));
				// Positive means supplier bookings exceed customer bookings, e.g. supplier 500 and
				// customer 300 gives 200.
				decimal lAmountDiff = lAmountSupplier - lAmountCustomer;
                                      
				string sMetaDataUpdate = null;
				// A zero difference books nothing, leaves the batch row and the status value
				// untouched, and returns true.
				if (lAmountDiff != 0)
				{
				   	SessionPos oNewSessionPos = new SessionPos();
					oNewSessionPos.bInitSessionValues(oClientInfo, lSessionID);
					if (oNewSessionPos.oMember.get_sProp("DocumentNumber", "").bIsNullOrEmpty())
					{
					    oNewSessionPos.oMember.set_Prop("DocumentNumber", dtBookingDate.ToShortDateString() + "-" + lBatchID.ToString());
					}
					    oNewSessionPos.oMember.set_Prop("BookingDate", dtBookingDate);
					// The sums are internal amounts, so the balance position uses the internal
					// currency and sets BookingAmount and BookingAmountInternal to the same value.
					oNewSessionPos.oMember.set_Prop("CurrUnit", Currencies.gsCurrUnitInternal(oClientInfo));

					// A negative difference is turned positive and booked from the customer to the
					// account, e.g. -200 books 200 debiting the customer; a positive one debits
					// the account and credits the supplier. The batch row records whichever
					// partner was booked.
					bool bSwitch = (lAmountDiff < 0);
					if (bSwitch) 
					{
						lAmountDiff = -lAmountDiff;
					    oNewSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					    oNewSessionPos.oMember.set_Prop("CreditAccount", lAccountID);
					    oNewSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
					    oNewSessionPos.oMember.set_Prop("DebitAccount", lCustomerID);
						sMetaDataUpdate = "CustomerID=" + lCustomerID.ToString();
					}
					else
					{
					    oNewSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
					    oNewSessionPos.oMember.set_Prop("CreditAccount", lSupplierID);
					    oNewSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
					    oNewSessionPos.oMember.set_Prop("DebitAccount", lAccountID);
						sMetaDataUpdate = "SupplierID=" + lSupplierID.ToString();
					}

					oNewSessionPos.oMember.set_Prop("BookingAmount", lAmountDiff);
					oNewSessionPos.oMember.set_Prop("BookingAmountInternal", lAmountDiff);

					if (!oNewSessionPos.bInitTemplateValuesFromAccounts(oClientInfo))
					{
						int lTemplateID;
						if (bSwitch)
						{
						     // This fallback reads the "Neg" or "CompleteCred" template setting
						     // for the division, and the accounts are set again after the
						     // template, as in bProcessItem.
						     lTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentDebtNeg' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
						}
						else
						{
						     lTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentCompleteCred' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
						}

						if (lTemplateID > 0 && oNewSessionPos.bInitTemplateValues(oClientInfo, lTemplateID))
						{
							if (bSwitch)
							{
								oNewSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
								oNewSessionPos.oMember.set_Prop("CreditAccount", lAccountID);
								oNewSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
								oNewSessionPos.oMember.set_Prop("DebitAccount", lCustomerID);
							}
							else
							{
								oNewSessionPos.oMember.set_Prop("CreditAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
								oNewSessionPos.oMember.set_Prop("CreditAccount", lSupplierID);
								oNewSessionPos.oMember.set_Prop("DebitAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
								oNewSessionPos.oMember.set_Prop("DebitAccount", lAccountID);
							}
						}
					}
					// The booking text and the open-item number share the same label and date, so
					// the balance line shows the same label as its position.
					oNewSessionPos.oMember.set_Prop("BookingText", "Verrechnungssaldo " + dtBookingDate.ToShortDateString());

					SessionPosOpenItem oNewSessionPosOpenItem = new SessionPosOpenItem();
					oNewSessionPosOpenItem.bInitCreation(oClientInfo, oNewSessionPos);
					// The open-item payment is the negated balance, e.g. a balance of 200 records
					// PayedAmount -200.
					oNewSessionPosOpenItem.oMember.set_Prop("PayedAmount", -lAmountDiff);
					oNewSessionPosOpenItem.oMember.set_Prop("OpenItemNumber", "Verrechnungssaldo " + dtBookingDate.ToShortDateString());
					if (lPaymentCondition != 0) //0 = automatisch
						oNewSessionPosOpenItem.bSetPaymentCondition(oClientInfo, lPaymentCondition);
					else
					oNewSessionPosOpenItem.bSetPaymentCondition(oClientInfo, oNewSessionPos);
					oNewSessionPos.oOpenItems.bAdd(oNewSessionPosOpenItem);
					oNewSessionPos.bAddDefaultCostAcc(oClientInfo);
				    bool bPosSaved = oNewSessionPos.bSave(oClientInfo, true, true);
					
					// The batch update and the "OK;" status are written whether or not the save
					// succeeded; a failed save is reported only after them.
					DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemClearingBatches", sMetaDataUpdate, "BatchID=" + lBatchID.ToString());
					ClientValues.gbSetClientValue(oClientInfo, "OpenItemClearingInfo", "OK;" + lSessionID.ToString());
					
					if (!bPosSaved) //Fehler
					{
						// Builds the same merged error message as in bProcessItem, including the
						// position number when one was assigned.
						string sErrorMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Buchung");
						int lPosID = oNewSessionPos.oMember.get_lProp("PosID"); 
						if (0 != lPosID)
						{
							sErrorMessage += " (Nr." + lPosID.ToString() + ")";
						}
						string sErrMsg = oClientInfo.oErrors.sErrText();
						oClientInfo.oErrors.bClear();
						if (String.IsNullOrEmpty(sErrMsg))
						{
							sErrorMessage += ".";
						}
						else
						{
							sErrorMessage += ": " + sErrMsg;
						}
						oClientInfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
			}
			
			return true;
		}

		private string msGetTables(string sParams)
		{
			// "Debt" selects the customer open-item table; any other type selects the supplier
			// table, aliased m as msGetClause expects.
			string sType = XmlFunctions.gsGetXMLText(sParams, "Type");

			if (sType == "Debt")
			{
				return "tdOpenItemsDebtMain m";
			}
			else //"Cred"
			{
				return "tdOpenItemsCredMain m";
			}
		}

		private string msGetClause(string sParams)
		{	 
			// Only items not yet completed are kept, narrowed to one partner, e.g. Type "Debt"
			// with CustomerID 12 gives "m.Completed=0 AND m.CustomerID=12".
			string sClause = "m.Completed=0";

			string sType = XmlFunctions.gsGetXMLText(sParams, "Type");
			if (sType == "Debt")
			{
				int lCustomerID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "CustomerID"));	 
				sClause += " AND m.CustomerID=" + lCustomerID.ToString(); 
			}
			else //"Cred"
			{
				int lSupplierID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "SupplierID"));	 
				sClause += " AND m.SupplierID=" + lSupplierID.ToString(); 
			}

			return sClause;
		}


	}	// Class
}	// Namespace
