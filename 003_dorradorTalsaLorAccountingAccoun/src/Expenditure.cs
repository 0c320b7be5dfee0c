/*
 * Reads one REE40 detail line into an account code, an account flag, an accounting area and 13
 * slots, each holding a tax key, a foreign net amount and an internal net amount. mGetSplits turns
 * each slot with a non-zero foreign amount into a SessionPosSplit, using the base-class lookups
 * for account and tax key. It relies on mbSetDivision having run first, since those lookups filter
 * by division.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	public class Expenditure : BaseItem
	{
		private string account;
		private string accountFlag;
		/// <summary>
		/// The three arrays are parallel: index i holds the tax key and the two amounts of the same
		/// slot.
		/// </summary>
		private string[] taxKey = new string[13];
		private decimal[] netAmountForeignCurrency = new decimal[13];
		private decimal[] netAmountInternalCurrency = new decimal[13];

		internal bool gbInit(string[] asData)
		{
			// Splitting on the quote character puts every value at an odd index, so
			// `"REE40";"4400"` gives ["", "REE40", ";", "4400", ""]. The last amount is read from
			// index 85, so at least 86 parts are needed.
			if (asData.Length < 86 || asData[1] != "REE40")
				return false;

			id = asData[1];              //ID der Satzart : REE40
			account = asData[3].Trim();
			accountFlag = asData[5];           //Kennzeichen Aufwandskonto/Periodenkonto
			accountingArea = asData[7];          //SNC-Buchungskreis
			taxKey[0] = asData[9].Trim();        //Steuerschlüssel 1
			// A value that fails to parse leaves the amount at 0, and that slot is then skipped in
			// mAddSplit.
			mbParse(asData[11], ref netAmountForeignCurrency[0]);  //Gebuchter Fremdwährungsnettobetrag 1
			mbParse(asData[13], ref netAmountInternalCurrency[0]);  //Interner Wert Fremdwährungseinzelnetto 1
			taxKey[1] = asData[15].Trim();       //Steuerschlüssel 2
			mbParse(asData[17], ref netAmountForeignCurrency[1]);  //Gebuchter Fremdwährungsnettobetrag 2
			mbParse(asData[19], ref netAmountInternalCurrency[1]);  //Interner Wert Fremdwährungseinzelnetto 2
			taxKey[2] = asData[21].Trim();       //Steuerschlüssel 3
			mbParse(asData[23], ref netAmountForeignCurrency[2]);  //Gebuchter Fremdwährungsnettobetrag 3
			mbParse(asData[25], ref netAmountInternalCurrency[2]);  //Interner Wert Fremdwährungseinzelnetto 3
			taxKey[3] = asData[27].Trim();       //Steuerschlüssel 4
			mbParse(asData[29], ref netAmountForeignCurrency[3]);  //Gebuchter Fremdwährungsnettobetrag 4
			mbParse(asData[31], ref netAmountInternalCurrency[3]);  //Interner Wert Fremdwährungseinzelnetto 4
			taxKey[4] = asData[33].Trim();       //Steuerschlüssel 5
			mbParse(asData[35], ref netAmountForeignCurrency[4]);  //Gebuchter Fremdwährungsnettobetrag 5
			mbParse(asData[37], ref netAmountInternalCurrency[4]);  //Interner Wert Fremdwährungseinzelnetto 5
			taxKey[5] = asData[39].Trim();       //Steuerschlüssel 6
			mbParse(asData[41], ref netAmountForeignCurrency[5]);  //Gebuchter Fremdwährungsnettobetrag 6
			mbParse(asData[43], ref netAmountInternalCurrency[5]);  //Interner Wert Fremdwährungseinzelnetto 6
			taxKey[6] = asData[45].Trim();       //Steuerschlüssel 7
			mbParse(asData[47], ref netAmountForeignCurrency[6]);  //Gebuchter Fremdwährungsnettobetrag 7
			mbParse(asData[49], ref netAmountInternalCurrency[6]);  //Interner Wert Fremdwährungseinzelnetto 7
			taxKey[7] = asData[51].Trim();       //Steuerschlüssel 8
			mbParse(asData[53], ref netAmountForeignCurrency[7]);  //Gebuchter Fremdwährungsnettobetrag 8
			mbParse(asData[55], ref netAmountInternalCurrency[7]);  //Interner Wert Fremdwährungseinzelnetto 8
			taxKey[8] = asData[57].Trim();       //Steuerschlüssel 9
			mbParse(asData[59], ref netAmountForeignCurrency[8]);  //Gebuchter Fremdwährungsnettobetrag 9
			mbParse(asData[61], ref netAmountInternalCurrency[8]);  //Interner Wert Fremdwährungseinzelnetto 9
			taxKey[9] = asData[63].Trim();       //Steuerschlüssel 10
			mbParse(asData[65], ref netAmountForeignCurrency[9]);  //Gebuchter Fremdwährungsnettobetrag 10
			mbParse(asData[67], ref netAmountInternalCurrency[9]);  //Interner Wert Fremdwährungseinzelnetto 10
			taxKey[10] = asData[69].Trim();       //Steuerschlüssel 11
			mbParse(asData[71], ref netAmountForeignCurrency[10]);  //Gebuchter Fremdwährungsnettobetrag 11
			mbParse(asData[73], ref netAmountInternalCurrency[10]);  //Interner Wert Fremdwährungseinzelnetto 11
			taxKey[11] = asData[75].Trim();       //Steuerschlüssel 12
			mbParse(asData[77], ref netAmountForeignCurrency[11]);  //Gebuchter Fremdwährungsnettobetrag 12
			mbParse(asData[79], ref netAmountInternalCurrency[11]);  //Interner Wert Fremdwährungseinzelnetto 12
			taxKey[12] = asData[81].Trim();       //Steuerschlüssel 13
			mbParse(asData[83], ref netAmountForeignCurrency[12]);  //Gebuchter Fremdwährungsnettobetrag 13
			mbParse(asData[85], ref netAmountInternalCurrency[12]);  //Interner Wert Fremdwährungseinzelnetto 13
			return true;
		}

		/// <summary>
		/// Walks all 13 slots in order, passing each slot's foreign amount together with its own
		/// tax key.
		/// </summary>
		internal List<SessionPosSplit> mGetSplits(ClientInfo oClientInfo, Dictionary<string, decimal> TaxRates, int lAccountNumberLength, bool bNetto)
		{
			var oSplits = new List<SessionPosSplit>();
			for (int i = 0; i <= 12; i++)
				mAddSplit(oClientInfo, this.netAmountForeignCurrency[i], this.taxKey[i], TaxRates, oSplits, lAccountNumberLength, bNetto);
			return oSplits;
		}

		/// <summary>
		/// A zero amount adds nothing. The account is resolved once per slot with that slot's tax
		/// key, because for short codes the tax code selects the row.
		/// </summary>
		private void mAddSplit(ClientInfo oClientInfo, decimal cAmount, string sTaxKey, Dictionary<string, decimal> TaxRates, List<SessionPosSplit> oSplits, int lAccountNumberLength, bool bNetto)
		{
			if (cAmount != 0)
			{
				SessionPosSplit oSplit = new SessionPosSplit();
				int lAccountID = this.mlGetAccountID(oClientInfo, this.account, lAccountNumberLength, sTaxKey);
				oSplit.oMember.set_Prop("AccountID", lAccountID);
				oSplit.bInitCostAcc(oClientInfo);
				int lTax = this.mlGetTax(oClientInfo, sTaxKey);
				// When no tax key is mapped, the split's default tax key is applied instead.
				if (lTax == 0)
					oSplit.bInitTaxKey(oClientInfo);
				else
					oSplit.oMember.set_Prop("TaxKey", lTax);
				decimal cTax;
				decimal rate;
				// A rate found in the dictionary under the raw tax-key string is used directly, so
				// 100 at 0.19 gives 19. Otherwise the tax is computed from the mapped key.
				if (TaxRates.TryGetValue(sTaxKey, out rate))
					cTax = cAmount * rate;
				else
					cTax = Sys.Main.Tax.gcGetTaxValue2(oClientInfo, lTax, cAmount, true);
				// Math.Round rounds midpoints to even by default, so 0.125 becomes 0.12.
				cTax = Math.Round(cTax, 2);
				// With net booking, an amount of 100 at 19 tax is booked as 100; otherwise it is
				// booked as 119. TaxAmount is 19 in both cases.
				if (bNetto)
				{
					oSplit.oMember.set_Prop("BookingAmount", cAmount);
				}
				else
				{
					oSplit.oMember.set_Prop("BookingAmount", cAmount + cTax);
				}
				oSplit.oMember.set_Prop("TaxAmount", cTax);
				oSplits.Add(oSplit);
			}
		}
	}
}
