/*
 * Collects static helpers for the Amazon marketplace integration. They read and write per-client
 * settings in tdAmazonProperties, with built-in defaults as a fallback. They read and store
 * marketplace credentials, which are encrypted with one shared key unless the AuthEncryption
 * setting is 0. They throttle calls using restore rates and unanswered protocol rows, and build
 * request and response file paths. Other helpers turn Amazon order data into sales-system records:
 * matching ASINs or SKUs to products, finding or cloning a customer from a template, adding
 * shipping and discount positions, and parsing money amounts, all through the database connection
 * of the passed ClientInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using dorrador.TalsaLor;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Sales.Orders;

using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Holds no instance state: every member is static, and the only field is the key shared by the
    /// credential read and save paths.
    /// </summary>
    public class Tools
    {
        /// <summary>
        /// Used by gsXMLEncrypt in the two save methods and by gsXMLDecrypt in the four credential
        /// getters, so the save and read paths stay paired only as long as both use this one field.
        /// </summary>
        private static readonly string sEncryption = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Returns the SellerID of the Marketplace-Account
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="MarketplaceID"></param>
        /// <returns></returns>
        internal static string gsGetSellerID(ClientInfo oClientInfo, Int32 MarketplaceID)
        {
            // Reads the raw merchant ID column of the marketplace row, with "" as the fallback
            // passed to gsGetDBValue. The filter is built from the integer ID, so no quoting is
            // involved.
            string sEnc = DataMethods.gsGetDBValue(oClientInfo, "AmazonMerchantID", "tdAmazonMarketplaces", "MarketplaceID=" + MarketplaceID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //Prüfen ob Verschlüsselung abgeschaltet wurde (neue Einstellung)
            if(glGetAmazonProperty(oClientInfo, "AuthEncryption").Equals(0))
            {
                // An AuthEncryption value of 0 means the column holds plain text, so it is
                // returned as read. The property has no entry in msGetPropertyDefault, so when it
                // is unset the outcome depends on how glCInt converts the empty string.
                return sEnc;
            }

            // The stored text is wrapped in wfXML tags before decryption. This mirrors
            // gbSaveAmazonToken and gbSaveAmazonWithoutToken, which strip exactly these tags after
            // encrypting and before writing the column.
            string sDec = XmlFunctions.gsXMLDecrypt("<wfXML>" + sEnc + "</wfXML>", sEncryption);
            return  sDec;
        }   // gsGetSellerID


        /// <summary>
        /// Returns the AccessKey
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="MarketplaceID"></param>
        /// <returns></returns>
        internal static string gsGetAccessKey(ClientInfo oClientInfo, Int32 MarketplaceID)
        {
            // Same read-then-maybe-decrypt pattern as gsGetSellerID, applied to the
            // AmazonAccessKey column. It is the value that key mode, chosen by gbUseMWSToken
            // returning false, relies on.
            string sEnc = DataMethods.gsGetDBValue(oClientInfo, "AmazonAccessKey", "tdAmazonMarketplaces", "MarketplaceID=" + MarketplaceID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //Prüfen ob Verschlüsselung abgeschaltet wurde (neue Einstellung)
            if (glGetAmazonProperty(oClientInfo, "AuthEncryption").Equals(0))
            {
                // Plain-text branch, taken when AuthEncryption is 0, as in the other credential
                // getters.
                return sEnc;
            }

            // Re-wraps the stored inner text in wfXML tags so that gsXMLDecrypt receives the same
            // shape gsXMLEncrypt produced in gbSaveAmazonWithoutToken.
            string sDec = XmlFunctions.gsXMLDecrypt("<wfXML>" + sEnc + "</wfXML>", sEncryption);
            return  sDec;
        }   // gsGetAccessKey


        /// <summary>
        /// Returns the secret key
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="MarketplaceID"></param>
        /// <returns></returns>
        internal static string gsGetSecretKey(ClientInfo oClientInfo, Int32 MarketplaceID)
        {
            // Reads the AmazonSecretKey column. gbSaveAmazonWithoutToken stores it together with
            // the access key, so these two values are written as a pair.
            string sEnc = DataMethods.gsGetDBValue(oClientInfo, "AmazonSecretKey", "tdAmazonMarketplaces", "MarketplaceID=" + MarketplaceID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //Prüfen ob Verschlüsselung abgeschaltet wurde (neue Einstellung)
            if (glGetAmazonProperty(oClientInfo, "AuthEncryption").Equals(0))
            {
                return sEnc;
            }

            // Decrypts the secret key the same way as the other credentials; the result is the
            // plain secret only when the value was saved under the current sEncryption key.
            string sDec = XmlFunctions.gsXMLDecrypt("<wfXML>" + sEnc + "</wfXML>", sEncryption);
            return  sDec;
        }   // gsGetSecretKey


        /// <summary>
        /// Returns the authorization token of the Marketplace-Account
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="MarketplaceID"></param>
        /// <returns></returns>
        internal static string gsGetMWSToken(ClientInfo oClientInfo, Int32 MarketplaceID)
        {
            // Reads the AmazonMWSToken column, which gbSaveAmazonToken writes. goCreateXMLHeader
            // uses it as MerchantIdentifier when token mode is active.
            string sEnc = DataMethods.gsGetDBValue(oClientInfo, "AmazonMWSToken", "tdAmazonMarketplaces", "MarketplaceID=" + MarketplaceID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);


            //Prüfen ob Verschlüsselung abgeschaltet wurde (neue Einstellung)
            if(glGetAmazonProperty(oClientInfo, "AuthEncryption").Equals(0))
            {
                return sEnc;
            }

            // Decryption path for the token, identical to the other getters, including the wfXML
            // wrapping that the save path removed.
            string sDec = XmlFunctions.gsXMLDecrypt("<wfXML>" + sEnc + "</wfXML>", sEncryption);
            return  sDec;
        }   // gsGetMWSToken

        /// <summary>
        /// Entscheidet ob MWS-Token verwendet wird oder über Access Key und Secret Key authentifiziert wird
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <returns></returns>
        public static bool gbUseMWSToken(ClientInfo oClientinfo)
        {
            // Token mode is the choice whenever AuthWithoutToken is 0, so a nonzero value is
            // needed to switch to access/secret key mode. gbValidateMarketplace repeats this exact
            // test to decide which credential columns must be filled.
            if (glGetAmazonProperty(oClientinfo, "AuthWithoutToken").Equals(0))
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// Returns a property from tdAmazonProperties
        /// Default Values will be used if this properties are empty or do not exist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPropertyName">Name of the division level property</param>
        /// <returns></returns>
        public static string gsGetAmazonProperty(ClientInfo oClientInfo, string sPropertyName)
        {
            // Two-level fallback: the stored value first, and if that is null or empty, the
            // hard-coded default from msGetPropertyDefault, which is "" for unknown names.
            // Example: RestoreRate_ListOrders not stored yields "1", while an unstored
            // NotificationUser yields "".
            string sValue = gsGetAmazonProperty(oClientInfo, sPropertyName,"");
            if (string.IsNullOrEmpty(sValue)) sValue = msGetPropertyDefault(sPropertyName);
            return sValue;
        }   // gsGetAmazonProperty


        /// <summary>
        /// Returns a property from tdAmazonProperties
        /// Default values will not be used if this properties are empty or do not exist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPropertyName"></param>
        /// <param name="sDefault">Value returned if no value or property was found in tsSettings</param>
        /// <returns></returns>
        public static string gsGetAmazonProperty(ClientInfo oClientInfo, string sPropertyName, string sDefault)
        {
            // No built-in default on this path: a missing row and a stored empty string are
            // treated alike and both are replaced by the caller's sDefault.
            string sValue = msGetPropertyValue(oClientInfo, sPropertyName);
            if (string.IsNullOrEmpty(sValue)) sValue = sDefault;
            return sValue;
        }   // gsGetAmazonProperty


        /// <summary>
        /// Returns a property from tdAmazonProperties
        /// Default Values will be used if this properties are empty or do not exist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPropertyName">Name of the division level property</param>
        /// <returns></returns>
        public static Int32 glGetAmazonProperty(ClientInfo oClientInfo, string sPropertyName)
        {
            // Integer view of the defaulted string getter. Example: MaxProductRecordsPerFeed not
            // stored gives "10000" from the defaults, which glCInt turns into 10000.
            return DataTypeFunctions.glCInt(gsGetAmazonProperty(oClientInfo, sPropertyName));
        }   // glGetAmazonProperty


        /// <summary>
        /// Returns a property from tdAmazonProperties
        /// Values will be used if this properties are empty or do not exist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPropertyName">Name of the division level property</param>
        /// <param name="lDefault">Default, if no setting was found or set</param>
        public static Int32 glGetAmazonProperty(ClientInfo oClientInfo, string sPropertyName, Int32 lDefault)
        {
            // The integer default is turned into text so it can pass through the three-argument
            // string overload, then converted back. msGetPropertyDefault is not consulted here;
            // IsVariantAddNumber unset with lDefault 0 yields 0.
            return DataTypeFunctions.glCInt(gsGetAmazonProperty(oClientInfo, sPropertyName, DataTypeFunctions.gsCStr(lDefault)));
        }   // glGetAmazonProperty


        /// <summary>
        /// Returns a property from tdAmazonProperties
        /// Default Values will be used if this properties are empty or do not exist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPropertyName">Name of the division level property</param>
        /// <returns></returns>
        public static Decimal gcGetAmazonProperty(ClientInfo oClientInfo, string sPropertyName)
        {
            // Decimal view used for restore rates, which may be fractional, such as the 0.5
            // default for RestoreRate_SubmitFeed.
            return DataTypeFunctions.gcCCur(gsGetAmazonProperty(oClientInfo, sPropertyName));
        }   // gcGetAmazonProperty


        /// <summary>
        /// Writes settings to table tdAmazonProperties. If setting with name and client does exist it will be overwritten.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sPropertyName"></param>
        /// <param name="sPropertyValue"></param>
        /// <returns>True on sucess</returns>
        public static bool gbSetAmazonProperty(ClientInfo oClientInfo, string sPropertyName, string sPropertyValue)
        {
            try
            {
                // Upsert on the row with DivisionNr 0: an existing row for the name is updated,
                // otherwise a new row is inserted. Name and value are quoted with gsStr2Sql.
                if (DataMethods.gbDBExists(oClientInfo, "*", "tdAmazonProperties", "PropertyName=" + DataTools.gsStr2Sql(sPropertyName) + " AND DivisionNr=0", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonProperties", "PropertyValue=" + DataTools.gsStr2Sql(sPropertyValue), "PropertyName=" + DataTools.gsStr2Sql(sPropertyName) + " AND DivisionNr=0");
                else
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAmazonProperties(PropertyName,DivisionNr,PropertyValue)VALUES(" + DataTools.gsStr2Sql(sPropertyName) + ",0," + DataTools.gsStr2Sql(sPropertyValue) + ")");
                // Success means none of the existence check, update or insert threw an exception.
                return true;
            }   // try
            catch
            {
                // Any exception is swallowed and reported only as false. The save methods further
                // down call this without looking at the result.
                return false;
            }   // catch
        }   // gbSetAmazonProperty


        /// <summary>
        /// Returns the time of the last successfull call or, if there is no last call, creation time of the most recent tdAmazonMWSProtocol datensatz
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sWebService">See PublicEnums.enuWebServiceTypes</param>
        /// <returns></returns>
        public static DateTime gdtGetLastCallTime(ClientInfo oClientInfo, string sWebService, string sFeedType, Int32 lMarketplaceID, bool bOnlyInfo)
        {
            // First looks for a marketplace-specific marker named
            // LastCall_<service>_<marketplace>, for example LastCall_ListOrders_3, with new
            // DateTime(0) as the fallback. The following comparison with dtNull decides whether
            // that marker counts as found.
            DateTime dtResult = DataMethods.gdtGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProperties", "PropertyName=" + DataTools.gsStr2Sql("LastCall_" + sWebService + "_" + lMarketplaceID.ToString()) + " AND DivisionNr=0", new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (dtResult == DataTypeFunctions.dtNull)
            {
                // Falls back to the service-wide marker LastCall_<service>, which carries no
                // marketplace suffix.
                dtResult = DataMethods.gdtGetDBValue(oClientInfo, "PropertyValue", "tdAmazonProperties", "PropertyName=" + DataTools.gsStr2Sql("LastCall_" + sWebService) + " AND DivisionNr=0", new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            if (dtResult != DataTypeFunctions.dtNull)
            {
                // When not in info mode, the service-wide marker is deleted after it has been
                // read, so it acts once. The marketplace-specific marker is not touched by this
                // delete. gbNextCallPossible passes true, so a mere check leaves the marker in
                // place.
                if(!bOnlyInfo) DataMethods2.glDBDelete(oClientInfo, "tdAmazonProperties", "PropertyName=" + DataTools.gsStr2Sql("LastCall_" + sWebService) + " AND DivisionNr=0");
                return dtResult;
            }
            else
            {
                if (string.IsNullOrEmpty(sFeedType))
                {
                    // Without any marker, the latest CallTime in tdAmazonMWSProtocol for this
                    // service and marketplace is used.
                    dtResult = DataMethods.gdtGetDBValue(oClientInfo, "MAX(CallTime)", "tdAmazonMWSProtocol", "WebServiceType=" + DataTools.gsStr2Sql(sWebService) + " AND MarketplaceID=" + lMarketplaceID.ToString(), new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else
                {
                    // A feed type narrows the protocol search to rows of that feed, so different
                    // feeds of one service keep separate last-call times.
                    dtResult = DataMethods.gdtGetDBValue(oClientInfo, "MAX(CallTime)", "tdAmazonMWSProtocol", "WebServiceType=" + DataTools.gsStr2Sql(sWebService) + " AND FeedType=" + DataTools.gsStr2Sql(sFeedType) + " AND MarketplaceID=" + lMarketplaceID.ToString(), new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                if (dtResult == DataTypeFunctions.dtNull)
                {
                    // With no protocol row at all, the marketplace's OrderCreatedAfterDate serves
                    // as the starting point.
                    dtResult = DataMethods.gdtGetDBValue(oClientInfo, "OrderCreatedAfterDate", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketplaceID.ToString(), new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                if (dtResult == DataTypeFunctions.dtNull)
                {
                    //Vor 20 Tagen
                    DateTime dtNow = DateTime.Now;
                    dtNow = dtNow.Date;
                    // Last resort: midnight of the current day minus 20 days. A call at 14:30
                    // therefore returns 00:00 twenty days earlier.
                    dtResult = dtNow.AddDays(-20);
                }
                return dtResult;
            }
        }   // gdtGetLastCallTime
        /// <summary>
        /// Convenience overload that runs in consuming mode (bOnlyInfo false), so a found
        /// service-wide marker is deleted.
        /// </summary>
        public static DateTime gdtGetLastCallTime(ClientInfo oClientInfo, string sWebService, string sFeedType, Int32 lMarketplaceID)
        {
            return gdtGetLastCallTime(oClientInfo, sWebService, sFeedType, lMarketplaceID,false);
        }


        /// <summary>
        /// Ermittel die Anzahl der Requests (insgesamt, gegen die einzelnen Methoden) die geschickt wurden
        /// aber noch fehlende Antworten haben.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sWebServiceType">OrderAPI bzw. FillFeedsAPI</param>
        /// <returns></returns>
        public static Int32 glGetOpenRequests(ClientInfo oClientInfo, string sWebServiceType)
        {
            Int32 lOpenRequests = glGetAmazonProperty(oClientInfo, "RequestQuota_" + sWebServiceType);
            Int32 lRestoreInSeconds = DataTypeFunctions.glCInt(gcGetAmazonProperty(oClientInfo, "RestoreRate_" + sWebServiceType));
            return 0;
        }   // glGetOpenRequests


        /// <summary>
        /// Returns true, if the last call was some time ago and the next call is possible without exceeding the webservice quota
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sWebServiceType">See PublicEnums.enuWebServiceTypes</param>
        public static bool gbNextCallPossible(ClientInfo oClientInfo, string sWebServiceType, string sFeedType = "", Int32 lMarketplaceID = 0)
        {
            // The restore rate is treated as calls per minute, and the rate multiplied by the
            // minutes since the last call must reach 1. Example: a rate of 0.5 needs 2 minutes
            // (0.5 × 2 = 1), and a rate of 10 needs 0.1 minutes, which is 6 seconds.
            decimal cWebServiceQuota = gcGetAmazonProperty(oClientInfo, "RestoreRate_" + sWebServiceType);
            // Info mode, so checking whether a call is allowed does not consume the service-wide
            // LastCall marker.
            DateTime dtLastCallTime = gdtGetLastCallTime(oClientInfo, sWebServiceType, sFeedType, lMarketplaceID,true);
            // A last call time in the future gives a negative span, so the product stays below 1
            // and the method returns false.
            var ts = DateTime.Now - dtLastCallTime;
            if ((double)cWebServiceQuota * ts.TotalMinutes >= 1) // time since last request is greater than (seconds per request)
            {
                // Second gate: any protocol row for this service submitted within the last two
                // days that still has no SuccessTime blocks the next call. Unanswered rows older
                // than two days no longer block.
                String dbDatas = "WebServiceType=" + DataTools.gsStr2Sql(sWebServiceType);
                dbDatas += " AND SuccessTime IS NULL AND SubmitTime > " + DateTime.Now.AddDays(-2).gs2Sql();
                // Marketplace 0 (the default) and an empty feed type leave those filters out, so
                // pending calls of any marketplace or feed type then count.
                if (lMarketplaceID > 0)
                {
                    dbDatas += " AND MarketplaceID=" + lMarketplaceID.ToString();
                }
                if (!string.IsNullOrEmpty(sFeedType))
                {
                    dbDatas += " AND FeedType=" + DataTools.gsStr2Sql(sFeedType);
                }
                // True only when both the rate gate passes and no pending row matches the filter
                // built above.
                return !DataMethods.gbDBExists(oClientInfo, "1", "tdAmazonMWSProtocol", dbDatas, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient); //Anzahl abgesendeter aber noch nicht beantworteter Aufrufe der Methode = Anzahl parallele Aufrufe
            }
            else
                return false;
        }   // gbNextCallPossible


        /// <summary>
        /// Returns path for new request to webservice
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sWebServiceType"></param>
        /// <returns></returns>
        public static string gsGetNewRequestFilePath(ClientInfo oClientInfo, string sWebServiceType, string sFeedType, Int32 lMarketplaceID)
        {
            // Thin wrapper that puts the file into the Request subfolder. It returns "" when
            // AmazonLogDirectory is not configured.
            return msGetFilePath(oClientInfo, sWebServiceType, sFeedType, "Request",lMarketplaceID);
        }   // gsGetNewRequestFilePath


        /// <summary>
        /// Returns path for new response from webservice
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sWebServiceType"></param>
        /// <returns></returns>
        public static string gsGetNewResponseFilePath(ClientInfo oClientInfo, string sWebServiceType, string sFeedType, Int32 lMarketplaceID)
        {
            // Same as the request variant but under the Response subfolder. Both share the naming
            // scheme built in msGetFilePath.
            return msGetFilePath(oClientInfo, sWebServiceType, sFeedType, "Response", lMarketplaceID);
        }   // gsGetNewResponseFilePath



        /// <summary>
        /// Returns true if MarktetplaceID ist valid, otherweise false
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketPlaceID"></param>
        /// <returns></returns>
        public static bool gbValidateMarketplace(ClientInfo oClientInfo, Int32 lMarketPlaceID)
        {
            Recordset rs;
            string sAmazonMWSUrl = "";
            string sAmazonMarketplaceKey = "";

            // Resolves the account's Amazon marketplace key, then looks up that key's MWS URL in
            // tdAmazonSystemMarketplaces on the default data source rather than the client one.
            sAmazonMarketplaceKey = DataMethods.gsGetDBValue(oClientInfo, "AmazonMarketplaceID", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketPlaceID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (!string.IsNullOrEmpty(sAmazonMarketplaceKey))
                sAmazonMWSUrl = DataMethods.gsGetDBValue(oClientInfo, "MarketplaceMWSURL", "tdAmazonSystemMarketplaces", "MarketplaceKey=" + DataTools.gsStr2Sql(sAmazonMarketplaceKey), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);

            // The stored AmazonMWSUrl is only overwritten when the lookup produced a value, so an
            // unknown or empty key keeps the existing URL.
            if (!string.IsNullOrEmpty(sAmazonMWSUrl))
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaces", "AmazonMWSUrl=" + DataTools.gsStr2Sql(sAmazonMWSUrl), "MarketplaceID=" + lMarketPlaceID.ToString());

            // The row is read after the URL update, so the checks below see the current state of
            // the account.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketPlaceID.ToString());
            //Prüfung ob es Marketplace gibt
            if (rs.EOF)
            {
                // Each failing check adds one translated message to oClientInfo.oErrors and
                // returns at once, so the caller sees only the first problem found.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Marktplatz konnte nicht gefunden werden"));
                return false;
            }
            else
            {
                //AMWSID ist leer
                if (string.IsNullOrEmpty(rs["AmazonMarketplaceID"].sValue))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Marktplatzkennung ist nicht hinterlegt"));
                    return false;
                }
                // Credential checks follow the same AuthWithoutToken switch as gbUseMWSToken:
                // token mode requires AmazonMWSToken, and key mode requires both AmazonAccessKey
                // and AmazonSecretKey. The columns are tested as stored, without decrypting them.
                if (glGetAmazonProperty(oClientInfo, "AuthWithoutToken").Equals(0))
                {
                    //MWSToken ist leer
                    if (string.IsNullOrEmpty(rs["AmazonMWSToken"].sValue))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "MWS Token ist nicht hinterlegt"));
                        return false;
                    }
                }
                else
                {
                    //AccessKey ist leer
                    if (string.IsNullOrEmpty(rs["AmazonAccessKey"].sValue))
                    {
                        // In key mode an empty access key fails before the secret key is looked
                        // at.
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "AccessKey ist nicht hinterlegt"));
                        return false;
                    }
                    if(string.IsNullOrEmpty(rs["AmazonSecretKey"].sValue))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SecretKey ist nicht hinterlegt"));
                        return false;
                    }
                }
                //MerchantID ist leer
                if (string.IsNullOrEmpty(rs["AmazonMerchantID"].sValue))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Händlerkennung ist nicht hinterlegt"));
                    return false;
                }
                //Preisliste ist leer
                if (rs["PriceListID"].lValue == 0)
                {
                    // A PriceListID of 0 counts as missing and fails validation.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dem Marktplatz ist keine Preisliste zugeordnet"));
                    return false;
                }
                //Belegtyp ist leer
                if (rs["OrderTypeID"].lValue == 0)
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dem Marktplatz ist kein Belegtyp zugeordnet"));

            }

            // A missing order type only records an error and does not fail validation, so true can
            // come back while oErrors holds an entry.
            return true;
        }   // gbValidateMarketplace

        /// <summary>
        /// Creates an XmlNode head. It contains all properties, that are needed in following XmlRequests (document version, merchant identifier)
        /// </summary>
        /// <param name="oXml"></param>
        /// <param name="lMarketplaceID">Page in tdAmazonMarketplaces</param>
        public static XmlNode goCreateXMLHeader(ClientInfo oClientInfo, XmlDocument oXml, Int32 lMarketplaceID)
        {
            // Builds a Header element that is created by the document but not appended to it; the
            // caller must insert the returned node. DocumentVersion is always 1.01.
            XmlNode oXmlRoot = oXml.createElement("Header");
            XmlNode oXmlNode = oXml.createElement("DocumentVersion");
            oXmlNode.text = "1.01";
            oXmlRoot.appendChild(oXmlNode);
            oXmlNode = oXml.createElement("MerchantIdentifier");
            // In token mode MerchantIdentifier carries the decrypted MWS token, otherwise the
            // decrypted seller ID, so the header follows the same credential switch as validation.
            if (gbUseMWSToken(oClientInfo))
            {
                oXmlNode.text = gsGetMWSToken(oClientInfo, lMarketplaceID);
            }
            else
            {
                oXmlNode.text = gsGetSellerID(oClientInfo, lMarketplaceID);
            }
            oXmlRoot.appendChild(oXmlNode);

            return oXmlRoot;
        }


        /// <summary>
        /// Transform DateTime to an UTC-Date in the right format for Amazon.
        /// </summary>
        /// <param name="dtDate">DateTime value to be transformed</param>
        /// <returns>UTC-DateTime as a String with right format for Amazon</returns>
        public static String gsDateToAmazon(DateTime dtDate)
        {
            // Builds yyyy-MM-ddTHH:mm:ssZ from the DateTime's own fields without converting time
            // zones, so the Z suffix is only accurate when the caller passes a UTC value. Month,
            // day, hour, minute and second are zero-padded to two digits, so month 3 and second 7
            // become 03 and 07.
            string sData = DataTypeFunctions.gsCStr(dtDate.Year);

            sData += "-";
            sData += StringFunctions.Format(dtDate.Month, "00");

            sData += "-";
            sData += StringFunctions.Format(dtDate.Day, "00");

            sData += "T";
            sData += StringFunctions.Format(dtDate.Hour, "00");

            sData += ":";
            sData += StringFunctions.Format(dtDate.Minute, "00");

            sData += ":";
            sData += StringFunctions.Format(dtDate.Second, "00");

            // The trailing Z marks the text as UTC regardless of the Kind of dtDate.
            sData += "Z";

            return sData;
        }   // gsDateToAmazon

        /// <summary>
        /// Reads the tag from tdAmazonProductDetailTypes on the default data source rather than the
        /// client database; an unknown type ID yields "".
        /// </summary>
        public static string gsGetProductDetailTypeTag(ClientInfo oClientInfo, Int32 lProductDetailType)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "ProductDetailTypeTag", "tdAmazonProductDetailTypes", "ProductDetailTypeID=" + lProductDetailType.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
        }

        /// <summary>
        /// Same lookup as the tag method, returning the XSD name column instead.
        /// </summary>
        public static string gsGetProductDetailXSDName(ClientInfo oClientInfo, Int32 lProductDetailType)
        {
            return DataMethods.gsGetDBValue(oClientInfo, "ProductDetailXSDName", "tdAmazonProductDetailTypes", "ProductDetailTypeID=" + lProductDetailType.ToString(),"",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
        }
        /// <summary>
        /// Findet anhand der SellerSku (Artikelnummer oder Variantennummer) und des Asins die passende wms Artikel- und Varinaten-ID
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sSellerSKU"></param>
        /// <param name="sASIN"></param>
        /// <returns>ArtikelID.VariantenID.FBAExtension Flag(-1 oder 0)  wenn ArtikelID = 0 dann Variante nicht gefunden</returns>
        public static string gsFindProduct(ClientInfo oClientInfo, string sSellerSKU, string sASIN = "")
        {
            Int32 lProdID = 0;
            Int32 lVariantID = 0;
            Int32 lIsFBAExtension = 0;
            // The ASIN is tried first: an active Amazon product carrying that ASIN. Only if none
            // is found are active Amazon variant rows checked, joined to their product.
            if (!string.IsNullOrEmpty(sASIN))
            {
                lProdID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdAmazonProducts", "IsActive<>0 AND AmazonStandardItemNumber=" + DataTools.gsStr2Sql(sASIN),0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lProdID == 0)
                {
                    //Varianten Abfrage
                    lProdID = DataMethods.glGetDBValue(oClientInfo, "apv.ProductID", "tdAmazonProductVariants apv INNER JOIN tdAmazonProducts ap ON apv.ProductID=ap.ProductID", "apv.InActive=0 AND apv.AmazonStandardItemNumber=" + DataTools.gsStr2Sql(sASIN), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The variant ID is read by a second query with the same filter, and only
                    // after a product ID was found.
                    if (lProdID != 0)
                        lVariantID = DataMethods.glGetDBValue(oClientInfo, "apv.VariantID", "tdAmazonProductVariants apv INNER JOIN tdAmazonProducts ap ON apv.ProductID=ap.ProductID", "apv.InActive=0 AND apv.AmazonStandardItemNumber=" + DataTools.gsStr2Sql(sASIN), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }
            // The SKU path runs only when the ASIN gave no product, so a matching ASIN wins over
            // any SKU.
            if (lProdID == 0 && !string.IsNullOrEmpty(sSellerSKU))
            {
                string sExten = gsGetAmazonProperty(oClientInfo, "FBAProductNumberExtension");
                // Case-insensitive suffix match against FBAProductNumberExtension. On a match the
                // flag becomes -1 and the suffix is cut off before the lookup; with extension
                // -FBA, SKU 4711-fba becomes 4711.
                if (!string.IsNullOrEmpty(sExten) && StringFunctions.Right(sSellerSKU, sExten.Length).ToLower() == sExten.ToLower())
                {
                    lIsFBAExtension = -1;
                    sSellerSKU = StringFunctions.Left(sSellerSKU, sSellerSKU.Length - sExten.Length);
                }
                // An exact match on the product number is tried before any variant search.
                lProdID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(sSellerSKU), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lProdID == 0)
                {
                    string sWhere;
                    // With IsVariantAddNumber nonzero, the SKU is compared with product number +
                    // VariantDelimiter + AddNumber; product 4711 with AddNumber red and delimiter
                    // "-" matches 4711-red. Otherwise the SKU is compared with AddNumber alone.
                    if (glGetAmazonProperty(oClientInfo, "IsVariantAddNumber", 0) != 0)
                    {
                        string sVariantDelimiter = gsGetAmazonProperty(oClientInfo, "VariantDelimiter");
                        // The concatenation is done in SQL, so the delimiter (default "-") must
                        // match exactly how SKUs were composed.
                        sWhere = "(p.ProductNumber + " + DataTools.gsStr2Sql(sVariantDelimiter) + " + pv.AddNumber)=" + DataTools.gsStr2Sql(sSellerSKU);
                    }
                    else
                        sWhere = "pv.AddNumber=" + DataTools.gsStr2Sql(sSellerSKU); // Varianten unter sSellerSKU gefunden ermitteln

                    // Product and variant IDs again come from two queries sharing sWhere, the
                    // variant query running only when a product was found.
                    lProdID = DataMethods.glGetDBValue(oClientInfo, "p.ProductID", "tdProducts p INNER JOIN tdProductVariants pv ON p.ProductID=pv.ProductID", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lProdID != 0)
                        lVariantID = DataMethods.glGetDBValue(oClientInfo, "pv.VariantID", "tdProducts p INNER JOIN tdProductVariants pv ON p.ProductID=pv.ProductID", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }
            // When a variant was found, the product ID is re-read from tdProductVariants, so the
            // returned product is the variant's owner in the sales tables.
            if (lVariantID != 0) lProdID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProductVariants", "VariantID=" + lVariantID.ToString(),0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            
            // The result is "productID;variantID;flag", for example 12;0;-1 for a product found
            // through the FBA suffix, or "" when nothing matched.
            if (lProdID == 0) return "";
            else return lProdID.ToString() + ";" + lVariantID.ToString() + ";" + lIsFBAExtension.ToString();
        }

        /// <summary>
        /// Erstellt einen Eintrag im Log (Entity URL und ID wie Ereignisprotokoll) öffnet eine neue Datenbankverbindung und löscht immer sehr alte Datensätze aus dem Logg heraus
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sMessage"></param>
        /// <param name="sEntity"></param>
        /// <param name="sRecordID"></param>
        public static void gWriteLog(ClientInfo oClientInfo, string sMessage, string sEntity, string sRecordID)
        {
            String dbDatas;

            int lLogID;
            try
            {
                // Trims the log before writing: IDs more than 10000 below the current maximum are
                // deleted, so a maximum of 25000 removes IDs below 15000. The read uses nolock,
                // and failures in this block are ignored so the new entry is still written.
                lLogID = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tdAmazonMessageLog with (nolock)", "", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // With an empty log the maximum read back is 0, giving a delete of IDs below
                // -10000.
                dbDatas = "DELETE FROM tdAmazonMessageLog WHERE LogID<" + (lLogID - 10000).ToString();
                DataMethods2.glDBExecuteNoTrans(oClientInfo, dbDatas, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            catch { }

            //Cut Message wenn Parameter gesetzt
            int lMaxLength = glGetAmazonProperty(oClientInfo, "MaxLogMessageLength");
            // A MaxLogMessageLength of 0 or less keeps the full message; otherwise the text is cut
            // to that many characters.
            if (lMaxLength > 0) sMessage = StringFunctions.Left(sMessage, lMaxLength);

            // The new ID comes from RecordID rather than from the maximum read above, so the
            // trimming and numbering are independent.
            lLogID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMessageLog");

            // Values are bound as query parameters, so message text, entity and record ID need no
            // escaping.
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("LogID", lLogID);
            oParams.AddParamString("MessageText", sMessage);
            oParams.AddParamString("Entity", sEntity);
            oParams.AddParamString("RecordID", sRecordID);

            dbDatas = "INSERT INTO tdAmazonMessageLog(LogID,MessageText,Entity,RecordID)VALUES(@LogID,@MessageText,@Entity,@RecordID)";
            try
            {
                // Runs without a transaction, and any insert error is swallowed, so a logging
                // failure does not reach the caller.
                DataMethods2.glDBExecuteNoTransPQ(oClientInfo, dbDatas, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            catch { }
        }   // gWriteLog

        private static string msGetFilePath(ClientInfo oClientInfo, string sWebServiceType, string sFeedType, string sType, Int32 lMarketPlaceID)
        {
            string sPath;
            string sResult;

            // The base directory comes from the AmazonLogDirectory setting in tsSettings on the
            // default data source. Without it no path is built and "" is returned.
            sPath = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("AmazonLogDirectory"), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            if (string.IsNullOrEmpty(sPath)) return "";

            // The current database name and the Request or Response type are added as subfolders,
            // so each client database logs into its own tree.
            sPath += @"\" + oClientInfo.oClientProperties.get_sCurrentDatabase(false) + @"\" + sType + @"\";

            // Name pattern: service_feed_yyyyMMdd_HHmmss_marketplace.xml. ListOrders with an empty
            // feed type and marketplace 3 at 14:05:09 gives ListOrders__<date>_140509_3.xml, so
            // two calls with the same arguments in the same second get the same name.
            sResult = sPath + sWebServiceType + "_" + sFeedType + "_" + DateTime.Now.Year.ToString();
            sResult += StringFunctions.Format(DateTime.Now.Month, "00");
            sResult += StringFunctions.Format(DateTime.Now.Day, "00");
            sResult += "_";
            sResult += StringFunctions.Format(DateTime.Now.Hour, "00");
            sResult += StringFunctions.Format(DateTime.Now.Minute, "00");
            sResult += StringFunctions.Format(DateTime.Now.Second, "00");
            if (lMarketPlaceID > 0)
            {
                sResult += "_" + lMarketPlaceID.ToString();
            }
            else
            {
                // A marketplace ID of 0 or less is written as _EU instead of a number.
                sResult += "_EU";
            }
            sResult += ".xml";

            // Only the directory is created here; the file itself is left to the caller.
            if (!Directory.Exists(sPath)) Directory.CreateDirectory(sPath);

            return sResult;
        }   // msGetFilePath


        private static string msGetPropertyValue(ClientInfo oClientInfo, string sPropertyName)
        {
            // Cached read filtered by property name only, without DivisionNr; an empty result lets
            // the public getters apply their fallbacks.
            return DataMethods.gsGetDBValueCache(oClientInfo, "PropertyValue", "tdAmazonProperties", "PropertyName=" + DataTools.gsStr2Sql(sPropertyName), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }   // msGetPropertyValue


        private static string msGetPropertyDefault(string sPropertyName)
        {
            // Names are compared upper-cased, so lookups are case-insensitive. Any name not
            // listed, including AuthEncryption and AuthWithoutToken, defaults to "". Restore rates
            // here are the per-minute values gbNextCallPossible multiplies by elapsed minutes.
            switch (sPropertyName.ToUpper())
            {
                case "MOCKSESSION":
                    return "";
                case "APPLICATIONNAME":
                    return "dorrador";
                case "APPLICATIONVERSION":
                    return "4.2";
                case "REQUESTQUOTA_SUBMITFEED":
                    return "15";
                case "RESTORERATE_SUBMITFEED":
                    return DataTypeFunctions.gsCStr(0.5);
                case "REQUESTQUOTA_LISTORDERS":
                    return "6";
                case "RESTORERATE_LISTORDERS":
                    return "1";
                case "RESTORERATE_REPORTSAPI":
                    return "1";
                case "REQUESTQUOTA_LISTORDERSBYNEXTTOKEN":
                    return "6";
                case "RESTORERATE_FEEDSAPI":
                    return DataTypeFunctions.gsCStr(0.5);
                case "RESTORERATE_GETORDER":
                    return "1";
                case "REQUESTQUOTA_GETORDER":
                    return "6";
                case "RESTORERATE_LISTORDERSBYNEXTTOKEN":
                    return "1";
                case "REQUESTQUOTA_LISTORDERITEMS":
                    return "30";
                case "REQUESTQUOTA_LISTORDERITEMSBYNEXTTOKEN":
                    return "30";
                case "RESTORERATE_LISTORDERITEMS":
                    return "30";
                case "RESTORERATE_LISTORDERITEMSBYNEXTTOKEN":
                    return "30";
                case "RESTORERATE_GETFEEDSUBMISSIONLIST":
                    return "10";
                case "RESTORERATE_GETFEEDSUBMISSIONRESULT":
                    return "10";
                case "STANDARDFULFILLMENTLATENCY":
                    return "1";
                case "QUANTITYSTOCKMODE":
                    return "0";
                case "FULFILLMENTWAREHOUSEID":
                    return "0";
                case "MAXPRODUCTRECORDSPERFEED":
                    return "10000";
                case "VARIANTDELIMITER":
                    return "-";
                case "MAXGETORDERRECORDSPERFEED":
                    return "50";
            }
            return "";
        }   // msGetPropertyDefault

        /// <summary>
        /// Erzeugt eine neue Benachrichtigung mit Text und Beschreibung,.
        /// User ist von tdAmazonProperties ist bestimmt. Fälligkeit ist heute.
        /// TaskType =0 (nicht zugeordnete Aufgaben)
        /// </summary>
        /// <param name="sTaskText"></param>
        /// <param name="sTaskDesc"></param>
        /// <returns></returns>
        public static void gSendAdminTask(ClientInfo oClientInfo, string sTaskDesc, string sTaskText)
        {
            string user;

            Task oTask = new Task();

            // NotificationUser names the recipient; if it is missing or empty, no task is created
            // at all.
            user = gsGetAmazonProperty(oClientInfo, "NotificationUser");
            //Keine Benachrichtigung wenn reciever nicht gesetzt
            if (String.IsNullOrEmpty(user)) return;

            // gbNew prepares oMember, so it must run before the properties are set on that member.
            oTask.gbNew(oClientInfo);
            var task = oTask.oMember;

            task.set_Prop("UserName", user);
            task.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            // Task date and due date are both today; CreationDate is passed as an SQL date string
            // from gsDateTime2Sql, while the other dates are DateTime values.
            task.set_Prop("TaskDate", DateTime.Today);
            task.set_Prop("TaskDueDate", DateTime.Today);
            task.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            task.set_Prop("TaskType", 0);
            task.set_Prop("TaskText", sTaskText);
            task.set_Prop("TaskDesc", sTaskDesc);
            // Saved with both flags false, and the return value is not checked, so a failed save
            // is not reported.
            oTask.glSave(oClientInfo, false, false);
        }   // gSendAdminTask

        /// <summary>
        /// Findet die Texterweiterungen für TDName Felder (durch den Namenssplit bzw. gleich lautende Felder gibt es viele IndentNames)
        /// Es wird immer nur die erste gefunden
        /// Die Texterweiterungen müssen im Dictionary eingetragen sein
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sElementName"></param>
        /// <returns></returns>
        public static string gsGetNameTranslation(ClientInfo oClientInfo, string sElementName)
        {
            // Delegates to the dictionary with type "D" for the tdAmazonProductProperties table.
            return Dictionary.gsGetDBFieldDescription(oClientInfo, sElementName, "D", "tdAmazonProductProperties");
        }

        /// <summary>
        /// Erzeugt eine neue Versandkostenposition mit dem Versandartikel der Versandbedingung an einem Auftrag
        /// Vorher muss ein gültiger Auftrag arbeitsbereit geladen worden sein (bNew, bGetByID oder gbCreateOrder)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder"></param>
        /// <param name="cShipmentAmount"></param>
        /// <returns></returns>
        public static bool gbAddShipmentCosts(ClientInfo oClientInfo, SalesOrder oOrder, decimal cShipmentAmount)
        {
            string sShipmentCond;
            Int32 lShipmentProdID;
            SalesOrderPos oOrderPos;

            // The order's shipment condition name selects the shipping product. No condition, or a
            // condition without a mapped product, adds nothing and still returns true.
            sShipmentCond = oOrder.oMember.get_sProp("ShipmentCondition", "");
            if (string.IsNullOrEmpty(sShipmentCond)) return true;

            // The name is looked up in tdShipmentConditions; a product ID of 0 there means no
            // shipping line is wanted.
            lShipmentProdID = DataMethods.glGetDBValue(oClientInfo, "ShipmentCondProductID", "tdShipmentConditions", "ShipmentCondName=" + sShipmentCond.gs2Sql(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lShipmentProdID == 0) return true;

            oOrderPos = new SalesOrderPos();
            // The position is created as a product position and then bound to the shipping product
            // through gbSetProduct, which needs the loaded order passed in.
            oOrderPos.gbNew(oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
            if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oOrderPos, lShipmentProdID, false))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Versandartikel konnte nicht gesetzt werden."));
                return false;
            }

            // One unit at the given amount; PriceDecimals is set to the string "-1".
            oOrderPos.oMember.set_Prop("Quantity", 1);
            oOrderPos.oMember.set_Prop("Price", cShipmentAmount);
            oOrderPos.oMember.set_Prop("PriceDecimals", "-1");

            // Appended at the end, then positions are renumbered so the new line fits the order's
            // numbering.
            oOrder.Positions.bAdd(oOrderPos, -1);

            // The renumbering result is not checked; the method reports true once the position was
            // added.
            SalesOrderMethods.gbRenumberPos(oClientInfo, oOrder);

            return true;
        }   // gbAddShipmentCosts

        /// <summary>
        /// Erzeugt eine neue Versandrabatt an einem Auftrag
        /// Vorher muss ein gültiger Auftrag arbeitsbereit geladen worden sein (bNew, bGetByID oder gbCreateOrder)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder"></param>
        /// <param name="cShipmentDiscount"></param>
        /// <param name="lMarketPlaceID"></param>
        /// <returns></returns>
        public static bool gbAddShipmentDiscount(ClientInfo oClientInfo, SalesOrder oOrder, decimal cShipmentDiscount, Int32 lMarketPlaceID)
        {
            Int32 lShipDiscProdID = 0;

            // The discount product comes from the marketplace row; 0 or a negative value means no
            // discount line, and true is returned.
            lShipDiscProdID = DataMethods.glGetDBValue(oClientInfo, "ShipmentDiscProductID", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketPlaceID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lShipDiscProdID <= 0) return true;

            //Nur eintragen wenn Shipment Discount auch existiert
            SalesOrderPos oOrderPos = new SalesOrderPos();
            oOrderPos.gbNew(oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);

            if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oOrderPos, lShipDiscProdID, false))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Versanddiscount Artikel konnte nicht gesetzt werden."));
                return false;
            }

            oOrderPos.oMember.set_Prop("Quantity", 1);
            // The discount is stored as a negative price, so a discount of 4.90 becomes -4.90 and
            // lowers the order total.
            oOrderPos.oMember.set_Prop("Price", cShipmentDiscount * -1);
            oOrderPos.oMember.set_Prop("PriceDecimals", "-1");

            oOrder.Positions.bAdd(oOrderPos, -1);

            SalesOrderMethods.gbRenumberPos(oClientInfo, oOrder);

            return true;
        }

        /// <summary>
        /// Erzeugt eine neue Promotion an einem Auftrag
        /// Vorher muss ein gültiger Auftrag arbeitsbereit geladen worden sein (bNew, bGetByID oder gbCreateOrder)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder"></param>
        /// <param name="cPromotionDiscount"></param>
        /// <param name="lMarketPlaceID"></param>
        /// <returns></returns>
        public static bool gbAddPromotionDiscount(ClientInfo oClientInfo, SalesOrder oOrder, decimal cPromotionDiscount, Int32 lMarketPlaceID)
        {
            Int32 lPromDiscprodID = 0;

            // Promotion discounts use the marketplace's PromotionDiscProductID; a missing mapping
            // is not an error.
            lPromDiscprodID = DataMethods.glGetDBValue(oClientInfo, "PromotionDiscProductID", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketPlaceID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPromDiscprodID <= 0) return true;

            //Nur eintragen wenn Promotion Discount auch existiert
            SalesOrderPos oOrderPos = new SalesOrderPos();
            oOrderPos.gbNew(oClientInfo, TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);

            if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oOrderPos, lPromDiscprodID, false))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Promotiondiscount Artikel konnte nicht gesetzt werden."));
                return false;
            }

            oOrderPos.oMember.set_Prop("Quantity", 1);
            // Negated like the shipping discount, so a promotion of 2.00 becomes a line of -2.00.
            oOrderPos.oMember.set_Prop("Price", cPromotionDiscount * -1);
            oOrderPos.oMember.set_Prop("PriceDecimals", "-1");

            oOrder.Positions.bAdd(oOrderPos, -1);

            SalesOrderMethods.gbRenumberPos(oClientInfo, oOrder);

            return true;
        }

        /// <summary>
        /// Ermittelt aus einem Orderimte die gesamtsumme aller Versandkosten (Mwst.)
        /// </summary>
        /// <param name="oItem"></param>
        /// <returns></returns>
        internal static decimal mcGetShipmentPrice(MarketplaceWebServiceOrders.Model.OrderItem oItem)
        {
            decimal cResult = 0;
            decimal cTempValue = 0;

            if (oItem.ShippingPrice != null)
            {
                // Amount is parsed as en-US, where only a decimal point is allowed, so "4.99"
                // gives 4.99. A leading sign or a thousands separator makes this parse fail, so
                // "-1.50" goes to the fallback, which swaps the point for a comma and converts
                // with gcCCur.
                if (!decimal.TryParse(oItem.ShippingPrice.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("en-us"), out cTempValue))
                {
                    cTempValue = DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.ShippingPrice.Amount, ".", ",", true));
                }
                // A zero result, whether it came from the parse or the fallback, triggers one more
                // gcCCur conversion of the comma form, so "0.00" also runs through that path.
                if (cTempValue == 0)
                {
                    cResult += DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.ShippingPrice.Amount, ".", ",", true));
                }
                else
                {
                    cResult += cTempValue;
                }

                return cResult;
            }

            // An item without a ShippingPrice object contributes 0.
            return 0;
        }   // mcGetShipmentPrice

        /// <summary>
        /// Ermittelt aus einem Orderitem den Versandrabatt (Mwst.)
        /// </summary>
        /// <param name="oItem"></param>
        /// <returns></returns>
        internal static decimal mcGetShipmentDiscount(MarketplaceWebServiceOrders.Model.OrderItem oItem)
        {
            decimal cResult = 0;
            decimal cTempValue = 0;

            if (oItem.ShippingDiscount != null)
            {
                // Same two-step parsing as mcGetShipmentPrice, applied to ShippingDiscount. The
                // value is returned as sent; gbAddShipmentDiscount is the one that negates the
                // amount it receives.
                if (!decimal.TryParse(oItem.ShippingDiscount.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("en-us"), out cTempValue))
                {
                    cTempValue = DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.ShippingDiscount.Amount, ".", ",", true));
                }
                if (cTempValue == 0)
                {
                    cResult += DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.ShippingDiscount.Amount, ".", ",", true));
                }
                else
                {
                    cResult += cTempValue;
                }

                return cResult;

            }

            return 0;
        }   // mcGetShipmentDiscount

        /// <summary>
        /// Ermittelt aus einem Orderitem die Promotion Discount (Mwst.)
        /// </summary>
        /// <param name="oItem"></param>
        /// <returns></returns>
        internal static decimal mcGetPromotionDiscount(MarketplaceWebServiceOrders.Model.OrderItem oItem)
        {
            decimal cResult = 0;
            decimal cTempValue = 0;

            if (oItem.PromotionDiscount != null)
            {
                // Same parsing again, for PromotionDiscount; an item without that object returns
                // 0.
                if (!decimal.TryParse(oItem.PromotionDiscount.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("en-us"), out cTempValue))
                {
                    cTempValue = DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.PromotionDiscount.Amount, ".", ",", true));
                }
                if (cTempValue == 0)
                {
                    cResult += DataTypeFunctions.gcCCur(StringFunctions.Replace(oItem.PromotionDiscount.Amount, ".", ",", true));
                }
                else
                {
                    cResult += cTempValue;
                }

                return cResult;
            }

            return 0;
        }   // mcGetPromotionDiscount

        /// <summary>
        /// Sucht die Kunden-ID oder legt aus der Amazon Adresse einen neuen Kunden an
        /// (Lädt aus dem Auftrag die Rechnungsadresse des Betriebs als als doppelten Namen - nach DoubleCheck wird ein Dynamic Object erzeugt - prüft gesetzten imp Vorlagekunden, neuer Kunde wird dann mit den Kennzeichen des neuen vorlagenkunden kopiert)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        internal static Int32 glGetCustomerID(ClientInfo oClientInfo, MarketplaceWebServiceOrders.Model.Order oAmazonOrder, Int32 lMarketPlaceID)
        {
            DynamicObject oAddress = new DynamicObject();
            string sDoubleIDs = "";
            Int32 lCustomerID = 0;
            Recordset oSourceAddress, oSourceCustomer;
            Int32 lAddressID, lNewCustomerID;
            Recordset oMarketplace;
            DynamicObject oMemberAmazon = new DynamicObject();
            // The before event receives the order and the still-empty address object. The Amazon
            // address is only mapped further down when oAddress has no properties after this
            // event, so handlers can supply their own address.
            oMemberAmazon.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oMemberAmazon.set_Prop("AmazonOrder", oAmazonOrder);
            oMemberAmazon.set_Prop("oDynAddr", oAddress);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazon", "ProcessAmazonAdress", "", oMemberAmazon);
            try
            {
                // The marketplace row is loaded up front; it later supplies the template customer,
                // customer group and customer number template.
                oMarketplace = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketPlaceID.ToString());
                if (oMarketplace.EOF) {
                    gWriteLog(oClientInfo, "Marktplatz nicht gefunden.","","");
                    return 0;
                }
                // Mapping from the Amazon order happens only when no event handler filled the
                // address.
                if (oAddress.lPropertyCount == 0)
                {
                    //Setze Addresse
                    oAddress = goGetDynamicAddressObject(oClientInfo, oAmazonOrder);
                    
                }
            }
            catch //Amazon kann die AddressLine2 so darstellen, dass keine Konvertierung zum DynamicObject möglich ist
            {
                // Failures while loading the marketplace or building the address are logged, a
                // translated ErrMsg is written to the tdAmazonOrders row, and 0 is returned.
                gWriteLog(oClientInfo, "Adresse kann nicht ausgelesen werden.","","");
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrders", "ErrMsg=" + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Adressdaten konnten von Amazon nicht eingelesen werden")), "AmazonOrderID=" + DataTools.gsStr2Sql(oAmazonOrder.AmazonOrderId));
                return 0;
            }
            // Properties are set again before the after event, so handlers receive the same keys,
            // now holding the final address object.
            oMemberAmazon.set_Prop("AmazonOrderID", oAmazonOrder.AmazonOrderId);
            oMemberAmazon.set_Prop("AmazonOrder", oAmazonOrder);
            oMemberAmazon.set_Prop("oDynAddr", oAddress);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesAmazon", "ProcessAmazonAdress", "", oMemberAmazon);

            // Duplicate detection runs only when a shipping name is present; the ;-separated IDs
            // it returns in sDoubleIDs are treated as address IDs below.
            if (oAmazonOrder.ShippingAddress.Name.bIsNotNullOrEmpty())
            {
                DoubleCheck.gbDoubleCheck(oClientInfo, 1000, oAddress, ref sDoubleIDs);
            }

            if (!string.IsNullOrEmpty(sDoubleIDs))
            {
                Int32 lAddressID2 = 0;
                try
                {
                    // Only the first ID counts. If it cannot be read, lAddressID2 stays 0.
                    lAddressID2 = DataTypeFunctions.glCInt(StringFunctions.Split(sDoubleIDs, ";")[0]);
                }
                catch {
                }
                // A duplicate address that belongs to no customer leaves lCustomerID at 0, so a
                // new customer is created below.
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "AddressID=" + lAddressID2.ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            //Erzeuge neue Kunden
            if(lCustomerID == 0)
            {
                //Prüfe auf standard Belegvorlagen
                string sCountryID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryID=" + oAmazonOrder.ShippingAddress.CountryCode.gs2Sql(),"",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sCountryID.bIsNullOrEmpty()) {
                    sCountryID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryISO2=" + oAmazonOrder.ShippingAddress.CountryCode.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);           
                }
                if (sCountryID.bIsNullOrEmpty()) {
                    sCountryID = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country", null);              
                }

                //a) B2B von Amazon
                if (oAmazonOrder.IsBusinessOrder || oAmazonOrder.ShippingAddress.AddressType == "Commercial")
                {      
                    // Template choice, in order: a business order or Commercial address uses the
                    // country's DefaultCustomerAmazonB2B, otherwise DefaultCustomerAmazon; then
                    // the marketplace TemplateCustomerID; then the country's DefaultCustomer. A
                    // consumer order to a country without DefaultCustomerAmazon thus falls back to
                    // TemplateCustomerID.
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomerAmazonB2B", "tdCountries", "CountryID=" + sCountryID.gs2Sql(), 0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else
                {
                   lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomerAmazon", "tdCountries", "CountryID = " + sCountryID.gs2Sql(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);              
                }

                //b) Mktplatztemplatekunde
                if (lCustomerID == 0) {
                    // Marketplace template customer, used only when the country defaults gave 0.
                    lCustomerID = oMarketplace["TemplateCustomerID"].lValue;                                    
                }
                //c) Vorlagekunde
                if (lCustomerID == 0)
                {
                    // Last fallback; if this is also 0, the method logs and returns 0.
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, "DefaultCustomer", "tdCountries", "CountryID = " + sCountryID.gs2Sql(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
               
                if (lCustomerID == 0) {
                    gWriteLog(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden, Marktplatz Vorlagekunde wurde nicht gefunden.","","");
                    return 0;
                }

                //Vorlagekunde aus DB laden
                Int32 lSourceAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(),0,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                oSourceAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lSourceAddressID.ToString());
                oSourceCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
                if(oSourceAddress.EOF || oSourceCustomer.EOF) {
                    gWriteLog(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden, Marktplatz Vorlagekunde wurde nicht gefunden (2).","","");
                    return 0;
                }
                //Setze abweichende Kundengruppe
                if (oMarketplace["CustomerGroup"].sValue.bIsNotNullOrEmpty()) 
                    oSourceCustomer["CustomerGroup"].Value = oMarketplace["CustomerGroup"].sValue;
                
                //Kunde und Adresse anlegen
                DynamicObject oNewCustomerOrAddress = new DynamicObject();

                if(oSourceAddress.RecordCount == 0) {
                    gWriteLog(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden, Marktplatz Vorlagekunde nicht gefunden.","","");
                    return 0;
                }
                //Template DynObj erstellen
                DynamicObjectTools.gbInit(oNewCustomerOrAddress, oSourceAddress);

                //Lade Properties vom Amazon Dyn Objekt in die Prototypen Adresse
                int iPropCount = oAddress.lPropertyCount - 1;
                // Properties are copied by index from 0 to lPropertyCount - 1, with existing names
                // overwritten.
                for (int L = 0; L <= iPropCount; L++) {
                    oNewCustomerOrAddress.set_Prop(oAddress.get_oProperty(L).sName, oAddress.get_oProperty(L).vntValue);
                }

                //Zusammengesetzen Matchcode setzen
                if (oNewCustomerOrAddress.get_sProp("Name2", "").bIsNotNullOrEmpty()) {
                    // The matchcode is "Name1, Name2 - City", or "Name1 - City" without Name2, cut
                    // to 100 characters; Name1 A, Name2 B, City C gives "A, B - C".
                    oNewCustomerOrAddress.set_Prop("Matchcode", StringFunctions.Left(oNewCustomerOrAddress.get_sProp("Name1", "") + ", " + oNewCustomerOrAddress.get_sProp("Name2", "") + " - " + oNewCustomerOrAddress.get_sProp("City", ""), 100));
                } else {
                    oNewCustomerOrAddress.set_Prop("Matchcode", StringFunctions.Left(oNewCustomerOrAddress.get_sProp("Name1", "") + " - " + oNewCustomerOrAddress.get_sProp("City", ""), 100));
                }

                //Für Insert tmp änderungsdatum rausnehmen
                oNewCustomerOrAddress.gbRemoveProperty("ChangeDate");
                oNewCustomerOrAddress.gbRemoveProperty("ChangeUser");
                oNewCustomerOrAddress.set_Prop("CreationDate", DateTime.Now);
                oNewCustomerOrAddress.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);

                //Generate new ID for Address
                lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                oNewCustomerOrAddress.set_Prop("AddressID", lAddressID);
                
                // The new address number comes from the base number format using the "*" pattern.
                oNewCustomerOrAddress.set_Prop("AddressNumber", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses"));
                string sFields = "", sValues ="", sAddressInsert="";

                // The 1=2 filter returns an empty recordset, which is passed to
                // gbBuildInsertExpression as the column reference for tdAddresses.
                oSourceAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2");

                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oNewCustomerOrAddress, oSourceAddress, "", ref sFields, ref sValues);

                // Empty field or value lists abort with a log entry before anything is written.
                if (!string.IsNullOrEmpty(sFields) && !string.IsNullOrEmpty(sValues)) sAddressInsert = "INSERT INTO tdAddresses(" + sFields + ")VALUES(" + sValues + ")";
                else
                {
                    gWriteLog(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden. Fehler beim Insert.","","");
                    return 0;
                }

                oNewCustomerOrAddress = new DynamicObject();
                // The variable is reused for a copy of the template customer, which still carries
                // the marketplace CustomerGroup override set earlier. It is then re-linked to the
                // new customer and address IDs.
                DynamicObjectTools.gbInit(oNewCustomerOrAddress, oSourceCustomer);
               
                //Generate new ID for Customer
                lNewCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                
                oNewCustomerOrAddress.set_Prop("CustomerID", lNewCustomerID);
                oNewCustomerOrAddress.set_Prop("AddressID", lAddressID);

                //Kundennummer einsetzen
                string sCustomerNumber = oMarketplace["TemplateCustomerNumber"].sValue;
                // Customer number template: the marketplace TemplateCustomerNumber first,
                // otherwise the general Template_WebshopCustomerNumber.
                if (string.IsNullOrEmpty(sCustomerNumber)) sCustomerNumber = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopCustomerNumber", "");

                // A trailing * is added when missing, and an empty template becomes "*", so AMZ
                // turns into AMZ* before formatting.
                if (!string.IsNullOrEmpty(sCustomerNumber) && StringFunctions.Right(sCustomerNumber, 1) != "*") sCustomerNumber += "*";
                else if (string.IsNullOrEmpty(sCustomerNumber)) sCustomerNumber = "*";

                // The formatted number is stored on the new customer, after which the
                // sCustomerNumber variable is free for reuse.
                oNewCustomerOrAddress.set_Prop("CustomerNumber", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCustomerNumber, "Customers"));
                
                //Für Insert tmp änderungsdatum rausnehmen
                oNewCustomerOrAddress.gbRemoveProperty("ChangeDate");
                oNewCustomerOrAddress.gbRemoveProperty("ChangeUser");
                oNewCustomerOrAddress.set_Prop("CreationDate", DateTime.Now);
                oNewCustomerOrAddress.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);

                sFields ="";
                sValues = "";
 
                oSourceCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "1=2");
                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oNewCustomerOrAddress, oSourceCustomer, "", ref sFields, ref sValues);
                
                // From here sCustomerNumber holds the customer INSERT statement, not the number.
                if (!string.IsNullOrEmpty(sFields) && !string.IsNullOrEmpty(sValues)) sCustomerNumber = "INSERT INTO tdCustomers(" + sFields + ")VALUES(" + sValues + ")";
                else
                {
                    gWriteLog(oClientInfo, "Neuer Kunde bei Kundenanlage kann nicht erzeugt werden","","");
                    return 0;
                }

                try
                {
                    // Both inserts run in one transaction, so a failure in either rolls back both;
                    // the error is logged and 0 is returned.
                    oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                    DataMethods2.glDBExecute(oClientInfo, sAddressInsert);
                    DataMethods2.glDBExecute(oClientInfo, sCustomerNumber);
                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                }
                catch (Exception ex)
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    gWriteLog(oClientInfo, "Neukundenanlage konnte nicht durchgeführt werden: " + ex.Message,"","");
                    return 0;
                }
                // From here on the new customer is returned even if the attribute copy below
                // fails.
                lCustomerID = lNewCustomerID;

                try
                {
                    FastString oFSSelect = new FastString();
                    string sFSUpdate = "";

                    // Creates an attribute row for the new address under entity 1000 if none
                    // exists yet, so the following update has a target row.
                    oFSSelect.bAppend("IF NOT EXISTS (SELECT * from tdAttributeValues where (EntityID=1000 AND RecordID = " + lAddressID.ToString() + ") )");
                    oFSSelect.bAppend("BEGIN ");
                    oFSSelect.bAppend("INSERT INTO tdAttributeValues ([RecordID],[EntityID]) ");
                    oFSSelect.bAppend("VALUES (" + lAddressID.ToString() + ",1000) ");
                    oFSSelect.bAppend("END");
                    DataMethods2.glDBExecute(oClientInfo, oFSSelect.sString);
                    oFSSelect.bClear();

                    //Hole Spaltennamen zur Verwendung mit Subquery
                    oFSSelect.bAppend("STUFF((SELECT ','+ COLUMN_NAME + ' = a2.' + COLUMN_NAME ");
                    // Builds the SET list from INFORMATION_SCHEMA for every column except RecordID
                    // and EntityID, such as "Flag1 = a2.Flag1,Flag2 = a2.Flag2"; STUFF removes the
                    // leading comma.
                    oFSSelect.bAppend("FROM INFORMATION_SCHEMA.COLUMNS ");
                    oFSSelect.bAppend("WHERE TABLE_NAME = 'tdAttributeValues' AND COLUMN_NAME <> 'RecordID' AND COLUMN_NAME <> 'EntityID'");
                    oFSSelect.bAppend("FOR XML PATH('')),1,1,'');");
                    // The statement text is passed as the field argument with empty table and
                    // filter, and its result is the SET list.
                    sFSUpdate = DataMethods.gsGetDBValue(oClientInfo, oFSSelect.sString, "", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Copies the template address's attribute values (alias a2) onto the new
                    // address's row.
                    DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", sFSUpdate, "(SELECT * FROM tdAttributeValues WHERE EntityID=1000 AND RecordID = " + lSourceAddressID.ToString() + ") as a2", "tdAttributeValues.EntityID=1000 AND tdAttributeValues.RecordID = " + lAddressID.ToString());
                }
                catch (Exception ex)
                {
                    // Errors while copying the template's attributes are only logged and do not
                    // undo the created customer.
                    gWriteLog(oClientInfo, "Fehler bei Übernahme der Kennzeichen des Vorlagekunden: " + ex.Message, "", "");
                }
            }
            // 0 signals failure; otherwise the result is either the customer found through the
            // duplicate check or the newly created one.
            return lCustomerID;
        }   // glGetCustomerID

        /// <summary>
        /// Returns the first name of the given name. Expects that last name and first name are separated by a space
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        private static string msGetFirstName(ClientInfo oClientInfo, string sName)
        {
            // The first name is what remains after removing the last word and trimming; "A B C"
            // has last name "C" and first name "A B".
            string sLastName = msGetLastName(oClientInfo, sName);
            // With a one-word name the last name equals the whole name, so the first name comes
            // out as "".
            return StringFunctions.Replace(sName, sLastName, "", false).Trim();
        }

        /// <summary>
        /// Gets the last name of the given name. Expects that firstName and last name are separated by a space. Uses the last found value
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        private static string msGetLastName(ClientInfo oClientInfo, string sName)
        {
            // Splits on spaces and takes the last piece.
            string[] sValues = StringFunctions.Split(sName, " ");
            return sValues[sValues.Length - 1].Trim();
        }   // msGetLastName


        /// <summary>
        /// Returns the specified property of a given product, variant or parent property.
        /// This Property is only for the expert edition / configuration property for Shape Worker
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProductID"></param>
        /// <param name="lVariantID"></param>
        /// <param name="sName"></param>
        /// <returns></returns>
        public static String gsGetProductOrVariantValue(ClientInfo oClientInfo, Int32 lProductID, Int32 lVariantID, string sName, string sParentName)
        {
            string sRes = "";
            // For variants, the property row is left-joined to two subqueries that resolve the
            // variant's dimension values mapped to Amazon variation attributes 1 and 2 under the
            // product's VariationTheme, matched on p.VariationValue. Only variants that are not
            // expired contribute.
            string sFrom = "tdamazonproductproperties as p left join (SELECT dv1.VariationPropertyAttribute1, dv1.Attribute1 FROM tdProductVariants as pv LEFT JOIN tdAmazonProductVariants apv ON pv.VariantID = apv.VariantID AND pv.ProductID = apv.ProductID INNER JOIN (select  pv.variantid, pv.productid, dv.ValueDesc as Attribute1, app.PropertyValue, ava.VariationPropertyAttribute1 from tdProductVariants as pv INNER JOIN tdDimensionCombinations dc on pv.Variantid = dc.VariantID        INNER JOIN tdDimensions d ON dc.DimensionID = d.DimensionID INNER JOIN tdDimensionValues dv ON dc.DimensionID = dv.DimensionID And dc.DimensionValueID = dv.ValueID LEFT JOIN tdAmazonVariationAttributes as ava on d.DimensionAmazon = ava.VariationPropertyAttribute1 INNER JOIN(Select productid, PropertyValue from tdAmazonProductProperties  where PropertyName = 'VariationTheme') as app ON app.PropertyValue = ava.VariationThemeProperty and app.productid = pv.ProductID) as dv1 on dv1.ProductID = pv.ProductID and dv1.VariantID = pv.VariantID WHERE pv.ProductID = " + lProductID.ToString() + " AND pv.IsExpired = 0 AND pv.VariantID = " + lVariantID.ToString() +  ") as v on p.VariationValue = v.VariationPropertyAttribute1 left join (SELECT dv2.VariationPropertyAttribute2, dv2.Attribute2 FROM tdProductVariants as pv LEFT JOIN tdAmazonProductVariants apv ON pv.VariantID = apv.VariantID AND pv.ProductID = apv.ProductID INNER JOIN (select pv.variantid, pv.productid, dv.ValueDesc as Attribute2, app.PropertyValue, ava.VariationPropertyAttribute2 from tdProductVariants pv INNER JOIN tdDimensionCombinations as dc on pv.Variantid = dc.VariantID INNER JOIN tdDimensions as d ON dc.DimensionID = d.DimensionID INNER JOIN tdDimensionValues as dv ON dc.DimensionID = dv.DimensionID and dc.DimensionValueID = dv.ValueID LEFT JOIN tdAmazonVariationAttributes as ava on d.DimensionAmazon = ava.VariationPropertyAttribute2 INNER JOIN(Select productid, PropertyValue from tdAmazonProductProperties where PropertyName = 'VariationTheme') app ON app.PropertyValue = ava.VariationThemeProperty and app.productid = pv.ProductID) as dv2 on dv2.ProductID = pv.productid and dv2.VariantID = pv.Variantid WHERE pv.ProductID= " + lProductID.ToString() + " AND pv.IsExpired=0 AND pv.VariantID = " + lVariantID.ToString() + ") as v2 on p.VariationValue = v2.VariationPropertyAttribute2";

            // Without a variant, only tdamazonproductproperties is read. sParentName selects a
            // child property, or when empty a top-level one with PropertyParent NULL.
            if (lVariantID == 0)
            {
                if (string.IsNullOrEmpty(sParentName))
                {
                    sRes = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdamazonproductproperties", "ProductID =" + lProductID.ToString() + " AND PropertyName=" + DataTools.gsStr2Sql(sName) + " AND PropertyParent IS NULL", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else
                {
                    sRes = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdamazonproductproperties", "ProductID =" + lProductID.ToString() + "  AND PropertyName=" + DataTools.gsStr2Sql(sName) + " AND PropertyParent = " + DataTools.gsStr2Sql(sParentName), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(sParentName))
                {
                    // COALESCE prefers a non-empty stored value, then dimension value 1, then
                    // dimension value 2. An empty PropertyValue with Attribute1 Red yields Red.
                    sRes = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(NULLIF(PropertyValue,''),NULLIF(Attribute1,''),Attribute2)", sFrom, "ProductID=" + lProductID.ToString() + " AND PropertyName=" + DataTools.gsStr2Sql(sName) + " AND PropertyParent IS NULL", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else
                {
                    sRes = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(NULLIF(PropertyValue,''),NULLIF(Attribute1,''),Attribute2)", sFrom, "ProductID=" + lProductID.ToString() + " AND PropertyName=" + DataTools.gsStr2Sql(sName) + " AND PropertyParent=" + DataTools.gsStr2Sql(sParentName), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }

            return sRes;
        }   // gsGetProductOrVariantValue

        /// <summary>
        /// Sucht nach nicht hochgeladenen Amazon Aufträgen aus allen Refenzierten Belegen zur letzten Amazon Standard Nr ->Assuming the newest is always at the top
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketplaceID"></param>
        /// <returns></returns>
        public static Recordset grsAmazonUploadOrders(ClientInfo oClientInfo, Int32 lMarketplaceID)
        {
            QueryParams oParams = new QueryParams();
            Recordset rsOrder = new Recordset();
            Int32 iDaysAgo = 0;
            // AMWS_UploadOrdersDays sets the look-back; unset, 0 or non-numeric leaves iDaysAgo at
            // 0, so only orders from today's midnight on are considered.
            Int32.TryParse(gsGetAmazonProperty(oClientInfo, "AMWS_UploadOrdersDays"), out iDaysAgo);  //Prüfe wie viele Tage es hochzuladende Aufträge geben kann
            string sMyUser = oClientInfo.oClientProperties.sCurrentUser;
            DateTime dtStartDate = DateTime.Now.Date;
            if (iDaysAgo > 0)  
            {
                // A setting of 7 moves the start to midnight seven days earlier.
                dtStartDate = dtStartDate.AddDays(iDaysAgo * -1);                                //Nur Aufträge der letzten x Tage hochladen da es ansonsten zu viele Daten für Postweb gibt
            }
            Recordset rsAllOrders = new Recordset();
            // Candidates are Amazon orders that already have a sales order, are not yet in the
            // upload table, and were created since the start date. The left join to positions can
            // return an order once per position.
            rsAllOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonOrders AS ao LEFT JOIN tdAmazonOrderPos AS aop ON ao.AmazonOrderID=aop.AmazonOrderID LEFT JOIN tdAmazonOrdersUpload AS aou ON aou.AmazonOrderID = ao.AmazonOrderID",
                "ao.SalesOrderID > 0 AND aou.AmazonOrderID is null AND ao.CreationDate>=" + dtStartDate.gs2Sql());
            string positions = "";
            if (rsAllOrders.RecordCount > 0)
            {
                while (!rsAllOrders.EOF)
                {
                    // For each row, the IDs from gsGetAllReferenceOrders are appended followed by
                    // a comma.
                    positions += SalesOrderTools.gsGetAllReferenceOrders(oClientInfo, rsAllOrders["SalesOrderID"].lValue);
                    positions += ",";
                    rsAllOrders.MoveNext();
                }
                // Drops the final comma, so the list can be placed directly into an IN clause.
                positions = positions.Substring(0, positions.Length - 1);
            }
           
            // Fincancials decides the document type: 1 or more gives CreditNote, -1 or less gives
            // Invoice. Marketplace and user are echoed into each row as parameters.
            string selectS = "so.OrderID,so.OrderNumber,ISNULL(ao.AmazonOrderID,so.ReferenceOrderNumber) as AmazonOrderID, CASE WHEN Fincancials >=1 THEN 'CreditNote' WHEN Fincancials<= -1 THEN 'Invoice' END as DocumentType,so.OrderSum as TotalAmount,so.TaxSum as TotalVATAmount, @MarketplaceID as MarketplaceID, @UserInitials as UserInitials";
            string tablesS = "tdSalesOrders AS so INNER JOIN tdSalesOrderTypes AS sot ON so.OrderType = sot.orderType LEFT JOIN tdAmazonOrders AS ao ON ao.AmazonOrderID = so.ReferenceOrderNumber LEFT JOIN tdAmazonOrdersUpload AS aou ON aou.AmazonOrderID = ISNULL(ao.AmazonOrderID,so.ReferenceOrderNumber) ";
			// Only rows with Fincancials of -1 or less, a nonzero state, a positive sum and no
			// upload record are selected, so credit notes are excluded by this filter.
			string whereS = "aou.AmazonOrderID is null and (Fincancials <= -1) and so.OrderState <> 0 and ao.CreationDate>=" + dtStartDate.gs2Sql() + " and so.OrderSum > 0 ";
            if (positions.Length > 0)
            {
                whereS += "and so.OrderID in(" + positions + ") ";
            }
            else
            {
                // With no candidate orders, the IN list gets a single empty string so the SQL text
                // stays valid.
                whereS += "and so.OrderID in('')";
            }
            // User and marketplace are bound as parameters and appear in every result row as
            // UserInitials and MarketplaceID.
            oParams.AddParamString("UserInitials", sMyUser);
            oParams.AddParam("MarketplaceID", lMarketplaceID);
            rsOrder = DataMethods.grsGetDBRecordsetPQ(oClientInfo, selectS, tablesS, whereS, oParams);
            return rsOrder;
        }   // grsAmazonUploadOrders


        /// <summary>
        /// Speichert das Authorisierungstoken des Buyers und den Seller durch Namen in AmazonAccount.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sToken">Authorisierungstoken des Buyers</param>
        /// <param name="sSellerID">MerchantIdentifier des Sellers</param>
        /// <returns></returns>
        public static bool gbSaveAmazonToken(ClientInfo oClientInfo, string sToken, string sSellerID)
        {
            // Uses a fixed marketplace name as the target row when none is given.
            return gbSaveAmazonToken(oClientInfo, sToken, sSellerID, "A1PA6795UKMFR9");
        }   // gbSaveAmazonToken


        /// <summary>
        /// Speichert das Authorisierungstoken des Buyers und den Seller durch Namen in AmazonAccount.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sToken">Authorisierungstoken des Buyers</param>
        /// <param name="sSellerID">MerchantIdentifier des Sellers</param>
        /// <param name="sMarketplaceName">MarketplaceName(bzw. ID) des Accounts</param>
        /// <returns></returns>
        public static bool gbSaveAmazonToken(ClientInfo oClientInfo, string sToken, string sSellerID, string sMarketplaceName)
        {
            string sEncToken = "";
            string sEncSellerID = "";

            // Encrypts the token and strips the wfXML wrapper tags, so only the inner text is
            // stored; the getters add the tags back before decrypting.
            sEncToken = XmlFunctions.gsXMLEncrypt(sToken, sEncryption);
            sEncToken = StringFunctions.Replace(sEncToken, "</wfXML>", "", true);
            sEncToken = StringFunctions.Replace(sEncToken, "<wfXML>", "", true);

            sEncSellerID = XmlFunctions.gsXMLEncrypt(sSellerID, sEncryption);
            sEncSellerID = StringFunctions.Replace(sEncSellerID, "</wfXML>", "", true);
            sEncSellerID = StringFunctions.Replace(sEncSellerID, "<wfXML>", "", true);

            // Updates every row whose MarketplaceName matches; if none matches, nothing changes
            // and true is still returned.
            DataMethods2.glDBExecute(oClientInfo, "UPDATE tdAmazonMarketplaces SET AmazonMWSToken=" + sEncToken.gs2Sql() +
                " ,AmazonMerchantID=" + sEncSellerID.gs2Sql() + " WHERE  MarketplaceName=" + sMarketplaceName.gs2Sql());

            // Sets AuthEncryption to -1, so from now on the getters decrypt the stored credentials
            // instead of returning them as stored.
            gbSetAmazonProperty(oClientInfo, "AuthEncryption", "-1");
            
            return true;
        }   // gbSaveAmazonToken


        /// <summary>
        /// Speichert AccessKey, SecretKey und den Seller durch Namen in AmazonAccount.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sAccessKey">AccessKey</param>
        /// <param name="sSecretKey">SecretKey</param>
        /// <param name="sSellerID">MerchantIdentifier des Sellers</param>
        /// <returns></returns>
        public static bool gbSaveAmazonWithoutToken(ClientInfo oClientInfo, string sAccessKey, string sSecretKey, string sSellerID)
        {
            // Same fixed default marketplace name as the token overload.
            return gbSaveAmazonWithoutToken(oClientInfo, sAccessKey, sSecretKey, sSellerID, "A1PA6795UKMFR9");
        }   // gbSaveAmazonWithoutToken


        /// <summary>
        /// Speichert AccessKey, SecretKey und den Seller durch Namen in AmazonAccount.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sAccessKey">AccessKey</param>
        /// <param name="sSecretKey">SecretKey</param>
        /// <param name="sSellerID">MerchantIdentifier des Sellers</param>
        /// <param name="sMarketplaceName">MarketplaceName(bzw. ID) des Accounts</param>
        /// <returns></returns>
        public static bool gbSaveAmazonWithoutToken(ClientInfo oClientInfo, string sAccessKey, string sSecretKey, string sSellerID, string sMarketplaceName)
        {
            string sEncAccessKey = "";
            string sEncSecretKey = "";
            string sEncSellerID = "";

            // Each credential is encrypted and stripped of its wfXML tags separately, matching the
            // per-column decryption in the getters.
            sEncAccessKey = XmlFunctions.gsXMLEncrypt(sAccessKey, sEncryption);
            sEncAccessKey = StringFunctions.Replace(sEncAccessKey, "</wfXML>", "", true);
            sEncAccessKey = StringFunctions.Replace(sEncAccessKey, "<wfXML>", "", true);

            sEncSecretKey = XmlFunctions.gsXMLEncrypt(sSecretKey, sEncryption);
            sEncSecretKey = StringFunctions.Replace(sEncSecretKey, "</wfXML>", "", true);
            sEncSecretKey = StringFunctions.Replace(sEncSecretKey, "<wfXML>", "", true);

            sEncSellerID = XmlFunctions.gsXMLEncrypt(sSellerID, sEncryption);
            sEncSellerID = StringFunctions.Replace(sEncSellerID, "</wfXML>", "", true);
            sEncSellerID = StringFunctions.Replace(sEncSellerID, "<wfXML>", "", true);

            // Writes access key, secret key and merchant ID in one statement, so the pair that key
            // mode needs is stored together.
            DataMethods2.glDBExecute(oClientInfo, "UPDATE tdAmazonMarketplaces SET AmazonSecretKey=" + sEncSecretKey.gs2Sql() +
                " ,AmazonMerchantID=" + sEncSellerID.gs2Sql() +
                " , AmazonAccessKey=" + sEncAccessKey.gs2Sql() +
                " WHERE MarketplaceName = " + sMarketplaceName.gs2Sql());

            // Switches the getters to decryption, as in gbSaveAmazonToken; the outcome of the
            // property write is not checked.
            gbSetAmazonProperty(oClientInfo, "AuthEncryption", "-1");

            return true;
        }   // gbSaveAmazonWithoutToken
        
        #region Dynamic object tools
        /// <summary>
        /// Ließt die Addresse eines Amazonauftrags aus und legt sie in ein Dynamicobject
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns>Dynamic Addressenobjekt</returns>
        internal static DynamicObject goGetDynamicAddressObject(ClientInfo oClientInfo, MarketplaceWebServiceOrders.Model.Order oAmazonOrder)
        {
            DynamicObject oAddress = new DynamicObject();
            string newCountyID = "";
            String sStreet = "";
            // Both name parts are derived from ShippingAddress.Name before the SplitNames check,
            // so a missing name matters even when splitting is off.
            String sLastName = msGetLastName(oClientInfo, oAmazonOrder.ShippingAddress.Name);
            String sFirstName = msGetFirstName(oClientInfo, oAmazonOrder.ShippingAddress.Name);
            // With SplitNames nonzero, a Commercial address puts AddressLine1 in Name1, the name
            // in Name2, and marks it non-private (0). Otherwise the last name goes to Name1 and
            // the first name to Name2, marked private (-1).
            if (glGetAmazonProperty(oClientInfo, "SplitNames") != 0)
            {
                if (oAmazonOrder.ShippingAddress.AddressType == "Commercial")
                {
                    oAddress.set_Prop("Name1", oAmazonOrder.ShippingAddress.AddressLine1);
                    oAddress.set_Prop("Name2", oAmazonOrder.ShippingAddress.Name);
                    oAddress.set_Prop("IsPrivateAddress", 0);
                }
                else
                {
                    oAddress.set_Prop("Name1", sLastName);
                    oAddress.set_Prop("Name2", sFirstName);
                    oAddress.set_Prop("IsPrivateAddress", -1);
                }
                // A numeric AddressLine2 is taken as a house number and joined to AddressLine1,
                // cut to 50 characters; Main Street with 12 gives "Main Street 12".
                if (oAmazonOrder.ShippingAddress.AddressLine2 != null && DataTypeFunctions.IsNumeric(oAmazonOrder.ShippingAddress.AddressLine2) && oAmazonOrder.ShippingAddress.AddressLine1 != null)
                    sStreet = StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine1 + " " + oAmazonOrder.ShippingAddress.AddressLine2, 50);

                else if (oAmazonOrder.ShippingAddress.AddressLine1 != null)
                {
                    // For Commercial addresses, AddressLine1 already went into Name1, so
                    // AddressLine2 is used as the street.
                    if (oAmazonOrder.ShippingAddress.AddressType == "Commercial")
                    {
                        sStreet = oAmazonOrder.ShippingAddress.AddressLine2;
                    }
                    else
                    {
                        sStreet = oAmazonOrder.ShippingAddress.AddressLine1;
                    }
                }
                // A non-null AddressLine2 is then appended to a non-empty street for
                // non-commercial addresses, or replaces the street otherwise.
                if (oAmazonOrder.ShippingAddress.AddressLine2 != null)
                {
                    if (!string.IsNullOrEmpty(sStreet) && oAmazonOrder.ShippingAddress.AddressType != "Commercial")
                    {
                        sStreet +=" "; 
                        sStreet += oAmazonOrder.ShippingAddress.AddressLine2;
                    }else
                    {
                        sStreet = oAmazonOrder.ShippingAddress.AddressLine2;
                    }
                    
                }


                // With a non-empty street, Street gets the first 50 characters.
                if (!string.IsNullOrEmpty(sStreet))
                {
                    oAddress.set_Prop("Street", StringFunctions.Left(sStreet,50));

                    // If there is no AddressLine3, characters past 50 go to Street2; otherwise
                    // Street2 takes AddressLine3 cut to 50.
                    if (string.IsNullOrEmpty(oAmazonOrder.ShippingAddress.AddressLine3) && sStreet.Length > 50)
                    {
                        oAddress.set_Prop("Street2", sStreet.Substring(50));
                    }
                    else
                    {
                        oAddress.set_Prop("Street2", StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine3, 50));
                    }
                }                  
                else {
                    oAddress.set_Prop("Street", "");
                }
                
            }
            else
            {
                // Without SplitNames, the whole name fills Name1, and characters past 50 go to
                // Name2.
                if (oAmazonOrder.ShippingAddress.Name != null)
                {
                    oAddress.set_Prop("Name1", StringFunctions.Left(oAmazonOrder.ShippingAddress.Name, 50));
                    if (oAmazonOrder.ShippingAddress.Name.Length > 50)
                    {
                        oAddress.set_Prop("Name2", oAmazonOrder.ShippingAddress.Name.Substring(50));
                    }
                }
                // The numeric house-number join is the same as in the split branch.
                if (oAmazonOrder.ShippingAddress.AddressLine2 != null && DataTypeFunctions.IsNumeric(oAmazonOrder.ShippingAddress.AddressLine2) && oAmazonOrder.ShippingAddress.AddressLine1 != null)
                    oAddress.set_Prop("Street", StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine1 + " " + oAmazonOrder.ShippingAddress.AddressLine2, 50));

                else if (oAmazonOrder.ShippingAddress.AddressLine2 != null)
                {
                    // A non-numeric AddressLine2 becomes the street, and AddressLine1 moves to
                    // Name2, overwriting any name overflow set above.
                    oAddress.set_Prop("Street", StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine2, 50));
                    if (oAmazonOrder.ShippingAddress.AddressLine1 != null)
                    {
                        oAddress.set_Prop("Name2", StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine1, 50));
                    }
                }
                else if (oAmazonOrder.ShippingAddress.AddressLine1 != null)
                {
                    oAddress.set_Prop("Street", StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine1, 50));
                }
                else
                {
                    oAddress.set_Prop("Street", "");
                }

                // AddressLine3 goes to Street2, cut to 50 characters, whenever it is present.
                if (oAmazonOrder.ShippingAddress.AddressLine3 != null)
                {
                    oAddress.set_Prop("Street2", StringFunctions.Left(oAmazonOrder.ShippingAddress.AddressLine3, 50));
                }
            }
            oAddress.set_Prop("PostalCode", oAmazonOrder.ShippingAddress.PostalCode);
            oAddress.set_Prop("City", oAmazonOrder.ShippingAddress.City);
            
            // The country is resolved by CountryID first, then by ISO2 code. Unlike
            // glGetCustomerID there is no fallback to the general property here, so Country can
            // end up "".
            newCountyID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryID=" + oAmazonOrder.ShippingAddress.CountryCode.gs2Sql(),"",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (newCountyID.bIsNullOrEmpty()) {
                newCountyID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryISO2=" + oAmazonOrder.ShippingAddress.CountryCode.gs2Sql(),"",dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            oAddress.set_Prop("Country", newCountyID);

            // Phone and email are copied only when Amazon sets them, so the template's values
            // survive the overlay in glGetCustomerID otherwise.
            if (oAmazonOrder.ShippingAddress.IsSetPhone()) oAddress.set_Prop("PhoneNr", oAmazonOrder.ShippingAddress.Phone);

            if (oAmazonOrder.IsSetBuyerEmail()) oAddress.set_Prop("EMail", oAmazonOrder.BuyerEmail);

            return oAddress;
        } 
        #endregion Dynamic object tools
    }
}
