/*
 * Evaluates numbered display conditions for web shop page elements. OnBefore receives a
 * DynamicObject carrying a ConditionID and a PortalInfo. It picks the branch for that ID and
 * queries cart, catalog, stock, price, log, login or cookie state, then writes a boolean Show
 * property back onto the same object. Most IDs come in pairs where the second is the negation of
 * the first, and some branches also write Stock, NoStockProduct or ProductQuantity for the caller.
 * Product, variant, cart position and catalog come from web portal parameters rather than sParams,
 * and OnAfter and OnInfo do nothing.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


using dorrador.FrontendApp.WebPortal.Base;

using dorrador.TalsaLor.Sales.Prices;
using dorrador.TalsaLor.Base.ProductUnits;
using System;
using System.Threading;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
/// <summary> event class for 'showcondition' </summary>
public class ShowConditionEvent : ISysEvents2
	{
	/// <summary> This will be called before the AppServer method is invoked. </summary>
	/// <param name="oClientInfo">ClientInfo</param>
	/// <param name="sPublisher">publisher</param>
	/// <param name="sEventName">EventName</param>
	/// <param name="sParams">Params</param>
	/// <param name="oParam">additional parameter object</param>
	/// <param name="sMsg">return returns additional informations</param>
	/// <param name="bCancel">Cansel flag</param>
	public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName,
		string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{
		// The direct cast throws if oParam is some other type; a null oParam passes the cast and
		// is caught by the check below.
		DynamicObject po = (DynamicObject)oParam;
		
		// Without a parameter object there is nowhere to write Show, so the method returns with no
		// result.
		if(po == null)
			return;

		// A missing ConditionID reads as 0, which matches no branch below, so Show is left unset.
		long lConditionID = po.lProp("ConditionID", 0);
		PortalInfo oPortalInfo = (PortalInfo)po.oProp("PortalInfo", null);
		
		// Every branch reads portal parameters or state through PortalInfo, so none can run
		// without it; Show stays unset.
		if(oPortalInfo == null)
			return;

		// Each branch handles a pair or group of condition IDs and writes Show only for the IDs it
		// lists; no ID appears in more than one branch.
		if(	
			lConditionID == 1 || //leerer Warenkorb
			lConditionID == 2  //Warenkorb nicht leer
			)
			{
			// Called without a type argument; the 5/6 branch passes 2 and the 201/202 branch
			// passes 3. A result of 0 is treated as no cart, so no query runs and the cart counts
			// as empty: ID 1 shows, ID 2 hides.
			int lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
			
			bool bExists = false;
			if (lShoppingCartID != 0)
				bExists = DataMethods.gbDBExists(oClientInfo, "PosID", "tdWPShoppingCartPos", 
				"ShoppingCartID=" + lShoppingCartID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// A single position row is enough to count as non-empty; quantities are not looked at.
			if (lConditionID == 1)
				po.Prop("Show", (bExists == false));
			else if (lConditionID == 2)
				po.Prop("Show", (bExists == true));
			}
		else if (lConditionID == 53 || //kein Gutschein im Warenkorb
			     lConditionID == 54    //Gutschein im Warenkorb

				 )
		{
			int lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);

			bool bExists = false;
			if (lShoppingCartID != 0)
				bExists = DataMethods.gbDBExists(oClientInfo, "PosID", "tdWPShoppingCartPos",
				"CouponNumberID>0 AND ShoppingCartID=" + lShoppingCartID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Only positions with a CouponNumberID above 0 count. Here 54 is true when no such
			// position was found and 53 when one was; with no cart the lookup is skipped and only
			// 54 shows.
			if (lConditionID == 54)
				po.Prop("Show", (bExists == false));
			else if (lConditionID == 53)
				po.Prop("Show", (bExists == true) );
		}
		else if (lConditionID ==  5 || //leerer Wunschzettel
				 lConditionID ==  6  //Wunschzettel nicht leer
				)
			{
			// Same emptiness test as IDs 1 and 2, but on the cart returned for type argument 2.
			int lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 2);
			
			bool bExists = false;
			if (lShoppingCartID != 0)
				bExists = DataMethods.gbDBExists(oClientInfo, "PosID", "tdWPShoppingCartPos", 
				"ShoppingCartID=" + lShoppingCartID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (lConditionID == 5)
				po.Prop("Show", (bExists == false));
			else if (lConditionID == 6)
				po.Prop("Show", (bExists == true));
			}
		else if(
				lConditionID ==  7	||	//Artikel bereits auf Wunschzettel vorhanden
				lConditionID ==  8	||	//Artikel nicht auf Wunschzettel vorhanden
				lConditionID ==  9 ||	//Artikel bereits im Warenkorb vorhanden
				lConditionID == 10 ||	//Artikel nicht im Warenkorb vorhanden
				
				lConditionID == 201 ||	//Artikel bereits im Bestellzettel vorhanden
				lConditionID == 202 	//Artikel nicht im Bestellzettel vorhanden
				
				)
			{
			// Starts at 0; each pair below then picks its cart, and a 0 result skips the query.
			int lShoppingCartID = 0; 

			bool bExists = false;

			// 7 and 8 use the call without a type argument, 9 and 10 pass 2, and 201 and 202 pass
			// 3; the same position query then runs on whichever cart was returned.
			if (lConditionID ==  7 || lConditionID ==  8) //Wünschzettel
				lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
			else if (lConditionID ==  9 || lConditionID == 10) //Warenkorb
				lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 2);
			else if (lConditionID == 201 || lConditionID == 202) //Bestellzettel
				lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo, 3);

			int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");

			// Matches on product only, so any variant of the product in that cart counts as
			// present.
			if(lShoppingCartID != 0)
				bExists = DataMethods.gbDBExists(oClientInfo, "PosID", "tdWPShoppingCartPos", 
				"ShoppingCartID=" + lShoppingCartID.ToString() + 
				" AND ProductID=" + lProductID.ToString() , PublicEnums.wfEnumDataSources.wfDataSourceClient);
			
			// The IDs 7, 9 and 201 show when the product is present, while 8, 10 and 202 show when
			// it is absent.
			if(lConditionID == 7 || 
			   lConditionID == 9 ||
			   lConditionID == 201)
				po.Prop("Show", bExists);
			else if(lConditionID == 8 ||
					lConditionID == 10 ||
				    lConditionID == 202)
				po.Prop("Show", !bExists);
			}
		else if(lConditionID == 11 || 
				lConditionID == 12)
			{
			// Without a current catalog (0) no query runs, so 11 hides and 12 shows.
			int lCatalogID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");

			bool bExists = false;
			if (lCatalogID != 0)
				{
				string sCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs",
					"CatalogID=" + lCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// In a LIKE pattern each underscore matches one character, so this finds rows
				// whose path is the current path plus exactly four characters and a dot. For a
				// path "AB." the pattern "AB.____." matches "AB.1234." but neither "AB." itself
				// nor "AB.1234.5678.". The value goes in as the @Tree parameter.
				QueryParams qp = new QueryParams("Tree", sCatalogTree + "____.");
				bExists = DataMethods.gbDBExistsPQ(oClientInfo, "CatalogID", "tdProductCatalogs",
					"CatalogTree like @Tree", qp, PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}

			if(lConditionID == 11)
				po.Prop("Show", bExists);
			else if(lConditionID == 12)
				po.Prop("Show", !bExists);
			}
		else if(lConditionID == 23 ||
				lConditionID == 24)
			{
			// The product group is identified by its name here, not by an ID.
			string sProductGroupName = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductGroup");

			bool bExists = false;
			if (sProductGroupName.bIsNotNullOrEmpty())
				{
				string sProductGroupTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", 
					"ProductGroupName=" + DataTools.gsStr2Sql(sProductGroupName), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// Same child test as for catalogs (parent path plus four characters and a dot),
				// but built as an inline literal via gsStr2Sql instead of a query parameter.
				string sClause = "ProductGroupTree like " + DataTools.gsStr2Sql(sProductGroupTree + "____.");
				bExists = DataMethods.gbDBExists(oClientInfo, "ProductGroupName", "tdProductGroups", sClause, 
					PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}

			if(lConditionID == 23)
				po.Prop("Show", bExists);
			else if(lConditionID == 24)
				po.Prop("Show", !bExists);
			}
		else if(	
				lConditionID == 49	||	//Produktpreis für Menge vorhanden
				lConditionID == 50		//Produktpreis für Menge nicht vorhanden
				)
			{
			// The customer for the scaled-price lookup comes from glGetTemplateCustomer, and the
			// price date is the current time.
			int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);

			int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");

			string sScaledPrices = SalesPrices.gsGetProductScaledPrice(oClientInfo, 
				lCustomerID, lProductID, DateTime.Now, -1);

			// The result is compared as text: 49 shows for any string other than exactly "0", and
			// 50 only for "0".
			if(lConditionID == 49)
				po.Prop("Show", sScaledPrices != "0");
			else if(lConditionID == 50)
				po.Prop("Show", sScaledPrices == "0");
			}
		else if(lConditionID ==  88  ||	//Bruttowarenwert für Mindestbestellwert erreicht
				lConditionID ==  89  ||	//Bruttowarenwert für Mindestbestellwert nicht erreicht
				lConditionID ==  90  ||	//Nettowarenwert für Mindestbestellwert erreicht
				lConditionID ==  91		//Nettowarenwert für Mindestbestellwert nicht erreicht
				)
			{
			// Without a current shop there is no minimum to compare with, so every ID of this
			// group hides. That includes the "not reached" IDs 89 and 91, and the method returns.
			int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
			
			if(lShopID == 0)
			{
				po.Prop("Show", false);
				return;
			}

			// A missing shop row yields the default 0, so any non-negative cart sum counts as
			// reaching the minimum.
			decimal cMinOrderSum = DataMethods.gcGetDBValue(oPortalInfo.oClientInfo,"MinOrderSum",
				"tdWPShops", "ShopID=" + lShopID.ToString(), 0,
				PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if(
				lConditionID == 88 ||	//Bruttowarenwert für Mindestbestellwert erreicht
				lConditionID == 89		//Bruttowarenwert für Mindestbestellwert nicht erreicht
				)
				{
				// The cart sum is read from a per-shop portal parameter whose name ends in the
				// shop ID, e.g. ShoppingCartSumGross_7 for shop 7.
				string sGross = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ShoppingCartSumGross_" + lShopID.ToString());
				// The stored sum uses a dot as decimal point. Swapping it for the current
				// culture's currency separator makes the text match that culture before gcCCur
				// converts it, e.g. "12.50" becomes "12,50" where the separator is a comma.
				sGross = StringFunctions.Replace(sGross ,".",Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator,true);

				decimal cGross = DataTypeFunctions.gcCCur(sGross);
				// 88 uses >=, so a sum equal to the minimum counts as reached; 89 is its exact
				// complement.
				if (lConditionID == 88)
					po.Prop("Show", (cGross >= cMinOrderSum));

				if (lConditionID == 89)
					po.Prop("Show", (cGross < cMinOrderSum));
				}
			else
				{
				// Same steps as the gross case, using the per-shop net sum parameter.
				string sNet = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ShoppingCartSumNet_" + lShopID.ToString());
				sNet = StringFunctions.Replace(sNet ,".",Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalSeparator,true);
				
				decimal cNet = DataTypeFunctions.gcCCur(sNet);
				if (lConditionID == 90)
					po.Prop("Show", (cNet >= cMinOrderSum));

				if (lConditionID == 91)
					po.Prop("Show", (cNet < cMinOrderSum));
				}
			}
		else if(lConditionID ==  99  ||	//Lagerbestand HOCH
				lConditionID == 100  ||	//Lagerbestand NULL
				lConditionID == 101  ||	//verfügbarer Lagerbestand HOCH
				lConditionID == 102		//verfügbarer Lagerbestand NULL
				)
			{
			int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");


			decimal cProductStock= 0;
			// iActive is 1 for the available-stock IDs 101 and 102 and 0 for 99 and 100; it is
			// handed to gbGetStockInfo unchanged.
			int iActive = 0;
			if (lConditionID == 101 || lConditionID == 102)
				iActive = 1;
			
			bool bNoStockProduct = false;
			decimal cStockMin = 0;
			int iStockTypeID = 0;
			// Fills stock, minimum stock, stock type and the no-stock-product flag through ref
			// arguments; the return value is not used. This overload takes no variant.
			ProductFunctions.gbGetStockInfo(oPortalInfo, 
				lProductID, iActive, ref cProductStock, ref cStockMin, ref iStockTypeID,
				ref bNoStockProduct);
				
			// 99 and 101 show when stock is zero or below, while 100 and 102 show when it is above
			// zero.
			if( lConditionID == 99 ||
				lConditionID == 101)
				po.Prop("Show", (cProductStock <= 0));
			
			if(lConditionID == 100 ||
				lConditionID == 102)
				po.Prop("Show", (cProductStock > 0));

			// When the product is flagged as a no-stock product and the general property
			// WebportalShop_NoStockProducts_HasStock is set, the result is overridden as if stock
			// were present. This step must stay after the plain comparison to take effect.
			if (bNoStockProduct && GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalShop_NoStockProducts_HasStock", false, 0, 0))
			{
				if (lConditionID == 99 || lConditionID == 101) po.Prop("Show", false);
				if (lConditionID == 100 || lConditionID == 102) po.Prop("Show", true);
			}
			
			// Stock and the flag are also written onto the parameter object for the caller,
			// whichever ID of the group ran.
			po.Prop("Stock", cProductStock);
			po.Prop("NoStockProduct", bNoStockProduct);
			}
		else if(lConditionID == 103 ||
				lConditionID == 104 ||
				lConditionID == 105 ||
				lConditionID == 106
				)
			{
			int lCurrentShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
			bool bError = false;

			if (lCurrentShoppingCartID > 0)
				{
				// Field order matters: index 0 is ShipmentCondition and index 1 is
				// PaymentCondition.
				FastRecordset frs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo,
					"ShipmentCondition, PaymentCondition",
					"tdWPShoppingCarts", "ShoppingCartID=" + lCurrentShoppingCartID.ToString());
				if (frs.EOF)
					{
					bError = true;
					}
				else
					{
					// 103 shows when PaymentCondition is above 0 and 104 when it is exactly 0, so
					// a negative value shows neither.
					if (lConditionID == 103)
						po.Prop("Show", frs[1].lValue > 0);

					if (lConditionID == 104)
						po.Prop("Show", frs[1].lValue == 0);

					// 105 and 106 test ShipmentCondition as text, with null or empty counting as
					// unset.
					if (lConditionID == 105)
						po.Prop("Show", !string.IsNullOrEmpty(frs[0].sValue));

					if (lConditionID == 106)
						po.Prop("Show", string.IsNullOrEmpty(frs[0].sValue));
					}
				}
			else
				bError = true;
			
			// With no cart, or no row for it, the positive IDs 103 and 105 hide while 104 and 106
			// show.
			if (bError)
				{
				if (lConditionID == 103 || lConditionID == 105)
					po.Prop("Show", false);

				if (lConditionID == 104 || lConditionID == 106)
					po.Prop("Show", true);
				}
			}
		else if(lConditionID == 112 || lConditionID == 113)
			{
			int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");

			// Without a product ID above 0 no discount is read: 112 hides and 113 shows.
			if(lProductID > 0)
				{
				// Called with 0 as third argument. 112 shows for a discount above 0 and 113 only
				// for exactly 0, so a negative discount shows neither.
				decimal cProductDiscount = ProductFunctions.gcGetProductDiscount(oPortalInfo, 
					lProductID, 
					0);

				if(lConditionID == 112)
					po.Prop("Show", (cProductDiscount > 0));

				if(lConditionID == 113)
					po.Prop("Show", (cProductDiscount == 0));
				}
			else
				{
				if(lConditionID == 112)
					po.Prop("Show", false);

				if(lConditionID == 113)
					po.Prop("Show", true);
				}
			}
		else if(lConditionID == 114 || lConditionID == 115)
			{
			int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
			int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
			
			// The shop's OldPriceListID is read through the cache and converted with glCInt; the
			// shop ID is used as returned, even when it is 0.
			int lPriceListID = 
			DataTypeFunctions.glCInt(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo,
			"OldPriceListID","tdWPShops", "ShopID=" + lShopID.ToString(), "", 
			PublicEnums.wfEnumDataSources.wfDataSourceClient));

			bool bExists;

			bExists =  DataMethods.gbDBExists(oPortalInfo.oClientInfo,
			"tdPRiceListProducts.PriceListID",
			"tdPRiceListProducts", 
			" tdPRiceListProducts.PriceListID = " + lPriceListID.ToString() + 
			" AND tdPRiceListProducts.ProductID= " + lProductID.ToString(),
			PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// 114 shows when the product is listed in that price list and 115 when it is not; Show
			// is always set in this branch.
			if(lConditionID == 115)
				bExists = !bExists;

			po.Prop("Show", bExists);
			}
		else
			{
			// The variant stock conditions mirror 99 to 102, but pass the VariantID portal
			// parameter to the variant overload of gbGetStockInfo; 118 and 119 use iActive 1.
			if(lConditionID ==  116 || //Varianten-Lagerbestand HOCH
				lConditionID ==  117 || //Varianten-Lagerbestand NULL
				lConditionID ==  118 || //Varianten-verfügbarer Lagerbestand HOCH
				lConditionID ==  119    //Varianten-verfügbarer Lagerbestand NULL
				)
				{
				int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
				int lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");
				
				decimal cProductStock= 0;

				int iActive = 0;
				if (lConditionID == 118 || lConditionID == 119)
					iActive = 1;

				bool bNoStockProduct = false;
				decimal cStockMin = 0;
				int iStockTypeID = 0;
				ProductFunctions.gbGetStockInfo(oPortalInfo, 
					lProductID, lVariantID, iActive, ref cProductStock, ref cStockMin, ref iStockTypeID,
					ref bNoStockProduct);

				// Same mapping as 99 to 102: 116 and 118 show at stock 0 or below, 117 and 119
				// above 0, and the no-stock-product override below can reverse it.
				if( lConditionID == 116 ||
					lConditionID == 118)
					po.Prop("Show", (cProductStock <= 0));
			
				if(lConditionID == 117 ||
					lConditionID == 119)
					po.Prop("Show", (cProductStock > 0));

				if (bNoStockProduct && GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalShop_NoStockProducts_HasStock", false, 0, 0))
				{
					if (lConditionID == 116 || lConditionID == 118) po.Prop("Show", false);
					if (lConditionID == 117 || lConditionID == 119) po.Prop("Show", true);
				}


				po.Prop("Stock", cProductStock);
				po.Prop("NoStockProduct", bNoStockProduct);
				}
			else
				{
				// The free-product test runs either for the current product page (120, 121) or for
				// one cart position named by ShoppingCartPosID (331, 332).
				if(lConditionID ==  120 || //Gratis-Artikel der aktuellen Aktion
				   lConditionID ==  121 || //kein Gratis-Artikel der aktuellen Aktion
				   lConditionID == 331 ||			
				   lConditionID == 332				
				   )
					{
					bool bInActionFreeProduct;

					int lProductID;
					int lVariantID;
					
					// Quantity 1 applies to the product-page case; the cart-position case replaces
					// it with the position's quantity.
					decimal cQuantity = 1;

					if (lConditionID ==  120 || lConditionID ==  121)
					{
						lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, 
						"ProductID");
						lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, 
						"VariantID");
					}
					else //B2B-Shopkorbauswertung
					{
						int lShoppingCartPosID = Toolfunctions.glGetWebPortalParam(oPortalInfo, 
						"ShoppingCartPosID");

						Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
						"ProductID, VariantID, Quantity", "tdWPShoppingCartPos", 
						"PosID=" + lShoppingCartPosID.ToString(), "", "", 
						PublicEnums.wfEnumDataSources.wfDataSourceClient);

						// An unknown position ends the method without setting Show.
						if (rs.EOF)
							return;

						lProductID = rs["ProductID"].lValue;
						lVariantID = rs["VariantID"].lValue;

						cQuantity = rs["Quantity"].cValue;
					}

					// The returned price is discarded. Only the session-cache value read next
					// decides Show, so this call stays ahead of that read.
					ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, 
						lVariantID, cQuantity, string.Empty, true);
						
					// The product counts as free when the cached InActionPriceList value (default
					// 0) equals the product ID. With product ID 0 and no cached value, this also
					// reads as equal.
					bInActionFreeProduct = 
						oPortalInfo.oClientInfo.oSessionCache.glGetValue(
						"B2B", "ShopProductPrice", 
						"InActionPriceList", 0) == lProductID;	

					if(lConditionID == 120 || lConditionID == 331)						
						po.Prop("Show", bInActionFreeProduct);
						

					if(lConditionID == 121 || lConditionID == 332)	
						po.Prop("Show", !bInActionFreeProduct);
					}

				// This if is not chained to the free-product check above. IDs 120, 121, 331 and
				// 332 therefore also pass through the else chain below, which matches none of
				// them.
				if(lConditionID ==  130 || //Onlinehilfe vorhanden
				   lConditionID ==  131    //Onlinehilfe nicht vorhanden
					)
					{
					int lOnlineHelpTopicID = 
						Toolfunctions.glGetWebPortalParam(oPortalInfo, 
						"OnlineHelpTopicID");

					// 130 shows for a topic ID above 0; through the else, 131 shows only for
					// exactly 0.
					if(lConditionID == 130)
						po.Prop("Show", lOnlineHelpTopicID > 0);
					else
						po.Prop("Show", lOnlineHelpTopicID == 0);
					}
				else
					{
					// Compares stock with the total quantity of this product and variant already
					// in the current cart; 152 and 153 use iActive 1.
					if(lConditionID == 150 ||  //Bestellmenge überschreitet Lagerbestand
						lConditionID == 151	||   //Bestellmenge überschreitet Lagerbestand nicht
						lConditionID == 152 ||  //Bestellmenge überschreitet verf. Lagerbestand
						lConditionID == 153	    //Bestellmenge überschreitet verf. Lagerbestand nicht
						)
						{
						int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
						int lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");
						
						decimal cProductStock = 0;

						int iActive = 0;
						if (lConditionID == 152 || lConditionID == 153)
							iActive = 1;

						bool bNoStockProduct = false;
						decimal cStockMin = 0;
						int iStockTypeID = 0;
						ProductFunctions.gbGetStockInfo(oPortalInfo, 
							lProductID, lVariantID, iActive, ref cProductStock, ref cStockMin, ref iStockTypeID,
							ref bNoStockProduct);

						
						//Mengenermittlung aus Warenkorb für diesen Produktsatz
						decimal cProductQuantity = 0;
						int lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);
						// Selecting Unit beside SUM(Quantity) requires grouping by Unit, so each
						// row holds one unit's total.
						Recordset rs = DataMethods.grsGetDBRecordset(
							oClientInfo, 
							"SUM(Quantity) AS SumQuantity, Unit",
							"tdWPShoppingCartPos", 
							"ShoppingCartID=" + lShoppingCartID.ToString() + " AND ProductID=" + 
							lProductID.ToString() +
							" AND VariantID=" + lVariantID.ToString(), 
							"Unit", "", 
							PublicEnums.wfEnumDataSources.wfDataSourceClient);
						
						// Each unit total is converted to the product's base unit before adding,
						// e.g. 3 in a unit worth 10 base units plus 5 base units gives 35. With no
						// rows the quantity stays 0.
						while (!rs.EOF)
							{
							decimal cQ = 0;

							ProductUnit.gbConvertToBaseUnit(oClientInfo, rs["SumQuantity"].cValue, 
								rs["Unit"].sValue, lProductID, ref cQ);
							
							cProductQuantity += cQ;

							rs.MoveNext();
							}

						// 150 and 152 show when the cart holds more than the stock, while 151 and
						// 153 show when stock covers it, equality included; the override below can
						// reverse this.
						if(lConditionID == 150 || lConditionID == 152)
							po.Prop("Show", cProductStock < cProductQuantity);
						
						if(lConditionID == 151 || lConditionID == 153)
							po.Prop("Show", cProductStock >= cProductQuantity);

						if (bNoStockProduct && GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalShop_NoStockProducts_HasStock", false, 0, 0))
						{
							if (lConditionID == 150 || lConditionID == 152) po.Prop("Show", false);
							if (lConditionID == 151 || lConditionID == 153) po.Prop("Show", true);
						}


						// Stock, the summed cart quantity and the flag are written back for the
						// caller.
						po.Prop("Stock", cProductStock);
						po.Prop("ProductQuantity", cProductQuantity);
						po.Prop("NoStockProduct", bNoStockProduct);
						}
					else
						{
						if(lConditionID == 155 || //Artikelvariante vorhanden
							lConditionID == 156  //Artikelvariante nicht vorhanden
							)
							{
							int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
							
							// Only the default variant is looked up: 155 shows when it is above 0,
							// and 156 otherwise.
							int lVariantID = ProductFunctions.glGetDefaultVariantID(oPortalInfo, lProductID);

							if(lConditionID == 155)
								po.Prop("Show", lVariantID > 0);
							else
								po.Prop("Show", lVariantID <= 0);
							}

						else if(
								lConditionID == 161  ||	//Freies Produkt für Fracht- oder Zahlungsaufschlag im Warenkorb vorhanden
								lConditionID == 162		//Freies Produkt für Fracht- oder Zahlungsaufschlag im Warenkorb nicht vorhanden
								)
							{
							bool bExists = false;

							// Tests whether the order position's product is a shipment or payment
							// condition product.
							int lOrderPosID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "OrderPosID");

							int lPosProductID = 
								DataMethods.glGetDBValue(oPortalInfo.oClientInfo, 
								"ProductID", "tdSalesOrderPos", 
								"OrderPosID=" + lOrderPosID.ToString(), 0, 
								PublicEnums.wfEnumDataSources.wfDataSourceClient);

							// First test: the product is referenced by any row of
							// tdShipmentConditions or tdPaymentConditions.
							if(DataMethods.gbDBExists(oPortalInfo.oClientInfo, 
								"ProductID", "tdSalesOrderPos", 
								"(ProductID in(SELECT  ShipmentCondProductID from tdShipmentConditions) " +
								" OR ProductID in (SELECT PaymentCondProductID from tdPaymentConditions )) " + 
								" and OrderPosID = " + lOrderPosID.gs2Sql(), 
								PublicEnums.wfEnumDataSources.wfDataSourceClient))
								bExists = true;


							// Second test, run only when the first failed: the product equals one
							// of the two products set in general properties, each read with
							// default 0. A position product of 0 therefore matches when either
							// property is unset.
							if(bExists == false)
								{
								int lPaymentCondProductID = 
									GeneralProperties.glGetGeneralProperty(oPortalInfo.oClientInfo, 
									"WebportalShop_PaymentCondProductID", 
									null, 0, 0);
								int lShipmentCondProductID = 
									GeneralProperties.glGetGeneralProperty(oPortalInfo.oClientInfo, 
									"WebportalShop_ShipmentCondProductID", 
									null, 0, 0);

								if(lPosProductID == lPaymentCondProductID ||
									lPosProductID == lShipmentCondProductID) 
									bExists = true;
								}

							if(lConditionID == 161)
								po.Prop("Show", bExists);
							else
								po.Prop("Show", !bExists);
							}
						else
							{
							// From here the checks are independent ifs rather than an else chain,
							// and each writes Show only for its own ID. 169 shows for any policy
							// other than Unset.
							if(lConditionID == 169) //alle Cookies ausgewählt
								po.Prop("Show", oPortalInfo.lCookiePolicy != wfCookiePolicy.Unset);		
							if(lConditionID == 170) //keine Cookies ausgewählt
								po.Prop("Show", oPortalInfo.lCookiePolicy == wfCookiePolicy.Unset);

							if(lConditionID == 171) //nur technische Cookies erlaubt
								po.Prop("Show", oPortalInfo.lCookiePolicy == wfCookiePolicy.Declined);

							if(lConditionID == 172) //technische Cookies und Statistik-Cookies erlaubt
								po.Prop("Show", oPortalInfo.lCookiePolicy == wfCookiePolicy.Allowed);

							// 177 shows when a non-blank product search string is set, and 178
							// when it is missing, empty or whitespace.
							if(lConditionID == 177) //Artikelsuche
								po.Prop("Show", !string.IsNullOrWhiteSpace(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchString")));
							if (lConditionID == 178) //Artikelsuche
								po.Prop("Show", string.IsNullOrWhiteSpace(Toolfunctions.gsGetWebPortalParam(oPortalInfo, "CurrentProductSearchString")));

							//Login by system hash
							if (lConditionID == 185)
							{
								po.Prop("Show", oPortalInfo.oLogInInfo.bLoggedInBySysHash);
							}
							if (lConditionID == 186)
							{
								po.Prop("Show", !(oPortalInfo.oLogInInfo.bLoggedInBySysHash));
							}

							//Cookie-Policy Marketing
							if (lConditionID == 218)
							{
								// IDs 218 to 227 share one pattern. The even ID shows when the
								// policy is Allowed, or under Details when sCookiePolicyDetails
								// contains its digit; the odd ID shows when Declined, or under
								// Details when the digit is absent. 218/219 test "1", 220/221 "2",
								// and so on up to 226/227 with "5". Under Unset both IDs of a pair
								// hide.
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Allowed);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = oPortalInfo.sCookiePolicyDetails.Contains("1");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 219)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Declined);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = !oPortalInfo.sCookiePolicyDetails.Contains("1");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 220)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Allowed);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = oPortalInfo.sCookiePolicyDetails.Contains("2");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 221)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Declined);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = !oPortalInfo.sCookiePolicyDetails.Contains("2");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 222)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Allowed);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = oPortalInfo.sCookiePolicyDetails.Contains("3");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 223)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Declined);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = !oPortalInfo.sCookiePolicyDetails.Contains("3");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 224)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Allowed);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = oPortalInfo.sCookiePolicyDetails.Contains("4");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 225)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Declined);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = !oPortalInfo.sCookiePolicyDetails.Contains("4");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 226)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Allowed);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = oPortalInfo.sCookiePolicyDetails.Contains("5");
									}
								}
								po.Prop("Show", bShow);
							}
							if (lConditionID == 227)
							{
								bool bShow = (oPortalInfo.lCookiePolicy == wfCookiePolicy.Declined);
								if (!bShow)
								{
									if (oPortalInfo.lCookiePolicy == wfCookiePolicy.Details)
									{
										bShow = !oPortalInfo.sCookiePolicyDetails.Contains("5");
									}
								}
								po.Prop("Show", bShow);
							}




							// Checks whether the quantity of one cart position reaches any
							// scaled-price level of its product.
							if (lConditionID == 302 || //Staffelpreis im Warenkorb
								lConditionID == 303    //kein Staffelpreis im Warenkorb
								)
								{
								int lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);

								int lShoppingCartPosID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShoppingCartPosID");

								Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
								"ProductID, Quantity", "tdWPShoppingCartPos", 
								"PosID=" + lShoppingCartPosID.ToString(), "", "", 
								PublicEnums.wfEnumDataSources.wfDataSourceClient);

								// An unknown cart position ends the method without setting Show.
								if (rs.EOF)
									return;

								int lProductID = rs["ProductID"].lValue;

								if(lProductID > 0)
									{
									string sScaledPrices = SalesPrices.gsGetProductScaledPrice(oClientInfo, 
										lCustomerID, lProductID, DateTime.Now, -1);

									// Each semicolon-separated piece is parsed with gcCCur and
									// treated as a quantity level.
									string[] asPrices = sScaledPrices.Split(';');

									bool bFound = false;

									int iPrices = asPrices.Length;
									for(int i=0; i < iPrices; i++)
										{
										decimal cLevel = DataTypeFunctions.gcCCur(asPrices[i]);

										// A level counts when it is above 0 and the position
										// quantity reaches it; e.g. pieces "5" and "20" with
										// quantity 6 match on 5. The loop stops at the first
										// match.
										if (cLevel > 0 && rs["Quantity"].cValue >= cLevel)
											{
											bFound = true;
											break;
											}
										}
			
									if(lConditionID == 302)
										po.Prop("Show", bFound);
									else if(lConditionID == 303)
										po.Prop("Show", !bFound);
									}
								else
									{
									// A position without a product: 302 hides and 303 shows.
									if(lConditionID == 302)
										po.Prop("Show", false);
									else if(lConditionID == 303)
										po.Prop("Show", true);
									}
								}
							else
								{
								// Each pair maps to a RelationType in tdProductProducts and tests
								// whether any related product of the current product passes the
								// shop filters below.
								if(lConditionID == 191  ||	//Zubehör zum Artikel vorhanden
								   lConditionID == 192 ||   //Zubehör zum Artikel nicht vorhanden
								   lConditionID == 319 ||	//Produktverknüpfung 1 vorhanden
								   lConditionID == 320 ||	//Produktverknüpfung 2 vorhanden
								   lConditionID == 321 ||	//Produktverknüpfung 3 vorhanden
								   lConditionID == 322 ||	//Produktverknüpfung 1 nicht vorhanden
								   lConditionID == 323 ||	//Produktverknüpfung 2 nicht vorhanden
								   lConditionID == 324 ||	//Produktverknüpfung 3 nicht vorhanden
								   lConditionID == 335 ||	//Produktverknüpfung 5 vorhanden
								   lConditionID == 336		//Produktverknüpfung 5 nicht vorhanden
								   )
									{
									// Mapping: 319/322 to 1, 320/323 to 2, 321/324 to 3, 191/192
									// to 4, and 335/336 to 5.
									int iRelationType = 0;

									if(lConditionID == 319 || lConditionID == 322)
										iRelationType = 1;
									else if(lConditionID == 320 || lConditionID == 323)
										iRelationType = 2;
									else if(lConditionID == 321 || lConditionID == 324)
										iRelationType = 3;
									else if(lConditionID == 191 || lConditionID == 192)
										iRelationType = 4;
									else if(lConditionID == 335 || lConditionID == 336)
										iRelationType = 5;

									string sClause = string.Empty;

									int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
									// Without a product, the clause 1=2 can match no row, so the
									// "present" IDs hide and the "not present" IDs show.
									if(lProductID == 0)
										sClause = "1=2";
									else
										{
										sClause = " tdProducts.ProductID IN (SELECT SubProductID FROM tdProductProducts WHERE MainProductID=" +
											lProductID.ToString() + " AND RelationType=" + iRelationType.ToString() + ")";

										// Main catalog, approval and catalog assignment clauses
										// are each ANDed on only when non-empty, narrowing the
										// related products further.
										string sMainCatalogClause = ShopFunctions.msGetMainCatalogClause(oPortalInfo);
										if(!string.IsNullOrEmpty(sMainCatalogClause))
											sClause = sClause.gsClauseAnd(sMainCatalogClause);

										string sApprovalClause = ShopFunctions.msGetApprovalClause(oPortalInfo);
										if(!string.IsNullOrEmpty(sApprovalClause))
											sClause = sClause.gsClauseAnd(sApprovalClause);

										string sCatalogAssignClause = ShopFunctions.gsGetCatalogAssignClause(oPortalInfo);
										if(!string.IsNullOrEmpty(sCatalogAssignClause))
											sClause = sClause.gsClauseAnd(
											"tdWebshopProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE " + 
											"tdProductCatalogProducts.CatalogID IN (SELECT tdProductCatalogs.CatalogID FROM tdProductCatalogs WHERE " + 
											sCatalogAssignClause + "))");
										}

									bool bExists = false;
									// The inner join with tdWebShopProducts limits matches to
									// products that have a row there.
									bExists = DataMethods.gbDBExists(oClientInfo, 
										"tdProducts.ProductID",
										"tdProducts INNER JOIN tdWebShopProducts ON tdProducts.ProductID = tdWebShopProducts.ProductID",
										sClause, 
										PublicEnums.wfEnumDataSources.wfDataSourceClient);

									// 319, 320, 321, 335 and 191 show when such a product exists,
									// and their counterparts show when none does.
									if(lConditionID == 319 || 
										lConditionID == 320 || 
										lConditionID == 321 || 
										lConditionID == 335 || 
										lConditionID == 191)
										po.Prop("Show", bExists);
									else if(lConditionID == 322 || 
										lConditionID == 323 || 
										lConditionID == 324 || 
										lConditionID == 336 || 
										lConditionID == 192)
										po.Prop("Show", !bExists);
									}
								else
									{
									// Checks the current request log: 349/350 ask whether any log
									// value was recorded, and 351/352 whether one differs from the
									// current product.
									if(lConditionID == 349 ||
										lConditionID == 350 ||
										lConditionID == 351 ||
										lConditionID == 352
										)
										{
										string sClause = string.Empty;
										if (lConditionID == 349 || lConditionID == 350)//alter Artikel
											sClause = "lp.LogValue IS NOT NULL";
										else
											{
											int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
											sClause = "lp.LogValue<>" + lProductID.ToString();
											}

										// The final clause restricts to pages of this portal with
										// LogValueID 3 and to the current log ID of the
										// PortalInfo.
										sClause = "lp.PageID IN (SELECT PageID FROM tdWPPages WHERE LogValueID=3 AND PortalID=" + 
											oPortalInfo.lPortalID.ToString() + ") AND " +
											sClause + " AND lp.LogID=" + oPortalInfo.lLogID.ToString();

										// WITH (NOLOCK) reads the log table without shared locks,
										// so uncommitted rows can be seen.
										bool bExists = DataMethods.gbDBExists(oClientInfo,
											"lp.LogValue", "tdWPLogPos lp WITH (NOLOCK)", 
											sClause,
											PublicEnums.wfEnumDataSources.wfDataSourceClient);

										if(lConditionID == 349 || lConditionID == 351)
											po.Prop("Show", bExists);
										else if(lConditionID == 350 || lConditionID == 352)
											po.Prop("Show", !bExists);
										}
									else
									if(lConditionID == 354 || lConditionID == 355) //Grundpreis
										{
										int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
										int lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");

										// A variant that does not belong to the product is set to
										// 0, so both prices below are looked up for the product
										// alone.
										if(!DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1",
											"tdPRoductVariants", "VariantID=" + lVariantID.ToString() +
											" AND ProductID=" + lProductID.ToString(), 
											PublicEnums.wfEnumDataSources.wfDataSourceClient))
											lVariantID = 0;

										int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
							
										// Here the price list ID is read directly rather than
										// through the cache used by 114/115, with default 0.
										int lPriceListID = 
											DataMethods.glGetDBValue(oClientInfo,
											"OldPriceListID","tdWPShops", 
											"ShopID=" + lShopID.ToString(), 0, 
											PublicEnums.wfEnumDataSources.wfDataSourceClient);


										decimal cBasePrice = ProductFunctions.gcGetProductPrice(oPortalInfo, 
											lProductID,
											lVariantID);

										decimal cPriceListPrice = ProductFunctions.gcGetProductPriceListPrice(oPortalInfo, 
											lProductID, 
											lVariantID, 
											lPriceListID);

										// 354 shows when the product price equals the old price
										// list price and 355 when they differ, compared as exact
										// decimals.
										if(lConditionID == 354)
											po.Prop("Show", cBasePrice == cPriceListPrice);
										else
											po.Prop("Show", cBasePrice != cPriceListPrice);
										}
									}
								}
							}
						}
					}
				}
			}
		}
	
	/// <summary> This will be called after the AppServer method is invoked. </summary>
	/// <param name="oClientInfo">ClientInfo of publisher</param>
	/// <param name="sPublisher">publisher</param>
	/// <param name="sEventName">EventName</param>
	/// <param name="sParams">Params</param>
	/// <param name="oParam">additional parameter object</param>
	/// <param name="sMsg">return returns additional informations</param>
	/// <param name="bError">Error flag</param>
	public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName,
		string sParams, object oParam, ref	bool bError, ref string sMsg)
		{ //nothing to do
		}

	/// <summary> This will be called for a background information machanism. </summary>
	/// <param name="oClientInfo">ClientInfo of the requested backend</param>
	/// <param name="sPublisher">publisher</param>
	/// <param name="sEventName">EventName</param>
	/// <param name="sParams">Params</param>
	/// <param name="oParam">additional parameter object</param>
	/// <param name="sMsg">returns additional informations</param>
	public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName,
		string sParams, object oParam,	ref string sMsg)
		{ //nothing to do
		}
	}
}
