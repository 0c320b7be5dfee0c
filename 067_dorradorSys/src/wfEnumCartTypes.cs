namespace dorrador.Sys
{
    /// <summary>Shop cart types (tdWPShoppingCarts.CartType): 1–3 user carts, 4 an ordered (stored) cart.</summary>
    public enum wfEnumCartTypes
    {
        WPSHOPPINGCART_SHOPPING = 1,
        WPSHOPPINGCART_STORED = 4
    }
}
