/*
 * Renders a post-back form around its child elements and applies the posted fields to the records
 * behind the current shopping cart. bExecuteCmd sorts the posted fields by name into contact,
 * address, customer and cart values. It writes each group with a two-pass update and stores every
 * posted value in the session under this element's ID. On the next draw, bDraw moves those stored
 * values to the generic CurrentDynValues session key before loading the data source record, which
 * carries what was entered into the redisplayed form.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using StringFunctions = dorrador.Sys.Tools.StringFunctions;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Elements.Forms;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	public class EditWebshopSummary : WPElement
	{
        public override bool bDraw(FastString osHTML)
        {
            string sClassButton;
            string sLink;
            string sDataSource;
            string sText;
            DynamicObject oDynValues;

            if (!bReadProps())
                return false;

            sClassButton = this.oProps.get_sProp("WPFormatButtonExt","");
            if (sClassButton.bIsNullOrEmpty())
                sClassButton = this.oProps.get_sProp("ClassButton","");

            sDataSource = this.oProps.get_sProp("DataSource","");

            //restore the values entered last time
            oDynValues = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString(), null);
            // The values saved by bExecuteCmd are copied to the shared CurrentDynValues key, and
            // CurrentRecord is cleared. This must happen before gbGetDataSourceRecord below runs.
            if (oDynValues != null)
            {
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDynValues);
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
            }

            // The data source name comes from the DataSource property, which bOnInsertNewElement
            // sets to WebshopSummary for new elements.
            FormTools.gbGetDataSourceRecord(this.moPortalInfo, sDataSource, this.lElementID);

            // The form posts back to the current page, over SSL when the SSL property is set.
            sLink = WebPortal.Base.Links.gsGetPageLink(this.moPortalInfo, moPage.lCurrentPageID, 0, this.oProps.get_bProp("SSL",false));

            osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\">" + StringFunctions.vbCrLf());
            // Child elements are drawn inside the form tag, so their inputs are part of the post.
            this.bDrawChildElements(osHTML);
            
            sText = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "CmdSend");
            // Without an element text for CmdSend, the dictionary translation of "Absenden" labels
            // the button.
            if (sText.bIsNullOrEmpty())
                sText = Dictionary.gsTranslate(this.moPortalInfo.oClientInfo,"Absenden", this.moPortalInfo.sLanguage);

            osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
            if (sClassButton.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClassButton + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            // The submit input has no name, so it is not posted. This hidden field is the last
            // field of the form markup, which the loop in bExecuteCmd relies on.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >" + StringFunctions.vbCrLf());
            osHTML.bAppend("</form>");
            return true;
        }

        public override bool bExecuteCmd()
		{
            ClientInfo oClientInfo = this.moPortalInfo.oClientInfo;
            bool bErr = false;

            if (!this.bReadProps())
                return false;

            // The contact and address updated below are the ones linked to the current cart, while
            // the customer comes from the login. Any of the three IDs may be 0, which skips its
            // block.
            int lShoppingCartID = FrontendApp.WebPortal.Shop.ShoppingCartFunctions.glGetCurrentShoppingCart(this.moPortalInfo, 1);
            int lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());
            int lAddresseID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());
            int lCustomerID = this.moPortalInfo.oLogInInfo.lCustomerID;
           
            DynamicObject oContactValues = new DynamicObject();
            DynamicObject oAddrValues = new DynamicObject();
            DynamicObject oQuoteValues = new DynamicObject();
            DynamicObject oCustValues = new DynamicObject();
            DynamicObject oSessionValues = new DynamicObject();

            // The loop stops one short of the last posted field, which in this form's markup is
            // the hidden txtWebPortalCmd. With no posted fields, Count - 2 is negative and the
            // loop does not run.
            for (int i = 0; i <= (this.moPortalInfo.oRequest.Form.Count - 2); i++)
            {
                string sKey;
                string sValue;

                // Keys are lower-cased so the switch matches regardless of the input names'
                // casing. Values are stripped of XSS before they are stored anywhere.
                sKey = StringFunctions.LCase(this.moPortalInfo.oRequest.Form.Keys[i]);
                sValue = this.moPortalInfo.oRequest.Form[i];
                StringFunctions.gbRemoveXSS(ref sValue);
                // Every field, including those the switch ignores, is kept for redisplay.
                oSessionValues.set_Prop(sKey, sValue);

                switch (sKey)
                {
                    case "name1":
                    case "name2":
                    case "street":
                    case "city":
                    case "country":
                    case "postalcode":
                    case "street2":
                        {
                            oAddrValues.set_Prop(sKey, sValue);
                            break;
                        }
                    // Phone and fax inputs are prefixed by their target so address and contact
                    // numbers can share the PhoneNr and FaxNr column names.
                    case "addressphone":
                        {
                            oAddrValues.set_Prop("PhoneNr", sValue);
                            break;
                        }
                    case "addressfax":
                        {
                            oAddrValues.set_Prop("FaxNr", sValue);
                            break;
                        }
                    case "contacttitle":
                    case "firstname":
                    case "lastname":
                    case "homepage":
                    case "email":
                    case "mobilephone":
                    case "birthdate":
                    case "addrtitle":
                        {
                            oContactValues.set_Prop(sKey, sValue);
                            break;
                        }
                    case "contactphone":
                        {
                            oContactValues.set_Prop("PhoneNr", sValue);
                            break;
                        }
                    case "contactfax":
                        {
                            oContactValues.set_Prop("FaxNr", sValue);
                            break;
                        }
                    case "desctext":
                    case "referenceordernumber":
                    case "referencetext":
                    case "referencesign":
                        {
                            oQuoteValues.set_Prop(sKey, sValue);
                            break;
                        }
                    // A delivery date is kept only when there is a cart and the value parses as a
                    // date. Otherwise it is dropped without notice.
                    case "deliverydate":
                        {
                            bool bIsDate;
                            if ((lShoppingCartID == 0) || string.IsNullOrEmpty(sValue))
                            {
                                bIsDate = false;
                            }
                            else
                            {
                                bIsDate= DataTypeFunctions.gbDate(sValue);
                            }
                            if (bIsDate)
                                oQuoteValues.set_Prop(sKey, sValue);
                            break;
                        }
                    // The VAT ID is the only posted field written to the customer record.
                    case "vatid":
                        {
                            oCustValues.set_Prop("EUVATNumber", sValue);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }

            // Stored under this element's ID so bDraw can restore the entered values, even if the
            // updates below fail.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString(), oSessionValues);

            if (lContactID != 0)
            {
                string sSql = "";
                Recordset rsContact = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContactID.ToString());
                // The first pass only checks whether the posted values produce an update
                // expression against the current row. Only then are ChangeDate and ChangeUser
                // added and the expression rebuilt. As a result, the audit columns are written
                // only when there is something else to change.
                bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oContactValues, rsContact, "", ref sSql);

                // A plain & is used, so both operands are evaluated. Both are already-computed
                // bools, so the result is the same as with &&.
                if (!string.IsNullOrEmpty(sSql) & bErr)
                {
                    oContactValues.set_Prop("ChangeDate", System.DateTime.Now);
                    oContactValues.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);

                    sSql = "";
                    bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oContactValues, rsContact, "", ref sSql);
                    if (bErr)
                        DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sSql, "ContactID=" + lContactID.ToString());
                }
            }

            // Same two-pass update as the contact, for the address linked to the cart.
            if (lAddresseID != 0)
            {
                string sSql = "";

                Recordset rsAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddresseID.ToString());
                bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oAddrValues, rsAddress, "", ref sSql);

                if (!string.IsNullOrEmpty(sSql) & bErr)
                {
                    oAddrValues.set_Prop("ChangeDate", System.DateTime.Now);
                    oAddrValues.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);

                    sSql = "";
                    bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oAddrValues, rsAddress, "", ref sSql);
                    if (bErr)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSql, "AddressID=" + lAddresseID.ToString());
                }
            }

            // Same two-pass update for the logged-in customer. Only EUVATNumber can change here
            // besides the audit columns.
            if (lCustomerID != 0)
            {
                string sSql = "";
                Recordset rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
                bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oCustValues, rsCustomer, "", ref sSql);

                if (!string.IsNullOrEmpty(sSql) & bErr)
                {
                    oCustValues.set_Prop("ChangeDate", System.DateTime.Now);
                    oCustValues.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);

                    sSql = "";
                    bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oCustValues, rsCustomer, "", ref sSql);
                    if (bErr)
                        DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", sSql, "CustomerID=" + lCustomerID.ToString());
                }
            }

            if (lShoppingCartID != 0)
            {
                string sSql = "";
                Recordset rsQuote = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());
                // The cart update gets no ChangeDate or ChangeUser. "deliverydate" is passed to
                // the expression builder, and the delivery date is then written separately as a
                // converted DateTime.
                bErr = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oQuoteValues, rsQuote, "deliverydate", ref sSql);

                if (!string.IsNullOrEmpty(sSql) & bErr)
                    DataMethods2.glDBUpdate(oClientInfo, "tdWPShoppingCarts", sSql, "ShoppingCartID=" + lShoppingCartID.ToString());

                string sDate = oQuoteValues.get_sProp("deliverydate", "");

                // The date was already validated in the loop. It is checked again here before
                // gdtCDate converts it.
                if ((!string.IsNullOrEmpty(sDate) && DataTypeFunctions.gbDate(sDate)))
                {
                    System.DateTime dDate = DataTypeFunctions.gdtCDate(sDate);
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "DeliveryDate=" + dDate.gs2Sql(true), "ShoppingCartID=" + lShoppingCartID.ToString());
                }
            }

            // bErr holds the result of the last block that ran. The success page is therefore
            // chosen by the last attempted update. For example, a failed contact update followed
            // by a successful cart update still sets TargetPageSuccess. If no ID was non-zero,
            // bErr stays false and no target page is set.
            if (bErr == true)
                this.moPortalInfo.lTargetPage = this.oProps.get_lProp("TargetPageSuccess", 0);

            return true;

        }
		
		/// <summary>
		/// A newly inserted element gets the WebshopSummary data source by default.
		/// </summary>
		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
            EditTools.gbSetElementPropertyValue(oClientInfo,base.lElementID,"DataSource", "WebshopSummary");

            return true;
		}

    }
}
