/*
 * Sends business-link method calls to suppliers, customers and partners through a web-service
 * proxy, journals outgoing and incoming calls, answers permission lookups, and queues
 * notifications for client users. Each send method reads the target's outbound access row from
 * tdBusinessLinkPasswords and may fall back to the own reference number stored on the partner
 * record. It then lets a "before" event edit or short-circuit the call, calls the remote service
 * and writes a row to the send journal. Permission lookups use the target's own access rows only
 * when its OwnPermissions flag is set, and otherwise use the shared rows with RecordID=0 and
 * EntityID=0. Notifications are stored per user as prefixed command strings, and group
 * notifications expand into one row per member user.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Main.localhost;


namespace dorrador.Sys.Main
{
    /// <summary>
    /// All members are static and the class holds no fields, so each call creates its own
    /// web-service proxy and recordsets and shares nothing between calls.
    /// </summary>
    public class BusinessLinks
    {
        /// <summary>
        /// Returns true only when the remote call returns true or an event handler sets Exit.
        /// sResult ends up holding one of these: a translated configuration error, the handler's
        /// Error or Result text, the remote result, or an exception message. The journal is written
        /// only once the remote call has been attempted, so early configuration failures and
        /// handler exits leave no journal row.
        /// </summary>
        public static bool gbSendSupplierMethod(ClientInfo oClientInfo, int lSupplierID, String sMethod, String sSendData, int lReferenceID, int lReferenceEntityID, ref String sResult)
        {
            // A fresh proxy is created on every call, and its Url is set further down just before
            // the call.
            dorrador.Sys.Main.localhost.BusinessLink oWS = new dorrador.Sys.Main.localhost.BusinessLink();
            Recordset oRS;
            String sURL, sAccessArea, sRequestNumber;
            int lRequestEntity;
            String sPassword;

            bool bResult = false;
            // The access row is looked up by the supplier ID together with EntityID 1200; with no
            // matching row the method stops before any event or remote call.
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBusinessLinkPasswords", "RecordID=" + lSupplierID.ToString() + " AND EntityID=1200");
            if (oRS.EOF)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Lieferanten ist nicht korrekt hinterlegt.");
                return false;
            }

            // All needed columns are read into locals before Close, because the recordset is not
            // used again.
            sAccessArea = oRS["OutAccessArea"].sValue;
            sURL = oRS["OutAccessURL"].sValue;
            sPassword = oRS["OutPassword"].sValue;

            sRequestNumber = oRS["RequestNumber"].sValue;
            lRequestEntity = oRS["RequestEntity"].lValue;

            oRS.Close();

            // Both the access area and the URL must be filled in; an empty password is passed
            // through unchanged.
            if (Extensions.bIsNullOrEmpty(sAccessArea) || Extensions.bIsNullOrEmpty(sURL))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Lieferanten ist nicht korrekt hinterlegt.");
                return false;
            }

            // If either value is missing, both are replaced. For example, a row with RequestNumber
            // set but RequestEntity 0 discards that number and uses the supplier's ReferenceNumber
            // with entity teCustomers instead.
            if (Extensions.bIsNullOrEmpty(sRequestNumber) || lRequestEntity == 0)
            {
                sRequestNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdSuppliers", "SupplierID=" + lSupplierID.ToString());
                if (Extensions.bIsNullOrEmpty(sRequestNumber))
                {
                    sResult = Dictionary.gsTranslate(oClientInfo, "Die eigene Kundennummer bei diesem Lieferanten ist nicht korrekt hinterlegt.");
                    return false;
                }
                lRequestEntity = (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.teCustomers;
            }

            // The DynamicObject carries the call parameters to the before-event, so that handlers
            // can read them and overwrite them.
            DynamicObject oDO = new DynamicObject();
            oDO.set_Prop("AccessArea", sAccessArea);
            oDO.set_Prop("RequestNumber", sRequestNumber);
            oDO.set_Prop("RequestEntity", lRequestEntity);
            oDO.set_Prop("Password", sPassword);
            oDO.set_Prop("Method", sMethod);
            oDO.set_Prop("SendData", sSendData);

            // Error is checked before Exit, so when a handler sets both, the call fails with the
            // Error text.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BusinessLinks", "SendSupplier", "", oDO);
            if (Extensions.bIsNotNullOrEmpty(oDO.get_sProp("Error", "")))
            {
                sResult = oDO.get_sProp("Error", "");
                return false;
            }
            if (oDO.get_bProp("Exit", false))
            {
                sResult = oDO.get_sProp("Result", "");
                return true;
            }

            // The values are read back so that changes made by a handler take effect; a property a
            // handler removed becomes "" or 0. The URL is not put in the object, so handlers
            // cannot redirect the call.
            sAccessArea = oDO.get_sProp("AccessArea", "");
            sRequestNumber = oDO.get_sProp("RequestNumber", "");
            lRequestEntity = oDO.get_lProp("RequestEntity", 0);
            sPassword = oDO.get_sProp("Password", "");
            sMethod = oDO.get_sProp("Method", "");
            sSendData = oDO.get_sProp("SendData", "");

            // The trailing slash makes the join work: a stored URL ending in "app" becomes
            // "app/services/BusinessLink.asmx".
            if (StringFunctions.Right(sURL, 1) != "/") sURL += "/";

            oWS.Url = sURL + "services/BusinessLink.asmx";
            // An exception leaves bResult false and puts its message in sResult, and the journal
            // is still written afterwards.
            try
            {
                bResult = oWS.gbCallBusinessLinkMethod(sAccessArea, sRequestNumber, lRequestEntity, sPassword, sMethod, sSendData, ref sResult);
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
            }
            // The journal records the handler-adjusted method and data, against the supplier ID
            // with entity teSuppliers.
            glWriteSendJournal(oClientInfo, sMethod, lSupplierID, (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.teSuppliers, lReferenceID, lReferenceEntityID, bResult, sResult, sSendData);
            return bResult;
        }


        /// <summary>
        /// Same flow as gbSendSupplierMethod, with these differences: the access row uses EntityID
        /// 1100, the fallback reads tdCustomers with entity teSuppliers, the event is
        /// "SendCustomer", and the journal uses entity teCustomers.
        /// </summary>
        public static bool gbSendCustomerMethod(ClientInfo oClientInfo, int lCustomerID, String sMethod, String sSendData, int lReferenceID, int lReferenceEntityID, ref String sResult)
        {
            dorrador.Sys.Main.localhost.BusinessLink oWS = new dorrador.Sys.Main.localhost.BusinessLink();
            Recordset oRS;
            String sURL, sAccessArea, sRequestNumber;
            int lRequestEntity;
            String sPassword;

            bool bResult = false;
            // Access row for this customer; no row means a translated configuration error and no
            // journal entry.
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBusinessLinkPasswords", "RecordID=" + lCustomerID.ToString() + " AND EntityID=1100");
            if (oRS.EOF)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Kunden ist nicht korrekt hinterlegt.");
                return false;
            }

            sAccessArea = oRS["OutAccessArea"].sValue;
            sURL = oRS["OutAccessURL"].sValue;
            sPassword = oRS["OutPassword"].sValue;

            sRequestNumber = oRS["RequestNumber"].sValue;
            lRequestEntity = oRS["RequestEntity"].lValue;

            oRS.Close();

            if (Extensions.bIsNullOrEmpty(sAccessArea) || Extensions.bIsNullOrEmpty(sURL))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Kunden ist nicht korrekt hinterlegt.");
                return false;
            }

            // Fallback to the own number stored on the customer record, used whenever either
            // stored value is empty or zero.
            if (Extensions.bIsNullOrEmpty(sRequestNumber) || lRequestEntity == 0)
            {
                sRequestNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
                if (Extensions.bIsNullOrEmpty(sRequestNumber))
                {
                    sResult = Dictionary.gsTranslate(oClientInfo, "Die eigene Lieferantennummer bei diesem Kunden ist nicht korrekt hinterlegt.");
                    return false;
                }
                lRequestEntity = (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.teSuppliers;
            }

            DynamicObject oDO = new DynamicObject();
            oDO.set_Prop("AccessArea", sAccessArea);
            oDO.set_Prop("RequestNumber", sRequestNumber);
            oDO.set_Prop("RequestEntity", lRequestEntity);
            oDO.set_Prop("Password", sPassword);
            oDO.set_Prop("Method", sMethod);
            oDO.set_Prop("SendData", sSendData);

            // A handler can cancel the call with Error or answer it with Exit and Result before
            // anything is sent.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BusinessLinks", "SendCustomer", "", oDO);
            if (Extensions.bIsNotNullOrEmpty(oDO.get_sProp("Error", "")))
            {
                sResult = oDO.get_sProp("Error", "");
                return false;
            }
            if (oDO.get_bProp("Exit", false))
            {
                sResult = oDO.get_sProp("Result", "");
                return true;
            }

            sAccessArea = oDO.get_sProp("AccessArea", "");
            sRequestNumber = oDO.get_sProp("RequestNumber", "");
            lRequestEntity = oDO.get_lProp("RequestEntity", 0);
            sPassword = oDO.get_sProp("Password", "");
            sMethod = oDO.get_sProp("Method", "");
            sSendData = oDO.get_sProp("SendData", "");

            if (StringFunctions.Right(sURL, 1) != "/") sURL += "/";

            oWS.Url = sURL + "services/BusinessLink.asmx";
            try
            {
                bResult = oWS.gbCallBusinessLinkMethod(sAccessArea, sRequestNumber, lRequestEntity, sPassword, sMethod, sSendData, ref sResult);
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
            }
            // Journal written with the customer ID and entity teCustomers whether the call
            // succeeded or threw.
            glWriteSendJournal(oClientInfo, sMethod, lCustomerID, (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.teCustomers, lReferenceID, lReferenceEntityID, bResult, sResult, sSendData);
            return bResult;
        }

        /// <summary>
        /// Partner variant: the access row uses EntityID 1400, tdPartners supplies the fallback
        /// number, and tePartners is used both as the fallback entity and as the journal entity.
        /// Setting Url sits in its own try; if that throws, its message is written to sResult but
        /// the call still runs, and the call's own result or exception then overwrites sResult.
        /// </summary>
        public static bool gbSendPartnerMethod(ClientInfo oClientInfo, int lPartnerID, string sMethod, string sSendData, int lReferenceID, int lReferenceEntityID, ref string sResult)
        {
            dorrador.Sys.Main.localhost.BusinessLink oWS = new dorrador.Sys.Main.localhost.BusinessLink();
            Recordset oRS;
            string sURL, sAccessArea, sRequestNumber;
            int lRequestEntity;
            string sPassword;

            bool bResult = false;
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBusinessLinkPasswords", "RecordID=" + lPartnerID.ToString() + " AND EntityID=1400");
            if (oRS.EOF)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Partner ist nicht korrekt hinterlegt.");
                return false;
            }

            sAccessArea = oRS["OutAccessArea"].sValue;
            sURL = oRS["OutAccessURL"].sValue;
            sPassword = oRS["OutPassword"].sValue;

            sRequestNumber = oRS["RequestNumber"].sValue;
            lRequestEntity = oRS["RequestEntity"].lValue;

            oRS.Close();

            if (Extensions.bIsNullOrEmpty(sAccessArea) || Extensions.bIsNullOrEmpty(sURL))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Partner ist nicht korrekt hinterlegt.");
                return false;
            }

            if (Extensions.bIsNullOrEmpty(sRequestNumber) || lRequestEntity == 0)
            {
                sRequestNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdPartners", "PartnerID=" + lPartnerID.ToString());
                if (Extensions.bIsNullOrEmpty(sRequestNumber))
                {
                    sResult = Dictionary.gsTranslate(oClientInfo, "Die eigene Referenznummer bei diesem Partner ist nicht korrekt hinterlegt.");
                    return false;
                }
                lRequestEntity = (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.tePartners;
            }

            DynamicObject oDO = new DynamicObject();
            oDO.set_Prop("AccessArea", sAccessArea);
            oDO.set_Prop("RequestNumber", sRequestNumber);
            oDO.set_Prop("RequestEntity", lRequestEntity);
            oDO.set_Prop("Password", sPassword);
            oDO.set_Prop("Method", sMethod);
            oDO.set_Prop("SendData", sSendData);

            // Event name "SendPartner"; handlers see and may change the same six properties as in
            // the other send methods.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BusinessLinks", "SendPartner", "", oDO);
            if (Extensions.bIsNotNullOrEmpty(oDO.get_sProp("Error", "")))
            {
                sResult = oDO.get_sProp("Error", "");
                return false;
            }
            if (oDO.get_bProp("Exit", false))
            {
                sResult = oDO.get_sProp("Result", "");
                return true;
            }

            sAccessArea = oDO.get_sProp("AccessArea", "");
            sRequestNumber = oDO.get_sProp("RequestNumber", "");
            lRequestEntity = oDO.get_lProp("RequestEntity", 0);
            sPassword = oDO.get_sProp("Password", "");
            sMethod = oDO.get_sProp("Method", "");
            sSendData = oDO.get_sProp("SendData", "");

            if (StringFunctions.Right(sURL, 1) != "/") sURL += "/";

            try
            {
                // A failure here does not stop the method; the remote call below runs against
                // whatever Url the proxy holds.
                oWS.Url = sURL + "services/BusinessLink.asmx";
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
            }
            try
            {
                bResult = oWS.gbCallBusinessLinkMethod(sAccessArea, sRequestNumber, lRequestEntity, sPassword, sMethod, sSendData, ref sResult);
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
            }
            glWriteSendJournal(oClientInfo, sMethod, lPartnerID, (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.tePartners, lReferenceID, lReferenceEntityID, bResult, sResult, sSendData);
            return bResult;
        }


        /// <summary>
        /// Like gbSendPartnerMethod, except that the remote response is written into sXML, whose
        /// incoming value is also passed to the call. sResult is set to "OK" or to a translated
        /// generic error instead. When a handler sets Exit or Error, sXML is left untouched.
        /// </summary>
        public static bool gbSendPartnerMethodXML(ClientInfo oClientInfo, int lPartnerID, string sMethod, string sSendData, int lReferenceID, int lReferenceEntityID, ref string sResult, ref string sXML)
        {
            dorrador.Sys.Main.localhost.BusinessLink oWS = new dorrador.Sys.Main.localhost.BusinessLink();
            Recordset oRS;
            string sURL, sAccessArea, sRequestNumber;
            int lRequestEntity;
            string sPassword;

            bool bResult = false;
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBusinessLinkPasswords", "RecordID=" + lPartnerID.ToString() + " AND EntityID=1400");
            if (oRS.EOF)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Partner ist nicht korrekt hinterlegt.");
                return false;
            }

            sAccessArea = oRS["OutAccessArea"].sValue;
            sURL = oRS["OutAccessURL"].sValue;
            sPassword = oRS["OutPassword"].sValue;

            sRequestNumber = oRS["RequestNumber"].sValue;
            lRequestEntity = oRS["RequestEntity"].lValue;

            oRS.Close();

            if (Extensions.bIsNullOrEmpty(sAccessArea) || Extensions.bIsNullOrEmpty(sURL))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Der BusinessLink für diesen Partner ist nicht korrekt hinterlegt.");
                return false;
            }

            if (Extensions.bIsNullOrEmpty(sRequestNumber) || lRequestEntity == 0)
            {
                sRequestNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdPartners", "PartnerID=" + lPartnerID.ToString());
                if (Extensions.bIsNullOrEmpty(sRequestNumber))
                {
                    sResult = Dictionary.gsTranslate(oClientInfo, "Die eigene Referenznummer bei diesem Partner ist nicht korrekt hinterlegt.");
                    return false;
                }
                lRequestEntity = (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.tePartners;
            }

            DynamicObject oDO = new DynamicObject();
            oDO.set_Prop("AccessArea", sAccessArea);
            oDO.set_Prop("RequestNumber", sRequestNumber);
            oDO.set_Prop("RequestEntity", lRequestEntity);
            oDO.set_Prop("Password", sPassword);
            oDO.set_Prop("Method", sMethod);
            oDO.set_Prop("SendData", sSendData);

            // Event name "SendPartnerXML", so handlers can tell this variant apart from
            // gbSendPartnerMethod.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BusinessLinks", "SendPartnerXML", "", oDO);
            if (Extensions.bIsNotNullOrEmpty(oDO.get_sProp("Error", "")))
            {
                sResult = oDO.get_sProp("Error", "");
                return false;
            }
            if (oDO.get_bProp("Exit", false))
            {
                sResult = oDO.get_sProp("Result", "");
                return true;
            }

            sAccessArea = oDO.get_sProp("AccessArea", "");
            sRequestNumber = oDO.get_sProp("RequestNumber", "");
            lRequestEntity = oDO.get_lProp("RequestEntity", 0);
            sPassword = oDO.get_sProp("Password", "");
            sMethod = oDO.get_sProp("Method", "");
            sSendData = oDO.get_sProp("SendData", "");

            if (StringFunctions.Right(sURL, 1) != "/") sURL += "/";

            try
            {
                oWS.Url = sURL + "services/BusinessLink.asmx";
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
            }
            try
            {
                bResult = oWS.gbCallBusinessLinkMethod(sAccessArea, sRequestNumber, lRequestEntity, sPassword, sMethod, sSendData, ref sXML);
                // The remote text went into sXML, so sResult only reports success; the journal
                // message is therefore "OK" or the generic error, not the response itself.
                if (bResult) sResult = "OK"; else sResult = Dictionary.gsTranslate(oClientInfo, "Beim Übertragen der Daten ist ein Fehler aufgetreten.");
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
            }
            glWriteSendJournal(oClientInfo, sMethod, lPartnerID, (int)dorrador.Sys.Data.PublicEnums.wfEntityTypes.tePartners, lReferenceID, lReferenceEntityID, bResult, sResult, sSendData);
            return bResult;
        }




        /// <summary>
        /// Convenience overload for callers that do not need the response text; it is discarded.
        /// </summary>
        public static bool gbDirectSendXML(String sURL, ref String sResult, String sAccessArea, String sRequestNumber, int lRequestEntity, String sPassword, String sMethod, String sSendData, String sXML)
        {
            string sDetailResult = ""; 
            return gbDirectSendXML(sURL, ref sResult, sAccessArea, sRequestNumber, lRequestEntity, sPassword, sMethod, sSendData, sXML, ref sDetailResult);
        }


        /// <summary>
        /// Calls a remote service directly with caller-supplied credentials, without a database
        /// lookup, event or journal entry. Failing to set Url or a throwing call returns false at
        /// once with the exception message. The generic failure text here is not passed through the
        /// dictionary.
        /// </summary>
        public static bool gbDirectSendXML(String sURL, ref String sResult, String sAccessArea, String sRequestNumber, int lRequestEntity, String sPassword, String sMethod, String sSendData, String sXML, ref String sDetailResult)
        {
            sResult = "";
            dorrador.Sys.Main.localhost.BusinessLink oWS = new dorrador.Sys.Main.localhost.BusinessLink();
            bool bResult;

            // Same path join as in the send methods: the service path is appended after a single
            // slash.
            if (StringFunctions.Right(sURL, 1) != "/") sURL += "/";

            try
            {
                oWS.Url = sURL + "services/BusinessLink.asmx";
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
                return false;
            }

            try
            {
                // sXML is a by-value parameter here, so the remote response reaches the caller
                // only through sDetailResult.
                bResult = oWS.gbCallBusinessLinkMethod(sAccessArea, sRequestNumber, lRequestEntity, sPassword, sMethod, sSendData, ref sXML);
                if (bResult) sResult = "OK"; else sResult = "Beim Übertragen der Daten ist ein Fehler aufgetreten.";
                // sDetailResult is set only when the call returns; on an exception it keeps the
                // value the caller passed in.
                sDetailResult = sXML;
            }
            catch (Exception oException)
            {
                sResult = oException.Message;
                return false;
            }
            return bResult;
        }


        /// <summary>
        /// Inserts one send-journal row, stamped with the current time, and returns its new SendID.
        /// The message is cut to its first 255 characters, while SendData is stored at full length.
        /// The bool result is stored as an integer through DataTypeFunctions.glCInt.
        /// </summary>
        public static int glWriteSendJournal(ClientInfo oClientInfo, String sMethod, int lRecordID, int lEntityID, int lReferenceID, int lReferenceEntityID, bool bResult, String sMessage, String sSendData)
        {
            String sSQL;
            // The ID is taken before the insert; if the insert fails, this number is still
            // consumed and returned.
            int lSendID = RecordID.glGetNextRecordID(oClientInfo, "tdBusinessLinkSendJournal");
            sMessage = StringFunctions.Left(sMessage, 255);
            sSQL = "INSERT INTO tdBusinessLinkSendJournal(SendID,SendDate,SendMethod,RecordID,EntityID,ReferenceID,ReferenceEntityID,Result,Message,SendData) "
                + " VALUES(" + lSendID.ToString() + "," + DataTools.gsDateTime2Sql(DateTime.Now) + "," + DataTools.gsStr2Sql(sMethod) + "," + lRecordID.ToString()
                + "," + lEntityID.ToString() + "," + lReferenceID.ToString() + "," + lReferenceEntityID.ToString() + "," + DataTypeFunctions.glCInt(bResult).ToString()
                + "," + DataTools.gsStr2Sql(sMessage) + "," + DataTools.gsStr2Sql(sSendData) + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            return lSendID;
        }


        /// <summary>
        /// Inserts one request-journal row with the caller's number and type and returns its
        /// RequestID, which gbUpdateRequestJournal later uses to fill in further columns.
        /// RequestData is not shortened.
        /// </summary>
        public static int glWriteRequestJournal(ClientInfo oClientInfo, String sMethod, String sCallerNumber, int lCallerType, String sRequestData)
        {
            String sSQL;
            int lRequestID = RecordID.glGetNextRecordID(oClientInfo, "tdBusinessLinkRequestJournal");
            sSQL = "INSERT INTO tdBusinessLinkRequestJournal(RequestID,RequestDate,RequestMethod,RecordNumber,EntityID,RequestData) "
                + " VALUES(" + lRequestID.ToString() + "," + DataTools.gsDateTime2Sql(DateTime.Now) + "," + DataTools.gsStr2Sql(sMethod)
                + "," + DataTools.gsStr2Sql(sCallerNumber) + "," + lCallerType.ToString() 
                + "," + DataTools.gsStr2Sql(sRequestData) + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            return lRequestID;
        }


        /// <summary>
        /// Sets a single column of one request-journal row. Only the column named "Message" is cut
        /// to 255 characters. sField is placed into the SET clause as it stands, so it must be a
        /// column name. The result of the update is not checked, and the method returns true in
        /// every case.
        /// </summary>
        public static bool gbUpdateRequestJournal(ClientInfo oClientInfo, int lRequestID, String sField, String sValue)
        {
            if (sField == "Message") sValue = StringFunctions.Left(sValue, 255);

            String sSet = sField + " = " + DataTools.gsStr2Sql(sValue);
            String sWhere = "RequestID=" + lRequestID.ToString();

            DataMethods2.glDBUpdate(oClientInfo, "tdBusinessLinkRequestJournal", sSet, sWhere);
            return true;
        }

        /// <summary>
        /// Returns false when the target has no access row or its Accept flag is off. Otherwise it
        /// returns the Accept column of tdBusinessLinkAccess for this method and permission. The
        /// target's own rows are used when OwnPermissions is set; otherwise the shared RecordID=0
        /// AND EntityID=0 rows are used.
        /// </summary>
        public static bool gbAcceptPermissions(ClientInfo oClientInfo, int lRecordID, int lEntityID, String sMethod, String sPermission)
        {
            String sWhere;
            sWhere = "RecordID=" + lRecordID.ToString() + " AND EntityID=" + lEntityID.ToString();
            Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "OwnPermissions,Accept", "tdBusinessLinkPasswords", sWhere);
            if (oRS.EOF) return false;
            if (!oRS["Accept"].bValue) return false;

            // Replacing the whole filter switches the lookup to the shared rows; the method and
            // permission conditions are appended in both cases.
            if (!oRS["OwnPermissions"].bValue) sWhere = "RecordID=0 AND EntityID=0";
            sWhere = sWhere + " AND MethodName=" + DataTools.gsStr2Sql(sMethod) + " AND PermissionName=" + DataTools.gsStr2Sql(sPermission);

            return DataMethods.gbGetDBValue(oClientInfo, "Accept", "tdBusinessLinkAccess", sWhere);
        }

        /// <summary>
        /// Same checks and row selection as gbAcceptPermissions, but returns the Process column of
        /// the matching access row instead of Accept.
        /// </summary>
        public static bool gbProcessPermissions(ClientInfo oClientInfo, int lRecordID, int lEntityID, String sMethod, String sPermission)
        {
            String sWhere;
            sWhere = "RecordID=" + lRecordID.ToString() + " AND EntityID=" + lEntityID.ToString();
            Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "OwnPermissions,Accept", "tdBusinessLinkPasswords", sWhere);
            if (oRS.EOF) return false;
            // The access row's Accept flag gates processing too: with Accept off, the answer is
            // false whatever Process holds.
            if (!oRS["Accept"].bValue) return false;

            if (!oRS["OwnPermissions"].bValue) sWhere = "RecordID=0 AND EntityID=0";
            sWhere = sWhere + " AND MethodName=" + DataTools.gsStr2Sql(sMethod) + " AND PermissionName=" + DataTools.gsStr2Sql(sPermission);

            return DataMethods.gbGetDBValue(oClientInfo, "Process", "tdBusinessLinkAccess", sWhere);
        }


        //Arbeitsaufgabe für MethodName und PermissionName="*"
        public static String gsGetTaskUser(ClientInfo oClientInfo, int lRecordID, int lEntityID, String sMethod)
        {
            // Unlike the two permission checks, this does not look at Accept; it returns "" only
            // when the target has no access row at all.
            String sWhere;
            sWhere = "RecordID=" + lRecordID.ToString() + " AND EntityID=" + lEntityID.ToString();
            Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "OwnPermissions", "tdBusinessLinkPasswords", sWhere);
            if (oRS.EOF) return "";

            if (!oRS["OwnPermissions"].bValue) sWhere = "RecordID=0 AND EntityID=0";
            // The permission name is the literal '*', so task-user rows are kept apart from
            // named-permission rows for the same method.
            sWhere = sWhere + " AND MethodName=" + DataTools.gsStr2Sql(sMethod) + " AND PermissionName='*'";

            return DataMethods.gsGetDBValue(oClientInfo, "TaskUser", "tdBusinessLinkAccess", sWhere);
        }


        /// <summary>
        /// Returns the translated description of a business-link method. Descriptions are cached in
        /// the session cache under section "Main", key "BusinessLinkMethodDesc" and the method
        /// name, so each method is looked up and translated at most once per session while the
        /// cache entry exists.
        /// </summary>
        public static string gsGetMethodDesc(ClientInfo oClientInfo, String sMethod)
        {
            if (oClientInfo.oSessionCache.gbExistsValue("Main", "BusinessLinkMethodDesc", sMethod)) return (String)oClientInfo.oSessionCache.gsGetValue("Main", "BusinessLinkMethodDesc", sMethod, "");

            // The description comes from tsBusinessLinkMethods in the system data source, not the
            // client database.
            String sMethodDesc = DataMethods.gsGetDBValue(oClientInfo, "MethodDesc", "tsBusinessLinkMethods", "MethodName=" + DataTools.gsStr2Sql(sMethod), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            sMethodDesc = Dictionary.gsTranslate(oClientInfo, sMethodDesc);
            // The translated text is what gets cached, so later hits skip both the database read
            // and the translation.
            oClientInfo.oSessionCache.gbSetValue("Main", "BusinessLinkMethodDesc", sMethod, sMethodDesc);
            return sMethodDesc;
        }
    }


    /// <summary>
    /// Stores pending commands for client users in tsClientNotifications, one row per user, command
    /// and window, with an optional expiry.
    /// </summary>
    public class ClientNotifications
    {
        /// <summary>
        /// Each type becomes a prefix on the stored command: "MSG;", "JS;" or "CMD;".
        /// </summary>
        public enum wfEnumClientNotificationCmdTypes : int
        {
            wfCmdTypeMessage = 0,
            wfCmdTypeJavaScript = 1,
            wfCmdTypeNamedCommand = 2
        }

        /// <summary>
        /// Overload with no expiry (0 minutes) and an empty window name.
        /// </summary>
        public static int glAddClientNotificationUser(ClientInfo oClientInfo, String sUserName, wfEnumClientNotificationCmdTypes lCmdType, String sCmd)
        {
            return glAddClientNotificationUser(oClientInfo, sUserName, lCmdType, sCmd, 0);
        }

        public static int glAddClientNotificationUser(ClientInfo oClientInfo, String sUserName, wfEnumClientNotificationCmdTypes lCmdType, String sCmd, int lValidMinutes)
        {
            return glAddClientNotificationUser(oClientInfo, sUserName, lCmdType, sCmd, lValidMinutes, "");
        }

        /// <summary>
        /// Steps in order: delete all expired rows for every user, prefix the command, delete an
        /// identical pending row for the same user and window, then insert a new row and return its
        /// PosID. Because of the delete, repeating the same notification replaces the pending row
        /// instead of adding a second one.
        /// </summary>
        public static int glAddClientNotificationUser(ClientInfo oClientInfo, String sUserName, wfEnumClientNotificationCmdTypes lCmdType, String sCmd, int lValidMinutes, String sWindowName)
        {
            String sSQL;

            String sTableName = "tsClientNotifications";

            //Alte Einträge löschen
            DataMethods2.glDBDelete(oClientInfo, sTableName, "ValidTo IS NOT NULL AND ValidTo<" + System.DateTime.Now.gs2Sql(true));

            // The default branch covers wfCmdTypeNamedCommand and any other value cast to the
            // enum.
            switch (lCmdType)
            {
                case wfEnumClientNotificationCmdTypes.wfCmdTypeMessage:
                    sCmd = "MSG;" + sCmd;
                    break;
                case wfEnumClientNotificationCmdTypes.wfCmdTypeJavaScript:
                    sCmd = "JS;" + sCmd;
                    break;
                default:
                    sCmd = "CMD;" + sCmd;
                    break;
            }

            //Evtl. gleichen Eintrag löschen (verhindern das mehrmals Nachrichten angezeigt werden)
            DataMethods2.glDBDelete(oClientInfo, sTableName, "UserName=" + sUserName.gs2Sql() + " AND Command=" + sCmd.gs2Sql() + " AND WindowName=" + sWindowName.gs2Sql());
            // The duplicate check above compared prefixed commands, so a message "X" and a
            // JavaScript "X" for the same user count as different rows.
            int lPosID = RecordID.glGetNextRecordID(oClientInfo, sTableName);
            DateTime dtNow = System.DateTime.Now;
            DateTime dtValid = DataTypeFunctions.dtNull;
            // With lValidMinutes zero or negative, dtValid stays DataTypeFunctions.dtNull. With
            // 15, ValidTo is the entry time plus 15 minutes, and a later call's cleanup deletes
            // the row once that time has passed.
            if (lValidMinutes > 0) dtValid = dtNow.AddMinutes(lValidMinutes);

            sSQL = "INSERT INTO " + sTableName + "(PosID,UserName,Command,WindowName,EntryDate,ValidTo) "
                + "VALUES(" + lPosID.ToString() + ", " + sUserName.gs2Sql() + ", " + sCmd.gs2Sql() + ", " + sWindowName.gs2Sql() + ", " + dtNow.gs2Sql(true) + ", " + dtValid.gs2Sql(true) + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            return lPosID;
        }

        /// <summary>
        /// Group overload with no expiry and an empty window name.
        /// </summary>
        public static bool gbAddClientNotificationUserGroup(ClientInfo oClientInfo, String sUserGroup, wfEnumClientNotificationCmdTypes lCmdType, String sCmd)
        {
            return ClientNotifications.gbAddClientNotificationUserGroup(oClientInfo, sUserGroup, lCmdType, sCmd, 0);
        }

        public static bool gbAddClientNotificationUserGroup(ClientInfo oClientInfo, String sUserGroup, wfEnumClientNotificationCmdTypes lCmdType, String sCmd, int lValidMinutes)
        {
            return gbAddClientNotificationUserGroup(oClientInfo, sUserGroup, lCmdType, sCmd, lValidMinutes, "");
        }

        /// <summary>
        /// Notifies every user who belongs to the group or to any group returned for it by
        /// gsGetGroupGroupMembers. Always returns true, even when no members are found.
        /// </summary>
        public static bool gbAddClientNotificationUserGroup(ClientInfo oClientInfo, String sUserGroup, wfEnumClientNotificationCmdTypes lCmdType, String sCmd, int lValidMinutes, String sWindowName)
        {
            String sGroupMembers = Permissions.PermissionInfos.gsGetGroupGroupMembers(oClientInfo, sUserGroup);

            // Builds a ";"-separated list with the named group first. For example, group "Sales"
            // whose member groups come back as "North" becomes ";North" and then "Sales;North". An
            // empty result or a lone ";" leaves just "Sales".
            if (sGroupMembers.bIsNullOrEmpty() || sGroupMembers == ";") sGroupMembers = sUserGroup;
            else
            {
                if (sGroupMembers.Left(1) != ";") sGroupMembers = ";" + sGroupMembers;
                sGroupMembers = sUserGroup + sGroupMembers;
            }
            sGroupMembers = Permissions.PermissionInfos.gsGroupsSQLFormat(sGroupMembers);

            // Only rows with MemberType 0 are taken as users; they are read from the system data
            // source, ordered by MemberName.
            Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "MemberName", "tsUserGroupMembers", "MemberType=0 AND UserGroup IN (" + sGroupMembers + ")",
                                                     "MemberName", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            while (!oRS.EOF)
            {
                // A user listed under two of the groups gets the call twice. The per-user
                // duplicate delete then leaves a single row for that user, command and window.
                ClientNotifications.glAddClientNotificationUser(oClientInfo, oRS["MemberName"].sValue, lCmdType, sCmd, lValidMinutes, sWindowName);
                oRS.MoveNext();
            }
            return true;

        }
    }
}
