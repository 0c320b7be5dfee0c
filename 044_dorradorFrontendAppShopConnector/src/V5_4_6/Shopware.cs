/*
 * Synchronises an ERP database with a shop through the shop's REST API. Local catalogs become shop
 * categories; products become articles with prices, images, stock, filter properties and
 * translations. Product relations become similar and related links, customers are pushed to the
 * shop, and shop orders are pulled into connector tables and later turned into sales orders. Every
 * shop request uses a RestClient from goGetClient, built from the per-shop configuration, so no
 * connection state is kept between calls; the only shared member is the JSON settings field.
 * Exports first look up a local mapping row, may adopt an existing shop record by product number
 * or attribute value, then POST or PUT and store the returned shop ID. Orders flow from
 * gbGetOrderList (collects IDs) to gbImportOrder per ID (stores order, positions, customer) to
 * gbCreateSalesOrder, and many failures are logged through ShopConnectorGeneral.CreateLogEntry and
 * reported as 0 or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;

using RestSharp;
using Newtonsoft.Json;
using System.Globalization;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.FrontendApp.ShopConnector;
using RestSharp.Extensions;
using dorrador.TalsaLor.Sales.Orders;
using Newtonsoft.Json.Linq;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Article;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Detail;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Translations;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Article.Request;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Translations.Article;
using dorrador.Sys.Document;
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.BelveBex.Shopware.RestClient.Entities.Customer;

namespace dorrador.FrontendApp.ShopConnectorShopware.V5_4_6
{
    /// <summary>
    /// Implements the IShopConnector contract. Each public method takes the ClientInfo for database
    /// access, logging and error collection, and resolves the shop from its parameters or, for
    /// product export, from the product profile.
    /// </summary>
    internal class Shopware:dorrador.FrontendApp.ShopConnector.IShopConnector
    {

        /// <summary>
        /// Shared by most response deserializations: JSON nulls leave property defaults in place
        /// and JSON members without a matching property are ignored, so responses with extra or
        /// empty fields still deserialize. The customer POST response near the end is read without
        /// these settings.
        /// </summary>
        private JsonSerializerSettings SerializeSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Connecting is only a probe: the result of gsCheckConnection is passed back unchanged, so
        /// callers receive "OK" or an error text.
        /// </summary>
        public string gsConnect(ClientInfo oClientInfo, int lShopID)
        {
            return gsCheckConnection(oClientInfo, lShopID);
        }

        /// <summary>
        /// Tests URL, credentials and TLS setting of one shop with a single small read request and
        /// writes the outcome to the shop log. Returns the literal "OK" on a success status and
        /// otherwise an error text; exceptions inside the try block are logged instead of thrown.
        /// </summary>
        public string gsCheckConnection(ClientInfo oClientInfo, int lShopID)
        {
            // Translated default error text. It is replaced only when RestSharp reports an
            // ErrorMessage, and it is the value returned on every failure path.
            string sErrMessage = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verbindungsaufbau. ");
            try
            {
                var restClient = goGetClient(oClientInfo, lShopID);
                // Asking for at most one article keeps the probe small; any success status counts
                // as connected and the body is not inspected.
                RestRequest request = new RestRequest("articles?limit=1", Method.GET);
                request.AddHeader("Content-Type", "application/json; charset=utf-8");
                IRestResponse restResponse = restClient.Execute(request);

                if (restResponse.IsSuccessful)
                {
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry
                    (
                        oClientInfo, "Verbindung hergestellt", null, lShopID,
                        wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation
                    );
                    return "OK";
                }
                else
                {
                    // Without an ErrorMessage from RestSharp the translated default text stays,
                    // and the log entry gets the status code appended, for example "... - Status:
                    // Unauthorized" for a rejected login.
                    if (restResponse.ErrorMessage != null)
                    {
                        sErrMessage = restResponse.ErrorMessage;
                    }
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo,
                        sErrMessage + " - Status: " + restResponse.StatusCode.ToString(), null, lShopID,
                        wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
            }
            catch (Exception ex)
            {
                // Exceptions, for example from loading the configuration or from an unusable base
                // URL, are logged as the default text followed by the exception message; the
                // returned value is still the default text.
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo,
                    sErrMessage + ex.Message, null, lShopID,
                    wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return sErrMessage;
        }


        /// <summary>
        /// No connection stays open between calls, because every method builds its own client, so
        /// there is nothing to release.
        /// </summary>
        public bool gbDisconnect(ClientInfo oClientInfo)
        {
            // nothing to do here
            return true;
        }

        /// <summary>
        /// Builds the REST client for one shop from its ShopConnectorConfig: base URL, basic-auth
        /// user and password, and an optional TLS version. The configuration is reloaded from the
        /// database on each call, and many methods call this more than once.
        /// </summary>
        protected RestClient goGetClient(ClientInfo oClientInfo, int lShopID)
        {
            ShopConnectorConfig shopConnectorConfig = new dorrador.FrontendApp.ShopConnector.ShopConnectorConfig();
            // The result of bLoad is not checked here.
            shopConnectorConfig.bLoad(oClientInfo, lShopID);

            string dorradorURL = shopConnectorConfig.oMember.get_sProp("APIURL", "");
            string dorradorUserName = shopConnectorConfig.oMember.get_sProp("APIUserName", "");
            string dorradorPassword = shopConnectorConfig.oMember.get_sProp("APIPassword", "");
            string apiWebsiteTLS = shopConnectorConfig.oMember.get_sProp("APIWebsiteTLS", "");

            // ServicePointManager.SecurityProtocol applies to the whole application domain, so
            // choosing "1.3" or "1.2" for this shop also sets the protocol for every later HTTPS
            // connection; any other value, including empty, leaves the current setting as it is.
            if (apiWebsiteTLS == "1.3")
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13;
            }
            else if (apiWebsiteTLS == "1.2")
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }

            RestClient restClient = new RestClient(dorradorURL);
            // HttpBasicAuthenticator adds user name and password as a Basic Authorization header
            // to each request this client executes.
            restClient.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(dorradorUserName,
                dorradorPassword);
            return restClient;
        }

        public bool gbGetCatalogProductList(ClientInfo oClientInfo, DynamicObject oParams)
        {

            return true;
        }
        /// <summary>
        /// used to create or modify an catalog category into/<br />
        /// Um einen Katalogarrtikel zu erstellen oder zu verändern im shop.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public int glExportCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // Exports one local catalog as a shop category and returns the shop category ID, or 0
            // when no parent can be resolved or a step fails. oParams supplies ShopID, CatalogID
            // and an optional RootCatalogID that overrides the computed parent.
            var shopID = oParams.get_lProp("ShopID", 0);
            var catalogID = oParams.get_lProp("CatalogID", 0);
            var parentID = oParams.get_lProp("RootCatalogID", 0);
            var newCatalog = true;
            var shopCatalogID = 0;
            string catalogName = string.Empty;
            // Nullable because it is passed to Category.ParentId and may be replaced by the
            // ParentId of a category read back from the shop.
            Int32? shopParentCategoryID = 0;

            try
            {
                var scConfig = new ShopConnectorConfig();
                if (!scConfig.bLoad(oClientInfo, shopID)) throw new Exception(" Fehler beim Laden der ShopConfiguration");

                // CatalogTree is the catalog's position string in the local hierarchy; it drives
                // both the parent lookup and the level position kept in the mapping.
                Recordset rsCatalog = DataMethods.grsGetDBRecordset(oClientInfo, fieldList: "CatalogName, CatalogDesc, CatalogTree", tableName: "tdProductCatalogs",
                whereClause: $"CatalogID={catalogID}", orderByClause: "", groupByClause: "");

                if (rsCatalog.EOF) throw new Exception("Fehler beim Lesen der Katalogdaten aus der Datenbank.");
                var strCatalogTree = rsCatalog["CatalogTree"].sValue;
                catalogName = rsCatalog["CatalogName"].sValue;
                var catalogDesc = rsCatalog["CatalogDesc"].sValue;

                // A non-zero RootCatalogID is used directly as shop parent; otherwise
                // glGetShopCatalogParentID derives the parent from the catalog's tree.
                if (parentID != 0) shopParentCategoryID = parentID;
                else shopParentCategoryID = ShopConnectorCatalogFunctions.glGetShopCatalogParentID(oClientInfo, shopID, strCatalogTree, catalogID);

                // Without a parent the method ends here with 0 and writes no log entry; nothing
                // has been sent to the shop at this point.
                if (shopParentCategoryID == 0) return 0;

                // Das Level dieses Elements muss herausgefunden werden für das Ziel Shop.
                int shopParentLevelPosition = ShopConnectorCatalogFunctions.glGetCatalogLevelPosition(strCatalogTree);

                var scCatalog = new ShopConnectorCatalog();
                // No mapping row for this shop and catalog: the category is either adopted from
                // the shop through a configured attribute or newly created.
                if (!scCatalog.bLoad(oClientInfo, shopID, catalogID.ToString()))
                {
                    string strAssignment = scConfig.oMember.get_sProp("CatalogAssignmentField", "");
                    // In "Attribute" mode the local catalog holds the shop category ID in an
                    // attribute column whose name comes from CatalogAssignmentAttribute.
                    if (strAssignment.Equals("Attribute"))
                    {
                        string sMatchingAttribut = scConfig.oMember.get_sProp("CatalogAssignmentAttribute", "");

                        // With no attribute configured the error is only logged; shopCatalogID
                        // stays 0, so a new category is created below.
                        if (string.IsNullOrEmpty(sMatchingAttribut))
                        {
                            dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry
                            (
                                oClientInfo,
                                $"Fehler beim der Katalogübertragung. Kennzeichen für das Matching nicht gefüllt.", null,
                                shopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                            );
                        }
                        else
                        {
                            // Reads column ATTR_<name> of tdAttributeValues for RecordID equal to
                            // the catalog ID and EntityID 2100, with 0 when there is no row.
                            // Example: attribute "ShopCat" holding 57 gives shopCatalogID 57.
                            shopCatalogID = DataMethods.glGetDBValue(oClientInfo, $"ATTR_{sMatchingAttribut}", "tdAttributeValues", $"RecordID = {catalogID} AND EntityID = 2100", 0);
                            if (shopCatalogID != 0)
                            {
                                var shopwareClient = goGetClient(oClientInfo, shopID);
                                var shopRequest = new RestRequest($"categories/{shopCatalogID.ToString()}", Method.GET);
                                shopRequest.AddHeader("Content-Type", "application/json; charset=utf-8");

                                var response = shopwareClient.Execute(shopRequest);
                                // Only a successful read that reports success replaces the
                                // attribute value with the shop's ID and ParentId. If the read
                                // fails, the attribute value is kept as shopCatalogID and no
                                // category is created.
                                if (response.IsSuccessful)
                                {
                                    var shopresp = JsonConvert.DeserializeObject<ShopwareResponse<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Category>>(response.Content, SerializeSettings);

                                    // Convert.ToBoolean accepts "true" or "false" in any letter
                                    // case and gives false for null; other text throws
                                    // FormatException, which the outer catch turns into a return
                                    // of 0.
                                    if (Convert.ToBoolean(shopresp.success))
                                    {
                                        var shopCat = shopresp.data;

                                        // Id.Value throws InvalidOperationException when the shop
                                        // returns a category without an ID; the outer catch
                                        // handles it.
                                        shopCatalogID = shopCat.Id.Value;
                                        shopParentCategoryID = shopCat.ParentId;
                                    }
                                }
                            }
                        }
                    }
                    // Creation happens only when no usable attribute value was found, so attribute
                    // mode and the default mode end in the same creation path.
                    if (shopCatalogID == 0)
                    {
                        // Katalog muss im Shop angelegt werden.
                        shopCatalogID = mlCreateCatalogEntry(oClientInfo, shopID, catalogName, catalogDesc,
                            shopParentCategoryID);
                    }
                    // Catches a failed creation: mlCreateCatalogEntry yields 0 on a configuration
                    // or HTTP failure.
                    if (shopCatalogID == 0) throw new Exception("Fehler beim Anlegen des Katalogs im Shop.");

                    // The mapping row records the shop ID as text together with the parent and
                    // level position used, so the next export of this catalog takes the update
                    // branch.
                    scCatalog.oMember.set_Prop("CatalogID", catalogID);
                    scCatalog.oMember.set_Prop("ShopID", shopID);
                    scCatalog.oMember.set_Prop("ShopCatalogID", DataTypeFunctions.gsCStr(shopCatalogID));
                    scCatalog.oMember.set_Prop("ShopLevelParentID", shopParentCategoryID);
                    scCatalog.oMember.set_Prop("ShopLevelParentPosition", shopParentLevelPosition);
                    scCatalog.oMember.set_Prop("SyncDate", DateTime.Now);

                    // If this insert fails the category already exists in the shop without a local
                    // mapping, and the next export goes through matching or creation again.
                    if (!scCatalog.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Katalogs in der Datenbank.");
                }
                else
                {
                    // For an existing mapping the shop category is always refreshed with the
                    // current name, description and parent before the local row is updated.
                    if (newCatalog)
                    {
                        // Anreichern mit den erweiterten Metadaten
                        if (mlUpdateCatalogEntry(oClientInfo, shopID, catalogName, catalogDesc,
                            scCatalog.oMember.get_lProp("ShopCatalogID", 0), shopParentCategoryID) == 0) throw new Exception("Fehler bei der Aktualisierung der Katalogdaten im Shop.");

                        // Nach Speicherung im Shop die Änderungen lokal speichern.
                        scCatalog.oMember.set_Prop("ShopLevelParentID", shopParentCategoryID);
                        scCatalog.oMember.set_Prop("ShopLevelParentPosition", shopParentLevelPosition);
                        scCatalog.oMember.set_Prop("SyncDate", DateTime.Now);

                        if (!scCatalog.bSave(oClientInfo)) throw new Exception("Fehler bei der Aktualisierung der Katalogdaten in der Datenbank.");
                    }
                    // The ID for the translation step is read back from the mapping, which stores
                    // it as text.
                    shopCatalogID = scCatalog.oMember.get_lProp("ShopCatalogID", 0);
                }

                // Übersetzungen für den Katalog hinzufügen
                if (shopCatalogID > 0)
                {
                    // Sprache filtern
                    string sDefaultLanguage = DataMethods.gsGetDBValue(oClientInfo, "LanguageID", "tdSCShopLanguages", $"ShopID={shopID} AND ShopDefaultLanguage = -1");
                    // Maps subshop ID to language code for each product profile of this shop whose
                    // language is not the default one.
                    Dictionary<int, string> languageShops = moGetLanguageShops(oClientInfo, shopID, shopCatalogID, sDefaultLanguage);

                    foreach (KeyValuePair<int, string> keyValues in languageShops)
                    {
                        // Null when the catalog has no description row in that language, so that
                        // language is skipped.
                        var translation = moGetCatalogTranslation(oClientInfo, catalogID, shopID, keyValues.Value, keyValues.Key, shopCatalogID);
                        if (translation != null)
                        {
                            // A client is built per language, which reloads the shop configuration
                            // each time.
                            var shopwareClient = goGetClient(oClientInfo, shopID);

                            // PUT to the translation resource of this category; the body names the
                            // subshop in shopId and the category in key.
                            var request = new RestRequest(Translation<Entities.Translations.Category.CategoryTranslation.Data>.ApiPath + "/" + shopCatalogID, Method.PUT);
                            request.AddHeader("Content-Type", "application/json; charset=utf-8");
                            request.AddParameter("text/json", Entities.Translations.Category.Serialize.ToJson(translation), ParameterType.RequestBody);

                            var response = shopwareClient.Execute(request);
                            // A failed translation is logged per language and does not change the
                            // returned category ID.
                            if (!response.IsSuccessful)
                            {
                                string sErrMessage = $"Fehler beim Export der Übersetzung des Katalogs. Katalogname={catalogName} CatalogID={catalogID.ToString()} " +
                                    $"Language={keyValues.Value}";
                                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, sErrMessage, null, shopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, including a failed local insert or save, is logged with catalog
                // name and ID and reported as 0; work already done in the shop stays in place.
                string sErrMessage = $"Fehler beim Export des Katalogs. Katalogname={catalogName} CatalogID={catalogID.ToString()}";
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, sErrMessage, exc, shopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }

            return shopCatalogID;
        }


        /// <summary>
        /// Builds subshop-to-language pairs from the product profiles of one shop: each profile's
        /// LanguageID is paired with the value of its profile property named "ShopID".
        /// </summary>
        protected Dictionary<int, string> moGetLanguageShops (ClientInfo oClientInfo, int lShopID, int lShopCatalogID, string sDefaultLanguage)
        {              
            var sFieldList = @" pp.LanguageID, ppp.PropertyValue ";
            var sFromClause = @" tdSCProductProfiles pp 
                            inner join  tdSCProductProfileProperties ppp
                            on pp.ProductProfileID = ppp.ProductProfileID ";
            // Profiles in the default language are excluded, so the result is empty when every
            // profile of the shop uses the default language.
            string sWhereClause = $" pp.LanguageID != {sDefaultLanguage.gs2Sql()}";
            // Conditions are chained with DataTools.gsClauseAnd, starting from an empty clause.
            sWhereClause = DataTools.gsClauseAnd(string.Empty, sWhereClause);
            sWhereClause = DataTools.gsClauseAnd(sWhereClause, $" pp.ShopID = {lShopID}");
            sWhereClause = DataTools.gsClauseAnd(sWhereClause, $" ppp.PropertyName= {"ShopID".gs2Sql()}");

            var languageRS = DataMethods.grsGetDBRecordset(oClientInfo, sFieldList, sFromClause, sWhereClause);

            Dictionary<int, string> languageShops = new Dictionary<int, string>();
            while (!languageRS.EOF)
            {                
                // The indexer is used rather than Add, so when two profiles point at the same
                // subshop the later row overwrites the earlier one instead of throwing. Example:
                // rows (EN, 2) and (FR, 2) leave {2: "FR"}.
                languageShops[languageRS["PropertyValue"].lValue] = languageRS["LanguageID"].sValue;
                languageRS.MoveNext();
            }
            return languageShops;
        }


        /// <summary>
        /// Creates an active shop category under the given parent and returns the new shop ID, or 0
        /// when the configuration cannot be loaded or the POST fails. The catalog description is
        /// sent as CMS headline.
        /// </summary>
        protected int mlCreateCatalogEntry(ClientInfo oClientInfo, int lShopID, string sCatalogName, string sCatalogDesc, Int32? lShopCatalogParentID)
        {
            var scConfig = new ShopConnectorConfig();
            if (!scConfig.bLoad(oClientInfo, lShopID))
            {
                // The error goes to the client's error collection, not to the shop log;
                // glExportCatalog then throws because of the 0 result.
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der ShopConfiguration"));
                return 0;
            }
            string strAssignment = scConfig.oMember.get_sProp("", "");

            var shopCatalog = new dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Category
            {
                ParentId = lShopCatalogParentID,
                Name = sCatalogName,
                Active = true,
                CmsHeadline = sCatalogDesc
            };          

            var shopwareClient = goGetClient(oClientInfo, lShopID);
            var request = new RestRequest("categories", Method.POST);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            // For a RequestBody parameter RestSharp takes the parameter name as the body's content
            // type, so the serialized category is sent as the raw request body.
            request.AddParameter("text/json", Entities.Serialize.ToJson(shopCatalog), ParameterType.RequestBody);
            var response = shopwareClient.Execute(request);
            if (response.IsSuccessful)
            {
                // The new ID is read from the data object of the response; a body that is not JSON
                // throws here, and glExportCatalog's catch reports it.
                var apiresp = JsonConvert.DeserializeObject<ShopwareResponse<ShopwareResultObject>>(response.Content, SerializeSettings).data;
                return apiresp.id;
            }
            else return 0;
        }

        /// <summary>
        /// Sends name, description, parent and active flag to an existing category with PUT and
        /// returns the ID the shop echoes back, or 0 when the request fails.
        /// </summary>
        protected int mlUpdateCatalogEntry(ClientInfo oClientInfo, int lShopID, string sCatalogName, string sCatalogDesc, int lShopCatalogID, Int32? lShopCatalogParentID)
        {
            var shopCatalog = new dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Category
            {
                Id = lShopCatalogID,
                ParentId = lShopCatalogParentID,
                Name = sCatalogName,
                Active = true,
                CmsHeadline = sCatalogDesc
            };
            var shopwareClient = goGetClient(oClientInfo, lShopID);
            var request = new RestRequest("categories/" + lShopCatalogID.ToString(), Method.PUT);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            request.AddParameter("text/json", Entities.Serialize.ToJson(shopCatalog), ParameterType.RequestBody);
            var response = shopwareClient.Execute(request);
            if (response.IsSuccessful)
            {
                var apiresp = JsonConvert.DeserializeObject<ShopwareResponse<ShopwareResultObject>>(response.Content, SerializeSettings).data;
                return apiresp.id;
            }
            else return 0;
        }

        /// <summary>
        /// Deletes a shop category given by ShopID and ShopCatalogID in oParams; returns false and
        /// logs when the shop rejects it. This method does not touch the local mapping row.
        /// </summary>
        public bool gbDeleteCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID", 0);
            int lShopCatalogID = oParams.get_lProp("ShopCatalogID", 0);            

            var shopwareClient = goGetClient(oClientInfo, lShopID);
            // A missing ShopCatalogID becomes 0, and the request then goes to categories/0.
            var request = new RestRequest("categories/" + lShopCatalogID.ToString(), Method.DELETE);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            var response = shopwareClient.Execute(request);
            if (!response.IsSuccessful)
            {
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Löschen des Katalogs (" + lShopCatalogID.ToString() + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        public bool gbImportCatalog(ClientInfo oClientInfo, DynamicObject oParams)
        {
            string stUrl = "categories";

            int lCatalogID = oParams.get_lProp("CatalogID", 0);
            int lShopID = oParams.get_lProp("ShopID", 0);

            RestClient restClient = goGetClient(oClientInfo, lShopID);
            RestRequest request = new RestRequest(stUrl, Method.GET);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            IRestResponse response = restClient.Execute<List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Category>>(request);
            if (response.IsSuccessful)
            {

                return true;
            }
            else
            {
                // A failure is only logged when RestSharp supplies an ErrorMessage; an error
                // status without one returns false without a log entry.
                if (response.ErrorMessage != null)
                {
                    string sErrMessage = response.ErrorMessage;
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, sErrMessage, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the translation payload for one category in one language from
        /// tdProductCatalogDesc, or returns null when no row exists. CatalogTitle feeds both the
        /// CMS headline and the meta title; shopId is the subshop and key the shop category ID.
        /// </summary>
        protected dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Translations.Category.CategoryTranslation moGetCatalogTranslation(ClientInfo oClientInfo, int lCatalogID, int lShopID, string sLanguage, int lSubshopID, int lShopCatalogID)
        {
            var rs = mrsGetCatalogTranslation(oClientInfo, lCatalogID, lShopID, sLanguage);
            if (!rs.EOF)
            {
                dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Translations.Category.CategoryTranslation translation =
                    new Entities.Translations.Category.CategoryTranslation
                    {
                        shopId = lSubshopID,
                        data = new Entities.Translations.Category.CategoryTranslation.Data
                        {
                            metadescription = rs["MetaDescription"].sValue,
                            cmsheadline = rs["CatalogTitle"].sValue,
                            cmstext = rs["DescriptionTextLong"].sValue,
                            description = rs["CatalogDesc"].sValue,
                            metakeywords = rs["MetaKeywords"].sValue,
                            metatitle = rs["CatalogTitle"].sValue                           
                        },                        
                        key = lShopCatalogID
                    };
                rs.Close();
                return translation;
            }
            else return null;
        }

        /// <summary>
        /// Selects the description row of one catalog in one language; the first ID parameter is
        /// compared with CatalogID.
        /// </summary>
        protected Recordset mrsGetCatalogTranslation(ClientInfo oClientInfo, int lProductID, int lShopID, string sLanguage)
        {
            var sFromClause = " tdProductCatalogDesc ";
            var sFieldList = " CatalogDesc, DescriptionText, DescriptionTextLong, MetaDescription, MetaKeywords, CatalogTitle ";

            string sWhereClause = DataTools.gsClauseAnd(string.Empty, "tdProductCatalogDesc.CatalogID=" + lProductID);
            // The language code is passed through DataTools.gsStr2Sql before it is placed in the
            // clause.
            sWhereClause = DataTools.gsClauseAnd(sWhereClause, "tdProductCatalogDesc.[Language] = " + DataTools.gsStr2Sql(sLanguage));
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFieldList, sFromClause, sWhereClause, "", "");
            return rs;
        }

        /// <summary>
        /// used to create or modify an product into/<br />
        /// Um einen Artikel zu erstellen oder zu verändern in the webshop.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sParams"></param>
        /// <param name="lProductID"></param>
        /// <returns></returns>
        public int glExportProduct(ClientInfo oClientInfo, string sParams, int lProductID)
        {
            // Exports one product and returns its shop article ID, or 0. The XML parameters only
            // name the product profile; shop, price list, flags and language follow from that
            // profile. The article is found or adopted, skipped if updates are off, built from the
            // database, extended with mappings, prices, categories, images, stock and properties,
            // passed through an event, then sent by POST or PUT and its IDs stored in the mapping.
            XmlDocument doc = new XmlDocument();
            doc.loadXML(sParams);

            // This lookup and the shop lookup run before the try block, so errors here are not
            // logged by this method but reach the caller.
            var lProductProfileID = DataTypeFunctions.glCInt(doc.selectSingleNode("//*/txtProductProfileID").text);
            // The shop is taken from the profile row, so a profile always exports into its own
            // shop.
            var lShopID = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles", "ProductProfileID=" + lProductProfileID.ToString(), 0);

            // Verbindungsparameter vom Shop des Profil auslesen
            var scConfig = new ShopConnectorConfig();
            // A configuration failure is reported through the client's error collection and ends
            // the export with 0.
            if (!scConfig.bLoad(oClientInfo, lShopID))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der ShopConfiguration"));
                return 0;
            }

            // Profilparameter auslesen
            var scProductProfile = new ShopConnectorProductProfile();
            scProductProfile.bLoad(oClientInfo, lProductProfileID);

            var scProductProfileProperties = new ShopConnectorProductProfileProperties();
            scProductProfileProperties.bLoad(oClientInfo, lProductProfileID);

            // The profile property named "ShopID" holds the subshop that receives the translation
            // near the end; it is separate from lShopID.
            var lSubshopID = scProductProfileProperties.oMember.get_lProp("ShopID", 0);
            var customerGroups = scProductProfileProperties.oMember.get_sProp("CustomerGroup", "");

            // UpdateExistingProducts decides whether a product that already has a shop ID is sent
            // again; UpdateBasicFieldsOnly leaves out descriptions, meta data, dimensions,
            // supplier and EAN.
            var bExportAndModifyProducts = scProductProfile.oMember.get_bProp("UpdateExistingProducts", false);
            var bExportProductImages = scProductProfile.oMember.get_bProp("ExportProductImages", false);
            var bUpdateBasicFieldsOnly = scProductProfile.oMember.get_bProp("UpdateBasicFieldsOnly", false);
            var bExportProductsAndOrLinkProducttoProducts = scProductProfile.oMember.get_bProp("ExportAdditionalProducts", false);
            var bExportProductStocks = scProductProfile.oMember.get_bProp("ExportProductStocks", false);
            var sProductStockWarehouseID = scProductProfile.oMember.get_sProp("ProductStockWarehouseID", "");

            // glGetPriceList resolves the price list for this profile, starting from the profile's
            // own PriceListID.
            var lPriceListID = ShopConnectorTools.glGetPriceList(oClientInfo, lProductProfileID, scProductProfile.oMember.get_lProp("PriceListID", 0));
            var pricelistPriceType = DataMethods.glGetDBValue(oClientInfo, "PriceType", "tdPricelists", "PriceListID=" + lPriceListID.ToString(), 0);

            // These stock settings are passed unchanged to the stock calculation in
            // moSetStockInfo.
            int lProductStockCalc = scProductProfile.oMember.get_lProp("ProductStockCalc", 0);
            int lNegStockConfig = scProductProfile.oMember.get_lProp("NegativeProductStockConfig", 0);
            string sNegStockAttr = scProductProfile.oMember.get_sProp("NegativeProductStockAttribute", "");
            int lNullStockCofig = scProductProfile.oMember.get_lProp("NullProductStockConfig", 0);
            string sNullStockAttr = scProductProfile.oMember.get_sProp("NullProductStockAttribute", "");
            int idFieldValue = 0;
            string productProfileLanguage = string.Empty;

            // The profile language decides the translation step: when it is empty the shop default
            // language is used, which then equals languageKey and so sends no translation.
            if (scProductProfile.oMember.get_sProp("LanguageID", "").Length > 0)
            {
                productProfileLanguage = scProductProfile.oMember.get_sProp("LanguageID", "");
            }
            else
            {
                productProfileLanguage = DataMethods.gsGetDBValue(oClientInfo, "LanguageID",
                    "tdSCShopLanguages", "ShopID=" + lShopID.ToString() + " AND ShopDefaultLanguage = -1");                
            }    
            //Shopware 5 needs this. If a product has different matching ids articleId and variantId must be given. Otherwise should be 0.           
            bool variantProduct = false;
            // Read before the try block so every log message, including the one in the outer
            // catch, can name the product number.
            string productNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "");   
            try
            {
                var shopwareClient = goGetClient(oClientInfo, lShopID);                              
                var productFieldMapping = ShopConnectorTools.goGetProductFieldMapping(oClientInfo, lProductID, 0,
                lProductProfileID, false, false);
                
                int shopTypeVersionID = scConfig.oMember.get_lProp("ShopTypeVersionID", 0);
                int shopTypeID = DataMethods.glGetDBValue(oClientInfo, "ShopTypeID", "tdSCShopTypeVersions",
                    "ShopTypeVersionID=" + shopTypeVersionID.ToString(), 0);

                // Setting for Update if product already exist
                ShopConnectorProduct scProduct = new ShopConnectorProduct();

                // No local mapping for this shop and product (variant 0): the configured
                // ProductAssignmentField decides whether an existing shop article is looked up and
                // adopted; any other setting leaves the mapping empty, so a new article is posted.
                if (scProduct.bLoad(oClientInfo, lShopID, lProductID, 0) == false)
                {
                    // scProduct ist lediglich eine Fassade für die Datenbank. Es wird hier auch nur auf die 
                    //  Datenbanktabelle zugegriffen.
                    // Verschiedene Suchoptionen möglich
                    string strAssignment = scConfig.oMember.get_sProp("ProductAssignmentField", "");
                    if (strAssignment.Equals("ProductNumber"))
                    {
                        //Artikelnumber Suche                   
                        var productRequest = new RestRequest("articles/" + productNumber + "?useNumberAsId=true", Method.GET);
                        productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                        var productsResponse = shopwareClient.Execute(productRequest);
                        if (productsResponse.IsSuccessful)
                        {
                            try
                            {
                                var productResult = productsResponse.Content;
                                // Any failure while reading the response or inserting the mapping
                                // is logged with the raw response and rethrown as a generic
                                // exception, which the outer catch handles.
                                var shopArticle = JsonConvert.DeserializeObject<ShopwareResponse<Article>>(productResult, SerializeSettings).data;
                                //Produkt über SW-Product Nummer gefunden. Hinzufügen zu SC-Produkten
                                scProduct.oMember.set_Prop("ProductID", lProductID);
                                scProduct.oMember.set_Prop("ShopID", lShopID);
                                // The main detail's ArticleId is stored as shop product ID and the
                                // detail's own Id as variant ID; later updates address the article
                                // through these two values.
                                scProduct.oMember.set_Prop("ShopProductID", shopArticle.MainDetail.ArticleId);
                                scProduct.oMember.set_Prop("ShopVariantID", shopArticle.MainDetail.Id);
                                scProduct.oMember.set_Prop("SyncDate", DateTime.Now);

                                if (!scProduct.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank.");
                            }
                            catch
                            {
                                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Datenfehler Artikelexport ({productNumber}) - {productsResponse.Content}", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                                throw new Exception("Fehler beim Anfragen des Produktes in Shopware.");
                            }
                        }
                    }
                    else if (strAssignment.Equals("Attribute"))
                    {
                        string sMatchingAttribut = scConfig.oMember.get_sProp("ProductAssignmentAttribute", "");

                        // Without an attribute name no match is possible, and the export stops
                        // with 0 without sending anything.
                        if (string.IsNullOrEmpty(sMatchingAttribut))
                        {
                            dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry
                            (
                                oClientInfo,
                                $"Fehler Artikelexport ({productNumber}) - Matching über Attribut nicht möglich, da kein Attribut angegeben ist.", null,
                                lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                            );
                            return 0;
                        }

                        // The product's attribute column (row with EntityID 2000) must hold the
                        // shop article ID; 0 or no row stops the export with 0. idFieldValue keeps
                        // this value until the mapping replaces it near the end.
                        idFieldValue = DataMethods.glGetDBValue(oClientInfo, $"ATTR_{sMatchingAttribut}", "tdAttributeValues", $"RecordID = {lProductID} AND EntityID = 2000", 0);
                        if (idFieldValue == 0)                        
                        {
                            dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry
                           (
                               oClientInfo,
                               $"Fehler Artikelexport ({productNumber}) - Matching über Attribut nicht möglich, da im Artikel kein Wert für das Attribut {sMatchingAttribut.gs2Sql()} hinterlegt ist", null,
                               lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                           );
                            return 0;
                        }                        
                        // Unlike the number lookup, a failed read here throws, so a wrong
                        // attribute value ends the export. A successful read whose success field
                        // is not exactly "true" leaves the mapping empty, and a new article is
                        // posted.
                        var productRequest = new RestRequest("articles/" + idFieldValue.ToString(), Method.GET);
                        productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                        var productsResponse = shopwareClient.Execute(productRequest);
                        if (productsResponse.IsSuccessful)
                        {
                            var productResult = productsResponse.Content;
                            var outVar = JsonConvert.DeserializeObject<ShopwareResponse<Article>>(productResult, SerializeSettings);

                            if (outVar.success == "true")
                            {
                                var shopArticle = outVar.data;
                                //Produkt über SW-Product Nummer gefunden. Hinzufügen zu SC-Produkten
                                scProduct.oMember.set_Prop("ProductID", lProductID);
                                scProduct.oMember.set_Prop("ShopID", lShopID);
                                scProduct.oMember.set_Prop("ShopProductID", shopArticle.MainDetail.ArticleId);
                                scProduct.oMember.set_Prop("ShopVariantID", shopArticle.MainDetail.Id);
                                scProduct.oMember.set_Prop("SyncDate", DateTime.Now);

                                if (!scProduct.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank.");
                            }
                        }
                        else
                        {
                            throw new Exception($"Fehler beim Abfragen des Produkts über das Attribut ({sMatchingAttribut}) aus dem Shop. Prüfen sie die Einträge in den Artikelattributen.");
                        }
                    }

                }
                // Already in the shop with updates switched off: the existing shop ID is returned
                // without any request, and the skip is logged with error type.
                if (scProduct.oMember.get_lProp("ShopProductID", 0) > 0 && !bExportAndModifyProducts)
                {
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo,
                           $"Artikelupdate nicht aktiv ({productNumber})", null, lShopID,
                           wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return scProduct.oMember.get_lProp("ShopProductID", 0);
                }

                // No, create new dataset
                string languageKey = DataMethods.gsGetDBValue(oClientInfo, "LanguageID", 
                "tdSCShopLanguages", "ShopDefaultLanguage=-1 and ShopID=" + lShopID.ToString(), "");
                Article article = new Article();
                article.MainDetail = new Detail();
                // The article number is always sent; for an update it identifies the main detail
                // together with the IDs set below.
                article.MainDetail.Number = productNumber;  
                
                
                //create either new article, variant or update
                if (scProduct.oMember.get_lProp("ShopProductID", 0) > 0)
                {
                    variantProduct = true;
                    article.MainDetail.ArticleId = scProduct.oMember.get_lProp("ShopProductID", 0);
                    article.MainDetail.Id = scProduct.oMember.get_lProp("ShopVariantID", 0);
                    article.Id = scProduct.oMember.get_lProp("ShopProductID", 0);
                }

                #region Create/Update
                // Create/Update data at lists/datasets
                string strProductTables = ShopConnectorTools.msGetProductTables();
                string strProductTableFields = ShopConnectorTools.msGetProductTableFields();
                strProductTables = strProductTables + " LEFT JOIN tdProductUnits pu ON p.SalesUnit=pu.Unit AND p.ProductID = pu.ProductID";
                strProductTables = strProductTables + " LEFT JOIN tdUnits su ON p.SalesUnit=su.UnitName ";
                strProductTables = strProductTables + " LEFT JOIN tdUnits bu ON p.BaseUnit=bu.UnitName ";
                strProductTableFields = strProductTableFields + ", p.ProductWidth, p.ProductLength, p.ProductHeight, p.EANNumber ";
                strProductTableFields = strProductTableFields + ", wp.WebDescription, mf.ManufacturerKey, mf.ManufacturerName, mf.Homepage AS ManufacturerHomepage, p.ManufacturerNumber ";
                strProductTableFields = strProductTableFields + ", su.UnitName AS SalesUnitName, su.UnitDesc AS SalesUnitDesc, pu.UnitConversion, bu.UnitName AS BaseUnitName, bu.UnitDesc AS BaseUnitDesc";

                Recordset rsProduct;
                string additionalName;

                // Check Languagedescription -----------------------------------------------------
                if (!ShopConnectorTools.mbProductDescLanguageEntryExist(oClientInfo, lProductID, languageKey))
                {
                    
                    // No Product description channel found - use this from the standard entries
                    string strWhereClause = DataTools.gsClauseAnd(string.Empty, $"wp.ProductID={lProductID.ToString()}");
                    // Without a description row in the default language the names come from the
                    // base product (pName1, pName2) and the long description from WebDescription.
                    rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, strProductTableFields, strProductTables, strWhereClause);
                    // A missing product row ends the export through the outer catch.
                    if (rsProduct.EOF) throw new Exception("Fehler beim Lesen der Produktdaten aus der Datenbank.");

                    // Die Bezeichner des Artikels werden nur aktualisiert wenn das Flag nicht gesetzt ist (default)
                    article.Name = (rsProduct["pName1"].sValue);
                    additionalName = rsProduct["pName2"].sValue;


                    // Die folgenden Parameter werden nur übertragen wenn dies im Profil so festgelegt wurde
                    if (bUpdateBasicFieldsOnly == false)
                    {                  
                        article.DescriptionLong =  rsProduct["WebDescription"].sValue;
                    }
                }
                else
                {
                    // Descriptions already entry with this product
                    strProductTables = strProductTables + " INNER JOIN tdProductDesc pd ON p.ProductID=pd.ProductID ";
                    // With a language row, tdProductDesc is inner-joined for that language and the
                    // direct-name table supplies meta description, keywords and page title for the
                    // same language.
                    strProductTables = strProductTables + " LEFT JOIN tdWebShopProductDirectNames dn ON pd.ProductID = dn.ProductID AND pd.Language = dn.LanguageID";
                    // ISNULL falls back to the base Name1 when the language row has none; the
                    // second name falls back to pName2 further down when it is empty.
                    strProductTableFields = strProductTableFields + ", isNull(pd.Name1,p.Name1) as pdName1, pd.Name2 AS pdName2, pd.DescriptionText AS pdDescText ";
                    strProductTableFields = strProductTableFields + ", dn.DirectCallName, dn.MetaDescription AS MetaDescription, dn.MetaKeywords AS MetaKeywords, dn.PageTitle AS MetaTitle";
                    string strWhereClause = DataTools.gsClauseAnd(string.Empty, $"wp.ProductID={lProductID.ToString()}");
                    strWhereClause = DataTools.gsClauseAnd(strWhereClause, $"pd.Language={DataTools.gsStr2Sql(languageKey)}");                  
                    rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, strProductTableFields, strProductTables, strWhereClause);
                    if (rsProduct.EOF) throw new Exception("Fehler beim Lesen der Produktdaten aus der Datenbank.");

                    // Die Bezeichner des Artikels werden nur aktualisiert wenn das Flag nicht gesetzt ist (default)
                    article.Name = rsProduct["pdName1"].sValue;
                    additionalName = rsProduct["pdName2"].sValue;
                    if (additionalName == string.Empty)
                    {                      
                        additionalName = rsProduct["pName2"].sValue;
                    }

                    // Die folgenden Parameter werden nur übertragen wenn dies im Profil so festgelegt wurde
                    if (bUpdateBasicFieldsOnly == false)
                    {
                        article.DescriptionLong = rsProduct["pdDescText"].sValue;

                        // Under the same flag the next block assigns Description again from the
                        // second name, so that is the value the article carries as Description.
                        article.Keywords = rsProduct["MetaKeywords"].sValue;
                        article.Description = rsProduct["MetaDescription"].sValue;
                        article.MetaTitle = rsProduct["MetaTitle"].sValue;
                    }
                }
                // Die folgenden Parameter werden nur übertragen wenn dies im Profil so festgelegt wurde
                if (bUpdateBasicFieldsOnly == false)
                {                   
                    article.Description = additionalName;
                    // Dimensions and weight are read as decimals from the product row.
                    article.MainDetail.Weight = rsProduct["ProductWeight"].cValue;
                    article.MainDetail.Width = rsProduct["ProductWidth"].cValue;
                    article.MainDetail.Len = rsProduct["ProductLength"].cValue;
                    article.MainDetail.Height = rsProduct["ProductHeight"].cValue;
                    //if(manufacturer is null or empty - take a placeholder
                    article.SupplierName = (string.IsNullOrEmpty(rsProduct["ManufacturerName"].sValue)) ? "Hersteller" : rsProduct["ManufacturerName"].sValue;
                    article.MainDetail.SupplierNumber = (string.IsNullOrEmpty(rsProduct["ManufacturerNumber"].sValue)) ? null : rsProduct["ManufacturerNumber"].sValue;                    
                    article.MainDetail.Ean = rsProduct["EANNumber"].sValue; 
                }

                // Wenn sich Verkauf und Basiseinheit unterscheiden und vorhanden ist,
                // dann den reinen Inhalt der Basiseinheit übernehmen
                if (rsProduct["SalesUnitName"].sValue != rsProduct["BaseUnitName"].sValue && !string.IsNullOrEmpty(rsProduct["SalesUnitName"].sValue))
                {
                    //purchaseUnit indicates how many products(given in quantity) are inside a package
                    article.MainDetail.PurchaseUnit = rsProduct["UnitConversion"].sValue;
                    // Reference amount must be 1 for dropdown. Otherwise the shop will calculate the price for the quantity.                  
                    article.MainDetail.ReferenceUnit = "1,00";                 
                    //packUnit is the unit of the product itself (in the quantity).
                    article.MainDetail.PackUnit = rsProduct["SalesUnitDesc"].sValue;
                }
                else
                {                                                      
                    article.MainDetail.PackUnit = rsProduct["BaseUnitDesc"].sValue;
                }
                
                // The local Taxation code is translated to the shop's tax ID through the shop's
                // tax mapping; no mapping gives 0, which is logged and ends the export before
                // anything is sent.
                article.TaxId = DataTypeFunctions.glCInt(ShopConnectorTools.gsGetShopTaxType(oClientInfo, lShopID,
                rsProduct["Taxation"].lValue));                   
                if (article.TaxId == 0)
                {
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler Artikelexport ({productNumber}) - Steuer-ID ist nicht verknüpft: {rsProduct["Taxation"].lValue}", null, lShopID,
                                               wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return 0;
                }
                // Add common informations
                article.Active = !(rsProduct["InActive"].bValue);
                article.MainDetail.Active = !(rsProduct["InActive"].bValue);
               
                #endregion

                // Handling of field transferring rules - assignment within the productprofile
                // All fields for transfer are recorded in this data object
                article = moApplyProductFieldAssignments(oClientInfo, lShopID, lProductID, lProductProfileID, productFieldMapping, article);
                
                // Prices come from the resolved price list; a product without a price there throws
                // and ends the export through the outer catch.
                article.MainDetail.Prices = moGetPrices(oClientInfo, lShopID, lProductID, lPriceListID);
                // A "Price.PseudoPrice" mapping is skipped by moApplyProductFieldAssignments and
                // handled here: its value is converted once to the type of Price.PseudoPrice and
                // copied onto every price entry. Example: value "25" with two graduated prices
                // gives both entries a pseudo price of 25.
                productFieldMapping.TryGetValue("Price.PseudoPrice", out string pseudoPriceShop);
                if (pseudoPriceShop.bIsNotNullOrEmpty())
                {
                    var pseudoPrice = new Entities.Article.Price();
                    pseudoPrice = (Entities.Article.Price)moMapValue(pseudoPrice, "PseudoPrice", pseudoPriceShop);
                    var priceField = "PseudoPrice";
                    var priceValue = pseudoPrice.GetType().GetProperty(priceField).GetValue(pseudoPrice, null);
                    foreach (var price in article.MainDetail.Prices)
                    {
                        price.GetType().GetProperty(priceField).SetValue(price, priceValue);
                    }
                }
                // Categories are the shop IDs of all mapped local catalogs that contain the
                // product, or null when there are none.
                article.Categories = moGetCategories(oClientInfo, lProductID, lShopID);

                if (bExportProductImages)
                {
                    // Images are uploaded as media first and referenced by the returned media IDs;
                    // the merge mode sent with them has Replace set.
                    article.Images = moUploadMedia(oClientInfo, lShopID, lProductID);
                    article.ImageMergeMode = new MergeMode { Replace = true };
                }

                if (bExportProductStocks)
                {
                    // Stock is added only when the profile enables it; moSetStockInfo leaves the
                    // article unchanged when the stock cannot be determined.
                    article = moSetStockInfo(oClientInfo, article, lProductID, lShopID, sProductStockWarehouseID, lProductStockCalc, lNegStockConfig, sNegStockAttr,
                        lNullStockCofig, sNullStockAttr);
                }

                // Property values from the product group's attributes are appended after any
                // FILTER_ values set by the field mappings.
                article =  moSetProductPropertyValues(oClientInfo, lShopID, lProductID, article);


                // Raise Before Event for processing different shop systems
                DynamicObject eventObject = new DynamicObject();
                eventObject.set_Prop("lProductID", lProductID);
                eventObject.set_Prop("lShopID", lShopID);
                eventObject.set_Prop("oProduct", article);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnectorShopware", "ExportProduct", "", eventObject);
                article = (Article)eventObject.get_oProp("oProduct");

                
                //it is only possible to set the ids by POST. Update has to use PUT.
                // Update or Insert - and take care of the fields nnecessary for inserting new datasets
                RestRequest productRequest;
                // variantProduct is true only when a shop ID was found or adopted above, so the
                // request goes to that article; otherwise a new article is posted.
                if (variantProduct)
                {
                    productRequest = new RestRequest("articles/" + scProduct.oMember.get_sProp("ShopProductID", ""), Method.PUT);
                }
                else
                {
                    productRequest = new RestRequest("articles", Method.POST);
                }
                productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                productRequest.AddParameter("text/json", Entities.Article.Serialize.ToJson(article), ParameterType.RequestBody);
                var productResponse = shopwareClient.Execute(productRequest);
                if (!productResponse.IsSuccessful)
                {
                    // The error body is read for a message and the first entry of errors; a body
                    // that is not JSON throws and is handled by the outer catch.
                    var productResult = JsonConvert.DeserializeObject<ShopwareResultObject>(productResponse.Content, SerializeSettings);

                    string errormessage = $"Fehler Artikelexport ({productNumber})";
                    if (productResult.message != null)
                    {
                        errormessage = $"{errormessage} - {productResult.message}";
                    }
                    if (productResult.errors != null)
                    {
                        errormessage = $"{errormessage} - {productResult.errors[0]}";
                    }
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry
                            (
                                    oClientInfo,
                                    errormessage, null,
                                    lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                            );                  
                    return 0;                    
                }
                try
                {
                    // data.id of the response is taken as the shop article ID.
                    var productResult = JsonConvert.DeserializeObject<ShopwareResponse<ShopwareResultObject>>(productResponse.Content, SerializeSettings).data;
                    
                    idFieldValue = productResult.id;
                    //get variant id from articles guid
                    if (!variantProduct)
                    {
                        // For a newly created article the main detail ID is not known yet, so the
                        // article is read back by its new ID and both IDs are written to the
                        // mapping.
                        var productRequestByGuid = new RestRequest("articles/" + idFieldValue.ToString(), Method.GET);
                        productRequestByGuid.AddHeader("Content-Type", "application/json; charset=utf-8");
                        var productResponseByGuid = shopwareClient.Execute(productRequestByGuid);
                        if (productResponseByGuid.IsSuccessful)
                        {
                            var productResultByGuid = productResponseByGuid.Content;
                            var outVar = JsonConvert.DeserializeObject<ShopwareResponse<Article>>(productResultByGuid, SerializeSettings).data;

                            // If this read-back fails the mapping stays unset, the translation
                            // step is skipped and the export reports 0, although the article now
                            // exists in the shop.
                            scProduct.oMember.set_Prop("ShopVariantID", outVar.MainDetail.Id);
                            scProduct.oMember.set_Prop("ShopProductID", idFieldValue);
                            scProduct.oMember.set_Prop("ProductID", lProductID);
                            scProduct.oMember.set_Prop("ShopID", lShopID);
                            scProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                            // An exception while writing the mapping is caught by the local catch
                            // below, which logs the raw response and lets the export continue.
                            scProduct.bSave(oClientInfo);
                            //insert into database
                            if (!scProduct.bInsert(oClientInfo))
                            {
                                throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank.");
                            }
                        }
                    }                        
                }
                catch
                {
                    // Errors after a successful send are logged with the raw response but not
                    // rethrown, so the method carries on to the translation step.
                    dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry
                           (
                               oClientInfo,
                               $"Datenfehler Artikelexport ({productNumber}) - {productResponse.Content}", null,
                               lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                           );
                   
                }
                // The return value is the shop ID now held by the mapping object: the existing ID
                // for an update, the new ID after a successful read-back, otherwise 0.
                idFieldValue = scProduct.oMember.get_lProp("ShopProductID", 0);

                // Translations
                if (!productProfileLanguage.Equals(languageKey) && scProduct.oMember.get_lProp("ShopProductID", 0) != 0)
                {
                    // A translation is sent only when the profile language differs from the shop
                    // default; texts come from tdProductDesc in the profile language and go to the
                    // profile's subshop.
                    var translationArticle = GetProductTranslations(oClientInfo, lProductID, lShopID, productProfileLanguage, lSubshopID, scProduct.oMember.get_lProp("ShopProductID", 0));
                    if (translationArticle != null)
                    {
                        //Update or Insert - and take care of the fields necessary for inserting new datasets
                        var request = new RestRequest("translations/" + scProduct.oMember.get_lProp("ShopProductID", 0), Method.PUT);
                        request.AddHeader("Content-Type", "application/json; charset=utf-8");                        
                        request.AddParameter("text/json", Entities.Translations.Article.Serialize.ToJson(translationArticle), ParameterType.RequestBody);

                        var response = shopwareClient.Execute(request);
                        if (!response.IsSuccessful)
                        {
                            // A failed translation ends in the outer catch, which logs it; the
                            // shop ID set above is still returned.
                            throw new Exception("Fehler beim Anlegen der Übersetzung für Produkt.");
                        }
                    }
                }
                
            }
            catch (Exception exc)
            {
                // Only the exception message is logged here, not the exception object; the return
                // value is whatever idFieldValue held when the exception occurred.
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo,                                 
                                $"Fehler Artikelexport ({productNumber}) - {exc.Message}", null,
                               lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return idFieldValue;
        }

        /// <summary>
        /// Deletes a shop article given by ShopID and ShopProductID in oParams; returns false and
        /// logs when the shop rejects it. The local mapping row is not touched here.
        /// </summary>
        public bool gbDeleteProduct(ClientInfo oClientInfo, DynamicObject oParams)
        {
            int lShopID = oParams.get_lProp("ShopID", 0);
            int lShopProductID = oParams.get_lProp("ShopProductID", 0);

            var shopwareClient = goGetClient(oClientInfo, lShopID);
            var productRequest = new RestRequest("articles/" + lShopProductID.ToString(), Method.DELETE);
            productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
            var productsResponse = shopwareClient.Execute(productRequest);
            
            if (!productsResponse.IsSuccessful)
            {
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Löschen des Produkts ({lShopProductID.ToString()})", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        public bool gbExportProductLinks(ClientInfo oClientInfo, string sParams)
        {
            // Sends similar and related article links, one PUT per row of the main query, for main
            // products whose linked products are known. XML filters narrow the main products to a
            // catalog (optionally with its subcatalogs) or to one product. Counters for processed
            // rows, failures and linked products are stored as client values, and the result is
            // true only when no step set bError.
            bool bError = false;
            string sFilter = "";

            XmlDocument doc = new XmlDocument();
            doc.loadXML(sParams);
            // These XML lookups run outside any try block, so errors here reach the caller.
            var iProductProfileID = DataTypeFunctions.glCInt(doc.selectSingleNode("//*/txtProductProfileID").text);
            int iShopID = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ShopID", "tdSCProductProfiles",
                "ProductProfileID=" + iProductProfileID.ToString(), 0);

            //incrementing-decrementing variables
            var iProductsProcessed = 0;
            var iProductsLinkedError = 0;
            var iProductsLinkedCount = 0;
            
            //main variables need to add information for API
            int lMainProductID = 0;
            string strProductHandle = string.Empty;
            string strMainProductID = string.Empty;
            string strQuantity = string.Empty;
            string strSelectFieldList = " DISTINCT wsprod.ProductID, pp.MainProductID, pp.Quantity, pp.RelationType, pp.Quantity, p.ProductNumber As MainProductNumber";

            strSelectFieldList = " DISTINCT wsprod.ProductID, pp.MainProductID, pp.Quantity, pp.RelationType, pp.Quantity, p.ProductNumber As MainProductNumber";
           
            // Only relations of type 1 or 2 are used, and only when the sub product appears in
            // tdSCProducts, which is not filtered by shop at this stage; p is the main product and
            // p2 the linked one.
            string strFromClause = " tdWebShopProducts wsprod INNER JOIN tdProductProducts pp ON wsprod.ProductID = pp.MainProductID AND RelationType IN (1,2) "
                                            + " AND SubProductID IN (SELECT ProductID FROM tdSCProducts) INNER JOIN tdProducts p ON wsprod.ProductID = p.ProductID INNER JOIN tdProducts p2 ON pp.SubProductID = p2.ProductID";

            #region Check Filter options / Optionen: 1. Katalog, 2. Produktwahl
           
            //Deklaration
            int iFilterProductCatalogID = DataTypeFunctions.glCInt(doc.selectSingleNode("//*/txtFilterProductCatalogID").text);
            // A catalog filter takes precedence: the product filter is only used when no catalog
            // ID is given.
            int iFilterProductID = DataTypeFunctions.glCInt(doc.selectSingleNode("//*/txtFilterProductID").text);

            #region Filter by Catalog
            //Filter by Catalog
            if (iFilterProductCatalogID > 0)
            {
                string strWSCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", $"CatalogID={iFilterProductCatalogID.ToString()}", "");

                bool bExportSubCatalogProducts = DataTypeFunctions.gbCBool(doc.selectSingleNode("//*/chkExportSubCatalogProducts").text);

                if (bExportSubCatalogProducts == true)
                {
                    // Subcatalogs are included through a range on the tree string: catalogs whose
                    // CatalogTree lies in the half-open range from the filter catalog's tree up
                    // to, but excluding, the tree built by gsBuildNextPositionCatalogTree.
                    var strNewCatalogTree = ShopConnectorCatalogFunctions.gsBuildNextPositionCatalogTree(strWSCatalogTree);
                    sFilter = DataTools.gsClauseAnd(string.Empty, "CatalogTree>=" + DataTools.gsStr2Sql(strWSCatalogTree));
                    sFilter = DataTools.gsClauseAnd(sFilter, "CatalogTree<" + DataTools.gsStr2Sql(strNewCatalogTree));
                }
                else
                {
                    // Without subcatalogs only products of the catalog with exactly this tree are
                    // used; an IS comparison is written when gsStr2Sql returns null, otherwise an
                    // equality.
                    sFilter = DataTools.gsClauseAnd(string.Empty, "CatalogTree" + (DataTools.gsStr2Sql(strWSCatalogTree) == null ? " IS " + DataTools.gsStr2Sql(strWSCatalogTree) : " = " + DataTools.gsStr2Sql(strWSCatalogTree)));
                }
                // The catalog joins are added so the CatalogTree filter can be resolved.
                strFromClause = " tdWebShopProducts wsprod INNER JOIN tdProductCatalogProducts catprod ON catprod.ProductID = wsprod.ProductID "
                                     + " INNER JOIN tdProductCatalogs cat ON cat.CatalogID = catprod.CatalogID "
                                     + " INNER JOIN tdProductProducts pp ON wsprod.ProductID = pp.MainProductID AND RelationType IN (1,2) "
                                     + " AND SubProductID IN (SELECT ProductID FROM tdSCProducts)" + " INNER JOIN tdProducts p ON wsprod.ProductID = p.ProductID INNER JOIN tdProducts p2 ON pp.SubProductID = p2.ProductID";
            }
            #endregion

            #region Filter by Products
            //Filter by Product
            else if (iFilterProductID > 0)
            {
                sFilter = DataTools.gsClauseAnd(string.Empty, "MainProductID=" + iFilterProductID.ToString());
                
            }
            #endregion

            #endregion

            // Grouped by the main product ID; each row then drives one article update with its
            // relation type.
            Recordset rsCountProductLinks = DataMethods.grsGetDBRecordset(oClientInfo,
                fieldList: strSelectFieldList, tableName: strFromClause, whereClause: sFilter,
                orderByClause: "", groupByClause: "wsprod.ProductID");

            while (!rsCountProductLinks.EOF)
            {
                lMainProductID = rsCountProductLinks["MainProductID"].lValue;
                // MainProductNumber is the handle used when the article is addressed by number
                // below.
                strProductHandle = rsCountProductLinks["MainProductNumber"].sValue;
                strQuantity = rsCountProductLinks["Quantity"].sValue;

                // A new Article per row carries only the links; its Id is the local main product
                // ID, while the shop record is addressed through the request URL.
                var article = new Article();
                article.Id = lMainProductID;


                #region Get all relations per MainProduct & Check either Upsell (RelationType=2) or Crossselling (RelationType=1)
                // The relation type of the current row decides whether its sub products go to
                // Similar or Related; any type other than "2" goes to Related.
                if (rsCountProductLinks["RelationType"].sValue == "2")
                {
                    if (article.Similar == null)
                    {
                        article.Similar = new List<Similar>();
                    }                    
                    Recordset rsSubProducts = new Recordset();
                    //Same DataSetfield with different where-clause
                    rsSubProducts = DataMethods.grsGetDBRecordset(oClientInfo,
                        fieldList: "p2.ProductNumber as SubProductNumber,pp.SubProductID", tableName: strFromClause,
                        whereClause: sFilter + " AND pp.RelationType = 2 AND wsprod.ProductID=" + lMainProductID.ToString(),
                        orderByClause: "", groupByClause: "pp.SubProductID");

                    while (!rsSubProducts.EOF)
                    {
                        // Each sub product number is added to the links even when its mapping
                        // check below fails; the failure only counts as an error and is logged as
                        // a warning.
                        var sub = new Similar { Number = rsSubProducts["SubProductNumber"].sValue };
                                                                
                        article.Similar.Add(sub);
                        var linkedProduct = new ShopConnectorProduct(); 
                        try
                        {
                            // The mapping check uses this shop and variant 0.
                            if (!linkedProduct.bLoad(oClientInfo, iShopID, rsSubProducts["SubProductID"].lValue, 0))
                                throw new Exception("Zusatzartikel: (" + rsSubProducts["SubProductNumber"].lValue + ") muss zuerst als Produkt  übertragen worden.");
                        }
                        catch (Exception exc)
                        {
                            iProductsLinkedError = iProductsLinkedError + 1;
                            bError = true;
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "",
                                exc, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                        }
                        // The linked count includes sub products whose mapping check failed.
                        iProductsLinkedCount = iProductsLinkedCount + 1;
                        rsSubProducts.MoveNext();
                    }
                }
                else
                {
                    if (article.Related == null)
                    {
                        article.Related = new List<Related>();
                    }
                    Recordset rsSubProducts = new Recordset();
                    //Same DataSetfield with different where-clause
                    rsSubProducts = DataMethods.grsGetDBRecordset(oClientInfo,
                        fieldList: "p2.ProductNumber as SubProductNumber,SubProductID", tableName: strFromClause,
                        whereClause: sFilter + " AND pp.RelationType <> 2 AND wsprod.ProductID=" + lMainProductID.ToString(),
                        orderByClause: "", groupByClause: "pp.SubProductID");

                    while (!rsSubProducts.EOF)
                    {
                        var rel = new Related { Number = rsSubProducts["SubProductNumber"].sValue };                        
                        article.Related.Add(rel);
                        var linkedProduct = new ShopConnectorProduct();
                        try
                        {
                            if (!linkedProduct.bLoad(oClientInfo, iShopID, rsSubProducts["SubProductID"].lValue, 0))
                                    throw new Exception("Zusatzartikel: (" + rsSubProducts["SubProductNumber"].lValue + ") muss zuerst als Produkt übertragen worden.");
                        }
                        catch(Exception exc)
                        {
                            iProductsLinkedError = iProductsLinkedError + 1;
                            bError = true;
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "",
                                exc, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                        }
                        iProductsLinkedCount = iProductsLinkedCount + 1;
                        rsSubProducts.MoveNext();
                    }
                }
                #endregion

                #region Processing HTTP request
                try
                {
                    var product = new ShopConnectorProduct();
                    // The main product must have a mapping for this shop; otherwise the row counts
                    // as an error and nothing is sent for it.
                    if (!product.bLoad(oClientInfo, iShopID, lMainProductID, 0))
                    {
                        throw new Exception("Hauptartikel ist nicht noch nicht übertragen worden.");
                    }

                    strMainProductID = product.oMember.get_sProp("ShopProductID", "");


                    ShopConnectorConfig scConfig = new ShopConnectorConfig();
                    // The shop configuration is loaded for every row; a failure ends the whole
                    // method with false before the counters are written.
                    if (!scConfig.bLoad(oClientInfo, iShopID))
                    {
                        oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der ShopConfiguration"));
                        return false;
                    }
                    var shopwareClient = goGetClient(oClientInfo, iShopID);
                    RestRequest productRequest;
                    string strAssignment = scConfig.oMember.get_sProp("ProductAssignmentField", "");
                    // ProductNumber assignment addresses the article by its number through
                    // useNumberAsId=true; any other setting uses the mapped ShopProductID.
                    if (strAssignment.Equals("ProductNumber"))                    
                    {
                        productRequest = new RestRequest("articles/" + strProductHandle + "?useNumberAsId=true", Method.PUT);
                        productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                        //update with ID of MainProduct; remove variant id.
                        productRequest.AddParameter("text/json", Entities.Article.Serialize.ToJson(article), ParameterType.RequestBody);                        
                    }
                    else
                    {                       
                        productRequest = new RestRequest("articles/" + strMainProductID, Method.PUT);
                        productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");                        
                        //update with ID of MainProduct; remove variant id.                        
                        productRequest.AddParameter("text/json", Entities.Article.Serialize.ToJson(article), ParameterType.RequestBody);
                    }

                    var productResponse = shopwareClient.Execute(productRequest);
                    if (!productResponse.IsSuccessful)
                    {
                       // A rejected request becomes an exception carrying RestSharp's ErrorMessage
                       // and counts as one error.
                       throw new Exception(productResponse.ErrorMessage);
                    }                   
                }
                catch (Exception exc)
                {
                    iProductsLinkedError = iProductsLinkedError + 1;
                    bError = true;
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Artikelverbindung konnte nicht übermittelt werden: Hautpartikel: " + strProductHandle,
                       exc, iShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                }
                #endregion
                // Every main row counts as processed, including rows that failed.
                iProductsProcessed = iProductsProcessed + 1;
                rsCountProductLinks.MoveNext();
            }

            //Input IDs into Preview

            ClientValues.gbSetClientValue(oClientInfo, "ShopConnectorProductExport_AdditionalProductsOK", iProductsProcessed);
            ClientValues.gbSetClientValue(oClientInfo, "ShopConnectorProductExport_AdditionalProductsError", iProductsLinkedError);
            ClientValues.gbSetClientValue(oClientInfo, "ShopConnectorProductExport_AdditionalProductsCount", iProductsLinkedCount);
            return !bError;
        }

        /// <summary>
        /// Assign product field value buffer with data from database product fields with a specific product profile
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lShopID"></param>
        /// <param name="lProductID"></param>
        /// <param name="lProductProfileID"></param>
        /// <param name="oFields"></param>
        /// <param name="oProduct"></param>
        /// <returns></returns>
        protected Article moApplyProductFieldAssignments (ClientInfo oClientInfo, int lShopID, int lProductID, int lProductProfileID, Dictionary<string, string> oFields,  Article oProduct)
        {
            // Writes profile field mappings into the article. In each pair the key
            // (productDataField) names the target and the value (shopDataField) is the text: ATTR_
            // keys become free attributes of the main detail, FILTER_ keys become filter property
            // values, "MainDetail.X" sets a main detail property, and a plain name sets an article
            // property by reflection.
            foreach (KeyValuePair<string, string> field in oFields)
            {
                string shopDataField = field.Value;
                string productDataField = field.Key;
                

                //filter fields with no configuration
                if(string.IsNullOrEmpty(shopDataField))
                {
                    // Pairs with an empty value are skipped, so a mapping never clears a field.
                    continue;
                }

                //handle arrays of attributes
                if (productDataField.StartsWith("ATTR_"))
                {
                    if(oProduct.MainDetail.Attribute == null)
                    {
                        // Attribute is created as an empty JObject on first use. Example: key
                        // "ATTR_attr3" with value "blue" adds "attr3": "blue"; JObject.Add throws
                        // if that name is already present.
                        oProduct.MainDetail.Attribute = JObject.FromObject(new { });
                    }
                    oProduct.MainDetail.Attribute.Add(productDataField.Replace("ATTR_", string.Empty),
                        shopDataField);
                }
                //handle multiple filters per field by splitting at the semicolon.
                else if(productDataField.StartsWith("FILTER_"))
                {
                    if(oProduct.PropertyValues == null)
                    {
                        oProduct.PropertyValues = new List<PropertyValue>();
                    }
                    // Several values per filter are separated by semicolons, each becoming its own
                    // entry with the same option name. Example: "FILTER_Colour" = "red;blue" adds
                    // Colour/red and Colour/blue; an empty segment, as from a trailing semicolon,
                    // adds an empty value.
                    foreach (string filter in shopDataField.Split(';'))
                    {
                        PropertyValue s = new PropertyValue();
                        s.Option = (new PropertyOption() { Name = productDataField.Replace("FILTER_", string.Empty) });
                        s.Value = filter;
                        oProduct.PropertyValues.Add(s);
                    }
                }               
                //non-array fields; handle prices and other subcontents with dots. ex: "MainDetail.Weight" "MainDetail.Prices.Basket"
                else
                {
                    if(productDataField.Contains('.'))
                    {                       
                        var splitNames = productDataField.Split('.');
                        // More than one dot is rejected with a log entry, and the break leaves the
                        // whole loop, so all remaining mappings are skipped as well.
                        if(splitNames.Count() > 2)
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Mapping von '" + productDataField + "'. Nur eine Ebene erlaubt.",
                                    null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                            break;
                        }
                        // The part after the dot is the property name; the part before it selects
                        // the target object.
                        var internalVariableName = splitNames.Last();                       
                        switch(splitNames[0])
                        {
                            case "MainDetail":                               
                                oProduct.MainDetail = (Detail)moMapValue(oProduct.MainDetail, internalVariableName, shopDataField);
                                break;
                            // "Price." mappings are left to glExportProduct, which applies
                            // Price.PseudoPrice to every price; other prefixes are ignored without
                            // a log entry.
                            case "Price":                                                           
                                break;
                        }
                    }
                    else
                    {
                        // A plain name must match a public property of Article; an unknown name
                        // throws inside moMapValue.
                        oProduct = (Article)moMapValue(oProduct, productDataField, shopDataField);
                    }
                    
                }
            }
            return oProduct;

        }

        protected object moMapValue(object obj, string sPropName, string sValue)
        {
            // Sets a public instance property, found by name, from text and returns the same
            // object for the caller to cast. The target type is unwrapped from Nullable, so "12"
            // for an int? property stores 12. An unknown property name leads to a
            // NullReferenceException on the next line.
            PropertyInfo oPropInfo = obj.GetType().GetProperty(sPropName,
            BindingFlags.Public | BindingFlags.Instance);

            Type oPropType = oPropInfo.PropertyType;
            Type sUnderlyingPropType = Nullable.GetUnderlyingType(oPropType) ?? oPropType;
            // A null value becomes an empty string, which converts for string properties but
            // throws FormatException for numeric ones.
            if(sValue == null)
            {
                sValue = "";
            }

            // Convert.ChangeType parses with the current culture, so decimal text must use the
            // thread's decimal separator.
            object value = Convert.ChangeType(sValue, sUnderlyingPropType);

            oPropInfo.SetValue(obj, value);
            return obj;
        }

        protected Recordset moGetProductFieldAssignments(ClientInfo oClientInfo, int lProductProfileID)
        {
            // Returns the field assignments of one product profile with the product field each
            // reads and, through the LEFT JOIN, the shop type field it targets; PropName and
            // PropDesc are null when an assignment has no shop type field.
            var fieldList = @" ppfa.[MaxFieldLength]
                              ,ppfa.[Decimals]
                              ,ppfa.[Param1Name]
                              ,ppfa.[Param1Value]
                              ,ppfa.[Param2Name]
                              ,ppfa.[Param2Value]
                              ,ppfa.[Param3Name]
                              ,ppfa.[Param3Value]
                              ,ppfa.[Param4Name]
                              ,ppfa.[Param4Value]
                              ,ppfa.[FixText]
                              ,ppfa.[ShopFieldName]
                              ,pf.FieldID
	                          ,pf.FieldName
                              ,pf.TableName
	                          ,pf.FieldType
	                          ,pf.FieldDesc
	                          ,stf.FieldName as PropName
	                          ,stf.FieldDesc as PropDesc ";
         var fromClause = @" [tdSCProductProfileFieldAssignments] ppfa
                              INNER JOIN [tdSCProductFields] pf
                              on ppfa.FieldID = pf.FieldID
                              LEFT JOIN [dbo].[tdSCShopTypeFields] stf
                              on ppfa.ShopTypeFieldID = stf.ShopTypeFieldID ";
        var whereClause = "ppfa.ProductProfileID = " + lProductProfileID.ToString();
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, fieldList, fromClause, whereClause, "", "");
            return rs;
        }

        protected List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Media.Media> moGetProductImages(ClientInfo oClientInfo, int lShopID, int lProductID)
        {
            // Loads the documents linked to the product and turns each into a media object whose
            // file is a base64 data URI. Returns null when the product has no documents or a step
            // fails; failures go to the client's system event log, not the shop log.
            try
            {
                List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Media.Media> media = null;
            var fromClause = @" tdDocuments doc
                                        INNER JOIN tdWebShopProductDocuments pd ON doc.DocumentID = pd.DocumentID ";
                // Image document handling
                var sFieldList = @" pd.Master, pd.Detail, 
                                        doc.DocumentID, doc.DocumentType, doc.DocumentPath, doc.DocumentDesc, doc.DocumentTypeDesc ";
                var whereClause = DataTools.gsClauseAnd(string.Empty, $"pd.ProductID={lProductID}");

                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFieldList, fromClause, whereClause, "", "pd.PosID");
                if (rs.EOF)
                {
                    return null;
                }
                media = new List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Media.Media>();
                //foreach media, add non-binary class members
                while(!rs.EOF)
                {
                    // The full binary content of every image is loaded and kept in memory as
                    // base64 text until the upload.
                    var binaryData = DocumentTools.galGetDocumentBinaryData(oClientInfo, rs["DocumentID"].lValue);
                    var base64 = Convert.ToBase64String(binaryData);
                    var mediafile = new dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Media.Media();
                    // The data URI declares image/jpeg for every document, whatever DocumentType
                    // holds.
                    mediafile.File = $"data:image/jpeg;base64,{base64}";
                    mediafile.Description = rs["DocumentDesc"].sValue;
                    // Album -1 is set on every media object.
                    mediafile.Album = -1;
                    media.Add(mediafile);
                    rs.MoveNext();
                }
                return media;
            }
            catch(Exception e)
            {
                var sMessage = $"{Dictionary.gsTranslate(oClientInfo, "Fehler beim hinzufügen eines Artikelbildes")}: {e.Message}";
                oClientInfo.LogSysEvent(sMessage);
                return null;
            }

            
        }
        
        /// <summary>
        /// second step of image sync: first gets data from db, then upload each file into the shop and link it by the media id of the shop.
        /// </summary>
        /// <param name="clientInfo"></param>
        /// <param name="lShopID"></param>
        /// <param name="lProductID"></param>
        /// <returns></returns>
        protected List<Entities.Article.Image> moUploadMedia (ClientInfo clientInfo, int lShopID, int lProductID)
        {
            // Uploads each image as its own media record and returns the article image references
            // built from the new media IDs. A failed upload is logged with the HTTP status text
            // and skipped, so the result may be shorter than the image list or empty.
            var media = moGetProductImages(clientInfo, lShopID, lProductID);
            var shopImages = new List<Entities.Article.Image>();
            if (media != null)
            {             
                var shopwareClient = goGetClient(clientInfo, lShopID);                
                var counter = 0;
                foreach (dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Media.Media file in media)
                {                    
                    RestRequest request;
                    request = new RestRequest("media/", Method.POST);
                    request.AddHeader("Content-Type", "application/json; charset=utf-8");
                    request.AddParameter("text/json", Entities.Media.Serialize.ToJson(file), ParameterType.RequestBody);
                    var response = shopwareClient.Execute(request);
                    if (response.IsSuccessful)
                    {
                        // A success status with a body that is not JSON throws here; this method
                        // does not catch it, so it ends the product export in its outer catch.
                        var result = JsonConvert.DeserializeObject<ShopwareResponse<ShopwareResultObject>>(response.Content, SerializeSettings);
                        file.Id = result.data.id;
                        // Position is the number of images already accepted, and only the first
                        // accepted image is marked Main. Example: three images where the second
                        // fails give positions 0 and 1, with the first marked main.
                        shopImages.Add(new Entities.Article.Image { MediaId = file.Id, Position = shopImages.Count, Main = counter == 0 ? 1 : 0, Description = file.Description });
                        counter++;
                    }
                    else
                    {
                        ShopwareResultObject respo = JsonConvert.DeserializeObject<ShopwareResultObject>(response.Content, SerializeSettings);
                        dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(clientInfo, "Fehler bei der Übertragung der Artikelbilder (ID:" + lProductID + ") - " + response.StatusDescription, null,
                                            lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        continue;
                    }                    
                }
            }
            return shopImages;
        }
        /// <summary>
        /// Updates the stock of an already transferred product in the shop.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public bool mbUpdateStock(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // Pushes only the current stock of an already mapped product to the shop. All
            // settings, including variant and stock options, come from oParams instead of a
            // product profile. Returns false when the product is not mapped, the configuration
            // fails or the shop rejects the request; an exception is logged and the method still
            // returns true.
            int lShopID = oParams.get_lProp("ShopID", 0);
            int lProductID = oParams.get_lProp("ProductID", 0);
            int lShopVariantID = oParams.get_lProp("VariantID", 0);
            string productStockWarehouseID = oParams.get_sProp("ProductStockWarehouseID", "");
            int lProductStockCalc = oParams.get_lProp("ProductStockCalc", 0);
            int lNegStockConfig = oParams.get_lProp("NegativeProductStockConfig", 0);
            int lNullStockConfig = oParams.get_lProp("NullProductStockConfig", 0);
            string sNullStockAttr = oParams.get_sProp("NullProductStockAttribute", "");
            string sNegStockAttr = oParams.get_sProp("NegativeProductStockAttribute", "");

            string productNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "");
            try
            {
                ShopConnectorProduct scProduct = new ShopConnectorProduct();
                if (!scProduct.bLoad(oClientInfo, lShopID, lProductID, lShopVariantID))
                {                    
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo,
                       $"Fehler beim Aktualisieren der Lagerbestände. Produkt({productNumber}) ist noch nicht übertragen worden und kann nicht gefunden werden.", null,
                       lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }

                // The article carries only what moSetStockInfo fills in: the main detail number
                // and the stock.
                Article article = new Article();
                article.MainDetail = new Detail();
                article = moSetStockInfo(oClientInfo, article, lProductID, lShopID, productStockWarehouseID,
                lProductStockCalc, lNegStockConfig, sNegStockAttr, lNullStockConfig, sNullStockAttr);
                // The stock is sent unless it is negative while NegativeProductStockConfig is 1,
                // since the first condition already covers zero and positive stock. Example:
                // InStock -3 with that setting 1 sends nothing and returns true; InStock 0 is
                // always sent.
                if (article.MainDetail.InStock >= 0 || article.MainDetail.InStock < 0 && lNegStockConfig != 1 || article.MainDetail.InStock == 0 && lNullStockConfig != 1)
                {
                    ShopConnectorConfig scConfig = new ShopConnectorConfig();
                    if (!scConfig.bLoad(oClientInfo, lShopID))
                    {
                        oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der ShopConfiguration"));
                        return false;
                    }
                    var shopwareClient = goGetClient(oClientInfo, lShopID);                
                    var productRequest = new RestRequest("articles/" + scProduct.oMember.get_lProp("ShopProductID",0), Method.PUT);
                    productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                    productRequest.AddParameter("text/json", Entities.Article.Serialize.ToJson(article), ParameterType.RequestBody);
                    var productResponse = shopwareClient.Execute(productRequest);
                    
                    if (!productResponse.IsSuccessful)
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo,
                            $"Lagerbestand konnte nicht übermittelt werden. ( {productNumber} )", null, 
                            lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                        return false;
                    }                 
                    //only save when stock is processed
                    scProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                    scProduct.bSave(oClientInfo);
                }
            }
            catch (Exception _exception)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Aktualisieren der Lagerbestände. ({productNumber}).", 
                    _exception, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return true;
        }

        /// <summary>
        /// Looks up a shop article by product number and stores its IDs in the passed mapping
        /// object, inserting the mapping row. Only ProductNumber assignment performs a lookup; in
        /// other modes, or when the shop does not find the number, nothing is stored, and the
        /// method returns true unless it throws.
        /// </summary>
        protected bool bGetShopProductByConfig(ClientInfo oClientInfo, int lShopID, int lProductID, ref ShopConnectorProduct oShopProduct)
        {
            //Config for sending HTTPS Request
            var shopwareClient = goGetClient(oClientInfo, lShopID);

            ShopConnectorConfig scConfig = new ShopConnectorConfig();
            scConfig.bLoad(oClientInfo, lShopID);

            string productNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "");           
            string strAssignment = scConfig.oMember.get_sProp("ProductAssignmentField", "");
            if (strAssignment.Equals("ProductNumber"))
            {
                //Artikelnumber Suche                   
                var productRequest = new RestRequest("articles/" + productNumber + "?useNumberAsId=true", Method.GET);
                productRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                var productsResponse = shopwareClient.Execute(productRequest);
                if (productsResponse.IsSuccessful)
                {
                    try
                    {
                        var productResult = productsResponse.Content;
                        var shopArticle = JsonConvert.DeserializeObject<ShopwareResponse<Article>>(productResult, SerializeSettings).data;
                        //Produkt über SW-Product Nummer gefunden. Hinzufügen zu SC-Produkten
                        oShopProduct.oMember.set_Prop("ProductID", lProductID);
                        oShopProduct.oMember.set_Prop("ShopID", lShopID);
                        oShopProduct.oMember.set_Prop("ShopProductID", shopArticle.MainDetail.ArticleId);
                        oShopProduct.oMember.set_Prop("ShopVariantID", shopArticle.MainDetail.Id);
                        oShopProduct.oMember.set_Prop("SyncDate", DateTime.Now);

                        if (!oShopProduct.bInsert(oClientInfo)) throw new Exception("Fehler beim Anlegen des Produkts in der Datenbank.");
                    }
                    catch
                    {
                        dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Datenfehler Artikelexport ({productNumber}) - {productsResponse.Content}", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        // A failure while reading the response or inserting the mapping is logged
                        // with the raw response and rethrown to the caller.
                        throw new Exception("Fehler beim Anfragen des Produktes in Shopware.");
                    }
                }
            }      
            return true;
        }

        protected Entities.Article.Article moSetStockInfo(ClientInfo oClientInfo, Entities.Article.Article oProduct, int lProductID, int lShopID, string sProductStockWarehouse, int lProductStockCalc,
            int lNegStockConfig, string sNegStockAttr, int lNullStockConfig, string sNullStockAttr)
        {            
            // Determines the available stock with the given warehouse and stock options and writes
            // it, rounded down, into the main detail together with the product number. When the
            // calculation reports no success or throws, the article is returned unchanged; an
            // exception is logged.
            string productNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "");
            try
            {
                bool success = true;
                int iMengeStellen = DataMethods.glGetDBValue(oClientInfo, "BaseDecimals", "tdProducts", "ProductID=" + lProductID.ToString(), 0);
                var baseSalesUnit = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(SalesUnit,BaseUnit)", "tdProducts", "ProductID=" + lProductID.ToString(), "");
                int iStockType = 13;
                // gcGetProductAvailableStock applies the warehouse and the negative and zero stock
                // options; success tells whether a value was determined.
                decimal productStock = ShopConnectorProduct.gcGetProductAvailableStock(oClientInfo, lShopID, lProductID, 0, sProductStockWarehouse,
                     lProductStockCalc, lNegStockConfig, sNegStockAttr, lNullStockConfig, sNullStockAttr, ref success, 0, iStockType);
                
                if (success)
                {
                    if (oProduct.MainDetail == null)
                        oProduct.MainDetail = new Detail();

                    oProduct.MainDetail.Number = productNumber;
                    // Math.Floor rounds toward negative infinity: 7.9 becomes 7 and -0.5 becomes
                    // -1.
                    oProduct.MainDetail.InStock = Convert.ToInt32(Math.Floor(productStock));                    
                }
            }
            catch (Exception ex)
            {
                string strMessage = "Fehler beim Ermitteln des Bestandes. Artikelnummer =" + productNumber;
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, strMessage, ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oProduct;
        }

        protected Recordset mrsGetProductPrices(ClientInfo oClientInfo, int lProductID, int lPriceListID)
        {

            // Reads quantity and price rows of one product in one price list and throws when there
            // is none, so callers never receive an empty recordset.
            var strFromClause = " tdPriceListProducts INNER JOIN tdPriceLists "
                                           + " ON tdPriceListProducts.PriceListID=tdPriceLists.PriceListID ";

            var strSelectFieldList = " Quantity, Price ";

            var strWhereClause = DataTools.gsClauseAnd(string.Empty, "tdPriceListProducts.ProductID=" + lProductID.ToString());
            strWhereClause = DataTools.gsClauseAnd(strWhereClause, "tdPriceListProducts.PriceListID=" + lPriceListID.ToString());


            Recordset rsPrices = DataMethods.grsGetDBRecordset(oClientInfo, strSelectFieldList, strFromClause, strWhereClause, "", "Quantity");
            if (rsPrices.EOF) throw new Exception("Dem Produkt ist kein Preis in der verwendeten Preisliste zugewiesen.");

            return rsPrices;
        }

        protected List<Entities.Article.Price> moGetPrices(ClientInfo oClientInfo, int lShopID, int lProductID, int lPriceListID, string sCustomerGroupKey="EK")
        {
            // Turns the price list rows into shop prices. With several rows every row becomes a
            // graduated price for the customer group key (default "EK") starting at its quantity;
            // a single row becomes one price carrying only the amount.
            Recordset rsPrices = mrsGetProductPrices(oClientInfo, lProductID, lPriceListID);
            List<Entities.Article.Price> prices = null;
            if (!rsPrices.EOF)
            {
                prices = new List<Entities.Article.Price>();
                //Quantity graduations toggle export
                if (rsPrices.RecordCount > 1)
                {
                    while (!rsPrices.EOF)
                    {
                        var price = new Entities.Article.Price();
                        // Quantities of 1 or less start at 1. Convert.ToInt32 rounds a decimal to
                        // the nearest integer with ties to even, so 2.5 becomes 2. Example: rows
                        // (1, 10.00) and (10, 9.00) give a price from 1 at 10.00 and one from 10
                        // at 9.00.
                        if (rsPrices["Quantity"].cValue <= 1)                        
                        {
                            price = new Entities.Article.Price { CustomerGroupKey = sCustomerGroupKey, From = 1, PriceValue = rsPrices["Price"].cValue };
                        }
                        else
                        {
                            price = new Entities.Article.Price { CustomerGroupKey = sCustomerGroupKey, 
                                From = Convert.ToInt32(rsPrices["Quantity"].cValue), PriceValue = rsPrices["Price"].cValue };
                        }                        
                        prices.Add(price);
                        rsPrices.MoveNext();
                    }
                }
                //without graduations only default prices
                else
                {
                    // For a single row neither customer group nor start quantity is set on the
                    // price.
                    prices.Add(new Entities.Article.Price { PriceValue = rsPrices["Price"].cValue });
                }
                rsPrices.Close();
            }
            return prices;
        }

        protected List<Entities.Article.CategoryArticle> moGetCategories(ClientInfo oClientInfo, int lProductID, int lShopID)
        {
            //Kategorien, Hersteller
            string[] arrShopCategories = oGetProductCatalogArray(oClientInfo, lProductID, lShopID);
            if (arrShopCategories.Count() < 1)
            {
                return null;
            }
            else
            {
                List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Article.CategoryArticle> categoryList 
                    = new List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Article.CategoryArticle>();
                foreach (var shopCategory in arrShopCategories)
                {
                    categoryList.Add(new Entities.Article.CategoryArticle { Id = Convert.ToInt32(shopCategory)});
                    
                }
                return categoryList;
            }
        }

        protected static string[] oGetProductCatalogArray(ClientInfo oClientInfo, int lProductID, int lShopID)
        {
            // Returns the shop category IDs, as text, of every catalog of the product that has a
            // mapping for this shop.
            var fromClause = @" tdSCCatalogs INNER JOIN
             tdProductCatalogProducts ON  tdSCCatalogs.CatalogID=tdProductCatalogProducts.CatalogID ";
            var sFieldList = @" tdSCCatalogs.ShopCatalogID, tdProductCatalogProducts.ProductSortOrder ";
            var sWhereClause = DataTools.gsClauseAnd(string.Empty, $"tdSCCatalogs.ShopID={lShopID} and tdProductCatalogProducts.ProductID={lProductID}");

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFieldList, fromClause, sWhereClause, "", "");
            // The array is sized from RecordCount before reading, so the count reported by the
            // recordset must match the rows read.
            string[] sRetVal = new string[rs.RecordCount];
            int iArrayIndex = 0;
            while (!rs.EOF)
            {
                sRetVal[iArrayIndex] = rs["ShopCatalogID"].sValue;
                iArrayIndex += 1;
                rs.MoveNext();
            }
            return sRetVal;
        }

        #region Translation Methods Shopware

        protected Entities.Translations.Article.ArticleTranslation GetProductTranslations(ClientInfo oClientInfo, int lProductID, int lShopID, string sLanguage, int lSubshopID, int lShopProductID)
        {
            // Builds the article translation for one language from tdProductDesc, or null when no
            // row exists. Name1 becomes the name, Name2 the description, DimensionText the long
            // description and AdditionalText the first free attribute; shopId is the subshop and
            // key the shop article ID.
            var rs = mrsGetProductTranslations(oClientInfo, lProductID, lShopID, sLanguage);
            if (!rs.EOF)
            {
                dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Translations.Article.ArticleTranslation translation =
                    new Entities.Translations.Article.ArticleTranslation 
                    { shopId = lSubshopID, 
                      data = new Entities.Translations.Article.ArticleTranslation.Data 
                      { description = rs["Name2"].sValue, 
                        descriptionLong = rs["DimensionText"].sValue,
                        name = rs["Name1"].sValue,
                        __attribute_attr1 = rs["AdditionalText"].sValue
                      },
                      key = lShopProductID 
                    };
                rs.Close();                
                return translation;
            }
            else return null;
        }
        protected Recordset mrsGetProductTranslations(ClientInfo oClientInfo, int lProductID, int lShopID, string sLanguage)
        {
            // Selects the description row of one product in one language; the language code is
            // quoted with gsStr2Sql.
            var fromClause = " tdProductDesc ";
            var fieldClause = " Name1, Name2, DescriptionText, DimensionText, AdditionalText ";

            string whereClause = DataTools.gsClauseAnd(string.Empty, "tdProductDesc.ProductID=" + lProductID);
            whereClause = DataTools.gsClauseAnd(whereClause, "tdProductDesc.[Language] = " + DataTools.gsStr2Sql(sLanguage));
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, fieldClause, fromClause, whereClause, "", "");
            return rs;
        }
        #endregion

        protected Entities.Article.Article moSetProductPropertyValues(ClientInfo oClientInfo, int lShopID, int lProductID, Entities.Article.Article oProduct)
        {
            // Adds filter properties from the product group: the shop attribute set mapped to the
            // product's group in this shop becomes FilterGroupId, then one property value is added
            // per group attribute that has a non-empty value for the product. The option name is
            // the attribute's description, not its name.
            var fieldClause = @" p.ProductID, spg.ShopAttributeSetID, pga.AttributeName, a.AttributeDesc ";
            var fromClause = @" tdSCProductGroups spg INNER JOIN tdProductGroups pg ON spg.ProductGroupName = pg.ProductGroupName 
                              inner join  tdProductGroupAttributes pga on pg.ProductGroupName = pga.ProductGroup
                              inner join tdAttributes a on pga.AttributeName=a.AttributeName
                              inner join tdProducts p on pg.ProductGroupName = p.ProductGroup ";
            var strWhere = " ShopID=" + DataTools.gsStr2Sql(lShopID.ToString()) + " and p.ProductID = " + lProductID.ToString() + " ";

            var oSets = new List<dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Entities.Article.PropertyGroup>();
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, fieldClause, fromClause, strWhere, "", "");
            if (rs.RecordCount > 0)
            {
                //attr-set identification, eins zu eins verknüpft
                oProduct.FilterGroupId = rs["ShopAttributeSetID"].lValue;
                //list of filter/product values, multiple rows
                Dictionary<string, string> d = new Dictionary<string, string>();
                //store all attribute names/keys and descriptions inside list
                while (!rs.EOF)
                {                    
                    // Dictionary.Add throws ArgumentException if the join yields the same
                    // attribute name twice; that exception ends the product export in its outer
                    // catch.
                    d.Add(rs["AttributeName"].sValue, rs["AttributeDesc"].sValue);                    
                    rs.MoveNext();
                }
                //add every attribute value to list by search key in product                               
                foreach (var pr in d)
                {
                    //Wert zu Attribut holen -> Hinzufügen zur Liste
                    var attributeValue = DataMethods.gsGetDBValue(oClientInfo, $"Attr_{pr.Key}", "tdAttributeValues", $" RecordID = {lProductID} AND EntityID=2000", "");
                    if (!string.IsNullOrEmpty(attributeValue))
                    {
                        if (oProduct.PropertyValues == null)
                        {
                            oProduct.PropertyValues = new List<PropertyValue>();
                        }
                        PropertyValue properties = new PropertyValue();
                        properties.Option = new PropertyOption() { Name = pr.Value };
                        properties.Value = attributeValue;
                        oProduct.PropertyValues.Add(properties);
                    }

                }
            }

            return oProduct;


        }

        /// <summary>
        /// Hole die Daten der Bestellungen aus dem Shop für den Import.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sParams"></param>
        /// <param name="sOrderList"></param>
        /// <returns></returns>
        public bool gbGetOrderList(ClientInfo oClientInfo, string sParams, ref string sOrderList)
        {
            // Collects IDs of shop orders to import and appends them to sOrderList, separated by
            // semicolons. sParams is "shopID;date", and its second part, held in
            // strShopOrderStateIDs, is parsed as a date. The request is filtered by configured
            // order states and order time, may be changed by a before event, and the returned
            // orders are filtered again locally. Returns false on a failed request, success false
            // or a parse error.
            int parameterCount = 0;
            DateTime? monthDateFrom = default(DateTime?);
            DateTime? deltaTime = default(DateTime?);
            // Split(';')[1] on the next line throws when sParams has no semicolon; this and the
            // date parsing below happen outside the try block.
            int lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            string strShopOrderStateIDs = sParams.Split(';')[1];

            // Userparameter auslesen
            ShopConnectorConfig scConfig = new ShopConnectorConfig();
            scConfig.bLoad(oClientInfo, lShopID);

            var shopwareClient = goGetClient(oClientInfo, lShopID);
            RestRequest request = new RestRequest("orders", Method.GET);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");

            // Filter hinzufügen
            string[] shopOrderStateIDs = new string[0];
            string sOrderStateIDs = scConfig.oMember.get_sProp("ImportOrderStateIDs", "");
            if (!string.IsNullOrEmpty(sOrderStateIDs))
            {
                // Comma-separated states become one filter with several values. Example: "0,1"
                // gives filter[0][property]=orderStatus, filter[0][value][0]=0 and
                // filter[0][value][1]=1, and parameterCount moves to 1 for the time filter.
                shopOrderStateIDs = sOrderStateIDs.Split(',');

                if (shopOrderStateIDs.Count() > 0)
                {
                    request.AddQueryParameter("filter[" + parameterCount.ToString() + "][property]", "orderStatus");
                    for(int i = 0;i < shopOrderStateIDs.Length; i++)
                    {
                        request.AddQueryParameter($"filter[{parameterCount}][value][{i}]", shopOrderStateIDs[i]);
                    }
                    parameterCount += 1;
                }
            }

            if (!string.IsNullOrEmpty(scConfig.oMember.get_sProp("OrderImportFromDate", "")))
            {
                // DateTime.Parse uses the current culture and throws on text it cannot read.
                monthDateFrom = DateTime.Parse(scConfig.oMember.get_sProp("OrderImportFromDate", ""));
            }
            if (!string.IsNullOrEmpty(strShopOrderStateIDs))
            {
                deltaTime = DateTime.Parse(strShopOrderStateIDs);
            }
            // A lifted comparison with a null side is false, so OrderImportFromDate only replaces
            // the passed date when both exist and the configured date is later; with no passed
            // date no time filter is added.
            if (monthDateFrom > deltaTime)
            {
                deltaTime = monthDateFrom;
            }
            if (deltaTime != null)
            {
                request.AddQueryParameter("filter[" + parameterCount.ToString() + "][property]", "orderTime");
                request.AddQueryParameter("filter[" + parameterCount.ToString() + "][expression]", ">=");
                // The "s" format writes the culture-independent form yyyy-MM-ddTHH:mm:ss, and the
                // filter selects orders placed at or after it.
                request.AddQueryParameter("filter[" + parameterCount.ToString() + "][value]", deltaTime.Value.ToString("s", CultureInfo.InvariantCulture));
                parameterCount += 1;
            }


            // Raise Before Event for processing different shop systems
            DynamicObject eventObject = new DynamicObject();
            // The event receives the request object itself, so handlers can add query parameters
            // before it is sent.
            eventObject.set_Prop("Request", request);
            eventObject.set_Prop("Params", sParams);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnectorShopware", "GetOrderList", "", eventObject);
            //end of raise event

            var response = shopwareClient.Execute(request);
            
            // A failed request returns false without a log entry.
            if (!response.IsSuccessful)
            {
                return false;
            }
            
            string sResponse = response.Content;

            try
            {
                ShopwareOrdersObject orders = JsonConvert.DeserializeObject<ShopwareOrdersObject>(sResponse, SerializeSettings);
                if (orders.success == false)
                {
                    return false;
                }
                // Orders are checked again after the shop's own filtering: negative status IDs are
                // skipped and, when states are configured, only listed states are kept.
                foreach (var order in orders.orders)
                {
                    // Import von Angeboten abschalten.
                    if (order.orderStatusId < 0) continue;

                    // Importfilter
                    if (shopOrderStateIDs.Length != 0 && !shopOrderStateIDs.Contains(order.orderStatusId.ToString())) continue;
                    // New IDs are appended to whatever the caller already passed in sOrderList.
                    if (string.IsNullOrEmpty(sOrderList))
                    {
                        sOrderList = order.id.ToString();
                    }
                    else
                    {
                        sOrderList = sOrderList + ";" + order.id.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // The log keeps at most the first 200 characters of the response.
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, 
                    $"Fehler Auftragsimport - {ex.Message} - {response.Content.Substring(0, Math.Min(200, response.Content.Length))}", null,
                    lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            return true;
        }

        /// <summary>
        ///  Aufträge holen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sParams"></param>
        /// <param name="lConnectorOrderID"></param>
        /// <returns></returns>
        public bool gbImportOrder(ClientInfo oClientInfo, string sParams, ref int lConnectorOrderID)
        {
            // Imports one shop order into the connector tables. It resolves or creates the
            // customer, stores the header with raw JSON, rebuilds all positions with product
            // matching, then sends the local state back through gbSetOrderStateOrder;
            // lConnectorOrderID receives the connector order's ID. Returns false for a failed
            // read, success false, an unmapped currency or a failed save of an existing order;
            // exceptions are logged and true is returned.
            bool bRetVal = true;
            var customerID = 0;
            var lProductID = 0;
            // sParams is "shopID;shopOrderID"; both parts are split before the try block, so text
            // without a semicolon throws to the caller.
            var lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            string sShopOrderID = sParams.Split(';')[1];

            try
            {
                var shopwareClient = goGetClient(oClientInfo, lShopID);
                ShopConnectorConfig scConfig = new ShopConnectorConfig();
                scConfig.bLoad(oClientInfo, lShopID);
                // Assignment field and attribute drive product matching for the positions; the
                // guest and customer settings drive customer handling.
                string field = scConfig.oMember.get_sProp("ProductAssignmentField", "");
                string attributeField = scConfig.oMember.get_sProp("ProductAssignmentAttribute", "");
                int guestModeConfig = scConfig.oMember.get_lProp("GuestCustomerUsage", 0);
                int iGuestUserID = scConfig.oMember.get_lProp("GuestCustomerID", 0);
                int iSOCustomerCreationConfig = scConfig.oMember.get_lProp("SalesOrderImportCustomerConfig", 0);

                // Now, fetch the order
                var request = new RestRequest("orders/" + sShopOrderID, Method.GET);
                request.AddHeader("Content-Type", "application/json; charset=utf-8");

                var response = shopwareClient.Execute(request);
                if (!response.IsSuccessful) { return false; }
                var sResponse = response.Content;
                ShopwareOrderObject order = JsonConvert.DeserializeObject<ShopwareOrderObject>(sResponse, SerializeSettings);
                // success false ends the import with false and no log entry.
                if (order.success == false) { return false; }


                bool bOrderAlreadyLoaded = false;
                var whereClause = $"ShopID={lShopID} and ShopOrderID={order.order.id}";
                // 0 when this shop order has not been imported into this shop before.
                lConnectorOrderID = DataMethods.glGetDBValue(oClientInfo, "ConnectorOrderID", "tdSCOrders", whereClause, 0);
                ShopConnectorOrder oSCOrder = new ShopConnectorOrder();
                // bOrderAlreadyLoaded becomes true when no connector order could be loaded, and it
                // is that value that selects the insert branch further down; a loaded order takes
                // the update branch.
                if (!oSCOrder.bLoad(oClientInfo, lConnectorOrderID)) 
                {
                    bOrderAlreadyLoaded = true;
                }


                // Ankommende Bestellung bereits vorhanden
                if (oSCOrder.oMember.get_lProp("OrderState", 0) >= DataTypeFunctions.glCInt(wfEnumOrderState.ProcessedCustomer))
                {
                    return bRetVal;
                }

                bool isB2B = false;
                var b2B = scConfig.oMember.get_lProp("B2CB2BDifferentiationConfig", 0);
                // B2B detection: setting 1 treats billing addresses with a company as business,
                // setting 2 those with a VAT ID; any other value treats every order as private.
                switch(b2B)
                {
                    case 1:
                        if (!string.IsNullOrEmpty(order.order.billing.Company))
                        {
                            isB2B = true;
                        }
                        break;
                    case 2:
                        if (!string.IsNullOrEmpty(order.order.billing.VatId))
                        {
                            isB2B = true;
                        }
                        break;
                }

                bool createCustomer = true;
                bool billinMatch = true;
                // Guest orders (AccountMode 1) follow GuestCustomerUsage: 1 books the order on the
                // fixed guest customer and sets iSOCustomerCreationConfig to -1 so the address
                // update below is skipped; 2 looks up a customer by shop customer ID, number or
                // e-mail and creates one if none is found; 0 and any other value create a new
                // customer. Other accounts are looked up and created when not found.
                if (order.order.customer.AccountMode == 1)
                {
                    switch (guestModeConfig)
                    {
                        case 0:
                            //new
                            createCustomer = true;
                            break;
                        case 1:
                            createCustomer = false;
                            customerID = iGuestUserID;
                            iSOCustomerCreationConfig = -1;
                            break;
                        case 2:
                            createCustomer = true;
                            //select existing customer by shopcustomer id or customer number or email
                            customerID = ShopConnectorTools.glCustomer(oClientInfo, lShopID, order.order.customerId.ToString(), 
                                order.order.customer.Number, order.order.customer.Email);
                            break;
                    }
                }
                else
                    customerID = ShopConnectorTools.glCustomer(oClientInfo, lShopID, order.order.customerId.ToString(), 
                        order.order.customer.Number, order.order.customer.Email);


                // The billing address is created first, and the new customer is created with its
                // ID.
                if (customerID == 0 && createCustomer)
                {
                    //create new address with billing
                    int iAdressAccountingID = mlCreateAddress(oClientInfo, lShopID, order.order, isB2B, AddressType.billing);
                    //create new customer                            
                    customerID = mlCreateCustomer(oClientInfo, lShopID, order.order, isB2B, iAdressAccountingID);
                    // CustomerState is set to "1" only on this creation path.
                    oSCOrder.oMember.set_Prop("CustomerState", "1");

                    //finalization
                    if (customerID == 0) { dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo,
                            $"Fehler Auftragsimport - Der Kunde konnte nicht angelegt werden ({order.order.customerId})", null,
                            lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError); }
                }
                
                //if user has changed any information, then new information will be saved to his account; update his information
                if (customerID > 0 && iSOCustomerCreationConfig == 0)
                {
                    // The customer's stored billing address is compared with the order only when
                    // SalesOrderImportCustomerConfig is 0; a mismatch updates that address and
                    // later sets PAState.
                    var addressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + customerID.ToString(), 0);
                    billinMatch = mbMatchAddress(oClientInfo, addressID, lShopID, order.order, isB2B, AddressType.billing);
                    if (billinMatch == false)
                    {
                        //update
                        mbUpdateAddress(oClientInfo, lShopID, addressID, order.order, isB2B, AddressType.billing);
                    }
                }

                // Uses the Equals of the address entities; the result sets SAState, and
                // gbCreateSalesOrder repeats the same comparison.
                bool isShippingAddressTheBillingAddress = order.order.billing.Equals(order.order.shipping);

                //Set the currencycode according to the mappings; If undefinested, return user exception
                var orderCurrency = order.order.currency;
                // The order currency must be mapped for this shop; without a mapping the import
                // stops with false before the order is saved, while a customer created above
                // remains.
                string shopCurrency = ShopConnectorTools.gsGetCurrency(oClientInfo, lShopID, orderCurrency);
                if (shopCurrency.bIsNullOrEmpty())
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler Auftragsimport - Währung nicht gemappt. ({orderCurrency})",
                       null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }                

                if (!isShippingAddressTheBillingAddress)
                {
                    oSCOrder.oMember.set_Prop("SAState", "1");
                }
                if (!billinMatch)
                {
                    oSCOrder.oMember.set_Prop("PAState", "1");
                }
                oSCOrder.oMember.set_Prop("ShopID", lShopID);
                oSCOrder.oMember.set_Prop("CustomerID", customerID);
                oSCOrder.oMember.set_Prop("CreationDate", order.order.orderTime);
                oSCOrder.oMember.set_Prop("UpdateDate", order.order.orderTime);
                oSCOrder.oMember.set_Prop("ShopOrderID", order.order.id);
                oSCOrder.oMember.set_Prop("ShopOrderNumber", order.order.number);
                oSCOrder.oMember.set_Prop("ShopCustomerID", order.order.customerId);
                oSCOrder.oMember.set_Prop("ShopState", order.order.orderStatusId);
                oSCOrder.oMember.set_Prop("CurrCode", shopCurrency);
                oSCOrder.oMember.set_Prop("GrandTotal", order.order.invoiceAmount);
                oSCOrder.oMember.set_Prop("ShopPaymentMethod", order.order.payment.name);
                oSCOrder.oMember.set_Prop("ShopShippingMethod", order.order.dispatch.name);
                oSCOrder.oMember.set_Prop("ShipmentCost", order.order.invoiceShipping);
                oSCOrder.oMember.set_Prop("ShipmentCostNet", order.order.invoiceShippingNet);
                oSCOrder.oMember.set_Prop("ShopCustomerComment", order.order.customerComment);
                // A guest account is stored as CustomerAccountMode 2, every other account as 1.
                if (order.order.customer.AccountMode == 1)
                {
                    oSCOrder.oMember.set_Prop("CustomerAccountMode", 2);
                }
                else
                {
                    oSCOrder.oMember.set_Prop("CustomerAccountMode", 1);
                }
                // The complete order JSON is kept in Data.
                oSCOrder.oMember.set_Prop("Data", sResponse);

                //if this order is a new order, create a new entry
                //or else edit an existing order entry
                if (bOrderAlreadyLoaded)
                {
                    // A new order is inserted in state WaitForProcessing; an existing one is saved
                    // in state Updated, and a failed save ends the import with false.
                    oSCOrder.oMember.set_Prop("OrderState", wfEnumOrderState.WaitForProcessing);
                    oSCOrder.bInsert(oClientInfo);
                }
                else
                {
                    oSCOrder.oMember.set_Prop("OrderState", wfEnumOrderState.Updated);
                    if (!oSCOrder.bSave(oClientInfo)) return false;
                }
             
                
                
                // Read after insert or save so positions and the caller use the connector order's
                // own key.
                lConnectorOrderID = oSCOrder.oMember.get_lProp("ConnectorOrderID", 0);

                // All positions are deleted and rebuilt on every import, so a re-imported order
                // reflects the shop's current positions.
                oSCOrder.bDeleteOrderPositions(oClientInfo);
                var iPosNumber = 0;
                int matchtype = 0;

                foreach (ShopwareOrderPos position in order.order.positions)
                {
                    iPosNumber = iPosNumber + 1;
                    
                    // Looks up the local product by shop article ID, detail ID and article number
                    // through the existing product mappings.
                    lProductID = ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, position.articleId.ToString(), position.articleDetailId.ToString(), position.articleNumber);

                    // Unmatched positions are matched by the configured assignment field and a
                    // mapping row is created, so the next import finds the product directly.
                    if (lProductID == 0)
                    {
                        //Unterprodukt anhängen
                        ShopConnectorProduct spProduct = new dorrador.FrontendApp.ShopConnector.ShopConnectorProduct();                        
                        if (field.Equals("ProductNumber"))
                        {
                           
                            // ProductNumber mode: the article number must equal a local
                            // ProductNumber. Before the new mapping is inserted, the "ImportOrder"
                            // before event receives it and may change it.
                            lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber = " + position.articleNumber.gs2Sql(), 0);
                            
                            if (lProductID != 0)
                            {
                                spProduct.oMember.set_Prop("ProductID", lProductID);
                                spProduct.oMember.set_Prop("ShopID", lShopID);
                                spProduct.oMember.set_Prop("ShopProductID", position.articleId);
                                spProduct.oMember.set_Prop("ShopVariantID", position.articleDetailId);
                                spProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                matchtype = 1;
                                DynamicObject eventObject = new DynamicObject();
                                eventObject.set_Prop("ShopInterfaceProduct", spProduct);
                                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnectorShopware", "ImportOrder", "", eventObject);
                                if (!spProduct.bInsert(oClientInfo)) throw new Exception($"Fehler beim Anlegen des Produkts in der Datenbank. SKU({position.articleNumber})");
                            }
                            else
                            {
                                ShopConnectorGeneral.CreateLogEntry
                                    (
                                        oClientInfo,
                                        $"Fehler Bestellimport ({position.articleNumber}) - Matching über ProductNumber nicht möglich.", null,
                                        lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation
                                    );
                            }
                        }
                        else if (field.Equals("Attribute"))
                        {
                            if (string.IsNullOrEmpty(attributeField))
                            {
                                ShopConnectorGeneral.CreateLogEntry
                                    (
                                        oClientInfo,
                                        $"Fehler Bestellimport ({position.articleNumber}) - Matching über Attribut nicht möglich, da kein Attribut anegegben ist.", null,
                                        lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                                    );
                            }
                            else
                            {
                                // Attribute mode: the local product whose attribute column holds
                                // the shop article ID is used.
                                lProductID = DataMethods.glGetDBValue(oClientInfo, "RecordID", "tdAttributeValues", $"ATTR_{attributeField} = {position.articleId} AND EntityID=2000", 0);
                                if (lProductID != 0)
                                {
                                    spProduct.oMember.set_Prop("ProductID", lProductID);
                                    spProduct.oMember.set_Prop("ShopID", lShopID);
                                    spProduct.oMember.set_Prop("ShopProductID", position.articleId.ToString());
                                    spProduct.oMember.set_Prop("ShopVariantID", position.articleDetailId.ToString());
                                    spProduct.oMember.set_Prop("SyncDate", DateTime.Now);
                                    matchtype = 2;
                                    if (!spProduct.bInsert(oClientInfo)) throw new Exception($"Fehler beim Anlegen des Produkts in der Datenbank. SKU ({position.articleNumber})");
                                }
                            }
                        }
                    }
                   
                    // A position row is stored whether or not a product was matched; its text
                    // combines article name and number.
                    ShopConnectorOrderPosition oSCOrderPos = new ShopConnectorOrderPosition();
                    oSCOrderPos.oMember.set_Prop("ShopID", lShopID);
                    oSCOrderPos.oMember.set_Prop("ConnectorOrderID", oSCOrder.oMember.get_lProp("ConnectorOrderID", 0));
                    oSCOrderPos.oMember.set_Prop("PositionNumber", iPosNumber);
                    oSCOrderPos.oMember.set_Prop("ShopProductID", position.articleId);
                    oSCOrderPos.oMember.set_Prop("ShopVariantID", position.articleDetailId);
                    oSCOrderPos.oMember.set_Prop("PositionQuantity", position.quantity);
                    oSCOrderPos.oMember.set_Prop("PositionUnitPrice", position.price);
                    oSCOrderPos.oMember.set_Prop("ShopPosText", $"{position.articleName} ({position.articleNumber})");
                    oSCOrderPos.oMember.set_Prop("PositionDiscount", null);
                    //matchtype; 1 = product number; 2 = attribute
                    oSCOrderPos.oMember.set_Prop("PosMatchType", matchtype);
                    oSCOrderPos.oMember.set_Prop("ShopProductNumber", position.articleNumber);

                    // A failed position insert is logged and the remaining positions are still
                    // processed.
                    if (!oSCOrderPos.bInsert(oClientInfo))
                    { 
                        ShopConnectorGeneral.CreateLogEntry
                               (
                                   oClientInfo,
                                   $"Fehler Auftragsimport - Position konnte nicht eingefügt werden. ({position.articleNumber})", null,
                                   lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError
                               );
                    }
                }

                // The new local state (WaitForProcessing or Updated) is pushed to the shop through
                // its state mapping; a failure there is logged by that method and does not change
                // this result.
                DynamicObject oDynObject = new DynamicObject();
                oDynObject.set_Prop("ShopID", oSCOrder.oMember.get_lProp("ShopID", 0));
                oDynObject.set_Prop("ShopOrderID", oSCOrder.oMember.get_sProp("ShopOrderID", ""));
                oDynObject.set_Prop("OrderStateID", oSCOrder.oMember.get_lProp("OrderState", 0));
                gbSetOrderStateOrder(oClientInfo, oDynObject);
            }
            catch (Exception exc)
            {
                // Exceptions are logged with the shop order ID, and bRetVal, still true, is
                // returned.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler Auftragsimport (OrderID: {sShopOrderID}) - ", exc, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return bRetVal;

        }

        /// <summary>
        /// Anlegen der einzelnen Aufträge.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConnectorOrderID"></param>
        /// <returns></returns>
        public bool gbCreateSalesOrder(ClientInfo oClientInfo, int lConnectorOrderID)
        {
            // Turns an imported connector order into a sales order. The order is read again from
            // the shop, B2B is derived as in gbImportOrder, and binitSalesOrder builds the basic
            // sales order. The billing address is copied onto the header in some configurations, a
            // delivery address is added when billing and shipping differ, and the order is saved.
            // Returns false when connector order, shop order or basic sales order cannot be
            // obtained.
            ShopConnectorOrder oConnectorOrder = new ShopConnectorOrder();
            if (!oConnectorOrder.bLoad(oClientInfo, lConnectorOrderID))
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Bestelldaten konnten nicht geladen werden."));
                return false;
            }

            int iShopID = oConnectorOrder.oMember.get_lProp("ShopID", 0);

            dorrador.FrontendApp.ShopConnector.ShopConnectorConfig scConfig = new dorrador.FrontendApp.ShopConnector.ShopConnectorConfig();
            scConfig.bLoad(oClientInfo, iShopID);
            
            bool isB2B = false;
            var b2B = scConfig.oMember.get_lProp("B2CB2BDifferentiationConfig", 0);

            int iSOCustomerCreationConfig = scConfig.oMember.get_lProp("SalesOrderImportCustomerConfig", 0);            
            var guestModeConfig = scConfig.oMember.get_lProp("GuestCustomerUsage", 0);

            // Now, fetch the order
            var request = new RestRequest("orders/" + oConnectorOrder.oMember.get_sProp("ShopOrderID", ""), Method.GET);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            // The shop order ID stored during import addresses the shop order here.
            var shopwareClient = goGetClient(oClientInfo, iShopID);

            var response = shopwareClient.Execute(request);
            if (!response.IsSuccessful) { return false; }
            var sResponse = response.Content;
            ShopwareOrderObject order = JsonConvert.DeserializeObject<ShopwareOrderObject>(sResponse, SerializeSettings);
            if (order.success == false) { return false; }

            switch (b2B)
            {
                case 1:
                    if (!string.IsNullOrEmpty(order.order.billing.Company))
                    {
                        isB2B = true;
                    }
                    break;
                case 2:
                    if (!string.IsNullOrEmpty(order.order.billing.VatId))
                    {
                        isB2B = true;
                    }
                    break;
            }
            
            // Set only in memory on the connector order that binitSalesOrder receives; it is not
            // saved here.
            oConnectorOrder.oMember.set_Prop("ShipmentCostNet", order.order.invoiceShippingNet);

            //create basic sales order
            SalesOrder oSalesOrder = ShopConnectorSalesOrder.binitSalesOrder(oClientInfo, oConnectorOrder);
            // A null sales order from binitSalesOrder ends the method with false.
            if (oSalesOrder == null) return false;

            // Setzen der Shopparameter
            oSalesOrder.oMember.set_Prop("VATNumber", order.order.billing.VatId);

            bool isShippingAddressTheBillingAddress = order.order.billing.Equals(order.order.shipping);

            // Both are cases in which gbImportOrder does not update the customer's stored address
            // from the order (SalesOrderImportCustomerConfig 1, or a guest order on the fixed
            // guest customer), so the header takes name, street, postal code, city and country
            // from the order's billing address.
            if (iSOCustomerCreationConfig == 1 || (order.order.customer.AccountMode == 1 && guestModeConfig == 1))
            {
                var oEntityAddressAccounting = moMapAddress(oClientInfo, iShopID, order.order, isB2B, AddressType.billing);
                oEntityAddressAccounting = dorrador.FrontendApp.ShopConnector.ShopConnectorTools.goFormatAddress(oClientInfo, iShopID, oEntityAddressAccounting, isB2B);

                oSalesOrder.oMember.set_Prop("Name1", oEntityAddressAccounting.get_sProp("Name1", ""));
                oSalesOrder.oMember.set_Prop("Name2", oEntityAddressAccounting.get_sProp("Name2", ""));
                oSalesOrder.oMember.set_Prop("Street", oEntityAddressAccounting.get_sProp("Street", ""));
                oSalesOrder.oMember.set_Prop("PostalCode", oEntityAddressAccounting.get_sProp("PostalCode", ""));
                oSalesOrder.oMember.set_Prop("City", oEntityAddressAccounting.get_sProp("City", ""));
                oSalesOrder.oMember.set_Prop("Country", oEntityAddressAccounting.get_sProp("Country", ""));
            }

            //order complete: create delivery address if different
            DynamicObject oDeliveryAddress = moMapAddress(oClientInfo, iShopID, order.order, isB2B, AddressType.delivery);
            // Business formatting of the delivery address is decided from the shipping address,
            // independently of the billing-based isB2B.
            bool bBusiness = false;
            switch (b2B)
            {
                case 1:
                    if (!string.IsNullOrEmpty(order.order.shipping.Company))
                    {
                        bBusiness = true;
                    }
                    break;
                case 2:
                    if (!string.IsNullOrEmpty(order.order.shipping.VatId))
                    {
                        bBusiness = true;
                    }
                    break;
            }
            oDeliveryAddress = dorrador.FrontendApp.ShopConnector.ShopConnectorTools.goFormatAddress(oClientInfo, iShopID, oDeliveryAddress, bBusiness);
            
            // Bei Abweichung einen abweichenden Lieferanschrift auslösen.
            if (!isShippingAddressTheBillingAddress)
            {
                // Handlers of this event can change the delivery address object before its values
                // are copied into the sales order.
                dorrador.Sys.Tools.DynamicObject oEventObject = new dorrador.Sys.Tools.DynamicObject();
                oEventObject.set_Prop("DeliveryAddress", oDeliveryAddress);
                oEventObject.set_Prop("Order", oConnectorOrder);
                oEventObject.set_Prop("ShopwareOrder", order);
                oEventObject.set_Prop("IsB2B", isB2B);

                dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopwareConnector", "CreateSalesOrderSetDeliveryAddress", "", oEventObject);

                dorrador.TalsaLor.Sales.Orders.SalesOrderMethods.gbSetDeliveryAddress(oClientInfo, ref oSalesOrder,
                oDeliveryAddress.get_sProp("Name1", ""),
                oDeliveryAddress.get_sProp("Name2", ""),
                oDeliveryAddress.get_sProp("Street", ""),
                null,
                oDeliveryAddress.get_sProp("PostalCode", ""),
                oDeliveryAddress.get_sProp("City", ""),
                oDeliveryAddress.get_sProp("Country", ""));
            }

            // Save the SalesOrder and finish!
            SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);

            return true;
        }

        /// <summary>
        /// Orderstatus-Rückgabe Auftrag-> no mapping
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public bool gbSetOrderStateOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            // Sends a local order state to the shop and records it locally. The local state ID is
            // translated through ShopConnectorOrderState; an empty translation skips the shop
            // request, but the local OrderState is still saved once the connector order has
            // loaded. Returns false when loading, the shop request or the final save fails.
            int lShopID = oParams.get_lProp("ShopID", 0);
            // The shop order ID is read as an integer and used both in the database lookups and in
            // the request path.
            int lShopOrderID = oParams.get_lProp("ShopOrderID", 0);
            int lOrderStateID = oParams.get_lProp("OrderStateID", 0);
    
            string shopOrderNumber = DataMethods.gsGetDBValue(oClientInfo, "ShopOrderNumber", "tdSCOrders",
                $"ShopOrderID = {lShopOrderID} AND ShopID = {lShopID}", "");
            int lConnectorOrderID = DataMethods.glGetDBValue(oClientInfo, "ConnectorOrderID", "tdSCOrders",
                $"ShopOrderID = {lShopOrderID} AND ShopID = {lShopID}", 0);

            string strShopOrderState = ShopConnectorOrderState.sGetOrderState(oClientInfo, lShopID, lOrderStateID);

            ShopConnectorOrder scConnectorOrder = new ShopConnectorOrder();
            if (!scConnectorOrder.bLoad(oClientInfo, lConnectorOrderID))
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Setzen des Bestellstatus ({shopOrderNumber}). Connector-Order konnte nicht aus der Datenbank geladen werden.",
                    null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }

            

            if (strShopOrderState != "")
            {
                //Perform PUT request with ID of order and the new status.
                var jsonData = JObject.FromObject(new { id = lShopOrderID, orderStatusId = strShopOrderState });
                var shopwareClient = goGetClient(oClientInfo, lShopID);
                var request = new RestRequest("orders/" +lShopOrderID, Method.PUT);
                request.AddHeader("Content-Type", "application/json; charset=utf-8");
                request.AddParameter("text/json", jsonData.ToString(), ParameterType.RequestBody);
                var productResponse = shopwareClient.Execute(request);

                if (!productResponse.IsSuccessful)
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Übertragen des Bestellstatus ({shopOrderNumber})", null, 
                        lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return false;
                }                
                //Set new STATE
                scConnectorOrder.oMember.set_Prop("ShopState", strShopOrderState);
                // A failed save after a successful shop update is only logged; the second save
                // below still runs and decides the result.
                if(!scConnectorOrder.bSave(oClientInfo))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Speichern des Bestellstatus ({shopOrderNumber}) in die Datenbank.", null, 
                        lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
            }

            //global save for local datacache
            scConnectorOrder.oMember.set_Prop("OrderState", lOrderStateID);
            if (!scConnectorOrder.bSave(oClientInfo))
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Speichern des Bestellstatus ({shopOrderNumber}) in die Datenbank.", null, 
                    lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }
        /// <summary>
        /// für die Version 2.2 obsolete
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public bool gbInvoiceOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            return true;
        }
        /// <summary>
        /// für die Version 2.2 obsolete
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        public bool gbShipOrder(ClientInfo oClientInfo, DynamicObject oParams)
        {
            return true;
        }
        #region CustomerAdress Management

        /// <summary>
        /// sParams is "shopID;addressID"; the address is deleted in the shop only, with a log entry
        /// and false when the shop rejects it.
        /// </summary>
        public bool gbDeleteAddress(ClientInfo oClientInfo, string sParams)
        {
            int lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            int id = DataTypeFunctions.glCInt(sParams.Split(';')[1]);

            var shopwareClient = goGetClient(oClientInfo, lShopID);
            var request = new RestRequest("addresses/" + id.ToString(), Method.DELETE);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            var customerResponse = shopwareClient.Execute(request);
            if (!customerResponse.IsSuccessful)
            {
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Löschen der Adresse(" + id.ToString() + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// sParams is "shopID;id", where id is placed in the customers request path; only the shop
        /// record is deleted.
        /// </summary>
        public bool gbDeleteCustomer(ClientInfo oClientInfo, string sParams)
        {
            int lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            int id = DataTypeFunctions.glCInt(sParams.Split(';')[1]);

            var shopwareClient = goGetClient(oClientInfo, lShopID);
            var request = new RestRequest("customers/" + id.ToString(), Method.DELETE);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            var customerResponse = shopwareClient.Execute(request);
            if (!customerResponse.IsSuccessful)
            {
                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Löschen des Katalogs (" + id.ToString() + ")", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return false;
            }
            return true;


        }

        #endregion
        #region CustomerData Management

        /// <summary>
        /// Kundendaten zum Shop übertragen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sParams"></param>
        /// <returns></returns>
        public int glExportCustomer(ClientInfo oClientInfo, string sParams)
        {
            // Exports one local web-shop customer and returns the shop customer ID, or 0 on
            // failure. sParams is "shopID;customerID;update". A mapped customer is sent again with
            // PUT only when update is set, but its mapped ID is returned either way; an unmapped
            // customer is created with POST and the new ID stored in the mapping.
            int lShopID = 0;
            int retVal = 0;
            int customerID = 0;

            string customerNumber = string.Empty;
            try
            {
                // Userparameter auslesen
                lShopID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
                customerID = DataTypeFunctions.glCInt(sParams.Split(';')[1]);
                bool update = DataTypeFunctions.gbCBool(sParams.Split(';')[2]);

                Recordset rsShopCustomer = null;
                string sFromClause = string.Empty;
                string sWhereClause = string.Empty;
                string sSelectFieldList = string.Empty;

                // The INNER JOIN requires a web-shop customer row; address and stored password are
                // optional.
                sFromClause = " tdCustomers cu "
                                  + " INNER JOIN tdWebshopCustomers wsc ON wsc.CustomerID=cu.CustomerID "
                                  + " LEFT JOIN tdAddresses adr ON cu.AddressID=adr.AddressID "
                                  + " LEFT JOIN tdWebshopCustomerPassword wscp ON wscp.CustomerID=wsc.CustomerID ";

                sWhereClause = DataTools.gsClauseAnd(sWhereClause, "cu.CustomerID=" + customerID.ToString());
                sSelectFieldList = " cu.CustomerNumber, cu.DiscountListID, adr.Name1, adr.Name2, adr.EMail, adr.City, wsc.WebEmail, wscp.CustomerPWD";

                rsShopCustomer = DataMethods.grsGetDBRecordset(oClientInfo,
                    fieldList: sSelectFieldList, tableName: sFromClause, whereClause: sWhereClause);

                if (rsShopCustomer.EOF) throw new Exception("Fehler beim Lesen der Kundendaten aus der Datenbank.");


                customerNumber = rsShopCustomer["CustomerNumber"].sValue;
                string plainPass;
                // A stored password is decrypted with XmlFunctions.gsXMLDecrypt and sent in that
                // form as the customer's password.
                if (rsShopCustomer["CustomerPWD"].sValue == string.Empty)
                {
                        plainPass = // empty PASSWORD forces the shop to change it.
                            string.Empty;
                }else
                plainPass =
                    XmlFunctions.gsXMLDecrypt(rsShopCustomer["CustomerPWD"].sValue,
                        "<PASSWORD_ENCRYPTION_KEY>");

                string webMail;
                // The web e-mail is preferred; without one the address e-mail is used.
                if (rsShopCustomer["WebEmail"].sValue == string.Empty)
                        webMail = rsShopCustomer["Email"].sValue;
                        else webMail = rsShopCustomer["WebEmail"].sValue;

                // The local Name2 becomes the first name and Name1 the last name; an empty first
                // name is replaced by the city below.
                var dorradorCustomer = new Entities.BelveBex.Shopware.RestClient.Entities.Customer.Customer
                {
                    Firstname = rsShopCustomer["Name2"].sValue,
                    Lastname = rsShopCustomer["Name1"].sValue,                                       
                    Email = webMail,
                    Password = plainPass,
                    Number = customerNumber
                };
                if (dorradorCustomer.Firstname == string.Empty) dorradorCustomer.Firstname = rsShopCustomer["City"].sValue;

                var shopwareClient = goGetClient(oClientInfo, lShopID);
                ShopConnectorCustomer oConnectorCustomer = new ShopConnectorCustomer();
                // A mapping row for this shop and customer means the customer already exists in
                // the shop.
                if (oConnectorCustomer.bLoad(oClientInfo, lShopID, customerID.ToString()))
                {
                    // Customer already registered
                    if (update) // only update if update is configured in the profile
                    {
                        dorradorCustomer.Id = oConnectorCustomer.oMember.get_lProp("ShopCustomerID", 0);

                        var customerRequest = new RestRequest("customers/" + 
                            oConnectorCustomer.oMember.get_lProp("ShopCustomerID", 0).ToString(), Method.PUT);
                        customerRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                        customerRequest.AddParameter("text/json", Entities.BelveBex.Shopware.RestClient.Entities.Customer.Serialize.ToJson(dorradorCustomer),
                            ParameterType.RequestBody);

                        var customerResponse = shopwareClient.Execute(customerRequest);

                        if (!customerResponse.IsSuccessful)
                        {
                            dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Übertragen des Kunden ({dorradorCustomer.Number})", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                            return 0;
                        }

                        oConnectorCustomer.oMember.set_Prop("SyncDate", DateTime.Now);

                        if (!oConnectorCustomer.bSave(oClientInfo)) throw new Exception("Fehler beim Aktualisieren der Kundendaten in der Datenbank.");
                    }
                    // The mapped ID is returned even when no update was sent.
                    retVal = oConnectorCustomer.oMember.get_lProp("ShopCustomerID", 0);

                } 
                else
                {                   
                    var customerRequest = new RestRequest("customers", Method.POST);
                    customerRequest.AddHeader("Content-Type", "application/json; charset=utf-8");
                    customerRequest.AddParameter("text/json", Entities.BelveBex.Shopware.RestClient.Entities.Customer.Serialize.ToJson(dorradorCustomer),
                        ParameterType.RequestBody);
                    var customerResponse = shopwareClient.Execute(customerRequest);
                    
                    // A rejected POST writes no log entry and returns 0 through retVal.
                    if (customerResponse.IsSuccessful)
                    {                       
                        ShopwareResponse<ShopwareResultObject> response = JsonConvert.DeserializeObject<ShopwareResponse<ShopwareResultObject>>(customerResponse.Content);

                        // A false success flag logs the message from data and returns 0.
                        if (Convert.ToBoolean(response.success))
                        {
                            retVal = response.data.id;

                            if (retVal == 0) throw new Exception("Fehler beim Anlegen der Kundendaten im Shop.");

                            oConnectorCustomer.oMember.set_Prop("ShopID", lShopID);
                            oConnectorCustomer.oMember.set_Prop("CustomerID", customerID);
                            oConnectorCustomer.oMember.set_Prop("ShopCustomerID", DataTypeFunctions.gsCStr(retVal));

                            // On this path the sync date is stored as SQL date text, while the
                            // update path stores a DateTime.
                            oConnectorCustomer.oMember.set_Prop("SyncDate", DataTools.gsDateTime2Sql(DateTime.Now));

                            if (!(oConnectorCustomer.bInsert(oClientInfo))) throw new Exception("Fehler beim Anlegen der Kundendaten in der Datenbank.");
                        }
                        else
                        {
                            dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, $"Fehler beim Übertragen des Kunden ({dorradorCustomer.Number}) {response.data.message}", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                            return 0;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, including a missing customer row, is logged with customer number
                // and ID and reported as 0.
                string sMessage;
                sMessage = string.Concat("Fehler beim Export der Kundendaten. Kundennummer=", customerNumber, " CustomerID=", customerID.ToString());

                dorrador.FrontendApp.ShopConnector.ShopConnectorGeneral.CreateLogEntry(oClientInfo, sMessage, exc, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return 0;
            }

            return retVal;

        }

        /// <summary>
        /// Anlegen eines neuen Kunden aus einer Shopbestellung.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lShopID"></param>        
        /// <param name="oOrder"></param>
        /// <param name="bIsB2B"></param>
        /// <param name="lBillingAddressID"></param>
        /// <returns></returns>
        public int mlCreateCustomer(ClientInfo oClientInfo, int lShopID, ShopwareOrder oOrder, bool bIsB2B, int lBillingAddressID)
        {
            // Creates a local customer for a shop order from the mapped billing address, linked to
            // the given billing address ID. Before and after events surround glCreateCustomer:
            // before handlers can change the mapped values, after handlers receive the new
            // customer ID. The country passed separately is the billing ISO code as sent by the
            // shop, not the mapped country.
            int shopCustomerId = oOrder.customerId;
            string customerCountry = oOrder.billing.Country.Iso;

            DynamicObject moValues = moMapAddress(oClientInfo, lShopID, oOrder, bIsB2B, AddressType.billing);

            DynamicObject oEventObject = new DynamicObject();
            oEventObject.set_Prop("Values", moValues);
            oEventObject.set_Prop("Order", oOrder);
            oEventObject.set_Prop("ShopID", lShopID);
            oEventObject.set_Prop("IsB2B", bIsB2B);
            oEventObject.set_Prop("BillingAddress", lBillingAddressID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopwareConnector", "CreateCustomer", "", oEventObject);

            int lRetVal = ShopConnectorTools.glCreateCustomer(oClientInfo, lShopID, shopCustomerId.ToString(), customerCountry, moValues, bIsB2B, lBillingAddressID);

            oEventObject.set_Prop("CustomerID", lRetVal);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ShopwareConnector", "CreateCustomer", "", oEventObject);
            return lRetVal;
        }

        /// <summary>
        /// Passende Adresse zu dem ShopKunden erstellen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lShopID"></param>
        /// <param name="oOrder"></param>
        /// <param name="bIsB2B"></param>
        /// <param name="enumAddressType"></param>
        /// <returns></returns>
        public int mlCreateAddress(ClientInfo oClientInfo, int lShopID, ShopwareOrder oOrder, bool bIsB2B, AddressType enumAddressType)
        {
            // Creates a local address from the billing or shipping part of a shop order and
            // returns its ID. The shop's own address ID is passed along, before and after events
            // surround the creation, and for billing addresses a birthday is stored when the
            // general property SC_OrderImport_BirthdayAttributeID names an attribute.
            DynamicObject orderAdress = moMapAddress(oClientInfo, lShopID, oOrder, bIsB2B, enumAddressType);

            string shopOrderAddressID = null;
            if(enumAddressType == AddressType.billing)
            {
                shopOrderAddressID = oOrder.billing.Id.ToString();
                
            }
            else
            {
                shopOrderAddressID = oOrder.shipping.Id.ToString();                
            }

            DynamicObject oEventObject = new DynamicObject();
            oEventObject.set_Prop("Values", orderAdress);
            oEventObject.set_Prop("Order", oOrder);
            oEventObject.set_Prop("ShopID", lShopID);
            oEventObject.set_Prop("IsB2B", bIsB2B);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopwareConnector", "CreateAddress", "", oEventObject);


            int lRetVal = ShopConnectorTools.glCreateAddress(oClientInfo, lShopID, shopOrderAddressID, orderAdress, bIsB2B, 0);

            oEventObject.set_Prop("AddressID", lRetVal);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ShopwareConnector", "CreateAddress", "", oEventObject);

            var sAttributeBirthday = dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(
                oClientInfo, "SC_OrderImport_BirthdayAttributeID");
            if (!sAttributeBirthday.bIsNullOrEmpty() && enumAddressType == AddressType.billing)
            {
                bSetBirthday(oClientInfo, sAttributeBirthday, lRetVal, orderAdress.get_sProp("Birthday", ""), enumAddressType);
            }

            return lRetVal;
        }

        /// <summary>
        /// Stores the birthday text in column Attr_&lt;attribute&gt; of the address's attribute row
        /// (EntityID 1000), updating an existing row or inserting a new one. Nothing is written for
        /// non-billing addresses or when attribute name or birthday is empty; the method returns
        /// true whenever it completes.
        /// </summary>
        public bool bSetBirthday(ClientInfo oClientInfo, string sAttributeBirthday, int lAddressID, string sBirthday, AddressType enumAddressType)
         {
             if (enumAddressType == AddressType.billing)
             {
                if ((sAttributeBirthday.Length > 0) && (sBirthday.Length > 0))
                {
                     // Attribute für Adressen editieren:
                    if (DataMethods.gbDBExists(oClientInfo, "*", "tdAttributeValues", $"RecordID={lAddressID} AND EntityID=1000"))
                        {
                           DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", $"Attr_{sAttributeBirthday}={DataTools.gsStr2Sql(sBirthday)}", 
                               $"RecordID={lAddressID} AND EntityID=1000");                 
                        }
                        else
                        {                                                                          
                            string strZuweisungsFelder = "";
                            string strZuweisungsWerte = "";                                                       
                            dorrador.Sys.Tools.DynamicObject values = new dorrador.Sys.Tools.DynamicObject();
                            values.set_Prop("RecordID", lAddressID);
                            values.set_Prop($"Attr_{sAttributeBirthday}", sBirthday);
                            values.set_Prop("EntityID", "1000");

                            // The 1=2 condition returns no rows, only the column structure that
                            // gbBuildInsertExpression uses to build field list and values.
                            Recordset ds = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "1=2");
                            dorrador.Sys.Data.DynamicObjectTools.gbBuildInsertExpression(oClientInfo, values, ds, "", ref strZuweisungsFelder, ref strZuweisungsWerte);
                            string expression = "INSERT INTO tdAttributeValues(" + strZuweisungsFelder
                                    + ") VALUES(" + strZuweisungsWerte + ")";

                            DataMethods2.glDBExecute(oClientInfo, expression);                            
                        }
                    }
                }
            return true;
        }

        /// <summary>
        /// Vergleicht die gespeicherte Adresse mit der Adresse der Bestellung.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lAddressID"></param>
        /// <param name="lShopID"></param>        
        /// <param name="oOrder"></param>
        /// <param name="bIsB2B"></param>
        /// <param name="enumAddressType"></param>
        /// <returns></returns>
        public bool mbMatchAddress(ClientInfo oClientInfo, int lAddressID, int lShopID, ShopwareOrder oOrder, bool bIsB2B, AddressType enumAddressType)
        {
            // Decides whether the stored address matches the order by comparing its Name1 column
            // with the order's FirstName value only; street, city and the other parts do not
            // affect the result.
            DynamicObject moValues = moMapAddress(oClientInfo, lShopID, oOrder, bIsB2B, enumAddressType);

            //Anrede noch ignorieren
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID.ToString());
            return (rs.get_Fields("Name1").Equals(moValues.get_sProp("FirstName", "")));
        }

        /// <summary>
        /// Updates a stored address with the mapped order address between before and after events;
        /// before handlers can change the values, and the update's result is returned.
        /// </summary>
        public bool mbUpdateAddress(ClientInfo oClientInfo, int lShopID, int lAddressID, ShopwareOrder oOrder, bool bIsB2B, AddressType enumAddresType)
        {
            DynamicObject addressValues = moMapAddress(oClientInfo, lShopID, oOrder, bIsB2B, enumAddresType);            

            DynamicObject oEventObject = new DynamicObject();
            oEventObject.set_Prop("Values", addressValues);
            oEventObject.set_Prop("Order", oOrder);
            oEventObject.set_Prop("ShopID", lShopID);
            oEventObject.set_Prop("IsB2B", bIsB2B);
            oEventObject.set_Prop("AddressID", lAddressID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopwareConnector", "UpdateAddress", "", oEventObject);

            bool bUpdated = ShopConnectorTools.gbUpdateAddress(oClientInfo, lShopID, lAddressID, addressValues, bIsB2B);

            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ShopwareConnector", "UpdateAddress", "", oEventObject);
            return bUpdated;
        }

        /// <summary>
        /// Maps the billing or shipping part of a shop order into the keys the address tools read:
        /// FirstName, LastName, EMail, Street, Country, PostalCode, AddrTitle, City, PhoneNr,
        /// Company, ShopAddressID, EUVATNumber and Birthday. E-mail and birthday come from the
        /// customer, not the address, and EUVATNumber is only filled for billing.
        /// </summary>
        protected DynamicObject moMapAddress (ClientInfo oClientInfo, int lShopID, ShopwareOrder oOrder, bool bIsB2B, AddressType enumAddressType)
        {

            string email = oOrder.customer.Email;
            string name1 = "";
            string name2 = "";
            string company = "";
            string street = "";
            string country = "";
            string postalCode = "";
            string city = "";
            string suffix = "";
            string housenumber = "";
            string phoneNumber = "";
            string title = "";
            string salutation = "";
            string shopAdressID = "";
            string eUVATNumber = "";
            string birthday = "";
            birthday = oOrder.customer.Birthday.ToString();

            if(enumAddressType == AddressType.billing)
            {
                company = oOrder.billing.Company;
                name1 = oOrder.billing.Firstname;
                name2 = oOrder.billing.Lastname;
                street = oOrder.billing.Street;                    
                // The ISO code is translated through tdSCShopCountries; without a mapping the code
                // itself is kept. Example: "AT" with a mapping row yields that row's CountryID,
                // without one "AT".
                string strRMLandenExport = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdSCShopCountries", 
                    $"ShopID={lShopID} AND ShopValue={DataTools.gsStr2Sql(oOrder.billing.Country.Iso)}");
                if (strRMLandenExport.Length > 0)
                {
                    country = strRMLandenExport;
                }
                else
                {
                    country = oOrder.billing.Country.Iso;
                }
                postalCode = oOrder.billing.Zipcode;
                city = oOrder.billing.City;               
                title = oOrder.billing.Title;
                phoneNumber = oOrder.billing.Phone;
                salutation = oOrder.billing.Salutation;
                shopAdressID = oOrder.billing.Id.ToString();
                eUVATNumber = oOrder.billing.VatId;                    
            }
            else if(enumAddressType == AddressType.delivery)
            {
                company = oOrder.shipping.Company;
                name1 = oOrder.shipping.Firstname;
                name2 = oOrder.shipping.Lastname;
                street = oOrder.shipping.Street;                 
                string strRMLandenExport = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdSCShopCountries", 
                    $"ShopID={lShopID} AND ShopValue={DataTools.gsStr2Sql(oOrder.shipping.Country.Iso)}");
                if (strRMLandenExport.Length > 0)
                {
                    country = strRMLandenExport;
                }
                else
                {
                    country = oOrder.shipping.Country.Iso;
                }
                postalCode = oOrder.shipping.Zipcode;
                city = oOrder.shipping.City;
                title = oOrder.shipping.Title;
                phoneNumber = oOrder.shipping.Phone;
                salutation = oOrder.shipping.Salutation;

                shopAdressID = oOrder.shipping.Id.ToString();
            }

            // The salutation text is replaced by the AddressTitleID mapped for this shop.
            salutation = DataMethods.gsGetDBValue(oClientInfo, "AddressTitleID", "tdSCAddressTitles", $"ShopID={lShopID} and ShopValue={salutation.gs2Sql()}");
        
            DynamicObject moValues = new DynamicObject();
            moValues.set_Prop("FirstName", name1);
            moValues.set_Prop("LastName", name2);
            moValues.set_Prop("EMail", email);
            moValues.set_Prop("Street", street);
            moValues.set_Prop("Country", country);
            moValues.set_Prop("PostalCode", postalCode);            
            moValues.set_Prop("AddrTitle", salutation);
            moValues.set_Prop("City", city);
            moValues.set_Prop("PhoneNr", phoneNumber);
            moValues.set_Prop("Company", company);
            moValues.set_Prop("ShopAddressID", shopAdressID); // Shopadresse zur Accountingadresse hinzufügen.            
            moValues.set_Prop("EUVATNumber", eUVATNumber);
            moValues.set_Prop("Birthday", birthday);
            return moValues;
        }


        #endregion

    }
}
