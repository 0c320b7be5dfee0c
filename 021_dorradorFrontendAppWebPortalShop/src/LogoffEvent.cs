/*
 * Before a logoff, clears the session's current shopping cart for every cart type. OnBefore reads
 * PortalInfo from the DynamicObject in oParam and, for each TypeID in tdWPShoppingCartTypes, sets
 * the current cart of that type to 0; the cart records themselves are not changed here.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class LogoffEvent : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            DynamicObject oParams = (DynamicObject)oParam;
            if (oParams == null)
                return;
            PortalInfo oPortalInfo = (PortalInfo)oParams.get_oProp("PortalInfo", null);
            if (oPortalInfo == null)
                return;

            FastRecordset orsTypes = DataMethods.gfrsGetFastRecordset(oClientInfo, "TypeID", "tdWPShoppingCartTypes", "", "", "TypeID");
            while (!orsTypes.EOF)
            {
                // Cart ID 0 marks that no cart is current for this type.
                ShoppingCartFunctions.gbSetCurrentShoppingCart(oPortalInfo, 0, orsTypes[0].lValue /* CartType */);
                orsTypes.MoveNext();
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
