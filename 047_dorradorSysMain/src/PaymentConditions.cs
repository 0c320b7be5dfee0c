using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    public class PaymentConditions
    {
        /// <summary>
        /// ist bei der PaymentCondition der gebsätzlich andere Zahlungstag eingestellt oder ist sie statisch
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConditionID"></param>
        /// <returns></returns>
        public static bool gbDynamicValutaDate(dorrador.Sys.Data.ClientInfo oClientInfo, int lConditionID)
        {

            // A missing condition row counts as static, and the order date is returned unchanged.
            return DataMethods.gbGetDBValue(oClientInfo, "DynamicValuta", "tdPaymentConditions", "ConditionID=" + lConditionID, false, wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Liefert das Valutadatum zu einem Auftragsdatum
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConditionID">Zahlungsbedingung</param>
        /// <param name="dtOrderDate"></param>
        /// <returns></returns>
        public static System.DateTime gdtGetValutaDate(dorrador.Sys.Data.ClientInfo oClientInfo, int lConditionID, System.DateTime dtOrderDate)
        {
            FastRecordset oRs;
            string sClause;
            int lDay, lMonth, lYear;
            int lPaymentDay;
            bool bPatch = false;

            if (!gbDynamicValutaDate(oClientInfo, lConditionID)) return dtOrderDate;

            // Auftrags-Datum aufteilen
            lDay = DataTypeFunctions.Day(dtOrderDate);
            lMonth = DataTypeFunctions.Month(dtOrderDate);
            lYear = DataTypeFunctions.Year(dtOrderDate);

            // Erst einmal im laufenden Monat nach einem passenden Valuta-Tag suchen
            sClause = "OrderDay>=" + lDay + " AND ConditionID=" + lConditionID;
            oRs = DataMethods.gfrsGetFastRecordset(oClientInfo, "PaymentMonth,PaymentDay", "tdPaymentConditionValutas", sClause, "", "OrderDay", wfEnumDataSources.wfDataSourceClient);
            if (oRs.EOF)
            {
                // Evtl. im folgenden Monat nach einem passenden Valuta-Tag suchen
                sClause = "ConditionID=" + lConditionID;
                oRs = DataMethods.gfrsGetFastRecordset(oClientInfo, "PaymentMonth,PaymentDay", "tdPaymentConditionValutas", sClause, "", "OrderDay", wfEnumDataSources.wfDataSourceClient);
                lMonth++;

            }

            if (oRs.EOF)
            {
                // Keine passende Valuta-Bedingung gefunden -> Auftrags-Datum zurückliefern
                return dtOrderDate;
            }
            else
            {
                // Valuta-Tag auslesen
                lPaymentDay = oRs[1].lValue;
                // PaymentDay -1 means the last day of the month: day 1 of the month after, minus
                // one day. For March plus 0 months, that is 1 April - 1 = 31 March.
                if (lPaymentDay == -1)
                {
                    // Hacky Patch since a Payment Day of -1 means day 30 or 31.....
                    bPatch = true;
                    lPaymentDay = 1;
                    lMonth++;
                }

                // monat aufaddieren
                lMonth = lMonth + oRs[0].lValue;
                // Only one year rollover is handled. For example, month 11 with PaymentMonth 3
                // becomes month 2 of the next year. A total above 24 would reach DateSerial out of
                // range.
                if (lMonth > 12)
                {
                    lMonth -= 12;
                    lYear++;
                }

                // Valuta-Datum errechnen und zurückliefern
                System.DateTime poChecked = DataTypeFunctions.DateSerial(lYear, lMonth, lPaymentDay);

                if (bPatch) poChecked = poChecked.AddDays(-1);

                return poChecked;
            }
        }

    }
}
