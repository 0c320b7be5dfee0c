/*
 * A shopping cart update button. bDraw renders a submit button plus hidden fields carrying the
 * cart ID and this element's ID as the command, and bExecuteCmd processes the resulting post. It
 * first checks that the posted cart is the user's current cart of that cart type. It then walks
 * the form keys, updating or removing positions from quantity_<PosID> fields and saving memo text
 * from textinfo_<PosID> fields, with mbPosInCart guarding every position write. Cart-level fields
 * and attributes are saved next. Then a before event may change the confirm flags, and the
 * confirmation, validation and lock checks run. The method either records an error or sets a
 * redirect, optionally moves all positions to another cart type, and raises the after event.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.TalsaLor.Base.Attributes;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	public class RefreshShoppingCart : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (!bReadProps()) return false;

			string sLabel;
			string sClass;
			// WPFormatButtonExt takes precedence, and ClassButton is used only when it is empty.
			sClass = oProps.get_sProp("WPFormatButtonExt", "");
			if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("ClassButton", "");

			sLabel = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "RefreshText", false);

			osHTML.bAppend("<input type=\"submit\" value=\"" + sLabel + "\"");
			osHTML.bAppend(" id=\"" + sElementName + "\"");
			if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
			// The button name embeds the element ID, and the hidden txtWebPortalCmd field below
			// carries the same ID so the post is routed back to this element.
			osHTML.bAppend(" name=\"SubmitWebPortalCmd_" + lElementID + "\" ");
			osHTML.bAppend(">");

			// The cart ID is rendered into the form so that bExecuteCmd can read it back from
			// txtShoppingCartID.
			osHTML.bAppend("<input type=\"hidden\" name=\"txtShoppingCartID\" value=\"" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartID") + "\" >");
			osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID + "\" >");

			return true;
		}

		public override bool bExecuteCmd()
		{
			decimal cQuantity;
			int lPosID;
			bool bCheckQuantityMin;
			bool bCheckQuantityBundle;
			int lShoppingCartID = 0;
			int lCartType;
			int lCurrentShoppingCart;

			if (!bReadProps())
				return false;

			bCheckQuantityBundle = oProps.get_bProp("CheckSalesBundleQuantity", false);
			bCheckQuantityMin = oProps.get_bProp("CheckSalesMinQuantity", false);

			string sValue;

			sValue = moPortalInfo.oRequest.Form["txtShoppingCartID"];
			// If the posted value contains a comma, only the text in front of it is converted to
			// the cart ID.
			int idx = StringFunctions.InStr(-1, sValue, ",", true);

			if (idx > 0)
				lShoppingCartID = DataTypeFunctions.glCInt(StringFunctions.Left(sValue, idx - 1));
			else
				lShoppingCartID = DataTypeFunctions.glCInt(sValue);

			lCartType = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "CartType", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID);

			lCurrentShoppingCart = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, lCartType);

			// A cart that is not the current cart of its type is rejected before anything is
			// written: an error is added, the target page stays the current one, and the method
			// returns true.
			if (lShoppingCartID != lCurrentShoppingCart)
			{
				moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
					"Beim Aktualisieren ist leider ein Fehler aufgetreten. Der Warenkorb konnte nicht ermittelt werden.", moPortalInfo.sLanguage));
				moPortalInfo.lTargetPage = moPage.lCurrentPageID;
				return true;
			}

			//  erst die Mengen auf Mindestmengen ueberpruefen
			foreach (string sFormKey in moPortalInfo.oRequest.Form)
			{
				// Keys are matched on their first 9 characters, ignoring case, and the PosID
				// starts at the 10th character, so "Quantity_17" updates position 17.
				if (StringFunctions.LCase(StringFunctions.Left(sFormKey, 9)) == "quantity_")
				{
					sValue = moPortalInfo.oRequest.Form[sFormKey];
					// An unparseable quantity stops the whole loop and redirects back. Positions
					// handled earlier in the loop keep their new values.
					if (!DataTypeFunctions.gbCCur(sValue, out cQuantity))
					{
						moPortalInfo.oClientInfo.bAddUserError("Fehler beim Aktualisieren", "Fehler beim Aktualisieren ist aufgetreten. Bitte überprüfen Sie Ihre Eingaben.");
						moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);
						return true;
					}

					// Quantities outside ±1,000,000,000 become 0, so with RemoveNullPos set such a
					// position is deleted.
					if (cQuantity > 1000000000) cQuantity = 0;
					if (cQuantity < -1000000000) cQuantity = 0;

					if (cQuantity < 0 && moProps.get_bProp("NoNegativeNumbers", false))
						cQuantity = 1;


					lPosID = DataTypeFunctions.glCInt(StringFunctions.Mid(sFormKey, 10));

					// Positions that do not belong to this cart are skipped, so form keys cannot
					// touch other carts' positions.
					if (!mbPosInCart(lPosID, lShoppingCartID))
						continue;

					if (cQuantity == 0 && moProps.get_bProp("RemoveNullPos", false))
					{
						// Position loeschen
						ShopFunctions.gbRemovePos(moPortalInfo, lPosID);
					}
					else
					{
						DynamicObject oQtyParams = new DynamicObject();

						oQtyParams.set_Prop("PortalInfo", moPortalInfo);
						oQtyParams.set_Prop("ShoppingCartID", lShoppingCartID);
						oQtyParams.set_Prop("PosID", lPosID);
						oQtyParams.set_Prop("Quantity", cQuantity);

						// Event handlers may change the quantity through oQtyParams, so the value is
						// read back before checking and saving.
						SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortalElementRefreshShoppingCart", "CheckQuantity", "", oQtyParams);

						cQuantity = oQtyParams.get_cProp("Quantity");

						// The min and bundle checks run only when the position row exists. A
						// failed check adds its message and returns at once, skipping the
						// remaining keys, the cart-level saves and both events.
						if (bCheckQuantityBundle || bCheckQuantityMin)
						{
							FastRecordset ofrPos;
							ofrPos = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ProductID, Unit", "tdWPShoppingCartPos", "PosID=" + lPosID);

							if (!ofrPos.EOF)
							{
								int lProdId = ofrPos[0].lValue;
								string sUnit = ofrPos[1].sValue;
								string sErrMsg = string.Empty;

								if (!ShopFunctions.gbCheckProductQuantity(moPortalInfo, lProdId, moPortalInfo.oLogInInfo.lCustomerID, cQuantity,
									sUnit, bCheckQuantityMin, bCheckQuantityBundle, ref sErrMsg))
								{
									moPortalInfo.oClientInfo.oErrors.bAdd(sErrMsg);
									return true;
								}
							}
						}

						ShopFunctions.gbRefreshPos(moPortalInfo, lPosID, cQuantity);
					}
				}
				else if (StringFunctions.LCase(StringFunctions.Left(sFormKey, 9)) == "textinfo_")
				{
					// The text is converted to plain text and then stripped of leading and
					// trailing commas, e.g. ",red,large," becomes "red,large".
					sValue = moPortalInfo.oRequest.Form[sFormKey];
					sValue = StringFunctions.gsConvertHTML2Plain(sValue);

					// am Anfang und am Ende alle Kommas entfernen
					
					while (sValue.EndsWith(","))
						sValue = sValue.Substring(0,sValue.Length-1);
					while (sValue.StartsWith(","))
						sValue = sValue.Substring(1);
					

					lPosID = DataTypeFunctions.glCInt(StringFunctions.Mid(sFormKey, 10));

					if (!mbPosInCart(lPosID, lShoppingCartID))
						continue;

					DataMethods2.gbUpdateMemo(moPortalInfo.oClientInfo, "tdWPShoppingCartPos", "TextInfo", sValue, "PosID=" + lPosID);
				}
			}

			// eventuell noch hochgeladene Dateien remanaen
			Toolfunctions.gsUploadFormularDocuments(moPortalInfo, 51, lShoppingCartID);

			// das Lieferdatum abspeichern
			string sDeliveryDate;

			// The delivery date is saved only for a known cart and only when the value parses as a
			// date; invalid input is ignored without an error.
			sDeliveryDate = moPortalInfo.oRequest.Form["DeliveryDate"];
			if (lShoppingCartID != 0 && !String.IsNullOrEmpty(sDeliveryDate))
			{
				if (DataTypeFunctions.gbDate(sDeliveryDate))
				{
					DateTime sdtDeliveryDate = DataTypeFunctions.gdtCDate(sDeliveryDate);
					DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "DeliveryDate=" + sdtDeliveryDate.gs2Sql(), "ShoppingCartID=" + lShoppingCartID);
				}
			}


			// DescText is written whenever the key is posted, even when empty, so an empty field
			// clears the stored text. The reference fields below are written only when non-empty.
			sDeliveryDate = moPortalInfo.oRequest.Form["DescText"];
			StringFunctions.gbRemoveXSS(ref sDeliveryDate);
			if (moPortalInfo.oRequest.Form.AllKeys.Contains("DescText") && lShoppingCartID != 0)
				DataMethods2.gbUpdateMemo(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "DescText", sDeliveryDate, "ShoppingCartID=" + lShoppingCartID);


			sDeliveryDate = moPortalInfo.oRequest.Form["ReferenceText"];
			if (lShoppingCartID != 0 && sDeliveryDate.bIsNotNullOrEmpty())
			{
				StringFunctions.gbRemoveXSS(ref sDeliveryDate);
				// The reference text is cut to 100 characters; ReferenceSign and
				// ReferenceOrderNumber are cut to 30.
				sDeliveryDate = StringFunctions.Left(sDeliveryDate, 100);
				DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "ReferenceText=" + DataTools.gsStr2Sql(sDeliveryDate), "ShoppingCartID=" + lShoppingCartID);
			}

			sDeliveryDate = moPortalInfo.oRequest.Form["ReferenceSign"];
			if (lShoppingCartID != 0 && sDeliveryDate.bIsNotNullOrEmpty())
			{
				StringFunctions.gbRemoveXSS(ref sDeliveryDate);
				sDeliveryDate = StringFunctions.Left(sDeliveryDate, 30);
				DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "ReferenceSign=" + DataTools.gsStr2Sql(sDeliveryDate), "ShoppingCartID=" + lShoppingCartID);
			}

			sDeliveryDate = moPortalInfo.oRequest.Form["ReferenceOrderNumber"];
			if (lShoppingCartID != 0 && sDeliveryDate.bIsNotNullOrEmpty())
			{
				StringFunctions.gbRemoveXSS(ref sDeliveryDate);
				sDeliveryDate = StringFunctions.Left(sDeliveryDate, 30);
				DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "ReferenceOrderNumber=" + DataTools.gsStr2Sql(sDeliveryDate), "ShoppingCartID=" + lShoppingCartID);
			}
			sDeliveryDate = moPortalInfo.oRequest.Form["AttentionOf"];
			if (lShoppingCartID != 0 && sDeliveryDate.bIsNotNullOrEmpty())
			{

				// Cart and position attributes are saved only when a non-empty AttentionOf field
				// is posted.
				mSaveShoppingCartAttributeValues(lShoppingCartID);
			}


			bool bError;
			bool bCheckOrder;
			bool bCheckOrder2;
			string sMsg;
			DynamicObject oParams;

			bError = false;
			sMsg = "";
			bCheckOrder = oProps.get_bProp("CheckConfirm");
			bCheckOrder2 = oProps.get_bProp("CheckConfirm2");


			// The same oParams object goes to both the before and the after event, so handlers can
			// change CheckConfirm and CheckConfirm2, which are read back afterwards.
			oParams = new DynamicObject();
			oParams.set_Prop("ShoppingCartID", lShoppingCartID);
			oParams.set_Prop("PortalInfo", moPortalInfo);
			oParams.set_Prop("Element", this);
			oParams.set_Prop("ShoppingCartID", lShoppingCartID);
			oParams.set_Prop("CheckConfirm", bCheckOrder);
			oParams.set_Prop("CheckConfirm2", bCheckOrder2);

			SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortalElement", "RefreshShoppingCartExecute", "", oParams);

			bCheckOrder = oParams.get_bProp("CheckConfirm");
			bCheckOrder2 = oParams.get_bProp("CheckConfirm2");

			if (bCheckOrder)
			{
				string sValOrder;
				sValOrder = moPortalInfo.oRequest.Form["ConfirmCond"];
				// The condition counts as confirmed if the value is "on" or converts to true. An
				// unchecked checkbox is not posted and therefore fails.
				if (sValOrder != "on" && !DataTypeFunctions.gbCBool(sValOrder))
					bError = true;

				if (bError)
				{
					sMsg = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "ErrText", false);

					if (sMsg.bIsNullOrEmpty())
						sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
							"Bitte bestätigen Sie die Geschäftsbedingungen", moPortalInfo.sLanguage);
				}
			}

			// The second confirmation is checked only if the first passed, so at most one
			// confirmation message is produced.
			if (!bError && bCheckOrder2)
			{
				string sValOrder;
				sValOrder = moPortalInfo.oRequest.Form["ConfirmCond2"];
				if (sValOrder != "on" && !DataTypeFunctions.gbCBool(sValOrder))
					bError = true;

				if (bError)
				{
					sMsg = Toolfunctions.gsGetElementText(moPortalInfo, lElementID, "ErrText2", false);

					if (sMsg.bIsNullOrEmpty())
						sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo,
							"Bitte bestätigen Sie die Widerrufsbedingungen", moPortalInfo.sLanguage);
				}
			}

			if (oProps.get_bProp("ValidateOrder"))
			{
				// sMsg is passed by ref, so validation may set or replace the message. The
				// fallback text is used only when it stays empty.
				if (!ShoppingCartFunctions.gbValidateShoppingCart(moPortalInfo, lShoppingCartID, ref sMsg, oProps.get_bProp("ValidateShipment")))
				{
					bError = true;
					if (sMsg.bIsNullOrEmpty())
						sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler beim Überprüfen des Warenkorbs", moPortalInfo.sLanguage);
				}
			}

			if (oProps.get_bProp("ValidateShipmentOnly"))
			{
				string sShipmentCond;
				sShipmentCond = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ShipmentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID);
				if (string.IsNullOrEmpty(sShipmentCond))
				{
					bError = true;
					if (sMsg.bIsNullOrEmpty())
						sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Keine Versandart angegeben.", moPortalInfo.sLanguage);
				}
			}

			// auf ProduktLocks pruefen
			if (!ShoppingCartFunctions.gbCheckProductOrderLocks(moPortalInfo, lShoppingCartID, ref sMsg))
				bError = true;


			// On error the message is added and no redirect is set. The PageID redirect happens
			// only when every check passed.
			if (bError)
			{
				if (sMsg.bIsNullOrEmpty())
					sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler beim Aktualisieren aufgetreten", moPortalInfo.sLanguage);

				moPortalInfo.oClientInfo.oErrors.bAdd(sMsg);
			}
			else if (oProps.get_lProp("PageID") != 0)
                moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, oProps.get_lProp("PageID"));

			int lTargetCartType;

			lTargetCartType = oProps.get_lProp("MoveToCartType");

			// Positions move to another cart type only without errors; the target cart is created
			// when the user has none of that type.
			if (!bError && lTargetCartType != 0)
			{
				int TargetCart = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, lTargetCartType);
				if (TargetCart == 0)
					TargetCart = ShoppingCartFunctions.glCreateShoppingCart(moPortalInfo, lTargetCartType);

				ShoppingCartFunctions.gbMoveAllPosToCart(moPortalInfo, lShoppingCartID, TargetCart, false);
			}

			// The after event is raised whether or not a check failed, with the oParams that were
			// given to the before event.
			SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortalElement", "RefreshShoppingCartExecute", "", oParams);

			return true;
		}

		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "RefreshText", "Aktualisieren");
			return true;
		}

		/// <summary>
		/// Checks that a position belongs to the given cart; every write to a position is guarded
		/// by this check.
		/// </summary>
		private bool mbPosInCart(int lPosID, int lShoppingCartID)
		{
			return DataMethods.gbDBExists(moPortalInfo.oClientInfo, "PosID", "tdWPShoppingCartPos",
				"PosID=" + lPosID + " AND ShoppingCartID=" + lShoppingCartID);
		}

		/// <summary>
		/// Attributes from Frontend save to BO
		/// </summary>
		/// <param name="lShoppingCartID"></param>
		private void mSaveShoppingCartAttributeValues(int lShoppingCartID)
		{
			// Keys starting with "Attr_" are handled either as cart attributes or, failing that,
			// as position attributes named "<attribute>_<PosID>". For example, "Attr_Color_17" is
			// not a cart attribute, so sPos is "17" and the attribute "Color" is set on position
			// 17. A name without "_" is taken as a position number in full.
			ClientInfo oClientInfo = moPortalInfo.oClientInfo;
			int lShoppingCartEntity = 5850;
			int lShoppingCartPosEntity = 5880;
			foreach (string sValue in moPortalInfo.oRequest.Form)
			{
				string sKey = sValue;

				if (sKey.StartsWith("Attr_"))
				{
					string sFormVal = moPortalInfo.oRequest.Form[sKey];
					sKey = sKey.Substring("attr_".Length);
				
					// check for shopping cart attributes
					if (DataMethods.gbDBExists(oClientInfo,"AttributeName", "tdAttributeTargets", "AttributeName=" + sKey.gs2Sql() + " AND AttributeEntity=" + lShoppingCartEntity, PublicEnums.wfEnumDataSources.wfDataSourceClient))
					{
						// The attribute type decides whether the posted value is stored as a
						// boolean or as the raw string.
						int iAttrType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + sKey.gs2Sql());
						// checkbox
						if (iAttrType == 4)
							AttributeFields.gbSetAttributeValue(oClientInfo, lShoppingCartEntity, lShoppingCartID, sKey, sFormVal.gbCBool());
						else
							AttributeFields.gbSetAttributeValue(oClientInfo, lShoppingCartEntity, lShoppingCartID, sKey, sFormVal);
					}
					// check for shopping cart pos attributes
					else
					{
						string sPos;
						sPos = sKey.Substring(sKey.LastIndexOf('_') + 1);
						if (!string.IsNullOrWhiteSpace(sPos))
						{
							int iPos = sPos.glCInt();
							if (iPos > 0 && mbPosInCart(iPos, lShoppingCartID))
							{
								// This strips "_" plus the position digits, e.g. "Color_17" minus
								// "17" and the underscore gives "Color".
								string sAttrKey = sKey.Substring(0, sKey.Length - sPos.Length - 1);
								if (!string.IsNullOrWhiteSpace(sAttrKey))
								{
									// Check if Attribute exists
									if (DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributeTargets", "AttributeName=" + sAttrKey.gs2Sql() + $" AND AttributeEntity={lShoppingCartPosEntity}", PublicEnums.wfEnumDataSources.wfDataSourceClient))
									{

										// Position attribute values are converted from HTML to
										// plain text before they are stored.
										AttributeFields.gbSetAttributeValue(moPortalInfo.oClientInfo, lShoppingCartPosEntity, iPos, sAttrKey, sFormVal.gsConvertHTML2Plain());
									}
								}
							}

						}
					}
				}
			}
		}
	}
}
