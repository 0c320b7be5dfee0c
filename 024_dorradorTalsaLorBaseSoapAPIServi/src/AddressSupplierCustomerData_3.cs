/*
 * Creates and updates suppliers in the same pattern as the customer methods. It resolves an
 * existing address or copies the template address, then inserts or updates the tdSuppliers row,
 * the attribute values and, on creation, one bank record, all in one transaction. Unlike
 * customers, a new supplier row is not copied from a template record. It is built field by field
 * in a DynamicObject, turned into an INSERT against the table's column layout, and needs a
 * supplier group that exists. The supplier filter clause combines supplier fields with the shared
 * address clause.
 */
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.Base.SoapAPI.Methods;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Lieferantenmethoden
    /// </summary>
    public partial class AddressSupplierCustomerData
    {
        #region Lieferantenmethoden
        
        /// <summary>
        /// Works like goCreateCustomer: it resolves an existing address by ID and then by number,
        /// validates and checks for duplicates on new addresses, creates or updates the address,
        /// creates the supplier, reads back its number and stores attributes. It also stores the
        /// first bank entry. ErrCodes: 1 none sent, 2 incomplete, 3 duplicate with
        /// ExistingSuppliers, 4 address, 5 supplier, 6 attributes, 8 bank data, 7 exception.
        /// </summary>
        public static ResponseSupplier goCreateSupplier(ClientInfo oClientInfo, DataTypes.Supplier oSupplier, bool bIgnoreDoubleCheck, ResponseSupplier oRes)
        {
            try
            {
                #region Request-Prüfung
                if (oSupplier == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Lieferant übergeben";
                    return oRes;
                }

                // Adresse-Nr / ID bereits vorhanden?
                bool bNewSupplier = true;
                // When the ID matches, the stored AddressNumber replaces the one sent. Otherwise a
                // matching number supplies the ID, and only then is the supplier treated as
                // attached to an existing address.
                if (oSupplier.AddressID != 0 || oSupplier.AddressNumber.bIsNotNullOrEmpty())
                {
                    #region Lieferanten identifizieren
                    //Prüfung via AddressID

                    //Wenn die ID funktioniert, dann haben wir den Lieferanten gefunden und müssen die Anlage nicht mehr prüfen.
                    string sAddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + oSupplier.AddressID.ToString());
                    if (sAddressNumber.bIsNotNullOrEmpty())
                    {
                        bNewSupplier = false;
                        oSupplier.AddressNumber = sAddressNumber;
                    }
                    else
                    {   //Wenn über die ID nichts zurückgegeben wurde können wir versuchen über die Adresse-Nr. zu suchen
                        int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber=" + oSupplier.AddressNumber.gs2Sql());
                        if (lAddressID != 0)
                        {
                            bNewSupplier = false;
                            oSupplier.AddressID = lAddressID;
                        }
                    }
                    #endregion
                }

                // Pflichtfelder der Adresse überprüfen                
                if (bNewSupplier)
                {
                    string sMsg = string.Empty;
                    // Supplier objects are passed where DataTypes.Address is expected, so they go
                    // through the same mandatory-field check and defaulting as customers.
                    if (!mbCheckAddressData(oClientInfo, oSupplier, out sMsg))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "2";
                        oRes.ErrMsg = sMsg;
                        return oRes;
                    }


                    DynamicObject oDyn = new DynamicObject();
                    oDyn.gbInit(oSupplier.sXml());
                    string sFoundAddressIDs = string.Empty;
                    // Doublecheck durchführen
                    if (!bIgnoreDoubleCheck)
                    {
                        // The serialized supplier is checked against existing addresses, and the
                        // found IDs come back separated by semicolons.
                        bool bAdressExists = DoubleCheck.gbDoubleCheck(oClientInfo, (int)wfEnumDoubleCheckMasterData.EnumAddresses, oDyn, ref sFoundAddressIDs);

                        if (bAdressExists)
                        {
                            List<DataTypes.Supplier> lstExistingSuppliers = new List<Supplier>();
                            if (sFoundAddressIDs.Length > 0)
                            {
                                sFoundAddressIDs = sFoundAddressIDs.Replace(";", ","); // Wenn mehrere Addressen gefunden wurden, sind diese mit ';' getrennt. Umwandeln in ',' für SQL SELECT
                                // The LEFT JOIN lists matching addresses even when no supplier
                                // uses them, with empty supplier fields.
                                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "s.SupplierID, s.SupplierNumber, a.AddressID, a.AddressNumber", "tdAddresses a LEFT JOIN tdSuppliers s ON s.AddressID=a.AddressID", "a.AddressID IN (" + sFoundAddressIDs + ")", "", "s.SupplierNumber");
                                while (!rs.EOF)
                                {
                                    lstExistingSuppliers.Add(new Supplier() { SupplierID = rs["SupplierID"].lValue, SupplierNumber = rs["SupplierNumber"].sValue, AddressID = rs["AddressID"].lValue, AddressNumber = rs["AddressNumber"].sValue });
                                    rs.MoveNext();
                                }
                            }

                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "3";
                            oRes.ErrMsg = "Lieferant bereits vorhanden";
                            oRes.ExistingSuppliers = lstExistingSuppliers;
                            return oRes;
                        }
                    }
                }
                #endregion

                #region Lieferantenanlage
                // As with customers, the transaction opens only after validation, and every later
                // exit rolls back or commits.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                if (bNewSupplier)
                {
                    // Adresse anlegen
                    oSupplier.AddressID = mlCopyTemplateAddress(oClientInfo, oSupplier);
                }
                else
                {
                    // Adresse updaten
                    mbUpdateAddress(oClientInfo, oSupplier);
                }


                if (oSupplier.AddressID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Fehler bei der Adressanlage: " + oClientInfo.oErrors.sErrText();
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }

                // Lieferantenanlage

                oSupplier.SupplierID = mlCreateSupplier(oClientInfo, oSupplier.AddressID, oSupplier);
                // 0 covers every failure in mlCreateSupplier, including a missing or unknown
                // supplier group, whose message reaches ErrMsg through oErrors.
                if (oSupplier.SupplierID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Fehler bei der Neulieferantenanlage:" + oClientInfo.oErrors.sErrText();
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }

                // The number is generated inside mlCreateSupplier and read back inside the open
                // transaction.
                string sSupplierNumber = DataMethods.gsGetDBValue(oClientInfo, "SupplierNumber", "tdSuppliers", "SupplierID=" + oSupplier.SupplierID.ToString());
                oSupplier.SupplierNumber = sSupplierNumber;


                // Kennzeichen speichern                            
                if (!mbSetAddressAttributeValues(oClientInfo, oSupplier))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "6";
                    oRes.ErrMsg = oClientInfo.oErrors.sErrText();
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return oRes;
                }
                // Bankdaten

                if (oSupplier.BankDatas.Count > 0)
                {
                    // Only BankDatas[0] is stored. A failed insert rolls back the address,
                    // supplier and attribute writes and returns ErrCode 8.
                    if (mlInsertBankData(oClientInfo, oSupplier.BankDatas[0], oSupplier.SupplierID) == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "8";
                        oRes.ErrMsg = "Fehler bei der Bankanlage";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                }
                // Everything written above becomes visible together, and the request object is
                // returned with the new IDs and numbers.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                oRes.Supplier = oSupplier;
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions roll back and return a generic message with ErrCode 7. The details go
                // only to the event log.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "7";
                oRes.ErrMsg = "Fehler bei der Neulieferantenanlage";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goCreateSupplier: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
        /// <summary>
        /// Mirrors goUpdateCustomer: it needs a SupplierID or SupplierNumber, finds the address
        /// through the supplier when it was not sent, and updates the address, the supplier fields
        /// and the attributes in one transaction. ErrCodes: 3 address, 5 supplier, 4 attributes, 6
        /// exception. If no address is found, nothing is written and the supplier is returned
        /// without an error code.
        /// </summary>
        public static ResponseSupplier goUpdateSupplier(ClientInfo oClientInfo, Supplier oSupplier, ResponseSupplier oRes)
        {
            try
            {
                #region Request-Prüfung
                if (oSupplier == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Lieferant übergeben";
                    return oRes;
                }

                // ErrCode 2 applies only when both the ID and the number are missing.
                if (oSupplier.SupplierID == 0 & oSupplier.SupplierNumber.Length == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Es wurde keine Lieferantennummer oder LieferantenID übergeben";
                    return oRes;
                }
                #endregion

                #region Lieferantenupdate


                int lAddressID = oSupplier.AddressID;

                // Wenn kein AdressID übergeben wurde versuchen wir es über die SuplierID
                if (lAddressID == 0)
                {
                    if (oSupplier.SupplierID > 0)
                    {
                        // SupplierID takes precedence over SupplierNumber. A number is resolved
                        // through SoapAPITools.glGetAddressIDFromSupplierNumber.
                        lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierID=" + oSupplier.SupplierID.ToString());
                    }
                    else if (oSupplier.SupplierNumber.Length > 0)
                    {
                        lAddressID = SoapAPITools.glGetAddressIDFromSupplierNumber(oClientInfo, oSupplier.SupplierNumber);
                    }
                    oSupplier.AddressID = lAddressID;
                    oSupplier.AddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());
                }
                if (lAddressID > 0)
                {
                    oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                    // A failure in the address, supplier or attribute step rolls back all earlier
                    // steps in this transaction.
                    if (!mbUpdateAddress(oClientInfo, oSupplier))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "3";
                        oRes.ErrMsg = "Fehler beim Speichern der Adressdaten";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                    if (!mbUpdateSupplier(oClientInfo, oSupplier))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "5";
                        oRes.ErrMsg = "Fehler beim Speichern der Lieferantendaten";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                    // Kennzeichen speichern
                    if (!mbSetAddressAttributeValues(oClientInfo, oSupplier))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "4";
                        oRes.ErrMsg = "Fehler beim Speichern der Kennzeichenwerte";
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }

                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                }

                oRes.Supplier= oSupplier;
                #endregion
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "6";
                oRes.ErrMsg = "Fehler beim Speichern der Lieferantendaten";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goUpdateSupplier: " + ex.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
        /// <summary>
        /// Gibt die ID des angelegten Lieferanten zurück.
        /// Im Fehlerfall wird 0 zurückgegeben
        /// </summary>
        private static int mlCreateSupplier(ClientInfo oClientInfo, int lAddressID, DataTypes.Supplier oSupplier = null)
        {
     
            // Builds the supplier row field by field. It sets a new ID, a number formatted from
            // "*", AddressID and creation data, then the fields from oSupplier that were supplied.
            // A supplier group is required. Exceptions are logged, added to oErrors and returned
            // as 0. oSupplier is read without a null check, so callers must pass one.
            int iSupplierID = 0;
            DynamicObject dynTarget = new DynamicObject();
            try
            {
                iSupplierID = RecordID.glGetNextRecordID(oClientInfo, "tdSuppliers");
                dynTarget.set_Prop("SupplierID", iSupplierID);
                
                // The number pattern is the fixed "*". No general property is read here, unlike
                // the address and customer numbers.
                string sBaseNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Suppliers");
                dynTarget.set_Prop("SupplierNumber", sBaseNumber);

                dynTarget.set_Prop("AddressID", lAddressID);
                dynTarget.set_Prop("CreationDate", DateTime.Now);
                dynTarget.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);

                if (oSupplier.CurrencyUnit.Length > 0)
                {
                    if (!DataMethods.gbDBExists(oClientInfo, "CurrUnit", "tdCurrencies", "CurrUnit=" + oSupplier.CurrencyUnit.gs2Sql()))
                    {
                        throw new Exception("Währung ist in dorrador nicht verfügbar");
                    }
                }
                else
                {
                    // With no currency sent, the internal currency for the current period is used.
                    // A currency that was sent must exist in tdCurrencies.
                    oSupplier.CurrencyUnit = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
                }
                dynTarget.set_Prop("CurrencyUnit", oSupplier.CurrencyUnit);

                if (oSupplier.Taxation != 0)
                {
                    dynTarget.set_Prop("Taxation", oSupplier.Taxation);
                }
                // A referenced invoicing supplier is set only when that supplier exists in
                // tdSuppliers.
                if (oSupplier.InvoiceFrom != 0 &&
                    DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "SupplierID=" + oSupplier.InvoiceFrom.ToString()))
                {
                    dynTarget.set_Prop("InvoiceTo", oSupplier.InvoiceFrom);
                }

                if (oSupplier.ShipmentCondition.Length > 0)
                {
                    dynTarget.set_Prop("ShipmentCondition", oSupplier.ShipmentCondition);
                }

                if (oSupplier.PaymentConditionID > 0)
                {
                    dynTarget.set_Prop("PaymentConditions", oSupplier.PaymentConditionID);
                }

                if (oSupplier.GroupAccount.Length > 0)
                {
                    dynTarget.set_Prop("GroupAccount", oSupplier.GroupAccount);
                }
                if (oSupplier.SupplierGroupName.Length > 0
                    && DataMethods.gbDBExists(oClientInfo, "SupplierGroupName", "tdSupplierGroups", "SupplierGroupName=" + oSupplier.SupplierGroupName.gs2Sql()))
                {
                    dynTarget.set_Prop("SupplierGroup", oSupplier.SupplierGroupName);
                }
                // The group is required. When none was sent, or the one sent does not exist, the
                // method returns 0 with a translated message in oErrors, before anything is
                // inserted.
                if (dynTarget.get_sProp("SupplierGroup", "") == "")
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "keine Lieferantengruppe festgelegt."));
                    return 0;
                }


                if (oSupplier.PriceTypeSpecified)
                {
                    dynTarget.set_Prop("PriceType", oSupplier.PriceType);
                }
                if (oSupplier.TaxEUCountry.Length > 0)
                {
                    dynTarget.set_Prop("TaxEUCountry", oSupplier.TaxEUCountry.Left(3));
                }
                if (oSupplier.EUVATNumber.Length > 0)
                {
                    dynTarget.set_Prop("EUVATNumber", oSupplier.EUVATNumber.Left(15));
                }

                string sFields = "";
                string sValues = "";

                // Datensatzfelder zusammensuchen                           
                Recordset rsTarget = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSuppliers", "1=2");
                DynamicObjectTools.gbBuildInsertExpression(oClientInfo, dynTarget, rsTarget, "", ref sFields, ref sValues);
                rsTarget.Close();

                string sInsertStmt = "INSERT INTO tdSuppliers (" + sFields + ") VALUES (" + sValues + ")";

                // Datensätze einfügen 
                int lRecsAffected = DataMethods2.glDBExecute(oClientInfo, sInsertStmt);

                // Exactly one inserted row counts as success. Any other count throws and is
                // returned as 0.
                if (lRecsAffected != 1)
                {                                        
                    throw new Exception("Fehler bei der Anlage des Lieferanten!");
                }
            }
            catch (Exception ex)
            {                
                oClientInfo.LogSysEvent(ex.Message);
                oClientInfo.oErrors.bAdd(ex.Message);
                return 0;
            }
            return iSupplierID;
        }
        /// <summary>
        /// Aktuialisiert die Datenmodell 'Lieferant' in der Tabelle tdSupplier
        /// </summary>
        private static bool mbUpdateSupplier(ClientInfo oClientInfo, DataTypes.Supplier oSupplier)
        {
            try
            {
                // Finds the row by SupplierID or else by SupplierNumber, and writes the resolved
                // ID back. Only fields that were sent, or are non-empty or non-zero, are
                // collected. The UPDATE is skipped when nothing was collected, and the method
                // still returns true.
                string sClause = string.Empty;
                int lSupplierID;
                if (oSupplier.SupplierID > 0)
                {
                    sClause = "SupplierID = " + oSupplier.SupplierID.ToString();
                    lSupplierID = oSupplier.SupplierID;
                }
                else if (oSupplier.SupplierNumber.Length > 0)
                {
                    sClause = "SupplierNumber = " + oSupplier.SupplierNumber.gsStr2Sql();
                    lSupplierID = DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers", sClause);
                    oSupplier.SupplierID = lSupplierID;
                }

                if (sClause.Length > 0)
                {
                    DynamicObject oDyn = new DynamicObject();

                    if (oSupplier.CurrencyUnit.Length > 0)
                    {
                        oDyn.set_Prop("CurrencyUnit", oSupplier.CurrencyUnit);
                    }

                    if (oSupplier.Taxation != 0)
                    {
                        oDyn.set_Prop("Taxation", oSupplier.Taxation);
                    }

                    // InvoiceFrom and PaymentConditions follow their Specified flags here, so 0
                    // can be set. On creation they are applied only when non-zero or positive.
                    if (oSupplier.InvoiceFromSpecified)
                    {
                        oDyn.set_Prop("InvoiceFrom", oSupplier.InvoiceFrom);
                    }

                    if (oSupplier.ShipmentCondition.Length > 0)
                    {
                        oDyn.set_Prop("ShipmentCondition", oSupplier.ShipmentCondition);
                    }

                    if (oSupplier.PaymentConditionIDSpecified)
                    {
                        oDyn.set_Prop("PaymentConditions", oSupplier.PaymentConditionID);
                    }

                    if (oSupplier.GroupAccount.Length > 0)
                    {
                        oDyn.set_Prop("GroupAccount", oSupplier.GroupAccount);
                    }
                    // A group that was sent is applied only if it exists. An unknown group is
                    // skipped without error, unlike on creation.
                    if (oSupplier.SupplierGroupName.Length > 0
                        && DataMethods.gbDBExists(oClientInfo, "SupplierGroupName", "tdSupplierGroups", "SupplierGroupName=" + oSupplier.SupplierGroupName.gs2Sql()))
                    {
                        oDyn.set_Prop("SupplierGroup", oSupplier.SupplierGroupName);
                    }
                    if (oSupplier.PriceTypeSpecified)
                    {
                        oDyn.set_Prop("PriceType", oSupplier.PriceType);
                    }
                    if (oSupplier.TaxEUCountry.Length > 0)
                    {
                        oDyn.set_Prop("TaxEUCountry", oSupplier.TaxEUCountry.Left(3));
                    }
                    if (oSupplier.EUVATNumber.Length > 0)
                    {
                        oDyn.set_Prop("EUVATNumber", oSupplier.EUVATNumber.Left(15));
                    }


                    if (oDyn.lPropertyCount > 0)
                    {
                        if (!DynamicObjectTools.gbUpdateTable(oClientInfo, oDyn, "tdSuppliers", sClause))
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                return false;
            }
            return true;
        }
        public static List<DataTypes.Supplier> glstGetSuppliersByCondition(ClientInfo oClientInfo, SupplierCondition oSupplierCondition)
        {
            // Uses the full supplier loader without bank data. The s.InActive=0 filter there
            // always applies on top of the condition.
            string sSupplierClause = gsGetSupplierConditionClause(oClientInfo, oSupplierCondition);
            return mlstGetSuppliers(oClientInfo, sSupplierClause, false);
        }
        public static string gsGetSupplierConditionClause(ClientInfo oClientInfo, SupplierCondition oSupplierCondition)
        {
            // oSupplierCondition is read without a null check, so callers must pass one.
            // SupplierGroup, AddressGroup and SupplierNumber match exactly. The address clause is
            // appended last, and a null AddressCondition adds no address filter.
            string sFilterClause = string.Empty;

            // Lieferantengruppe
            if (!string.IsNullOrEmpty(oSupplierCondition.SupplierGroup))
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "s.SupplierGroup=" + oSupplierCondition.SupplierGroup.gsStr2Sql());
            }
            // Adress-Gruppe
            if (!string.IsNullOrEmpty(oSupplierCondition.AddressGroup))
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.AddressGroup=" + oSupplierCondition.AddressGroup.gsStr2Sql());
            }
            // Lieferantennummer
            if (!string.IsNullOrEmpty(oSupplierCondition.SupplierNumber))
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "s.SupplierNumber=" + oSupplierCondition.SupplierNumber.gsStr2Sql());
            }

            sFilterClause = sFilterClause.gsClauseAnd(gsGetAddressConditionClause(oClientInfo, oSupplierCondition.AddressCondition));

            return sFilterClause;
        }
        /// <summary>
        /// Diese Funktion nimmt die Bankdaten in die Tabelle 'tdBankDataS' auf.
        /// Funktion gibt im Erfolgsfalle die BankDataID zurück. Ansonsten 0.
        /// </summary>
        private static int mlInsertBankData(ClientInfo oClientInfo, DataTypes.BankData oSupplierBankData, int lSupplierID)
        {
            // Inserts one bank record for the supplier and returns its new ID, or 0 if the insert
            // throws. goCreateSupplier treats 0 as ErrCode 8 and rolls back.
            int lBankDataID = RecordID.glGetNextRecordID(oClientInfo, "tdBankData");
            // The insert uses a parameterized query. The texts are cut to fixed lengths: Bank 50,
            // IBAN 35, BIC 12, mandate 35, country 5. Both the creation and change stamps are set
            // to now and the current user.
            QueryParams qp = new QueryParams();
            qp.AddParamInt("BankDataID", lBankDataID);
            qp.AddParamInt("SupplierID", lSupplierID);
            qp.AddParamString("Bank", oSupplierBankData.Bank.gsLeft(50));
            qp.AddParamString("BankIBAN", oSupplierBankData.BankIBAN.gsLeft(35));
            qp.AddParamString("BankBIC", oSupplierBankData.BankBIC.gsLeft(12));
            qp.AddParamString("SEPAMandat", oSupplierBankData.SEPAMandat.gsLeft(35));
            qp.AddParamString("BankCountry",oSupplierBankData.BankCountry.gsLeft(5));
            qp.AddParamDate("CreationDate", DateTime.Now);
            qp.AddParamDate("ChangeDate", DateTime.Now);
            qp.AddParamString("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            qp.AddParamString("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
            try
            {
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdBankDataS(BankDataID,SupplierID,Bank,BankIBAN,BankBIC,SEPAMandat,BankCountry,CreationDate,ChangeDate,CreationUser,ChangeUser) " +
                                                        " VALUES(@BankDataID,@SupplierID,@Bank,@BankIBAN,@BankBIC,@SEPAMandat,@BankCountry,@CreationDate,@ChangeDate,@CreationUser,@ChangeUser)", qp);
            }
            catch
            {
                return 0;
            }
            return lBankDataID;
        }
        #endregion
    }
}
