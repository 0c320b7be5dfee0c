/*
 * Evaluates a portal show condition when the event system raises its before-event, and writes the
 * outcome into the event's parameter object as "Show". The condition's GeneralType, read from
 * tdWPShowConditions, chooses the check. It either compares a portal parameter or a field of the
 * current form record against a stored value, or tests whether an SQL clause matches any row. When
 * the parameters, the portal info or a known type are missing, "Show" is not set, so the caller
 * keeps its own value. Only OnBefore does any work.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.WebPortal.Base
{
    public class ConditionEvent : ISysEvents2
    {
        /// <summary>
        /// The caller passes a DynamicObject with ConditionID and PortalInfo in oParam. The result
        /// goes back through that same object, not through bCancel or sMsg.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {

            DynamicObject oParams = (DynamicObject)oParam;
            if (oParams == null)
                return;

            //Informationen holen
            int lConditionID = oParams.lProp("ConditionID");
            PortalInfo oPortalInfo = (PortalInfo)oParams.oProp("PortalInfo");

            if (oPortalInfo == null)
                return;

            //Ist die Bedignung gültig?
            string sGeneralType = DataMethods.gsGetDBValueCache(oClientInfo, "GeneralType", "tdWPShowConditions", "ConditionID=" + lConditionID.ToString());

            if (sGeneralType.bIsNullOrEmpty())
                return;

            bool bResult;

            //Parameter prüfen
            if (sGeneralType.LCase() == "wpparam")
                bResult = this.mbCheckParam(oPortalInfo, lConditionID, 0);
            //Parameter prüfen
            else if (sGeneralType.LCase() == "datasource")
                bResult = this.mbCheckParam(oPortalInfo, lConditionID, 1);
            //Dynamische Prüfung
            else if (sGeneralType.LCase() == "sqlclause")
                bResult = this.mbCheckSQLClause(oPortalInfo, lConditionID);
            //Unbekannte Prüfung
            else
                return;
            oParams["Show"] = bResult;
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPublisher"></param>
        /// <param name="sEventName"></param>
        /// <param name="sParams"></param>
        /// <param name="oParam"></param>
        /// <param name="sMsg"></param>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        /// <summary>
        /// Not used.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPublisher"></param>
        /// <param name="sEventName"></param>
        /// <param name="sParams"></param>
        /// <param name="oParam"></param>
        /// <param name="sMsg"></param>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        /// <summary>
        /// Checks the first row of tdWPShowConditionParams for the condition. lGeneralType 0 reads
        /// the named value from the portal parameters and 1 from the current form data; any other
        /// number compares an empty string. A condition without rows is false.
        /// </summary>
        private bool mbCheckParam(PortalInfo oPortalInfo, int lConditionID, int lGeneralType)
        {
            FastRecordset oRS;
            string sConditionValue = "";
            oRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "ValueName,CompareType,CompareValue,DataType", "tdWPShowConditionParams", "ConditionID=" + lConditionID.ToString());
            if (oRS.EOF)
                return false; //Wenn die Bedignung nicht existiert, wird mit False zurückgeben (=> immer false)

            if (lGeneralType == 0)
                sConditionValue = Toolfunctions.gsGetWebPortalParam(oPortalInfo, oRS[0].sValue);
            else if (lGeneralType == 1)
                sConditionValue = this.msGetFormDataValue(oPortalInfo, oRS[0].sValue);



            //Vergleich machen
            string sCompareType = oRS[1].sValue;
            Boolean R;
            string sValue = sConditionValue;
            string sValue2 = oRS[2].sValue;
            decimal cValue, cValue2;
            // DataType brings both sides into the same text form before comparing: integers as
            // parsed numbers, currency as formatted numbers and date-times as tick counts. Other
            // types keep their raw text.
            switch (oRS[3].lValue)
            {
                case (int)DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                    sValue = DataTypeFunctions.glCInt(sValue).ToString();
                    sValue2 = oRS[2].lValue.ToString();
                    break;
                case (int)DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                    sValue = DataTypeFunctions.gcCCur(sValue).gsFormatNumber(FormatNumberType.Number).ToString();
                    sValue2 = oRS[2].cValue.gsFormatNumber(FormatNumberType.Number).ToString();
                    break;
                case (int)DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                    sValue = DataTypeFunctions.gdtCDate(sValue).Ticks.ToString();
                    sValue2 = oRS[2].dtValue.Ticks.ToString();
                    break;
            }
            // Both sides are also converted to decimals for the ordering operators. For a
            // date-time condition these are the tick counts, so a later date compares as larger.
            cValue = DataTypeFunctions.gcCCur(sValue);
            cValue2 = DataTypeFunctions.gcCCur(sValue2);
            switch (sCompareType)
            {
                case "<>":
                case "!=":
                    R = (sValue != sValue2);
                    break;
                case "<=":
                    R = (cValue <= cValue2);
                    break;
                case ">=":
                    R = (cValue >= cValue2);
                    break;
                case "<":
                    R = (cValue < cValue2);
                    break;
                case ">":
                    R = (cValue > cValue2);
                    break;
                case "==":
                // Any unrecognised operator, including an empty one, falls through to an equality
                // test on the normalised strings.
                default: //Im Zweifelsfall soll gleich signalisiert werden
                    R = (sValue == sValue2);
                    break;
            }
            return R;
        }

        /// <summary>
        /// Reads a field from the form record kept in the session cache, first as a Recordset under
        /// CurrentRecord and otherwise as a DynamicObject under CurrentDynValues. Document links in
        /// the value are replaced. The result is empty when neither record is present.
        /// </summary>
        private string msGetFormDataValue(PortalInfo oPortalInfo, string sDataField)
        {
            
            Recordset oRS;
            string R ="";

            oRS = (Recordset)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord");
            if (oRS != null)
            {
                if (!oRS.EOF)
                {
                    // If the recordset cannot supply the named field, the exception is discarded
                    // and the result stays empty.
                    try
                    {
                        R = oRS[sDataField].sValue;
                        R = Toolfunctions.gsReplaceDocLinks(oPortalInfo, R);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                DynamicObject oDynamicRecord = (DynamicObject)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues");
                if (oDynamicRecord != null)
                {
                    R = oDynamicRecord.sProp(sDataField);
                    R = Toolfunctions.gsReplaceDocLinks(oPortalInfo, R);
                }
            }
            return R;
        }

        /// <summary>
        /// Reads the condition's SQL clause, substitutes portal parameters into it and reports
        /// whether any row matches. An empty clause counts as false.
        /// </summary>
        private bool mbCheckSQLClause(PortalInfo oPortalInfo, int lConditionID)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            string sClause = DataMethods.gsGetDBValueCache(oClientInfo, "SQLClause", "tdWPShowConditions", "ConditionID=" + lConditionID.ToString());
            if (sClause.bIsNullOrEmpty())
                return false;

            sClause = Toolfunctions.gsReplaceWPParams(oPortalInfo, sClause);

            return DataMethods.gbDBExists(oClientInfo, "1", "", sClause);
        }

    }
}
