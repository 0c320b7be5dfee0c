/*
 * Renders an HTML form that posts a product, with optional quantity, unit and variant, back to
 * this element, and handles that post by adding the product to a shopping cart. bDraw reads the
 * element properties and resolves the product and variant, either from portal parameters or from a
 * sales order position. It then builds the form's target link and writes the label, quantity
 * input, unit select, child elements, button and hidden fields. bExecuteCmd reads the same field
 * names back, checks the quantity and resolves a variant through mlGetVariantID when the product
 * has mandatory dimensions. It then adds the cart position and can remove a matching position from
 * another cart type. The field names written in bDraw (sElementName + "_Value", sElementName +
 * "_Unit", txtProductID, txtVariantID) must stay in step with the names read in bExecuteCmd and
 * mlGetVariantID.
 */
using System;
using System.Collections.Generic;

using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>Dieses Template stellt eine Eingabezeile und einen Button bereit<br />
    /// um einen Artikel in den Warenkorb zu legen</summary>
    //********************************************************************
    public class AddToShoppingCart : WebPortal.Base.WPElement
    {
      /// <summary>Das HTML wird erzeugt<br />
      /// 
      /// Wird die Usage SalesOrderPos verwendet muss eine Bestellposition<br />
      /// vorhanden sein.</summary>
      /// <param name="osHTML">Übernimmt die Rückgabe des generierten HTML</param>
      /// <returns>Im Fehlerfall wird False zurückgegeben.Wurde an der PropValue bWithInput <br />
      /// True übergeben wird ein Eingabefeld eingeblendet.</returns>
      public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
      {
        // Starts empty so that the fallback link further down is used whenever the LogValueID
        // switch matches no case.
        string sTargetLink = string.Empty;
        string sText, sFormClass, sInputClass, sLabelClass, sLabelMEClass, sUnitsClass, sButtonClass;
        string sInputText, sInputMEText;
        string sImageSrc;
        string sUserEvents;
        bool bWithInput, bWithAnchor, bWithUnits, bWithInputPreselected, bOnlySalesUnit, bCheckSalesMinQuantity, bCheckSalesBundleQuantity;
        string sUsageType;
        string sAnchorName = "";
        // Product and variant default to the page's portal parameters; in SalesOrderPos usage both
        // are replaced by the values from the order position.
        int lProductID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
        int lVariantID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");

        // Properties must be loaded before any oProps read; if loading fails nothing is written to
        // osHTML.
        if (bReadProps() == false) return false;

        //Properties auslesen
        bool bNoID = oProps.get_bProp("NoID");

        sUsageType = oProps.get_sProp("UsageType");
        bWithInput = oProps.get_bProp("WithInput");
        bWithAnchor = oProps.get_bProp("WithAnchor");
        bWithUnits = oProps.get_bProp("WithUnits");
        sInputText = oProps.get_sProp("DefaultValue");
        bWithInputPreselected = oProps.get_bProp("PreSelectSalesUnit");
        bOnlySalesUnit = oProps.get_bProp("OnlySalesUnit");
        bCheckSalesMinQuantity = oProps.get_bProp("CheckSalesMinQuantity");
        bCheckSalesBundleQuantity = oProps.get_bProp("CheckSalesBundleQuantity");

        sButtonClass = oProps.get_sProp("WPFormatButtonExt");
        // The *Ext format property wins; the matching Class* property is only a fallback when the
        // first is null or empty. The five blocks below follow the same rule.
        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sButtonClass)) sButtonClass = oProps.get_sProp("ClassButton");

        sInputClass = oProps.get_sProp("WPFormatInputExt");
        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sInputClass)) sInputClass = oProps.get_sProp("ClassInput");

        sLabelClass = oProps.get_sProp("WPFormatLabelExt");
        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sLabelClass)) sLabelClass = oProps.get_sProp("ClassLabel");

        sLabelMEClass = oProps.get_sProp("WPFormatLabelMEExt");
        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sLabelMEClass)) sLabelMEClass = oProps.get_sProp("ClassLabelME");

        sUnitsClass = oProps.get_sProp("WPFormatUnitsExt");
        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sUnitsClass)) sUnitsClass = oProps.get_sProp("ClassUnits");

        sFormClass = oProps.get_sProp("WPFormatFormExt");
        if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sFormClass)) sFormClass = oProps.get_sProp("ClassForm");

        //Evtl.Image-Button
        sImageSrc = oProps.get_sProp("ImagePath");
        // A TargetPage of 0 is replaced by the current page before the page setting is looked up.
        int lTargetPage = oProps.get_lProp("TargetPage");



        //Bei Verwendung in einer Bestellposition Artikel und Variante aus der Position ermitteln
        if (sUsageType == "SalesOrderPos")
        {
          int lOrderPosID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "OrderPosID");
          // Without an order position ID the element renders nothing but still reports success.
          if (lOrderPosID == 0) return true;

          // The LEFT JOIN keeps the position row even when it has no variant rows.
          dorrador.Sys.Data.FastRecordset orOrderPosFRS =
            dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo,
                                                     "Pos.ProductID,PosVar.VariantID,Pos.Quantity",
                                                     "tdSalesOrderPos Pos LEFT JOIN tdSalesOrderPosVariants PosVar ON PosVar.OrderPosID = Pos.OrderPosID",
                                                      "Pos.OrderPosID=" + lOrderPosID);

          // An unknown position also renders nothing and returns true.
          if (orOrderPosFRS.EOF) return true;

          // Column indexes follow the select list: 0 is ProductID, 1 is VariantID.
          lProductID = orOrderPosFRS[0].lValue;
          lVariantID = orOrderPosFRS[1].lValue;
        }

        //Bild im Button anzeigen
        if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sImageSrc))
          sImageSrc = WebPortal.Base.Toolfunctions.gsGetImagePath(moPortalInfo, true) + "/" + sImageSrc;

        //Ziel-Link erzeugen
        if (lTargetPage == 0) lTargetPage = moPage.lCurrentPageID;

        // The LogValueID of the target page decides which ID goes into the link, but every branch
        // builds the link for moPage.lCurrentPageID, not for lTargetPage.
        int lLogValueID = WebPortal.Base.Toolfunctions.glGetPageSetting(moPortalInfo, lTargetPage, "LogValueID");
        switch (lLogValueID)
        {
          case 3:  //Produkt
            {
              // Uses lProductID as resolved above, so in SalesOrderPos usage this is the
              // position's product.
              sTargetLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL"), "", 0, lProductID);
              break;
            }
          case 4:  //Katalog
            {
              int lCatalogID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID");
              sTargetLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL"), "", 0, 0, lCatalogID);
              break;
            }
          case 5:  //Artikeltext
            {
              int lTextID = WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "TextID");
              sTargetLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, lTextID, oProps.get_bProp("SSL"), "", 0, 0, 0);
              break;
            }
        
        }

        // Any other LogValueID, or a branch that yields an empty link, falls back to a plain link
        // to the current page with the SSL setting.
        if (string.IsNullOrEmpty(sTargetLink))
          sTargetLink = WebPortal.Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL"));

        //Textbausteinevents
        sUserEvents = WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "UserEvents", true);

        //Anker erzeugen
        if (bWithAnchor)
        {
          // Reads the ProductID portal parameter again rather than lProductID. In SalesOrderPos
          // usage the anchor name therefore follows the page parameter, not the position's
          // product.
          sAnchorName = "anchor_" + sElementName + WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID").ToString();
          osHTML.bAppend("<a name=\"" + sAnchorName + "\" ></a>");
          // The fragment is appended to the form action, so after the post the browser lands at
          // this anchor.
          sTargetLink += "#" + sAnchorName;
        }

        //FORM-Tag
        osHTML.bAppend("<form ");

        osHTML.bAppend(" method=\"post\" action=\"" + sTargetLink + "\"");
        if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sFormClass))
          osHTML.bAppend(" class=\"" + sFormClass + "\" ");

        osHTML.bAppend(">");


        //Eingabezeile erzeugen
        if (bWithInput)
        {
          // The label span is written only when the LabelText short text is not empty.
          sInputMEText = gsGetShortText("LabelText");
          if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sInputMEText))
          {
            osHTML.bAppend("<span ");
            if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "_Label\"");
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sLabelClass))
              osHTML.bAppend(" class=\"" + sLabelClass + "\" ");

            osHTML.bAppend(">");
            osHTML.bAppend(sInputMEText);
            osHTML.bAppend("</span>");
          }

          // The quantity prefill from minimum or bundle quantity is computed only without a unit
          // select; with units the DefaultValue property is used unchanged.
          if (!bWithUnits)
          {
            // The minimum quantity is looked up for the logged-in customer ID; each value is 0
            // when its check is switched off.
            decimal cMinQuantity = bCheckSalesMinQuantity? ShopFunctions.gcGetProductMinQuantity(moPortalInfo, moPortalInfo.oLogInInfo.lCustomerID, lProductID):0;
            decimal cBundleQuantity = bCheckSalesBundleQuantity ? ShopFunctions.gcGetProductBundleQuantity(moPortalInfo, lProductID):0;
            decimal cMinNumber = 0;

            if (bCheckSalesMinQuantity && !bCheckSalesBundleQuantity)
              cMinNumber = cMinQuantity;
            else if (bCheckSalesBundleQuantity && !bCheckSalesMinQuantity)
              cMinNumber = cBundleQuantity;
            else if (bCheckSalesBundleQuantity & bCheckSalesMinQuantity)
            {
              // With both checks on, a zero on either side lets the other value win. Otherwise the
              // minimum is rounded up to a whole number of bundles: min 5, bundle 3 gives
              // Ceiling(5/3) = 2, so 2 * 3 = 6. Negative values fall through and leave 0.
              if(cMinQuantity==0)
                cMinNumber = cBundleQuantity;
              else if (cBundleQuantity == 0)
                cMinNumber = cMinQuantity;
              else if (cBundleQuantity>0 && cMinQuantity>0)
                cMinNumber = Math.Ceiling(cMinQuantity / cBundleQuantity) * cBundleQuantity;
            }

            // Only a positive result replaces DefaultValue. "#.####" drops trailing zeros and
            // keeps at most four decimals in the current culture, so 6 becomes "6" and 0.5 becomes
            // ".5".
            if( cMinNumber > 0)
              sInputText = cMinNumber.ToString("#.####");
          }

          osHTML.bAppend("<input type=\"text\"  value=\"" + sInputText + "\"");
          // NoID only suppresses the id; the name on the next line is always written because
          // bExecuteCmd reads the quantity from sElementName + "_Value".
          if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "_Input\"");

          //Umbenennung wegen doppelten Namen in der Session
          osHTML.bAppend(" name=\"" + sElementName + "_Value\"");


          if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sInputClass))
            osHTML.bAppend(" class=\"" + sInputClass + "\"");

          // The UserEvents text is inserted as-is inside the input tag, so it must consist of
          // valid attribute markup.
          if (!string.IsNullOrEmpty(sUserEvents)) osHTML.bAppend(" " + sUserEvents + " ");

          osHTML.bAppend("/>");
        }


        //Einheiteneingabe erzeugen
        if (bWithUnits && bWithInput)
        {
          // Lists the product's units with translated-description source and conversion factor,
          // excluding units marked HideInWebShop, ordered by UnitConversion. Later code reads
          // columns by index: 0 unit, 1 description, 2 conversion, 3 hide-conversion flag.
          dorrador.Sys.Data.FastRecordset oFRS =
            dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo,
                                                     "PU.Unit, U.UnitDesc, PU.UnitConversion, ISNULL(WSPU.HideUnitConversion,0) AS HideUnitConversion",
                                                     "tdProductUnits PU INNER JOIN tdUnits U ON PU.Unit=U.UnitName LEFT JOIN tdWebShopProductUnits WSPU ON WSPU.Unit=PU.Unit AND WSPU.ProductID=" + lProductID,
                                                      "PU.ProductID=" + lProductID + " AND ISNULL(WSPU.HideInWebShop,0)=0",
                                                      "", "PU.UnitConversion");


          // When the product has no visible unit rows, neither label nor select is written, not
          // even for the base unit.
          if (!oFRS.EOF)
          {
            sInputMEText = gsGetShortText("METext");

            if (!string.IsNullOrEmpty(sInputMEText))
            {
              // The label tag name comes from the portal info rather than being fixed.
              osHTML.bAppend("<" + moPortalInfo.sLabelTag);
              if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "_LabelME\"");

              if (!string.IsNullOrEmpty(sLabelMEClass)) osHTML.bAppend(" class=\"" + sLabelMEClass + "\" ");

              osHTML.bAppend(">");
              osHTML.bAppend(sInputMEText);
              osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            osHTML.bAppend("<select ");
            // As with the quantity input, the id depends on NoID but the name is always written,
            // since bExecuteCmd reads sElementName + "_Unit".
            if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "_Unit\" ");
            //Umbenennung wegen doppelten Namen in der Session
            osHTML.bAppend(" name=\"" + sElementName + "_Unit\" ");

            if (!string.IsNullOrEmpty(sUnitsClass)) osHTML.bAppend(" class=\"" + sUnitsClass + "\" ");


            osHTML.bAppend(">");

            // Records whether some option already carries selected, so the loop below selects at
            // most one more when no default unit is known.
            bool bDefaultUnitSelected = false;

            // The base unit comes from tdProducts, and its description is translated into the
            // portal language. It is shown for the base option and as the unit in each conversion
            // suffix.
            string sBaseUnit = dorrador.Sys.Data.DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID);

            string sUnitDesc = dorrador.Sys.Data.DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "UnitDesc", "tdUnits", "UnitName=" + dorrador.Sys.Data.Extensions.gs2Sql(sBaseUnit));
            sUnitDesc = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sUnitDesc, moPortalInfo.sLanguage);

            string sDefaultUnit=string.Empty;
            bool bDefaultSalesUnitFound = false;
            string sSalesUnit = string.Empty;

            // The sales unit is needed both for filtering (OnlySalesUnit) and for preselection
            // (PreSelectSalesUnit), so it is read if either is set.
            if (bOnlySalesUnit | bWithInputPreselected)
            {
              sSalesUnit = dorrador.Sys.Data.DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "SalesUnit", "tdProducts", "ProductID=" + lProductID);
              if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sSalesUnit))
              {
                if (bWithInputPreselected)
                {
                  // With preselection the product's sales unit becomes the default and the web
                  // shop default lookup below is skipped.
                  bDefaultSalesUnitFound = true;
                  sDefaultUnit = sSalesUnit;
                }

              }
              else
              {
                // Without a sales unit the OnlySalesUnit filter is dropped, so the base unit and
                // all units are listed instead of an empty select.
                bOnlySalesUnit = false;
              }

            }

            // When no sales unit was taken as default, the web shop unit flagged IsDefault=-1 is
            // used; if none exists, bDefaultSalesUnitFound stays false.
            if (!bDefaultSalesUnitFound)
            {

              //Default-Einheit bestimmen
              sDefaultUnit = dorrador.Sys.Data.DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Unit", "tdWebShopProductUnits", "ProductID=" + lProductID + " AND IsDefault=-1");

              if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDefaultUnit))
                bDefaultSalesUnitFound = true;
            }


            //Basiseinheit als feste Auswahl
            if (!bOnlySalesUnit && !dorrador.Sys.Data.DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "HideInWebShop", "tdWebShopProductUnits", "ProductID=" + lProductID + " AND Unit=" + dorrador.Sys.Data.Extensions.gs2Sql(sBaseUnit)))
            {
              // The base unit is written first as its own option, unless OnlySalesUnit is active
              // or the base unit is hidden in the web shop.
              osHTML.bAppend("<option ");

              // The base unit is selected when no default was found, or when the default is the
              // base unit itself.
              if (!bDefaultSalesUnitFound || (bDefaultSalesUnitFound && sBaseUnit == sDefaultUnit))
              {
                osHTML.bAppend(" selected=\"selected\" ");
                bDefaultUnitSelected = true;
              }


              // The option value is the unit name, which bExecuteCmd receives as the selected
              // unit.
              osHTML.bAppend(" value=\"" + sBaseUnit + "\">" + sUnitDesc + "</option>");
            }


            //weitere Einheiten auflisten
            if (!oFRS.EOF)
            {
              while (!oFRS.EOF)
              {
                // The base unit is skipped here because it was already written, or deliberately
                // left out, above.
                if (oFRS[0].sValue != sBaseUnit)
                {
                  // With OnlySalesUnit only the row matching the sales unit is written; all others
                  // are skipped.
                  if (bOnlySalesUnit)
                  {
                    if (oFRS[0].sValue != sSalesUnit)
                    {
                      // MoveNext must come before continue, otherwise the loop would see the same
                      // row forever.
                      oFRS.MoveNext();
                      continue;
                    }
                  }

                  osHTML.bAppend("<option value=\"" + oFRS[0].sValue + "\"");

                  // Selected when it is the default unit, or when no default exists and nothing is
                  // selected yet. Example: no default, base unit hidden, units BOX then PAL by
                  // conversion, so BOX is selected. If a default exists but is not listed, no
                  // option gets selected.
                  if ((bDefaultSalesUnitFound && oFRS[0].sValue == sDefaultUnit) || (!bDefaultSalesUnitFound && !bDefaultUnitSelected))
                  {
                    osHTML.bAppend(" selected=\"selected\" ");
                    bDefaultUnitSelected = true;
                  }

                  osHTML.bAppend(">");

                  osHTML.bAppend(dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, oFRS[1].sValue, moPortalInfo.sLanguage));

                  // Unless conversion is hidden, appends the factor and base unit, e.g.
                  // description Box, conversion 12, base description Piece gives "Box (12 Piece)"
                  // with non-breaking spaces.
                  if (oFRS[3].bValue==false)
                  {
                    osHTML.bAppend("&nbsp;(");
                    osHTML.bAppend(oFRS[2].sValue);
                    osHTML.bAppend("&nbsp;");
                    osHTML.bAppend(sUnitDesc);
                    osHTML.bAppend(")");
                  }

                 
                  osHTML.bAppend("</option>");
                }
                oFRS.MoveNext();
              }
            }

            osHTML.bAppend("</select>");
          }
        }

        //Einblenden der HTML-Schnipsel
        bDrawChildElements(osHTML);

        // AddText is the button caption; bOnInsertNewElement seeds it for new elements. An image
        // button ignores it.
        sText = gsGetShortText("AddText");

        //Button-Image anzeigen
        if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sImageSrc))
          osHTML.bAppend("<input type=\"image\" src=\"" + sImageSrc + "\"");
        else
          osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");

        // The button's id is the bare element name, without a suffix.
        if (!bNoID) osHTML.bAppend(" id=\"" + sElementName + "\"");
        if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sButtonClass))
          osHTML.bAppend(" class=\"" + sButtonClass + "\"");

        // The hidden fields follow. txtProductID decides in bExecuteCmd whether anything is added,
        // txtVariantID is read only by mlGetVariantID (SalesOrderPos usage or VariantFromCart),
        // and txtWebPortalCmd carries this element's ID.
        osHTML.bAppend(">");

        //Variante
        osHTML.bAppend("<input " + ((bNoID) ? "" : "id =\"" + sElementName + "_VariantID\" ") + " type=\"hidden\" name=\"txtVariantID\" value=\"" + lVariantID + "\" >");
        //Artikel
        osHTML.bAppend("<input "+ ((bNoID) ? "" : "id=\"" + sElementName + "_ProductID\" ") +" type=\"hidden\" name=\"txtProductID\" value=\"" + lProductID + "\" >");
        //Webcommand
        osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID + "\" >");


        osHTML.bAppend("</form>");

        return true;
      }


      /// <summary>Legt den Artikel in den Warenkorb<br />
      /// 
      /// Gibt FALSE zurück, wenn eine Anmeldung erforderlich ist und der Kunde nicht angemeldet ist<br />
      /// Args aus dem Formular<br />
      /// ProductID<br />
      /// Quantity<br />
      /// Unit</summary>
      /// <returns></returns>
      public override bool bExecuteCmd()
      {
        // lProductID is always assigned from the form before the add and remove blocks use it;
        // lPosID is only used inside the add block.
        int lProductID, lCartType, lPosID;
        // Remains 0 unless the product has mandatory dimensions, and the remove lookup below also
        // filters on this value.
        int lVariantID = 0;
        int lRemovePosID = 0;
        int lCurrentShoppingCart = 0;
        decimal cQuantity;
        cQuantity = 0;

        string sSelectedUnit = string.Empty;

        if (bReadProps() == false) return false;

        //Properties auslesen
        bool bCheckSalesMinQuantity = oProps.get_bProp("CheckSalesMinQuantity");
        bool bCheckSalesBundleQuantity = oProps.get_bProp("CheckSalesBundleQuantity");
        bool bForceSalesMinQuantity = oProps.get_bProp("ForceSalesMinQuantity");
        bool bDefaultVariante = oProps.get_bProp("DefaultVariante");

        //Testen ob in einen Wagen gelegt werden darf
        if (moProps.get_bProp("LoginRequired"))
        {
          // When login is required and the visitor is not logged in, an error is added and false
          // is returned before any cart change.
          if (moPortalInfo.oLogInInfo.bLoggedIn == false)
          {
            string sErrorText = gsGetShortText("TextLoginRequired");
            // Falls back to a translated built-in message when the TextLoginRequired short text is
            // empty.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sErrorText))
              sErrorText = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte melden Sie sich an, um einen Artikel in den Warenkorb zu legen.", moPortalInfo.sLanguage);

            moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);

            return false;
          }
        }

        //Warenkorbtyp ermitteln
        lCartType = oProps.get_lProp("CartType");
        // A CartType of 0 means cart type 1.
        if (lCartType == 0)
          lCartType = 1;


        //Shop setzen für den Artikel
        int lWebshopID = oProps.get_lProp("WebshopID");
        // Only a positive WebshopID switches the current shop parameter before the product is
        // added.
        if (lWebshopID > 0)
          WebPortal.Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "Shop_CurrentShopID", lWebshopID);


        //Menge ermitteln
        if (oProps.get_bProp("WithUnits"))
          sSelectedUnit = moPortalInfo.oRequest.Form[sElementName + "_Unit"];

        // The field names match those bDraw writes for this element; without WithInput the
        // quantity stays at its initial 0.
        if (oProps.get_bProp("WithInput"))
          cQuantity = dorrador.Sys.Tools.DataTypeFunctions.gcCCur(moPortalInfo.oRequest.Form[sElementName + "_Value"]);

        // A quantity of 0, including the case without an input field, becomes 1.
        if (cQuantity == 0)
          cQuantity = 1;

        // Negative quantities become 1 only with NoNegativeNumbers; otherwise they pass on to
        // glAddProduct.
        if (cQuantity < 0 && moProps.get_bProp("NoNegativeNumbers"))
          cQuantity = 1;

        //Produkt in den Warenkorb legen
        lProductID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["txtProductID"]);

        // A missing or zero txtProductID skips both the add block and the remove block, leaving
        // only the redirect.
        if (lProductID != 0)
        {
          // Set when the quantity was forced up, so the validation below is skipped for that
          // forced value.
          bool bMinNumberCoerced = false;

          //Mindestverkaufsmenge aufrunden wenn Einstellung gesetzt ist und menge unter Mindestmenge liegt
          if (bForceSalesMinQuantity)
          {
            // The forced minimum uses the template customer, while validation below and the
            // prefill in bDraw use the logged-in customer ID.
            int lCustomerID = ProductFunctions.glGetTemplateCustomer(moPortalInfo);
            decimal cMinQuantity = ShopFunctions.gcGetProductMinQuantity(moPortalInfo, lCustomerID, lProductID);
            // Applies only for a positive minimum above the requested quantity. Example: min 5,
            // bundle 3, quantity 2 with the bundle check on gives 3, then 6; with the bundle check
            // off it gives 5.
            if (cMinQuantity > 0 && cQuantity < cMinQuantity)
            {
              decimal cBundleQuantity = ShopFunctions.gcGetProductBundleQuantity(moPortalInfo, lProductID);
              if (bCheckSalesBundleQuantity && cBundleQuantity > 0)
              {
                cQuantity = cBundleQuantity;
                while (cQuantity < cMinQuantity) cQuantity += cBundleQuantity;
              }
              else
              {
                cQuantity = cMinQuantity;
              }
              bMinNumberCoerced = true;
            }
          }


          //Menge prüfen
          if (!bMinNumberCoerced)
          {
            if (bCheckSalesMinQuantity || bCheckSalesBundleQuantity)
            {
              string sProductErrorMessage = string.Empty;

              // Receives the selected unit as well. On failure the message is added to the errors
              // and true is returned without adding the product, removing a position or setting
              // the redirect.
              if (!ShopFunctions.gbCheckProductQuantity(moPortalInfo, lProductID, moPortalInfo.oLogInInfo.lCustomerID, cQuantity, sSelectedUnit, bCheckSalesMinQuantity, bCheckSalesBundleQuantity, ref sProductErrorMessage))
              {
                moPortalInfo.oClientInfo.oErrors.bAdd(sProductErrorMessage);
                return true;
              }
            }
          }

          //Prüfen ob Pflicht-Dimensionen vorhanden sind
          if (dorrador.Sys.Data.DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID",
            "ProductID=" + lProductID + " AND Mandetory <> 0"))
          {
            // Runs only for products that have a dimension with a non-zero Mandetory flag; an
            // unresolved variant (0) is mapped to -1.
            lVariantID = mlGetVariantID(moPortalInfo, lProductID, bDefaultVariante);
            if (lVariantID == 0) lVariantID = -1;
          }
        

          // Prüfen ob Variante angekommen ist
          if (lVariantID == -1)
          {
            // Without the TextVariantsRequired short text a translated built-in message is used;
            // false is returned and the cart is not changed.
            string sErrorText = gsGetShortText("TextVariantsRequired");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sErrorText))
              sErrorText = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte wählen Sie eine Variante aus.");

            moPortalInfo.oClientInfo.oErrors.bAdd(sErrorText);

            return false;
          }

          // Whenever a variant is set, the TextVariantsExpired short text is stored in the session
          // cache under WebPortal / ErrMessage / VariantExpired.
          if (lVariantID != 0)
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ErrMessage", "VariantExpired", gsGetShortText("TextVariantsExpired"));
          
          //TextInfo soll sofort gespeichert werden
          string sWK_TextInfo = moPortalInfo.oRequest.Form["TextInfo"];

          // A product-specific field TextInfo_<ProductID> is used when the generic TextInfo field
          // is empty or whitespace.
          if (string.IsNullOrWhiteSpace(sWK_TextInfo))
            sWK_TextInfo = moPortalInfo.oRequest.Form["TextInfo_" + lProductID.ToString()];

          if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWK_TextInfo))
          {
            // Leading and trailing commas are stripped repeatedly, e.g. ",,a,b," becomes "a,b".
            while (sWK_TextInfo.EndsWith(","))
              sWK_TextInfo = sWK_TextInfo.Substring(0, sWK_TextInfo.Length - 1);

            while (sWK_TextInfo.StartsWith(","))
              sWK_TextInfo = sWK_TextInfo.Substring(1);

          }
      
          // The add call is told whether text info is present and receives the selected unit and
          // the current page ID.
          lPosID = ShopFunctions.glAddProduct(moPortalInfo, lProductID, lVariantID, cQuantity, lCartType, !string.IsNullOrWhiteSpace(sWK_TextInfo), sSelectedUnit, moPage.lPageID);

          // A PosID of 0 means the add failed; false is returned before text info, info text,
          // removal and redirect.
          if (lPosID == 0) return false;

          if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWK_TextInfo))
          {
            // New text info is appended to the position's existing text, separated by CRLF, after
            // converting it from HTML to plain text, and written back as a memo.
            string sDBTextInfo = dorrador.Sys.Data.DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextInfo", "tdWPShoppingCartPos", "PosID=" + lPosID);
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDBTextInfo))
              sDBTextInfo += dorrador.Sys.Tools.StringFunctions.vbCrLf();

            sDBTextInfo += dorrador.Sys.Tools.StringFunctions.gsConvertHTML2Plain(sWK_TextInfo);
            dorrador.Sys.Data.DataMethods2.gbUpdateMemo(moPortalInfo.oClientInfo, "tdWPShoppingCartPos", "TextInfo", sDBTextInfo, "PosID=" + lPosID);
          }
      
          //Infotext setzen
          sWK_TextInfo = gsGetShortText("InfoText");
          // The InfoText short text is shown only after a successful add, and only when it is not
          // empty.
          if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWK_TextInfo))
            WebPortal.Base.Toolfunctions.gbSetInfoText(moPortalInfo, sWK_TextInfo);

        }

        //--------------------------------------------------------------------
        //Artikel aus dem Warenkorb Löschen
        //--------------------------------------------------------------------
        lCartType = oProps.get_lProp("CartTypeRemove");

        // lCartType is reused for the remove cart type. Removal runs after the add and only when
        // CartTypeRemove and the product ID are non-zero.
        if (lCartType != 0 && lProductID != 0)
        {
          lRemovePosID = 0;
          // Without a current cart of that type nothing is looked up or removed.
          lCurrentShoppingCart = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, lCartType);
          if (lCurrentShoppingCart != 0)
            lRemovePosID = dorrador.Sys.Data.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "PosID", "tdWPShoppingCartPos", "ShoppingCartID=" + lCurrentShoppingCart + " AND ProductID=" + lProductID + " AND VariantID=" + lVariantID);

          // The lookup matches cart, product and lVariantID, which is 0 unless a variant was
          // resolved, and at most the single position found is removed.
          if (lRemovePosID != 0)
            ShopFunctions.gbRemovePos(moPortalInfo, lRemovePosID);

        }
        //--------------------------------------------------------------------


        //Weiterleitung zur Seite
        int lTargetPage = oProps.get_lProp("TargetPage");
        // The redirect target is set only for a non-zero TargetPage; otherwise
        // moPortalInfo.lTargetPage is left unchanged.
        if (lTargetPage != 0)
          moPortalInfo.lTargetPage = lTargetPage;


        return true;
      }


      /// <summary>Buttontext wird übersetzt<br />
      /// 
      /// Der Textbaustein AddText wird angelegt</summary>
      /// <param name="oClientInfo">Provider-Objekt</param>
      /// <returns></returns>
      public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
      {
        // Seeds the AddText short text with a default caption so a new element's button is
        // labelled before anyone edits it.
        BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "AddText", "In den Warenkorb", false);
        return true;

      }

      /// <summary>Liefert die ausgewählte VariantID<br />
      /// 
      /// Die Variante wird aus dem Formular, den Dimensionsfeldern,<br />
      /// dem Portalparameter oder der Standardvariante ermittelt.</summary>
      /// <param name="lProductID">Artikel-ID</param>
      /// <param name="bDefaultVariante">Standardvariante verwenden</param>
      /// <returns>VariantID</returns>
      private int mlGetVariantID(WebPortal.Base.PortalInfo moPortalInfo, int lProductID, bool bDefaultVariante)
      {
        int lVariantID = 0;

        //Variante aus Varianten-Box holen
        lVariantID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["VariantID"]);
        // A variant chosen in the variant box has top priority and ends the lookup.
        if (lVariantID != 0) return lVariantID;

        //eventuell in der Bestellposition angegeben
        if (oProps.get_sProp("UsageType") == "SalesOrderPos")
        {
          // In SalesOrderPos usage the hidden txtVariantID written by bDraw carries the order
          // position's variant.
          lVariantID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["txtVariantID"]);
          if (lVariantID != 0) return lVariantID;
        }

        //Variante evtl. aus dem Formular übernehmen. Falls 
        //der eigene Varianteninput aber angezeigt wird, hat dieser Vorrang!!
        if (oProps.get_bProp("VariantFromCart", false) && !(lVariantID > 0))
          lVariantID = dorrador.Sys.Tools.DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["txtVariantID"]);

        //Variante aus den Dimensionsfeldern ermitteln
        int I;
        // Each dimension field adds "dimension-value", joined by underscores in form order. Fields
        // DimensionID_3=7 and DimensionID_5=12 give "3-7_5-12".
        string sDimValues = "";

        // Keys and values are read by the same index so that each value stays paired with its
        // field name; the prefix test is case-insensitive.
        for (I = 0; I <= moPortalInfo.oRequest.Form.Count - 1; I++)
        {
          string sFieldName = moPortalInfo.oRequest.Form.Keys[I];
          if (dorrador.Sys.Tools.StringFunctions.LCase(dorrador.Sys.Tools.StringFunctions.Left(sFieldName, 12)) == "dimensionid_")
          {
            int lDimension = dorrador.Sys.Tools.DataTypeFunctions.glCInt(dorrador.Sys.Tools.StringFunctions.Mid(sFieldName, 13));
            int lDimensionValue = dorrador.Sys.Tools.DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form[I]);
            
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDimValues)) sDimValues += "_";
            sDimValues += lDimension.ToString() + "-" + lDimensionValue.ToString();
          }
        }

        // When any dimension fields exist, their result replaces whatever was found so far,
        // including a txtVariantID taken through VariantFromCart, even if the result is 0.
        if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDimValues))
          lVariantID = TalsaLor.Stock.StockVariants.StockVariant.glGetVariantID(moPortalInfo.oClientInfo, lProductID, sDimValues);

        //Bei Bestellungsvarianten kann man Sachen in den Wahrenkorb legen
        if (!(lVariantID > 0))
        {
          // The VariantID portal parameter is accepted only if tdProductVariants links it to this
          // product.
          int POS_ShoppingCart=WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID" );
          if (POS_ShoppingCart>0){
            if (dorrador.Sys.Data.DataMethods.gbDBExists(moPortalInfo.oClientInfo,"VariantID", "tdProductVariants", "VariantID=" + POS_ShoppingCart + " AND ProductID=" + lProductID ))
              lVariantID=POS_ShoppingCart;
          }
        }

        // The product's default variant is used only as a last resort and only when
        // DefaultVariante is set.
        if (lVariantID <= 0 & bDefaultVariante)
           lVariantID = WebPortal.Shop.ProductFunctions.glGetDefaultVariantID(moPortalInfo, lProductID);

        // May return 0; bExecuteCmd treats 0 as a missing mandatory variant.
        return lVariantID;
      }
    }
}
