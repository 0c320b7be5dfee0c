/*
 * Renders a credit-card type picker as an HTML select element, with an optional label before it
 * and an optional line break after it. bDraw reads the element's properties and collects the
 * enabled card types into two parallel semicolon-joined lists, one of display texts and one of
 * option values. It then writes one option per shared index. bOnInsertNewElement stores a
 * DataField property value of "cc_typ" on a newly inserted element.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;



namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class IPaymentCreditCardListCombo : dorrador.FrontendApp.WebPortal.Base.WPElement
    {

        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
			string sClass, sClassLabel;
            string sDataField = "cc_type";
            string sValues = "";
            string sValuesAttr = "";

            // When the properties cannot be read, nothing is appended and false is returned.
            if (!bReadProps())
                return false;

			// The extended format property wins, and "Class" is used only when it is empty; the
			// label class below follows the same rule.
			sClass = this.oProps.get_sProp("WPFormatExt", "");
			if (sClass.bIsNullOrEmpty())
                    sClass = this.oProps.get_sProp("Class", "");
			
			sClassLabel = this.oProps.get_sProp("WPFormatLabelExt", "");
			if (sClassLabel.bIsNullOrEmpty())
                    sClassLabel = this.oProps.get_sProp("ClassLabel", "");

            // A card is enabled only when its property equals exactly "true". The order of these
            // blocks fixes the option order. For example, with MasterCard and AmexCard enabled,
            // sValues becomes "Master-Card;Amex-Card" and sValuesAttr becomes
            // "MasterCard;AmexCard".
            if (this.oProps.get_sProp("MasterCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "Master-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "MasterCard");
            }

            if (this.oProps.get_sProp("VisaCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "Visa-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "VisaCard");
            }

            if (this.oProps.get_sProp("AmexCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "Amex-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "AmexCard");
            }

            if (this.oProps.get_sProp("DinersClubCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "DinersClub-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "DinersClubCard");
            }

            if (this.oProps.get_sProp("JCBCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "JCB-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "JCBCard");
            }

            if (this.oProps.get_sProp("SoloCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "Solo-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "SoloCard");
            }

            if (this.oProps.get_sProp("DiscoverCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "Discover-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "DiscoverCard");
            }

            if (this.oProps.get_sProp("MaestroCard", "") == "true")
            {
                sValues = this.msAddString(sValues, "Maestro-Card");
                sValuesAttr = this.msAddString(sValuesAttr, "MaestroCard");
            }

            // AddBR defaults to false, so a trailing break is written only when it is set.
            var addBR = this.oProps.get_bProp("AddBR", false);

            // The label is written only when the element has non-empty LabelText. Its tag comes
            // from the portal info, and its id is "lbl" plus the element name.
            var lText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "LabelText", false);
            if (lText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<" + this.moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl" + this.sElementName + "\"");
                if (sClassLabel.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassLabel + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(lText);
                osHTML.bAppend("</" + this.moPortalInfo.sLabelTag + ">");
            }

			osHTML.bAppend("<select");
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            osHTML.bAppend(" name=\"" + sDataField + "\"");

            if (sClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClass + "\"");
			
            osHTML.bAppend(">");

            var sMenu = StringFunctions.Split(sValues, ";");
            var sCodes = StringFunctions.Split(sValuesAttr, ";");

            // The loop runs to the smaller upper bound, so every index is valid in both arrays.
            // Both lists are appended in lockstep above, so their lengths match as built.
            int ubound = BasicFunctions.UBound(sCodes);

            if (BasicFunctions.UBound(sMenu) < ubound)
                ubound = BasicFunctions.UBound(sMenu);

            for (int i = 0; i <= ubound; i++)
            {
                string sCode = sCodes[i];
                var sName = sMenu[i];

                osHTML.bAppend("   <option value=\"" + sCode + "\"");

                // Only angle brackets are escaped, and only in the display text; the option value
                // is written unchanged.
                sName = sName.Replace("<", "&lt;");
                sName = sName.Replace(">", "&gt;");

                osHTML.bAppend(" >" + sName + "</option>" + StringFunctions.vbCrLf());
            }
            

			osHTML.bAppend("</select>" +  StringFunctions.vbCrLf());

            if (addBR)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            return true;
            
        }
        /// <summary>
        /// Joins with ";" and returns the new text alone when the source is null or empty, so the
        /// list never starts with a separator.
        /// </summary>
        private string msAddString(string sSource, string sAddText)
        {
            if (String.IsNullOrEmpty(sSource))
                return sAddText;
            else
                return sSource + ";" + sAddText;
        }

        /// <summary>
        /// Always returns true after storing the property.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {

            EditTools.gbSetElementPropertyValue(oClientInfo, this.mlElementID, "DataField", "cc_typ");


            return true;
        }

    }

}
