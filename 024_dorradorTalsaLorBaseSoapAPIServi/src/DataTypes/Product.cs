/*
 * Models a product with its keyed scalar values and its child collections: prices, discounts,
 * variants, catalogs, descriptions, attributes, additional products and webshop documents. Scalar
 * properties go through base accessors keyed by the property name. The lists and
 * WebShopProductApprovals are ordinary auto-properties outside that keyed storage. Every list
 * starts empty, so callers can add to it at once without a null check unless someone assigns null.
 * The Specified flags beside HideProduct, IsWebshopProduct and RevenueBase are set separately from
 * those values.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Product : DataObject
    {
        /// <summary>
        /// Initialized to a new empty list for each instance, so two Product objects share one list
        /// only if a caller assigns the same list to both.
        /// </summary>
        public List<AdditionalProduct> AdditionalProducts { get; set; } = new List<AdditionalProduct>();
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public int BaseDecimals { get => mL("BaseDecimals"); set => mSet("BaseDecimals", value); }
        public string BaseUnit { get => mS("BaseUnit"); set => mSet("BaseUnit", value); }
        public string EANNumber { get => mS("EANNumber"); set => mSet("EANNumber", value); }
        /// <summary>
        /// The getter and setter use the same literal key GetsDiscount, so renaming the key means
        /// changing both strings together; the same holds for every keyed property here.
        /// </summary>
        public bool GetsDiscount { get => mB("GetsDiscount"); set => mSet("GetsDiscount", value); }
        public bool HideProduct { get => mB("HideProduct"); set => mSet("HideProduct", value); }
        /// <summary>
        /// Independent of HideProduct: assigning HideProduct leaves this flag unchanged, and it
        /// becomes true only when set explicitly.
        /// </summary>
        public bool HideProductSpecified { get; set; }
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public bool IsWebshopProduct { get => mB("IsWebshopProduct"); set => mSet("IsWebshopProduct", value); }
        public bool IsWebshopProductSpecified { get; set; }
        public int MainSupplier { get => mL("MainSupplier"); set => mSet("MainSupplier", value); }
        public string ManufacturerNumber { get => mS("ManufacturerNumber"); set => mSet("ManufacturerNumber", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public string MatchcodeAdd { get => mS("MatchcodeAdd"); set => mSet("MatchcodeAdd", value); }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public string OriginCountry { get => mS("OriginCountry"); set => mSet("OriginCountry", value); }
        public string PriceBaseUnit { get => mS("PriceBaseUnit"); set => mSet("PriceBaseUnit", value); }
        public string PriceGroup { get => mS("PriceGroup"); set => mSet("PriceGroup", value); }
        public List<ProductCatalog> ProductCatalogs { get; set; } = new List<ProductCatalog>();
        public List<ProductDesc> ProductDescs { get; set; } = new List<ProductDesc>();
        public List<DiscountListDiscount> ProductDiscounts { get; set; } = new List<DiscountListDiscount>();
        public string ProductGroup { get => mS("ProductGroup"); set => mSet("ProductGroup", value); }
        public decimal ProductHeight { get => mC("ProductHeight"); set => mSet("ProductHeight", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public decimal ProductLength { get => mC("ProductLength"); set => mSet("ProductLength", value); }
        public string ProductNumber { get => mS("ProductNumber"); set => mSet("ProductNumber", value); }
        /// <summary>
        /// Each entry carries its own PriceListID and Quantity. The list can therefore hold several
        /// entries for the same price list with different quantities, for example quantity 1 at
        /// 10.00 and quantity 10 at 9.00.
        /// </summary>
        public List<PriceListPrice> ProductPrices { get; set; } = new List<PriceListPrice>();
        /// <summary>
        /// Stored as a plain int. Nothing in this class links it to the ProductState class, whose
        /// StateID is also an int.
        /// </summary>
        public int ProductState { get => mL("ProductState"); set => mSet("ProductState", value); }
        public string ProductStateText { get => mS("ProductStateText"); set => mSet("ProductStateText", value); }
        /// <summary>
        /// Holds an int, whereas the ProductType class stores its ID as a string, so values do not
        /// move between the two without conversion.
        /// </summary>
        public int ProductType { get => mL("ProductType"); set => mSet("ProductType", value); }
        public List<ProductVariant> ProductVariants { get; set; } = new List<ProductVariant>();
        public decimal ProductWeight { get => mC("ProductWeight"); set => mSet("ProductWeight", value); }
        public decimal ProductWidth { get => mC("ProductWidth"); set => mSet("ProductWidth", value); }
        public int RevenueBase { get => mL("RevenueBase"); set => mSet("RevenueBase", value); }
        public bool RevenueBaseSpecified { get; set; }
        public decimal SalesQuantity { get => mC("SalesQuantity"); set => mSet("SalesQuantity", value); }
        public string SalesUnit { get => mS("SalesUnit"); set => mSet("SalesUnit", value); }
        public string StockUnit { get => mS("StockUnit"); set => mSet("StockUnit", value); }
        public decimal StockUnitConversion { get => mC("StockUnitConversion"); set => mSet("StockUnitConversion", value); }
        public int Taxation { get => mL("Taxation"); set => mSet("Taxation", value); }
        /// <summary>
        /// Has no initializer, so it is null on a new Product until assigned, unlike the list
        /// properties.
        /// </summary>
        public WebshopProductApproval WebShopProductApprovals { get; set; }
        public List<WebshopProductDocument> WebshopProductDocuments { get; set; } = new List<WebshopProductDocument>();
        public string WeightUnit { get => mS("WeightUnit"); set => mSet("WeightUnit", value); }
    }
}
