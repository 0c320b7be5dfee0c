/*
 * Validates and prepares SEPA payment data. It checks BIC shape, verifies IBAN and creditor
 * identifier checksums, caps the payment description length and picks a sender name for a bank
 * account from the client database. Both checksum methods clean the input, move the first four
 * characters to the end, turn each character into digits through getCode, and reduce the digit
 * string modulo 97 in chunks. A remainder of 1 counts as valid. All members are static and share
 * no state.
 */
using System;
using System.Text.RegularExpressions;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
    public class SEPATools
    {

        internal static int getPaymentDescLength(ClientInfo oClientInfo)
        {
            int lPaymentDescLength;

            lPaymentDescLength = Convert.ToInt32(GeneralProperties.glGetGeneralProperty(oClientInfo, "SEPA.PaymentDescLength", 140, oClientInfo.oClientProperties.lDivisionNr));
            // A setting outside 1 to 140, such as 0 or 200, falls back to 140 rather than being
            // rejected.
            if (lPaymentDescLength < 1 || lPaymentDescLength > 140) lPaymentDescLength = 140;
            return lPaymentDescLength;

        }

        /// <summary>
        /// Checks shape only. An empty or null BIC passes. Any character outside A-Z, a-z and 0-9
        /// fails. Otherwise it needs 8 or 11 characters with letters in the first six positions.
        /// </summary>
        internal static bool gbCheckBIC(string sBIC)
        {

            Regex regex = new Regex(@"[^A-Za-z0-9]");
            string sStripped;

            if (string.IsNullOrEmpty(sBIC)) return true;
            sStripped = regex.Replace(sBIC, "");
            if (sStripped != sBIC) return false;
            if (StringFunctions.Len(sBIC) == 8 || StringFunctions.Len(sBIC) == 11)
            {
                char[] chars = sBIC.ToCharArray();
                if (char.IsLetter(chars[0]) && char.IsLetter(chars[1]) && char.IsLetter(chars[2]) && char.IsLetter(chars[3]))
                {
                    if (char.IsLetter(chars[4]) && char.IsLetter(chars[5]))
                    {
                        // Rejects '0' or '1' in the seventh position and a capital 'O' in the
                        // eighth. Any branch code in positions 9 to 11 passes.
                        if (chars[6] == '0' || chars[6] == '1') return false;
                        if (chars[7] == 'O') return false;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when four or fewer characters remain after uppercasing and stripping
        /// separators.
        /// </summary>
        public static bool gbCheckIBAN(string sIBAN)
        {
            string sCompare;
            bool bIsOK = false;

            Regex regex = new Regex(@"[^A-Z0-9]");

            sCompare = regex.Replace(StringFunctions.UCase(sIBAN), "");
            if (StringFunctions.Len(sCompare) > 4)
            {
                string sToCheck, sDummy, sRest;
                int iCount;
                long lRest = 0;
                bool bExit = false;

                sRest = "";
                sToCheck = "";
                // Mid is 1-based, so characters 5 onward come first and the first four follow.
                // "DE89..." is therefore checked as "...DE89", which becomes "...131489" because
                // D=13 and E=14.
                for (iCount = 5; iCount <= StringFunctions.Len(sCompare); iCount++)
                {
                    sToCheck += getCode(StringFunctions.Mid(sCompare, iCount, 1));
                }
                for (iCount = 1; iCount <= 4; iCount++)
                {
                    sToCheck += getCode(StringFunctions.Mid(sCompare, iCount, 1));
                }

                iCount = 1;
                while (bExit == false)
                {
                    // Works on at most nine digits at a time, so Convert.ToInt64 never sees the
                    // whole number. Each remainder is prefixed to the next chunk, which gives the
                    // same result as reducing the full number modulo 97.
                    if (StringFunctions.Len(sRest) + StringFunctions.Len(sToCheck) >= 9)
                    {
                        sDummy = StringFunctions.Left(sRest + sToCheck, 9);
                        // After a two-digit remainder such as "12", seven new digits were used, so
                        // reading resumes at position 10 - 2 = 8.
                        sToCheck = StringFunctions.Mid(sToCheck, 10 - StringFunctions.Len(sRest));  // von hier aus weiter suchen
                    }
                    else
                    {
                        sDummy = sRest + sToCheck;
                        bExit = true;
                    }

                    lRest = Convert.ToInt64(sDummy) % 97;
                    sRest = DataTypeFunctions.gsCStr(lRest);
                }

                if (lRest == 1) bIsOK = true;

            }

            return bIsOK;
        }

        /// <summary>
        /// Runs the same procedure as gbCheckIBAN but starts at character 8. That leaves out
        /// positions 5 to 7, which hold the creditor business code in a SEPA creditor identifier
        /// and are not part of its checksum.
        /// </summary>
        public static bool gbCheckCI(string sCI)
        {
            string sCompare;
            bool bIsOK = false;

            Regex regex = new Regex(@"[^A-Z0-9]");

            sCompare = regex.Replace(StringFunctions.UCase(sCI), "");
            if (StringFunctions.Len(sCompare) > 4)
            {
                string sToCheck, sDummy, sRest;
                int iCount;
                long lRest = 0;
                bool bExit = false;

                sRest = "";
                sToCheck = "";
                for (iCount = 8; iCount <= StringFunctions.Len(sCompare); iCount++)
                {
                    sToCheck += getCode(StringFunctions.Mid(sCompare, iCount, 1));
                }
                for (iCount = 1; iCount <= 4; iCount++)
                {
                    sToCheck += getCode(StringFunctions.Mid(sCompare, iCount, 1));
                }

                iCount = 1;
                while (bExit == false)
                {
                    if (StringFunctions.Len(sRest) + StringFunctions.Len(sToCheck) >= 9)
                    {
                        sDummy = StringFunctions.Left(sRest + sToCheck, 9);
                        sToCheck = StringFunctions.Mid(sToCheck, 10 - StringFunctions.Len(sRest));  // von hier aus weiter suchen
                    }
                    else
                    {
                        sDummy = sRest + sToCheck;
                        bExit = true;
                    }

                    lRest = Convert.ToInt64(sDummy) % 97;
                    sRest = DataTypeFunctions.gsCStr(lRest);
                }

                if (lRest == 1) bIsOK = true;

            }

            return bIsOK;
        }

        public static string getSenderName(ClientInfo oClientInfo, int lBankAccountID)
        {
            string sRetVal = "";

            // 1. Choice: Bank Account --> Address --> PrimaryName
            int lAddressID =  dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdBankAccounts", "BankAccountID = " + 
                lBankAccountID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
            // Name1 and Name2 are joined with a space and trimmed. If both are blank, the result
            // is empty and the next choice is tried.
            if (lAddressID > 0) sRetVal = StringFunctions.Trim(DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdAddresses", "AddressID = " + lAddressID.ToString(), "", 
                wfEnumDataSources.wfDataSourceClient) + " " + DataMethods.gsGetDBValue(oClientInfo, "Name2", "tdAddresses", "AddressID = " + lAddressID.ToString(), "", 
                wfEnumDataSources.wfDataSourceClient));

            // 2. Choice: Bank Account --> AccountHolder, else BankAccountDesc
            if (sRetVal.bIsNullOrEmpty()) sRetVal = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(AccountHolder, BankAccountDesc)", "tdBankAccounts", 
                                    "BankAccountID = " + lBankAccountID.ToString(), "", wfEnumDataSources.wfDataSourceClient);     
            // COALESCE skips only NULL. An empty but non-null AccountHolder therefore hides
            // BankAccountDesc, and the name then comes from the "DatabaseDesc" property.
            if (sRetVal.bIsNullOrEmpty()) sRetVal = GeneralProperties.gsGetGeneralProperty(oClientInfo, "DatabaseDesc");


            return sRetVal;
        }

        /// <summary>
        /// Digits are kept, letters become 10 to 35, and any other character contributes nothing.
        /// </summary>
        private static string getCode(string sData)
        {
            string sCode = StringFunctions.UCase(StringFunctions.Left(sData, 1));

            if (sCode.ToCharArray()[0] >= '0' && sCode.ToCharArray()[0] <= '9') sCode = StringFunctions.Left(sData, 1);
            else
            {
                // Subtracting 55 maps 'A' (65) to 10 and 'Z' (90) to 35, so every letter yields
                // exactly two digits.
                if (sCode.ToCharArray()[0] >= 'A' && sCode.ToCharArray()[0] <= 'Z') sCode = DataTypeFunctions.gsCStr(StringFunctions.Asc(sCode) - 55);
                else sCode = "";
            }

            return sCode;
        }



    }
}
