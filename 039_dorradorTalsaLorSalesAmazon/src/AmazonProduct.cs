/*
 * Builds the set of attributes sent to Amazon for one product or variant on one marketplace. It
 * reads product, variant, marketplace-specific and price-list rows and stores each resolved value
 * as a named entry in a dynamic property store. A bLoad overload must run first. The
 * marketplace-product overloads look up the marketplace, product and variant IDs and forward to
 * the full overload, which records the IDs and flags and fills SKU, EAN, title, dates, texts and
 * price. bLoadInventory relies on those stored IDs and on bIsValid passing before it adds
 * quantity, fulfillment center and latency. Callers read results through typed getters that return
 * empty string, zero or a zero-tick date for absent entries.
 */
using System;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Sales.Amazon;
using dorrador.TalsaLor.Stock.StockMain;

namespace dorrador.TalsaLor.Sales.Amazon
{
	/// <summary>
	/// Provides basic product-information for AmazonProductAPI
	/// </summary>
	public class AmazonProduct
	{
		#region private Members
		/// <summary>
		/// Internal Property-Storage
		/// </summary>
		private DynamicObject moDynamic = new DynamicObject();
		/// <summary>
		/// Product, variant and marketplace keys are set by the full bLoad overload and reused by
		/// bLoadInventory's queries.
		/// </summary>
		private int mlProductID;
		private int mlVariantID;
		private int mlMarketplaceID;
		/// <summary>
		/// Set from the TestSession Amazon setting on each load; when true, the sales price written
		/// by bLoad is 0.01 instead of the price-list price.
		/// </summary>
		private bool mbIsTestAccount;
		/// <summary>
		/// True when a non-expired Amazon variant row matches the loaded product and variant IDs.
		/// </summary>
		private bool mbIsVariant = false;
		/// <summary>
		/// True when the product has a non-expired Amazon variant and a VariationTheme property;
		/// bIsValid then drops the EAN requirement for the non-variant parent.
		/// </summary>
		private bool mbHasVariants = false;
		/// <summary>
		/// Taken from the product's Fulfillmenttype column: 1 forces true, 2 takes the caller's
		/// flag, any other value gives false.
		/// </summary>
		private bool mbIsFBAProduct = false;
        /// <summary>
        /// Set when a SKU came from a stored SKU or FBASKU column rather than being built from the
        /// product number; bIsValid skips its incomplete-variant-SKU check when it is set.
        /// </summary>
        private bool mbIsAmazonSKU = false;

        #endregion

        /// <summary>
        /// Loads Product-Infromations
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketplaceProductID"></param>
        /// <returns></returns>
        public bool bLoad(ClientInfo oClientInfo, int lMarketplaceProductID)
		{
			// Resolves the marketplace product ID to its three keys; the left join with the OR
			// keeps rows with VariantID 0, which have no variant row whose expiry could be
			// checked.
			Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "tda.MarketplaceID,tda.ProductID,tda.VariantID", "tdamazonmarketplaceproducts as tda left join tdProductVariants as pv  on tda.ProductID = pv.ProductID and tda.VariantID = pv.VariantID", "(pv.isexpired = 0 or tda.variantid = 0) and MarketplaceProductID="+lMarketplaceProductID);
			// An unknown ID or an expired variant returns false before any field is changed.
			if (rs.EOF)
				return false;
			// Forwards through the defaulted overload, so the product is loaded with the FBA flag
			// false.
			return bLoad(oClientInfo, rs.get_Item("MarketplaceID").lValue, rs.get_Item("ProductID").lValue, rs.get_Item("VariantID").lValue);
		}

