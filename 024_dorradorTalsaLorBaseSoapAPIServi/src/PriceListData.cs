/*
 * Exposes price list maintenance to a SOAP layer. It creates, updates and deletes rows in
 * tdPriceLists and tdPriceListProducts, lists the products of one price list and returns the two
 * fixed price list types. The public create and update methods check their input, open a
 * transaction on oClientInfo.oDataConn and call a private helper. That helper copies the fields
 * marked specified into a DynamicObject and inserts or updates from it, and the public method then
 * commits or rolls back. Helpers report failure by returning 0 or false instead of throwing. The
 * public methods turn outcomes into ResponseCode, ErrCode and ErrMsg on a response object, and the
 * two delete methods map an internal ProcessException to SetError.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Has no fields. Every method is static and takes its connection, error list, logging and
    /// translation from the ClientInfo passed in, so calls share state only through that object and
    /// the database.
    /// </summary>
    public class PriceListData
    {

        /// <summary>
        /// Creates one price list and returns it with its new PriceListID. Error codes: 1 when no
        /// object is passed, 2 when mbCheckPriceListData rejects it, 5 when the insert helper
        /// returns 0, and 7 for any exception. Validation runs before gbBeginTrans, so the early
        /// returns for codes 1 and 2 have no transaction to roll back, while the later exits in the
        /// try either roll back or commit.
        /// </summary>
        public static ResponsePriceList goCreatePriceList(ClientInfo oClientInfo, DataTypes.PriceList oPriceList)
        {
            // Only the error paths set ResponseCode, ErrCode and ErrMsg; on success the response
            // keeps its initial values and just receives the price list.
            ResponsePriceList oResponsePriceList = new DataTypes.ResponsePriceList();
            try
            {
                if (oPriceList == null)
                {
                    oResponsePriceList.ResponseCode = "ERROR";
                    oResponsePriceList.ErrCode = "1";
                    oResponsePriceList.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Es wurde keine Preisliste übergeben");
                    return oResponsePriceList;
                }
                string sErrMsg = string.Empty;

                // The check overwrites sErrMsg with a prefix plus one text per failed rule, so the
                // client sees every missing field at once rather than only the first.
                if (!mbCheckPriceListData(oClientInfo, oPriceList, ref sErrMsg))
                {
                    oResponsePriceList.ResponseCode = "ERROR";
                    oResponsePriceList.ErrCode = "2";
                    oResponsePriceList.ErrMsg = sErrMsg;
                    return oResponsePriceList;
                }

                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // mlCreatePriceList catches its own exceptions, logs them, adds their text to
                // oClientInfo.oErrors and returns 0. So 0 is the only failure signal here, and
                // oErrors.sErrText supplies the reason used in the message below. The new ID is
                // written onto the caller's object, which is the one handed back to the client.
                oPriceList.PriceListID = mlCreatePriceList(oClientInfo, oPriceList);

                if (oPriceList.PriceListID == 0)
                {
                    oResponsePriceList.ResponseCode = "ERROR";
                    oResponsePriceList.ErrCode = "5";
                    oResponsePriceList.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Preislistenanlage:" + oClientInfo.oErrors.sErrText());
                    // The rollback has to happen before the return, otherwise the transaction
                    // opened above would be left neither committed nor rolled back.
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oResponsePriceList;
                }

                oResponsePriceList.PriceList = oPriceList;
                // Commit is the last step, so the insert becomes permanent only after every check
                // above has passed.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                // Any exception inside the try ends here, whether it comes from validation, the
                // helper or the transaction calls. The client gets a generic translated text with
                // code 7, while the real message goes only to the system log as an error entry.
                oResponsePriceList.ResponseCode = "ERROR";
                oResponsePriceList.ErrCode = "7";
                oResponsePriceList.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler bei der Preislistenanlage");
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goCreatePriceList: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oResponsePriceList;
        }

        /// <summary>
        /// Updates an existing price list from whichever fields are marked as specified. Unlike
        /// creation it skips mbCheckPriceListData, because that check rejects a specified
        /// PriceListID, which an update uses to find the row. Codes 1, 5 and 7 mean the same as in
        /// goCreatePriceList, and the success response carries no PriceList.
        /// </summary>
        public static ResponsePriceList goUpdatePriceList(ClientInfo oClientInfo, DataTypes.PriceList oPriceList)
        {
            ResponsePriceList oResponsePriceList = new DataTypes.ResponsePriceList();

            try
            {
                if (oPriceList == null)
                {
                    oResponsePriceList.ResponseCode = "ERROR";
                    oResponsePriceList.ErrCode = "1";
                    oResponsePriceList.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Es wurde keine Preisliste übergeben");
                    return oResponsePriceList;
                }

                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // mbUpdatePriceList logs its own exceptions and returns false but does not add
                // them to oClientInfo.oErrors. The text appended to the message below is therefore
                // whatever oErrors already holds at that point.
                bool bUpdated = mbUpdatePriceList(oClientInfo, oPriceList);

                if (!bUpdated)
                {
                    oResponsePriceList.ResponseCode = "ERROR";
                    oResponsePriceList.ErrCode = "5";
                    oResponsePriceList.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Preislistenupdate:" + oClientInfo.oErrors.sErrText());
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oResponsePriceList;
                }

                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oResponsePriceList.ResponseCode = "ERROR";
                oResponsePriceList.ErrCode = "7";
                oResponsePriceList.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler bei der Preislisten Änderung");
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goUpdatePriceList: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oResponsePriceList;
        }


        /// <summary>
        /// Deletes one price list through the entity layer. Failures are raised as
        /// ProcessException: 2 when the ID is zero or negative, 3 when no tdPricelists row has that
        /// ID, 4 when gbDeleteEntity refuses. Any other exception is reported with code 1, so here
        /// code 1 means an unexpected error, not missing input as in the create and update methods.
        /// This method opens no transaction.
        /// </summary>
        public static ResponseDeletePriceList goDeletePriceList(ClientInfo oClientInfo, int lPriceListID)
        {
            ResponseDeletePriceList oResponse = new ResponseDeletePriceList();

            try
            {
                // Zero and negative IDs are both treated as not passed; only a positive ID reaches
                // the existence check.
                if (lPriceListID > 0)
                {
                    // prüfen ob das Element in DB existiert
                    if (!DataMethods.gbDBExists(oClientInfo, "PriceListID", "tdPricelists", "PriceListID=" + lPriceListID.ToString(), wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(Dictionary.gsTranslate(oClientInfo, "Preisliste existiert nicht", "3"));
                    }
                }
                else
                {
                    throw new ProcessException(Dictionary.gsTranslate(oClientInfo, "Es wurde keine PriceListID übergeben", "2"));
                }


                string sMessage = string.Empty;
                // gbDeleteEntity is called with the entity name PriceLists and fills sMessage with
                // its reason on refusal. That reason is appended to the text reported with code 4.
                if (!EntitiesT.gbDeleteEntity(oClientInfo, "PriceLists", lPriceListID, ref sMessage))
                {
                    throw new ProcessException(Dictionary.gsTranslate(oClientInfo, "Preisliste kann nicht gelöscht werden: " + sMessage, "4"));
                }
            }
            catch (ProcessException ex)
            {
                // The ProcessException handler sits before the general one so that the specific
                // code from ex.sErrorCode reaches the response. Both handlers log the message
                // without passing an event type.
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }


        /// <summary>
        /// Returns a fixed list built in memory without any database access: ID 0 for the standard
        /// price list first, then ID 1 for the action price list. Descriptions are translated for
        /// the calling client.
        /// </summary>
        public static ResponsePriceListPriceTypes goGetPriceListTypes(ClientInfo oClientInfo)
        {
            // Informationen zu Preislisten Preisen die über die API kommuniziert werden
            ResponsePriceListPriceTypes oResponse = new ResponsePriceListPriceTypes();
            oResponse.PriceListTypes = new List<PriceListPriceListType>();

            PriceListPriceListType oStandardPriceListType = new PriceListPriceListType();
            PriceListPriceListType oActionPriceListType = new PriceListPriceListType();

            oStandardPriceListType.PriceListTypeID = 0;
            oStandardPriceListType.PriceListTypeDesc = Dictionary.gsTranslate(oClientInfo, "Standardpreisliste");
            oActionPriceListType.PriceListTypeID = 1;
            oActionPriceListType.PriceListTypeDesc = Dictionary.gsTranslate(oClientInfo, "Aktionspreisliste");

            oResponse.PriceListTypes.Add(oStandardPriceListType);
            oResponse.PriceListTypes.Add(oActionPriceListType);

            return oResponse;
        }


        /// <summary>
        /// Adds one product price to a price list, or updates the existing row when the list
        /// already holds the same product, variant and quantity. In both cases the response carries
        /// the object with its PriceID set. The null check sits outside the try, so that path never
        /// reaches the rollback in the catch. Codes 1, 2, 5 and 7 mean the same as in
        /// goCreatePriceList.
        /// </summary>
        public static ResponsePriceListProduct goCreatePriceListProduct(ClientInfo oClientInfo, DataTypes.PriceListProduct oPriceListProduct)
        {
            ResponsePriceListProduct oResponsePriceListProduct = new ResponsePriceListProduct();
            if (oPriceListProduct == null)
            {
                oResponsePriceListProduct.ResponseCode = "ERROR";
                oResponsePriceListProduct.ErrCode = "1";
                oResponsePriceListProduct.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Es wurde kein Preislisten Produkt übergeben");
                return oResponsePriceListProduct;
            }

            try
            {
                string sErrMsg = string.Empty;

                // Requires PriceListID, ProductID, Quantity and Price to be specified and PriceID
                // not to be; VariantID is optional.
                if (!mbCheckPriceListProductData(oClientInfo, oPriceListProduct, ref sErrMsg))
                {
                    oResponsePriceListProduct.ResponseCode = "ERROR";
                    oResponsePriceListProduct.ErrCode = "2";
                    oResponsePriceListProduct.ErrMsg = sErrMsg;
                    return oResponsePriceListProduct;
                }

                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // The returned ID is either the newly reserved one or, for a duplicate key, the
                // PriceID of the row that was updated. 0 means the helper failed and left its
                // message in oClientInfo.oErrors.
                oPriceListProduct.PriceID = mlCreatePriceListProduct(oClientInfo, oPriceListProduct);

                if (oPriceListProduct.PriceID == 0)
                {
                    oResponsePriceListProduct.ResponseCode = "ERROR";
                    oResponsePriceListProduct.ErrCode = "5";
                    oResponsePriceListProduct.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Anlage eines Produkts zur Preisliste:" + oClientInfo.oErrors.sErrText());
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oResponsePriceListProduct;
                }

                oResponsePriceListProduct.oPriceListProduct = oPriceListProduct;
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oResponsePriceListProduct.ResponseCode = "ERROR";
                oResponsePriceListProduct.ErrCode = "7";
                oResponsePriceListProduct.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler beim Hinzufügen eines Produkts zur Preisliste");
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goCreatePriceListProduct: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }


            return oResponsePriceListProduct;
        }


        /// <summary>
        /// Updates one price row from the fields marked as specified. mbUpdatePriceListProduct
        /// locates the row either by PriceID or by its four key fields. Like goUpdatePriceList it
        /// skips the create check and returns no object on success, with codes 1, 5 and 7 as there;
        /// the null check here is inside the try.
        /// </summary>
        public static ResponsePriceListProduct goUpdatePriceListProduct(ClientInfo oClientInfo, DataTypes.PriceListProduct oPriceListProduct)
        {
            ResponsePriceListProduct oResponsePriceListProduct = new ResponsePriceListProduct();

            try
            {
                if (oPriceListProduct == null)
                {
                    oResponsePriceListProduct.ResponseCode = "ERROR";
                    oResponsePriceListProduct.ErrCode = "1";
                    oResponsePriceListProduct.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Es wurde kein Preislisten Produkt übergeben");
                    return oResponsePriceListProduct;
                }

                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // As with price lists, a false result leaves the helper's exception text only in
                // the log, not in oErrors.
                bool bUpdated = mbUpdatePriceListProduct(oClientInfo, oPriceListProduct);

                if (!bUpdated)
                {
                    oResponsePriceListProduct.ResponseCode = "ERROR";
                    oResponsePriceListProduct.ErrCode = "5";
                    oResponsePriceListProduct.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Update des Preislisten Produkts:" + oClientInfo.oErrors.sErrText());
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oResponsePriceListProduct;
                }

                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oResponsePriceListProduct.ResponseCode = "ERROR";
                oResponsePriceListProduct.ErrCode = "7";
                oResponsePriceListProduct.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler beim Update des Preislisten Produkts");
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goUpdatePriceListProduct: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oResponsePriceListProduct;
        }


        /// <summary>
        /// Deletes one row of tdPriceListProducts by PriceID with a direct table delete, not
        /// through the entity layer used for price lists. Codes: 2 for a zero or negative ID, 3
        /// when the ID does not exist, 4 when no row was deleted, and 1 for other exceptions. No
        /// transaction is opened.
        /// </summary>
        public static ResponseDeletePriceListProduct gbDeletePriceListProduct(ClientInfo oClientInfo, int lPriceID)
        {
            ResponseDeletePriceListProduct oResponse = new ResponseDeletePriceListProduct();

            try
            {
                if (lPriceID > 0)
                {
                    // prüfen ob das Element in DB existiert
                    if (!DataMethods.gbDBExists(oClientInfo, "PriceID", "tdPricelistProducts", "PriceID=" + lPriceID.ToString(), wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException(Dictionary.gsTranslate(oClientInfo, "Die angegebene PriceID existiert nicht in den Preislisten Produkten", "3"));
                    }
                }
                else
                {
                    throw new ProcessException(Dictionary.gsTranslate(oClientInfo, "Es wurde keine PriceID übergeben", "2"));
                }

                // A result of 0 from glDBDelete is taken as nothing deleted and reported with code
                // 4.
                if (DataMethods2.glDBDelete(oClientInfo, "tdPriceListProducts", "PriceID=" + lPriceID.ToString()) == 0)
                {
                    throw new ProcessException(Dictionary.gsTranslate(oClientInfo, "Das Preislisten Produkt konnte nicht gelöscht werden", "4"));
                }
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }



        #region Prüfungen und DB Methoden für die PriceList-Methoden


        /// <summary>
        /// Prüft das PriceList Objekt vor Anlage oder Update eines Datensatzes
        /// </summary>
        /// <returns>true oder false (bei fehlenden Pflichtfeldern oder null)</returns>
        private static bool mbCheckPriceListData(ClientInfo oClientInfo, DataTypes.PriceList oPriceList, ref string sMsg)
        {
            // Every rule is checked, so failures accumulate. For example, a list with neither
            // description nor currency fails twice, and both texts are appended to the prefix in
            // that order.
            bool bIsChecked = true;

            // The prefix is written even when all checks pass; callers read sMsg only when the
            // result is false.
            sMsg = Dictionary.gsTranslate(oClientInfo, "Preisliste unvollständig: ");

            if (!oPriceList.PriceListDescSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Keine Bezeichnung angegeben");
            }
            if (!oPriceList.CurrUnitSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Keine Währung angegeben");
            }
            // A specified PriceListID is an error because mlCreatePriceList assigns a new ID from
            // RecordID; the message points the client to the update method instead.
            if (oPriceList.PriceListIDSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Zum Erstellen neuer Preislisten darf keine Preislisten ID übergeben werden. Für Änderungen können Sie goUpdatePriceList verwenden");
            }

            return bIsChecked;
        }


        /// <summary>
        /// Prüft das Produkt der Preisliste vor Anlage oder Update eines Datensatzes
        /// </summary>
        /// <returns>true oder false (bei fehlenden Pflichtfeldern oder null)</returns>
        private static bool mbCheckPriceListProductData(ClientInfo oClientInfo, DataTypes.PriceListProduct oPriceListProduct, ref string sMsg)
        {
            // Same accumulating pattern and shared prefix as mbCheckPriceListData. PriceID is
            // rejected because creation either reserves a new one or reads the existing one
            // itself.
            bool bIsChecked = true;

            sMsg = Dictionary.gsTranslate(oClientInfo, "Preisliste unvollständig: ");
            if (!oPriceListProduct.PricelistIDSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Keine Preisliste angegeben");
            }
            if (!oPriceListProduct.ProductIDSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Keine ProduktID angegeben");
            }
            if (!oPriceListProduct.QuantitySpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Keine Menge angegeben");
            }
            if (!oPriceListProduct.PriceSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Kein Preis angegeben");
            }
            if (oPriceListProduct.PriceIDSpecified)
            {
                bIsChecked = false;
                sMsg += Dictionary.gsTranslate(oClientInfo, "Zum Erstellen neuer Preislisten Produkte darf keine PriceID übergeben werden. Für Änderungen können Sie goUpdatePriceListProduct verwenden");
            }

            return bIsChecked;
        }


        /// <summary>
        /// Wird verwendet um die Preisliste anzulegen
        /// </summary>
        private static int mlCreatePriceList(ClientInfo oClientInfo, DataTypes.PriceList oPriceList = null)
        {
            // Inserts one tdPriceLists row and returns its ID, or 0 on any failure. It reserves
            // the next ID from RecordID, seeds a DynamicObject from the object's XML and sets
            // PriceListID to the reserved ID. It then checks the currency, sets each optional
            // field marked specified, and finally builds and runs an INSERT whose columns come
            // from the table layout. Errors are logged and added to oClientInfo.oErrors for the
            // caller's message.
            int lPriceListID = 0;
            DynamicObject oDynamicObject = new DynamicObject();

            try
            {
                lPriceListID = RecordID.glGetNextRecordID(oClientInfo, "tdPriceLists");

                // gbInit loads properties from the serialized object first, and the set_Prop calls
                // that follow are applied after it, including the reserved PriceListID.
                DynamicObjectTools.gbInit(oDynamicObject, oPriceList.sXml());
                oDynamicObject.set_Prop("PriceListID", lPriceListID);


                // A given currency must exist in tdCurrencies, otherwise the insert is abandoned
                // with a translated error. Without one, the internal currency of the client's
                // current period is used and also written back to the object.
                if (oPriceList.CurrUnitSpecified)
                {
                    if(!DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oPriceList.CurrUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new Exception(Dictionary.gsTranslate(oClientInfo, "Die hinterlegte Währung ist in der dorrador nicht verfügbar"));
                    }
                }
                else
                {
                    oPriceList.CurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
                }
                // Both branches that do not throw leave a value in CurrUnit, so the insert always
                // carries a currency.
                oDynamicObject.set_Prop("CurrUnit", oPriceList.CurrUnit);

                if (oPriceList.PriceDecimalsSpecified)
                {
                    oDynamicObject.set_Prop("PriceDecimals", oPriceList.PriceDecimals);
                }

                if (oPriceList.PriceTypeSpecified)
                {
                    oDynamicObject.set_Prop("PriceType", oPriceList.PriceType);
                }

                if (oPriceList.PriceListTypeSpecified)
                {
                    oDynamicObject.set_Prop("PriceListType", oPriceList.PriceListType);
                }

                if (oPriceList.ValidFromSpecified)
                {
                    oDynamicObject.set_Prop("ValidFrom", oPriceList.ValidFrom);
                }

                if (oPriceList.ActionPriceListSpecified)
                {
                    oDynamicObject.set_Prop("ActionPriceList", oPriceList.ActionPriceList);
                }

                if (oPriceList.BasePriceListSpecified)
                {
                    oDynamicObject.set_Prop("BasePriceList", oPriceList.BasePriceList);
                }

                if (oPriceList.ValidToSpecified)
                {
                    oDynamicObject.set_Prop("ValidTo", oPriceList.ValidTo);
                }

                if (oPriceList.NoDiscountsSpecified)
                {
                    oDynamicObject.set_Prop("NoDiscounts", oPriceList.NoDiscounts);
                }

                if (oPriceList.IsFavoriteSpecified)
                {
                    oDynamicObject.set_Prop("IsFavorite", oPriceList.IsFavorite);
                }

                if (oPriceList.InActiveSpecified)
                {
                    oDynamicObject.set_Prop("InActive", oPriceList.InActive);
                }

                if (oPriceList.GrossTaxKeySpecified)
                {
                    oDynamicObject.set_Prop("GrossTaxKey", oPriceList.GrossTaxKey);
                }

                //sql erstellung
                string sFieldNames = "";
                string sValues = "";

                // The condition 1=2 matches no row, so this recordset only provides the column
                // layout of tdPriceLists. gbBuildInsertExpression uses that layout to produce
                // matching field and value lists, and the recordset is closed straight after.
                Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPriceLists", "1=2", "", "", wfEnumDataSources.wfDataSourceClient);
                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDynamicObject, oRecordset, "", ref sFieldNames, ref sValues);
                oRecordset.Close();

                string sSql = "INSERT INTO tdPriceLists ("
                          + sFieldNames
                          + ") VALUES ("
                          + sValues
                          + ")";

                //Insert execute
                if (DataMethods2.glDBExecute(oClientInfo, sSql) != 1)
                {
                    // Any affected-row count other than 1 is treated as failure and turned into an
                    // exception, so it takes the same log-and-return-0 path as other errors.
                    throw new Exception(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Anlage der Preisliste"));
                }

                return lPriceListID;
            }
            catch (Exception ex)
            {
                // Returning 0 instead of rethrowing lets the caller roll back and report code 5;
                // oErrors.bAdd keeps the text for that message.
                oClientInfo.LogSysEvent(ex.Message);
                oClientInfo.oErrors.bAdd(ex.Message);
                return 0;
            }
            finally
            {
            }
        }



        /// <summary>
        /// Update in der tdPriceLists aus dem Preislisten Objekt
        /// </summary>
        /// <param name="oPriceList">Preislistendaten</param>
        private static bool mbUpdatePriceList(ClientInfo oClientInfo, DataTypes.PriceList oPriceList = null)
        {
            // Locates the row by PriceListID when that value is positive, otherwise by an exact
            // description match, and writes only the fields marked specified. Example: PriceListID
            // 0 with description Sale first looks up the ID of the row whose PriceListDesc equals
            // Sale (0 when none) and stores it on the object. It then updates with PriceListDesc =
            // the quoted Sale as condition. With neither locator it throws and returns false; with
            // no field specified it writes nothing and returns true.
            try
            {
                string sWhereClause = string.Empty;
                int lPriceListID;

                if (oPriceList.PriceListID > 0)
                {
                    sWhereClause = "PriceListID = " + oPriceList.PriceListID.ToString();
                    lPriceListID = oPriceList.PriceListID;
                }
                else if (oPriceList.PriceListDescSpecified)
                {
                    sWhereClause = "PriceListDesc = " + DataTools.gsStr2Sql(oPriceList.PriceListDesc);
                    lPriceListID = DataMethods.glGetDBValue(oClientInfo, "PriceListID", "tdPriceLists", sWhereClause, 0, wfEnumDataSources.wfDataSourceClient);
                    oPriceList.PriceListID = lPriceListID;
                }

                if (sWhereClause.Length > 0)
                {
                    //info: create dynamic object
                    DynamicObject oDynamicObject = new DynamicObject();

                    // The currency is validated against tdCurrencies before being set, and an
                    // unknown currency aborts the whole update through the catch.
                    if (oPriceList.CurrUnitSpecified)
                    {
                        if (!DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oPriceList.CurrUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                        {
                            throw new Exception(Dictionary.gsTranslate(oClientInfo, "Die hinterlegte Währung ist in der dorrador nicht verfügbar"));
                        }
                        oDynamicObject.set_Prop("CurrUnit", oPriceList.CurrUnit);
                    }

                    // When the row was found by description, this writes the same description
                    // back; a different description can only be set when the row is addressed by
                    // ID.
                    if (oPriceList.PriceListDescSpecified)
                    {
                        oDynamicObject.set_Prop("PriceListDesc", oPriceList.PriceListDesc);
                    }

                    if (oPriceList.PriceDecimalsSpecified)
                    {
                        oDynamicObject.set_Prop("PriceDecimals", oPriceList.PriceDecimals);
                    }

                    if (oPriceList.PriceTypeSpecified)
                    {
                        oDynamicObject.set_Prop("PriceType", oPriceList.PriceType);
                    }

                    if (oPriceList.PriceListTypeSpecified)
                    {
                        oDynamicObject.set_Prop("PriceListType", oPriceList.PriceListType);
                    }

                    if (oPriceList.ValidFromSpecified)
                    {
                        oDynamicObject.set_Prop("ValidFrom", oPriceList.ValidFrom);
                    }

                    if (oPriceList.ActionPriceListSpecified)
                    {
                        oDynamicObject.set_Prop("ActionPriceList", oPriceList.ActionPriceList);
                    }

                    if (oPriceList.BasePriceListSpecified)
                    {
                        oDynamicObject.set_Prop("BasePriceList", oPriceList.BasePriceList);
                    }

                    if (oPriceList.ValidToSpecified)
                    {
                        oDynamicObject.set_Prop("ValidTo", oPriceList.ValidTo);
                    }

                    if (oPriceList.NoDiscountsSpecified)
                    {
                        oDynamicObject.set_Prop("NoDiscounts", oPriceList.NoDiscounts);
                    }

                    if (oPriceList.IsFavoriteSpecified)
                    {
                        oDynamicObject.set_Prop("IsFavorite", oPriceList.IsFavorite);
                    }

                    if (oPriceList.InActiveSpecified)
                    {
                        oDynamicObject.set_Prop("InActive", oPriceList.InActive);
                    } 
                    
                    if (oPriceList.GrossTaxKeySpecified)
                    {
                        oDynamicObject.set_Prop("GrossTaxKey", oPriceList.GrossTaxKey);
                    }

                    // With no specified field there is nothing to write, so the table is not
                    // touched and the method still reports success.
                    if (oDynamicObject.lPropertyCount > 0)
                    {
                        //info: execute update
                        if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDynamicObject, "tdPriceLists", sWhereClause, ""))
                        {
                            // A false result from gbUpdateTable is passed straight up without
                            // being logged here.
                            return false;
                        }
                    }
                }
                else
                {
                    throw new Exception(Dictionary.gsTranslate(oClientInfo, "Die übergebene Preisliste konnte in der dorrador nicht gefunden werden"));
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions, including the not-found one above, are logged and turned into false;
                // nothing is added to oErrors.
                oClientInfo.LogSysEvent(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Wird verwendet um das zur Preisliste gehörige Produkt anzulegen
        /// </summary>
        private static int mlCreatePriceListProduct(ClientInfo oClientInfo, DataTypes.PriceListProduct oPriceListProduct = null)
        {
            // Inserts one tdPriceListProducts row and returns its PriceID, or 0 on failure. Before
            // inserting, a parameterized query checks whether a row with the same PriceListID,
            // ProductID, VariantID and Quantity exists. If so, that row is updated through
            // mbUpdatePriceListProduct and its PriceID returned. Repeated calls with the same key
            // therefore change the price instead of adding rows.
            int lPriceID = 0;
            DynamicObject oDynamicObject = new DynamicObject();

            try
            {
                // The ID is reserved before the duplicate check, so it is drawn from RecordID even
                // when the method ends up returning an existing PriceID.
                lPriceID = RecordID.glGetNextRecordID(oClientInfo, "tdPriceListProducts");

                DynamicObjectTools.gbInit(oDynamicObject, oPriceListProduct.sXml());
                oDynamicObject.set_Prop("PriceID", lPriceID);

                if (oPriceListProduct.PricelistIDSpecified)
                {
                    oDynamicObject.set_Prop("PriceListID", oPriceListProduct.PriceListID);
                }

                if (oPriceListProduct.ProductIDSpecified)
                {
                    oDynamicObject.set_Prop("ProductID", oPriceListProduct.ProductID);
                }

                if (oPriceListProduct.VariantIDSpecified)
                {
                    oDynamicObject.set_Prop("VariantID", oPriceListProduct.VariantID);
                }

                if (oPriceListProduct.QuantitySpecified)
                {
                    oDynamicObject.set_Prop("Quantity", oPriceListProduct.Quantity);
                }

                if (oPriceListProduct.PriceSpecified)
                {
                    oDynamicObject.set_Prop("Price", oPriceListProduct.Price);
                }
            
                // prüfen ob das Preislisten Produkt schon in der PriceListe angelegt wurde
                QueryParams oQueryParams = new QueryParams();
                oQueryParams.AddParam("PriceListID", oPriceListProduct.PriceListID);
                oQueryParams.AddParam("ProductID", oPriceListProduct.ProductID);
                oQueryParams.AddParam("VariantID", oPriceListProduct.VariantID);
                oQueryParams.AddParam("Quantity", oPriceListProduct.Quantity);

                if (DataMethods.gbDBExistsPQ(oClientInfo, "PriceID", "tdPriceListProducts", "PriceListID=@PriceListID AND ProductID=@ProductID AND VariantID=@VariantID AND Quantity=@Quantity", oQueryParams, wfEnumDataSources.wfDataSourceClient))
                {
                    // PriceListe mit diesen Artikel Parametern existiert bereits -> Update mit neuem Preis
                    mbUpdatePriceListProduct(oClientInfo, oPriceListProduct);

                    // PriceID der bestehenden Preisliste auslesen
                    lPriceID = DataMethods.glGetDBValuePQ(oClientInfo, "PriceID", "tdPriceListProducts", "PriceListID=@PriceListID AND ProductID=@ProductID AND VariantID=@VariantID AND Quantity=@Quantity", oQueryParams, 0, wfEnumDataSources.wfDataSourceClient);

                    return lPriceID;
                }

                //sql erstellung
                string sFieldNames = "";
                string sValues = "";

                // Same layout-only 1=2 recordset as in mlCreatePriceList, here for
                // tdPriceListProducts.
                Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPriceListProducts", "1=2", "", "", wfEnumDataSources.wfDataSourceClient);
                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDynamicObject, oRecordset, "", ref sFieldNames, ref sValues);
                oRecordset.Close();

                string sSql = "INSERT INTO tdPriceListProducts ("
                          + sFieldNames
                          + ") VALUES ("
                          + sValues
                          + ")";

                //Insert execute
                if (DataMethods2.glDBExecute(oClientInfo, sSql) != 1)
                {
                    // Any row count other than 1 becomes an exception and takes the log, oErrors
                    // and return-0 path.
                    throw new Exception(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Anlage des Produkts der Preisliste"));
                }

                return lPriceID;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oClientInfo.oErrors.bAdd(ex.Message);
                return 0;
            }
            finally
            {
            }
        }



        /// <summary>
        /// Update in der tdPriceListProducts aus dem Preislisten Objekt
        /// </summary>
        /// <param name="oPriceListProduct">Preislisten Produktdaten</param>
        private static bool mbUpdatePriceListProduct(ClientInfo oClientInfo, DataTypes.PriceListProduct oPriceListProduct = null)
        {
            // Locates the row by PriceID when it is positive. Otherwise it does so only when
            // PriceListID, ProductID, VariantID and Quantity are all marked specified, building
            // the condition by string concatenation. Example: PriceListID 5, ProductID 12,
            // VariantID 0 and Quantity 10 give PriceListID = 5 AND ProductID=12 AND VariantID=0
            // AND Quantity=10. The matching PriceID, or 0 if none, is stored on the object, and
            // only specified fields are then written.
            try
            {
                string sWhereClause = string.Empty;
                int lPriceID;

                if (oPriceListProduct.PriceID > 0)
                {
                    sWhereClause = "PriceID = " + oPriceListProduct.PriceID.ToString();
                    lPriceID = oPriceListProduct.PriceID;
                }
                else if (oPriceListProduct.PricelistIDSpecified && oPriceListProduct.ProductIDSpecified && oPriceListProduct.VariantIDSpecified && oPriceListProduct.QuantitySpecified)
                {
                    sWhereClause = "PriceListID = " + oPriceListProduct.PriceListID.ToString()
                                 + " AND ProductID=" + oPriceListProduct.ProductID.ToString()
                                 + " AND VariantID=" + oPriceListProduct.VariantID.ToString()
                                 + " AND Quantity=" + oPriceListProduct.Quantity.ToString();

                    lPriceID = DataMethods.glGetDBValue(oClientInfo, "PriceID", "tdPriceListProducts", sWhereClause, 0, wfEnumDataSources.wfDataSourceClient);
                    oPriceListProduct.PriceID = lPriceID;
                }

                if (sWhereClause.Length > 0)
                {
                    //info: create dynamic object
                    DynamicObject oDynamicObject = new DynamicObject();

                    // Key fields are written as well, so a row found by PriceID can be moved to
                    // another list, product, variant or quantity; when the row was found by those
                    // keys, the same values are written back.
                    if (oPriceListProduct.PricelistIDSpecified)
                    {
                        oDynamicObject.set_Prop("PriceListID", oPriceListProduct.PriceListID);
                    }

                    if (oPriceListProduct.ProductIDSpecified)
                    {
                        oDynamicObject.set_Prop("ProductID", oPriceListProduct.ProductID);
                    }

                    if (oPriceListProduct.VariantIDSpecified)
                    {
                        oDynamicObject.set_Prop("VariantID", oPriceListProduct.VariantID);
                    }

                    if (oPriceListProduct.QuantitySpecified)
                    {
                        oDynamicObject.set_Prop("Quantity", oPriceListProduct.Quantity);
                    }

                    if (oPriceListProduct.PriceSpecified)
                    {
                        oDynamicObject.set_Prop("Price", oPriceListProduct.Price);
                    }

                    // No specified field means no update and a true result, as in
                    // mbUpdatePriceList.
                    if (oDynamicObject.lPropertyCount > 0)
                    {
                        //info: execute update
                        if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDynamicObject, "tdPriceListProducts", sWhereClause, ""))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Reached when PriceID is not positive and at least one of the four key fields
                    // is unspecified; the catch turns it into false.
                    throw new Exception(Dictionary.gsTranslate(oClientInfo, "Das übergebene Produkt konnte in den Preislisten der dorrador nicht gefunden werden"));
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only logged, not added to oErrors, so callers building a code 5 message do not
                // see this text.
                oClientInfo.LogSysEvent(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Returns every tdPriceListProducts row of one price list as PriceListProduct objects.
        /// Code 1 is returned when lPriceListID is 0. Code 2 is returned when the query finds no
        /// row, which also covers negative or unknown IDs. In both cases PriceListProducts is
        /// already created and stays empty. There is no try block, so database exceptions reach the
        /// caller.
        /// </summary>
        public static ResponsePriceListProducts glstGetPriceListProducts(ClientInfo oClientInfo, int lPriceListID)
        {
            ResponsePriceListProducts oResponse = new ResponsePriceListProducts();
            oResponse.PriceListProducts = new List<DataTypes.PriceListProduct>();

            if (lPriceListID == 0)
            {
                oResponse.ResponseCode = "ERROR";
                oResponse.ErrCode = "1";
                oResponse.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Es wurde keine Preisliste übergeben");
                return oResponse;
            }

            
            Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPriceListProducts", "PriceListID=" + lPriceListID.ToString(), "", "PriceID", wfEnumDataSources.wfDataSourceClient);

            // An empty result is reported as an error with code 2 rather than as a successful
            // empty list.
            if (oRecordset.RecordCount == 0)
            {
                oResponse.ResponseCode = "ERROR";
                oResponse.ErrCode = "2";
                oResponse.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Es wurden keine bestehenden Artikel zur übergebenen Preisliste gefunden");
                return oResponse;
            }

            while(!oRecordset.EOF)
            {
                // diese Werte in ein Response-Objekt hängen
                DataTypes.PriceListProduct oResponsePriceListProduct = new DataTypes.PriceListProduct();

                // Integer columns are read with lValue, Price and Quantity with cValue. Only these
                // six columns are copied, although the query selects all.
                oResponsePriceListProduct.PriceID = oRecordset.get_Item("PriceID").lValue;
                oResponsePriceListProduct.PriceListID = oRecordset.get_Item("PriceListID").lValue;
                oResponsePriceListProduct.ProductID = oRecordset.get_Item("ProductID").lValue;
                oResponsePriceListProduct.VariantID = oRecordset.get_Item("VariantID").lValue;
                oResponsePriceListProduct.Price = oRecordset.get_Item("Price").cValue;
                oResponsePriceListProduct.Quantity = oRecordset.get_Item("Quantity").cValue;

                oResponse.PriceListProducts.Add(oResponsePriceListProduct);

                // MoveNext is what lets the loop reach EOF; without it the same row would be added
                // over and over.
                oRecordset.MoveNext();
            }

            return oResponse;
        }

        #endregion
    }
}
