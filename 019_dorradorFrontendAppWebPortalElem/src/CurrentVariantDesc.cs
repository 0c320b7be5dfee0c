/*
 * Shows one field of the product variant named by the page's VariantID and ProductID parameters.
 * The field is wrapped in a label tag and prefixed by the element's "Desc" text. Two
 * customer-specific fields are read per template customer instead. When the value is empty, a
 * configured fallback element can be drawn in its place.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using StringFunctions = dorrador.Sys.Tools.StringFunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	public class CurrentVariantDesc : WPElement
	{	
        public override bool bDraw(FastString osHTML)
        {
            bool bAddBR; string sClass; string sField; int lVariantID; int lProductID; string sDesc; string sValue;
            if (!bReadProps())
                return false;

            bAddBR = this.oProps.get_bProp("AddBR", false);
            sClass = this.oProps.get_sProp("WPFormatTextExt", "");
            // WPFormatTextExt wins over the older ClassText property. ClassText is read only when
            // WPFormatTextExt is empty.
            if (string.IsNullOrEmpty(sClass))
                sClass = this.oProps.get_sProp("ClassText", "");

            sField = this.oProps.get_sProp("Field","");
            // With no Field property the variant's VariantDesc column is shown.
            if (string.IsNullOrEmpty(sField))
                sField = "VariantDesc";

            lVariantID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "VariantID");
            lProductID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ProductID");
            // Without a product there is nothing to look up, so nothing is drawn and the optional
            // BR is skipped too.
            if (lProductID == 0)
                return true;

            sDesc = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Desc");
            // These two columns live per customer in tdProductCustomerVariants. The customer ID
            // comes from glGetTemplateCustomer, converted to text for the filter.
            if (sField=="CustomerPurchaseNumber"||sField=="CustomerVariantDesc")
            {
                sValue = dorrador.FrontendApp.WebPortal.Shop.ProductFunctions.glGetTemplateCustomer(this.moPortalInfo).ToString();
                sValue = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, sField, "tdProductCustomerVariants", "ProductID="+ lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() +" AND CustomerID=" + sValue, "");
            }
            else
            {
                sValue = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, sField, "tdProductVariants", "VariantID=" + lVariantID.ToString() + " AND ProductID=" + lProductID.ToString());
            }
            // The value is run through the user-language dictionary before output. The Desc text
            // is placed in front of it inside the same tag.
            if (!string.IsNullOrEmpty(sValue))
            {
                osHTML.bAppend("<" + this.moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + this.sElementName + "\" ");
                if (!string.IsNullOrEmpty(sClass))
                    osHTML.bAppend(" class=\"" + sClass + "\" ");
                osHTML.bAppend(">");
                osHTML.bAppend(sDesc);
                osHTML.bAppend(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, sValue, this.moPortalInfo.sLanguage));
                osHTML.bAppend("</" + this.moPortalInfo.sLabelTag + ">");
            }
            else
            {
                // The fallback element is drawn only if it is configured, is not this element
                // itself and is allowed for the portal. The self check keeps the element from
                // drawing itself again.
                int lEmptyElementID = 0;
                lEmptyElementID = this.oProps.get_lProp("EmptyElementID", 0);
                if (lEmptyElementID != 0)
                {
                    if (lEmptyElementID != this.lElementID)
                    {
                        if (WPElement.gbElementIsAllowed(this.moPortalInfo, lEmptyElementID))
                        {
                            this.bDrawElement(osHTML, lEmptyElementID);
                        }
                    }
                }
            }

            // The BR is appended whether the value or the fallback was drawn, or neither.
            if (bAddBR == true)
                osHTML.bAppend("<BR>");
            return true;
        }
	}
}
