namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>Katalogbezug der Artikelsuche (Element-Eigenschaft CatalogSearchType, gelesen in ProductFunctions): 0 ohne Katalog.</summary>
    public enum wfEnumPortalSearchTypeFlags
    {
        IncludeInCatalog = 1,
        ExcludeFromCatalog = 2,
        IncludeAllCatalogs = 3,
        NextCatalog = 4
    }
}
