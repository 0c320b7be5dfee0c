/*
 * Describes a category record exchanged as JSON through Json.NET, with its other members coming
 * from BaseEntity. Every property carries NullValueHandling.Ignore, so a null value is left out of
 * the written JSON. Most properties also ignore default values, which changes the output only for
 * the int properties, since the default of a string, array, dictionary or nullable type is already
 * null. Nested content goes through the Attributes and TranslationEntity types and two private
 * dictionaries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Category;

public class CategoryEntity : BaseEntity
{
    #region JSON properties

    [JsonProperty("parentId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string ParentId { get; set; }

    [JsonProperty("parentVersionId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string ParentVersionId { get; set; }

    [JsonProperty("afterCategoryId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string AfterCategoryId { get; set; }

    [JsonProperty("afterCategoryVersionId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string AfterCategoryVersionId { get; set; }

    [JsonProperty("mediaId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string MediaId { get; set; }

    /// <summary>
    /// Only null is skipped here, so an explicit false is still written; the same holds for Visible
    /// and Active.
    /// </summary>
    [JsonProperty("displayNestedProducts",
        NullValueHandling = NullValueHandling.Ignore)]
    public bool? DisplayNestedProducts { get; set; }

    /// <summary>
    /// With DefaultValueHandling.Ignore an int of 0 is not written, so for AutoIncrement, Level and
    /// ChildCount a real zero and an unset value look the same in the output JSON.
    /// </summary>
    [JsonProperty("autoIncrement",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public int AutoIncrement { get; set; }

    /// <summary>
    /// The default for an array is null, so an empty array is still written as [] while a null one
    /// is omitted.
    /// </summary>
    [JsonProperty("breadcrumb",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string[] Breadcrumb { get; set; }

    [JsonProperty("level",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public int Level { get; set; }

    [JsonProperty("path",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Path { get; set; }

    [JsonProperty("childCount",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public int ChildCount { get; set; }

    [JsonProperty("productAssignmentType",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string ProductAssignmentType { get; set; }

    [JsonProperty("visible",
        NullValueHandling = NullValueHandling.Ignore)]
    public bool? Visible { get; set; }

    [JsonProperty("active",
        NullValueHandling = NullValueHandling.Ignore)]
    public bool? Active { get; set; }

    [JsonProperty("name",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }

    [JsonProperty("externalLink",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string ExternalLink { get; set; }

    [JsonProperty("description",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("metaTitle",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string MetaTitle { get; set; }

    [JsonProperty("metaDescription",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string MetaDescription { get; set; }

    [JsonProperty("keywords",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string Keywords { get; set; }

    [JsonProperty("cmsPageId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string CmsPageId { get; set; }

    [JsonProperty("productStreamId",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public string ProductStreamId { get; set; }

    /// <summary>
    /// Json.NET also reads and writes non-public members that carry JsonProperty, so this
    /// dictionary and SlotConfig take part in serialization while staying out of reach of other
    /// classes.
    /// </summary>
    [JsonProperty("customFields",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    private Dictionary<string, object> CustomFields { get; set; }

    [JsonProperty("slotConfig",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    private Dictionary<string, object> SlotConfig { get; set; }

    [JsonProperty("attributes",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public Attributes Attributes { get; set; }

    /// <summary>
    /// Keyed by string, with each value read into a TranslationEntity; a null dictionary is omitted
    /// but an empty one is written as {}.
    /// </summary>
    [JsonProperty("translations",
        DefaultValueHandling = DefaultValueHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, TranslationEntity> Translations { get; set; }

    #endregion JSON properties
}

/// <summary>
/// Has no members, so Json.NET writes a non-null instance as {} and, with the default
/// missing-member handling, ignores the fields of an incoming attributes object.
/// </summary>
public class Attributes
{ }
