namespace dorrador.Sys
{
    /// <summary>Entity IDs (tsEntities) of attribute values named in code.</summary>
    public enum wfEntities
    {
        TSORDER = 3000,
        WPSHOPPINGCART2 = 5850,
        WPSHOPPINGCARTPOS = 5880
    }
}
