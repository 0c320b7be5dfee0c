/*
 * Handles the after-event of a newsletter send. It looks up the portal page tied to the emission
 * and builds a PortalInfo for that page's portal in the recipient's language. It then logs in as
 * the recipient's address, contact and customer, and renders the page, so the rendered output
 * replaces the mail text carried in the event object. OnBefore and OnInfo do nothing.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Main
{
    /// <summary>
    /// Ersetzung von Platzhaltern beim Versenden von Newslettern
    /// </summary>
    public class CRMNewsletterEvent : ISysEvents2
    {



        #region ISysEvents2 Member



        /// <summary>
        /// oParam must be a DynamicObject, because the cast throws for anything else. Only the Text
        /// property is written back, and only when the emission has a page; the EMail and Text
        /// values read at the start are not used for the result.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            DynamicObject oEventInfo = (DynamicObject)oParam;
            int lAddressID = oEventInfo.get_lProp("AddressID", 0);
            int lContactID = oEventInfo.get_lProp("ContactID", 0);
            string sEMail = oEventInfo.get_sProp("EMail", "");
            string sHtmlText = oEventInfo.get_sProp("Text", "");
            int lEmissionID = oEventInfo.get_lProp("EmissionID", 0);
            // An emission without a WPPageID yields 0, and the handler then returns with Text left
            // exactly as it came in.
            int lPageID = DataMethods.glGetDBValue(oClientInfo, "WPPageID", "tdNewsletterEmissions", "EmissionID=" + lEmissionID.ToString());
            if (lPageID == 0)
                return;
            PortalInfo oPortalInfo = new PortalInfo();
            int lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lPageID.ToString());
            oPortalInfo.oClientInfo = oClientInfo;
            oPortalInfo.lPortalID = lPortalID;
            oPortalInfo.sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID);
            // The default language comes from the portal row, with "D" as the last fallback. The
            // address's own Language, read next, takes priority, so an address without a language
            // gets the portal default.
            if (string.IsNullOrEmpty(oPortalInfo.sDefaultTextLanguage)) {
                oPortalInfo.sDefaultTextLanguage = DataMethods.gsGetDBValue(oClientInfo, "DefaultLanguage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID);
                if (string.IsNullOrEmpty(oPortalInfo.sDefaultTextLanguage)) oPortalInfo.sDefaultTextLanguage = "D";
            }           
            oPortalInfo.sLanguage = DataMethods.gsGetDBValue(oClientInfo, "Language", "tdAddresses", "AddressID=" + lAddressID);
            if (string.IsNullOrEmpty(oPortalInfo.sLanguage)) oPortalInfo.sLanguage = oPortalInfo.sDefaultTextLanguage;
            // With PortalID 0 the settings query is skipped, and PortalInfo keeps its initial link
            // and catalog settings. LabelTag is only overwritten when the column holds a non-empty
            // value.
            if (oPortalInfo.lPortalID != 0)
            {
                FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "LinkURL,LinkURLSSL,UseAbsoluteLinks,ProductDetailPage,ProductCatalogHierarchy,UsePageLeaveLogging,SetCatalogID,LabelTag,MultipleProductDetailPages",
                    "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString());
                if (!frs.EOF)
                {
                    oPortalInfo.sLinkURL = frs[0].sValue;
                    oPortalInfo.sLinkURLSSL = frs[1].sValue;
                    oPortalInfo.bUseAbsoluteLinks = frs[2].bValue;
                    oPortalInfo.lFixedProductDetailPage = frs[3].lValue;
                    oPortalInfo.bCompleteHierarchy = frs[4].bValue;
                    oPortalInfo.bUsePageLeaveLogging = frs[5].bValue;
                    oPortalInfo.bSetCatalogID = frs[6].bValue;
                    if (!string.IsNullOrEmpty(frs[7].sValue)) oPortalInfo.sLabelTag = frs[7].sValue;
                    oPortalInfo.bMultipleProductDetailPages = frs[8].bValue;
                }
            }
            // The session cache is cleared before the login and the parameter writes that follow,
            // so values cached earlier in this session are not reused for this recipient's render.
            oClientInfo.oSessionCache.gbClearCache();
            // An address can have several customer rows, and the ORDER BY (InActive descending,
            // then CustomerID) decides which CustomerID comes back. No row gives 0, which is still
            // passed on to the login and params.
            int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "AddressID=" + lAddressID + " ORDER BY InActive DESC, CustomerID");
            LogInFunctions.gbDirectLogin(oPortalInfo, lAddressID, lContactID, lCustomerID);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "AddressID", lAddressID);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "ContactID", lContactID);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CustomerID", lCustomerID);
            // The page is drawn after the recipient login and the AddressID/ContactID/CustomerID
            // params are set, so its output reflects this recipient; whatever ends up in sResult
            // becomes the new Text.
            FastString sResult = new FastString();
            PageFunctions.bDrawPage(oPortalInfo, lPageID, sResult);
            oEventInfo.set_Prop("Text", sResult.sString);
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        #endregion



    } // CRMNewsletterEvent
} // dorrador.FrontendApp.WebPortal.Main
