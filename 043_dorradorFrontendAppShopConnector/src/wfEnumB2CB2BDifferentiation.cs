namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Woran eine Shop-Adresse als Firma (B2B) erkannt wird (tdSCShops.B2CB2BDifferentiationConfig).</summary>
    public enum wfEnumB2CB2BDifferentiation
    {
        None = 0,
        /// <summary>Firmenname gefüllt</summary>
        ReferenceID = 1,
        /// <summary>USt-ID gefüllt</summary>
        VATID = 2
    }
}
