using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.ShopConnector     
{
    /// <summary>
    /// Aufzählung der unterstützungen Connector-Typen
    /// </summary>
    public enum wfEnumShopConnectorType
    {
        /// <summary>
        /// Zero is the default of any enum field, so an uninitialized connector type ends up here
        /// rather than on a real connector.
        /// </summary>
        wfInterfaceTypeUnknown          = 0,        // Typ unbekannt
        wfInterfaceTypeMagentoSOAP      = 1,        // for Connector-class for Magento with SOAP-Interface
        wfInterfaceTypeCustomShop       = 2,        // for Connector-class CustomShop
        /// <summary>
        /// This value is set explicitly and breaks the small sequence above, so a new member needs
        /// its own explicit value that clashes with none of these.
        /// </summary>
        wfInterfaceTypeCatalookSOAP     = 2600      // for Connector-class for Catalook with SOAP-Interface
    }

    /// <summary>
    /// Aufzählung der unterstützen Auftrags-Status
    /// </summary>
    public enum wfEnumOrderState
    {
        /// <summary>
        /// The states step by 20, which leaves room to insert new states between existing ones
        /// without renumbering. Changing an existing number changes the meaning of any value
        /// already stored or passed as an int.
        /// </summary>
        wfOrderStateNew = 20,           // neu/unverarbeitet
        wfOrderStateUpdated = 40,       // wurde verändert
        wfOrderStateImported = 60,      // wurde importiert
        wfOrderStateDeliverySlip = 80,  // Lieferschein erzeugt
        wfOrderStateDelivered = 100,    // geliefert
        wfOrderStateInvoice = 120,      // Rechnung erzeugt
        wfOrderStateInvoiced = 140,     // fakturiert
        /// <summary>
        /// Sorting by numeric value puts Canceled after Invoiced and before Completed, so a
        /// "greater than" test on these values does not exclude canceled orders.
        /// </summary>
        wfOrderStateCanceled = 160,     // storniert
        wfOrderStateCompleted = 180     // fertig
    }

    /// <summary>
    /// Aufzählung der Produkt-Status im Shop
    /// </summary>
    public enum wfEnumMagentoProductState
    {
        /// <summary>
        /// There is no member with value zero, so a default-initialized value is neither Active nor
        /// Inactive and must be handled separately.
        /// </summary>
        wfProductState_Active = 1,
        wfProductState_Inactive = 2
    }

    /// <summary>
    /// Interface IShopConnector
    /// </summary>
    public interface IShopConnector
    {

        /// <summary>
        /// verbindet sich mit dem Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="lShopID">ShopID</param>
        string gsConnect(ClientInfo oClientInfo, int lShopID);
        /// <summary>
        /// prüft die Verbindung zum Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="lShopID">ShopID</param>
        string gsCheckConnection(ClientInfo oClientInfo, int lShopID);
        /// <summary>
        /// trennt die Verbindung
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        bool gbDisconnect(ClientInfo oClientInfo);

        /// <summary>
        /// gibt die Kategorie-Daten aus dem Shop zur Übernahme ins dorrador-System als ByRef zurück
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbGetCatalogProductList(ClientInfo oClientInfo, DynamicObject oParams);
        /// <summary>
        /// exportiert eine einzelne Kategorie
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        int glExportCatalog(ClientInfo oClientInfo, DynamicObject oParams);
        /// <summary>
        /// importiert eine einzelne Kategorie
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbImportCatalog(ClientInfo oClientInfo, DynamicObject oParams);
        /// <summary>
        /// löscht eine einzelne Kategorie aus dem Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbDeleteCatalog(ClientInfo oClientInfo, DynamicObject oParams);

        /// <summary>
        /// exportiert einen einzelnes Produkt in den Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="sParams">Parameter</param>
        /// <param name="lProductID">ProductID</param>
        int glExportProduct(ClientInfo oClientInfo, string sParams, int lProductID);
        /// <summary>
        /// löscht ein einzelnes Artikel aus dem Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbDeleteProduct(ClientInfo oClientInfo, DynamicObject oParams);

        /// <summary>
        /// aktualisiert den Bestand im Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool mbUpdateStock(ClientInfo oClientInfo, DynamicObject oParams);

        /// <summary>
        /// exportiert die Verknüpfung zwischen
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="sParams">Parameter</param>
        bool gbExportProductLinks(ClientInfo oClientInfo, string sParams);

        /// <summary>
        /// gibt die Auftragsdaten aus dem Shop zur Übernahme ins dorrador-System als ByRef zurück
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="sParams">Parameter</param>
        /// <param name="sOrderList">Auftragsliste (ByRef)</param>
        bool gbGetOrderList(ClientInfo oClientInfo, string sParams, ref string sOrderList);
        /// <summary>
        /// importiert einen einzelnen Auftrag
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="sParams">Parameter</param>
        /// <param name="lConnectorOrderID">ConnectorOrderID (ByRef)</param>
        bool gbImportOrder(ClientInfo oClientInfo, string sParams, ref int lConnectorOrderID);
        /// <summary>
        /// erzeugt einen Kundenauftrag im dorrador-System
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="lConnectorOrderID">ConnectorOrderID</param>
        bool gbCreateSalesOrder(ClientInfo oClientInfo, int lConnectorOrderID);
        /// <summary>
        /// setzt den Auftragsstatusim Shop
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbSetOrderStateOrder(ClientInfo oClientInfo, DynamicObject oParams);
        /// <summary>
        /// erzeugt im Shop eine Rechnung für einen Auftrag
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbInvoiceOrder(ClientInfo oClientInfo, DynamicObject oParams);
        /// <summary>
        /// erzeugt im Shop eine Lieferung für einen Auftrag
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        bool gbShipOrder(ClientInfo oClientInfo, DynamicObject oParams);

        /// <summary>
        /// erlaubt die Ausführung einzelner, nicht definierter Unterfunktionen
        /// </summary>
        /// <param name="oClientInfo">Client-Information</param>
        /// <param name="oParams">Parameter</param>
        string gsExecuteRequest(ClientInfo oClientInfo, DynamicObject oParams);


    }
}
