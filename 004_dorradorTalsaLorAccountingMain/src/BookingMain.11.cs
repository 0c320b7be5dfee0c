/*
 * Posts exchange-rate gains or losses for a foreign-currency session position that settles open
 * items, and reverses a booked session position. mbWriteCurrRateWinLoss adds up, per open item,
 * the gap between the internal amount at the booking rate and the item's share of its invoiced
 * internal amount. It then saves three journal positions (personal account, group account, counter
 * position) and a cost journal entry. The two group-account helpers resolve the customer or
 * supplier collective account that the second position books to. mbUndoBookSessionPos runs its
 * checks first, then deletes open items, journal, tax and cost rows in one transaction and resets
 * the position to new, rolling back on each failure it checks after the transaction starts.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.OpenItems.Accounting;

namespace dorrador.TalsaLor.Accounting.Main
{
  public partial class BookingMain
  {
		/// <summary>
		/// Returns true both when nothing has to be posted and when all postings succeed. Returns
		/// false with a translated sErr when no personal account side is found, when the fixed gain
		/// or loss account is missing, or when a save or the cost journal fails.
		/// </summary>
		static bool mbWriteCurrRateWinLoss(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
		{
			JournalPos oJournalPos;
			bool bIsCustomer = false;
			int lCreditAccount = 0, lDebitAccount = 0, lGroupAccountID;
			int j;
			decimal cWinLoss;
			Recordset oRS;
			bool bFullPayment;
			int lContraAccountID;			// Gegenkonto-ID
			bool bFullWay = false;
			double dRate;

			// --------------------------------------------------------------
			//		Feststellung, ob Ausgleich voll oder nicht
			// --------------------------------------------------------------

			cWinLoss = 0;
			lContraAccountID = 0;
			bFullPayment = false;

			// Only positions that are not a creation type reach this test. A negative booking
			// amount on AccountIn, or any AccountOut, counts as a full settlement. Every other
			// non-creation case returns true without posting. Creation types fall through with
			// bFullPayment false and are handled as partial payments.
			if ((oSessionPos.oMember.get_lProp("OpenItemType") != (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeCreationNeg)
				&& (oSessionPos.oMember.get_lProp("OpenItemType") != (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeCreation))
			{
				// --------------------------------------------------------------
				// beim Ausgleich auf Ausgang bzw. Ausbuchen auf Eingang
				//	=> offener Betrag negativ => volle Ausgleichung
				// --------------------------------------------------------------
				if ((oSessionPos.oMember.get_cProp("BookingAmount") < 0 &&
					oSessionPos.oMember.get_lProp("OpenItemType") == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeAccountIn) ||
					(oSessionPos.oMember.get_lProp("OpenItemType") == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeAccountOut))
				{
					// With full payment each open item's whole InvoicedAmount is used instead of
					// the paid amount, and items without a main-table row are not skipped at the
					// first check.
					bFullPayment = true;
				}
				else
					return true;
			}

			// When gbRateNeeded reports no rate for this currency and period, the method returns
			// true with nothing posted.
			if (!dorrador.Sys.Main.Currencies.gbRateNeeded(
				oClientInfo,
				oSessionPos.oMember.get_sProp("CurrUnit"),
				oSessionPos.oMember.get_lProp("BookingPeriod")))
				return true;

			// With a fixed currency amount the rate is derived from the booking amount and its
			// internal amount; otherwise the stored rate is used. The same dRate converts every
			// open item and is stored on all three journal positions.
			if (oSessionPos.oMember.get_bProp("FixCurrAmount"))
				dRate = dorrador.Sys.Main.Currencies.gdCalcCurrRate(
					oClientInfo,
					oSessionPos.oMember.get_dtProp("BookingDate"),
					oSessionPos.oMember.get_sProp("CurrUnit"),
					oSessionPos.oMember.get_cProp("BookingAmount"),
					oSessionPos.oMember.get_cProp("BookingAmountInternal"));
			else
				dRate = oSessionPos.oMember.get_dProp("CurrRate");

			// The debitor test comes first, so a position with a debitor on either side is handled
			// as a customer even if the other side is a creditor. j becomes the sign factor
			// applied later: +1 for customers, -1 for suppliers.
			if (oSessionPos.oMember.get_lProp("CreditAccountType") == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor
				|| oSessionPos.oMember.get_lProp("DebitAccountType") == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
			{
				bIsCustomer = true;
				if (oSessionPos.oMember.get_lProp("DebitAccountType") == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
				{
					lDebitAccount = oSessionPos.oMember.get_lProp("DebitAccount");
				}
				else
					lDebitAccount = oSessionPos.oMember.get_lProp("CreditAccount");

				// The group account ID may be 0 when no group account or default exists; it is
				// used unchanged as AccountID of the group-account position.
				lGroupAccountID = mlGetCustomerGroupAccountID(oClientInfo, lDebitAccount, oSessionPos.oMember.get_lProp("DivisionNr"));
				j = 1;
			}
			else if (oSessionPos.oMember.get_lProp("CreditAccountType") == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor
				|| oSessionPos.oMember.get_lProp("DebitAccountType") == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
			{
				if (oSessionPos.oMember.get_lProp("CreditAccountType") == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
				{
					lCreditAccount = oSessionPos.oMember.get_lProp("CreditAccount");
				}
				else
					lCreditAccount = oSessionPos.oMember.get_lProp("DebitAccount");

				lGroupAccountID = mlGetSupplierGroupAccountID(oClientInfo, lCreditAccount, oSessionPos.oMember.get_lProp("DivisionNr"));
				j = -1;
			}
			else
			{
				// Neither side is a debitor or creditor, so there is no personal account to carry
				// the difference and the method fails.
				sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Kontokorrent-Kontos für Währungsdifferenz-Buchung.");
				return false;
			}

			// Each open item is read from the customer or supplier main table by its number and
			// the personal account ID. A missing row never adds to the total, because the block
			// below also needs a row.
			foreach (SessionPosOpenItem oSessionPosOpenItem in oSessionPos.oOpenItems)
			{
				// speziell bei Rechnungsausgang Zahlungseingang dabei muss Sollkosntor
				// aus offenen Posten ermittelt werden
				if (bIsCustomer)
				{
					oRS = DataMethods.grsGetDBRecordset(oClientInfo,
						"CurrUnit,SumInvoiced,SumInvoicedInternal,SumPayed,SumCashDiscount",
						"tdOpenItemsDebtMain",
							"OpenItemNr=" + DataTools.gsStr2Sql(oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber")) +
							" AND CustomerID=" + lDebitAccount.ToString());
					if (oRS.EOF && !bFullPayment)
						continue;
				}
				else
				{
					oRS = DataMethods.grsGetDBRecordset(oClientInfo,
							"CurrUnit,SumInvoiced,SumInvoicedInternal,SumPayed,SumCashDiscount",
							"tdOpenItemsCredMain",
							   "OpenItemNr=" + DataTools.gsStr2Sql(oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber")) +
							   " AND SupplierID=" + lCreditAccount.ToString());

					if (oRS.EOF && !bFullPayment)
						continue;
				}

				if (!oRS.EOF)
				{
					// Achtung: Zuordnung FSW !!!
					if (oRS.get_Item("CurrUnit").sValue == oSessionPos.oMember.get_sProp("CurrUnit"))
					{
						// A zero SumInvoiced is skipped because it is the divisor in the
						// proportional share below.
						if (oRS.get_Item("SumInvoiced").cValue != 0)
						{
							// ---------------------------------------------
							// aus dem Ausgleich den Kurs rechnen (erhoehen sich Soll- und Habenbuchung um den
							//	gleichen FSW-Betrag sind Soll- und Haben gute intern auf der gleichen Basis
							//	da nun mit unterschiedlichen Kursen gerechnet wird, muss der Betrag umgerechnet
							//	werden und danach die Kursdifferenz auskommen
							decimal cCurrAmount, cInternalAmount, cDiff;
							if (bFullPayment)
							{
								// For full payment the negated invoiced currency amount is
								// converted at dRate. If the result is within 0.01 of the negated
								// invoiced internal amount, that exact amount is used, so a
								// rounding gap of a cent is not posted as a difference.
								cCurrAmount = -oSessionPosOpenItem.oMember.get_cProp("InvoicedAmount");
								cInternalAmount = Currencies.gcCurrConvert(oClientInfo, cCurrAmount,
									oSessionPos.oMember.get_dtProp("BookingDate"),
									oSessionPos.oMember.get_sProp("CurrUnit"), dRate, "", 0, false);
								cDiff = cInternalAmount + oSessionPosOpenItem.oMember.get_cProp("InvoicedAmountInternal");
								if (DataTypeFunctions.Abs(cDiff) <= 0.01m)
									cInternalAmount = -oSessionPosOpenItem.oMember.get_cProp("InvoicedAmountInternal");
							}
							else
							{
								// For a partial payment the currency amount is the paid amount
								// plus cash discount. When the item is set completed, it becomes
								// the remaining balance SumInvoiced - SumPayed - SumCashDiscount.
								// The converted value is likewise snapped to the paid plus
								// discount internal amount when within 0.01.
								cCurrAmount = oSessionPosOpenItem.oMember.get_cProp("PayedAmount") + oSessionPosOpenItem.oMember.get_cProp("CashDiscount");
								if (oSessionPosOpenItem.oMember.get_bProp("SetCompleted"))
									cCurrAmount = oRS.get_Item("SumInvoiced").cValue - oRS.get_Item("SumPayed").cValue - oRS.get_Item("SumCashDiscount").cValue;
								cInternalAmount = Currencies.gcCurrConvert(oClientInfo, cCurrAmount,
									oSessionPos.oMember.get_dtProp("BookingDate"),
									oSessionPos.oMember.get_sProp("CurrUnit"), dRate, "", 0, false);
								cDiff = cInternalAmount - (oSessionPosOpenItem.oMember.get_cProp("PayedAmountInternal") + oSessionPosOpenItem.oMember.get_cProp("CashDiscountInternal"));
								if (DataTypeFunctions.Abs(cDiff) <= 0.01m)
									cInternalAmount = oSessionPosOpenItem.oMember.get_cProp("PayedAmountInternal") + oSessionPosOpenItem.oMember.get_cProp("CashDiscountInternal");
							}
							// The difference is the internal amount at the current rate minus the
							// item's proportional internal value at its invoice rate. Example:
							// SumInvoiced 1000, SumInvoicedInternal 900 and cCurrAmount 500 give a
							// share of 450; with cInternalAmount 470 the total grows by +20.
							cWinLoss = cWinLoss + (cInternalAmount - oRS.get_Item("SumInvoicedInternal").cValue * cCurrAmount / oRS.get_Item("SumInvoiced").cValue);
							// ---------------------------------------------
						}
					}
				}
			}

			// -----------------------------
			// Differenzen unter 1 Cent ignorieren
			// -----------------------------
			if (DataTypeFunctions.Abs(cWinLoss) < new Decimal(0.01))
				cWinLoss = 0;

			// -----------------------------
			// Runden
			// -----------------------------
			cWinLoss = DataTypeFunctions.gcRound(cWinLoss, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

			// Sign handling: a negative booking amount marks a reversal (bFullWay) and flips the
			// sign, and j then flips it again for suppliers. Example: a customer with raw +20 and
			// a booking amount of -50 ends at -20 and goes to CurrLoss. A supplier with raw +20
			// and a positive booking ends at -20 as well.
			if (cWinLoss != 0)
			{
				//Vorzeichen des Kursgewinns/verlustes ändern, falls Wert negativ oder Gutschrift verbucht wird
				//sonst stimmen Vorzeichen der KOSTO nicht (Kursgewinn = Kostenbelastung !!!) 
				if (oSessionPos.oMember.get_cProp("BookingAmount") < 0) bFullWay = true;
				if (bFullWay) cWinLoss = -cWinLoss;
				cWinLoss = cWinLoss * j;

				// A positive result uses the division's CurrWin account and a negative one uses
				// CurrLoss. Unlike the group-account helpers there is no fallback to division 0,
				// and an ID of 0 is reported as a missing fixed account.
				if (cWinLoss > 0)
				{
					// CurrWin Wechselkurs Gewinn
					lContraAccountID = DataMethods.glGetDBValue(
							oClientInfo,
							"ImpersonalAccountID", "tdBookingAccounts",
							"AccountName='CurrWin' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr").ToString());
					if (lContraAccountID == 0)
					{
						sErr = Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursgewinne nicht angegeben.");
						return false;
					}
				}
				else
				{
					// CurrLoss Wechselkurs Verlust
					lContraAccountID = DataMethods.glGetDBValue(
							oClientInfo,
							"ImpersonalAccountID", "tdBookingAccounts",
							"AccountName='CurrLoss' AND DivisionNr=" + oSessionPos.oMember.get_lProp("DivisionNr").ToString());
					if (lContraAccountID == 0)
					{
						sErr = Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursverluste nicht angegeben.");
						return false;
					}
				}

				// eigene Position für Kurswinn/-Verlust
				oJournalPos = new JournalPos();

				// The first position books the personal account against the gain or loss account
				// as type CurrWinDebtCred. The header fields copied here are repeated unchanged
				// for the second and third positions.
				oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID"));
				oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID"));
				oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr"));
				oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinDebtCred);
				oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate"));
				oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod"));
				oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
				oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
				oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
				oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
				oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
				oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
				oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
				oJournalPos.oMember.set_Prop("CurrRate", dRate);

				oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				oJournalPos.oMember.set_Prop("ContraAccountID", lContraAccountID);

				// Only internal amounts carry the difference; the currency amount is set to 0.
				// Normally a gain goes to debit as +cWinLoss and a loss to credit as -cWinLoss,
				// both positive. A reversal keeps the same side but stores a negative amount, e.g.
				// a gain of 20 becomes DebitAmountInternal -20.
				if (bFullWay)
				{
					// ---------------------------------
					// Haben und Soll der Kurswinn/-Verlust umgedreht, da es eine Storno-Buchung ist
					// ---------------------------------
					if (cWinLoss > 0)
					{
						oJournalPos.oMember.set_Prop("DebitAmount", 0);
						oJournalPos.oMember.set_Prop("DebitAmountInternal", -cWinLoss);
					}
					else
					{
						oJournalPos.oMember.set_Prop("CreditAmount", 0);
						oJournalPos.oMember.set_Prop("CreditAmountInternal", cWinLoss);
					}
				}
				else
				{
					// ---------------------------------
					if (cWinLoss > 0)
					{
						oJournalPos.oMember.set_Prop("DebitAmount", 0);
						oJournalPos.oMember.set_Prop("DebitAmountInternal", cWinLoss);
					}
					else
					{
						oJournalPos.oMember.set_Prop("CreditAmount", 0);
						oJournalPos.oMember.set_Prop("CreditAmountInternal", -cWinLoss);
					}
				}

				// The personal account is the customer or supplier found earlier from whichever
				// side had the matching account type.
				if (bIsCustomer)
				{
					// Wechselkursdifferenz auf Kunde
					oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor);
					oJournalPos.oMember.set_Prop("AccountID", lDebitAccount);
				}
				else
				{
					// Wechselkursdifferenz auf Lieferant
					oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor);
					oJournalPos.oMember.set_Prop("AccountID", lCreditAccount);
				}

				if (!oJournalPos.bSave(oClientInfo))
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdiffenz-Konto-Position.");
					return false;
				}

				// Kursgewinn/-verlust-Position in Debitorenbuchhaltung einfügen

				oJournalPos = new JournalPos();

				// The second position books the group account against the same gain or loss
				// account as type CurrWinMain. Its sides and signs match the first position
				// exactly.
				oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID"));
				oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID"));
				oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr"));
				oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinMain);
				oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate"));
				oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod"));
				oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
				oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
				oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
				oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
				oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
				oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
				oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
				oJournalPos.oMember.set_Prop("CurrRate", dRate);

				oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				oJournalPos.oMember.set_Prop("AccountID", lGroupAccountID);

				oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				oJournalPos.oMember.set_Prop("ContraAccountID", lContraAccountID);

				if (bFullWay)
				{
					// ---------------------------------
					// Haben und Soll der Kurswinn/-Verlust umgedreht, da es eine Storno-Buchung ist
					// ---------------------------------
					if (cWinLoss > 0)
					{
						// -------------------------------------
						// Son- oder Haben-Konto ist egal, da es ein Sammelkonto ist
						// -------------------------------------
						oJournalPos.oMember.set_Prop("DebitAmount", 0);
						oJournalPos.oMember.set_Prop("DebitAmountInternal", -cWinLoss);
					}
					else
					{
						oJournalPos.oMember.set_Prop("CreditAmount", 0);
						oJournalPos.oMember.set_Prop("CreditAmountInternal", cWinLoss);
					}
				}
				else
				{
					if (cWinLoss > 0)
					{
						oJournalPos.oMember.set_Prop("DebitAmount", 0);
						oJournalPos.oMember.set_Prop("DebitAmountInternal", cWinLoss);
					}
					else
					{
						oJournalPos.oMember.set_Prop("CreditAmount", 0);
						oJournalPos.oMember.set_Prop("CreditAmountInternal", -cWinLoss);
					}
				}

				if (!oJournalPos.bSave(oClientInfo))
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdifferenz-Sammelkonten-Position.");
					return false;
				}

				// Gegenposition
				oJournalPos = new JournalPos();

				// The third position has the gain or loss account as its account and the personal
				// account as its counter account. Its sides are swapped relative to the first
				// position (a gain goes to credit, a loss to debit), so together they balance.
				oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID"));
				oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID"));
				oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr"));
				oJournalPos.oMember.set_Prop("JournalPosType", (int)wfEnumJournalPosTypes.wfEnumJournalPosTypeCurrWinDebtCred2);
				oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate"));
				oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod"));
				oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
				oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
				oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
				oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
				oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
				oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
				oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
				oJournalPos.oMember.set_Prop("CurrRate", dRate);

				oJournalPos.oMember.set_Prop("AccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
				oJournalPos.oMember.set_Prop("AccountID", lContraAccountID);

				if (bFullWay)
				{
					// ---------------------------------
					// Haben und Soll der Kurswinn/-Verlust umgedreht, da es eine Storno-Buchung ist
					// ---------------------------------
					if (cWinLoss > 0)
					{
						oJournalPos.oMember.set_Prop("CreditAmount", 0);
						oJournalPos.oMember.set_Prop("CreditAmountInternal", -cWinLoss);
					}
					else
					{
						oJournalPos.oMember.set_Prop("DebitAmount", 0);
						oJournalPos.oMember.set_Prop("DebitAmountInternal", cWinLoss);
					}
				}
				else
				{
					if (cWinLoss > 0)
					{
						oJournalPos.oMember.set_Prop("CreditAmount", 0);
						oJournalPos.oMember.set_Prop("CreditAmountInternal", cWinLoss);
					}
					else
					{
						oJournalPos.oMember.set_Prop("DebitAmount", 0);
						oJournalPos.oMember.set_Prop("DebitAmountInternal", -cWinLoss);
					}
				}

				if (bIsCustomer)
				{
					// Wechselkursdifferenz auf Kunde
					oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor);
					oJournalPos.oMember.set_Prop("ContraAccountID", lDebitAccount);
				}
				else
				{
					// Wechselkursdifferenz auf Lieferant
					oJournalPos.oMember.set_Prop("ContraAccountType", (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor);
					oJournalPos.oMember.set_Prop("ContraAccountID", lCreditAccount);
				}

				if (!oJournalPos.bSave(oClientInfo))
				{
					sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Kursdifferenz-Gegen-Position.");
					return false;
				}

				// dritte kost pos für KTO vom gegenktonto
				if (!mbWriteCostJournal(oClientInfo, oSessionPos, oJournalPos, lContraAccountID, 0, 0, ref sErr))
				{
					// oJournalPos still refers to the saved third position when it is passed to
					// mbWriteCostJournal with the gain or loss account. On failure the message
					// joins the translated text, the cost journal's sErr and the client's
					// collected error text.
					sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Kosten-Journalposition.") + StringFunctions.vbCrLf() + sErr + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Resolution order: the customer's group account name for the division, then the one on
		/// the customer record, then its ID in tdGroupAccounts. If that gives 0, the DebGrpAcc
		/// booking account of the division is used, then DebGrpAcc of division 0. The result is 0
		/// when none exists.
		/// </summary>
		static int mlGetCustomerGroupAccountID(ClientInfo oClientInfo, int lCustomerID, int lDivisionNr)
		{
			string sAccount;
			int lValue;

			lValue = 0;

			sAccount = DataMethods.gsGetDBValue(oClientInfo,
				"GroupAccount", "tdCustomerDivisionData",
					"CustomerID=" + lCustomerID.ToString() + " AND DivisionNr=" + lDivisionNr.ToString());
			if (string.IsNullOrEmpty(sAccount))
				sAccount = DataMethods.gsGetDBValue(oClientInfo,
					"GroupAccount", "tdCustomers", "CustomerID=" + lCustomerID.ToString());

			if (sAccount.bIsNotNullOrEmpty())
				lValue = DataMethods.glGetDBValue(oClientInfo,
					"ImpersonalAccountID", "tdGroupAccounts", "GroupAccountName=" + DataTools.gsStr2Sql(sAccount));

			if (lValue == 0)
				lValue = DataMethods.glGetDBValue(oClientInfo,
					"ImpersonalAccountID", "tdBookingAccounts", "AccountName='DebGrpAcc' AND DivisionNr=" + lDivisionNr.ToString());

			if (lValue == 0)
				lValue = DataMethods.glGetDBValue(oClientInfo,
					"ImpersonalAccountID", "tdBookingAccounts", "AccountName='DebGrpAcc' AND DivisionNr=0");

			return lValue;
		}

		/// <summary>
		/// Same chain as the customer lookup, but using supplier tables, tdGroupAccountsS and the
		/// CredGrpAcc booking account, with division 0 again as the last fallback.
		/// </summary>
		static int mlGetSupplierGroupAccountID(ClientInfo oClientInfo, int lSupplierID, int lDivisionNr)
		{
			string sAccount;
			int lValue;

			lValue = 0;

			sAccount = DataMethods.gsGetDBValue(oClientInfo,
				"GroupAccount", "tdSupplierDivisionData",
					"SupplierID=" + lSupplierID.ToString() + " AND DivisionNr=" + lDivisionNr.ToString());
			if (string.IsNullOrEmpty(sAccount))
				sAccount = DataMethods.gsGetDBValue(oClientInfo,
					"GroupAccount", "tdSuppliers", "SupplierID=" + lSupplierID.ToString());

			if (sAccount.bIsNotNullOrEmpty())
				lValue = DataMethods.glGetDBValue(oClientInfo,
					"ImpersonalAccountID", "tdGroupAccountsS", "GroupAccountName=" + DataTools.gsStr2Sql(sAccount));

			if (lValue == 0)
				lValue = DataMethods.glGetDBValue(oClientInfo,
					"ImpersonalAccountID", "tdBookingAccounts", "AccountName='CredGrpAcc' AND DivisionNr=" + lDivisionNr.ToString());

			if (lValue == 0)
				lValue = DataMethods.glGetDBValue(oClientInfo,
					"ImpersonalAccountID", "tdBookingAccounts", "AccountName='CredGrpAcc' AND DivisionNr=0");

			return lValue;
		}


		/// <summary>
		/// Every refusal adds a translated message to oClientInfo.oErrors and returns false. Checks
		/// before the transaction (processed state, locked period, journalized session, source
		/// type, accruals) change nothing. True is returned only after a successful commit.
		/// </summary>
		internal static bool mbUndoBookSessionPos(ClientInfo oClientInfo, SessionPos oPos, int lSourceType)
		{
			int lOpenItemID;
			bool bOK;
			string sErrText = "";
			// lOpenItemID holds the session position's PosID; it is the key for the open item
			// deletions and for the journal, tax and cost rows removed below.
			lOpenItemID = oPos.oMember.get_lProp("PosID");


			// A processed position is blocked only when the general property
			// Accounting_Booking_NoChangeBookings is set for the client's division.
			if (oPos.oMember.get_lProp("PosState") == (int)wfEnumPosStates.wfEnumPosStateProcessed)
			{
				if (GeneralProperties.gbGetGeneralProperty(
				 oClientInfo, "Accounting_Booking_NoChangeBookings", false, oClientInfo.oClientProperties.lDivisionNr, 0))
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Diese Buchung ist bereits endgültig verarbeitet und kann daher nicht verändert werden."));
					return false;
				}
			}

			if (Period.gbPeriodLocked(oClientInfo, oPos.oMember.get_lProp("BookingPeriod")))
			{
				oClientInfo.oErrors.bAdd(StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode $1 ist gesperrt."), "$1", oPos.oMember.get_sProp("BookingPeriod")));
				return false;
			}

			// A session whose IsFixed flag is set has already been journalized and cannot be
			// undone here.
			if (DataMethods.gbGetDBValue(oClientInfo, "IsFixed", "tdBookingSessions", "SessionID=" + oPos.oMember.get_lProp("SessionID").ToString()))
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungssitzung ist bereits journalisiert."));
				return false;
			}

			// The caller's source type must match the position's SessionPosSource; the message
			// names the position's source through its translated SourceDesc.
			if (lSourceType != oPos.oMember.get_lProp("SessionPosSource"))
			{
				string sErrSource;

				sErrSource = DataMethods.gsGetDBValue(
					   oClientInfo,
					   "SourceDesc",
					   "tdBookingSessionPosSourceTypes",
					   "SourceID=" + oPos.oMember.get_lProp("SessionPosSource").ToString());

				sErrSource = Dictionary.gsTranslate(oClientInfo, sErrSource);

				oClientInfo.oErrors.bAdd(StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Die Buchung vom Typ '$1' kann an dieser Stelle nicht rückgängig gemacht werden."),
					"$1", sErrSource));
				return false;
			}

			//rückersetzung bei mehrperiodigen OIs in Abgrenzungen
			string sTabNames, sCondition;
			// Undo is refused when any accrual main position sourced from this session position
			// already has a main or sub session position that exists.
			sTabNames = "tdAdjustmentBookingMainPos mp LEFT JOIN tdAdjustmentBookingSubPos sp ON mp.PosID = sp.MainPosID";
			sTabNames += " LEFT JOIN tdBookingSessionPos mainBP ON mp.MainSessionPosID = mainBP.PosID";
			sTabNames += " LEFT JOIN tdBookingSessionPos subBP ON sp.SubSessionPosID = subBP.PosID";

			sCondition = "(mainBP.PosID IS NOT NULL OR subBP.PosID IS NOT NULL) AND mp.SrcSessionPosID=" + lOpenItemID.ToString();

			if (DataMethods.gbDBExists(oClientInfo, "1", sTabNames, sCondition))
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchung kann nicht rückgängig gemacht werden, da bereits Abgrenzungsbuchungen vorhanden sind."));
				return false;
			}

			// From here on, each checked failure rolls the transaction back before returning
			// false.
			if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Starten der Transaktion"));
				return false;
			}

			DynamicObject oArgs = new DynamicObject();
			oArgs.set_Prop("SessionPos", oPos);

			// Before-event handlers can cancel the undo by setting Exit on oArgs. The transaction
			// is then rolled back and no error message is added here.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "AccountingMain", "UndoBooking", "", oArgs);

			if (oArgs.get_bProp("Exit"))
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}

			// Open items are deleted from debtor, creditor and general accounting in that order.
			// The general call takes no error text, so its failure reports sErrText as left by the
			// earlier calls, or else the generic message.
			bOK = OIDebtAccounting.gbDeleteOpenItem(oClientInfo, lOpenItemID, true, ref sErrText);
			if (!bOK)
			{
				if (sErrText.bIsNotNullOrEmpty())
					oClientInfo.oErrors.bAdd(sErrText);
				else
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen der Offenen Posten"));
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}

			bOK = OICredAccounting.gbDeleteOpenItem(oClientInfo, lOpenItemID, true, ref sErrText);

			if (!bOK)
			{
				if (sErrText.bIsNotNullOrEmpty())
					oClientInfo.oErrors.bAdd(sErrText);
				else
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen der Offenen Posten"));
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}
			bOK = OIAccounting.gbDeleteOpenItem(oClientInfo, lOpenItemID, true);

			if (!bOK)
			{
				if (sErrText.bIsNotNullOrEmpty())
					oClientInfo.oErrors.bAdd(sErrText);
				else
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen der Offenen Posten"));
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}

			// Tax rows are removed before journal positions. Only cost journal rows with
			// BookingSource 0 or 1 and no CostSessionPosID are deleted.
			DataMethods2.glDBDelete(oClientInfo, "tdBookingJournalPosTax", "SessionPosID=" + lOpenItemID.ToString());
			DataMethods2.glDBDelete(oClientInfo, "tdBookingJournalPos", "SessionPosID=" + lOpenItemID.ToString());

			// Kosten-Journal
			DataMethods2.glDBDelete(oClientInfo, "tdBookingJournalCostAcc", "BookingSource IN (0,1) AND ISNULL(CostSessionPosID,0)=0 AND SessionPosID=" + lOpenItemID.ToString());

			// Buchungssitzungsposition
			oPos.oMember.set_Prop("PosStateText", "");
			// The position returns to state New with empty state text, written by bUpdatePosState
			// inside the same transaction.
			oPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateNew);
			oPos.bUpdatePosState(oClientInfo);

			// Commit
			if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
			{
				// If the commit fails, an error is added and a rollback is attempted before
				// returning false.
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Abschließen der Transaktion"));
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}

			return true;
		}

	}
}
