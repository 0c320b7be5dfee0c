/*
 * Turns one direct-debit batch into SEPA file content when a before-event carries output type 2,
 * then stores the result on the batch row. OnBefore validates the sender account, loads the batch
 * positions and, for each one, resolves the customer bank through grsGetCustomerBank and checks it
 * with gsCheckBankData, which calls glCheckMandate. It then adds an advice to a shared SEPAAdvices
 * builder, either per position or per group of adjacent positions with the same customer bank and
 * currency. Most failures add a translated message to oClientInfo.oErrors, set "Error" on the
 * parameter object and cancel unless IgnoreErrors is set. On success the content, file name and a
 * small XML summary are written back to tdDebitAdviceBatches.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	/// <summary>
	/// Event handler for the system event interface; only OnBefore does work, while OnAfter and
	/// OnInfo have empty bodies.
	/// </summary>
	public class SEPAAdvice : ISysEvents2
	{
		public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName,
			string sParams, object oParam, ref bool bError, ref string sMsg)
		{

		}

		/// <summary>
		/// Reads OutputType, Konfipay, BatchID, IgnoreErrors, SEPAAdviceType, BankAccountID,
		/// BookingDate and CombineOpenItems from oParam. Some failures cancel even when
		/// IgnoreErrors is true: a null parameter, an invalid sender BIC with SEPA.CheckBIC -1, a
		/// failed SumPosID update and a failed final build.
		/// </summary>
		public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName,
			string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{

			// The explicit cast throws if oParam is some other type; a null oParam passes the cast
			// and is caught by the check below.
			DynamicObject oDynParam = (DynamicObject) oParam;
			if (oDynParam == null)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Fehler bei der Parameterübergabe."));
				bCancel = true;
				return;
			}

			// Any output type other than 2 returns without cancelling, so other handlers can deal
			// with it.
			if (oDynParam.get_lProp("OutputType", 0) != 2)
				return;
			int SepaExchangeProfile = 0;
			// Konfipay selects profile 5 for the SEPAAdvices constructor, otherwise 0; the
			// builder's SEPAVersion is read back afterwards and drives the BIC rules.
			if (oDynParam.get_bProp("Konfipay", false)) {
				SepaExchangeProfile = 5;
			}

			SEPAAdvices xSEPAAdvices = new SEPAAdvices(oClientInfo, SepaExchangeProfile);
			SepaExchangeProfile = xSEPAAdvices.SEPAVersion;

			int BatchID = oDynParam.get_lProp("BatchID", 0);
			bool bIgnoreErrors = oDynParam.get_bProp("IgnoreErrors", false);
			int SEPAAdviceType = oDynParam.get_lProp("SEPAAdviceType", 0);

			string sIBAN;
			string sBIC = string.Empty;
			string sCI;
			string sMsg2;
			string sCondition;

			int BankAccountID = oDynParam.get_lProp("BankAccountID", 0);
			// The sender IBAN is read from tdBankAccounts and must pass the checksum test; with
			// IgnoreErrors the run continues with the failing IBAN.
			sIBAN = DataMethods.gsGetDBValue(oClientInfo, "IBAN", "tdBankAccounts", "BankAccountID=" + BankAccountID.ToString(),
				"", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!SEPATools.gbCheckIBAN(sIBAN)) {
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die IBAN ist nicht korrekt angegeben (Prüfziffern)."));
				oDynParam.set_Prop("Error", true);
				if (!bIgnoreErrors) {
					bCancel = true;
					return;
				}
			}
			// SEPA.CheckBIC (per division) controls BIC handling. With 1 and version 3 or later,
			// the BIC is dropped without being read. With -1, an invalid BIC cancels
			// unconditionally. Any other value blanks an invalid BIC from version 3 on and keeps
			// it below version 3. Example: version 3, setting 0, invalid BIC → sBIC becomes empty.
			int lParam = GeneralProperties.glGetGeneralProperty(oClientInfo, "SEPA.CheckBIC", 0, oClientInfo.oClientProperties.lDivisionNr);
			if (xSEPAAdvices.SEPAVersion >= 3 && lParam == 1) {
				// BIC wird ab Version 3 nicht mehr benötigt (Vorschlag der Arbeitsgruppe SEPA Verfahrenweiterentwicklung)
				sBIC = string.Empty;
			} else {
				sBIC = DataMethods.gsGetDBValue(oClientInfo, "BIC", "tdBankAccounts", "BankAccountID=" + BankAccountID.ToString(),
				"", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if( !SEPATools.gbCheckBIC(sBIC))
				{
					if (lParam == -1)
					{
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC der Hausbank ist nicht korrekt angegeben."));
						oDynParam.set_Prop("Error", true);
						bCancel = true;
						return;
					} else if (xSEPAAdvices.SEPAVersion >= 3) {
						sBIC = string.Empty;
					}
				}
			}
			// The creditor identifier comes from the SEPA.CI general property of the current
			// division; an empty value is an error.
			sCI = GeneralProperties.gsGetGeneralProperty(oClientInfo, "SEPA.CI", "", oClientInfo.oClientProperties.lDivisionNr);
			if( StringFunctions.Len(sCI) < 1)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die CI-Nummer ist nicht korrekt angegeben."));
				oDynParam.set_Prop("Error", true);
				if( !bIgnoreErrors)
				{
					bCancel = true;
					return;
				}
			}
			// The BankXSD2 column of the sender account is later passed to setSEPAHeader, but only
			// when it is not empty.
			string sHeaderTag =  DataMethods.gsGetDBValue(oClientInfo, "BankXSD2",
				  "tdBankAccounts", "BankAccountID=" + BankAccountID.ToString()
				  , "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// The default new DateTime() equals DateTime.MinValue, so a missing BookingDate
			// reaches gbDate as MinValue.
			DateTime dtBookingDate = oDynParam.get_dtProp("BookingDate", new DateTime());
			if( !DataTypeFunctions.gbDate(dtBookingDate))
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Ungültiges Buchungsdatum angegeben."));
				oDynParam.set_Prop("Error", true);
				if( !bIgnoreErrors)
				{
					bCancel = true;
					return;
				}
			}
			// The same BatchID condition selects both the batch row in tdDebitAdviceBatches and
			// its positions in tdDebitAdviceBatchPos.
			sCondition = "BatchID=" + BatchID.ToString();
			string sBatchNumber =
					DataMethods.gsGetDBValue(oClientInfo, "BatchNumber",
					"tdDebitAdviceBatches", sCondition, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			string sBankAccountOwner = SEPATools.getSenderName(oClientInfo, BankAccountID);
			string CompanyIdentifier =
					DataMethods.gsGetDBValue(oClientInfo, "CompanyIdentifier",
					"tdBankAccounts", "BankAccountID=" + BankAccountID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			string CMMNumber =
					DataMethods.gsGetDBValue(oClientInfo, "CMMNumber",
					"tdBankAccounts", "BankAccountID=" + BankAccountID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Sender
			xSEPAAdvices.setAdviceSender(sBankAccountOwner, sIBAN, sBIC, sCI, CompanyIdentifier, CMMNumber);

			// isValid is asked again after each advice is added; the message reports the builder
			// state at this point, after only the sender is set.
			if (!xSEPAAdvices.isValid())
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Absenderdaten sind ungültig."));
				oDynParam.set_Prop("Error", true);
				if( !bIgnoreErrors)
				{
					bCancel = true;
					return;
				}
			}

			//optional Postadresse für den Sender
			bool bAddPostalAddress =
					DataMethods.gbGetDBValue(oClientInfo, "SEPA_AddPostalAddress",
						"tdBankAccounts", "BankAccountID=" + oDynParam.get_lProp("BankAccountID", 0).ToString(), false,  dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// The SEPA_AddPostalAddress flag of the sender account switches on postal addresses
			// for the sender and for every position built in the loop.
			if (bAddPostalAddress)
				xSEPAAdvices.setPostalAddress(oClientInfo, BankAccountID);

			if( sHeaderTag.bIsNotNullOrEmpty())
				xSEPAAdvices.setSEPAHeader(sHeaderTag);

			// Only index 0 of this 16-entry description array is ever filled; the same array
			// instance is overwritten for each position and passed to every addAdvice call.
			string[] sPaymentDesc = new string[16];
			// When SEPA.Convert is true, each valid position with sequence type 1 sets its
			// customer bank record to sequence type 2.
			bool bUpdateSequenceType = GeneralProperties.gbGetGeneralProperty(oClientInfo, "SEPA.Convert", false, oClientInfo.oClientProperties.lDivisionNr);
			for (int i = 0; i <= 15; i++)
				sPaymentDesc[i] = "";

			//Daten ermitteln zur Verwendungszweckzuordnung
			//VWZ-SDD muß immer über den CustomerBankID aufgelöst werden
			DataMethods2.glDBUpdate(oClientInfo,"tdDebitAdviceBatchPos", "SumPosID=NULL", sCondition);
			string sPosFields = "p.CustomerBankID,p.CurrUnit";
			string sPosTables = "tdDebitAdviceBatchPos p INNER JOIN tdOpenItemsDebtMain m ON p.OpenItemID=m.OpenItemID INNER JOIN tdCustomers s ON m.CustomerID=s.CustomerID";
			string sPosPublicFields = "p.PosID,p.OpenItemID,p.CustomerBankID,p.DebitAdviceDesc,p.CurrUnit,p.DebitAdviceAmount,s.CustomerNumber,m.OpenItemNr";
			// Combining only merges consecutive rows, so it depends on rows with equal
			// CustomerBankID and CurrUnit arriving next to each other; sPosFields names exactly
			// those two columns.
			Recordset rsDebitAdviceBatchPos =
					DataMethods.grsGetDBRecordset( oClientInfo,
								sPosPublicFields, sPosTables,
							 sCondition, "", sPosFields, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Division-wide default description template, used by msGetPaymentDesc when a position
			// has no description of its own.
			string sDescBaseData = DataMethods.gsGetDBValue(oClientInfo, "BaseDataValue",
					"tdDebitAdviceBaseData", "BaseDataName='DebitAdviceDesc' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, "",
							dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// CombineOpenItems 0 disables combining, 1 combines up to the payment description
			// length, and any other nonzero value combines without a length limit. A single-row
			// batch is never combined.
			int lCombineOpenItems = oDynParam.get_lProp("CombineOpenItems", 0);
			bool bCombineOpenItems = (lCombineOpenItems != 0 && rsDebitAdviceBatchPos.RecordCount > 1);
			DynamicObject oDynSumPos = null;
			int lPaymentDescLength = 0;
			if (bCombineOpenItems) {
				oDynSumPos = new DynamicObject();
				lPaymentDescLength = SEPATools.getPaymentDescLength(oClientInfo);
			}

			while (!rsDebitAdviceBatchPos.EOF)
			{
				string sCustomerNumber = rsDebitAdviceBatchPos["CustomerNumber"].sValue;
				string sCurrUnit = rsDebitAdviceBatchPos["CurrUnit"].sValue;
				// Non-euro rows are reported; with IgnoreErrors they are still added to the file.
				if (sCurrUnit != "EUR")
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,"SEPA: Es können nur Euro-Beträge übergeben werden.") + " " + sCustomerNumber);
					oDynParam.set_Prop("Error", true);
					if( !bIgnoreErrors)
					{
						bCancel = true;
						return;
					}
				}
				int lCustomerBankID = rsDebitAdviceBatchPos["CustomerBankID"].lValue;
				decimal cPosAmount = rsDebitAdviceBatchPos["DebitAdviceAmount"].cValue;

				Recordset rsBank = grsGetCustomerBank(oClientInfo, rsDebitAdviceBatchPos);
				string sIBANPos = string.Empty;
				string sBICPos = string.Empty;
				string sSEPAMandat = string.Empty;
				string sBankAccountOwner2 = string.Empty;
				DateTime dtSEPADate = DateTime.MinValue;
				int lSEPASequenceType = 0;
				string sError = string.Empty;

				// With IgnoreErrors, a position without a customer bank row continues with empty
				// IBAN, mandate and owner values.
				if (rsBank.EOF)
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Kundenbank angegeben.") + " " + sCustomerNumber);
					oDynParam.set_Prop("Error", true);
					if (!bIgnoreErrors)
					{
						bCancel = true;
						return;
					}
				}
				else
				{
					sIBANPos = rsBank["BankIBAN"].sValue;
					sBankAccountOwner2 = XmlFunctions.gsXMLDecode(rsBank["BankAccountOwner"].sValue);
					sSEPAMandat = XmlFunctions.gsXMLDecode(rsBank["SEPAMandat"].sValue);
					dtSEPADate = rsBank["SEPADate"].dtValue;
					lSEPASequenceType = rsBank["SEPASequenceType"].lValue;
					// Uses the same BIC policy as the sender, but a -1 failure is stored in sError
					// instead of cancelling at once, so IgnoreErrors still applies to it.
					if (xSEPAAdvices.SEPAVersion >= 3 && lParam == 1) {
						// BIC wird ab Version 3 nicht mehr benötigt (Vorschlag der Arbeitsgruppe SEPA Verfahrenweiterentwicklung)
						sBICPos = string.Empty;
					} else {
						sBICPos = rsBank["BankBIC"].sValue;
						if (!SEPATools.gbCheckBIC(sBICPos))
						{
							if (lParam == -1)
							{
								sError = Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC des Empfängers ist nicht korrekt angegeben. " + sBankAccountOwner2);
							} else if (xSEPAAdvices.SEPAVersion >= 3) {
								sBICPos = string.Empty;
							}
						}
					}
					// Bank and mandate checks run only if the BIC step produced no error; they are
					// called without oParams, so the BIC is not checked a second time there.
					if (sError.Length == 0) {
						sError = gsCheckBankData(oClientInfo, lCustomerBankID, sBankAccountOwner2, sIBANPos, sBICPos, sSEPAMandat, dtSEPADate, dtBookingDate);
					}

				}

				if (!string.IsNullOrEmpty(sError))
				{
					oClientInfo.oErrors.bAdd(sError + " " + sCustomerNumber);
					oDynParam.set_Prop("Error", true);
					if (!bIgnoreErrors)
					{
						bCancel = true;
						return;
					}
				}

				// Postadresse
				PostalAddress xPostalAddress = null;
				// Address lines are joined with single spaces: street and street2, then postal
				// code and city. An empty Street2 leaves a trailing space.
				if (bAddPostalAddress) {
					xPostalAddress = new PostalAddress(rsBank["Country"].sValue);
					xPostalAddress.AddressLine = new string[2];
					xPostalAddress.AddressLine[0] = rsBank["Street"].sValue + " " + rsBank["Street2"].sValue;
					xPostalAddress.AddressLine[1] = rsBank["PostalCode"].sValue	+ " " + rsBank["City"].sValue;
				}

				string sOpenItemNr = rsDebitAdviceBatchPos["OpenItemNr"].sValue;
				// The description template has "$1" replaced by the open item number.
				string sDesc = msGetPaymentDesc(oClientInfo, rsDebitAdviceBatchPos["DebitAdviceDesc"].sValue, sOpenItemNr, sDescBaseData);
				sPaymentDesc[0] = sDesc;
				// oDynSumPos holds the current group. A matching row gets its SumPosID set to the
				// group's PosID and its amount, description and open item number added to the
				// group. A non-matching row first emits the previous group (if PosID is nonzero)
				// and then starts a new group. Example: A(bank 7, 10.00), B(bank 7, 5.00), C(bank
				// 9). A starts a group, B joins it for 15.00, C emits 15.00 and starts its own
				// group.
				if (bCombineOpenItems) {
					if (mbCombine(oDynSumPos, lCombineOpenItems, lCustomerBankID, sCurrUnit, sDesc, lPaymentDescLength))
					{
						// The update must affect exactly one row; any other count cancels
						// unconditionally. The row that starts a group keeps SumPosID NULL, and
						// only the rows joined to it point at its PosID.
						if (DataMethods2.glDBUpdate(oClientInfo, "tdDebitAdviceBatchPos", "SumPosID=" + oDynSumPos.get_lProp("PosID", 0).ToString(),
									"PosID=" + rsDebitAdviceBatchPos["PosID"].lValue.ToString()) == 1)
						{
							oDynSumPos.set_Prop("DebitAdviceAmount", oDynSumPos.get_cProp("DebitAdviceAmount", decimal.Zero) + cPosAmount);
							oDynSumPos.set_Prop("DebitAdviceDesc", oDynSumPos.get_sProp("DebitAdviceDesc", "") + ", " + sDesc);
							oDynSumPos.set_Prop("OpenItemNr", oDynSumPos.get_sProp("OpenItemNr", "") + ", " + sOpenItemNr);
						}
						else
						{
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten!"));
							oDynParam.set_Prop("Error", true);
							bCancel = true;
							return;
						}
					}
					else
					{
						if (oDynSumPos.get_lProp("PosID", 0) != 0)
						{
							sPaymentDesc[0] = oDynSumPos.get_sProp("DebitAdviceDesc", "");
							cPosAmount = oDynSumPos.get_cProp("DebitAdviceAmount", decimal.Zero);
							xSEPAAdvices.addAdvice(oDynSumPos.get_sProp("BankAccountOwner", ""), oDynSumPos.get_sProp("BankIBAN", ""), oDynSumPos.get_sProp("BankBIC", ""), sPaymentDesc, cPosAmount, oDynSumPos.get_sProp("SEPAMandat", ""), oDynSumPos.get_dtProp("SEPADate", new DateTime()), oDynSumPos.get_lProp("SEPASequenceType", 0), oDynSumPos.get_sProp("OpenItemNr", ""), (PostalAddress)oDynSumPos.get_oProp("PostalAddress", null));
						}
						// Later reads of PosID, CustomerBankID, CurrUnit, DebitAdviceAmount,
						// OpenItemNr and CustomerNumber from oDynSumPos depend on this call
						// filling them from the current row.
						DynamicObjectTools.gbInit(oDynSumPos, rsDebitAdviceBatchPos);
						oDynSumPos.set_Prop("DebitAdviceDesc", sDesc);
						oDynSumPos.set_Prop("BankAccountOwner", sBankAccountOwner2);
						oDynSumPos.set_Prop("BankIBAN", sIBANPos);
						oDynSumPos.set_Prop("BankBIC", sBICPos);
						oDynSumPos.set_Prop("PostalAddress", xPostalAddress);
						oDynSumPos.set_Prop("SEPAMandat", sSEPAMandat);
						oDynSumPos.set_Prop("SEPADate", dtSEPADate);
						oDynSumPos.set_Prop("SEPASequenceType", lSEPASequenceType);
					}
				}
				else
					xSEPAAdvices.addAdvice(sBankAccountOwner2, sIBANPos, sBICPos, sPaymentDesc, cPosAmount, sSEPAMandat, dtSEPADate, lSEPASequenceType, sOpenItemNr, xPostalAddress);

				// In combine mode a merged row adds no advice, so this check reflects the last
				// emitted advice. cPosAmount then shows the group total when a group was just
				// emitted.
				if (!xSEPAAdvices.isValid())
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Lastschriftposition ist ungültig.")
						+ " " + sCustomerNumber + "/" + cPosAmount + "/" + sPaymentDesc[0] + " "
						+ StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, xSEPAAdvices.getErrorText()));
					oDynParam.set_Prop("Error", true);
					if( !bIgnoreErrors)
					{
						bCancel = true;
						return;
					}
				}
				else
				{
					// The sequence type is changed in tdBankData only after the builder reports
					// valid data for this position.
					if (lSEPASequenceType == 1 & bUpdateSequenceType)
					{
						DataMethods2.glDBUpdate(oClientInfo,"tdBankData", "SEPASequenceType = 2",  "BankDataID = " + lCustomerBankID);
					}
				}
				rsDebitAdviceBatchPos.MoveNext();
			}

			// The last open group is emitted after the loop. oDynSumPos is non-null here because
			// combine mode was only switched on after it was created.
			if (bCombineOpenItems)
			{
				sPaymentDesc[0] = oDynSumPos.get_sProp("DebitAdviceDesc", "");
				xSEPAAdvices.addAdvice(oDynSumPos.get_sProp("BankAccountOwner", ""), oDynSumPos.get_sProp("BankIBAN", ""), oDynSumPos.get_sProp("BankBIC", ""), sPaymentDesc, oDynSumPos.get_cProp("DebitAdviceAmount", decimal.Zero), oDynSumPos.get_sProp("SEPAMandat", ""), oDynSumPos.get_dtProp("SEPADate", new DateTime()), oDynSumPos.get_lProp("SEPASequenceType", 0), oDynSumPos.get_sProp("OpenItemNr", ""), (PostalAddress)oDynSumPos.get_oProp("PostalAddress", null));
				if (!xSEPAAdvices.isValid())
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Lastschriftposition ist ungültig.")
						+ " " + oDynSumPos.get_sProp("CustomerNumber", "") + "/" + oDynSumPos.get_cProp("DebitAdviceAmount", decimal.Zero) + "/" + sPaymentDesc[0] + " "
						+ StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, xSEPAAdvices.getErrorText()));
					oDynParam.set_Prop("Error", true);
					if (!bIgnoreErrors)
					{
						bCancel = true;
						return;
					}
				}
			}

			// The batch's DueDate becomes the builder's send date; the default on a missing value
			// is DateTime.MinValue.
			DateTime dtDueDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdDebitAdviceBatches", sCondition, new DateTime(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			xSEPAAdvices.setSendDate(dtDueDate);
			xSEPAAdvices.setAdviceType(SEPAAdviceType);
			xSEPAAdvices.BatchID = BatchID;

			string sContent = xSEPAAdvices.getSEPAContent();
			string sFileName;
			// && binds tighter than ||, so with IgnoreErrors the content is stored even when it is
			// empty or the builder is invalid. Without IgnoreErrors both conditions must hold.
			if (bIgnoreErrors || xSEPAAdvices.isValid() && StringFunctions.Len(sContent) > 0)
			{
				BinMemoryStream xCnt = new BinMemoryStream();
				xCnt.Write(sContent);

				// Marks the batch as output type 2 with the sender account, then stores the
				// content bytes in OutputContent.
				DataMethods2.glDBUpdate(oClientInfo, "tdDebitAdviceBatches",
						"OutputType=2, BankAccountID =" + oDynParam.get_lProp("BankAccountID", 0).ToString(), sCondition);
				DataMethods2.gbUpdateBinary(oClientInfo, "tdDebitAdviceBatches", "OutputContent",
					xCnt.ToArray(), sCondition);
				// The file name is the batch number with spaces removed, wrapped as "SEPA…xml".
				// Example: "B 12" → "SEPAB12.xml"; an empty number gives "SEPAAdvice.xml".
				sFileName = sBatchNumber;
				sFileName = StringFunctions.Replace(sFileName, " ", "");
				if (sFileName.bIsNullOrEmpty())
					sFileName = "SEPAAdvice.xml";
				else
					sFileName = "SEPA" + sFileName + ".xml";
				DataMethods2.glDBUpdate(oClientInfo, "tdDebitAdviceBatches", "OutputFileName=" + DataTools.gsStr2Sql(sFileName), sCondition);

				// Raises the SEPAContent before-event with the content and file name. The passed
				// position recordset is already at EOF after the loop.
				DynamicObject oDynParamsSEPA = new DynamicObject();
				oDynParamsSEPA.set_Prop("BatchID", BatchID);
				oDynParamsSEPA.set_Prop("SEPAContent", sContent);
				oDynParamsSEPA.set_Prop("OutputFileName", sFileName);
				oDynParamsSEPA.set_Prop("rsData", rsDebitAdviceBatchPos);
				SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SEPAAdvice", "SEPAContent", "", oDynParamsSEPA);
			}
			else
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Beim Erzeugen der SEPA-Daten ist ein Fehler aufgetreten!.")
						+ StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, xSEPAAdvices.getErrorText()));
				oDynParam.set_Prop("Error", true);
				bCancel = true;
				return;
			}

			// Builds the summary by plain string concatenation and stores it in OutputReportData.
			// The BookingDate element holds today's date in dd.MM.yyyy, not the BookingDate
			// parameter.
			FastString xReport = new FastString();
			xReport.bAppend("<OutputReportData>" + StringFunctions.vbCrLf());
			xReport.bAppend("<BatchNumber>");
			xReport.bAppend(DataMethods.gsGetDBValue(oClientInfo, "BatchNumber",
                                    "tdDebitAdviceBatches", sCondition, "",
                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
			xReport.bAppend("</BatchNumber>" + StringFunctions.vbCrLf());
			xReport.bAppend("<BookingDate>");
			xReport.bAppend(DateTime.Now.ToString("dd.MM.yyyy"));
			xReport.bAppend("</BookingDate>" + StringFunctions.vbCrLf());
			// DueDate is read again here and falls back to the current date if it is not a valid
			// date.
			DateTime dtDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdDebitAdviceBatches", sCondition, new DateTime(),
					dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if( ! DataTypeFunctions.gbDate(dtDate))
				dtDate = DateTime.Now;
			xReport.bAppend("<DueDate>");
			xReport.bAppend(dtDate.ToString("dd.MM.yyyy"));
			xReport.bAppend("</DueDate>" + StringFunctions.vbCrLf());
			xReport.bAppend("<Count>");
			xReport.bAppend(xSEPAAdvices.getExchangeCount().ToString());
			xReport.bAppend("</Count>" + StringFunctions.vbCrLf());
			xReport.bAppend("<SumEUR>");
			xReport.bAppend(xSEPAAdvices.getSumAmounts());
			xReport.bAppend("</SumEUR>" + StringFunctions.vbCrLf());
			xReport.bAppend("<FileName>");
			xReport.bAppend(sFileName);
			xReport.bAppend("</FileName>" + StringFunctions.vbCrLf());
			xReport.bAppend("<MessageID>");
			xReport.bAppend(xSEPAAdvices.getMessageID());
			xReport.bAppend("</MessageID>" + StringFunctions.vbCrLf());
			xReport.bAppend("<BIC>");
			xReport.bAppend(sBIC);
			xReport.bAppend("</BIC>" + StringFunctions.vbCrLf());
			xReport.bAppend("<IBAN>");
			xReport.bAppend(sIBAN);
			xReport.bAppend("</IBAN>" + StringFunctions.vbCrLf());
			xReport.bAppend("<CI>");
			xReport.bAppend(sCI);
			xReport.bAppend("</CI>" + StringFunctions.vbCrLf());

			xReport.bAppend("</OutputReportData>" + StringFunctions.vbCrLf());
			DataMethods2.gbUpdateMemo(oClientInfo, "tdDebitAdviceBatches", "OutputReportData", xReport.sString, sCondition);
		}
		/// <summary>
		/// Returns true only for the same customer bank and currency. In mode 1 it also requires
		/// group description length + new length + 1 ≤ lPaymentDescLength. Example with limit 140:
		/// 130 + 10 + 1 = 141 → false, so a new group starts.
		/// </summary>
		private bool mbCombine(DynamicObject oDynSumPos, int lCombineOpenItems,
			int lCustomerBankID, string sCurrUnit, string sDesc, int lPaymentDescLength) {
			if (oDynSumPos.get_lProp("CustomerBankID", 0) == lCustomerBankID && oDynSumPos.get_sProp("CurrUnit", "") == sCurrUnit) {
				if (lCombineOpenItems == 1) {
					if (oDynSumPos.get_sProp("DebitAdviceDesc", "").Length + sDesc.Length + 1 > lPaymentDescLength)
						return false;
					else
						return true;
				} else
					return true;
			} else
				return false;
		}

		public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName,
			string sParams, object oParam, ref string sMsg)
		{

		}
		/// <summary>
		/// Loads the customer bank for a position, joined with the customer address and country.
		/// The owner falls back to address Name1, SEPADate to ChangeDate and then CreationDate, and
		/// the country to CountryISO2 and then TaxEUCountry. Only when a row is found, the
		/// GetBankData before-event receives it together with the position row, so handlers can act
		/// on both before the data is used.
		/// </summary>
		public static Recordset grsGetCustomerBank(ClientInfo oClientInfo, Recordset rsDebitAdviceBatchPos)
		{
			Recordset rsBank = DataMethods.grsGetDBRecordset(oClientInfo,
			  "b.BankDataID,b.BankIBAN,b.BankBIC,COALESCE(b.BankAccountOwner, a.Name1) AS BankAccountOwner,b.SEPAMandat,COALESCE(b.SEPADate,b.ChangeDate,b.CreationDate) AS SEPADate,b.SEPASequenceType,"
			+ "    COALESCE(co.CountryISO2, co.TaxEUCountry) AS Country,a.Street,a.Street2,a.PostalCode,a.City",
			  " tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID"
				 + " INNER JOIN tdBankData b ON b.CustomerID=c.CustomerID"
				 + " LEFT JOIN tdCountries co ON co.CountryID=a.Country",
			   "b.BankDataID=" + rsDebitAdviceBatchPos["CustomerBankID"].lValue.ToString(), "", "",
			   dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!rsBank.EOF) {
				DynamicObject oDynParamsSEPA = new DynamicObject();
				oDynParamsSEPA.set_Prop("rsBank", rsBank);
				oDynParamsSEPA.set_Prop("rs", rsDebitAdviceBatchPos);
				SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PaymentSEPAAdvice", "GetBankData", "", oDynParamsSEPA);
			}

			return rsBank;
		}
		/// <summary>
		/// Convenience overload without options; an empty recordset yields the "no customer bank"
		/// message before any field is read.
		/// </summary>
		public static string gsCheckBankData(ClientInfo oClientInfo, Recordset rsBank, DateTime dtBookingDate) {
			return gsCheckBankData(oClientInfo, rsBank, dtBookingDate, null);
		}
		public static string gsCheckBankData(ClientInfo oClientInfo, Recordset rsBank, DateTime dtBookingDate, DynamicObject oParams) {

			if (rsBank.EOF)
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Kundenbank angegeben.");

			int lBankDataID = rsBank["BankDataID"].lValue;
			string sNamePos = rsBank["BankAccountOwner"].sValue;
			string sIBANPos = rsBank["BankIBAN"].sValue;
			string sBICPos = rsBank["BankBIC"].sValue;
			string sSEPAMandat = rsBank["SEPAMandat"].sValue;
			DateTime dtSEPADate = rsBank["SEPADate"].dtValue;

			return gsCheckBankData(oClientInfo, lBankDataID, sNamePos, sIBANPos, sBICPos, sSEPAMandat, dtSEPADate, dtBookingDate, oParams);
		}
		public static string gsCheckBankData(ClientInfo oClientInfo, int lBankDataID, string sNamePos, string sIBANPos, string sBICPos,
			string sSEPAMandat, DateTime dtSEPADate, DateTime dtBookingDate) {
			return gsCheckBankData(oClientInfo, lBankDataID, sNamePos, sIBANPos, sBICPos, sSEPAMandat, dtSEPADate, dtBookingDate, null);
		}
		/// <summary>
		/// Checks in order: a nonzero bank id, an owner name, a non-empty IBAN (no checksum here),
		/// the BIC only if oParams sets CheckBIC, then the mandate. Returns the first translated
		/// error or an empty string.
		/// </summary>
		public static string gsCheckBankData(ClientInfo oClientInfo, int lBankDataID, string sNamePos, string sIBANPos, string sBICPos,
			string sSEPAMandat, DateTime dtSEPADate, DateTime dtBookingDate, DynamicObject oParams)
		{

			if (lBankDataID == 0)
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Kundenbank gefunden.");

			if (sNamePos.bIsNullOrEmpty())
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Fehler beim Ermitteln des Empfängernamens.");

			if (StringFunctions.Len(sIBANPos) < 1)
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Die IBAN des Empfängers ist nicht korrekt angegeben. " + sNamePos);

			if (oParams != null) {
				if (oParams.get_bProp("CheckBIC", false)) {
					if (!SEPATools.gbCheckBIC(sBICPos))
						return Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC des Empfängers ist nicht korrekt angegeben. " + sNamePos);
				}
			}
			// Any positive mandate code is turned into its text by msGetMandateError, and both
			// messages are translated.
			int lHasError = glCheckMandate(oClientInfo, lBankDataID, sSEPAMandat, dtSEPADate, dtBookingDate);
			if (lHasError > 0) {
				return Dictionary.gsTranslate(oClientInfo, "SEPA: Das SEPA-Mandat ist ungültig.")
				  + " " + Dictionary.gsTranslate(oClientInfo, msGetMandateError(lHasError)) + " " + sNamePos;
			} else
				return string.Empty;
		}
		/// <summary>
		/// Applies the same date rules as glCheckMandate codes 2 to 5, but returns the message
		/// through sError and reports validity as a bool.
		/// </summary>
		private static bool mbCheckSEPADate(ClientInfo oClientInfo, int lCustomerBankID, DateTime dtSEPADate, DateTime dtBookingDate, ref string sError)
		{

			if( dtSEPADate == DateTime.MinValue)
			{
				sError = Dictionary.gsTranslate(oClientInfo, "Das SEPA-Datum des Empfängers ist nicht korrekt angegeben.");
				return false;
			}
			if( dtSEPADate >= DateTime.Now)
			{
				sError = Dictionary.gsTranslate(oClientInfo, "Das SEPA-Datum des Empfängers ist größer als das aktuelle Datum.");
				return false;
			}
			if (dtBookingDate == DateTime.MinValue)
				dtBookingDate = DateTime.Today;
			if (DataTypeFunctions.DateDiff("m", dtSEPADate, dtBookingDate) > 36)
			{
				DateTime dtLastBookingDate = gdtGetLastBookingDate(oClientInfo, lCustomerBankID);
				if (dtLastBookingDate > DateTime.MinValue)
				{
					if (DataTypeFunctions.DateDiff("m", dtLastBookingDate, dtBookingDate) > 36)
					{
						sError = Dictionary.gsTranslate(oClientInfo, "Eine Mandatsreferenz verliert Ihre Gültigkeit, wenn auf ihrer Basis für 36 Monate kein Einzug erfolgt ist.");
						return false;
					}

				} else
				{
					sError = Dictionary.gsTranslate(oClientInfo, "Eine Mandatsreferenz verliert Ihre Gültigkeit, wenn auf ihrer Basis für 36 Monate kein Einzug erfolgt ist.");
					return false;
				}

			} else if (DataTypeFunctions.DateDiff("d", dtSEPADate, dtBookingDate) < 1)
			{
				sError = Dictionary.gsTranslate(oClientInfo, "Das Erstellungsdatum muss mind. 1 Tag vor dem ersten Einzug liegen.");
				return false;
			}
			return true;
		}

		public static DateTime gdtGetLastBookingDate(ClientInfo oClientInfo, int lCustomerBankID)
		{
			QueryParams qp = new QueryParams("BankDataID", lCustomerBankID);

			return DataMethods.gdtGetDBValuePQ(oClientInfo,
						  "MAX(b.BookingDate)",
						  "tdDebitAdviceBatches b inner join tdDebitAdviceBatchPos bp on b.BatchID=bp.BatchID inner join tdBankData bd on bp.CustomerBankID=bd.BankDataID",
						   "b.BatchState=-1 and b.OutputType=2 and bd.BankDataID=@BankDataID",
						   qp,
						   new DateTime(),
						   dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

		}
		/// <summary>
		/// Mandate codes: 0 valid, 1 empty mandate, 2 no SEPA date, 3 SEPA date not before now, 4
		/// more than 36 months since signing and no collection within 36 months, 5 booking less
		/// than one day after signing. Example: signed 40 months before booking, last collection 10
		/// months before → 0. Code 5 is only checked when the month difference is at most 36.
		/// </summary>
		public static int glCheckMandate(ClientInfo oClientInfo, int lCustomerBankID, string sSEPAMandat, DateTime dtSEPADate, DateTime dtBookingDate)
		{

			if (StringFunctions.Len(sSEPAMandat) < 1)
			{
				return 1;
			}
			if (dtSEPADate == DateTime.MinValue)
			{
				return 2;
			}
			if (dtSEPADate >= DateTime.Now)
			{
				return 3;
			}
			// A missing booking date is measured against today.
			if (dtBookingDate == DateTime.MinValue)
				dtBookingDate = DateTime.Today;
			if (DataTypeFunctions.DateDiff("m", dtSEPADate, dtBookingDate) > 36)
			{
				DateTime dtLastBookingDate = gdtGetLastBookingDate(oClientInfo, lCustomerBankID);
				if (dtLastBookingDate > DateTime.MinValue)
				{
					if (DataTypeFunctions.DateDiff("m", dtLastBookingDate, dtBookingDate) > 36)
					{
						return 4;
					}
				} else
				{
					return 4;
				}

			} else if (DataTypeFunctions.DateDiff("d", dtSEPADate, dtBookingDate) < 1)
			{
				return 5;
			}

			return 0;
		}
		/// <summary>
		/// Maps mandate codes 1 to 5 to untranslated German texts; other codes, including 0, give
		/// an empty string. Callers translate the result.
		/// </summary>
		internal static string msGetMandateError(int CodeID)
		{
			string sErrorText;
			switch (CodeID)
			{
				case 1:
					sErrorText = "Das SEPA-Mandat des Empfängers ist nicht korrekt angegeben.";
					break;
				case 2:
					sErrorText = "Das SEPA-Datum des Empfängers ist nicht korrekt angegeben.";
					break;
				case 3:
					sErrorText = "Das SEPA-Datum des Empfängers ist größer als das aktuelle Datum.";
					break;
				case 4:
					sErrorText = "Eine Mandatsreferenz verliert Ihre Gültigkeit, wenn auf ihrer Basis für 36 Monate kein Einzug erfolgt ist.";
					break;
				case 5:
					sErrorText = "Das Erstellungsdatum muss mind. 1 Tag vor dem ersten Einzug liegen.";
					break;
				default:
					sErrorText = string.Empty;
					break;
			}
			return sErrorText;
		}
		/// <summary>
		/// Fallback order: the position description, then the division template, then "$1". Every
		/// "$1" is then replaced by the open item number. Example: template "Rechnung $1" with item
		/// 4711 → "Rechnung 4711"; with both empty → just "4711".
		/// </summary>
		private string msGetPaymentDesc(ClientInfo oClientInfo, string sDesc, string sOPNumber, string sDescBaseData)
		{

			if (sDesc.bIsNullOrEmpty())
				sDesc = sDescBaseData;
			if (sDesc.bIsNullOrEmpty())
				sDesc = "$1";

			sDesc = StringFunctions.Replace(sDesc, "$1", sOPNumber);

			return sDesc;
		}
	}
}
