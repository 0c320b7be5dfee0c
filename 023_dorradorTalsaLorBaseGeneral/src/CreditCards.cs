/*
 * Validates a credit card number against an expected card type in three steps. The first step
 * infers the type from the leading digits and requires it to equal the type given. The second
 * checks the length allowed for that type. The third runs the Luhn checksum over all digits. Any
 * step that fails makes the result false, and the checks are run in that order.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    public class CreditCards
    {

        /// <summary>
        /// If lCardType is wfCreditCardTypeUndefiened and the number has no recognised prefix, the
        /// type check passes, but the length check then returns false.
        /// </summary>
        public static bool gbCheckCreditCardNumber(ClientInfo oClientInfo, string sCardNumber, wfEnumCreditCardTypes lCardType)
        {
            if (lCardType != mlGetCartType(oClientInfo, sCardNumber))
            {
                return false;
            }

            if (!mbCheckLength(oClientInfo, sCardNumber, lCardType))
            {
                return false;
            }

            if (!mbCheckCheckNumber(oClientInfo, sCardNumber, lCardType))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefixes are tested from shortest to longest, and the first match wins. For example,
        /// "4…" is Visa, "51"–"55" is MasterCard, "34"/"37" is Amex, "36"/"38" is Diners, and
        /// "300"–"305" is Diners. Anything else is undefined.
        /// </summary>
        private static wfEnumCreditCardTypes mlGetCartType(ClientInfo oClientInfo, string sCardNumber)
        {
            // VISA
            string s = StringFunctions.Left(sCardNumber, 1);

            if (s == "4")
            {
                return wfEnumCreditCardTypes.wfCreditCardTypeVisa;
            };

            // MasterCard
            s = StringFunctions.Left(sCardNumber, 2);
            if (s == "51" || s == "52" || s == "53" || s == "54" || s == "55")
            {
                return wfEnumCreditCardTypes.wfCreditCardTypeMastercard;
            };

            // AmericanExpress
            if (s == "34" || s == "37")
            {
                return wfEnumCreditCardTypes.wfCreditCardTypeAmex;
            };

            // Diners CLub
            if (s == "36" || s == "38")
            {
                return wfEnumCreditCardTypes.wfCreditCardTypeDiners;
            };

            // Diners CLub
            s = StringFunctions.Left(sCardNumber, 3);
            if (s == "300" || s == "301" || s == "302" || s == "303" || s == "304" || s == "305")
            {
                return wfEnumCreditCardTypes.wfCreditCardTypeDiners;
            };

            return wfEnumCreditCardTypes.wfCreditCardTypeUndefiened;
        }

        /// <summary>
        /// Required lengths are Amex 15, Diners 14, MasterCard 16, and Visa 13 or 16. Any other
        /// type fails.
        /// </summary>
        private static bool mbCheckLength(ClientInfo oClientInfo, string sCardNumber, wfEnumCreditCardTypes lCardType)
        {
            switch (lCardType)
            {
                case wfEnumCreditCardTypes.wfCreditCardTypeAmex:
                    return StringFunctions.Len(sCardNumber) == 15;
                case wfEnumCreditCardTypes.wfCreditCardTypeDiners:
                    return StringFunctions.Len(sCardNumber) == 14;
                case wfEnumCreditCardTypes.wfCreditCardTypeMastercard:
                    return StringFunctions.Len(sCardNumber) == 16;
                case wfEnumCreditCardTypes.wfCreditCardTypeVisa:
                    return StringFunctions.Len(sCardNumber) == 13 || StringFunctions.Len(sCardNumber) == 16;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Implements the Luhn check. It walks from the last character to the first and doubles
        /// every second digit, starting with the second from the right. A doubled value of 10 or
        /// more is reduced to the sum of its digits, and the total must then be a multiple of 10.
        /// Any exception during the walk makes the result false.
        /// </summary>
        private static bool mbCheckCheckNumber(ClientInfo oClientInfo, string sCardNumber, wfEnumCreditCardTypes lCardType)
        {
            int lBeginPos;
            int lPos;

            string sChar;
            int lCheckSum = 0;
            int lNumber;
            int lTest;

            try
            {
                // findet die erste gültige Nummer
                switch (lCardType)
                {
                    case wfEnumCreditCardTypes.wfCreditCardTypeAmex:
                        lBeginPos = 1;
                        break;
                    case wfEnumCreditCardTypes.wfCreditCardTypeDiners:
                        lBeginPos = 1;
                        break;
                    case wfEnumCreditCardTypes.wfCreditCardTypeMastercard:
                        lBeginPos = 1;
                        break;
                    case wfEnumCreditCardTypes.wfCreditCardTypeVisa:
                        lBeginPos = 1;
                        break;
                    default:
                        return false;
                }

                // The rightmost digit is weighted 1, and the weights then alternate 2, 1, 2
                // towards the left.
                lTest = 1;

                for (lPos = StringFunctions.Len(sCardNumber); lPos >= lBeginPos; lPos += -1)
                {
                    sChar = StringFunctions.Mid(sCardNumber, lPos, 1);
                    lNumber = DataTypeFunctions.glCInt(sChar);

                    // multiplizieren
                    lNumber = lNumber * lTest;

                    // If Number geht ueber 9 geht, zB  8 x 2 ~ kann also nur einstelige Zahlen geben
                    if (lNumber >= 10)
                    {
                        // Subtracting 10 and adding 1 equals the digit sum for doubled values
                        // 10–18. For example, 8 doubled is 16, and 16 - 10 + 1 = 7.
                        lNumber = lNumber - 10 + 1;
                    };

                    // summieren
                    lCheckSum += lNumber;

                    // zwischen 1 und 2 wechseln
                    if (lTest == 2)
                    {
                        lTest = 1;
                    }
                    else
                    {
                        lTest = 2;
                    };
                };

                // ganzzahlige teilbarkeit durch 10
                if (System.Convert.ToDouble(
                        System.Convert.ToString((((((lCheckSum + 9) / 10) * 10) - lCheckSum)))) == 0.0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

    }

}
