/*
 * Renders a drop-down of the shipment conditions allowed for the current cart and stores the one
 * the user picks. bDraw fetches the allowed conditions, optionally filtered by cart weight, and
 * corrects the cart's condition if it is not among them. It then lets a customizing event adjust
 * the SQL clause and lists the matching names with translated descriptions and optional costs.
 * Option values are encrypted by msEncryptValue. With ShowType 0 a change reloads the page with
 * SetShipment in the query string; with ShowType 1 a form with a submit button posts it.
 * bExecuteCmd reads either source, decrypts with msDecryptValue and saves the condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Elements.Forms;


namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class SetShipmentCombo : WPElement
    {
        public override bool bDraw( FastString osHTML)
        {
            const string sSourceClassName = "WPElementsShop.SetShipmentCombo.bDraw";
            const string sProgramm = "WPElementsShop.SetShipmentCombo";

            if (!this.bReadProps())
            {
                return false;
            }

            DynamicObject oProps = this.oProps;

            string sClass = oProps.get_sProp("WPFormatExt", "");
            if (string.IsNullOrEmpty(sClass))
            {
                sClass = oProps.get_sProp("Class", "");
            }

            string sButtonClass = oProps.get_sProp("WPFormatButtonExt", "");
            if (string.IsNullOrEmpty(sButtonClass))
            {
                sButtonClass = oProps.get_sProp("ClassButton", "");
            }

            // With ShowType 0, the onchange handler navigates to a page link that carries this
            // element's ID and the SetShipment value. With 1, the select is wrapped in a form with
            // a button. Any other value produces a bare select with neither.
            int show = oProps.get_lProp("ShowType", 0);
            bool bShowEmpty = oProps.get_bProp("ShowEmpty", false);
            bool bPrices = oProps.get_bProp("Prices", false);
            bool bBrBeforeBtn = oProps.get_bProp("BrBeforeButton", false);
            bool bCheckWeight = this.oProps.get_bProp("CheckWeight", false);
            string sURL;
            string sOnChange;
            if (show == 0)
            {
                sURL = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, "", this.lElementID);
                sOnChange = " onchange=\"window.location='" + sURL + "&SetShipment=' + document.getElementById('" + this.sElementName + "').value;\" ";
            }
            else
            {
                sURL = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, "", 0);
                sOnChange = "";
            }

            if (show == 1)
            {
                osHTML.bAppend("<form method=\"post\" action=\"" + sURL + "\" ");
                osHTML.bAppend(" id=\"" + this.sElementName + "_form\" ");
                osHTML.bAppend(" >");
            }

            ClientInfo orec = this.moPortalInfo.oClientInfo;

            osHTML.bAppend("<select");
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            osHTML.bAppend(" name=\"SetShipment\"");
            if (sClass.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + sClass + "\"");
            }
            osHTML.bAppend(sOnChange);

            osHTML.bAppend(">");

            // sShipmentCond is still empty at this point, so the empty option is always written as
            // selected when ShowEmpty is on.
            string sShipmentCond = "";

            if (bShowEmpty)
            {
                osHTML.bAppend("<option value=\"\" ");
                if (sShipmentCond.bIsNullOrEmpty())
                {
                    osHTML.bAppend(" selected ");
                }
                osHTML.bAppend("></option>");
            }


            int lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(this.moPortalInfo);
            decimal cCartTotalWeight = 0;
            ShoppingCart cart = null;
            string sCurrUnit = "";

            if (bCheckWeight)
            {
                // Cart weight is read only when CheckWeight is set. Otherwise 0 is passed together
                // with bCheckWeight false.
                cCartTotalWeight = DataMethods.gcGetDBValue(orec, "WeightS", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID.ToString());
            }
            Recordset rs = ShopFunctions.grsGetAllowedShipmentConditions(this.moPortalInfo, bCheckWeight, cCartTotalWeight);

            if (bShowEmpty)
            {
                // With ShowEmpty, a row whose first column is empty is appended, so lstDto and the
                // IN list built below include an empty name.
                rs.AddNew();
                rs.MoveLast();
                rs[0].Value = string.Empty;
            }

            List<DynamicObject> lstDto = rs.goDynObjectList();

            // An empty allowed list clears the selection. If the cart's condition matches no
            // allowed name (case-insensitive), the first allowed one is saved to the cart and a
            // script reloads the page. For example, if the cart has "X" and the allowed list is
            // "A", "B", then "A" is stored.
            if (lCartID != 0)
            {
                sShipmentCond = DataMethods.gsGetDBValue(orec, "ShipmentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID.ToString());

                if (lstDto.Count == 0)
                {
                    sShipmentCond = string.Empty;
                }
                else if (!lstDto.Exists(x => x.get_sProp("ShipmentCondName", "").ToLower() == sShipmentCond.ToLower()))
                {
                    sShipmentCond = lstDto[0].get_sProp("ShipmentCondName", "");
                    ShopFunctions.gbSetShipmentCondition(this.moPortalInfo, sShipmentCond);
                    osHTML.bAppend("<script>window.location.reload();</script>");
                }


                // Prices need the loaded cart, because gbGetShipmentCost computes each option's
                // cost against it.
                if (bPrices)
                {
                    cart = new ShoppingCart();
                    cart.bLoad(this.moPortalInfo, lCartID);
                    sCurrUnit = ShoppingCartFunctions.gsGetCurrUnit(this.moPortalInfo);
                }
            }

            // Customizing Hook
            DynamicObject oPara = new DynamicObject();
            // This clause and the cart ID are passed to the SetShipmentCombo before-event. A
            // handler may replace Clause, and a false result aborts the draw with false.
            string sClause = "tdShipmentConditions.Webshop=-1";

            oPara.set_Prop("PortalInfo", this.moPortalInfo);
            oPara.set_Prop("CartID", lCartID);
            oPara.set_Prop("Clause", sClause);

            if (!SysEvents.gbRaiseBeforeEventObject(this.moPortalInfo.oClientInfo, "WebPortal", "SetShipmentCombo", "", oPara))
            {
                return false;
            }

            sClause = oPara.get_sProp("Clause", "");

            string sShipmentCondMultiFilter = this.oProps.get_sProp("ShipmentConditionMultiFilter", "");
            if (!string.IsNullOrEmpty(sShipmentCondMultiFilter))
            {
                // The filter is a semicolon-separated list, with each name quoted by gs2Sql. For
                // example, "A;B" becomes two quoted names joined by a comma inside IN ( ).
                sShipmentCondMultiFilter = string.Join(",", sShipmentCondMultiFilter.Split(';').Select(s => s.gs2Sql()));
                sClause = DataTools.gsClauseAnd(sClause, "ShipmentCondName IN (" + sShipmentCondMultiFilter + ")");
            }

            string sAllowedShipmentConditions = string.Empty;

            // Builds a quoted, comma-separated list of the allowed names. The comma is skipped
            // after the element that is the list's last one.
            foreach (DynamicObject o in lstDto)
            {
                sAllowedShipmentConditions += o.get_sProp("ShipmentCondName", "").gs2Sql();
                if (o != lstDto.Last())
                {
                    sAllowedShipmentConditions += ",";
                }
            }

            sClause = sClause.gsClauseAnd(" tdShipmentConditions.ShipmentCondName IN (" + sAllowedShipmentConditions + ")");
            var rs2 = DataMethods.grsGetDBRecordset(orec, "ShipmentCondName,ShipmentCondDesc", "tdShipmentConditions", sClause, "", "ShipmentCondDesc");
            // The query sorted by the untranslated description. For languages other than "D", the
            // descriptions are translated, the recordset is re-sorted on column 1, and it is
            // rewound with MoveFirst before the output loop.
            if (this.moPortalInfo.sLanguage != "D")
            {
                while (!rs2.EOF)
                {
                    rs2[1].Value = Dictionary.gsTranslateUserLanguage(orec, rs2[1].sValue, this.moPortalInfo.sLanguage);
                    rs2.MoveNext();
                }
                DataTools.gbReOrderRs(ref rs2, 1);
                rs2.MoveFirst();
            }
            while (!rs2.EOF)
            {
                string sValue = rs2[0].sValue;
                string sValueDesc = rs2[1].sValue;

                // The option value is the encrypted name. The selected match compares the plain
                // names in upper case.
                osHTML.bAppend("   <option value=\"" + msEncryptValue(sValue) + "\"");

                if (sShipmentCond.bIsNotNullOrEmpty())
                {
                    if (StringFunctions.UCase(sShipmentCond) == StringFunctions.UCase(sValue))
                    {
                        osHTML.bAppend(" selected ");
                    }
                }

                // Only angle brackets are escaped in the description text.
                sValueDesc = sValueDesc.Replace("<", "&lt;");
                sValueDesc = sValueDesc.Replace(">", "&gt;");

                if (bPrices && cart != null)
                {
                    decimal cPreis = 0;
                    decimal cDummy = 0;
                    // Only the first cost output is used. It is appended with two decimals and the
                    // currency unit when it is not zero.
                    ShopFunctions.gbGetShipmentCost(this.moPortalInfo, cart, sValue, ref cPreis, ref cDummy);

                    if (cPreis != 0)
                    {
                        sValueDesc += " (" + DataTypeFunctions.gsFormatNumber(cPreis, 2) + " " + sCurrUnit + ")";
                    }
                }

                osHTML.bAppend(" >" + sValueDesc + "</option>" + StringFunctions.vbCrLf());
                rs2.MoveNext();
            }
            osHTML.bAppend("</select>");

            if (show == 1)
            {

                if (bBrBeforeBtn)
                {
                    osHTML.bAppend("<BR>");
                }
                string sButtonText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "TextButton", false);

                osHTML.bAppend("<input type=\"submit\" value=\"" + sButtonText + "\"");
                osHTML.bAppend(" id=\"" + this.sElementName + "_button\"");
                if (sButtonClass.bIsNotNullOrEmpty())
                {
                    osHTML.bAppend(" class=\"" + sButtonClass + "\"");
                }


                osHTML.bAppend(">");

                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");
                osHTML.bAppend("</form>");
            }


            return true;
        }

        /// <summary>
        /// The &lt;wfXML&gt; wrapper is stripped for the option value. msDecryptValue adds it back,
        /// so the two methods must stay in step.
        /// </summary>
        private string msEncryptValue(string sValue)
        {
            string sEncrypted = XmlFunctions.gsXMLEncrypt(sValue, "op!t1on");
            sEncrypted = sEncrypted.Replace("<wfXML>", string.Empty).Replace("</wfXML>", string.Empty);
            return sEncrypted;
        }

        private string msDecryptValue(string sValue)
        {
            string sToDecrypt = "<wfXML>" + sValue + "</wfXML>";
            string sDecrypted = XmlFunctions.gsXMLDecrypt(sToDecrypt, "op!t1on");
            return sDecrypted;
        }


        public override bool bExecuteCmd()
        {
            if (!this.bReadProps())
            {
                return false;
            }

            // The query string (ShowType 0) is checked before the posted form (ShowType 1). An
            // empty decrypted value is saved only when ShowEmpty is on; otherwise nothing changes.
            string sShipmentCondition = this.moPortalInfo.oRequest.QueryString["SetShipment"];
            if (sShipmentCondition.bIsNullOrEmpty())
            {
                sShipmentCondition = this.moPortalInfo.oRequest.Form["SetShipment"];
            }
            sShipmentCondition = msDecryptValue(sShipmentCondition);
            if (!string.IsNullOrEmpty(sShipmentCondition) || this.oProps.get_bProp("ShowEmpty", false))
            {
                return ShopFunctions.gbSetShipmentCondition(this.moPortalInfo, sShipmentCondition);
            }

            return true;
        }

        /// <summary>
        /// Sets the default text of the ShowType 1 submit button when the element is first placed.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "TextButton", "Auswählen", false);
            return true;
        }
    }
}
