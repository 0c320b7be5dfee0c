/*
 * Posts cash discount for a session position that settles open items, but only when its open item
 * type is 2 or Expense. The account types on the position decide whether the party is a customer
 * or a supplier, and which side it is on. For each assigned open item with a nonzero discount, a
 * split by tax key is fetched. Each split gets, in order: a net discount entry with cost journal,
 * a tax record and tax entry, reverse-charge records when the supplier's tax key calculates
 * gross-on, a gross entry on the party account, and an entry on the group account. The first
 * failed lookup or save returns FALSE with a translated message in sErr; positions saved before
 * that point are not removed here.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.Accounting.Main
{
	public partial class BookingMain
	{
		/// <summary>
		/// Returns TRUE when all splits were posted or nothing applied, and FALSE with sErr set on
		/// the first failure. Every journal position it creates copies the same header fields from
		/// oSessionPos (journal, session position, division, dates, texts, document numbers,
		/// currency and rate) and sets OpenItemID.
		/// </summary>
		private static bool mbWriteCashDiscountItems(ClientInfo oClientInfo, SessionPos oSessionPos, ref string sErr)
		{
			// Any open item type other than 2 or Expense counts as success without writing
			// anything.
			if (oSessionPos.oMember.get_lProp("OpenItemType", 0) != 2 && (!(oSessionPos.oMember.get_lProp("OpenItemType", 0)==(int)wfEnumOpenItemTypes.wfEnumOpenItemTypeExpense)))
			{
				// nothing to do
				return Functions.TRUE;
			}

			JournalPos oJournalPos;
			JournalPosTax oJournalPosTax;

		  // Set only when a split has a nonzero tax key; the check before saving compares it
		  // against 0 to detect a missing default tax account.
		  int lTaxAccount = 0;
			int lCashDiscountAccount;
			string sTemp;

			// bIsDebitAccount controls the sign flip of all split amounts. It is true when a
			// customer sits on the debit side, or when a supplier sits on the credit side.
			bool bIsCustomer = Functions.FALSE;
			bool bIsSupplier = Functions.FALSE;
			bool bIsDebitAccount = Functions.FALSE;
			decimal cCashDiscount, cTaxValue, cCashDiscountInternal, cTaxValueInternal;

			// Despite the names, lDebitAccountID holds the customer account and lCreditAccountID
			// holds the supplier account, whichever side of the session position they came from.
			int lDebitAccountID = 0; // Debit account for debit entry
			int lCreditAccountID = 0; // Credit account for credit entry
			// Holds OpenItemPosID of the current open item and is written as OpenItemID on every
			// position booked for it.
			int lOpenItemAccountID;
			// Only the group account matching the party type is looked up; the other stays 0 and
			// is not used.
			int lCustomerGroupAccountID = 0;
			int lSupplierGroupAccountID = 0;
			int lTaxKey;
			int lTaxCalculation;
			int lReverseChargeAccount = 0;

			// Receives the per-tax-key split of one open item's discount; it is replaced for each
			// open item.
			Collection colOpenItems = new Collection();
			CashDiscountSplit oCashDiscountSplit;
			// True for Expense open items, and swaps debit and credit on every entry below. For a
			// customer, the net discount normally goes to debit; with this flag it goes to credit.
			bool bDebcred = Functions.FALSE;

			// set values depending on account type
			if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor || oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
			{
				// customer
				bIsCustomer = Functions.TRUE;
				// If both sides are customer accounts, the debit side wins and the amounts are
				// sign-flipped.
				if (oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor)
				{
					lDebitAccountID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
					bIsDebitAccount = Functions.TRUE;
				}
				else
				{
					// The customer is on the credit side here, so amounts keep their sign.
					lDebitAccountID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
				}

				// Looked up once per session position and reused for the group-account entry of
				// every split.
				lCustomerGroupAccountID = mlGetCustomerGroupAccountID(oClientInfo, lDebitAccountID, oSessionPos.oMember.get_lProp("DivisionNr", 0));				
			}
			else if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor || oSessionPos.oMember.get_lProp("DebitAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
			{
				// supplier
				if (oSessionPos.oMember.get_lProp("CreditAccountType", 0) == (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor)
				{
					lCreditAccountID = oSessionPos.oMember.get_lProp("CreditAccount", 0);
					// The supplier on the credit side triggers the sign flip, mirroring the
					// customer on the debit side.
					bIsDebitAccount = Functions.TRUE;
				}
				else
				{
					// The supplier is on the debit side here, so amounts keep their sign.
					lCreditAccountID = oSessionPos.oMember.get_lProp("DebitAccount", 0);
				}

				// Looked up once and reused for the supplier group-account entry of every split.
				lSupplierGroupAccountID = mlGetSupplierGroupAccountID(oClientInfo, lCreditAccountID, oSessionPos.oMember.get_lProp("DivisionNr", 0));				
			}
			else
			{
				// Neither side is a customer or supplier account, so no party exists to post the
				// discount against.
				sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Steuerart für Skonto-Buchung.");
				return Functions.FALSE;
			}

			// Checked separately from the guard above: type 2 passes that guard but leaves
			// bDebcred false.
			if (oSessionPos.oMember.get_lProp("OpenItemType", 0) == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeExpense)
			{
				bDebcred = Functions.TRUE;
			}

			// loop over all assigned open items
			foreach (SessionPosOpenItem oSessionPosOpenItem in oSessionPos.oOpenItems)
			{
				// book discount
				if (oSessionPosOpenItem.oMember.get_cProp("CashDiscount", 0M) != 0)
				{
					// Open items with a zero CashDiscount are skipped entirely, so they produce no
					// positions and no error.
					lOpenItemAccountID = oSessionPosOpenItem.oMember.get_lProp("OpenItemPosID", 0);

					// Get cash discount tax
					if (Functions.bIsTrue(bIsCustomer))
					{
						// Passes both the transaction-currency and internal-currency discount
						// amounts; each returned split carries its own tax key, amounts, cost
						// center and cost objective.
						colOpenItems = BasicFunctions.mcolGetCashDiscountSplitCust(oClientInfo, oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber"),
							lDebitAccountID, oSessionPosOpenItem.oMember.get_cProp("CashDiscount", 0M), oSessionPosOpenItem.oMember.get_cProp("CashDiscountInternal", 0M));
					}
					else
					{
						colOpenItems = BasicFunctions.mcolGetCashDiscountSplitSupp(oClientInfo, oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber"),
							lCreditAccountID, oSessionPosOpenItem.oMember.get_cProp("CashDiscount", 0M), oSessionPosOpenItem.oMember.get_cProp("CashDiscountInternal", 0M));
					}

					// An empty split means no tax key could be found for the open item, and that
					// stops the whole method; $1 in the message becomes the open item number.
					if (colOpenItems.Count() < 1)
					{
						sErr = Dictionary.gsTranslate(oClientInfo, "Steuercode des Offenen Posten $1 für Skonto-Verbuchung konnte nicht ermittelt werden.");
						sErr = StringFunctions.Replace(sErr, "$1", oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber"), true);
						return Functions.FALSE;
					}

					// Each split is posted independently with its own accounts and amounts. A
					// failure in a later split does not undo earlier splits.
					foreach (CashDiscountSplit oLoopVar_oCashDiscountSplit in colOpenItems)
					{
						oCashDiscountSplit = oLoopVar_oCashDiscountSplit;
						lTaxKey = oCashDiscountSplit.lTaxKey;
						// Reset per split and only set in the supplier branch. As a result,
						// customer splits never take the reverse-charge path further down.
						lTaxCalculation = 0;

						if (Functions.bIsTrue(bIsCustomer))
						{
							// find relevant accounts
							if (lTaxKey != 0)
							{
								// The sales default tax account is used for customers; with tax
								// key 0 no lookup happens.
								lTaxAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATAuto, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate"));
							}

							// find relevant accounts
							lCashDiscountAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesCashDiscount, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate"));
						}
						else
						{
							// find relevant accounts
							if (lTaxKey != 0)
							{
								lTaxAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseVATAuto, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate"));
							}

							// find relevant accounts
							lCashDiscountAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypePurchaseCashDiscount, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate"));
							// For suppliers, the tax key's calculation mode is read. Gross-on
							// additionally needs the sales tax account as the reverse-charge
							// counter account.
							lTaxCalculation = Tax.glGetTaxCalculation(oClientInfo, lTaxKey);
							if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn)
							{
								// The sales VAT account is looked up here even though the party is
								// a supplier; it becomes the counter side of the reverse-charge
								// entries.
								lReverseChargeAccount = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.wfEnumDefaultAccountTypeSalesVATAuto, lTaxKey, oSessionPos.oMember.get_lProp("DivisionNr", 0), oSessionPos.oMember.get_dtProp("BookingDate"));
							}
						}

						// Split amounts are taken as given; tax is then derived from them, so the
						// split amounts are gross.
						cCashDiscount = oCashDiscountSplit.cCashDiscount;
						cCashDiscountInternal = oCashDiscountSplit.cCashDiscountInternal;

						// Calc cash discount tax
						cTaxValue = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cCashDiscount);
						// The internal tax is computed from the internal amount, not converted
						// from cTaxValue, and is rounded with the internal currency unit on the
						// next lines.
						cTaxValueInternal = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cCashDiscountInternal);

						// Round
						cTaxValue = Currencies.gcCurrRound(oClientInfo, cTaxValue, oSessionPos.oMember.get_sProp("CurrUnit", ""));
						// Rounding comes before the sign flip and before the net is derived, so
						// net plus tax always equals the split amount exactly.
						cTaxValueInternal = Currencies.gcCurrRound(oClientInfo, cTaxValueInternal, Currencies.gsCurrUnitInternal(oClientInfo, -1));

						// reverse sign
						if (bIsDebitAccount)
						{
							// The flip covers all four amounts together. Example: a split of
							// 119.00 with tax 19.00 becomes -119.00 and -19.00, and the net entry
							// is then -100.00.
							cCashDiscount = -cCashDiscount;
							cCashDiscountInternal = -cCashDiscountInternal;
							cTaxValue = -cTaxValue;
							cTaxValueInternal = -cTaxValueInternal;
						}

						// A missing tax account is fatal only when it would actually be booked:
						// the tax is nonzero or reverse charge applies. With a zero tax under a
						// normal key, no tax entry needs it.
						if ((lTaxKey != 0) && (lTaxAccount == 0) && (cTaxValue != 0 || lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn))
						{
							sTemp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
							sTemp = StringFunctions.Replace(sTemp, "$1", lTaxKey.ToString(), true);
							sErr = sTemp;
							return Functions.FALSE;
						}
						// A discount account is required for every split, including tax key 0.
						if (lCashDiscountAccount == 0)
						{
							sTemp = Dictionary.gsTranslate(oClientInfo, "Das Standard-Skontokonto für Steuerschlüssel $1 konnte nicht ermittelt werden.");
							sTemp = StringFunctions.Replace(sTemp, "$1", lTaxKey.ToString(), true);
							sErr = sTemp;
							return Functions.FALSE;
						}
						// Only gross-on supplier splits need the reverse-charge account. For other
						// splits, lTaxCalculation is 0 and this check is skipped.
						if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn && lReverseChargeAccount == 0)
						{
							sTemp = Dictionary.gsTranslate(oClientInfo, "Das Standardsteuerkonto USt. für Steuerschlüssel $1 konnte nicht ermittelt werden.");
							sTemp = StringFunctions.Replace(sTemp, "$1", lTaxKey.ToString(), true);
							sErr = sTemp;
							return Functions.FALSE;
						}

						// cash discount 
						oJournalPos = new JournalPos();

						oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
						oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
						oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
						// This first entry books the net discount (split minus tax) on the
						// impersonal discount account, with the customer or supplier as contra
						// account.
						oJournalPos.oMember.set_Prop("JournalPosType", wfEnumJournalPosTypes.wfEnumJournalPosTypeCashDiscountMain);
						oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0)));
						oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
						oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
						oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
						oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
						oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
						oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
						oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
						oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
						oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
						oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
						// This is the default discount account found for this split's tax key,
						// division and booking date.
						oJournalPos.oMember.set_Prop("AccountID", lCashDiscountAccount);
						oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemAccountID);

						// Customer net goes to debit and supplier net goes to credit; the Expense
						// type swaps both. The gross entry further down always takes the opposite
						// side.
						if (Functions.bIsTrue(bIsCustomer))
						{
							if (bDebcred == Functions.TRUE)
							{
								// Example without the sign flip: a split of 119.00 and tax of
								// 19.00 puts 100.00 here.
								oJournalPos.oMember.set_Prop("CreditAmount", cCashDiscount - cTaxValue);
								oJournalPos.oMember.set_Prop("CreditAmountInternal", cCashDiscountInternal - cTaxValueInternal);
							}
							else
							{
								oJournalPos.oMember.set_Prop("DebitAmount", cCashDiscount - cTaxValue);
								oJournalPos.oMember.set_Prop("DebitAmountInternal", cCashDiscountInternal - cTaxValueInternal);
							}
							oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
							oJournalPos.oMember.set_Prop("ContraAccountID", lDebitAccountID);
						}
						else
						{
							if (bDebcred == Functions.TRUE)
							{
								oJournalPos.oMember.set_Prop("DebitAmount", cCashDiscount - cTaxValue);
								oJournalPos.oMember.set_Prop("DebitAmountInternal", cCashDiscountInternal - cTaxValueInternal);
							}
							else
							{
								oJournalPos.oMember.set_Prop("CreditAmount", cCashDiscount - cTaxValue);
								oJournalPos.oMember.set_Prop("CreditAmountInternal", cCashDiscountInternal - cTaxValueInternal);
							}
							oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
							oJournalPos.oMember.set_Prop("ContraAccountID", lCreditAccountID);
						}

						// Must be saved before the tax record below, because that record reads
						// PosID from this position.
						if (!oJournalPos.bSave(oClientInfo))
						{
							sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Position.");
							return Functions.FALSE;
						}

						// The cost journal uses the saved net position and the split's cost center
						// and cost objective. Its own sErr is kept and embedded in the combined
						// message.
						if (!Functions.bIsTrue(mbWriteCostJournal(oClientInfo, oSessionPos, oJournalPos, lCashDiscountAccount, oCashDiscountSplit.lCostCenter, oCashDiscountSplit.lCostObjective, ref sErr)))
						{
							// The combined message is the translated header, then the cost
							// journal's message, then the client's collected error text, each on
							// its own line.
							sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Kosten-Journalposition.") + StringFunctions.vbCrLf() + sErr + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
							return Functions.FALSE;
						}

						// write tax item
						if (!(cTaxValue == 0 && lTaxKey <= 0))
						{
							// The tax record is skipped only when the tax is zero and the tax key
							// is 0 or negative. A zero tax under a positive key still gets a
							// record.
							oJournalPosTax = new JournalPosTax();

							// Links the record to the net discount position saved above, through
							// the PosID read from that saved position.
							oJournalPosTax.oMember.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
							oJournalPosTax.oMember.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
							oJournalPosTax.oMember.set_Prop("SplitPosID", 0);
							// The tax type is Sales for customers and Purchase for suppliers.
							oJournalPosTax.oMember.set_Prop("TaxType", Functions.mlIIf(Functions.bIsTrue(bIsCustomer), wfEnumTaxTypes.wfEnumTaxTypeSales, wfEnumTaxTypes.wfEnumTaxTypePurchase));
							oJournalPosTax.oMember.set_Prop("TaxKey", lTaxKey);
							// All tax record amounts carry the opposite sign of the journal
							// amounts. Example: tax 19.00 and split 119.00 give -19.00, net
							// -100.00 and gross -119.00.
							oJournalPosTax.oMember.set_Prop("TaxAmount", -cTaxValue);
							oJournalPosTax.oMember.set_Prop("TaxAmountInternal", -cTaxValueInternal);
							oJournalPosTax.oMember.set_Prop("NetAmount", -(cCashDiscount - cTaxValue));
							oJournalPosTax.oMember.set_Prop("NetAmountInternal", -(cCashDiscountInternal - cTaxValueInternal));
							oJournalPosTax.oMember.set_Prop("GrossAmount", -cCashDiscount);
							oJournalPosTax.oMember.set_Prop("GrossAmountInternal", -cCashDiscountInternal);
							// SkontoLink marks this tax record as belonging to a cash discount
							// posting.
							oJournalPosTax.oMember.set_Prop("PosFlags", JournalPosTax.JournalPosTaxFlags.SkontoLink);

							if (!oJournalPosTax.bSave(oClientInfo))
							{
								sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Journalposition.");
								return Functions.FALSE;
							}

							// tax booking if there is a tax value
							if (cTaxValue != 0)
							{
								// A separate tax entry is only booked when tax was actually
								// computed. It lands on the same side as the net entry, so net
								// plus tax balances the gross entry.
								oJournalPos = new JournalPos();

								oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
								oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
								oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
								oJournalPos.oMember.set_Prop("JournalPosType", wfEnumJournalPosTypes.wfEnumJournalPosTypeCashDiscountTax);
								oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0)));
								oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
								oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
								oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
								oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
								oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
								oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
								oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
								oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
								oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
								oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
								// This is the default tax account looked up earlier for this
								// split's key; the checks above made sure it is nonzero whenever
								// cTaxValue is nonzero.
								oJournalPos.oMember.set_Prop("AccountID", lTaxAccount);
								oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemAccountID);

								// The side logic is the same as for the net discount entry: the
								// customer's normal side is debit, the supplier's is credit, and
								// Expense swaps them.
								if (Functions.bIsTrue(bIsCustomer))
								{
									if (bDebcred == Functions.TRUE)
									{
										oJournalPos.oMember.set_Prop("CreditAmount", cTaxValue);
										oJournalPos.oMember.set_Prop("CreditAmountInternal", cTaxValueInternal);
									}
									else
									{
										oJournalPos.oMember.set_Prop("DebitAmount", cTaxValue);
										oJournalPos.oMember.set_Prop("DebitAmountInternal", cTaxValueInternal);
									}
									oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
									oJournalPos.oMember.set_Prop("ContraAccountID", lDebitAccountID);
								}
								else
								{
									if (bDebcred == Functions.TRUE)
									{
										oJournalPos.oMember.set_Prop("DebitAmount", cTaxValue);
										oJournalPos.oMember.set_Prop("DebitAmountInternal", cTaxValueInternal);
									}
									else
									{
										oJournalPos.oMember.set_Prop("CreditAmount", cTaxValue);
										oJournalPos.oMember.set_Prop("CreditAmountInternal", cTaxValueInternal);
									}
									oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
									oJournalPos.oMember.set_Prop("ContraAccountID", lCreditAccountID);
								}

								if (!oJournalPos.bSave(oClientInfo))
								{
									sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Position.");
									return Functions.FALSE;
								}
							}
						}

						//reverse charge booking
						if (lTaxCalculation == (int)Tax.wfEnumTaxCalculations.taxCalcGrossOn)
						{
							// Reached only for supplier splits with a gross-on tax key. The two
							// extra true arguments make the call compute a different tax figure
							// from the same discount amount than the call used for cTaxValue.
							decimal cTaxNet = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cCashDiscount, true, true);
							decimal cTaxNetInternal = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cCashDiscountInternal, true, true);

							// Round
							cTaxNet = Currencies.gcCurrRound(oClientInfo, cTaxNet, oSessionPos.oMember.get_sProp("CurrUnit"));
							// Rounded like cTaxValue: the transaction currency for cTaxNet, the
							// internal currency for the internal value.
							cTaxNetInternal = Currencies.gcCurrRound(oClientInfo, cTaxNetInternal, Currencies.gsCurrUnitInternal(oClientInfo, -1));

							// reverse sign
							if (bIsDebitAccount)
							{
								// Uses the same sign rule as the split amounts, so reverse-charge
								// figures follow the open item's side.
								cTaxNet = -cTaxNet;
								cTaxNetInternal = -cTaxNetInternal;
							}

							// rc-tax booking
							oJournalPosTax = new JournalPosTax();

							// Links to the most recently saved JournalPos: the tax entry if
							// cTaxValue was nonzero, otherwise the net discount entry.
							oJournalPosTax.oMember.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
							oJournalPosTax.oMember.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
							oJournalPosTax.oMember.set_Prop("SplitPosID", 0);
							// The reverse-charge tax appears twice: once as Sales with positive
							// amounts, once as Purchase with negated amounts. Example: a discount
							// of 100.00 with cTaxNet 19.00 gives a Sales record with gross 119.00
							// and a Purchase record with -100.00, -19.00 and -119.00.
							oJournalPosTax.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypeSales);
							oJournalPosTax.oMember.set_Prop("TaxKey", lTaxKey);
							oJournalPosTax.oMember.set_Prop("TaxAmount", cTaxNet);
							oJournalPosTax.oMember.set_Prop("TaxAmountInternal", cTaxNetInternal);
							oJournalPosTax.oMember.set_Prop("NetAmount", cCashDiscount);
							oJournalPosTax.oMember.set_Prop("NetAmountInternal", cCashDiscountInternal);
							oJournalPosTax.oMember.set_Prop("GrossAmount", cCashDiscount + cTaxNet);
							oJournalPosTax.oMember.set_Prop("GrossAmountInternal", cCashDiscountInternal + cTaxNetInternal);
							oJournalPosTax.oMember.set_Prop("PosFlags", JournalPosTax.JournalPosTaxFlags.SkontoLink);

							if (!oJournalPosTax.bSave(oClientInfo))
							{
								sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Journalposition.");
								return Functions.FALSE;
							}

							//rc-tax reverse booking
							oJournalPosTax = new JournalPosTax();

							// Same link target as the Sales record above, since no JournalPos has
							// been saved in between.
							oJournalPosTax.oMember.set_Prop("JournalPosID", oJournalPos.oMember.get_lProp("PosID", 0));
							oJournalPosTax.oMember.set_Prop("SessionPosID", oJournalPos.oMember.get_lProp("SessionPosID", 0));
							oJournalPosTax.oMember.set_Prop("SplitPosID", 0);
							// Mirrors the Sales record exactly with negated net, tax and gross.
							oJournalPosTax.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypePurchase);
							oJournalPosTax.oMember.set_Prop("TaxKey", lTaxKey);
							oJournalPosTax.oMember.set_Prop("TaxAmount", -cTaxNet);
							oJournalPosTax.oMember.set_Prop("TaxAmountInternal", -cTaxNetInternal);
							oJournalPosTax.oMember.set_Prop("NetAmount", -cCashDiscount);
							oJournalPosTax.oMember.set_Prop("NetAmountInternal", -cCashDiscountInternal);
							oJournalPosTax.oMember.set_Prop("GrossAmount", -cCashDiscount - cTaxNet);
							oJournalPosTax.oMember.set_Prop("GrossAmountInternal", -cCashDiscountInternal - cTaxNetInternal);
							oJournalPosTax.oMember.set_Prop("PosFlags", JournalPosTax.JournalPosTaxFlags.SkontoLink);

							if (!oJournalPosTax.bSave(oClientInfo))
							{
								sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Journalposition.");
								return Functions.FALSE;
							}

							//rc-tax booking
							oJournalPos = new JournalPos();

							// The following two ledger entries move cTaxNet between the tax
							// account and the reverse-charge account. They are saved after both
							// tax records, which therefore cannot link to them.
							oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
							oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
							oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
							// Credits the tax account with cTaxNet, with the reverse-charge
							// account as contra. The amount is fixed on credit and ignores the
							// Expense swap.
							oJournalPos.oMember.set_Prop("JournalPosType", wfEnumJournalPosTypes.wfEnumJournalPosTypeCashDiscountEUTax);
							oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0)));
							oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
							oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
							oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
							oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
							oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
							oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
							oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
							oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
							oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
							oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
							oJournalPos.oMember.set_Prop("AccountID", lTaxAccount);
							// A negative cTaxNet, caused by the sign flip, is written as a
							// negative credit rather than moved to debit.
							oJournalPos.oMember.set_Prop("CreditAmount", cTaxNet);
							oJournalPos.oMember.set_Prop("CreditAmountInternal", cTaxNetInternal);
							oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
							oJournalPos.oMember.set_Prop("ContraAccountID", lReverseChargeAccount);
							oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemAccountID);

							if (!oJournalPos.bSave(oClientInfo))
							{
								sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Position.");
								return Functions.FALSE;
							}

							//rc-tax reverse booking
							oJournalPos = new JournalPos();

							// This counter entry debits the reverse-charge account with the same
							// cTaxNet against the tax account, so the two entries balance.
							oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
							oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
							oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
							oJournalPos.oMember.set_Prop("JournalPosType", wfEnumJournalPosTypes.wfEnumJournalPosTypeCashDiscountEUTax2);
							oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0)));
							oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
							oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
							oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
							oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
							oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
							oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
							oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
							oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
							oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
							oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
							// The accounts are swapped relative to the previous entry, with the
							// same amount on the debit side.
							oJournalPos.oMember.set_Prop("AccountID", lReverseChargeAccount);
							oJournalPos.oMember.set_Prop("DebitAmount", cTaxNet);
							oJournalPos.oMember.set_Prop("DebitAmountInternal", cTaxNetInternal);
							oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
							oJournalPos.oMember.set_Prop("ContraAccountID", lTaxAccount);
							oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemAccountID);

							if (!oJournalPos.bSave(oClientInfo))
							{
								sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Steuer-Position.");
								return Functions.FALSE;
							}
						}

						// cash discount gross booking
						oJournalPos = new JournalPos();

						// The gross entry books the full split amount on the customer or supplier
						// account against the discount account, on the side opposite the net and
						// tax entries.
						oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
						oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
						oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
						oJournalPos.oMember.set_Prop("JournalPosType", wfEnumJournalPosTypes.wfEnumJournalPosTypeCashDiscountDebtCred);
						oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0)));
						oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
						oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
						oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
						oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
						oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
						oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
						oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
						oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
						oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));

						// The party account and type come from the branch chosen at the start: the
						// debitor for customers, the creditor for suppliers.
						if (Functions.bIsTrue(bIsCustomer))
						{
							oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeDebitor);
							oJournalPos.oMember.set_Prop("AccountID", lDebitAccountID);
							oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
							oJournalPos.oMember.set_Prop("ContraAccountID", lCashDiscountAccount);
						}
						else
						{
							oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeCreditor);
							oJournalPos.oMember.set_Prop("AccountID", lCreditAccountID);
							oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
							oJournalPos.oMember.set_Prop("ContraAccountID", lCashDiscountAccount);
						}
						// The tax key and amount are repeated on the gross entry; the internal tax
						// amount goes alongside.
						oJournalPos.oMember.set_Prop("TaxKey", lTaxKey);
						oJournalPos.oMember.set_Prop("TaxAmount", cTaxValue);
						oJournalPos.oMember.set_Prop("TaxAmountInternal", cTaxValueInternal);
						oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemAccountID);

						// Customer gross goes to credit and supplier gross to debit, with Expense
						// swapping them. Example: 119.00 credited here balances 100.00 net plus
						// 19.00 tax debited above.
						if (Functions.bIsTrue(bIsCustomer))
						{
							if (bDebcred == Functions.TRUE)
							{
								oJournalPos.oMember.set_Prop("DebitAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("DebitAmountInternal", cCashDiscountInternal);
							}
							else
							{
								oJournalPos.oMember.set_Prop("CreditAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("CreditAmountInternal", cCashDiscountInternal);
							}
							oJournalPos.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypeSales);
						}
						else
						{
							if (bDebcred == Functions.TRUE)
							{
								oJournalPos.oMember.set_Prop("CreditAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("CreditAmountInternal", cCashDiscountInternal);
							}
							else
							{
								oJournalPos.oMember.set_Prop("DebitAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("DebitAmountInternal", cCashDiscountInternal);
							}
							oJournalPos.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypePurchase);
						}

						// This is the last entry that depends only on the split; a failure here
						// leaves the net, tax and reverse-charge positions already saved.
						if (!oJournalPos.bSave(oClientInfo))
						{
							sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Brutto-Position.");
							return Functions.FALSE;
						}

						// prepare journal position for use in cash discount for customergroup
						oJournalPos = new JournalPos();

						// The group-account entry repeats the full discount on the customer or
						// supplier group account, found once before the loop, against the discount
						// account.
						oJournalPos.oMember.set_Prop("JournalID", oSessionPos.oMember.get_lProp("JournalID", 0));
						oJournalPos.oMember.set_Prop("SessionPosID", oSessionPos.oMember.get_lProp("PosID", 0));
						oJournalPos.oMember.set_Prop("DivisionNr", oSessionPos.oMember.get_lProp("DivisionNr", 0));
						// Its type, CashDiscountMainDebtCred, sets it apart from the gross entry
						// on the party account.
						oJournalPos.oMember.set_Prop("JournalPosType", wfEnumJournalPosTypes.wfEnumJournalPosTypeCashDiscountMainDebtCred);
						oJournalPos.oMember.set_Prop("BookingDate", oSessionPos.oMember.get_dtProp("BookingDate", new DateTime(0)));
						oJournalPos.oMember.set_Prop("BookingPeriod", oSessionPos.oMember.get_lProp("BookingPeriod", 0));
						oJournalPos.oMember.set_Prop("BookingText", oSessionPos.oMember.get_sProp("BookingText"));
						oJournalPos.oMember.set_Prop("BookingMemo", oSessionPos.oMember.get_sProp("BookingMemo"));
						oJournalPos.oMember.set_Prop("DocumentDate", oSessionPos.oMember.get_dtProp("DocumentDate"));
						oJournalPos.oMember.set_Prop("DocumentNumber", oSessionPos.oMember.get_sProp("DocumentNumber"));
						oJournalPos.oMember.set_Prop("DocumentNumber2", oSessionPos.oMember.get_sProp("DocumentNumber2"));
						oJournalPos.oMember.set_Prop("EUTriangularTrade", oSessionPos.oMember.get_sProp("EUTriangularTrade"));
						oJournalPos.oMember.set_Prop("CurrUnit", oSessionPos.oMember.get_sProp("CurrUnit"));
						oJournalPos.oMember.set_Prop("CurrRate", oSessionPos.oMember.get_dProp("CurrRate", 0.0));
						oJournalPos.oMember.set_Prop("AccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);

						// The group entry always lands on the same side as the gross entry for the
						// same party type and Expense flag.
						if (!Functions.bIsTrue(bIsCustomer))
						{
							// supplier group account
							oJournalPos.oMember.set_Prop("AccountID", lSupplierGroupAccountID);
							// A supplier without Expense debits the group account; with Expense it
							// credits it.
							if (bDebcred == Functions.TRUE)
							{
								oJournalPos.oMember.set_Prop("CreditAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("CreditAmountInternal", cCashDiscountInternal);
							}
							else
							{
								oJournalPos.oMember.set_Prop("DebitAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("DebitAmountInternal", cCashDiscountInternal);
							}
						}
						else
						{
							// customer group account
							oJournalPos.oMember.set_Prop("AccountID", lCustomerGroupAccountID);
							// A customer without Expense credits the group account; with Expense
							// it debits it.
							if (bDebcred == Functions.TRUE)
							{
								oJournalPos.oMember.set_Prop("DebitAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("DebitAmountInternal", cCashDiscountInternal);
							}
							else
							{
								oJournalPos.oMember.set_Prop("CreditAmount", cCashDiscount);
								oJournalPos.oMember.set_Prop("CreditAmountInternal", cCashDiscountInternal);
							}
						}

						// The contra account is the discount account for both party types. The tax
						// key and amount match the gross entry.
						oJournalPos.oMember.set_Prop("ContraAccountType", wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
						oJournalPos.oMember.set_Prop("ContraAccountID", lCashDiscountAccount);
						oJournalPos.oMember.set_Prop("TaxKey", lTaxKey);
						oJournalPos.oMember.set_Prop("TaxAmount", cTaxValue);
						oJournalPos.oMember.set_Prop("TaxAmountInternal", cTaxValueInternal);
						oJournalPos.oMember.set_Prop("OpenItemID", lOpenItemAccountID);

						if (Functions.bIsTrue(bIsCustomer))
						{
							oJournalPos.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypeSales);
						}
						else
						{
							oJournalPos.oMember.set_Prop("TaxType", wfEnumTaxTypes.wfEnumTaxTypePurchase);
						}

						// A failure in any later split still leaves this split's entries saved.
						if (!oJournalPos.bSave(oClientInfo))
						{
							sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbuchen der Skonto-Sammelkonten-Position.");
							return Functions.FALSE;
						}
					}
				}
			}
			// Reached when every open item with a discount has had all its splits posted; an empty
			// oOpenItems also returns TRUE.
			return Functions.TRUE;
		}
	}
}
