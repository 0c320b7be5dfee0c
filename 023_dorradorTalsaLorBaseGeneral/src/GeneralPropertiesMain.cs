/*
 * Reacts after a save on the general properties process page. When the asset configuration dialog
 * is saved with a default last carrying amount of zero or less, it writes a Return flag and a
 * translated notice onto the event's parameter object. Only OnAfter does any work.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.General
{
    class GeneralPropertiesMain : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // Both names are lowercased before comparing, so callers may use any casing.
            if (StringFunctions.LCase(sPublisher) != "generalpropertiesprocess.aspx") return;
            if (StringFunctions.LCase(sEventName) != "save") return;

            DynamicObject oInformation = (DynamicObject)oParam;
            if (oInformation.get_sProp("DialogName", "") == "AssetConfig")
            {
                Sys.Xml.XmlNode oParams = (Sys.Xml.XmlNode)oInformation.get_oProp("Params", null);
                Sys.Xml.XmlNode oDefaultLastCarryingAmount = oParams.selectSingleNode("txtDefaultLastCarryingAmount");
                // If the dialog sent no such field, nothing is flagged.
                if (oDefaultLastCarryingAmount != null)
                {
                    // The text is converted to currency. "0" or "-5" triggers the notice, while
                    // "10" does not.
                    if (DataTypeFunctions.gcCCur(oDefaultLastCarryingAmount.text) <= 0.0M)
                    {
                        // The notice goes back through the same object the caller passed in.
                        oInformation.set_Prop("Return", true);
                        oInformation.set_Prop("ReturnText", Dictionary.gsTranslate(oClientInfo, "Bitte beachten Sie, dass die dorrador für eventuelle Abbuchungen einen Wert>0 benötigt."));
                    }
                }
            }
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

    }
}