        //! do not use, for internal purpose
        public bool bLoad(ClientInfo oClientInfo, int lMarketplaceProductID, bool bFBAProduct)
        {
            // Same lookup as the public overload, but the caller's FBA flag is passed through; it
            // only matters when the product's Fulfillmenttype is 2.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID,ProductID,VariantID", "tdAmazonMarketplaceProducts as tda left join tdProductVariants as pv  on tda.ProductID = pv.ProductID and tda.VariantID = pv.VariantID", "(pv.isexpired = 0 or tda.variantid = 0) and MarketplaceProductID=" + lMarketplaceProductID);
            if (rs.EOF)
                return false;
            return bLoad(oClientInfo, rs.get_Item("MarketplaceID").lValue, rs.get_Item("ProductID").lValue, rs.get_Item("VariantID").lValue, bFBAProduct);
        }
        /// <summary>
        /// Loads Product-Infromations
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketplaceID"></param>
        /// <param name="lProductID"></param>
        /// <param name="lVariantID"></param>
        /// <returns></returns>
        public bool bLoad(ClientInfo oClientInfo, int lMarketplaceID, int lProductID, int lVariantID = 0)
        {
            // Passes false for bFBAProduct, so a product with Fulfillmenttype 2 is loaded with its
            // non-FBA values.
            return bLoad(oClientInfo, lMarketplaceID, lProductID, lVariantID, false);
        }
        /// <summary>
        /// Loads Product-Infromations
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketplaceID"></param>
        /// <param name="lProductID"></param>
        /// <param name="lVariantID"></param>
        /// <param name="bFBAProduct"></param>
        /// <returns></returns>
        public bool bLoad(ClientInfo oClientInfo, int lMarketplaceID, int lProductID, int lVariantID, bool bFBAProduct)
		{
			// Stored before any query; the ID getters and bLoadInventory read these fields later.
			mlProductID = lProductID;
			mlVariantID = lVariantID;
			mlMarketplaceID = lMarketplaceID;

            // Any nonzero TestSession value marks the load as a test account.
            if (Tools.glGetAmazonProperty(oClientInfo, "TestSession") != 0)
				mbIsTestAccount = true;
			else
				mbIsTestAccount = false;

			#region read db-data
			// Product columns come only from products that also have an Amazon product row;
			// columns of both tables are read by name from this one recordset.
			Recordset rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProducts p INNER JOIN tdAmazonProducts ap ON p.ProductID=ap.ProductID", "ap.ProductID="+lProductID);
			// Stays empty when the variant is expired or has no Amazon variant row; that emptiness
			// alone decides mbIsVariant below.
			Recordset rsProductVariant = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonProductVariants apv INNER JOIN tdProductVariants pv ON apv.ProductID=pv.ProductID AND apv.VariantID=pv.VariantID", "apv.ProductID="+lProductID+" AND pv.isexpired = 0 AND apv.VariantID="+lVariantID);
			// Marketplace-specific row; each optional field below tries this row first when it
			// exists.
			Recordset rsMarketplaceProduct = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaceProducts", "ProductID="+lProductID+" AND VariantID="+lVariantID+" AND MarketplaceID="+lMarketplaceID);
			//AmazonProducts.PriceListProducts which best matches lMarketplaceID , lProductID ,lVariantID
			Recordset rsPriceListProduct = DataMethods.grsGetDBRecordset(oClientInfo, "plp.ProductID,plp.VariantID,pl.CurrUnit,plp.Price,plp.Quantity", "tdPriceLists pl INNER JOIN tdPriceListProducts plp ON pl.PriceListID=plp.PriceListID", "pl.PriceListID=(SELECT PriceListID FROM tdAmazonMarketplaces WHERE MarketplaceID="+lMarketplaceID+") AND plp.ProductID="+lProductID+" AND ISNULL(plp.VariantID,0)="+lVariantID,"","VariantID DESC,Quantity ASC");
            // When no price entry matches the exact variant, rows whose VariantID is null or 0 are
            // used instead; with the Quantity ASC ordering, the first row read is the lowest
            // quantity tier.
            if (rsPriceListProduct.EOF)
            { //refill RS with generic PriceListProduct
                rsPriceListProduct = DataMethods.grsGetDBRecordset(oClientInfo, "plp.ProductID,plp.VariantID,pl.CurrUnit,plp.Price,plp.Quantity", "tdPriceLists pl INNER JOIN tdPriceListProducts plp ON pl.PriceListID=plp.PriceListID", "pl.PriceListID=(SELECT PriceListID FROM tdAmazonMarketplaces WHERE MarketplaceID=" + lMarketplaceID + ") AND plp.ProductID=" + lProductID +" AND ISNULL(plp.VariantID,0)=0", "", "VariantID DESC,Quantity ASC");
            
            }
            #endregion

            // A product counts as having variants only when a non-expired Amazon variant exists
            // and the product also carries a VariationTheme property.
            if (DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonProductVariants apv INNER JOIN tdProductVariants pv ON apv.ProductID=pv.ProductID AND apv.VariantID=pv.VariantID INNER JOIN tdAmazonProductProperties as app on app.ProductID = pv.ProductID", "apv.ProductID=" + lProductID + " AND pv.isexpired = 0 AND app.propertyname = 'VariationTheme'"))
                mbHasVariants = true;
			else
				mbHasVariants = false;
			
			// A variant row found for the given VariantID marks this load as a variant, which
			// switches the SKU, EAN and fallback chains below to variant data.
			if (!rsProductVariant.EOF)
				mbIsVariant = true;
			else
				mbIsVariant = false;

 
			#region Pflichtattribute SKU, Title, EANNumber, Brand (MusikId's)
			if (bIsFBAProduct)
			{
				// When bIsFBAProduct is true, the FBASKU column is used; if it is empty, the SKU
				// becomes the current SKU entry followed by the FBAProductNumberExtension setting.
				string sSKU = rsProduct.get_Item("FBASKU").sValue;
				if (sSKU.bIsNullOrEmpty())
				{
					sSKU = moDynamic.get_sProp("SKU", "");
					sSKU += Tools.gsGetAmazonProperty(oClientInfo, "FBAProductNumberExtension");
				}
				else
				{
					mbIsAmazonSKU = true;
				}
				moDynamic.set_Prop("SKU", sSKU);
			}
			else
			{
				// A stored SKU is taken as Amazon-supplied; otherwise the product number is used,
				// e.g. product number A100 gives SKU A100.
				string sSKU = rsProduct.get_Item("SKU").sValue;
				if (sSKU.bIsNullOrEmpty())
				{
					sSKU = rsProduct.get_Item("ProductNumber").sValue;
				}
				else
				{
					mbIsAmazonSKU = true;
				}
				moDynamic.set_Prop("SKU", sSKU);
			}			
			// For variants, a variant SKU is built and then copied over SKU, so a variant always
			// ends with SKU equal to VariantSKU.
			if (mbIsVariant)
			{
				// With IsVariantAddNumber set, a generated variant SKU is the product number, then
				// VariantDelimiter, then the variant's AddNumber, e.g. A100, "-" and 3 give
				// A100-3; an empty AddNumber leaves a trailing delimiter, which bIsValid reports.
				if (Tools.glGetAmazonProperty(oClientInfo, "IsVariantAddNumber") != 0) // check if variants are sent as sku+number
				{
					// Takes the variant's SKU or, when that is null, its FBASKU, using a
					// parameterized query.
					string sSKU = DataMethods.gsGetDBValuePQ(oClientInfo, "ISNULL(SKU,FBASKU)", "tdAmazonProductVariants", 
						"ProductID = @ProductID AND VariantID = @VariantID",
						new QueryParams().AddParamInt("ProductID", lProductID).AddParamInt("VariantID", lVariantID));

					
					if (sSKU.bIsNullOrEmpty())
					{
						sSKU = rsProduct.get_Item("ProductNumber").sValue;
						sSKU += Tools.gsGetAmazonProperty(oClientInfo, "VariantDelimiter");
						sSKU += rsProductVariant.get_Item("AddNumber").sValue;
					}
					else
					{
						mbIsAmazonSKU = true;
					}

					moDynamic.set_Prop("VariantSKU", sSKU);
				}
				else
				{
					// Same stored-SKU lookup as above; only the generated fallback differs.
					string sSKU = DataMethods.gsGetDBValuePQ(oClientInfo, "ISNULL(SKU,FBASKU)", "tdAmazonProductVariants",
						"ProductID = @ProductID AND VariantID = @VariantID",
						new QueryParams().AddParamInt("ProductID", lProductID).AddParamInt("VariantID", lVariantID)); 
					if (sSKU.bIsNullOrEmpty())
					{
						// Without IsVariantAddNumber, the generated form is the product number, a
						// slash and the numeric VariantID, e.g. A100 and 7 give A100/7.
						sSKU = rsProduct.get_Item("ProductNumber").sValue;
						sSKU += "/";
						sSKU += lVariantID.ToString();
					}
					else
					{
						mbIsAmazonSKU = true;
					}

					moDynamic.set_Prop("VariantSKU", sSKU);
				}
				moDynamic.set_Prop("SKU", moDynamic.get_sProp("VariantSKU", ""));
			}
			#endregion

			// The flag is set here, after the SKU section, from the product row's Fulfillmenttype.
			switch (rsProduct.get_Item("Fulfillmenttype").lValue)
			{
			case 1: mbIsFBAProduct = true;
				break;

			case 2: mbIsFBAProduct = bFBAProduct;
				break;
			default:mbIsFBAProduct = false;
				break;

			}

			// Variants use their own EAN; the product EAN is used only for non-variants, even when
			// the variant EAN is empty.
			if (mbIsVariant)
				moDynamic.set_Prop("EANNumber", rsProductVariant.get_Item("EANNumber").sValue);
			else
				moDynamic.set_Prop("EANNumber", rsProduct.get_Item("EANNumber").sValue);

			#region Optionale/bedingte Pflichtattribute	
			// Each date and text below is resolved in the same order: marketplace row, then the
			// variant row when this is a variant, then the product row. The entry is set only when
			// a non-null value is found, so an absent date stays missing rather than being stored
			// as dtNull.
			DateTime swTemp = DataTypeFunctions.dtNull;
			// FBA loads read the FBA-prefixed launch date columns and store them under the
			// FBA-prefixed name; other loads use the plain LaunchDate columns.
			if (bIsFBAProduct)
			{
				if (!rsMarketplaceProduct.EOF)
					swTemp = rsMarketplaceProduct.get_Item("FBALaunchDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull && mbIsVariant)
					swTemp = rsProductVariant.get_Item("FBALaunchDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull)
					swTemp = rsProduct.get_Item("FBALaunchDate").dtValue;				
				if (swTemp != DataTypeFunctions.dtNull)
					moDynamic.set_Prop("FBALaunchDate", swTemp);
			}
			else
			{
				if (!rsMarketplaceProduct.EOF)
					swTemp = rsMarketplaceProduct.get_Item("LaunchDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull && mbIsVariant)
					swTemp = rsProductVariant.get_Item("LaunchDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull)
					swTemp = rsProduct.get_Item("LaunchDate").dtValue;				
				if (swTemp != DataTypeFunctions.dtNull)
					moDynamic.set_Prop("LaunchDate", swTemp);
			}

			// The reset is needed so a launch date found above cannot be taken as the discontinue
			// date.
			swTemp = DataTypeFunctions.dtNull;
			if (!rsMarketplaceProduct.EOF)
				swTemp = rsMarketplaceProduct.get_Item("DiscontinueDate").dtValue;
			if (swTemp == DataTypeFunctions.dtNull && mbIsVariant)
				swTemp = rsProductVariant.get_Item("DiscontinueDate").dtValue;
			if (swTemp == DataTypeFunctions.dtNull)
				swTemp = rsProduct.get_Item("DiscontinueDate").dtValue;			
			if (swTemp != DataTypeFunctions.dtNull)
				moDynamic.set_Prop("DiscontinueDate", swTemp);

			// Reset again before the release date chain, for the same reason.
			swTemp = DataTypeFunctions.dtNull;
			if (bIsFBAProduct)
			{
				if (!rsMarketplaceProduct.EOF)
					swTemp = rsMarketplaceProduct.get_Item("FBAReleaseDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull && mbIsVariant)
					swTemp = rsProductVariant.get_Item("FBAReleaseDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull)
					swTemp = rsProduct.get_Item("FBAReleaseDate").dtValue;				
				if (swTemp != DataTypeFunctions.dtNull)
					moDynamic.set_Prop("FBAReleaseDate", swTemp);
			}
			else
			{
				if (!rsMarketplaceProduct.EOF)
					swTemp = rsMarketplaceProduct.get_Item("ReleaseDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull && mbIsVariant)
					swTemp = rsProductVariant.get_Item("ReleaseDate").dtValue;
				if (swTemp == DataTypeFunctions.dtNull)
					swTemp = rsProduct.get_Item("ReleaseDate").dtValue;				
				if (swTemp != DataTypeFunctions.dtNull)
					moDynamic.set_Prop("ReleaseDate", swTemp);
			}

			// The external URL follows the same FBA or plain split and the same three-level
			// fallback.
			String sTemp = "";
			if (bIsFBAProduct)
			{
				if (!rsMarketplaceProduct.EOF)
					sTemp = rsMarketplaceProduct.get_Item("FBAExternalProductURL").sValue;
				if (string.IsNullOrEmpty(sTemp) && mbIsVariant)
					sTemp = rsProductVariant.get_Item("FBAExternalProductURL").sValue;
				if (string.IsNullOrEmpty(sTemp))
					sTemp = rsProduct.get_Item("FBAExternalProductURL").sValue;				
				if (!string.IsNullOrEmpty(sTemp))
					moDynamic.set_Prop("FBAExternalProductURL", sTemp);
			}
			else
			{
				if (!rsMarketplaceProduct.EOF)
					sTemp = rsMarketplaceProduct.get_Item("ExternalProductURL").sValue;
				if (string.IsNullOrEmpty(sTemp) && mbIsVariant)
					sTemp = rsProductVariant.get_Item("ExternalProductURL").sValue;
				if (string.IsNullOrEmpty(sTemp))
					sTemp = rsProduct.get_Item("ExternalProductURL").sValue;				
				if (!string.IsNullOrEmpty(sTemp))
					moDynamic.set_Prop("ExternalProductURL", sTemp);
			}

			// Title falls back further to Name1; it is set even when still empty, and bIsValid
			// then reports a missing title.
			sTemp = "";
			if (!rsMarketplaceProduct.EOF)
				sTemp = rsMarketplaceProduct.get_Item("AlternativeDescription").sValue;
			if (string.IsNullOrEmpty(sTemp) && mbIsVariant)
				sTemp = rsProductVariant.get_Item("AlternativeDescription").sValue;
			if (string.IsNullOrEmpty(sTemp))
					sTemp = rsProduct.get_Item("AlternativeDescription").sValue;
			if (string.IsNullOrEmpty(sTemp))
				sTemp = rsProduct.get_Item("Name1").sValue;
				moDynamic.set_Prop("Title", sTemp);

			// Brand, Designer and CountryOfOrigin are always set; an empty column is written as a
			// single space so the entry exists.
			if (string.IsNullOrEmpty(rsProduct.get_Item("Brand").sValue))
				moDynamic.set_Prop("Brand", " ");
			else
				moDynamic.set_Prop("Brand", rsProduct.get_Item("Brand").sValue);

			if (string.IsNullOrEmpty(rsProduct.get_Item("Designer").sValue))
				moDynamic.set_Prop("Designer", " ");
			else
				moDynamic.set_Prop("Designer", rsProduct.get_Item("Designer").sValue);

			if (string.IsNullOrEmpty(rsProduct.get_Item("OriginCountry").sValue))
				moDynamic.set_Prop("CountryOfOrigin", " ");
			else
				moDynamic.set_Prop("CountryOfOrigin", rsProduct.get_Item("OriginCountry").sValue);

			// Each description source is cut to 2000 characters; variants try their long
			// description, then their VariantText, before the product text.
			sTemp = "";
			if (!rsMarketplaceProduct.EOF)
				sTemp = StringFunctions.Left(rsMarketplaceProduct.get_Item("LongDescription").sValue, 2000);
			if (string.IsNullOrEmpty(sTemp) && mbIsVariant)
				sTemp = StringFunctions.Left(rsProductVariant.get_Item("LongDescription").sValue, 2000);
			if (string.IsNullOrEmpty(sTemp) && mbIsVariant)
				sTemp = StringFunctions.Left(rsProductVariant.get_Item("VariantText").sValue, 2000);
			if (string.IsNullOrEmpty(sTemp))
			{				
				// The last fallback is the product description in the client's current language,
				// converted from HTML to plain text and then cut to 2000 characters.
				sTemp = DataMethods.gsGetDBValue(oClientInfo, "DescriptionText", "tdProductDesc", "ProductID="+lProductID + " AND Language=" + oClientInfo.oClientProperties.sCurrentLanguage.gs2Sql());
				sTemp = StringFunctions.Left(StringFunctions.gsConvertHTML2Plain(sTemp), 2000);
			}
			if (!string.IsNullOrEmpty(sTemp))
				moDynamic.set_Prop("Description", sTemp);

			// Bullet points come only from the marketplace row; each one is set only when
			// non-empty and is cut to 500 characters.
			if (!rsMarketplaceProduct.EOF)
			{
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("BulletPoint1").sValue))
					moDynamic.set_Prop("BulletPoint1", StringFunctions.Left(rsMarketplaceProduct.get_Item("BulletPoint1").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("BulletPoint2").sValue))
					moDynamic.set_Prop("BulletPoint2", StringFunctions.Left(rsMarketplaceProduct.get_Item("BulletPoint2").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("BulletPoint3").sValue))
					moDynamic.set_Prop("BulletPoint3", StringFunctions.Left(rsMarketplaceProduct.get_Item("BulletPoint3").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("BulletPoint4").sValue))
					moDynamic.set_Prop("BulletPoint4", StringFunctions.Left(rsMarketplaceProduct.get_Item("BulletPoint4").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("BulletPoint5").sValue))
					moDynamic.set_Prop("BulletPoint5", StringFunctions.Left(rsMarketplaceProduct.get_Item("BulletPoint5").sValue, 500));
			}
			// Always written as a single space.
			moDynamic.set_Prop("MerchantCatalogNumber", " ");

			// Stores the lowercased string form of whether the product has any dimension of
			// DimensionType 2.
			moDynamic.set_Prop("SerialNumberRequired", DataTypeFunctions.gsCStr(DataMethods.gbDBExists(oClientInfo, "*", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID", "pd.ProductID="+lProductID+" AND d.DimensionType=2")).ToLower());
			
			// The legal disclaimer comes only from the product row and is cut to 1000 characters.
			if (!string.IsNullOrEmpty(rsProduct.get_Item("LegalDisclaimer").sValue))
				moDynamic.set_Prop("LegalDisclaimer", StringFunctions.Left(rsProduct.get_Item("LegalDisclaimer").sValue, 1000));

			sTemp = "";
			// A manufacturer name is looked up only for a positive ManufacturerID and stored only
			// when found.
			if (rsProduct.get_Item("ManufacturerID").lValue > 0)
				sTemp = DataMethods.gsGetDBValue(oClientInfo, "ManufacturerName", "tdManufacturers", "ManufacturerID="+rsProduct.get_Item("ManufacturerID").lValue);
			if (!string.IsNullOrEmpty(sTemp))
				moDynamic.set_Prop("Manufacturer", sTemp);

			// Search terms follow the same rule as the bullet points: marketplace row only,
			// non-empty only, 500 characters at most.
			if (!rsMarketplaceProduct.EOF)
			{				
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("SearchTerms1").sValue))
					moDynamic.set_Prop("SearchTerms1", StringFunctions.Left(rsMarketplaceProduct.get_Item("SearchTerms1").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("SearchTerms2").sValue))
					moDynamic.set_Prop("SearchTerms2", StringFunctions.Left(rsMarketplaceProduct.get_Item("SearchTerms2").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("SearchTerms3").sValue))
					moDynamic.set_Prop("SearchTerms3", StringFunctions.Left(rsMarketplaceProduct.get_Item("SearchTerms3").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("SearchTerms4").sValue))
					moDynamic.set_Prop("SearchTerms4", StringFunctions.Left(rsMarketplaceProduct.get_Item("SearchTerms4").sValue, 500));
				if (!string.IsNullOrEmpty(rsMarketplaceProduct.get_Item("SearchTerms5").sValue))
					moDynamic.set_Prop("SearchTerms5", StringFunctions.Left(rsMarketplaceProduct.get_Item("SearchTerms5").sValue, 500));
			}
			// Browse tree nodes of this marketplace product are joined with semicolons and stored
			// as PlatinumKeywords, e.g. nodes 11 and 42 give "11;42".
			Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "BrowseTreeNodeID", "tdAmazonProductBrowseTreeNodes", "MarketPlaceProductID=(SELECT MarketPlaceProductID FROM tdAmazonMarketplaceProducts WHERE ProductID="+lProductID+" AND VariantID="+lVariantID+" AND MarketplaceID="+lMarketplaceID+")");
			sTemp = "";
			// The separator is added before every node except the first, so the result has no
			// leading or trailing semicolon.
			while (!rs.EOF)
			{
				if (!string.IsNullOrEmpty(sTemp))
					sTemp += ";";
				sTemp += rs.get_Item("NodeID").sValue;
				rs.MoveNext();
			}
			if (!string.IsNullOrEmpty(sTemp))
				moDynamic.set_Prop("PlatinumKeywords", sTemp);

			// TSD fields and ProductDetailType are copied from the product row only when
			// non-empty.
			if (!string.IsNullOrEmpty(rsProduct.get_Item("TSDAgeWarning").sValue))
				moDynamic.set_Prop("TSDAgeWarning", rsProduct.get_Item("TSDAgeWarning").sValue);
			if (!string.IsNullOrEmpty(rsProduct.get_Item("TSDWarning").sValue))
				moDynamic.set_Prop("TSDWarning", rsProduct.get_Item("TSDWarning").sValue);
			if (!string.IsNullOrEmpty(rsProduct.get_Item("TSDLanguage").sValue))
				moDynamic.set_Prop("TSDLanguage", rsProduct.get_Item("TSDLanguage").sValue);

			if (!string.IsNullOrEmpty(rsProduct.get_Item("ProductDetailType").sValue))
				moDynamic.set_Prop("ProductDetailType", rsProduct.get_Item("ProductDetailType").sValue);
			
			// Currency and price are set only when a price-list row was found; test accounts keep
			// the currency but get the fixed price 0.01.
			if (!rsPriceListProduct.EOF)
			{
				if (IsTestAccount)
				{
					moDynamic.set_Prop("currency", rsPriceListProduct.get_Item("CurrUnit").sValue);
					moDynamic.set_Prop("SalesPrice", 0.01);
				}
				else
				{
					moDynamic.set_Prop("currency", rsPriceListProduct.get_Item("CurrUnit").sValue);
					moDynamic.set_Prop("SalesPrice", rsPriceListProduct.get_Item("Price").cValue);
				}
			}
			#endregion
			// From this point the overload always reports success; missing optional data only
			// leaves entries unset.
			return true;
		}

		/// <summary>
		/// Loads Stock-Information
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <returns></returns>
		/// If client is FBA product, no inventory will be calculated, but true evaluated
		public bool bLoadInventory(ClientInfo oClientInfo)
		{
            // Validation runs first and adds its messages to oClientInfo.oErrors; an invalid
            // product gets no stock entries.
            if (!bIsValid(oClientInfo))
                return false;
			// FBA products return true without quantity, fulfillment center or latency entries.
			if (bIsFBAProduct)
				return true;
			Recordset rsProduct;
			decimal cStockQuantity;
			string sUnit = "";
			bool bIsCombi = false;

			// The marketplace fulfillment center overrides the product's; both latencies are
			// fetched so the choice below can be made.
			rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ISNULL(amp.FulfillmentCenterID,ap.FulfillmentCenterID) as FulfillmentCenterID,ap.FulfillmentLatency as ProductFulfillmentLatency,amp.FulfillmentLatency as MarketplaceProductFulfillmentLatency,ap.InventoryLatency", "tdAmazonProducts ap INNER JOIN tdAmazonMarketplaceProducts amp ON ap.ProductID=amp.ProductID", "amp.ProductID="+mlProductID+" AND amp.MarketplaceID="+mlMarketplaceID+" AND amp.VariantID="+mlVariantID+"");
			// Stock is counted in the sales unit, or in the base unit when no sales unit is set.
			sUnit = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(SalesUnit,BaseUnit)", "tdProducts", "ProductID="+lProductID);
			// Combination products get their quantity from their components through the two
			// helpers below.
			bIsCombi = DataMethods.gbGetDBValue(oClientInfo, "pt.IsCombination", "tdProducts p INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID", "p.ProductID="+mlProductID, false);

			moDynamic.set_Prop("FulfillmentCenterID", rsProduct.get_Item("FulfillmentCenterID").sValue);

			cStockQuantity = 0;

			// QuantityStockMode 1 and 2 use available stock, mode 2 with extra arguments for
			// single products; any other value uses gcGetProductStock.
			switch (Tools.glGetAmazonProperty(oClientInfo, "QuantityStockMode"))
			{
				case 1:
					if (bIsCombi)
						cStockQuantity = mcGetCombinationAvailable(oClientInfo, lProductID, lVariantID, sUnit);
					else
						cStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sUnit);
					break;
				case 2:
					if (bIsCombi)
					{
						cStockQuantity = mcGetCombinationAvailable(oClientInfo, lProductID, lVariantID, sUnit);
					}
					else
					{
						cStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sUnit, -1, -1, -1, 0, DataTypeFunctions.dtNull, true);
					}
					break;
				default:
					if (bIsCombi)
						cStockQuantity = mcGetCombinationStock(oClientInfo, lProductID, lVariantID, sUnit);
					else
						cStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sUnit);
					break;
			}
			// InventoryLatency is subtracted and the result is floored at zero, e.g. stock 5 with
			// latency 8 gives 0.
			cStockQuantity = cStockQuantity - rsProduct.get_Item("InventoryLatency").cValue;
			if (cStockQuantity < 0)
			{
				cStockQuantity = 0;
			}
			moDynamic.set_Prop("Quantity", cStockQuantity);

			// A positive marketplace latency wins; the product latency is used only when above 9;
			// otherwise the StandardFulfillmentLatency setting is used.
			if (rsProduct.get_Item("MarketplaceProductFulfillmentLatency").lValue > 0)
				moDynamic.set_Prop("FulfillmentLatency", rsProduct.get_Item("MarketplaceProductFulfillmentLatency").lValue); 
			else if (rsProduct.get_Item("ProductFulfillmentLatency").lValue > 9)
				moDynamic.set_Prop("FulfillmentLatency", rsProduct.get_Item("ProductFulfillmentLatency").lValue); 
			else
				moDynamic.set_Prop("FulfillmentLatency", Tools.glGetAmazonProperty(oClientInfo, "StandardFulfillmentLatency")); 

			return true;
		}

		/// <summary>
		/// Check Pflicht- and bedingte Pflichtattribute (presence only, not validity)
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <returns></returns>
		public bool bIsValid(ClientInfo oClientInfo)
		{
			// Every check runs even after a failure, so all messages reach oClientInfo.oErrors in
			// one pass.
			bool bOK = true;

			if (!moDynamic.bPropExists("SKU") || string.IsNullOrEmpty(moDynamic.get_sProp("SKU","")))
			{
                oClientInfo.oErrors.bAdd(oClientInfo.translate("SKU konnte nicht ermittelt werden"));
				bOK = false;
			}
			// Only generated variant SKUs are checked here: a SKU that ends in VariantDelimiter
			// was built with an empty AddNumber.
			if (bIsVariant && Tools.glGetAmazonProperty(oClientInfo, "IsVariantAddNumber") != 0 && mbIsAmazonSKU.Equals(false))
			{
                if (bIsFBAProduct)
                {
                    // For FBA, the extension length is first cut off the end, e.g. SKU "A100-X"
                    // with extension "X" leaves "A100-", whose last character is the delimiter
                    // "-".
                    if (StringFunctions.Right(StringFunctions.Left(moDynamic.get_sProp("SKU", ""), moDynamic.get_sProp("SKU", "").Length - Tools.gsGetAmazonProperty(oClientInfo, "FBAProductNumberExtension").Length), 1) == Tools.gsGetAmazonProperty(oClientInfo, "VariantDelimiter"))
                    {
                        oClientInfo.oErrors.bAdd(oClientInfo.translate("SKU ist nicht vollständig"));
                        bOK = false;
                    }
                }
                else
                {
                    if (StringFunctions.Right(moDynamic.get_sProp("SKU", ""), 1) == Tools.gsGetAmazonProperty(oClientInfo, "VariantDelimiter"))
                    {
                        oClientInfo.oErrors.bAdd(oClientInfo.translate("SKU ist nicht vollständig"));
                        bOK = false;
                    }
                }		
			}
			// Title is always set by bLoad, so this check catches an empty value.
			if (string.IsNullOrEmpty(moDynamic.get_sProp("Title","")))
			{
                oClientInfo.oErrors.bAdd(oClientInfo.translate("Artikel besitzt keine gültige Bezeichnung"));
				bOK = false;
			}
			// An EAN is required for variants and for products without variants; only a parent
			// that has variants may lack one.
			if ((!bHasVariants || bIsVariant) && string.IsNullOrEmpty(moDynamic.get_sProp("EANNumber", "")))
			{
                oClientInfo.oErrors.bAdd(oClientInfo.translate("Artikel " + moDynamic.get_sProp("SKU","") + " besitzt keine gültige EAN"));
				bOK = false;
			}

			return bOK;
		}

		/// <summary>
		/// Returns a Property-Value 
		/// </summary>
		public string get_sProperty(string sName)
		{
			// The get_ form and the plain form return the same value.
			return (sProperty(sName));
		}
		/// <summary>
		/// Returns a Property-Value 
		/// </summary>
		public string sProperty(string sName)
		{
			// An absent entry gives an empty string.
			return moDynamic.get_sProp(sName, "");
		}
		/// <summary>
		/// Returns a Property-Value 
		/// </summary>
		public int get_lProperty(string sName)
		{
			return (lProperty(sName));
		}
		/// <summary>
		/// Returns a Property-Value 
		/// </summary>
		public int lProperty(string sName)
		{
            // An absent entry gives 0.
            return moDynamic.get_lProp(sName, 0);
		}
		/// <summary>
		/// Returns a Property-Value 
		/// </summary>
		public DateTime get_dtProperty(string sName)
		{
			return (dtProperty(sName));
		}
		/// <summary>
		/// Returns a Property-Value 
		/// </summary>
		public DateTime dtProperty(string sName)
		{
			// An absent entry gives a DateTime of zero ticks, the same as DateTime.MinValue.
			return moDynamic.get_dtProp(sName, new DateTime(0L));
		}
		/// <summary>
		/// Returns true/false whether a property exists 
		/// </summary>
		public bool get_PropertyExists(string sName)
		{
			return PropertyExists(sName);
		}
		/// <summary>
		/// Returns true/false whether a property exists 
		/// </summary>
		public bool PropertyExists(string sName)
		{
			// Reports presence only; an entry holding an empty string or a single space still
			// counts as existing.
			return moDynamic.bPropExists(sName);
		}

		/// <summary>
		///Status of the product is a variant
		/// </summary>
		public bool bIsVariant
		{
			get
			{
				return mbIsVariant;
			}
		}

		/// <summary>
		///Status of the product holds variant(s)
		/// </summary>
		public bool bHasVariants
		{
			get
			{
				return mbHasVariants;
			}
		}

		/// <summary>
		/// ProductID
		/// </summary>
		public int lProductID
		{
			get
			{
				return mlProductID;
			}
		}

		/// <summary>
		/// VariantID
		/// </summary>
		public int lVariantID
		{
			get
			{
				return mlVariantID;
			}
		}


		/// <summary>
		/// IsTestAccount
		/// </summary>
		/// <remarks>Pricing-Override for Test-Messages</remarks>
		public bool IsTestAccount
		{
			get
			{
				return mbIsTestAccount;
			}
		}

		/// <summary>
		/// FBA Product
		/// </summary>
		/// <remarks>Switch for using FBA values</remarks>
		public bool bIsFBAProduct
		{
			get
			{
				return mbIsFBAProduct;
			}
		}
		/// <summary>
		/// Get available qty for combination products. Helper function.
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lProductID"></param>
		/// <param name="lVariantID"></param>
		/// <param name="sUnit"></param>
		/// <returns></returns>
		private decimal mcGetCombinationAvailable(ClientInfo oClientInfo, int lProductID, int lVariantID, string sUnit)
		{
			FastRecordset rsSub;
			decimal cTmp;
			// Starts at MaxValue so the first component sets the minimum; it stays there only when
			// there are no components.
			decimal cStock = decimal.MaxValue;

			// Components are read by position; the order does not change the minimum that results.
			rsSub = DataMethods.gfrsGetFastRecordset(oClientInfo, "SubProductID,VariantID,Unit,Quantity", "tdProductCombinations", "MainProductID="+lProductID, "", "PosIndex ASC");
			while (!rsSub.EOF)
			{
				// A nested combination recurses with the component's own variant and unit.
				if (DataMethods.gbDBExists(oClientInfo, "*", "tdProducts p INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID AND p.ProductID = " + rsSub[0].lValue.gs2Sql(), "pt.IsCombination<>0"))
					cTmp = mcGetCombinationAvailable(oClientInfo, rsSub[0].lValue, rsSub[1].lValue, rsSub[2].sValue);
				else
					cTmp = StockProductInfo.gcGetProductAvailableStock(oClientInfo, rsSub[0].lValue, rsSub[1].lValue, rsSub[2].sValue);
				// The component's stock divided by the quantity needed per set and truncated gives
				// the number of whole sets, e.g. 17 available at 4 per set gives 4.
				cTmp = DataTypeFunctions.glCInt(DataTypeFunctions.Fix(cTmp / rsSub[3].cValue));
				// The scarcest component limits the number of sets.
				if (cStock > cTmp)
					cStock = cTmp;
				rsSub.MoveNext();
			}
			// A combination with no components reports 0, not MaxValue.
			if (cStock == decimal.MaxValue)
				cStock = 0;
			return cStock;
		}

		/// <summary>
		/// Ermittelt den Lagerbestand einer Stückliste
		/// </summary>
		/// <param name="oClientInfo"></param>
		/// <param name="lProductID"></param>
		/// <param name="lVariantID"></param>
		/// <returns></returns>
		private decimal mcGetCombinationStock(ClientInfo oClientInfo, int lProductID, int lVariantID, string sUnit)
		{
			FastRecordset rsSub;
			decimal cTmp;
			decimal cStock = decimal.MaxValue;

			// Same component walk as mcGetCombinationAvailable, but based on gcGetProductStock
			// instead of available stock.
			rsSub = DataMethods.gfrsGetFastRecordset(oClientInfo, "SubProductID,VariantID,Unit,Quantity", "tdProductCombinations", "MainProductID="+lProductID, "", "PosIndex ASC");
			while (!rsSub.EOF)
			{
				// Here the combination test sits in the filter instead of the join, with the same
				// effect of finding nested combinations.
				if (DataMethods.gbDBExists(oClientInfo, "*", "tdProducts p INNER JOIN tdProductTypes pt ON p.ProductType=pt.ProductTypeID", "pt.IsCombination<>0 AND p.ProductID = " + rsSub[0].lValue.gs2Sql()))
					cTmp = mcGetCombinationStock(oClientInfo, rsSub[0].lValue, rsSub[1].lValue, rsSub[2].sValue);
				else
					cTmp = StockProductInfo.gcGetProductStock(oClientInfo, rsSub[0].lValue, rsSub[1].lValue, rsSub[2].sValue);
				// Whole sets per component, e.g. 10 in stock at 3 per set gives 3.
				cTmp = DataTypeFunctions.glCInt(DataTypeFunctions.Fix(cTmp / rsSub[3].cValue));
				if (cStock > cTmp)
					cStock = cTmp;
				rsSub.MoveNext();
			}
			// No components gives 0.
			if (cStock == decimal.MaxValue)
				cStock = 0;
			return cStock;
		}
	}
}
