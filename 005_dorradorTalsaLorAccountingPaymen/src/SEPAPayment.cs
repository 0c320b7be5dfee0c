/*
 * Builds a SEPA transfer file for one payment batch when a payment output event fires, then stores
 * the file and a summary on the batch row. OnBefore reads the control object and checks the house
 * bank account. It then loads the batch positions with their supplier banks and feeds them into a
 * SEPAPayments instance, merging consecutive positions through mbCombine when asked. Any failed
 * check adds a translated error, sets the control's Error property and cancels the event. On
 * success it writes the content, a file name and an OutputReportData XML summary to
 * tdPaymentBatches, and SEPAPaymentReport reads that summary later.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	/// <summary>
	/// Only OnBefore does work; OnAfter and OnInfo have empty bodies.
	/// </summary>
	public class SEPAPayment:dorrador.Sys.Main.ISysEvents2
	{
		public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
		{
		}
		
		/// <summary>
		/// Stops at the first problem it finds, so at most one validation error is reported per run
		/// and nothing is written to the batch row unless every check passes.
		/// </summary>
		public void OnBefore(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{
			// oParam carries the batch settings (OutputType, BatchID, BankAccountID, BookingDate,
			// CombineOpenItems, Konfipay). A null parameter is rejected below without setting
			// Error, because there is no control object to set it on.
			DynamicObject oCntl = (DynamicObject) oParam;
			
			if (oCntl == null)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Fehler bei der Parameterübergabe."));
				bCancel = true;
				return;
			}
			
			int lOutputType = oCntl.get_lProp("OutputType", 0);
			
			// Only output types 2 and 3 produce SEPA data; any other type returns without an error
			// and without cancelling.
			if (lOutputType != 2 && lOutputType != 3)
			{
				return;
			}
			
			// Version 0 is the default passed to SEPAPayments. Type 3 asks for version 6 with
			// header position 9; otherwise the Konfipay flag asks for version 5 and keeps position
			// 3.
			int lSEPAVersion = 0;
			int lSEPAXSDInitPos = 3;

			if (lOutputType == 3)
			{
				lSEPAVersion = 6;
				lSEPAXSDInitPos = 9;
			}
			else if (oCntl.get_bProp("Konfipay", false))
				lSEPAVersion = 5;
			
			SEPAPayments payment = new SEPAPayments(oClientInfo, lSEPAVersion, lSEPAXSDInitPos);
			
			// The version is read back from the payment object, and this value, not the requested
			// one, decides the BIC handling below.
			lSEPAVersion = payment.SEPAVersion;
			
			int lBatchID = oCntl.get_lProp("BatchID", 0);
			
			string sIBAN = DataMethods.gsGetDBValue(oClientInfo, "IBAN", "tdBankAccounts", "BankAccountID=" + oCntl.get_lProp("BankAccountID", 0).ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			if (! SEPATools.gbCheckIBAN(sIBAN))
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die IBAN der Hausbank ist nicht korrekt angegeben (Prüfziffern)."));
				oCntl.set_Prop("Error", true);
				bCancel = true;
				return;
			}

				
			string sBICHouseBank;
			// CheckBIC is read per division. With 1 and version 3 or higher, no BIC is sent at
			// all. With -1, an invalid BIC is an error. With any other value, an invalid BIC is
			// blanked for version 3 or higher and otherwise kept as read.
			int lCheckBIC = GeneralProperties.glGetGeneralProperty(oClientInfo, "SEPA.CheckBIC", 0, oClientInfo.oClientProperties.lDivisionNr, 0);
			
			if (lSEPAVersion >= 3 && lCheckBIC == 1)
			{
				sBICHouseBank = "";
			}
			else
			{
				sBICHouseBank = DataMethods.gsGetDBValue(oClientInfo, "BIC", "tdBankAccounts", "BankAccountID=" + oCntl.get_lProp("BankAccountID", 0).ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (! SEPATools.gbCheckBIC(sBICHouseBank))
				{
					if (lCheckBIC == - 1)
					{
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC der Hausbank ist nicht korrekt angegeben."));
						oCntl.set_Prop("Error", true);
						bCancel = true;
						return ;
					}
					else if (lSEPAVersion >= 3)
						sBICHouseBank = "";
				}
			}
			
			// Optional per-account header string; it is applied with setSEPAHeader only after the
			// sender has been set and validated.
			string sXSDInit = DataMethods.gsGetDBValue(oClientInfo, "BankXSD", "tdBankAccounts", "BankAccountID=" + oCntl.get_lProp("BankAccountID", 0).ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			// The booking date only has to be valid for the run to continue; the report's
			// BookingDate element is filled from the current date instead.
			DateTime dteBookingDate = oCntl.get_dtProp("BookingDate", new DateTime(0));
			
			if (! DataTypeFunctions.gbDate(dteBookingDate))
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Ungültiges Buchungsdatum angegeben."));
				oCntl.set_Prop("Error", true);
				bCancel = true;
				return;
			}
			
			string sWhereBatch = "BatchID=" + lBatchID.ToString();
			
			// The batch number is kept for the output file name built after the content is
			// generated.
			string sBatchNumber = DataMethods.gsGetDBValue(oClientInfo, "BatchNumber", "tdPaymentBatches", sWhereBatch, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			int lBankAccountID = oCntl.get_lProp("BankAccountID", 0);
			
			string sHouseBankOwner = SEPATools.getSenderName(oClientInfo, lBankAccountID);
			
			string sCompanyIdentifier = DataMethods.gsGetDBValue(oClientInfo, "CompanyIdentifier", "tdBankAccounts", "BankAccountID=" + lBankAccountID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			string sCMMID = DataMethods.gsGetDBValue(oClientInfo, "CMMNumber", "tdBankAccounts", "BankAccountID=" + lBankAccountID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			string sCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBankAccounts", "BankAccountID=" + lBankAccountID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			// A postal address is needed for header position 9 (output type 3) or when the bank
			// account's SEPA_AddPostalAddress flag is set. Only then is the house bank country
			// looked up: ISO2 code first, tax country code otherwise.
			bool bAddHouseBankAddress = lSEPAXSDInitPos == 9 || DataMethods.gbGetDBValue(oClientInfo, "SEPA_AddPostalAddress", "tdBankAccounts", "BankAccountID=" + lBankAccountID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			string sCountry = null;
			if (bAddHouseBankAddress)
				sCountry = DataMethods.gsGetDBValue(oClientInfo, "COALESCE (co.CountryISO2, co.TaxEUCountry)", "tdBankAccounts ba INNER JOIN tdAddresses a ON ba.AddressID=a.AddressID INNER JOIN tdCountries co ON co.CountryID=a.Country",
			                                    "BankAccountID=" + lBankAccountID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// The sender must be set before any payment is added, and isValid is checked right
			// after so bad sender data stops the run before any position is read.
			payment.setPaymentSender(sHouseBankOwner, sIBAN, sBICHouseBank, sCompanyIdentifier, sCMMID, sCurrUnit, sCountry);
			
			if (! payment.isValid())
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Absenderdaten sind ungültig."));
				oCntl.set_Prop("Error", true);
				bCancel = true;
				return;
			}
			
			if (sXSDInit.bIsNotNullOrEmpty())
				payment.setSEPAHeader(sXSDInit);
			
			// The payment API takes 16 description lines; only the first is filled, the rest stay
			// empty strings.
			string[] sDescLines = new string[16];
			// Read once and passed to setSendDate after all payments are added; DateTime(0) is the
			// default when the batch has no due date.
			DateTime dteDueDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdPaymentBatches", sWhereBatch, new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			for (int i = 0; i <= 15; i++)
			{
				sDescLines[i] = "";
			}
			
			string sFields1 = "p.SupplierBankID,p.CurrUnit";
			string sTables = "tdPaymentBatchPos p INNER JOIN tdOpenItemsCredMain m ON p.OpenItemID=m.OpenItemID INNER JOIN tdSuppliers s ON m.SupplierID=s.SupplierID";
			string sFields = "p.PosID,p.OpenItemID,p.SupplierBankID,p.PaymentDesc,p.CurrUnit,p.PaymentAmount,s.SupplierNumber,m.OpenItemNr";
			
			// Clears every position's SumPosID for the batch first, so links from an earlier run
			// do not survive; combined positions are linked again below.
			DataMethods2.glDBUpdate(oClientInfo, "tdPaymentBatchPos", "SumPosID=NULL", sWhereBatch);
			
			Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sWhereBatch, "", sFields1, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Division-wide default description, used when a position has no own PaymentDesc.
			string sDescBaseData = DataMethods.gsGetDBValue(oClientInfo, "BaseDataValue", "tdDebitAdviceBaseData", "BaseDataName='PaymentDesc' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			DynamicObject oDynSumPos      = null;
			int       lCombineOpenItems = oCntl.get_lProp("CombineOpenItems", 0);
			// Combining is only done when it is switched on and there are at least two rows.
			bool      bCombine          = (lCombineOpenItems != 0) && (rs.RecordCount > 1);
			int    lPaymentDescLength = 0;
			
			if (bCombine)
			{
				oDynSumPos = new DynamicObject();
				// The length limit is only consulted by mbCombine in mode 1.
				lPaymentDescLength = SEPATools.getPaymentDescLength(oClientInfo);
			}
			
			while (! rs.EOF)
			{
				string sCurrUnitPos = rs["CurrUnit"].sValue;
				string sSupplierNumber = rs["SupplierNumber"].sValue;
				
				// Every position must be in EUR; one other currency stops the whole batch and
				// names the supplier.
				if (sCurrUnitPos != "EUR")
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Es können nur Euro-Beträge übergeben werden.") + " " + sSupplierNumber);
					oCntl.set_Prop("Error", true);
					bCancel = true;
					return ;
				}
				
				int lSupplierBankID = rs["SupplierBankID"].lValue;
				
				// The supplier query joins the supplier address with an inner join, so a bank
				// without a supplier address also ends up in the no-bank error below.
				Recordset rsBank = mrsGetSupplierData(oClientInfo, lSupplierBankID);
				
				if (rsBank.EOF)
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Lieferantenbank angegeben.") + " " + sSupplierNumber);
					oCntl.set_Prop("Error", true);
					bCancel = true;
					return ;
				}

				
				string sIBANPos = rsBank["BankIBAN"].sValue;
				string sNamePos = XmlFunctions.gsXMLDecode(rsBank["BankAccountOwner"].sValue);
				string sErrorMsg = null;
				string sBICPos;
				// Same BIC rules as for the house bank, but an invalid BIC with CheckBIC -1 is put
				// into sErrorMsg, so the supplier number is appended like for the name and IBAN
				// errors.
				if (lSEPAVersion >= 3 && lCheckBIC == 1)
				{
					sBICPos = "";
				}
				else
				{
					sBICPos = rsBank["BankBIC"].sValue;
					if (! SEPATools.gbCheckBIC(sBICPos))
					{
						if (lCheckBIC == - 1)
						{
							sErrorMsg = Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC des Empfängers ist nicht korrekt angegeben. " + sNamePos);
						}
						else if (lSEPAVersion >= 3)
							sBICPos = "";
					}
				}
				
				if (string.IsNullOrEmpty(sErrorMsg))
				{
				    // This overload checks only the name and that the IBAN is not empty; the BIC
				    // was handled above.
				    sErrorMsg = gsCheckBankData(oClientInfo, sNamePos, sIBANPos);
				}

				if (!string.IsNullOrEmpty(sErrorMsg))
				{
					oClientInfo.oErrors.bAdd(sErrorMsg + " " + sSupplierNumber);
					oCntl.set_Prop("Error", true);
					bCancel = true;
					return ;
				}
				
				PostalAddress oPostalAddress = null;
				if (bAddHouseBankAddress)
				{
					// The supplier's postal address is built from its country alone, and only when
					// the sender address is also included.
					oPostalAddress = new PostalAddress(rsBank["Country"].sValue);
				}

				
				string sOPNumber = rs["OpenItemNr"].sValue;
				// sDescLines[0] is overwritten for each row, and the same array is passed to every
				// addPayment call.
				string sDesc = msGetPaymentDesc(oClientInfo, rs["PaymentDesc"].sValue, sOPNumber, sDescBaseData);
				
				sDescLines[0] = sDesc;
				
				decimal cPayment = rs["PaymentAmount"].cValue;
				
				// Rows are merged only into the group held in oDynSumPos, so only consecutive rows
				// with the same supplier bank and currency end up together. The first row never
				// matches the empty holder (its SupplierBankID is 0 and its CurrUnit empty), so it
				// starts the first group.
				if (bCombine)
				{
					if (mbCombine(oDynSumPos, lCombineOpenItems, lSupplierBankID, sCurrUnitPos, sDesc, lPaymentDescLength))
					{
						// The merged row points its SumPosID at the group's PosID; the update must
						// touch exactly one row. Example: group 100.00 "Inv 1" plus row 50.00 "Inv
						// 2" gives 150.00 and "Inv 1, Inv 2".
						if (DataMethods2.glDBUpdate(oClientInfo, "tdPaymentBatchPos", "SumPosID=" + oDynSumPos.get_lProp("PosID", 0), "PosID=" + rs["PosID"].lValue) == 1)
						{
							oDynSumPos.set_Prop("PaymentAmount", oDynSumPos.get_cProp("PaymentAmount", 0m) + cPayment);
							oDynSumPos.set_Prop("PaymentDesc", oDynSumPos.get_sProp("PaymentDesc", "") + ", " + sDesc);
							oDynSumPos.set_Prop("OpenItemNr", oDynSumPos.get_sProp("OpenItemNr", "") + ", " + sOPNumber);
						}
						else
						{
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten!"));
							oCntl.set_Prop("Error", true);
							bCancel = true;
							return ;
						}
					}
					else
					{
						// A group with a PosID is complete once a non-matching row arrives, so it
						// is added as one payment with its summed amount and joined texts before
						// the new row starts a group.
						if (oDynSumPos.get_lProp("PosID", 0) != 0)
						{
							sDescLines[0] = oDynSumPos.get_sProp("PaymentDesc", "");
							cPayment = oDynSumPos.get_cProp("PaymentAmount", 0m);
							payment.addPayment(oDynSumPos.get_sProp("BankAccountOwner", ""), oDynSumPos.get_sProp("BankIBAN", ""), oDynSumPos.get_sProp("BankBIC", ""), sDescLines, cPayment, oDynSumPos.get_sProp("OpenItemNr", ""), (PostalAddress) oDynSumPos.get_oProp("PostalAddress", null));
							
							if (! payment.isValid())
							{
								oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Zahlungsposition ist ungültig.") + " " + oDynSumPos.get_sProp("SupplierNumber", "") + "/" + cPayment + "/" + sDescLines[0] + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, payment.getErrorText()));
								oCntl.set_Prop("Error", true);
								bCancel = true;
								return ;
							}
						}
						
						// The current row becomes the new group holder; its bank data is stored
						// because the payment is only added when the group is flushed.
						DynamicObjectTools.gbInit(oDynSumPos, rs);
						oDynSumPos.set_Prop("PaymentDesc", sDesc);
						oDynSumPos.set_Prop("BankAccountOwner", sNamePos);
						oDynSumPos.set_Prop("BankIBAN", sIBANPos);
						oDynSumPos.set_Prop("BankBIC", sBICPos);
						oDynSumPos.set_Prop("PostalAddress", oPostalAddress);
					}
				}
				else
				{
					// Without combining, each position becomes its own payment and is validated
					// right away.
					payment.addPayment(sNamePos, sIBANPos, sBICPos, sDescLines, cPayment, sOPNumber, oPostalAddress);
					if (! payment.isValid())
					{
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Zahlungsposition ist ungültig.") + " " + sSupplierNumber + "/" + cPayment + "/" + sDescLines[0] + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, payment.getErrorText()));
						
						oCntl.set_Prop("Error", true);
						bCancel = true;
						return;
					}
				}
				rs.MoveNext();
			}
			
			// The last group is never flushed inside the loop, so it is added here.
			if (bCombine)
			{
				sDescLines[0] = oDynSumPos.get_sProp("PaymentDesc", "");
				payment.addPayment(oDynSumPos.get_sProp("BankAccountOwner", ""), oDynSumPos.get_sProp("BankIBAN", ""), oDynSumPos.get_sProp("BankBIC", ""), sDescLines, oDynSumPos.get_cProp("PaymentAmount", 0m), oDynSumPos.get_sProp("OpenItemNr", ""), (PostalAddress) oDynSumPos.get_oProp("PostalAddress", null));

				if (! payment.isValid())
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Zahlungsposition ist ungültig.") + " " + oDynSumPos.get_sProp("SupplierNumber", "") + "/" + oDynSumPos.get_cProp("PaymentAmount", 0m) + "/" + sDescLines[0] + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, payment.getErrorText()));
					oCntl.set_Prop("Error", true);
					bCancel = true;
					return ;
				}
			}
			
			payment.setSendDate(dteDueDate);
			
			string sTXT = payment.getSEPAContent();
			
			// Output is written only when the payment is still valid and produced non-empty
			// content; otherwise the batch row is left unchanged.
			if (payment.isValid() && StringFunctions.Len(sTXT) > 0)
			{
				Sys.Tools.BinMemoryStream oStream = new Sys.Tools.BinMemoryStream();
				oStream.Write(sTXT, false);

				// Records OutputType 2 and the bank account used, then stores the generated text
				// as binary content.
				DataMethods2.glDBUpdate(oClientInfo, "tdPaymentBatches", "OutputType=2, BankAccountID =" + oCntl.get_lProp("BankAccountID", 0), sWhereBatch);
				DataMethods2.gbUpdateBinary(oClientInfo, "tdPaymentBatches", "OutputContent", oStream.ToArray(), sWhereBatch);
				
				// Spaces are removed from the batch number for the file name: "B 12" becomes
				// "SEPAB12.xml", and an empty number gives "SEPAPayment.xml".
				sBatchNumber = StringFunctions.Replace(sBatchNumber, " ", "", true);
				
				if (sBatchNumber.bIsNullOrEmpty())
					sBatchNumber = "SEPAPayment.xml";
				else
					sBatchNumber = "SEPA" + sBatchNumber + ".xml";
				
				DataMethods2.glDBUpdate(oClientInfo, "tdPaymentBatches", "OutputFileName=" + DataTools.gsStr2Sql(sBatchNumber), sWhereBatch);
			}
			else
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Beim Erzeugen der SEPA-Daten ist ein Fehler aufgetreten!.") + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, payment.getErrorText()));
				oCntl.set_Prop("Error", true);
				bCancel = true;
				return ;
			}
			
			// Summary XML for the accompanying slip. BatchNumber is re-read from the table with
			// its spaces, while FileName carries the built name.
			FastString myReportData = new FastString();
			
			myReportData.bAppend("<OutputReportData>" + StringFunctions.vbCrLf());
			
			myReportData.bAppend("<BatchNumber>");
			myReportData.bAppend(DataMethods.gsGetDBValue(oClientInfo, "BatchNumber", "tdPaymentBatches", sWhereBatch, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
			myReportData.bAppend("</BatchNumber>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<BookingDate>");
			myReportData.bAppend(DateTime.Now.ToString("dd.MM.yyyy"));
			myReportData.bAppend("</BookingDate>" + StringFunctions.vbCrLf());
			
			DateTime sPaymentDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdPaymentBatches", sWhereBatch, new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			// An invalid or missing due date is shown as the current date.
			if (! DataTypeFunctions.gbDate(sPaymentDate))
				sPaymentDate = DateTime.Now;

			myReportData.bAppend("<DueDate>");
			myReportData.bAppend(sPaymentDate.ToString("dd.MM.yyyy"));
			myReportData.bAppend("</DueDate>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<Count>");
			myReportData.bAppend(payment.getExchangeCount().ToString());
			myReportData.bAppend("</Count>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<SumEUR>");
			myReportData.bAppend(payment.getSumAmounts());
			myReportData.bAppend("</SumEUR>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<FileName>");
			myReportData.bAppend(sBatchNumber);
			myReportData.bAppend("</FileName>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<MessageID>");
			myReportData.bAppend(payment.getMessageID());
			myReportData.bAppend("</MessageID>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<BIC>");
			// May be empty when the BIC rules above blanked or skipped the house bank BIC.
			myReportData.bAppend(sBICHouseBank);
			myReportData.bAppend("</BIC>" + StringFunctions.vbCrLf());
			myReportData.bAppend("<IBAN>");
			myReportData.bAppend(sIBAN);
			myReportData.bAppend("</IBAN>" + StringFunctions.vbCrLf());
			myReportData.bAppend("</OutputReportData>" + StringFunctions.vbCrLf());
			// Stored in OutputReportData, the field SEPAPaymentReport renders.
			DataMethods2.gbUpdateMemo(oClientInfo, "tdPaymentBatches", "OutputReportData", myReportData.sString, sWhereBatch);
		}



		/// <summary>
		/// Prüft, ob der aktuelle OPS mit den initialen Daten gruppiert werden darf. Soll vermeiden, dass Zahlungen mit verschiedenen
		/// Bankdaten in eine Position zusammengefasst werden.
		/// </summary>
		private bool mbCombine(DynamicObject oDynSumPos, int lCombineOpenItems, int lSupplierBankID, string sCurrUnit, string sDesc, int lPaymentDescLength)
		{
			// A row joins the group only with the same supplier bank ID and currency. Mode 1 also
			// limits the joined description length, and any other non-zero mode has no limit.
			if (oDynSumPos.get_lProp("SupplierBankID", 0) == lSupplierBankID && oDynSumPos.get_sProp("CurrUnit", "") == sCurrUnit)
			{
				if (lCombineOpenItems == 1)
				{
					// Counts one character for the separator. Example: limit 140, group text 130
					// and new text 10 gives 141, so a new group starts.
					if (oDynSumPos.get_sProp("PaymentDesc", "").Length + sDesc.Length + 1 > lPaymentDescLength)
						return false;
					
					return true;
				}
				return true;
			}
			return false;
		}
		
		public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
		{
        }



		/// <summary>
		/// Uses the position's description, then the division default, then "$1". Every "$1" is
		/// replaced by the open item number, so "Inv $1" with item "7" becomes "Inv 7".
		/// </summary>
		private string msGetPaymentDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sDesc, string sOPNumber, string sDescBaseData)
		{
			if (sDesc.bIsNullOrEmpty())
				sDesc = sDescBaseData;
			
			if (sDesc.bIsNullOrEmpty())
				sDesc = "$1";
			
			sDesc = StringFunctions.Replace(sDesc, "$1", sOPNumber, true);
			
			return sDesc;
		}

		/// <summary>
		/// Returns IBAN, BIC and account owner for one supplier bank row; a missing owner falls
		/// back to the supplier address's Name1.
		/// </summary>
		public static dorrador.Sys.Data.Recordset grsGetSupplierBank(dorrador.Sys.Data.ClientInfo oClientInfo, int lSupplierBankID)
		{
			string fields = "b.BankIBAN, b.BankBIC, COALESCE(b.BankAccountOwner, a.Name1) AS BankAccountOwner";
			string tables = "tdSuppliers s INNER JOIN tdAddresses a ON s.AddressID=a.AddressID INNER JOIN tdBankDataS b ON b.SupplierID=s.SupplierID";
			string where = "b.BankDataID=" + lSupplierBankID.ToString();
			return DataMethods.grsGetDBRecordset(oClientInfo, fields, tables, where, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}

		internal static dorrador.Sys.Data.Recordset mrsGetSupplierData(dorrador.Sys.Data.ClientInfo oClientInfo, int lSupplierBankID)
		{
			// Same as grsGetSupplierBank plus the country code. The country join is a left join,
			// so a supplier without a country row still returns its bank, with an empty Country.
			string fields = "b.BankIBAN, b.BankBIC, COALESCE(b.BankAccountOwner, a.Name1) AS BankAccountOwner, COALESCE(co.CountryISO2, co.TaxEUCountry) AS Country";
			string tables = "tdSuppliers s INNER JOIN tdAddresses a ON s.AddressID=a.AddressID LEFT JOIN tdCountries co ON co.CountryID=a.Country INNER JOIN tdBankDataS b ON b.SupplierID=s.SupplierID";
			string where = "b.BankDataID=" + lSupplierBankID.ToString();
			return DataMethods.grsGetDBRecordset(oClientInfo, fields, tables, where, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
		}
		
		public static string gsCheckBankData(ClientInfo oClientInfo, Recordset rsBank)
		{
			return gsCheckBankData(oClientInfo, rsBank, null);
		}
		
		/// <summary>
		/// An empty recordset gives the no-bank message; otherwise the row's name, IBAN and BIC go
		/// to the full check.
		/// </summary>
		public static string gsCheckBankData(ClientInfo oClientInfo, Recordset rsBank, dorrador.Sys.Tools.DynamicObject oParams)
		{
			if (rsBank.EOF)
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Lieferantenbank angegeben.");
			
			string sNamePos = rsBank["BankAccountOwner"].sValue;
			string sIBANPos = rsBank["BankIBAN"].sValue;
			string sBICPos = rsBank["BankBIC"].sValue;
			
			return gsCheckBankData(oClientInfo, sNamePos, sIBANPos, sBICPos, oParams);
		}

		public static string gsCheckBankData(ClientInfo oClientInfo, string sNamePos, string sIBANPos)
		{
			return gsCheckBankData(oClientInfo, sNamePos, sIBANPos, null, null);
		}
		
		public static string gsCheckBankData(ClientInfo oClientInfo, string sNamePos, string sIBANPos, string sBICPos)
		{
			return gsCheckBankData(oClientInfo, sNamePos, sIBANPos, sBICPos, null);
		}
		
		/// <summary>
		/// Returns an empty string when the data passes, otherwise the first translated error. The
		/// IBAN is only checked for being non-empty here.
		/// </summary>
		public static string gsCheckBankData(ClientInfo oClientInfo, string sNamePos, string sIBANPos, string sBICPos, dorrador.Sys.Tools.DynamicObject oParams)
		{
			if (sNamePos.bIsNullOrEmpty())
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Fehler beim Ermitteln des Empfängernamens.");
			else if (StringFunctions.Len(sIBANPos) < 1)
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Die IBAN des Empfängers ist nicht korrekt angegeben. " + sNamePos);
			
			// The BIC is checked only when oParams is given with CheckBIC set to true, so the
			// overloads without oParams never check it.
			if (oParams != null && oParams.get_bProp("CheckBIC", false))
			{
				if (! SEPATools.gbCheckBIC(sBICPos))
					return Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC des Empfängers ist nicht korrekt angegeben. " + sNamePos);
			}
			
			return string.Empty;
		}
	}
}
