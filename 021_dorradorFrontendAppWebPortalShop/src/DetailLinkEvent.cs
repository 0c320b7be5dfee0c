/*
 * Rewrites detail-link parameters before a link is built so that a link to a shopping cart
 * position points to its product instead. OnBefore reads Name, ID and DetailLinkRefType from the
 * DynamicObject in oParam and replaces Name and ID in place. Other names pass through untouched.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
    public class DetailLinkEvent : ISysEvents2
    {
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, 
            ref bool bCancel, ref string sMsg)
        {
            DynamicObject oParams = (DynamicObject)oParam;
            if (oParams == null)
                return;

            string sName = oParams.get_sProp("Name", "");
            string sID = oParams.get_sProp("ID", "");
            string sLinkRefType = oParams.get_sProp("DetailLinkRefType", "");

            int lPosID;
            switch (sName)
            {
                case "ShoppingCartPosID":
                    if (sLinkRefType == "Products")
                    {
                        // The ID text is converted to an integer and used to look up the ProductID
                        // of that tdWPShoppingCartPos row. A position that isn't found falls back
                        // to the default 0, which is then written as the new ID.
                        lPosID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdWPShoppingCartPos", 
                            "PosID=" + DataTypeFunctions.glCInt(sID).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        oParams.set_Prop("Name", "ProductID");
                        oParams.set_Prop("ID", lPosID);
                    }
                    break;
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, 
            ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, 
            ref string sMsg)
        {
        }
    }
}
