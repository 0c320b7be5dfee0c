/*
 * Serves device records to the SOAP service: it reads devices from tdDevices together with their
 * attribute values, lists the device states, and inserts or updates one device. Both public read
 * methods only build a WHERE fragment and pass it to mlstListDevices. That method adds the
 * active-record filter, runs the query and maps each row, plus each non-empty attribute column,
 * into a Device. goPutDevice works inside one transaction on the client's data connection: it
 * checks referenced IDs, chooses insert or update, writes the row and any changed attributes, logs
 * changes for updates, then commits. On any exception it rolls back and reports the error through
 * the ResponseDevice.
 */
using System;
using System.Collections.Generic;
using System.Web;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

using dorrador.TalsaLor.Base.SoapAPI;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.Base.Updates.General;
using dorrador.TalsaLor.Base.Attributes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// All members are static and stateless; each call gets its connection, current user and
    /// logging from the ClientInfo passed in.
    /// </summary>
    public class DeviceData
    {
        #region Geräteabfrage / Geräteliste

        /// <summary>
        /// Gerätedaten ermitteln und zurückgeben
        /// </summary>
        /// <param name="oClientInfo">oClientInfo-Objekt</param>
        /// <param name="lstDevices">Geräte</param>
        /// <param name="dtChangeDate">Änderungsdatum</param>
        /// <returns>Liste der Geräte</returns>
        public static List<Device> glstGetDevices(ClientInfo oClientInfo, List<Device> lstDevices, DateTime dtChangeDate)
        {
            // The clause collects one parenthesised condition per requested device, joined by OR,
            // so a row matches if it equals any of them.
            string sClause = String.Empty;
            // A null or empty list leaves the clause empty, so only the date filter (if given) and
            // the active filter apply, and all active devices are returned.
            if (lstDevices != null)
                foreach (Device oDevice in lstDevices)
                {
                    string sDeviceClause = String.Empty;
                    // DeviceNumber takes precedence over DeviceID. A device with a non-empty
                    // number is matched by number; one with an empty number falls back to its ID,
                    // so ID 42 gives d.DeviceID=42.
                    if (oDevice.DeviceNumber.Length > 0)
                        sDeviceClause = "d.DeviceNumber=" + DataTools.gsStr2Sql(oDevice.DeviceNumber);
                    else
                        sDeviceClause = "d.DeviceID=" + oDevice.DeviceID.ToString();

                    // The first device yields "(A)" and each later one appends " OR (B)", so three
                    // devices give "(A) OR (B) OR (C)".
                    if (!String.IsNullOrEmpty(sDeviceClause))
                        if (!String.IsNullOrEmpty(sClause) & !String.IsNullOrEmpty(sDeviceClause))
                            sClause = sClause + " OR (" + sDeviceClause + ")";
                        else
                            sClause = sClause + "(" + sDeviceClause + ")";
                }
            // The outer parentheses keep the OR chain grouped as one term when the date condition
            // is attached below. Without them, SQL precedence in "A OR B AND date" would tie the
            // date only to B.
            if (!String.IsNullOrEmpty(sClause))
                sClause = "(" + sClause + ")";

            // DateTime.MinValue means no date filter. Otherwise only devices whose last change
            // date, or creation date if never changed, is on or after dtChangeDate are returned.
            if (dtChangeDate > DateTime.MinValue)
                sClause = DataTools.gsClauseAnd(sClause, "ISNULL(d.ChangeDate, d.CreationDate)>=" + DataTools.gsDate2Sql(dtChangeDate));

            // The combined clause may be empty; the listing method then filters only on active
            // devices.
            return mlstListDevices(oClientInfo, sClause);
        }

        /// <summary>
        /// Alle Geräte zum Filter ermitteln
        /// </summary>
        /// <param name="oClientInfo">oClientInfo-Objekt</param>
        /// <param name="oDeviceFilter">Geräteobjekt als Filter</param>
        /// <returns>Geräteliste mit Geräten (mitgegebene Kennzeichen werden zurückgeliefert)</returns>
        public static List<Device> glstGetDevicesByDeviceFilter(ClientInfo oClientInfo, Device oDeviceFilter)
        {
            // Each set property of the filter adds one condition through gsClauseAnd. Zero IDs,
            // empty strings, false flags, non-positive counts and MinValue dates count as unset
            // and add nothing.
            string sClause = String.Empty;

            // A null filter leaves the clause empty and returns all active devices.
            if (oDeviceFilter != null)
            {
                //Gerätefilter aufbauen
                if (oDeviceFilter.DeviceID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.DeviceID=" + oDeviceFilter.DeviceID.ToString());
                // Unlike glstGetDevices, an ID and a number given together are both applied, so
                // they must refer to the same row for anything to match.
                if (oDeviceFilter.DeviceNumber.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.DeviceNumber=" + oDeviceFilter.DeviceNumber.gs2Sql());

                if (oDeviceFilter.ProductID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.ProductID=" + oDeviceFilter.ProductID.ToString());
                if (oDeviceFilter.CustomerID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.CustomerID=" + oDeviceFilter.CustomerID.ToString());
                if (oDeviceFilter.LocationAddressID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.LocationAddressID=" + oDeviceFilter.LocationAddressID.ToString());
                if (oDeviceFilter.ProjectID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.ProjectID=" + oDeviceFilter.ProjectID.ToString());
                if (oDeviceFilter.SupplierID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.SupplierID=" + oDeviceFilter.SupplierID.ToString());
                if (oDeviceFilter.DimensionID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.DimensionID=" + oDeviceFilter.DimensionID.ToString());
                if (oDeviceFilter.DeviceStateID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.DeviceStateID=" + oDeviceFilter.DeviceStateID.ToString());
                if (oDeviceFilter.CustomerProductNumber.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.CustomerProductNumber=" + oDeviceFilter.CustomerProductNumber.gs2Sql());
                if (oDeviceFilter.CustomerProductName1.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.CustomerProductName1=" + oDeviceFilter.CustomerProductName1.gs2Sql());
                if (oDeviceFilter.CustomerProductName2.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.CustomerProductName2=" + oDeviceFilter.CustomerProductName2.gs2Sql());
                if (oDeviceFilter.CustomerProductSerialNumber.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.CustomerProductSerialNumber=" + oDeviceFilter.CustomerProductSerialNumber.gs2Sql());
                // Boolean flags can only narrow the result to rows where the flag is stored as -1.
                // A false flag cannot ask for rows where the flag is off.
                if (oDeviceFilter.MaintenanceAgreement)
                    sClause = DataTools.gsClauseAnd(sClause, "d.MaintenanceAgreement=-1");
                if (oDeviceFilter.SalesOrderContractID != 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.SalesOrderContractID=" + oDeviceFilter.SalesOrderContractID.ToString());
                // PurchaseDate filters for dates on or after the given one, not for equality.
                if (oDeviceFilter.PurchaseDate > DateTime.MinValue)
                    sClause = DataTools.gsClauseAnd(sClause, "d.PurchaseDate>=" + DataTools.gsDate2Sql(oDeviceFilter.PurchaseDate));
                if (oDeviceFilter.Guarantee)
                    sClause = DataTools.gsClauseAnd(sClause, "d.Guarantee=-1");
                if (oDeviceFilter.GuaranteeTimeMonth > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.GuaranteeTimeMonth=" + oDeviceFilter.GuaranteeTimeMonth.ToString());
                if (oDeviceFilter.MemoText.Length > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.MemoText=" + oDeviceFilter.MemoText.gs2Sql());
                if (oDeviceFilter.ServiceIntervalDays > 0)
                    sClause = DataTools.gsClauseAnd(sClause, "d.ServiceIntervalDays=" + oDeviceFilter.ServiceIntervalDays.ToString());

                //Kennzeichen als Filter einfügen
                if (oDeviceFilter.Attributes.Count > 0)
                    foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute oAttribute in oDeviceFilter.Attributes)
                        if (oAttribute.AttributeValue.Length > 0)
                        {
                            // The attribute type is looked up by name in tdAttributes. An unknown
                            // name returns -1, falls into the default branch and is skipped
                            // without error.
                            int iAttributeType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + oAttribute.AttributeName.gs2Sql(), -1);
                            switch (iAttributeType)
                            {
                                // These text-like types compare the attribute column with the
                                // quoted value.
                                case 0: //Text
                                case 5: //Liste
                                case 6: //Währungscode
                                case 7:
                                case 8:
                                    // The column name is "av.Attr_" plus the attribute name,
                                    // matching the Attr_ columns of tdAttributeValues that
                                    // mlstListDevices reads back.
                                    sClause = DataTools.gsClauseAnd(sClause, "av.Attr_" + oAttribute.AttributeName + "=" + oAttribute.AttributeValue.gs2Sql());
                                    break;
                                case 1:
                                case 2: //Ganzzahl/Dezimalzahl
                                    // Numeric values are inserted unquoted. A value that fails
                                    // IsNumeric is dropped from the filter rather than compared.
                                    if (DataTypeFunctions.IsNumeric(oAttribute.AttributeValue))
                                        sClause = DataTools.gsClauseAnd(sClause, "av.Attr_" + oAttribute.AttributeName + "=" + oAttribute.AttributeValue);
                                    break;
                                case 3: //Datum
                                    // Date values are formatted by gsDate2Sql and compared for
                                    // equality.
                                    sClause = DataTools.gsClauseAnd(sClause, "av.Attr_" + oAttribute.AttributeName + "=" + DataTools.gsDate2Sql(oAttribute.AttributeValue));
                                    break;
                                case 4: //Bool
                                    // Boolean values are converted with glCInt, so "1" compares as
                                    // 1 and the result depends on that conversion.
                                    sClause = DataTools.gsClauseAnd(sClause, "av.Attr_" + oAttribute.AttributeName + "=" + DataTypeFunctions.glCInt(oAttribute.AttributeValue).ToString());
                                    break;
                                default:
                                    break;
                            }
                        }
            }

            // An empty filter clause still reaches the listing, which adds the active-device
            // condition.
            return mlstListDevices(oClientInfo, sClause);
        }

        /// <summary>
        /// Geräte-Objektliste initialisieren
        /// </summary>
        /// <param name="oClientInfo">oClientInfo-Objekt</param>
        /// <param name="sClause">Filter</param>
        /// <returns></returns>
        private static List<Device> mlstListDevices(ClientInfo oClientInfo, string sClause)
        {
            //Geräte-Liste in Rückgabe-Objekt lesen
            List<Device> lstDevices = new List<Device>();

            // Any exception is logged with the clause and the list built so far is returned, so
            // callers get fewer devices instead of an error.
            try
            {
                //Start Geräte-Abfrage
                string sFields = "d.*, av.*";

                // The LEFT JOIN keeps devices that have no attribute row; their Attr_ columns read
                // back as empty. The key 13100 must match the one goPutDevice uses when writing
                // attribute values.
                string sTables = "tdDevices d LEFT JOIN tdAttributeValues av ON av.EntityID=13100 AND av.RecordID=d.DeviceID";
                // Inactive devices are always excluded, whatever clause the caller passed.
                sClause = DataTools.gsClauseAnd(sClause, "d.InActive=0");

                // The device rows are fetched before the attribute names are read, but both
                // recordsets are needed before the mapping loop starts.
                Recordset rsDevices = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "");

                #region Attribut Spalten in Abfrage einfügen
                //Kennzeichen-Spalten einfügen
                string sAttributeFields = String.Empty;
                // lstAttributes holds the names of every attribute targeted at entity 13100,
                // sorted by name. It decides which Attr_ columns are read from each device row.
                List<string> lstAttributes = new List<string>();

                //Alle Kennzeichen für Geräte lesen
                Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", "AttributeEntity=13100", "", "a.AttributeName");

                // Each attribute name found adds one Attr_ column name to read per device.
                while (!rsAttributes.EOF)
                {
                    sAttributeFields = sAttributeFields + ", av.Attr_" + rsAttributes["AttributeName"].sValue;
                    lstAttributes.Add(rsAttributes["AttributeName"].sValue);

                    rsAttributes.MoveNext();
                }
                #endregion

                while (!rsDevices.EOF)
                {
                    #region Gerätedaten in das Geräte-Objekt geben
                    // Each row maps field by field into a new Device. The attribute list of the
                    // Device starts empty and is filled below.
                    Device oDevice = new Device
                    {
                        DeviceID = rsDevices["DeviceID"].lValue,
                        DeviceNumber = rsDevices["DeviceNumber"].sValue,
                        ProductID = rsDevices["ProductID"].lValue,
                        CustomerID = rsDevices["CustomerID"].lValue,
                        SupplierID = rsDevices["SupplierID"].lValue,
                        LocationAddressID = rsDevices["LocationAddressID"].lValue,
                        ProjectID = rsDevices["ProjectID"].lValue,
                        DimensionID = rsDevices["DimensionID"].lValue,
                        DeviceStateID = rsDevices["DeviceStateID"].lValue,
                        CustomerProductNumber = rsDevices["CustomerProductNumber"].sValue,
                        CustomerProductName1 = rsDevices["CustomerProductName1"].sValue,
                        CustomerProductName2 = rsDevices["CustomerProductName2"].sValue,
                        CustomerProductSerialNumber = rsDevices["CustomerProductSerialNumber"].sValue,
                        MaintenanceAgreement = rsDevices["MaintenanceAgreement"].bValue,
                        SalesOrderContractID = rsDevices["SalesOrderContractID"].lValue,
                        PurchaseDate = rsDevices["PurchaseDate"].dtValue,
                        Guarantee = rsDevices["Guarantee"].bValue,
                        GuaranteeTimeMonth = rsDevices["GuaranteeTimeMonth"].lValue,
                        MemoText = rsDevices["MemoText"].sValue,
                        ServiceIntervalDays = rsDevices["ServiceIntervalDays"].lValue
                    };

                    // Only non-empty attribute values are added, so an attribute set to an empty
                    // value looks the same as one never set.
                    if (lstAttributes.Count > 0)
                        foreach (string sAttributeName in lstAttributes)
                        {
                            // The column is read as "Attr_" plus the name, which relies on av.*
                            // returning one such column per attribute listed above.
                            string sAttributeValue = rsDevices["Attr_" + sAttributeName].sValue;
                            if (sAttributeValue.Length > 0)
                                oDevice.Attributes.Add(new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute(sAttributeName, sAttributeValue));
                        }

                    // Devices are added in the order the recordset returns them; no sort order is
                    // given to the query.
                    lstDevices.Add(oDevice);
                    #endregion

                    //Verzögerungszeit
                    SoapAPITools.gProcessDelay(oClientInfo);

                    // The cursor is advanced after the per-row delay, so the delay is applied once
                    // for each device returned.
                    rsDevices.MoveNext();
                }
            }
            catch (Exception ex)
            {
                // The logged clause already includes the appended InActive condition.
                oClientInfo.LogSysEvent("SoapAPI - glstGetDevicesByDeviceFilter: Clause: " + sClause + ", Exception: " + ex.Message);
            }

            // On success this holds every matching active device; after an exception it holds only
            // the rows mapped before the failure.
            return lstDevices;
        }
        #endregion

        #region Gerätestatusliste
        /// <summary>
        /// Gerätestatus ermitteln und zurückgeben
        /// </summary>
        /// <param name="oClientInfo">oClientInfo-Objekt</param>
        /// <returns>Liste der Gerätestatus</returns>
        public static List<DeviceState> glstGetDeviceStates(ClientInfo oClientInfo)
        {
            //Statusliste in Rückgabe-Objekt lesen
            List<DeviceState> lstDeviceStates = new List<DeviceState>();

            // The query has no filter and is ordered by StateID. There is no try/catch here, so
            // database errors reach the caller, unlike the device listing.
            Recordset rsStates = DataMethods.grsGetDBRecordset(oClientInfo, "StateID, StateDesc", "tdDeviceStates", "", "", "StateID");

            while (!rsStates.EOF)
            {
                // Each state row becomes one DeviceState holding its ID and description.
                lstDeviceStates.Add(new DeviceState
                {
                    StateID = rsStates["StateID"].lValue,
                    StateDesc = rsStates["StateDesc"].sValue
                });

                rsStates.MoveNext();
            }

            // An empty table yields an empty list, not null.
            return lstDeviceStates;
        }
        #endregion

        #region Gerät einbuchen / HttpPut

        /// <summary>
        /// Gerätedaten
        /// </summary>
        /// <param name="oClientInfo">oClientInfo-Objekt</param>
        /// <param name="oDevice">Gerät</param>
        /// <returns>Antwortobjekt ResponseDevice</returns>
        public static ResponseDevice goPutDevice(ClientInfo oClientInfo, Device oDevice)
        {
            // The response carries either the stored device or an error code and message.
            ResponseDevice oResponse = new ResponseDevice();

            try
            {
                // The transaction starts before any check, so every failure below can be undone by
                // the same rollback in the handlers.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                bool bNewDevice = false;

                // A null device raises a plain Exception and is reported with error code "1" by
                // the general handler.
                if (oDevice == null)
                    throw new Exception("Ungültige Gerätedaten");

                // Each referenced ID greater than zero must exist in its table. Zero or negative
                // means not set and skips the check. Codes 7 to 14 tell which reference failed.
                if (oDevice.DeviceStateID > 0 && !DataMethods.gbDBExists(oClientInfo, "StateID", "tdDeviceStates", "StateID=" + oDevice.DeviceStateID.ToString()))
                    throw new ProcessException("Gerätestatus existiert nicht", "7");

                if (oDevice.CustomerID > 0 && !DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "CustomerID=" + oDevice.CustomerID.ToString()))
                    throw new ProcessException("Kunde existiert nicht", "8");

                if (oDevice.DimensionID > 0 && !DataMethods.gbDBExists(oClientInfo, "DimensionID", "tdDimensions", "DimensionID=" + oDevice.DimensionID.ToString()))
                    throw new ProcessException("Dimension existiert nicht", "9");

                if (oDevice.LocationAddressID > 0 && !DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", "AddressID=" + oDevice.LocationAddressID.ToString()))
                    throw new ProcessException("Standortadresse existiert nicht", "10");

                if (oDevice.ProductID > 0 && !DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", "ProductID=" + oDevice.ProductID.ToString()))
                    throw new ProcessException("Artikel existiert nicht", "11");

                if (oDevice.ProjectID > 0 && !DataMethods.gbDBExists(oClientInfo, "ProjectID", "tdProjects", "ProjectID=" + oDevice.ProjectID.ToString()))
                    throw new ProcessException("Projekt existiert nicht", "12");

                if (oDevice.SupplierID > 0 && !DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "SupplierID=" + oDevice.SupplierID.ToString()))
                    throw new ProcessException("Lieferant existiert nicht", "13");

                if (oDevice.SalesOrderContractID > 0 && !DataMethods.gbDBExists(oClientInfo, "ContractID", "tdSalesOrderContracts", "ContractID=" + oDevice.SalesOrderContractID.ToString()))
                    throw new ProcessException("Vertrag existiert nicht", "14");

                // A positive DeviceID always means an update of an existing row. A missing row
                // fails with code "2" rather than creating a new device.
                if (oDevice.DeviceID > 0)
                {
                    //Gerät aktualisieren
                    //Existiert das Gerät?
                    if (!DataMethods.gbDBExists(oClientInfo, "DeviceID", "tdDevices", "DeviceID=" + oDevice.DeviceID.ToString()))
                        throw new ProcessException("Gerät existiert nicht", "2");

                }
                else
                {
                    //Wenn DeviceID fehlt, Suche per Gerätenummer
                    if (oDevice.DeviceNumber != null && oDevice.DeviceNumber.Length > 0)
                    {
                        // "*" requests a new device with a generated number. Any other number is
                        // looked up: number "A100" found with ID 57 sets DeviceID to 57 and the
                        // call becomes an update, while no match leaves ID 0 and creates a new
                        // device.
                        if (oDevice.DeviceNumber == "*")
                            bNewDevice = true;
                        else
                        {
                            //Ist das Gerät schon vorhanden?
                            oDevice.DeviceID = DataMethods.glGetDBValue(oClientInfo, "DeviceID", "tdDevices", "DeviceNumber=" + oDevice.DeviceNumber.gs2Sql(), 0);
                            if (oDevice.DeviceID == 0)
                                bNewDevice = true;
                        }
                    }
                    else
                        bNewDevice = true;
                }

                // rsDevice stays empty for new devices, which skips the change log later. For
                // updates it is replaced by the row as it was before the write.
                Recordset rsDevice = new Recordset();
                if (bNewDevice)
                {
                    //Neues Gerät anlegen

                    //neue GeräteID ermitteln
                    oDevice.DeviceID = RecordID.glGetNextRecordID(oClientInfo, "tdDevices");

                    //neue GerätenNr ermitteln
                    if (String.IsNullOrEmpty(oDevice.DeviceNumber) || oDevice.DeviceNumber == "*")
                        oDevice.DeviceNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Devices");

                    // The stamps go into oDyn, the object the insert and update field lists are
                    // built from, so they are written together with the other fields.
                    oDevice.oDyn.set_Prop("CreationDate", DateTime.Now);
                    oDevice.oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                }
                else
                {
                    //Geräten Bearbeitungsdatum + Benutzer neu hinterlegen
                    oDevice.oDyn.set_Prop("ChangeDate", DateTime.Now);
                    // These change stamps are set only on the update path.
                    oDevice.oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);

                    //ALT-Daten zum Gerät in RS speichern für späteren Vergleich
                    rsDevice = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDevices", "DeviceID=" + oDevice.DeviceID.ToString());
                }

                // The two lists are filled by reference from the expression builders below.
                string sFieldList = "";
                string sValueList = "";

                //Insert/Update-Statement MIT allen Feldern erstellen
                if (bNewDevice)
                {
                    // The condition "1=2" returns no rows, only the table's columns. The builder
                    // uses them to form the matching field and value lists.
                    Recordset rsInsert = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDevices", "1=2");
                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDevice.oDyn, rsInsert, "", ref sFieldList, ref sValueList);
                    rsInsert.Close();

                    string sIStatement = "INSERT INTO tdDevices (" + sFieldList + ") VALUES (" + sValueList + ")";
                    // Exactly one affected row counts as success. Anything else aborts with code
                    // "3", and the handler rolls the transaction back.
                    if (DataMethods2.glDBExecute(oClientInfo, sIStatement) != 1)
                    {
                        oDevice.ProductID = 0;
                        throw new ProcessException("Fehler bei der Anlage des Geräts", "3");
                    }


                }
                else
                {
                    //Update ohne Nr & ID
                    string sNotFields = "DeviceID";
                    // DeviceID is never updated. DeviceNumber is also excluded when empty, so an
                    // update by ID does not blank the stored number.
                    if (oDevice.DeviceNumber.Length == 0)
                        sNotFields += ",DeviceNumber";

                    // The current row is passed with oDyn to gbBuildUpdateExpression, which
                    // produces the SET field list.
                    Recordset rsUpdate = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDevices", "DeviceID=" + oDevice.DeviceID.ToString());
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDevice.oDyn, rsUpdate, sNotFields, ref sFieldList);
                    rsUpdate.Close();

                    // An empty field list means nothing to update, and the UPDATE is skipped
                    // without error.
                    if (!string.IsNullOrEmpty(sFieldList))
                    {
                        // Exactly one updated row is required; any other count aborts with code
                        // "4".
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdDevices", sFieldList, "DeviceID=" + oDevice.DeviceID.ToString()) != 1)
                        {
                            oDevice.ProductID = 0;
                            throw new ProcessException("Fehler bei der Aktualisierung des Geräts", "4");
                        }
                    }
                }

                #region Attribute einfügen
                // Attributes are written after the device row, so a new device already has its ID
                // when its attribute values are stored.
                if (oDevice.Attributes.Count > 0)
                {
                    foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute oAttribute in oDevice.Attributes)
                    {
                        string sAttributeName = oAttribute.AttributeName;
                        string sAttributeValue = oAttribute.AttributeValue;

                        //Kennzeichenwert (ggf.) konvertieren
                        sAttributeValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, sAttributeName, sAttributeValue);

                        // An unknown attribute name aborts the whole call with code "6", which
                        // also rolls back the device row written above.
                        if (SoapAPITools.gbAttributeExists(oClientInfo, sAttributeName))
                        {
                            // Stored and new values are compared with null treated as empty. Only
                            // a differing value is written, so unchanged attributes cause no
                            // write.
                            if ((Attributes.AttributeFields.gsGetAttributeValue(oClientInfo, 13100, oDevice.DeviceID, sAttributeName) ?? "") != (sAttributeValue ?? ""))
                            {
                                if (!Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, 13100, oDevice.DeviceID, sAttributeName, sAttributeValue))
                                    throw new ProcessException("Fehler beim Speichern der Kennzeichen von dem Gerät", "5");
                            }
                        }
                        else
                            throw new ProcessException("Kennzeichen " + sAttributeName + " existiert nicht", "6");
                    }
                }
                #endregion


                //Datensatz in Datenhistorie-Table speichern
                if (!bNewDevice && !rsDevice.EOF)
                {
                    // The row is re-read after all writes, so the change log compares the old and
                    // new states. This happens only for updates where the old row was found.
                    Recordset rsNew = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDevices", "DeviceID=" + oDevice.DeviceID.ToString());

                    // The change log entry is written inside the same transaction, so a rollback
                    // would also discard it.
                    ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Devices", oDevice.DeviceID.ToString(), "", rsDevice, rsNew);
                }

                // The commit happens only after every write and check has passed.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                // The returned device carries its final ID and, for new devices, the generated
                // number.
                oResponse.Device = oDevice;
            }
            catch (ProcessException ex)
            {
                // Business errors return their own code and message. DeviceID on the caller's
                // object is reset to 0, and Device stays unset in the response.
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
                if (oDevice != null)
                    oDevice.DeviceID = 0;

                // The rollback undoes any insert, update or attribute writes made before the
                // failure.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                // Any other exception, including a null device, is reported with error code "1".
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                if (oDevice != null)
                    oDevice.DeviceID = 0;
            }


            // The response is always returned; callers must check its error state rather than
            // catch exceptions.
            return oResponse;
        }

        #endregion   
    }
}
