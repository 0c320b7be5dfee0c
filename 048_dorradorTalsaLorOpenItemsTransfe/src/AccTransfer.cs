/*
 * Records documents for handover to financial accounting as rows in tdTransferAccounting, keyed by
 * ItemType and ItemID, and can hand them over at once. gbAddTransferItem opens a transaction on
 * oClientInfo.oDataConn and inserts a row with status 0 or resets an existing one. It then decides
 * from division settings, payment-condition overrides for application value 7 and a POS property
 * whether to call BatchTransfer.gbTransferItem right away, then commits or rolls back.
 * glGetTransferStatus and glGetTransferID read that row. gbDeleteTransferItem asks
 * gbTransferItemChangeable before removing the row and its batch items inside its own transaction.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    public class AccTransfer
    {
        /// <summary>
        /// Returns false with a translated error when the row already has status 1. It also returns
        /// false after a rollback when a direct transfer fails and Sales_SaveOnWarning is 0.
        /// Otherwise it commits and returns true, even if a direct transfer failed but saving on
        /// warning is allowed.
        /// </summary>
        public static bool gbAddTransferItem(ClientInfo oClientInfo,
            int lTransferType,
            int lItemID,
            [System.Runtime.InteropServices.OptionalAttribute()]
            [System.Runtime.CompilerServices.DateTimeConstantAttribute(0L)]
            DateTime dtLogDate,
            int lDivision = -1)
        {
            string sWhere;
            string sSQL;
            int lStatus;
            int lTransferID = 0;

            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

            // A division of -1 means none was given, so the client's current division is used; the
            // same number is written to the row and used for every settings lookup below.
            if (lDivision == -1)
                lDivision = oClientInfo.oClientProperties.lDivisionNr;

            // This filter is reused for the status read, the update of an existing row and the
            // later read-back of TransferID.
            sWhere = "ItemType=" + lTransferType.ToString() + " AND ItemID=" + lItemID.ToString();

            // The default -1 is returned when no row matches, so -1 marks a new entry. Any other
            // status except 1, such as 0 or 2, falls into the reset branch.
            lStatus = DataMethods.glGetDBValue(oClientInfo, "TransferStatus", "tdTransferAccounting",
                sWhere, -1, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (lStatus == 1)
            {
                //Status ist bereits auf "in Bearbeitung" - es wird eine Warnung zurückgegeben und
                //der Status wird nicht geändert
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Eintrag in Fibu-Übergabe: Eintrag existiert bereits"));
                return false;
            }

            //Fall A: Der Eintrag existiert noch nicht -> Status 0 wird defaultmässig eingetragen
            if (lStatus == -1)
            {
                // An omitted dtLogDate arrives as DateTime(0) through the DateTimeConstant
                // attribute. If gbDate rejects it, a new row takes the client's booking date
                // instead.
                if (!DataTypeFunctions.gbDate(dtLogDate))
                    dtLogDate = oClientInfo.oClientProperties.dtBookingDate;

                // lTransferID is only set here; on the update path it stays 0 and is read back
                // before a direct transfer.
                lTransferID = RecordID.glGetNextRecordID(oClientInfo, "tdTransferAccounting");

                sSQL = "INSERT INTO tdTransferAccounting(TransferID,ItemType,ItemID,TransferStatus,DivisionNr,LogDate)"
                       + " VALUES(" + lTransferID.ToString() + ","
                       + lTransferType.ToString() + "," + lItemID.ToString() + ",0," + lDivision.ToString() + "," +
                       DataTools.gsDate2Sql(dtLogDate) + ")";

                DataMethods2.glDBExecute(oClientInfo, sSQL);
                //Ansonsten: Status auf "in Bearbeitung" setzen (= 0)
                //Fall B: Es handelt sich um eine Reuse
            }
            else
            {
                // An existing row is reset to status 0; LogDate is only overwritten when a valid
                // date was passed, otherwise the stored one is kept.
                sSQL = "TransferStatus=0";
                if (DataTypeFunctions.gbDate(dtLogDate))
                    sSQL += ", LogDate=" + DataTools.gsDate2Sql(dtLogDate);

                DataMethods2.glDBUpdate(oClientInfo, "tdTransferAccounting", sSQL, sWhere);
            }

            //nun schauen, ob sofort übergeben werden soll...

            bool bDirectTransfer = false;
            string sTransferSetting;

            string sDivisionWhere = " AND DivisionNr=" + lDivision.ToString();

            //Anwendung holen
            int lApplication = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings"
                , "Setting='Application' AND DivisionNr=" + lDivision.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Purchase credits check TransferTypePurchase first and fall back to the general
            // TransferType setting of the division.
            if (lTransferType == (int)AccConstants.TransferValues.cnPurchaseCredit)
            {
                bool bHandled = false;
                //Sonderfall FMS
                if (lApplication == 7)
                {
                    // For application value 7 the default payment row of the order can override
                    // the settings: 1 forces no direct transfer, 2 forces one, and any other
                    // value, including the default 0, leaves the decision to the settings.
                    int lFMSPurchaseTransferType = DataMethods.glGetDBValue(oClientInfo, "FMSTransferTypePurchase",
                        "tdPurchaseOrderPayments popa " +
                        " LEFT JOIN tdPaymentConditions pc ON popa.PaymentCondition=pc.ConditionID"
                        ,"IsDefault=-1 AND OrderID=" + lItemID.ToString(),0,PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    //keine Übergabe...
                    if (lFMSPurchaseTransferType == 1)
                    {
                        bHandled = true;
                        bDirectTransfer = false;
                    }
                    else if (lFMSPurchaseTransferType == 2) //...sofortige Übergabe
                    {
                        bHandled = true;
                        bDirectTransfer = true;
                    }
                }

                //normale Prüfung der Fibusettings
                if (!bHandled)
                {
                    sTransferSetting = DataMethods.gsGetDBValue(oClientInfo, "SettingValue",
                                    "tdTransferAccountingSettings",
                                    "Setting='TransferTypePurchase' " + sDivisionWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (sTransferSetting.bIsNullOrEmpty())
                        sTransferSetting = DataMethods.gsGetDBValue(oClientInfo, "SettingValue",
                                        "tdTransferAccountingSettings",
                                        "Setting='TransferType' " + sDivisionWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // Only the exact text "1" enables direct transfer; an empty value after both
                    // lookups yields false.
                    bDirectTransfer = (sTransferSetting == "1");
                }
            }
            else
            {
                bool bHandled = false;
                //Sonderfall FMS
                if (lApplication == 7 && lTransferType == (int)AccConstants.TransferValues.cnSalesRevenue)
                {
                    int lFMSSalesTransferType = DataMethods.glGetDBValue(oClientInfo, "FMSTransferTypeSales",
                        "tdSalesOrderPayments sopa " +
                        " LEFT JOIN tdPaymentConditions pc ON sopa.PaymentCondition=pc.ConditionID"
                        , "IsDefault=-1 AND OrderID=" + lItemID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    //keine Übergabe...
                    if (lFMSSalesTransferType == 1)
                    {
                        bHandled = true;
                        bDirectTransfer = false;
                    }
                    else if (lFMSSalesTransferType == 2) //...sofortige Übergabe
                    {
                        bHandled = true;
                        bDirectTransfer = true;
                    }

                }

                // Other types, or value-7 sales without an override of 1 or 2, use the division's
                // TransferType setting.
                if(!bHandled)
                    bDirectTransfer = (DataMethods.gsGetDBValue(oClientInfo, "SettingValue",
                                        "tdTransferAccountingSettings",
                                        "Setting='TransferType' " + sDivisionWhere, "", PublicEnums.wfEnumDataSources.wfDataSourceClient) == "1");

                //POS: prüfen, ob der fest einem POS zugeordnete Auftrag setting abweichend direkt übergeben werden soll
                if (!bDirectTransfer && lTransferType == (int)AccConstants.TransferValues.cnSalesRevenue && lApplication == 7)
                {
                    // A sales order bound to a point of sale (nonzero POSPointOfSaleID) can still
                    // be switched to direct transfer by the POS_DirectFMSTransfer property. This
                    // is only checked when no direct transfer was chosen so far.
                    int lPOSID = DataMethods.glGetDBValue(oClientInfo, "POSPointOfSaleID", "tdSalesOrders",
                        "OrderID=" + lItemID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    if (lPOSID != 0)
                        bDirectTransfer = GeneralProperties.gbGetGeneralProperty(oClientInfo, "POS_DirectFMSTransfer", false);
                }
            }

            // For the CPM and Stock applications direct transfer is switched off, overriding every
            // decision above.
            if (lApplication == (int)ClientPropertyValues.ClientApplication.cnApplicationCPM || 
                lApplication == (int)ClientPropertyValues.ClientApplication.cnApplicationStock)
                bDirectTransfer = false;

            if (bDirectTransfer)
            {
                // After an update of an existing row the ID is still 0 and is looked up with the
                // same filter.
                if (lTransferID == 0)
                    lTransferID = DataMethods.glGetDBValue(oClientInfo, "TransferID", "tdTransferAccounting",
                                sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                bool bOK;
                DateTime dtBookingDate = DateTime.MinValue;
                int lBookingPeriod = 0;

                // Only sales revenues and purchase credits read a booking date and period; other
                // types pass DateTime.MinValue and 0 on to the session cache.
                if (lTransferType == (int)AccConstants.TransferValues.cnSalesRevenue)
                {
                    dtBookingDate = DataMethods.gdtGetDBValue(oClientInfo, "BookingDate", "tdSalesOrders",
                        "OrderID=" + lItemID.ToString(), new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    lBookingPeriod = DataMethods.glGetDBValue(oClientInfo, "BookingPeriod", "tdSalesOrders",
                        "OrderID=" + lItemID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else if(lTransferType == (int)AccConstants.TransferValues.cnPurchaseCredit)
                {
                    dtBookingDate = DataMethods.gdtGetDBValue(oClientInfo, "BookingDate", "tdPurchaseOrders",
                        "OrderID=" + lItemID.ToString(), new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    lBookingPeriod = DataMethods.glGetDBValue(oClientInfo, "BookingPeriod", "tdPurchaseOrders",
                        "OrderID=" + lItemID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                // Booking date and period are placed in the session cache under
                // Accounting/Transfer before the transfer call below.
                oClientInfo.oSessionCache.gbSetValue("Accounting", "Transfer", "BookingDate", dtBookingDate);
                oClientInfo.oSessionCache.gbSetValue("Accounting", "Transfer", "BookingPeriod", lBookingPeriod);

                bOK = BatchTransfer.gbTransferItem(oClientInfo, lTransferID, 0);
                if (!bOK)
                {
                    // With Sales_SaveOnWarning at 0 the whole transaction is rolled back,
                    // including the row just inserted or reset. With any other value the failure
                    // is ignored and the row is committed.
                    if (GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_SaveOnWarning", (object)0) == 0)
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return false;
                    }
                }
            }

            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            return true;
        }

        /// <summary>
        /// Returns 0 when no row exists, so a missing entry reads the same as status 0.
        /// </summary>
        public static int glGetTransferStatus(ClientInfo oClientInfo, int lTransferType, int lItemID)
        {
            string sWhere;

            sWhere = "ItemType=" + lTransferType.ToString() + " AND ItemID=" + lItemID.ToString();

            return DataMethods.glGetDBValue(oClientInfo, "TransferStatus", "tdTransferAccounting",
                sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Returns 0 when no row matches the type and item.
        /// </summary>
        public static int glGetTransferID(ClientInfo oClientInfo, int lTransferType, int lItemID)
        {
            string sWhere;

            sWhere = "ItemType=" + lTransferType.ToString() + " AND ItemID=" + lItemID.ToString();

            return DataMethods.glGetDBValue(oClientInfo, "TransferID", "tdTransferAccounting",
                sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }


        /// <summary>
        /// gibt zurück, ob der Fibu-Übertragung-Eintrag noch verändert werden kann.
        /// </summary>
        public static bool gbTransferItemChangeable(ClientInfo oClientInfo, int lTransferType, int lItemID)
        {
            int lStatus;

            // Because a missing row yields status 0, an item that was never added also counts as
            // changeable.
            lStatus = glGetTransferStatus(oClientInfo, lTransferType, lItemID);

            // Status 1, which gbAddTransferItem also refuses to reset, and every status other than
            // 0, 2 and 3 block changes.
            switch (lStatus)
            {
                //Status "in Arbeit"
                case 0:
                //Status "bereit"
                case 2:
                //Status "in Übertragung"
                case 3:
                    return true;

                //Status "erledigt" bzw. "Fehler"
                default:
                    return false;
            }
        }

        public static bool gbDeleteTransferItem(ClientInfo oClientInfo, int lTransferType, int lItemID)
        {
            string sWhere;

            // The check below runs inside the transaction; the refusal path commits it before
            // adding the error so the transaction is not left open.
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

            if (!gbTransferItemChangeable(oClientInfo, lTransferType, lItemID))
            {
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Dieser Beleg wurde bereits an die Finanzbuchhaltung übergeben"));
                return false;
            }

            sWhere = "ItemType=" + lTransferType.ToString() + " AND ItemID=" + lItemID.ToString();

            // The TransferID links the single entry to its rows in tdTransferAccountingBatchItems;
            // they are deleted before the entry itself.
            int lTransferID = DataMethods.glGetDBValue(oClientInfo, "TransferID", "tdTransferAccounting",
                sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //Übergabe-Fehlerlisten-Einträge löschen:
            DataMethods2.glDBDelete(oClientInfo, "tdTransferAccountingBatchItems",
                "TransferID=" + lTransferID.ToString());

            //Einzeleintrag löschen:
            DataMethods2.glDBDelete(oClientInfo, "tdTransferAccounting", sWhere);

            // Both deletes are committed together; no rollback path exists here.
            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

            return true;


        }
    }
}
