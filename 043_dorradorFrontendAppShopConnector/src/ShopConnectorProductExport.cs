/*
 * Runs a product export as a server process driven by dialog XML parameters. It stamps the
 * profile's start time and builds the list of product IDs to export. It then connects to the
 * profile's shop, exports and logs each product, disconnects and stamps the end time. Every step
 * reads the profile ID from txtProductProfileID. bProcessItem needs the connector that bOpenBatch
 * created.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Server-Prozess: exportiert die Produkte eines Exportprofils (Dialog-XML &lt;DlgParams&gt;) in dessen Shop.</summary>
    public class ShopConnectorProductExport : IServerProcess
    {
        /// <summary>
        /// Set in bOpenBatch and shared by the later batch and item calls of the same instance.
        /// </summary>
        private IShopConnector moConnector;

        private static int mlProfileID(string sParams) => XmlFunctions.gsGetXMLText(sParams, "txtProductProfileID", "0").glCInt();

        /// <summary>
        /// A missing node falls back to the text "0", the same value as an unset filter.
        /// </summary>
        private static bool mbFilter(string sParams, string sNode) => XmlFunctions.gsGetXMLText(sParams, sNode, "0").glCInt() != 0;

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // Marks the run as started: LastEndTime is cleared and LastTimerTick starts now.
            // Returns true when a profile row was updated.
            return DataMethods2.glDBUpdate(oClientInfo, "tdSCProductProfiles", "LastStartTime=GETDATE(),LastEndTime=NULL,LastTimerTick=GETDATE()", "ProductProfileID=" + mlProfileID(sParams)) > 0;
        }

        /// <summary>ProductIDs nach den Filtern des Dialogs (nur geänderte: seit dem letzten Lauf geändert).</summary>
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            // Leaves out products whose Inactive is -1; through ISNULL, a NULL value counts as
            // active.
            string sWhere = "ISNULL(Inactive,0)<>-1";
            if (mbFilter(sParams, "txtFilterProductID")) sWhere = sWhere.gsClauseAnd("ProductID=" + XmlFunctions.gsGetXMLText(sParams, "txtFilterProductID", "0").glCInt());
            if (mbFilter(sParams, "txtFilterProductGroup")) sWhere = sWhere.gsClauseAnd("ProductGroup=" + XmlFunctions.gsGetXMLText(sParams, "txtFilterProductGroup", "0").glCInt());
            if (mbFilter(sParams, "txtFilterManufacturerID")) sWhere = sWhere.gsClauseAnd("ManufacturerID=" + XmlFunctions.gsGetXMLText(sParams, "txtFilterManufacturerID", "0").glCInt());
            if (mbFilter(sParams, "txtFilterProductCatalogID"))
                sWhere = sWhere.gsClauseAnd("ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE CatalogID=" + XmlFunctions.gsGetXMLText(sParams, "txtFilterProductCatalogID", "0").glCInt() + ")");
            // Compares ChangeDate with the LastEndTime written by bCloseServerProcess. While
            // LastEndTime is NULL, the fixed date 19000101 is used, so every product counts as
            // changed.
            if (XmlFunctions.gsGetXMLText(sParams, "chkExportOnlyChangedProducts", "False").gbCBool())
                sWhere = sWhere.gsClauseAnd("ChangeDate>ISNULL((SELECT LastEndTime FROM tdSCProductProfiles WHERE ProductProfileID=" + mlProfileID(sParams) + "),'19000101')");
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID", "tdProducts", sWhere, "", "ProductID");
            if (oRs == null) return false;
            sItemList = "";
            // Lists IDs in ProductID order, each followed by a semicolon, for example 12;15;.
            for (; !oRs.EOF; oRs.MoveNext()) sItemList += oRs["ProductID"].lValue + ";";
            return true;
        }

        /// <summary>Verbindet den Connector des Profil-Shops.</summary>
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            var oProfile = new ShopConnectorProductProfile();
            var oConfig = new ShopConnectorConfig();
            // Returns false when either the profile or its shop's settings fail to load.
            if (!oProfile.bLoad(oClientInfo, mlProfileID(sParams)) || !oConfig.bLoad(oClientInfo, oProfile.oMember.get_lProp("ShopID", 0))) return false;
            int lShopID = oConfig.oMember.get_lProp("ShopID", 0);
            // Passes the shop ID on to the caller's parameter object when one is given.
            oParams?.set_Prop("ShopID", lShopID);
            // Throws when no connector class exists for the shop's type version.
            moConnector = ShopConnectorGeneral.goGetShopConnectorObject(oClientInfo, oConfig);
            string sReturn = moConnector.gsConnect(oClientInfo, lShopID);
            // Any reply other than OK is taken as the error text and logged for the shop.
            if (sReturn == "OK") return true;
            ShopConnectorGeneral.CreateLogEntry(oClientInfo, sReturn, null, lShopID);
            return false;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            int lProfileID = mlProfileID(sParams);
            int lResult = moConnector.glExportProduct(oClientInfo, sParams, sItemID.glCInt());
            var oLog = new QueryParams().AddParamInt("ProductProfileID", lProfileID).AddParamInt("ProductID", sItemID.glCInt())
                .AddParamInt("Result", lResult).AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            // Each item writes one result row to tdSCProductProfileLog whatever the outcome, and
            // LastTimerTick records the progress.
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSCProductProfileLog (ProductProfileID, ProductID, Result, UserName, InsertDate) VALUES (@ProductProfileID, @ProductID, @Result, @UserName, GETDATE())", oLog);
            DataMethods2.glDBUpdate(oClientInfo, "tdSCProductProfiles", "LastTimerTick=GETDATE()", "ProductProfileID=" + lProfileID);
            // A result above 0 counts as a success.
            return lResult > 0;
        }

        /// <summary>
        /// Returns true when no connector was created; otherwise returns the result of the
        /// disconnect.
        /// </summary>
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams) => moConnector == null || moConnector.gbDisconnect(oClientInfo);

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // The end time is written whether or not bCancel is set, and the changed-products
            // filter compares against it.
            DataMethods2.glDBUpdate(oClientInfo, "tdSCProductProfiles", "LastEndTime=GETDATE()", "ProductProfileID=" + mlProfileID(sParams));
            return true;
        }
    }
}
