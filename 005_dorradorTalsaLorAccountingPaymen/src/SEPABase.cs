/*
 * Abstract base class with helpers for building SEPA text buffers. It reduces free text to the
 * character set allowed by one regex: accented letters are transliterated first, and any character
 * still outside the set becomes a space. It also pads or cuts fields, turns cent amounts into
 * decimal strings, and checks IBAN and creditor identifier strings with the mod-97 check.
 * Subclasses implement getSEPAContent and call the protected helpers. The compiled pattern is
 * built once in the constructor and shared by isValidString and makeStringValid, so both methods
 * always accept the same characters.
 */
using System;
using System.Text.RegularExpressions;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	/// <summary>
	/// Stellt Methoden zum Aufbau der SEPA Buffer zur Verfügung
	/// </summary>
	public abstract class SEPABase
	{
		#region Konstanten 

		/// <summary>
		/// Spaces added per nesting level in setLevel; level 2 gives 6 spaces.
		/// </summary>
		private const int INDENT = 3;
		/// <summary>
		/// Placed only between non-empty purpose lines in getRemittanceInfos, so there are no
		/// leading or doubled separators.
		/// </summary>
		private const string TRENNER = ", ";
		
		#endregion

		#region Member

		// sammelt die SammelbuchungKennzeichen
		internal bool bBatchBookingIndicator;

		/// <summary>
		/// Matches one character outside A-Z, a-z, 0-9, space and ( . + / - : ? ) , which makes
		/// each forbidden character a separate match.
		/// </summary>
		private Regex m_oInvalidPattern;

		#endregion

		#region Konstruktor

		public SEPABase()
		{
			m_oInvalidPattern = new Regex(@"[^A-Za-z0-9 (.+/\-:?),]");
		}

		#endregion

		#region Methoden 

		/// <summary>
		/// Ermittelt mit Hilfe eines RegEx die ungültigen Zeichen im SEPA - String
		/// </summary>
		/// <returns>Sind die im String vorhandenen Zeichen gültig nach SEPA Norm</returns>
		public bool isValidString(string sValue)
		{
			// Valid means no forbidden character was found, so an empty string counts as valid.
			return !m_oInvalidPattern.IsMatch(sValue);
		}

		/// <summary>
		/// Ersetz Sonderzeichen innerhalb eines Streng, somit ist der Strem nach SEPA gültig
		/// </summary>
		public string makeStringValid(string sValue)
		{
			string sRetValue = sValue;

			// Transliteration runs before the regex so that umlauts become two-letter forms, for
			// example "Müller" to "Mueller" rather than "M ller".
			sRetValue = StringFunctions.Replace(sRetValue, "Ä", "Ae", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ö", "Oe", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ü", "Ue", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ä", "ae", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ö", "oe", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ü", "ue", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ß", "ss", true);
			sRetValue = StringFunctions.Replace(sRetValue, "á", "a", true);
			sRetValue = StringFunctions.Replace(sRetValue, "à", "a", true);
			sRetValue = StringFunctions.Replace(sRetValue, "â", "a", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ã", "a", true);
			sRetValue = StringFunctions.Replace(sRetValue, "å", "a", true);
			sRetValue = StringFunctions.Replace(sRetValue, "À", "A", true);
			sRetValue = StringFunctions.Replace(sRetValue, "À", "A", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Â", "A", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ã", "A", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ã", "A", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ã", "A", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Æ", "Ae", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ç", "c", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ç", "C", true);
			sRetValue = StringFunctions.Replace(sRetValue, "é", "e", true);
			sRetValue = StringFunctions.Replace(sRetValue, "è", "e", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ê", "e", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ë", "e", true);
			sRetValue = StringFunctions.Replace(sRetValue, "É", "E", true);
			sRetValue = StringFunctions.Replace(sRetValue, "È", "E", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ê", "E", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ë", "E", true);
			sRetValue = StringFunctions.Replace(sRetValue, "í", "i", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ì", "i", true);
			sRetValue = StringFunctions.Replace(sRetValue, "î", "i", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ï", "i", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Í", "I", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ì", "I", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Î", "I", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ï", "I", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ñ", "n", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ñ", "N", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ó", "o", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ò", "o", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ô", "o", true);
			sRetValue = StringFunctions.Replace(sRetValue, "õ", "o", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ø", "o", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ó", "O", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ò", "O", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ô", "O", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Õ", "O", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ø", "O", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ú", "u", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ù", "u", true);
			sRetValue = StringFunctions.Replace(sRetValue, "û", "u", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ú", "U", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ù", "U", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Û", "U", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ý", "y", true);
			sRetValue = StringFunctions.Replace(sRetValue, "ÿ", "y", true);
			sRetValue = StringFunctions.Replace(sRetValue, "Ý", "Y", true);
			// & and * are mapped to the allowed characters + and . so they are kept rather than
			// blanked.
			sRetValue = StringFunctions.Replace(sRetValue, "&", "+", true);
			sRetValue = StringFunctions.Replace(sRetValue, "*", ".", true);

			// Each remaining forbidden character, such as a semicolon, becomes exactly one space.
			sRetValue = m_oInvalidPattern.Replace(sRetValue, " ");

			return sRetValue;
		}

		/// <summary>
		/// Each subclass builds its complete SEPA text here, using the helpers below.
		/// </summary>
		public abstract string getSEPAContent();

		/// <summary>
		/// Erzeugt den Einrückeffekt bezogen auf die Level Tiefe
		/// </summary>		
		protected string setLevel(int iLevel)
		{
			// Zero or negative levels give an empty string.
			string sLevel = "";

			if (iLevel > 0)					
				sLevel = setIndent(" ", iLevel * INDENT);

			return sLevel;
		}

		/// <summary>
		/// Erzeugt die Indents.
		/// </summary>
		/// <param name="sData">Zustrippender string</param>
		/// <param name="iLen">max Datenlänge</param>
		/// <returns>String mit Indent</returns>
		protected string setIndent(string sData, int iLen)
		{
			// For a non-negative iLen the result is exactly iLen long: shorter input is padded on
			// the right with spaces and longer input is cut, for example (" ", 6) gives six
			// spaces.
			string sIndent = sData;

			if (StringFunctions.Len(sIndent) < iLen)
				sIndent = sIndent.PadRight(iLen);

			if (StringFunctions.Len(sIndent) > iLen)
				sIndent = StringFunctions.Left(sIndent, iLen);

			return sIndent;
		}

		/// <summary>
		/// Schneidet die maximale Datenlänge aus dem String aus
		/// </summary>
		/// <param name="sData">Zukürzender String</param>
		/// <param name="iLen">max Datenlänge</param>
		protected string setData(string sData, int iLen)
		{
			// Only shortens; strings shorter than iLen are returned without padding.
			if (StringFunctions.Len(sData) > iLen)
				sData = StringFunctions.Left(sData, iLen);
			
			return sData;
		}

		/// <summary>
		/// Convertiert einen Integerwert in einen Betrgswert
		/// </summary>
		/// <param name="iData">Betrag der convertiert werden soll</param>
		/// <returns>Betrag</returns>
		protected string getNumber(int iData)
		{
			decimal dData;
			string sRetValue;
			string csGroupSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyGroupSeparator;

			// iData is in cents, so 123456 becomes 1234.56, which is then formatted with two
			// decimals. The group separator is removed before commas become dots: with "." as
			// separator, "1.234,56" gives "1234,56" and then "1234.56". Reversing the two steps
			// would give "123456".
			dData = System.Convert.ToDecimal(iData / 100.00);
			sRetValue = StringFunctions.Replace(StringFunctions.Replace(DataTypeFunctions.
				gsFormatNumber(dData, 2), csGroupSeparator, "", true), ",", ".", true);

			return sRetValue;
		}

		/// <summary>
		/// Testroutine um den gültigen BIC Code zu finden
		/// </summary>
		protected string getBIC(string sData)
		{
			string sRetValue;
			// Spaces are removed after cleaning, including the spaces that makeStringValid puts in
			// place of forbidden characters. No checksum is tested here.
			sRetValue = StringFunctions.UCase(makeStringValid(sData));

			return sRetValue = StringFunctions.Replace(sRetValue, " ", "", true); ;
		}

		/// <summary>
		/// Testroutine um die korrekte IBAN Nummer zu finden.
		/// </summary>
		protected string testIBAN(string sData)
		{
			string sRetValue;
			// Lowercase input is uppercased first, then every character other than A-Z and 0-9,
			// such as a space, is dropped.
			Regex oRegExp = new Regex(@"[^A-Z0-9]");
			sRetValue = oRegExp.Replace(StringFunctions.UCase(sData), "");

			if (StringFunctions.Len(sRetValue) > 4)
			{
				string sValue;
				string sValue1;
				string sValue2;
				long lValue = 0;
				int iLoop;
				bool bEnd = false;

				sValue2 = "";
				sValue = "";

				// The first four characters (country code and check digits) are moved to the end,
				// and getCode turns letters into numbers, so "DE89…" ends in "1314" "89".
				for (iLoop = 5; iLoop <= StringFunctions.Len(sRetValue); iLoop++)
					sValue += getCode(StringFunctions.Mid(sRetValue, iLoop, 1));

				for (iLoop = 1; iLoop <= 4; iLoop++)
					sValue += getCode(StringFunctions.Mid(sRetValue, iLoop, 1));

				iLoop = 1;
				// Takes the remainder modulo 97 in chunks of at most nine digits so that each
				// chunk fits into a long. The previous remainder is put in front of the next
				// digits: a two-digit remainder takes 7 digits from sValue, and Mid then continues
				// at its 8th character. The last chunk, with fewer than nine digits, ends the
				// loop.
				while (!bEnd)
				{
					if (StringFunctions.Len(sValue2) + StringFunctions.Len(sValue) >= 9)
					{
						sValue1 = StringFunctions.Left(sValue2 + sValue, 9);
						sValue = StringFunctions.Mid(sValue, 10 - StringFunctions.Len(sValue2));
					}
					else
					{
						sValue1 = sValue2 + sValue;
						bEnd = true;
					}

					lValue = System.Convert.ToInt64(sValue1) % 97;
					sValue2 = DataTypeFunctions.gsCStr(lValue);
				}

				// A valid IBAN leaves remainder 1. Callers get either the normalized IBAN or an
				// empty string, and inputs of four characters or less also give an empty string.
				if (lValue != 1)
					sRetValue = "";
			}
			else
				sRetValue = "";

			return sRetValue;
		}

		/// <summary>
		/// Testroutine um die korretke CI Nummer zu finden.
		/// </summary>
		protected string testCI(string sData)
		{
			string sRetValue;
			Regex oRegExp = new Regex(@"[^A-Z0-9]");
			sRetValue = oRegExp.Replace(StringFunctions.UCase(sData), "");

			if (StringFunctions.Len(sRetValue) > 4)
			{
				string sValue;
				string sValue1;
				string sValue2;
				long lValue = 0;
				int iLoop;
				bool bEnd = false;

				sValue2 = "";
				sValue = "";

				// Same check as testIBAN, but digits are taken from position 8 onward, so
				// positions 5 to 7 do not count. For "DE98ZZZ09999999999", "09999999999" is
				// checked with "DE98" appended.
				for (iLoop = 8; iLoop <= StringFunctions.Len(sRetValue); iLoop++)
					sValue += getCode(StringFunctions.Mid(sRetValue, iLoop, 1));

				for (iLoop = 1; iLoop <= 4; iLoop++)
					sValue += getCode(StringFunctions.Mid(sRetValue, iLoop, 1));

				iLoop = 1;
				while (!bEnd)
				{
					if (StringFunctions.Len(sValue2) + StringFunctions.Len(sValue) >= 9)
					{
						sValue1 = StringFunctions.Left(sValue2 + sValue, 9);
						sValue = StringFunctions.Mid(sValue, 10 - StringFunctions.Len(sValue2));
					}
					else
					{
						sValue1 = sValue2 + sValue;
						bEnd = true;
					}

					lValue = System.Convert.ToInt64(sValue1) % 97;
					sValue2 = DataTypeFunctions.gsCStr(lValue);
				}

				if (lValue != 1)
					sRetValue = "";
			}
			else
				sRetValue = "";

			return sRetValue;
		}

		/// <summary>
		/// Eetrahiert die Verwendungszwecke und konvertiert sie in einen String
		/// </summary>
		protected string getRemittanceInfos(DynamicObject oDyn, int iLen)
		{
			FastString oInfo = new FastString();
			bool bFirst = true;

			int iLoop;
			// A missing PurposeCount defaults to 0, which skips the loop and gives an empty
			// result. Purpose1 to PurposeN are read, and empty entries are skipped.
			int iDim = oDyn.get_lProp("PurposeCount", 0);

			for (iLoop = 1; iLoop <= iDim; iLoop++)
			{
				if (oDyn.get_sProp("Purpose" + iLoop.ToString(), "").bIsNotNullOrEmpty())
				{
					if (bFirst)
					{
						oInfo.bAppend(oDyn.get_sProp("Purpose" + iLoop.ToString(), ""));
						bFirst = false;
					}
					else
						oInfo.bAppend(TRENNER + oDyn.get_sProp("Purpose" + iLoop.ToString(), ""));
				}
			}

			// Cleaning comes before truncation, so iLen limits the cleaned text, which can be
			// longer than the input ("ä" becomes "ae").
			return setData(makeStringValid(oInfo.sString), iLen);

		}

		#endregion

		#region Hilfsmethoden 

		/// <summary>
		/// Maps the first character to its check digits: digits stay as they are, and letters
		/// become their character code minus 55 (A is 65, giving "10"; Z gives "35"). Anything else
		/// gives "".
		/// </summary>
		private string getCode(string sData)
		{
			string sRetValue;

			sRetValue = StringFunctions.UCase(StringFunctions.Left(sData, 1));

			char cValue = sRetValue.ToCharArray()[0];

			if (cValue >= '0' && cValue <= '9')
				sRetValue = StringFunctions.Left(sData, 1);
			else if (cValue >= 'A' && cValue <= 'Z')
				sRetValue = DataTypeFunctions.gsCStr(StringFunctions.Asc(sRetValue) - 55);
			else
				sRetValue = "";

			return sRetValue;
		}

		#endregion
	}
}
