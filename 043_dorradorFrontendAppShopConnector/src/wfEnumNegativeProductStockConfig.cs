namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Umgang mit negativem Bestand beim Bestandsexport (tdSCShops.NegativeProductStockConfig).</summary>
    public enum wfEnumNegativeProductStockConfig
    {
        /// <summary>Bestand wie berechnet senden</summary>
        None = 0,
        /// <summary>nicht senden</summary>
        DontSend = 1
    }
}
