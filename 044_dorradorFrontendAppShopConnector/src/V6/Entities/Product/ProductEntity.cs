/*
 * Models a shop product for Json.NET. Most properties map to camelCase JSON keys, and most carry
 * Ignore settings so that null and default values are left out when a product is written; a
 * product with few fields set serializes to little more than those keys. Related data travels as
 * lists: IDOnly references for categories, properties, tags and options, plus nested media links,
 * advanced prices, per-currency prices and visibilities. The nested ProductEntityComparer and
 * ProductMedia's own equality decide which products and media count as duplicates in sets and
 * lookups.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product
{
    /// <summary>
    /// Example: a new ProductEntity with only Name set to "Chair" writes name and active (Active
    /// has no default-value rule) and "prices": null (Prices has no Ignore settings). Every other
    /// property drops out as null or 0.
    /// </summary>
    public class ProductEntity : IApiEntity
    {

        [JsonProperty(PropertyName = "id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }



        [JsonProperty(PropertyName = "parentId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ParentId { get; set; }


        /// <summary>
        /// Unlike the camelCase keys around it, this property maps to parent_version_id. A JSON
        /// field named parentVersionId would not bind here.
        /// </summary>
        [JsonProperty(PropertyName = "parent_version_id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ParentVersionId { get; set; }


        [JsonProperty(PropertyName = "name", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }



        [JsonProperty(PropertyName = "manufacturerNumber", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ManufacturerNumber { get; set; }


        [JsonProperty(PropertyName = "availableStock", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public int? AvailableStock { get; set; }




        [JsonProperty(PropertyName = "stock", NullValueHandling = NullValueHandling.Ignore)]
        public int? Stock { get; set; }



        [JsonProperty(PropertyName = "maxPurchase", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxPurchase { get; set; }


        [JsonProperty(PropertyName = "minPurchase", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public int? MinPurchase { get; set; }



        [JsonProperty(PropertyName = "isCloseout", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsCloseout { get; set; }



        [JsonProperty(PropertyName = "shippingFree", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public bool? ShippingFree { get; set; }



        [JsonProperty(PropertyName = "markAsTopseller", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public bool? MarkAsTopseller { get; set; }



        /// <summary>
        /// Weight is non-nullable, so DefaultValueHandling.Ignore drops 0. Weight = 0m writes no
        /// weight key, while 1.5m writes 1.5. A missing key reads back as 0. Width, Height and
        /// Length behave the same way.
        /// </summary>
        [JsonProperty(PropertyName = "weight", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal Weight { get; set; }


        [JsonProperty(PropertyName = "width", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal Width { get; set; }


        [JsonProperty(PropertyName = "height", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal Height { get; set; }


        [JsonProperty(PropertyName = "length", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal Length { get; set; }



        [JsonProperty(PropertyName = "displayGroup", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string DisplayGroup { get; set; }


        [JsonProperty(PropertyName = "description", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }



        [JsonProperty(PropertyName = "releaseDate", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? ReleaseDate { get; set; }


        [JsonProperty(PropertyName = "ratingAverage", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal RatingAverage { get; }



        /// <summary>
        /// Only null handling is set, and a bool is never null. So false is always written: a
        /// product serialized without touching Active sends "active": false.
        /// </summary>
        [JsonProperty(PropertyName = "active", NullValueHandling = NullValueHandling.Ignore)]
        public bool Active { get; set; }


        /// <summary>
        /// The internal setter limits assignment to this assembly. Json.NET still fills the
        /// property on read because it carries JsonProperty. PurchasePrice and VersionId work the
        /// same way.
        /// </summary>
        [JsonProperty(PropertyName = "productNumber", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ProductNumber { get; internal set; }


        [JsonProperty(PropertyName = "referenceUnit", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal? ReferenceUnit { get; set; }


        [JsonProperty(PropertyName = "purchaseUnit", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal? PurchaseUnit { get; set; }


        [JsonProperty(PropertyName = "purchasePrice", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal? PurchasePrice { get; internal set; }



        [JsonProperty(PropertyName = "ean", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string Ean { get; set; }


        [JsonProperty(PropertyName = "mainVariantId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string MainVariantId { get; set; }


        [JsonProperty(PropertyName = "taxId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string TaxId { get; set; }


        [JsonProperty(PropertyName = "deliveryTimeId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string DeliveryTimeId { get; set; }


        [JsonProperty(PropertyName = "coverId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string CoverId { get; set; }


        [JsonProperty(PropertyName = "versionId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string VersionId { get; internal set; }


        [JsonProperty(PropertyName = "unitId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string UnitId { get; set; }


        /// <summary>
        /// Die Id des Herstellers
        /// </summary>
        [JsonProperty(PropertyName = "manufacturerId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ManufacturerId { get; set; }


        [JsonProperty(PropertyName = "manufacturerVersionId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public string ManufacturerVersionId { get; set; }


        /// <summary>
        /// Cover is a nested ProductMedia kept next to CoverId. The two are set independently, and
        /// nothing here keeps them consistent.
        /// </summary>
        [JsonProperty(PropertyName = "cover", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public ProductMedia Cover { get; set; }


        [JsonProperty(PropertyName = "media", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<ProductMedia> Media { get; set; }


        /// <summary>
        /// Written as an array of objects that each hold only an id, for example [{"id":"c1"}].
        /// IDOnlyComparer can remove duplicate ids from such lists. PropertyIds, TagIds and
        /// OptionIds use the same shape.
        /// </summary>
        [JsonProperty(PropertyName = "categories", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<IDOnly> CategoryIds { get; set; }


        /// <summary>
        /// Each entry is a full Visibility with its own id, sales channel id and visibility level,
        /// written under the key visibilities.
        /// </summary>
        [JsonProperty(PropertyName = "visibilities", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<Visibility> SalesChannelIds { get; set; }


        /// <summary>
        /// This property has no Ignore settings. A null list is written as "prices": null rather
        /// than left out, and an empty list as [].
        /// </summary>
        [JsonProperty(PropertyName = "prices")]
        public List<AdvancedPrice> Prices { get; set; }


        [JsonProperty(PropertyName = "properties", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<IDOnly> PropertyIds { get; set; }


        [JsonProperty(PropertyName = "tags", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<IDOnly> TagIds { get; set; }


        [JsonProperty(PropertyName = "options", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<IDOnly> OptionIds { get; set; }


        [JsonProperty(PropertyName = "configuraotrSettings", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<IDOnly> ConfiguratorSettings { get; set; }


        /// <summary>
        /// Typed as object, so any JSON shape is accepted. On read, Json.NET keeps the value as its
        /// own JSON token type, for example a JObject for a JSON object.
        /// </summary>
        [JsonProperty(PropertyName = "customFields", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public object CustomFields { get; set; }


        /// <summary>
        /// Bound to the key price. Each Price entry in the list carries both a gross and a net
        /// amount for one currency.
        /// </summary>
        [JsonProperty(PropertyName = "price", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<Price> PriceNet { get; set; }


        /// <summary>
        /// Serialized as a JSON object whose property names are the dictionary keys.
        /// </summary>
        [JsonProperty(PropertyName = "translations", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, TranslationEntity> Translations { get; set; }


        [JsonProperty(PropertyName = "crossSellings", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public List<CrossSelling> CrossSellings { get; set; }

        #region Attributes

        /// <summary>
        /// Public fields with no attributes, so Json.NET writes every field under its exact name,
        /// nulls included. listPrice nests another Price of the same shape, which may itself be
        /// null.
        /// </summary>
        public class Price
        {
            public string currencyId;
            public Decimal? gross; // Brutto
            public Decimal? net; // Netto
            public Price listPrice;
            public Boolean? linked;
        }

        /// <summary>
        /// Because of the field initializer, a Visibility built in code, or read from JSON without
        /// a visibility key, holds 30 unless something sets it otherwise.
        /// </summary>
        public class Visibility
        {
            public String id;
            public String salesChannelId;
            public int visibility = 30; // 30 für 'alle sehen es' in Shopware
        }

        #region Comparer
        /// <summary>
        /// Treats products as equal when their Ids match ignoring case, for example "AB12" and
        /// "ab12". GetHashCode uses the same case-insensitive comparer, so equal products hash
        /// alike, which Distinct, HashSet and Dictionary rely on. Ids must be non-null: Equals
        /// dereferences x.Id, and the comparer's GetHashCode rejects null.
        /// </summary>
        public class ProductEntityComparer : IEqualityComparer<ProductEntity>
        {
            public Boolean Equals(ProductEntity x, ProductEntity y)
            {
                return x.Id.Equals(y.Id, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(ProductEntity obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id);
            }
        }
        #endregion

        /// <summary>
        /// Identity is the pair MediaId and ProductId; Id, Position and bMainPicture are ignored.
        /// Two link records with different Ids for the same media on the same product are equal, so
        /// a HashSet keeps only one of them.
        /// </summary>
        public class ProductMedia : IEquatable<ProductMedia>, IApiEntity
        {
            [JsonProperty(PropertyName = "id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string Id { get; set; }


            [JsonProperty(PropertyName = "mediaId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string MediaId { get; set; }


            [JsonProperty(PropertyName = "productId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string ProductId { get; set; }


            /// <summary>
            /// Position = 0 counts as the default value and is left out when written. Only 1 and
            /// higher are sent.
            /// </summary>
            [JsonProperty(PropertyName = "position", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public int Position { get; set; }

            /// <summary>
            /// Json.NET honours IgnoreDataMember, so this flag stays in memory and is never written
            /// to or read from JSON.
            /// </summary>
            [IgnoreDataMember]
            public bool bMainPicture { get; set; }

            public bool Equals(ProductMedia other)
            {
                if (other == null)
                    return false;
                else if (this.MediaId == other.MediaId && this.ProductId == other.ProductId)
                {
                    return true;
                }
                else
                    return false;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                ProductMedia objAsMediaEntity = obj as ProductMedia;
                if (objAsMediaEntity == null)
                    return false;
                else
                    return Equals(objAsMediaEntity);
            }

            public override int GetHashCode()
            {
                // Null ids are hashed as string.Empty, so hashing never throws. XOR combines the
                // two hashes, and because Equals compares the same two fields, equal media always
                // hash alike.
                return (MediaId ?? string.Empty).GetHashCode() ^ (ProductId ?? string.Empty).GetHashCode();
            }
        }

        /// <summary>
        /// Price entry bound to RuleId for quantities from QuantityStart to QuantityEnd, with one
        /// Price per currency in the Price list.
        /// </summary>
        public class AdvancedPrice
        {
            /// <summary>
            /// Shared by all instances, and read as AdvancedPrice.RESOURCE_PATH without an object.
            /// </summary>
            public static string RESOURCE_PATH = "product-price";

            public AdvancedPrice()
            {
                // Starting with an empty list lets callers add currency prices without a null
                // check. Json.NET fills this existing list on read. NullValueHandling.Ignore skips
                // a JSON null for price, so Price stays a list. An empty list still serializes as
                // [].
                Price = new List<Price>();
            }

            [JsonProperty(PropertyName = "id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string Id { get; set; }


            [JsonProperty(PropertyName = "ruleId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string RuleId { get; set; }


            [JsonProperty(PropertyName = "price", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public List<Price> Price { get; set; }


            [JsonProperty(PropertyName = "productId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string ProductId { get; set; }


            [JsonProperty(PropertyName = "quantityStart", NullValueHandling = NullValueHandling.Ignore)]
            public int? QuantityStart { get; set; }


            /// <summary>
            /// A null QuantityEnd leaves the key out. For example, QuantityStart 1 with QuantityEnd
            /// null writes only "quantityStart": 1.
            /// </summary>
            [JsonProperty(PropertyName = "quantityEnd", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public int? QuantityEnd { get; set; }
        }

        /// <summary>
        /// Links an option to a product. The parameterless constructor lets Json.NET create
        /// instances on read. The two-argument constructor sets OptionId and ProductId and leaves
        /// Id null, so Id is omitted when the object is written.
        /// </summary>
        public class ProductConfiguratorSetting : IApiEntity
        {
            [JsonProperty(PropertyName = "id", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string Id { get; set; }

            [JsonProperty(PropertyName = "apiAlias", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string ApiAlias
            {
                get
                {
                    return "";
                }
            }

            [JsonProperty(PropertyName = "optionId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string OptionId { get; set; }


            [JsonProperty(PropertyName = "productId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
            public string ProductId { get; set; }

            public ProductConfiguratorSetting()
            {

            }

            public ProductConfiguratorSetting(string optionId, string productId)
            {
                this.OptionId = optionId;
                this.ProductId = productId;
            }
        }
        #endregion
    }
}
