/*
 * Turns one booking-session position into journal records: a line on the impersonal group account
 * that stands behind a debtor or creditor on the debit side, the same for the credit side, and one
 * or more tax lines. Each method reads values from the session position's oMember property bag. It
 * copies the shared header fields (journal, position id, division, dates, texts, document numbers,
 * currency) into a fresh JournalPos, sets account and amounts, and saves it. A failed account
 * lookup returns false with a translated message in sErr. A failed save returns false and leaves
 * sErr as it was. The tax direction decides which line nets the tax out and which carries it, so
 * both group-line writers and the tax-line writer read the same fields.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.Main
{
   /// <summary>
	/// Klasse BookingMain.
	/// Zusammenfassung: Buchungsmethoden für die Finanzbuchhaltung.
	///                  Enthälte Methoden, die mehrfach benötigt werden und nicht
	///                  von außen gerufen werden.
	/// </summary>
	public partial class BookingMain
	{
		/// <summary>
		/// Writes the debit-side group-account line. The debtor or creditor number in DebitAccount
		/// is mapped, per division, to its impersonal group account. That group account becomes the
		/// posting account, and the original credit account becomes the contra account.
		/// </summary>
		private static bool mbWriteDebtCredDebitLine(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
		{
			JournalPos oJournalPos = new JournalPos();
			int lAccountID = 0;

			// An impersonal debit account needs no group line, so the method returns true without
			// writing anything and leaves sErr untouched.
			if(oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal)
				return true; // Generisches Sammelkonto

			// Sollkonto ermitteln
			if(oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
			{
				// Looks up the customer group account for this debtor in the position's division.
				// A result of zero means none is configured.
				lAccountID = mlGetCustomerGroupAccountID(
					oClientInfo, oSessionPos.oMember.get_lProp("DebitAccount", 0)
					, oSessionPos.oMember.get_lProp("DivisionNr", 0)
					);

				if(lAccountID == 0)
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Kein Sammelkonto für Debitoren angegeben.");
					return false;
				}
			}
			else if(oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
			{
				lAccountID = mlGetSupplierGroupAccountID(
					oClientInfo, oSessionPos.oMember.get_lProp("DebitAccount", 0)
					, oSessionPos.oMember.get_lProp("DivisionNr", 0)
					);

				if(lAccountID == 0)
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Kein Sammelkonto für Kreditoren angegeben.");
					return false;
				}
			}

			// Impersonal accounts have already returned, so this catches any debit account type
			// that is neither debtor nor creditor, for which no group account lookup ran.
			if(lAccountID == 0)
			{
				sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Kontotyps für das Sammelkonto.");
				return false;
			}

			oJournalPos = new JournalPos();

			oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
			oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
			oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
			// The line type lets later readers tell this record apart from the credit-side group
			// line and from tax lines of the same session position.
			oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeDebtCredDebitLine);
			oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
			oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
			// The line always posts to the impersonal group account found above, never to the
			// personal account itself.
			oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
			oJournalPos.oMember.set_Prop("AccountID", lAccountID);
			oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("CreditAccountType", 0));
			oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("CreditAccount", 0));
			oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
			oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
			oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
			oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
			oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
			oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
			oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
			oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));

			// Steuern nur übernehmen, wenn sie auf dem Debitor gebucht werden sollen.
			if(oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
			{
				// Tax type and key are attached here only for credit direction. With debit
				// direction they go on the credit-side group line instead. With any other
				// direction value neither group line gets them.
				oJournalPos.oMember.set_Prop("TaxType", oSessionPos.oMember.get_lProp("TaxType", 0));
				oJournalPos.oMember.set_Prop("TaxKey", oSessionPos.oMember.get_lProp("TaxKey", 0));
			}

			if(oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit)
			{
				// With debit direction the tax is posted by its own tax line, so this line holds
				// the net amount. For example, BookingAmount 119 and TaxAmount 19 give DebitAmount
				// 100. The tax line adds the debit of 19, matching a credit-side group line of
				// 119.
				oJournalPos.oMember.set_Prop("DebitAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0.0m) - oSessionPos.oMember.get_cProp("TaxAmount", 0.0m));
				oJournalPos.oMember.set_Prop("DebitAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0.0m) - oSessionPos.oMember.get_cProp("TaxAmountInternal", 0.0m));
			}
			else
			{
				// For credit direction, and for any other direction value, the full booking amount
				// is debited and the tax amounts are carried along on the same record.
				oJournalPos.oMember.set_Prop("DebitAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0.0m));
				oJournalPos.oMember.set_Prop("DebitAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0.0m));
				oJournalPos.oMember.set_Prop("TaxAmount", oSessionPos.oMember.get_cProp("TaxAmount", 0.0m));
				oJournalPos.oMember.set_Prop("TaxAmountInternal", oSessionPos.oMember.get_cProp("TaxAmountInternal", 0.0m));
			}

			if(oSessionPos.oMember.get_bProp("BalanceCarry", false))
			{
				// A balance-carry position stores its amount as BalanceCarry instead of
				// DebitAmount, so the debit properties are removed after copying. Removing them
				// first would copy zero.
				oJournalPos.oMember.set_Prop("BalanceCarry", oJournalPos.oMember.get_cProp("DebitAmount", 0.0m));
				oJournalPos.oMember.set_Prop("BalanceCarryInternal", oJournalPos.oMember.get_cProp("DebitAmountInternal", 0.0m));
				oJournalPos.oMember.gbRemoveProperty("DebitAmount");
				oJournalPos.oMember.gbRemoveProperty("DebitAmountInternal");
			}

			// Schreiben
			return oJournalPos.bSave(oClientInfo);
		}

		/// <summary>
		/// Mirror of the debit-side writer for CreditAccount. It maps a debtor or creditor to its
		/// group account and records the debit account as the contra account.
		/// </summary>
		private static bool mbWriteDebtCredCreditLine(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
		{
			JournalPos   oJournalPos = new JournalPos();
			int lAccountID = 0;

			// An impersonal credit account needs no group line, so the method returns true with
			// nothing written.
			if(oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal)
				return true; // Generisches Sammelkonto

			// Habenkonto ermitteln
			if(oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
			{
				lAccountID = mlGetCustomerGroupAccountID(
					oClientInfo, oSessionPos.oMember.get_lProp("CreditAccount", 0)
					, oSessionPos.oMember.get_lProp("DivisionNr", 0)
					);

				if(lAccountID == 0)
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Kein Sammelkonto für Debitoren angegeben.");
					return false;
				}
			}
			else if(oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
			{
				lAccountID = mlGetSupplierGroupAccountID(
					oClientInfo, oSessionPos.oMember.get_lProp("CreditAccount", 0)
					, oSessionPos.oMember.get_lProp("DivisionNr", 0)
					);

				if(lAccountID == 0)
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Kein Sammelkonto für Kreditoren angegeben.");
					return false;
				}
			}

			// Catches a credit account type that is neither impersonal, debtor nor creditor, for
			// which lAccountID stayed zero.
			if(lAccountID == 0)
			{
				sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Kontotyps für das Sammelkonto.");
				return false;
			}

			oJournalPos = new JournalPos();
      		
			oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
			oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
			oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
			// Marks the record as the credit-side group line of the session position.
			oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeDebtCredCreditLine);
			oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
			oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
			oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
			oJournalPos.oMember.set_Prop("AccountID", lAccountID);
			// The contra side is the debit account, the reverse of the debit-side writer.
			oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("DebitAccountType", 0));
			oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("DebitAccount", 0));
			oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
			oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
			oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
			oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
			oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
			oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
			oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
			oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));

			// Steuern nur übernehmen, wenn sie auf dem Kreditor gebucht werden sollen.
			if(oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit)
			{
				// Tax type and key land on the credit line only for debit direction, the case in
				// which the debit line holds just the net amount.
				oJournalPos.oMember.set_Prop("TaxType", oSessionPos.oMember.get_lProp("TaxType", 0));
				oJournalPos.oMember.set_Prop("TaxKey", oSessionPos.oMember.get_lProp("TaxKey", 0));
			}

			if(oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit)
			{
				// With credit direction the tax gets its own credit tax line, so this line is net.
				// For example, 119 gross minus 19 tax gives CreditAmount 100.
				oJournalPos.oMember.set_Prop("CreditAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0.0m) - oSessionPos.oMember.get_cProp("TaxAmount", 0.0m));
				oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0.0m) - oSessionPos.oMember.get_cProp("TaxAmountInternal", 0.0m));
			}
			else
			{
				// Debit direction and any other direction value credit the gross amount and keep
				// the tax amounts on this record.
				oJournalPos.oMember.set_Prop("CreditAmount", oSessionPos.oMember.get_cProp("BookingAmount", 0.0m));
				oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPos.oMember.get_cProp("BookingAmountInternal", 0.0m));
				oJournalPos.oMember.set_Prop("TaxAmount", oSessionPos.oMember.get_cProp("TaxAmount", 0.0m));
				oJournalPos.oMember.set_Prop("TaxAmountInternal", oSessionPos.oMember.get_cProp("TaxAmountInternal", 0.0m));
			}
								
			if(oSessionPos.oMember.get_bProp("BalanceCarry", false))
			{
				// The carry is stored negated so a credit reads as a negative balance. A
				// CreditAmount of 119 becomes BalanceCarry -119, and the credit properties are
				// then removed.
				oJournalPos.oMember.set_Prop("BalanceCarry", -oJournalPos.oMember.get_cProp("CreditAmount", 0.0m));
				oJournalPos.oMember.set_Prop("BalanceCarryInternal", -oJournalPos.oMember.get_cProp("CreditAmountInternal", 0.0m));
				oJournalPos.oMember.gbRemoveProperty("CreditAmount");
				oJournalPos.oMember.gbRemoveProperty("CreditAmountInternal");
			}

			// Schreiben
			return oJournalPos.bSave(oClientInfo);
		}

		/// <summary>
		/// Writes the tax lines of a session position onto the default VAT account for its tax key.
		/// It writes one line per split when the position uses several tax keys and a single line
		/// otherwise. Lines with zero tax are not written.
		/// </summary>
		private static bool mbWriteMainTaxLine(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
		{
			// A position without tax type produces no tax line and counts as success.
			if(oSessionPos.oMember.get_lProp("TaxType", 0) == (int)wfEnumTaxTypes.wfEnumTaxTypeNone)
				return true;

			// Steuern werden selbst gerechnet
			JournalPos oJournalPos;
			int lTaxAccountID;
			wfEnumDefaultAccountTypes eDefAccountType;

			bool bManualAccountingTax = false;
			// Tests a single bit of SessionPosFlags. Any other flags set alongside it do not
			// change the result.
			if ((oSessionPos.oMember.get_lProp("SessionPosFlags", 0) & (int)wfEnumSessionPosFlags.wfEnumSessionPosFlagManualTaxAccounting) != 0) bManualAccountingTax = true;

			// The multi-key marker means the real tax keys and amounts live on the splits, not on
			// the position.
			if(oSessionPos.oMember.get_lProp("TaxKey", 0) == (int)wfEnumTaxKeys.wfEnumTaxKeyMore)
			{				
				// Steuern für Hauptbuchungssätze splitten
				string sDefaultAccountError;
				// Header fields come from the session position. Only the tax key used for the
				// account lookup and the tax amounts come from the split.
				foreach(SessionPosSplit oSplit in oSessionPos.oSplits)
				{
					// Splits without tax are skipped, so a position whose splits all have zero tax
					// writes no line and still returns true.
					if(oSplit.oMember.get_cProp("TaxAmount", 0.0m) != 0.0m)
					{
						oJournalPos = new JournalPos();
			
						oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
						oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
						oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
						oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeMainTaxLine);
						oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
						oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
						oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
						oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
						oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
						oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
						oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
						oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
						oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
						oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
						
						// Steuer-Standardkonto unbedingt anhand der Steuerart! ermitteln
						if(oSessionPos.oMember.get_lProp("TaxType", 0) == (int)wfEnumTaxTypes.wfEnumTaxTypePurchase)
							eDefAccountType = wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATAuto;
						else
							eDefAccountType = wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATAuto;
						// The default account is chosen by tax type, tax key, division and booking
						// date. The manual-tax flag is passed through to the lookup.
						lTaxAccountID = BasicFunctions.glGetDefaultAccount(
							oClientInfo
							, eDefAccountType
							, oSplit.oMember.get_lProp("TaxKey", 0)
							, oSessionPos.oMember.get_lProp("DivisionNr", 0)
							, oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L))
							, bManualAccountingTax
							);

						// Returning here leaves lines already saved for earlier splits in place.
						// The placeholder in the message is replaced with the split's tax key as
						// text.
						if(lTaxAccountID == 0)
						{
							sDefaultAccountError = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
							sDefaultAccountError = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultAccountError, "$1", oSplit.oMember.get_sProp("TaxKey", ""), true);
			
							sErr = sDefaultAccountError;
							return false;
						}
			
						// Tax always posts to the impersonal default account, never to a debtor or
						// creditor.
						oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
						oJournalPos.oMember.set_Prop("AccountID", lTaxAccountID);

						// Buchungssatz für die MwSt ist immer so, wie beim VK/EK
						if(oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit)
						{
							// Debit direction debits the tax and names the credit account as
							// contra. Any other direction value falls into the credit branch
							// below.
							oJournalPos.oMember.set_Prop("DebitAmount", oSplit.oMember.get_cProp("TaxAmount", 0.0m));
							oJournalPos.oMember.set_Prop("DebitAmountInternal", oSplit.oMember.get_cProp("TaxAmountInternal", 0.0m));
							oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("CreditAccountType", 0));
							oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("CreditAccount", 0));		
						}
						else
						{
							// Credit direction, or any direction value other than debit, credits
							// the tax with the debit account as contra.
							oJournalPos.oMember.set_Prop("CreditAmount", oSplit.oMember.get_cProp("TaxAmount", 0.0m));
							oJournalPos.oMember.set_Prop("CreditAmountInternal", oSplit.oMember.get_cProp("TaxAmountInternal", 0.0m));
							oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("DebitAccountType", 0));
							oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("DebitAccount", 0));
						}
						
						// Schreiben
						if(!oJournalPos.bSave(oClientInfo)) return false;
					} //if
				} //foreach

				// Reached after all splits, including when there are none.
				return true;
			}
			else
			{
				// Steuern unsplitted
				if(oSessionPos.oMember.get_cProp("TaxAmount", 0.0m) == 0.0m)
					return true;

				// Reached only when the position's total tax amount is nonzero. The single line
				// uses the position's own tax key and amounts.
				oJournalPos = new JournalPos();
			
				oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
				oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
				oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
				oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeMainTaxLine);
				oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L)));
				oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
				oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText", ""));
				oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo", ""));
				oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime(0L)));
				oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber", ""));
				oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2", ""));
				oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade", ""));
				oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit", ""));
				oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));

				// Steuer-Standardkonto unbedingt anhand der Steuerart! ermitteln
				if(oSessionPos.oMember.get_lProp("TaxType", 0) == (int)wfEnumTaxTypes.wfEnumTaxTypePurchase)
					eDefAccountType = wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATAuto;
				else
					eDefAccountType = wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATAuto;
				// Same lookup as in the split loop, but keyed by the position's tax key.
				lTaxAccountID = BasicFunctions.glGetDefaultAccount(
					oClientInfo
					, eDefAccountType
					, oSessionPos.oMember.get_lProp("TaxKey", 0)
					, oSessionPos.oMember.get_lProp("DivisionNr", 0)
					, oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0L))
					, bManualAccountingTax
					);

				// The message names the position's tax key. Nothing has been saved at this point.
				if(lTaxAccountID == 0)
				{
					string sDefaultAccountError = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
					sDefaultAccountError = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultAccountError, "$1", oSessionPos.oMember.get_sProp("TaxKey", ""), true);
			
					sErr = sDefaultAccountError;
					return false;
				}
			
				oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				oJournalPos.oMember.set_Prop("AccountID", lTaxAccountID);

				// Buchungssatz für die MwSt ist immer so, wie beim VK/EK
				if(oSessionPos.oMember.get_lProp("TaxDirection", 0) == (int)wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit)
				{
					// The tax is debited against the credit account for debit direction, mirroring
					// the net amount left on the debit group line.
					oJournalPos.oMember.set_Prop("DebitAmount", oSessionPos.oMember.get_cProp("TaxAmount", 0.0m));
					oJournalPos.oMember.set_Prop("DebitAmountInternal", oSessionPos.oMember.get_cProp("TaxAmountInternal", 0.0m));
					oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("CreditAccountType", 0));
					oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("CreditAccount", 0));		
				}
				else
				{
					// Otherwise the tax is credited against the debit account, pairing with the
					// net credit group line for credit direction.
					oJournalPos.oMember.set_Prop("CreditAmount", oSessionPos.oMember.get_cProp("TaxAmount", 0.0m));
					oJournalPos.oMember.set_Prop("CreditAmountInternal", oSessionPos.oMember.get_cProp("TaxAmountInternal", 0.0m));
					oJournalPos.oMember.set_Prop("ContraAccountType", oSessionPos.oMember.get_lProp("DebitAccountType", 0));
					oJournalPos.oMember.set_Prop("ContraAccountID", oSessionPos.oMember.get_lProp("DebitAccount", 0));
				}
						
				// Schreiben
				return oJournalPos.bSave(oClientInfo);
			} //endif
		}
	}
}
