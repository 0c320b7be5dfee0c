/*
 * Builds an IBAN with the mod-97 check of the IBAN standard. Bank and account number are
 * zero-padded into a BBAN, and letters become two-digit numbers. The check digits are then 98
 * minus the remainder modulo 97, which modDecimal supplies.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    public class IBANTools
    {
        public static string gsCalcIBAN(ClientInfo oClientInfo, string sCountry, string sBankNumber, string sAccountNumber,
            int nBankNrMaxLen = 8, int nAccountNrMaxLen = 10)
        {
            decimal d1;
            decimal d2;
            string sTemp, s1;
            string sCalcCheckNumber = "";
            if (sCountry == "D") sCountry = "DE";
            if (sCountry == "A") sCountry = "AT";
            sBankNumber = StringFunctions.Replace(sBankNumber, " ", "");
            sAccountNumber = StringFunctions.Replace(sAccountNumber, " ", "");
            // Missing or non-numeric numbers give an empty string, which the callers treat as no
            // IBAN.
            if (sBankNumber.bIsNullOrEmpty() || sAccountNumber.bIsNullOrEmpty() || !DataTypeFunctions.IsNumeric(sBankNumber) ||
                !DataTypeFunctions.IsNumeric(sAccountNumber))
                return "";
            // Padding to 8 and 10 digits by default turns bank 1234 into 00001234, while a longer
            // number keeps only its last digits.
            sTemp = sCountry + "00" + StringFunctions.Right((new string((char)'0', nBankNrMaxLen)) + sBankNumber, nBankNrMaxLen) +
                    StringFunctions.Right((new string((char)'0', nAccountNrMaxLen)) + sAccountNumber, nAccountNrMaxLen);
            // The first four characters, the country and the 00 placeholder, move behind the BBAN.
            sTemp = StringFunctions.Right(sTemp, StringFunctions.Len(sTemp) - 4) + StringFunctions.Left(sTemp, 4);
            int nI;
            int nUbound;
            nUbound = StringFunctions.Len(sTemp);
            for (nI = 1; nI <= nUbound; nI++)
            {
                s1 = StringFunctions.Mid(sTemp, nI, 1);
                // Letters with codes 65 to 90 become 10 to 35, so DE turns into 1314.
                if (StringFunctions.Asc(s1) > 64 && StringFunctions.Asc(s1) < 91)
                    s1 = DataTypeFunctions.gsCStr(StringFunctions.Asc(s1) - 55);
                sCalcCheckNumber += s1;
            }

            d1 = DataTypeFunctions.gcCCur(sCalcCheckNumber);
            d2 = 98 - modDecimal(d1, 97);
            // The trailing 00 placeholder is replaced by the check digits, padded to two places.
            if (d2 < 10)
                sCalcCheckNumber = StringFunctions.Left(sCalcCheckNumber, StringFunctions.Len(sCalcCheckNumber) - 2) + "0" +
                                   StringFunctions.Trim(DataTypeFunctions.Str(d2));
            else
                sCalcCheckNumber = StringFunctions.Left(sCalcCheckNumber, StringFunctions.Len(sCalcCheckNumber) - 2) +
                                   StringFunctions.Trim(DataTypeFunctions.Str(d2));
            // The last six digits, the country as four digits plus the check digits, move to the
            // front. The first two pairs then become letters again, giving country, check digits
            // and BBAN.
            sCalcCheckNumber = StringFunctions.Right(sCalcCheckNumber, 6) +
                               StringFunctions.Left(sCalcCheckNumber, StringFunctions.Len(sCalcCheckNumber) - 6);
            return StringFunctions.Chr(DataTypeFunctions.glCInt(StringFunctions.Left(sCalcCheckNumber, 2)) + 55) + "" +
                   StringFunctions.Chr(DataTypeFunctions.glCInt(StringFunctions.Mid(sCalcCheckNumber, 3, 2)) + 55) + "" +
                   StringFunctions.Right(sCalcCheckNumber, StringFunctions.Len(sCalcCheckNumber) - 4);
        }

        private static decimal modDecimal(decimal Dividend, decimal Divisor)
        {
            decimal functionReturnValue = 0;
            // A zero divisor returns -1.
            if (Divisor == 0)
                functionReturnValue = -1;
            else
            {
                functionReturnValue = Dividend - Divisor * decimal.Floor(Dividend / Divisor);
                if (functionReturnValue < 0) functionReturnValue = Divisor + functionReturnValue;
            }

            return functionReturnValue;
        }
    }
}
