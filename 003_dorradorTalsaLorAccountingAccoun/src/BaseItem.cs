/*
 * Shared base for the records parsed from an import line, holding the record-type code, the
 * accounting-area code and the division ID resolved from it. mbSetDivision must run before
 * mlGetTax or mlGetAccountID, because both put mlDivisionId into their queries. The parse helpers
 * write straight into the caller's fields and return whether parsing succeeded. mlGetAccountID
 * finds or creates a revenue/expenditure code row and resolves its linked account, falling back to
 * the impersonal-account table and saving any account it finds back onto the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	public abstract class BaseItem
	{
		/// <summary>
		/// Record-type code; mlGetAccountID compares it with "REE40" to choose which account column
		/// to read.
		/// </summary>
		internal string id;
		/// <summary>
		/// Matched against the Code column of tdSNCDivisions to resolve mlDivisionId.
		/// </summary>
		internal string accountingArea;
		internal int mlDivisionId;

		public int DivisionId => mlDivisionId;

		/// <summary>
		/// An empty area code sets the division to 0 without a query. Either way, a 0 division adds
		/// the translated error and returns false, and Import then stops the whole file.
		/// </summary>
		internal bool mbSetDivision(ClientInfo oClientInfo)
		{
			if(string.IsNullOrEmpty(accountingArea))
				mlDivisionId = 0;
			else
				mlDivisionId = DataMethods.glGetDBValuePQ(oClientInfo, "DivisionID", "tdSNCDivisions",
					"Code=@Code",
					new QueryParams("Code", accountingArea));
			if(mlDivisionId == 0)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Mindestens eine Buchung enthält keine Information zum Buchungskreis bzw. wurde keine Zuordnung Buchungskreis-Betriebsstätte getroffen (SNC Buchungsimport - Grundlagen - Buchungsimport). Die Datei kann nicht importiert werden."));
				return false;
			}
			else
				return true;
		}

		/// <summary>
		/// Uses the invariant culture, so "1,234.50" parses as 1234.50. On failure TryParse sets
		/// the ref target to 0.
		/// </summary>
		internal bool mbParse(string sValue, ref decimal cValue)
		{
			return decimal.TryParse(sValue, NumberStyles.Number, CultureInfo.InvariantCulture, out cValue);
		}

		internal bool mbParse(string sValue, ref int lValue)
		{
			// Uses the default integer style and the current culture; on failure the target
			// becomes 0.
			return int.TryParse(sValue, out lValue);
		}

		internal bool mbParse(string sValue, ref DateTime dtValue)
		{
			// Accepts exactly one of three layouts: six digits with no separators, dotted
			// two-digit year, or an eight-digit year-first form.
			string[] sFormats = new string[] {"ddMMyy", "dd.MM.yy", "yyyyMMdd"};
			return DateTime.TryParseExact(sValue, sFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtValue);
		}

		/// <summary>
		/// A 3-character unit fills both outputs; a 6-character unit is split, so "USDEUR" gives
		/// foreign "USD" and internal "EUR". Any other length returns false and leaves both refs
		/// unchanged.
		/// </summary>
		internal bool mbGetCurrencyUnits(string sCurrUnit, ref string sForeignUnit, ref string sInternalUnit)
		{
			if (!string.IsNullOrEmpty(sCurrUnit))
			{
				if (sCurrUnit.Length == 3)
				{
					sForeignUnit = sCurrUnit;
					sInternalUnit = sCurrUnit;
					return true;
				}
				else if (sCurrUnit.Length == 6)
				{
					sForeignUnit = sCurrUnit.Substring(0, 3);
					sInternalUnit = sCurrUnit.Substring(3, 3);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Codes "0" to "6" map to factors that rise tenfold per step, from 0.001 to 1000, with "3"
		/// giving 1. Any other string returns 0.
		/// </summary>
		internal double mcGetReferenceUnit(string sUnit)
		{
			switch (sUnit)
			{
				case "0":
					return 0.001;
				case "1":
					return 0.01;
				case "2":
					return 0.1;
				case "3":
					return 1;
				case "4":
					return 10;
				case "5":
					return 100;
				case "6":
					return 1000;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Looks up the tax key for this division and code, restricted to rows with
		/// BookingTemplateID -1. An empty code returns 0 without a query.
		/// </summary>
		internal int mlGetTax(ClientInfo oClientInfo, string sCode)
		{
			if (!string.IsNullOrEmpty(sCode))
			{
				QueryParams oParams = new QueryParams("DivisionNr", mlDivisionId);
				oParams.AddParamString("Code", sCode);
				return DataMethods.glGetDBValuePQ(oClientInfo, "TaxKey", "tdBookingImportTaxCodes",
					"BookingTemplateID=-1 AND DivisionNr=@DivisionNr AND Code=@Code", oParams);
			}
			return 0;
		}

		/// <summary>
		/// Codes longer than two characters match the Account column, padded to 10 digits. Shorter
		/// codes match Code, padded to 2, and also TaxCode, padded to 3, when a tax code is given.
		/// For example, code "4" with tax "19" queries Code "04" and TaxCode "019".
		/// </summary>
		internal int mlGetAccountID(ClientInfo oClientInfo, string sCode, int lAccountNumberLength, string sTaxCode)
		{
			if (string.IsNullOrEmpty(sCode))
				return 0;
			
			QueryParams oParams = new QueryParams("DivisionNr", this.mlDivisionId);
			int lCodeLen = sCode.Length;
			string sWhere, sField;
			if (lCodeLen > 2)
			{
				sField = "Account";
				sWhere = "DivisionNr=@DivisionNr AND Account=@Code";
				oParams.AddParamString("Code", this.msFormatNumber(sCode, 10));
			}
			else
			{
				sField = "Code";
				sWhere = "DivisionNr=@DivisionNr AND Code=@Code";
				oParams.AddParamString("Code", this.msFormatNumber(sCode, 2));
				if (!string.IsNullOrEmpty(sTaxCode))
				{
					sWhere += " AND TaxCode=@TaxCode";
					oParams.AddParamString("TaxCode", this.msFormatNumber(sTaxCode, 3));
				}
			}

			int lID = DataMethods.glGetDBValuePQ(oClientInfo, "ID", "tdSNCRevenueExpenditureCodes", sWhere, oParams);
			// A short code with a tax code that finds nothing is retried against rows that have no
			// tax code.
			if (lID == 0 && lCodeLen <= 2 && !string.IsNullOrEmpty(sTaxCode))
			{
				//suche ohne Steuercode
				sWhere = "DivisionNr=@DivisionNr AND Code=@Code AND TaxCode IS NULL";
				lID = DataMethods.glGetDBValuePQ(oClientInfo, "ID", "tdSNCRevenueExpenditureCodes", sWhere, oParams);
			}

			//Wenn nicht vorhanden, dann neu anlegen
			if (lID == 0)
			{
				// When nothing matches, a row is inserted holding only its new ID, the division
				// and the padded code in whichever column was searched. The tax code is then
				// written for short codes.
				lID = RecordID.glGetNextRecordID(oClientInfo, "tdSNCRevenueExpenditureCodes");
				oParams.AddParamInt("ItemID", lID);
				sWhere = "INSERT INTO tdSNCRevenueExpenditureCodes(ID,DivisionNr," + sField + ") VALUES(@ItemID,@DivisionNr,@Code)";

				DataMethods2.glDBExecutePQ(oClientInfo, sWhere, oParams);

				//Steuerkennzeichen setzen
				if (lCodeLen <= 2 && !string.IsNullOrEmpty(sTaxCode))
				{
					DataMethods2.glDBUpdatePQ(oClientInfo, "tdSNCRevenueExpenditureCodes", "TaxCode=@TaxCode", "ID=@ItemID", oParams);
				}
			}
			else
			{
				// ItemID has to be in the parameters for both branches, because the account read
				// and any later update filter on it.
				oParams.AddParamInt("ItemID", lID);
			}

			//Kontenfelle ermitteln (unterschiedlich für RE und EE)

			if (this.id == "REE40")
				sField = "ExpenseAccountID";
			else
				sField = "AccountID";

			// For REE40 records the column read here is ExpenseAccountID; for all other record
			// types it is AccountID.
			int lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, sField, "tdSNCRevenueExpenditureCodes", "ID=@ItemID", oParams);

			// Only codes longer than two characters can fall back to the impersonal-account table,
			// and only when a positive account-number length is given.
			if(lAccountID==0)
			{
				//Alternative über Sachkonto der Tabelle tdImpersonalAccount
				if (lAccountNumberLength>0 && lCodeLen > 2)
				{
					// The code is fitted to the account-number length. With length 6, "4400"
					// becomes "004400". With length 4, "440000" drops its trailing "00", and
					// "004400" drops its leading "00", both giving "4400". If the surplus digits
					// are not all zeros on either side, sCode2 stays null and no lookup happens.
					string sCode2 = null;
					//Code formatieren
					if (lAccountNumberLength > lCodeLen)
						sCode2 = new string('0', lAccountNumberLength - lCodeLen) + sCode;
					else if(lAccountNumberLength == lCodeLen)
						sCode2 = sCode;
					else if (StringFunctions.Right(sCode, lCodeLen - lAccountNumberLength) == new string('0', lCodeLen - lAccountNumberLength))
						sCode2 = StringFunctions.Left(sCode, lAccountNumberLength);
					else if (StringFunctions.Left(sCode, lCodeLen - lAccountNumberLength) == new string('0', lCodeLen - lAccountNumberLength))
						sCode2 = StringFunctions.Right(sCode, lAccountNumberLength);
					if(!string.IsNullOrEmpty(sCode2))
					{
						oParams.AddParamString("Code", sCode2);
						lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "DivisionNr=@DivisionNr AND AccountNumber=@Code", oParams);
						if (lAccountID == 0)
						{
							// Retries with division 0 when the account is not found in the
							// record's own division.
							oParams.AddParamInt("DivisionNr", 0);
							lAccountID = DataMethods.glGetDBValuePQ(oClientInfo, "AccountID", "tdImpersonalAccounts", "DivisionNr=@DivisionNr AND AccountNumber=@Code", oParams);
						}
					}
				}
				// A found account is written onto the code row, so later calls for the same code
				// read it in the first query.
				if (lAccountID > 0)
					DataMethods2.glDBUpdatePQ(oClientInfo, "tdSNCRevenueExpenditureCodes", sField + "=" + lAccountID.ToString(), "ID=@ItemID", oParams);
			}

			return lAccountID;
		}

		/// <summary>
		/// Left-pads with zeros or keeps the rightmost characters: "123" at length 5 gives "00123",
		/// and "1234567" gives "34567".
		/// </summary>
		internal string msFormatNumber(string sNumber, int lLength)
		{
			if (sNumber.Length != lLength)
				sNumber = StringFunctions.Right(new string('0', lLength) + sNumber, lLength);
			return sNumber;
		}

		/// <summary>
		/// Converts a number of ten characters to the digit count stored for the entity, using the
		/// first format row with a positive digit count. With 12 digits, the prefix and "00" are
		/// placed in front. With 6 digits, "1234560000" and "0000123456" both give the prefix plus
		/// "123456". With exactly 10 digits the number is returned without the prefix. No matching
		/// row, or surplus digits that are not all zeros, returns null.
		/// </summary>
		internal string msGetBaseNumber(ClientInfo oClientInfo, string sEntityName, string sNumber)
		{
			QueryParams oParams = new QueryParams("EntityName", sEntityName);
			Recordset oRecordset = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "NumberPrefix,NumberDigits,Numeric","tdBaseNumberFormats", "EntityName=@EntityName AND NumberDigits>0",oParams);
			if(!oRecordset.EOF)
			{
				int lNr = oRecordset["NumberDigits"].lValue;
				if (lNr > 10)
					return oRecordset["NumberPrefix"].sValue + new string('0', lNr - 10) + sNumber;
				else if (lNr == 10)
					return sNumber;
				else if (StringFunctions.Right(sNumber, 10 - lNr) == new string('0', 10 - lNr))
					return oRecordset["NumberPrefix"].sValue + StringFunctions.Left(sNumber, lNr);
				else if (StringFunctions.Left(sNumber, 10 - lNr) == new string('0', 10 - lNr))
					return oRecordset["NumberPrefix"].sValue + StringFunctions.Right(sNumber, lNr);
			}
			return null;
		}
	}
}
