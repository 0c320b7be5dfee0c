namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities
{
    /// <summary>Entität der Shopware-6-API mit ihrer ID (Pfad /resource/{Id}).</summary>
    public interface IApiEntity
    {
        string Id { get; set; }
    }
}
