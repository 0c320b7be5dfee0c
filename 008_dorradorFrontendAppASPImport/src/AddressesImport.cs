/*
 * Imports address master data from a delimited text file into tdAddresses and its dependent
 * tables: contacts, prospects, customers, suppliers, both bank-data tables, sectors, user
 * settings, attribute values and marketing group members. The dialog settings come as XML client
 * values under keys that start with "Addresses". gbImport writes an import header row, opens the
 * source stream and calls mbRunImport. mbRunImport has mbGetSQLStmt turn each table's dialog page
 * into four strings: a field list, a VALUES template full of $..$ placeholders, a placeholder list
 * and a type list that runs parallel to it. mbInsertData then fills copies of those templates from
 * each line, creates missing lookup rows through the msCreate helpers, and runs the INSERTs for
 * that line in one transaction. lImportID, set first by gbImport, ends up in FromImport, in the
 * created-base-data log and in every protocol entry.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using dorrador.TalsaLor.Base.General;

namespace dorrador.FrontendApp.ASPImport
{
    using DT = DataTools;

    /// <summary>
    /// Holds the state of one import run in its public fields. The private helpers read lImportID,
    /// so gbImport has to run first on an instance; only gbImport calls mbRunImport, and
    /// mbRunImport in turn drives every other private member.
    /// </summary>
    public class AddressesImport
    {
        /// <summary>
        /// Returns mbRunImport's result, or false when opening or reading the source throws. Some
        /// steps run whether the data part succeeded or not: the header row gets its ImportEndDate,
        /// the source files are deleted, and the ASPImport/Addresses after-event is raised with the
        /// ImportID in a DynamicObject.
        /// </summary>
        public bool gbImport(ClientInfo oClientInfo)
        {
            // Stays false when the try block below throws before mbRunImport returns a value.
            bool bImportAddresses = false;

            // load XML config into DOM
            XmlDocument oXMLAddresses = this.moLoadConfig(oClientInfo, "GetDataSource");

            // The description is a dictionary-translated text followed by today's long date. It is
            // stored in the header row and also serves as the fallback import name.
            this.sImportDesc = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Adressimport vom") + " " + DateTime.Now.ToLongDateString();

            // Without a txtImportName node the description doubles as the name. A node that is
            // present but empty yields an empty name instead.
            XmlNode oNode = oXMLAddresses.selectSingleNode("//Params/DlgParams/txtImportName");
            this.sImportName = oNode == null ? this.sImportDesc : oNode.text;

            // create protocol header
            this.lImportID = RecordID.glGetNextRecordID(oClientInfo, "tdBaseImports");
            // Besides the field, the ID is saved as the client value ASPImport_ImportID, where
            // code reading that client value can pick it up.
            ClientValues.gbSetClientValue(oClientInfo, "ASPImport_ImportID", this.lImportID.ToString());

            //Logging import
            var sSql = "Insert Into tdBaseImports(ImportID,ImportType,ImportName,ImportDesc,UserInitials,ImportDate) VALUES (" +
                this.lImportID.ToString() + ",'Addresses'," +
                this.sImportName.gs2Sql(60) + "," +
                this.sImportDesc.gs2Sql() + "," +
                oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
                DateTime.Now.gs2Sql(true) + ")";
            // The header row is inserted before any data line is read. FromImport values,
            // tdBaseImportBaseDataCreated rows and protocol lines written later all refer to this
            // ImportID. The name is handed to gs2Sql with 60, the other strings with no argument.
            DataMethods2.glDBExecute(oClientInfo, sSql);

            // import the data
            try
            {
                // The reader is built from the same GetDataSource document. If this call or
                // mbRunImport throws, the exception is logged and execution carries on with the
                // end-date update, so a failed run still gets closed.
                dorrador.Sys.FileObjects.FileReader txtStream = ImportFile.goGetTextStream(oClientInfo, oXMLAddresses);

                bImportAddresses = mbRunImport(oClientInfo, txtStream, oXMLAddresses);
                // The stream is closed only on the path where mbRunImport returned normally.
                txtStream.Close();
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
            }
            // The end date goes in through a parameterised update with a typed DateTime value,
            // keyed by the same ImportID as the header row.
            var oQueryParams = new QueryParams("ImportID", this.lImportID);
            oQueryParams.AddParamDateTime("ImportEndDate", DateTime.Now);
            DataMethods2.glDBUpdatePQ(oClientInfo, "tdBaseImports",
                "ImportEndDate=@ImportEndDate",
                "ImportID=@ImportID",
                oQueryParams);

            // Source files are removed after both successful and failed runs, using the locations
            // in the GetDataSource document.
            ImportFile.mDeleteSourceFiles(oClientInfo, oXMLAddresses);

            DynamicObject oParam = new DynamicObject();
            oParam.set_Prop("ImportID", this.lImportID);
            // Listeners get the ImportID in the property bag, which identifies the rows tagged
            // with FromImport and the base-data log entries of this run.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "ASPImport", "Addresses", "", oParam);
            return bImportAddresses;
        }

        /// <summary>
        /// Delegates straight to ImportTemplate; no import type is passed here, unlike in the save
        /// and load helpers.
        /// </summary>
        public bool gbTemplateExists(ClientInfo oClientInfo, string sFile)
        {
            return ImportTemplate.gbExists(oClientInfo, sFile);
        }

        /// <summary>
        /// Saves under import type "Addresses" and passes sFile both as the template name and as
        /// the file argument.
        /// </summary>
        public bool gbSaveTemplate(ClientInfo oClientInfo, string sFile)
        {
            return ImportTemplate.gbSaveTemplate(oClientInfo, "Addresses", sFile, sFile);
        }

        /// <summary>
        /// Loads the "Addresses" template named sFile through ImportTemplate and returns its
        /// result.
        /// </summary>
        public bool gbLoadTemplate(ClientInfo oClientInfo, string sFile, System.Web.HttpServerUtility oServer)
        {
            return ImportTemplate.gbLoadTemplate(oClientInfo, "Addresses", sFile);
        }

        /// <summary>
        /// Returns the template list for whatever import type the caller names, not a fixed
        /// "Addresses".
        /// </summary>
        public string gsGetTemplateList(ClientInfo oClientInfo, string sImportType)
        {
            return ImportTemplate.gsGetTemplateList(oClientInfo, sImportType);
        }

        /// <summary>
        /// Records one lookup row created during this run in tdBaseImportBaseDataCreated, with a
        /// fresh row ID and the current lImportID. Every msCreate helper calls this after its own
        /// insert, so the base data a run added can be queried by ImportID.
        /// </summary>
        private void gLogBaseDataCreated(ClientInfo oClientInfo, string sEntity, string sKey, string sDisplay)
        {
            // Each log row takes its own ID from the tdBaseImportBaseDataCreated sequence, which
            // is separate from the import ID.
            int lImportDataID = RecordID.glGetNextRecordID(oClientInfo, "tdBaseImportBaseDataCreated");
            string sInsert = "INSERT INTO tdBaseImportBaseDataCreated(ImportDataID,ImportID,Entity,KeyName,KeyDisplay) VALUES(" +
                lImportDataID.ToString() + "," +
                this.lImportID.ToString() + "," +
                sEntity.gs2Sql() + "," +
                sKey.gs2Sql() + "," +
                sDisplay.gs2Sql() + ")";
            DataMethods2.glDBExecute(oClientInfo, sInsert);
        }

        /// <summary>
        /// This overload and the next two only turn integer keys into text with ToString and
        /// default the display text to an empty string before calling the full version.
        /// </summary>
        private void gLogBaseDataCreated(ClientInfo oClientInfo, string sEntity, string sKey)
        {
            this.gLogBaseDataCreated(oClientInfo, sEntity, sKey, "");
        }

        private void gLogBaseDataCreated(ClientInfo oClientInfo, string sEntity, int lKey)
        {
            this.gLogBaseDataCreated(oClientInfo, sEntity, lKey.ToString(), "");
        }

        private void gLogBaseDataCreated(ClientInfo oClientInfo, string sEntity, int lKey, string sDisplay)
        {
            this.gLogBaseDataCreated(oClientInfo, sEntity, lKey.ToString(), sDisplay);
        }

        /*
         * Insert into tdAddresses 
         */
        private bool mbRunImport(ClientInfo oClientInfo, dorrador.Sys.FileObjects.FileReader oTextStream, XmlDocument oXML)
        {
            /**************************************************/
            /* Config-XML                                     */
            XmlDocument oXMLAddresses;
            // Each XmlDocument below holds one dialog page as loaded by moLoadConfig. The address
            // page also serves the user-settings and sector tables, and the customer and supplier
            // pages also serve their bank-data tables.
            XmlDocument oXMLContacts;
            XmlDocument oXMLProspects;
            XmlDocument oXMLCustomers;
            XmlDocument oXMLSuppliers;
            XmlDocument oXMLAttributes;
            XmlDocument oXMLMarketingGroups;
            /* /Config-XML                                    */
            /**************************************************/

            /**************************************************/
            /* vars to store field statements                 */ 
            string sFieldsAddr = "";
            // For every target table four strings are kept: sFields* is the comma-separated column
            // list, sValues* the VALUES template, sReplace* the placeholders to substitute and
            // sTypes* their type descriptors. mbInsertData pairs sReplace and sTypes by position,
            // so the two must stay index-aligned.
            string sFieldsAddrUser = "";
            string sFieldsAddrSect = "";
            string sFieldsContacts = "";
            string sFieldsPros = "";
            string sFieldsCust = "";
            string sFieldsCustBankData = "";
            string sFieldsSupplier = "";
            string sFieldsSupplBankData = "";
            string sFieldsAttr = "";
            string sFieldsMarketing = "";
            // The values templates mix literal SQL, such as the import ID or quoted constants,
            // with placeholders such as '$5$' or $10-7$ that mbInsertData replaces line by line.
            string sValuesAddr = "";
            string sValuesAddrUser = "";
            string sValuesAddrSect = "";
            string sValuesContacts = "";
            string sValuesPros = "";
            string sValuesCust = "";
            string sValuesCustBankData = "";
            string sValuesSupplier = "";
            string sValuesSupplBankData = "";
            string sValuesAttr = "";
            string sValuesMarketing = "";
            // Only placeholders that refer to a source column are listed here, comma-separated, in
            // dialog order, for example "$3$,$10-5$". The markers $*$ and $M1$ to $M3$ never
            // appear in these lists.
            string sReplaceAddr = "";
            string sReplaceAddrUser = "";
            string sReplaceAddrSect = "";
            string sReplaceContacts = "";
            string sReplacePros = "";
            string sReplaceCust = "";
            string sReplaceCustBankData = "";
            string sReplaceSupplier = "";
            string sReplaceSupplBankData = "";
            string sReplaceAttr = "";
            string sReplaceMarketing = "";
            // Semicolon-separated "typecode:size:table.field" entries copied from
            // mcolGetDatatypes, one per placeholder in the matching sReplace string. mbInsertData
            // reads the type code, the size and the qualified name from them.
            string sTypesAddr = "";
            string sTypesAddrUser = "";
            string sTypesAddrSect = "";
            string sTypesContacts = "";
            string sTypesPros = "";
            string sTypesCust = "";
            string sTypesCustBankData = "";
            string sTypesSupplier = "";
            string sTypesSupplBankData = "";
            string sTypesAttr = "";
            /* vars to store field statements                 */
            /**************************************************/

            /**************************************************/
            /* collections to store the db field names        */
            dorrador.Sys.Tools.Collection colSpecialFieldsAddr;
            // Each collection maps a short field name such as Country to the placeholder that
            // carries its column. mbItemExists uses that mapping to decide whether a placeholder
            // belongs to a field needing lookup handling.
            dorrador.Sys.Tools.Collection colSpecialFieldsAddrUser;
            dorrador.Sys.Tools.Collection colSpecialFieldsContacts;
            dorrador.Sys.Tools.Collection colSpecialFieldsPros;
            dorrador.Sys.Tools.Collection colSpecialFieldsCust = null;
            // The bank-data collections stay null when their section is disabled. The bank loops
            // in mbInsertData make no mbReplaceFirst call, so the null is never looked at there.
            dorrador.Sys.Tools.Collection colSpecialFieldsCustBankData = null;
            dorrador.Sys.Tools.Collection colSpecialFieldsSupplier = null;
            dorrador.Sys.Tools.Collection colSpecialFieldsSupplBankData = null;
            dorrador.Sys.Tools.Collection colSpecialFieldsAttr;
            dorrador.Sys.Tools.Collection colSpecialFieldsMarketing = null;
            dorrador.Sys.Tools.Collection colSpecialFieldsAddrSect;
            /**************************************************/

            Dictionary<string, string> colFieldContentAlt = new Dictionary<string, string>();

            /**************************************************/
            /* Addresses                                      */
            oXMLAddresses = this.moLoadConfig(oClientInfo, "BaseAddresses");
            // colFieldContentAlt, declared above, is shared by every table: mbGetSQLStmt fills it
            // with the dialog constants keyed by "table.field", and mbInsertData falls back to it
            // whenever a cell comes out empty.
            colSpecialFieldsAddr = new dorrador.Sys.Tools.Collection();
            // For tdAddresses the lists start with FromImport set to lImportID, so every inserted
            // address carries this run's ID.
            this.mbGetSQLStmt(oClientInfo, "tdAddresses", ref colSpecialFieldsAddr, ref oXMLAddresses, ref sFieldsAddr, ref sValuesAddr, ref sReplaceAddr, ref sTypesAddr, colFieldContentAlt);
            colSpecialFieldsAddrUser = new dorrador.Sys.Tools.Collection();
            // The user-settings fields are taken from the address page. The prefix test in
            // mbGetSQLStmt picks out only the nodes named after tdAddressUserSettings.
            this.mbGetSQLStmt(oClientInfo, "tdAddressUserSettings", ref colSpecialFieldsAddrUser, ref oXMLAddresses, ref sFieldsAddrUser, ref sValuesAddrUser, ref sReplaceAddrUser, ref sTypesAddrUser, colFieldContentAlt);
            colSpecialFieldsAddrSect = new dorrador.Sys.Tools.Collection();
            // Sector fields also come from the address page. mbInsertData inserts the sector row
            // only when its filled values are not just NULL.
            this.mbGetSQLStmt(oClientInfo, "tdAddressSectors", ref colSpecialFieldsAddrSect, ref oXMLAddresses, ref sFieldsAddrSect, ref sValuesAddrSect, ref sReplaceAddrSect, ref sTypesAddrSect, colFieldContentAlt);
            /* /Addresses                                     */
            /**************************************************/

            /**************************************************/
            /* Contacts                                       */
            oXMLContacts = this.moLoadConfig(oClientInfo, "BaseContacts");
            colSpecialFieldsContacts = new dorrador.Sys.Tools.Collection();
            // Contacts get the same FromImport seed as addresses, because mbGetSQLStmt treats
            // tdContacts and tdAddresses alike.
            this.mbGetSQLStmt(oClientInfo, "tdContacts", ref colSpecialFieldsContacts, ref oXMLContacts, ref sFieldsContacts, ref sValuesContacts, ref sReplaceContacts, ref sTypesContacts, colFieldContentAlt);
            /* /Contacts                                      */
            /**************************************************/

            /**************************************************/
            /* Prospects                                      */
            oXMLProspects = this.moLoadConfig(oClientInfo, "BaseProspects");
            colSpecialFieldsPros = new dorrador.Sys.Tools.Collection();
            // Prospect templates are built only when cbo_ProspectCombo converts to true. Otherwise
            // sFieldsPros stays empty, and mbInsertData skips every prospect step because it tests
            // that string.
            var oProspectCombo = oXMLProspects.selectSingleNode("//Params/DlgParams/cbo_ProspectCombo");
            if (oProspectCombo != null && DataTypeFunctions.gbCBool(oProspectCombo.text))
            {
                this.mbGetSQLStmt(oClientInfo, "tdProspects", ref colSpecialFieldsPros, ref oXMLProspects, ref sFieldsPros, ref sValuesPros, ref sReplacePros, ref sTypesPros, colFieldContentAlt);
            }
            /* /Prospects                                     */
            /**************************************************/

            /**************************************************/
            /* Customers                                      */
            oXMLCustomers = this.moLoadConfig(oClientInfo, "BaseCustomers");
            // The customer collection is created even when customers are disabled, so
            // mbInsertData's customer loop never receives null here.
            colSpecialFieldsCust = new dorrador.Sys.Tools.Collection();
            var oCustomerCombo = oXMLCustomers.selectSingleNode("//Params/DlgParams/cbo_CustomerCombo");
            if (oCustomerCombo != null && DataTypeFunctions.gbCBool(oCustomerCombo.text))
            {
                // The customer field and bank-data templates are both read from the customer page,
                // and both only when cbo_CustomerCombo is true.
                this.mbGetSQLStmt(oClientInfo, "tdCustomers", ref colSpecialFieldsCust, ref oXMLCustomers, ref sFieldsCust, ref sValuesCust, ref sReplaceCust, ref sTypesCust, colFieldContentAlt);
                colSpecialFieldsCustBankData = new dorrador.Sys.Tools.Collection();
                this.mbGetSQLStmt(oClientInfo, "tdBankData", ref colSpecialFieldsCustBankData, ref oXMLCustomers, ref sFieldsCustBankData, ref sValuesCustBankData, ref sReplaceCustBankData, ref sTypesCustBankData, colFieldContentAlt);
            }
            /* /Customers                                     */
            /**************************************************/

            /**************************************************/
            /* Suppliers                                      */
            oXMLSuppliers = this.moLoadConfig(oClientInfo, "BaseSuppliers");
            // Suppliers follow the customer pattern: cbo_SupplierCombo gates both tdSuppliers and
            // tdBankDataS.
            colSpecialFieldsSupplier = new dorrador.Sys.Tools.Collection();
            var oSupplierCombo = oXMLSuppliers.selectSingleNode("//Params/DlgParams/cbo_SupplierCombo");
            if (oSupplierCombo != null && DataTypeFunctions.gbCBool(oSupplierCombo.text))
            {
                this.mbGetSQLStmt(oClientInfo, "tdSuppliers", ref colSpecialFieldsSupplier, ref oXMLSuppliers, ref sFieldsSupplier, ref sValuesSupplier, ref sReplaceSupplier, ref sTypesSupplier, colFieldContentAlt);
                colSpecialFieldsSupplBankData = new dorrador.Sys.Tools.Collection();
                this.mbGetSQLStmt(oClientInfo, "tdBankDataS", ref colSpecialFieldsSupplBankData, ref oXMLSuppliers, ref sFieldsSupplBankData, ref sValuesSupplBankData, ref sReplaceSupplBankData, ref sTypesSupplBankData, colFieldContentAlt);
            }
            /* /Suppliers                                     */
            /**************************************************/

            /**************************************************/
            /* Attributes                                     */
            oXMLAttributes = this.moLoadConfig(oClientInfo, "BaseAttributes");
            // Attribute fields are always built. Their values are typed later by msCreateAttribute
            // according to each attribute's AttributeType.
            colSpecialFieldsAttr = new dorrador.Sys.Tools.Collection();
            this.mbGetSQLStmt(oClientInfo, "tdAttributeValues", ref colSpecialFieldsAttr, ref oXMLAttributes, ref sFieldsAttr, ref sValuesAttr, ref sReplaceAttr, ref sTypesAttr, colFieldContentAlt);
            /* /Attributes                                    */
            /**************************************************/

            /**************************************************/
            /* Marketing Groups                               */
            try
            {
                // Loading or reading the marketing page may fail. The catch swallows any exception
                // and sets the document to null, so marketing membership is just left out when
                // that page is missing.
                oXMLMarketingGroups = this.moLoadConfig(oClientInfo, "BaseMarketingGroups");
                colSpecialFieldsMarketing = new dorrador.Sys.Tools.Collection();
                this.mbGetMarketingStmt(oClientInfo, "tdMarketingGroupMembers", ref oXMLMarketingGroups, ref sFieldsMarketing, ref sValuesMarketing, ref sReplaceMarketing);
            }
            catch
            {
                oXMLMarketingGroups = null;
            }
            /* /Marketing Groups                              */
            /**************************************************/

            this.mbInsertData(oClientInfo, ref oTextStream, colSpecialFieldsAddr, colSpecialFieldsContacts, colSpecialFieldsPros, colSpecialFieldsCust, colSpecialFieldsCustBankData, colSpecialFieldsSupplier,
                colSpecialFieldsAttr, colSpecialFieldsAddrSect, oXMLAddresses, oXMLContacts, oXMLProspects, oXMLCustomers, oXMLSuppliers, oXMLAttributes, oXMLMarketingGroups, oXML,
                sFieldsAddr, sFieldsAddrUser, sFieldsAddrSect, sFieldsContacts, sFieldsPros, sFieldsCust, sFieldsCustBankData, sFieldsSupplier, sFieldsSupplBankData, sFieldsAttr, sFieldsMarketing,
                sValuesAddr, sValuesAddrUser, sValuesAddrSect, sValuesContacts, sValuesPros, sValuesCust, sValuesCustBankData, sValuesSupplier, sValuesSupplBankData, sValuesAttr, sValuesMarketing,
                sReplaceAddr, sReplaceAddrUser, sReplaceAddrSect, sReplaceContacts, sReplacePros, sReplaceCust, sReplaceCustBankData, sReplaceSupplier, sReplaceSupplBankData, sReplaceAttr, sReplaceMarketing,
                sTypesAddr, sTypesAddrUser, sTypesAddrSect, sTypesContacts, sTypesPros, sTypesCust, sTypesCustBankData, sTypesSupplier, sTypesSupplBankData, sTypesAttr, colFieldContentAlt);
            // mbInsertData's own result is discarded and true is returned once the templates are
            // built. Failures on single lines show up only in the protocol and the system log.
            return true;
        }

        /// <summary>
        /// Builds the marketing-group lists from the marketing page. Unlike mbGetSQLStmt it does
        /// not filter by table prefix or by the Combo suffix, and it does not quote values. For
        /// example, a cbo_ node whose text is 4 adds its name remainder to sFields and "$4$" to
        /// both sValues and sReplace.
        /// </summary>
        private bool mbGetMarketingStmt(ClientInfo oClientInfo, string sTable, ref XmlDocument oXMLMarketingGroups, ref string sFields, ref string sValues, ref string sReplace)
        {
            XmlNode oParamParent = oXMLMarketingGroups.selectSingleNode("//Call/Params/DlgParams");
            foreach (XmlNode oItem in oParamParent.childNodes())
            {
                string sFieldName = "";
                string sContent = "";

                if (StringFunctions.Left(oItem.nodeName, 4) == "cbo_")
                {
                    // Right with Len minus 24 keeps everything after the first 24 characters of
                    // the node name. That remainder is later inserted as the MarketingGroup value
                    // in tdMarketingGroupMembers.
                    sFieldName = StringFunctions.Right(oItem.nodeName, StringFunctions.Len(oItem.nodeName) - 24);
                    sContent = oItem.text;
                }

                // Nodes without the cbo_ prefix and nodes with empty text are skipped, so only
                // groups that have a column chosen take part.
                if (sContent.bIsNotNullOrEmpty())
                {
                    if (sFields.bIsNotNullOrEmpty()) sFields = sFields + ",";
                    if (sValues.bIsNotNullOrEmpty()) sValues = sValues + ",";
                    if (sReplace.bIsNotNullOrEmpty()) sReplace = sReplace + ",";
                    sFields = sFields + sFieldName;
                    // The same bare placeholder goes into the values and the replace list.
                    // mbInsertData swaps each one for the numeric value of its column, and the
                    // parallel position then picks the group name.
                    sValues = sValues + "$" + sContent + "$";
                    sReplace = sReplace + "$" + sContent + "$";
                }
            }

            return true;
        }

        /// <summary>
        /// Turns one table's dialog nodes into SQL fragments. Nodes named
        /// cbo_&lt;table&gt;.&lt;field&gt; hold the chosen source column. A sibling node named with
        /// the suffix Combo, or txt plus the name plus Text, holds a constant. Fields with a column
        /// become placeholders and are registered in colSpecialFields. Constants are written as
        /// literals and also stored in colFieldContentAlt.
        /// </summary>
        private bool mbGetSQLStmt(ClientInfo oClientInfo, string sTable, ref dorrador.Sys.Tools.Collection colSpecialFields, ref XmlDocument oXML, ref string sFields, ref string sValues, ref string sReplace, ref string sTypes, Dictionary<string, string> colFieldContentAlt)
        {
            // The schema of sTable gives each column's "typecode:size:table.field" descriptor,
            // keyed by "table.field". This lookup drives both the quoting below and the sTypes
            // entries.
            dorrador.Sys.Tools.Collection colLocalTypes = this.mcolGetDatatypes(oClientInfo, sTable);

            switch (sTable)
            {
                case "tdAddresses":
                case "tdContacts":
                    // For tdAddresses and tdContacts, sFields, sValues and sTypes are overwritten
                    // rather than appended to. FromImport with the import ID comes first, and
                    // sReplace is left untouched, so the placeholder and type lists still line up.
                    sFields = sTable + ".FromImport";
                    sValues = this.lImportID.ToString();
                    sTypes = "";
                    break;
            }

            XmlNode oParamParent = oXML.selectSingleNode("//Call/Params/DlgParams");

            foreach (XmlNode oItem in oParamParent.childNodes())
            {
                bool bSpecialReplace = false;
                string sFieldName = "";
                string sStmtPart = "";
                // Only column-selection nodes pass: the cbo_ prefix is required and names ending
                // in Combo are excluded. Those companion nodes are read through their base node
                // below instead.
                if (StringFunctions.Left(oItem.nodeName, 4) == "cbo_" && StringFunctions.Right(oItem.nodeName, 5) != "Combo")
                {
                    // Stripping the four-character prefix turns cbo_tdAddresses.Name1 into
                    // tdAddresses.Name1. The case-insensitive test that follows keeps nodes of
                    // other tables on the same page out.
                    sFieldName = StringFunctions.Right(oItem.nodeName, StringFunctions.Len(oItem.nodeName) - 4);

                    // right table name
                    if (StringFunctions.UCase(StringFunctions.Left(sFieldName, StringFunctions.Len(sTable))) == StringFunctions.UCase(sTable))
                    {
                        // The node text is whatever the dialog chose as the source column for this
                        // field.
                        sStmtPart = oItem.text;
                        XmlNode oNodeConst = oParamParent.selectSingleNode(oItem.nodeName + "Combo");
                        // The constant lookup tries the Combo sibling first, then a txt-prefixed
                        // node with the suffix Text. A non-empty constant is remembered in
                        // colFieldContentAlt under "table.field" even when a column was also
                        // chosen, so it fills empty cells later.
                        if (oNodeConst == null) oNodeConst = oParamParent.selectSingleNode("txt" + oItem.nodeName + "Text");
                        // special: constant value defined in field content alternative
                        if (oNodeConst != null && !string.IsNullOrEmpty(oNodeConst.text))
                            colFieldContentAlt[sFieldName] = oNodeConst.text;

                        // With no column chosen, the constant itself becomes the value and is
                        // never wrapped in $ signs. A constant DE for a string column therefore
                        // ends up as 'DE' in every inserted row.
                        if (sStmtPart.bIsNullOrEmpty())
                        {
                            if (oNodeConst != null)
                            {
                                // read constant value if nothing selected in import table column
                                sStmtPart = oNodeConst.text;
                            }
                        }
                        else
                        {
                            // normal replacement for each column
                            string[] sFindSplit = StringFunctions.Split(sFieldName, ".");

                            // special replacements after import template selection in dialog
                            switch (sFindSplit[1])
                            {
                                // The fields listed in this switch get a two-digit prefix before
                                // the column number: Country with column 5 becomes "$10-5$"
                                // instead of "$5$". mbInsertData strips the prefix again when it
                                // parses the column index.
                                case "CurrencyUnit": sStmtPart = "$01-" + sStmtPart + "$"; break;
                                case "CustomerGroup": sStmtPart = "$02-" + sStmtPart + "$"; break;
                                case "Taxation": sStmtPart = "$03-" + sStmtPart + "$"; break;
                                case "PriceListID": sStmtPart = "$04-" + sStmtPart + "$"; break;
                                case "DiscountListID": sStmtPart = "$05-" + sStmtPart + "$"; break;
                                case "PriceType": sStmtPart = "$06-" + sStmtPart + "$"; break;
                                case "PaymentConditions": sStmtPart = "$07-" + sStmtPart + "$"; break;
                                case "AddrTitel": sStmtPart = "$08-" + sStmtPart + "$"; break;
                                case "Language": sStmtPart = "$09-" + sStmtPart + "$"; break;
                                case "Country": sStmtPart = "$10-" + sStmtPart + "$"; break;
                                case "AddrRepresentativeID": sStmtPart = "$27-" + sStmtPart + "$"; break;
                                case "Representative": sStmtPart = "$11-" + sStmtPart + "$"; break;
                                case "DeliveryCondition": sStmtPart = "$12-" + sStmtPart + "$"; break;
                                case "ShipmentCondition": sStmtPart = "$13-" + sStmtPart + "$"; break;
                                case "TourID": sStmtPart = "$14-" + sStmtPart + "$"; break;
                                case "ReminderCondition": sStmtPart = "$15-" + sStmtPart + "$"; break;
                                case "CollectiveInvoiceType": sStmtPart = "$16-" + sStmtPart + "$"; break;
                                case "SalesDistrictID": sStmtPart = "$17-" + sStmtPart + "$"; break;
                                case "CostCenter": sStmtPart = "$18-" + sStmtPart + "$"; break;
                                case "CostObjective": sStmtPart = "$19-" + sStmtPart + "$"; break;
                                case "RevenueCode": sStmtPart = "$20-" + sStmtPart + "$"; break;
                                case "GroupAccount": sStmtPart = "$21-" + sStmtPart + "$"; break;
                                case "DefaultWarehouse": sStmtPart = "$22-" + sStmtPart + "$"; break;
                                case "ServiceLevelAgreement": sStmtPart = "$23-" + sStmtPart + "$"; break;
                                case "Keywords": sStmtPart = "$25-" + sStmtPart + "$"; break;
                                case "ProspectGroup": sStmtPart = "$24-" + sStmtPart + "$"; break;
                                case "PrintVariant": sStmtPart = "$26-" + sStmtPart + "$"; break;
                                case "SupplierGroup": sStmtPart = "$28-" + sStmtPart + "$"; break;
                                case "TaxEUCountry": sStmtPart = "$29-" + sStmtPart + "$"; break;
                                case "CompanyCountry": sStmtPart = "$30-" + sStmtPart + "$"; break;
                                case "InvoiceTo": sStmtPart = "$31-" + sStmtPart + "$"; break;
                                case "PriceGroup": sStmtPart = "$32-" + sStmtPart + "$"; break;
                                case "AddrContactTitle": sStmtPart = "$33-" + sStmtPart + "$"; break;
                                case "PrintGroupID": sStmtPart = "$35-" + sStmtPart + "$"; break;
                                case "ContactTitle": sStmtPart = "$36-" + sStmtPart + "$"; break;
                                default:
                                    // Any other field gets the bare form, so column 5 becomes
                                    // "$5$".
                                    sStmtPart = "$" + sStmtPart + "$";
                                    break;
                            }

                            // $*$ and $M1$ to $M3$ are markers, not column references. They are
                            // neither registered nor listed in sReplace and stay in the template
                            // as literals. mbInsertData later swaps $*$ for a generated number and
                            // uses the M markers to choose the Matchcode update after the insert.
                            switch (sStmtPart)
                            {
                                case "$*$":
                                case "$M1$":
                                case "$M2$":
                                case "$M3$":
                                    break;
                                default:
                                    bSpecialReplace = true;
                                    // The collection key is the short field name and the item is
                                    // the placeholder, which is how mbItemExists later checks that
                                    // a given placeholder belongs to, say, CustomerGroup.
                                    colSpecialFields.Add(sStmtPart, sFindSplit[1]);
                                    if (sReplace.bIsNotNullOrEmpty()) sReplace = sReplace + ",";
                                    sReplace = sReplace + sStmtPart;
                                    break;
                            }
                        }
                    }
                }

                // Both placeholders and constants reach this point, so each one adds a field name
                // and a value. Only registered placeholders also add a type entry.
                if (sStmtPart.bIsNotNullOrEmpty())
                {
                    string[] sFindSplit = StringFunctions.Split(sFieldName, ".");

                    if (sFields.bIsNotNullOrEmpty()) sFields = sFields + ",";
                    if (sValues.bIsNotNullOrEmpty()) sValues = sValues + ",";
                    sFields = sFields + sFieldName;

                    // The type entry is written only for registered placeholders, so sTypes keeps
                    // in step with sReplace. The switch names every table this class passes in.
                    if (StringFunctions.Left(sStmtPart, 1) == "$" && bSpecialReplace)
                    {

                        if (sTypes.bIsNotNullOrEmpty()) sTypes = sTypes + ";";
                        switch (sTable)
                        {
                            case "tdAddresses":
                            case "tdContacts":
                            case "tdProspects":
                            case "tdCustomers":
                            case "tdSuppliers":
                            case "tdBankData":
                            case "tdBankDataS":
                            case "tdAddressUserSettings":
                            case "tdAddressSectors":
                            case "tdAttributeValues":
                            case "tdContactUserSettings":
                                sTypes = sTypes + DataTypeFunctions.gsCStr(colLocalTypes.get_Item(sTable + "." + sFindSplit[1]));
                                break;
                        }
                    }

                    // The type code picks the quoting. A string placeholder $5$ becomes the quoted
                    // literal produced by gsStr2Sql. Date-like types are quoted too, except for
                    // tdAttributeValues. Other types stay bare.
                    string[] sData = StringFunctions.Split(Convert.ToString(colLocalTypes.get_Item(sTable + "." + sFindSplit[1])), ":");
                    //switch on data type
                    switch ((dorrador.Sys.Tools.DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                    {
                        case dorrador.Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                            sStmtPart = DT.gsStr2Sql(sStmtPart);
                            break;
                        case dorrador.Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                        case dorrador.Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                        case dorrador.Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:
                            // Attribute dates are left unquoted because msCreateAttribute's date
                            // branch returns gsDate2Sql output. The Replace of single quotes after
                            // gsDate2Sql elsewhere in this file shows that this output already
                            // carries quotes.
                            if (sTable != "tdAttributeValues") sStmtPart = DT.gsStr2Sql(sStmtPart);
                            break;
                        default:
                            break;
                    }

                    sValues = sValues + sStmtPart;
                }
            }
            // The result is always true. Its callers ignore it and read the ref strings instead.
            return true;
        }



        /// <summary>
        /// Import the data rows into the address tables
        /// </summary>
        private bool mbInsertData(ClientInfo oClientInfo, ref dorrador.Sys.FileObjects.FileReader oTextStream, dorrador.Sys.Tools.Collection colSpecialFieldsAddr, dorrador.Sys.Tools.Collection colSpecialFieldsContacts, dorrador.Sys.Tools.Collection colSpecialFieldsPros, dorrador.Sys.Tools.Collection colSpecialFieldsCust, dorrador.Sys.Tools.Collection colSpecialFieldsCustBankData, dorrador.Sys.Tools.Collection colSpecialFieldsSupplier, dorrador.Sys.Tools.Collection colSpecialFieldsAttr, dorrador.Sys.Tools.Collection colSpecialFieldsAddrSect, XmlDocument oXMLAddresses, XmlDocument oXMLContacts, XmlDocument oXMLProspects, XmlDocument oXMLCustomers, XmlDocument oXMLSuppliers, XmlDocument oXMLAttributes, XmlDocument oXMLMarketingGroups, XmlDocument oXML, string sFieldsAddr, string sFieldsAddrUser, string sFieldsAddrSect, string sFieldsContacts, string sFieldsPros, string sFieldsCust, string sFieldsCustBankData, string sFieldsSupplier, string sFieldsSupplBankData, string sFieldsAttr, string sFieldsMarketing, string sValuesAddr, string sValuesAddrUser, string sValuesAddrSect, string sValuesContacts, string sValuesPros, string sValuesCust, string sValuesCustBankData, string sValuesSupplier, string sValuesSupplBankData, string sValuesAttr, string sValuesMarketing, string sReplaceAddr, string sReplaceAddrUser, string sReplaceAddrSect, string sReplaceContacts, string sReplacePros, string sReplaceCust, string sReplaceCustBankData, string sReplaceSupplier, string sReplaceSupplBankData, string sReplaceAttr, string sReplaceMarketing, string sTypesAddr, string sTypesAddrUser, string sTypesAddrSect, string sTypesContacts, string sTypesPros, string sTypesCust, string sTypesCustBankData, string sTypesSupplier, string sTypesSupplBankData, string sTypesAttr, Dictionary<string, string> colFieldContentAlt)
        {
            // These IDs live outside the line loop. A line whose filled address values equal the
            // previous line's reuses lAddressID, so its children attach to the address inserted
            // just before.
            int lAddressID = 0;
            int lProspectID = 0;
            int lCustomerID = 0;
            int lSuppliersID = 0;
            bool bHasCustBankData = false;
            bool bHasSupplBankData = false;

            // bContinue becomes true only when the reader returns null or an empty array, which
            // ends the whole import.
            bool bContinue = false;
            // Holds the source column index parsed from the current placeholder. It indexes aData
            // in every section.
            int lFakeSpecial = 0;
            bool ErrorAppeared;

            ErrorAppeared = false;
            // The number conversion option comes from the Start page and is passed to every
            // msFormatBaseNumber call in this method.
            int lTypeConversion = this.mlConvertNumbers(oClientInfo);
            // Each placeholder list is split next to its type list, so sFindAddr[i] and
            // sDataAddr[i] describe the same field. For example "$3$,$10-5$" pairs with
            // "...:tdAddresses.Name1;...:tdAddresses.Country".
            string[] sFindAddr = StringFunctions.Split(sReplaceAddr, ",");
            string[] sDataAddr = StringFunctions.Split(sTypesAddr, ";");
            string[] sFindAddrUser = StringFunctions.Split(sReplaceAddrUser, ",");
            string[] sDataAddrUser = StringFunctions.Split(sTypesAddrUser, ";");
            string[] sFindAddrSect = StringFunctions.Split(sReplaceAddrSect, ",");
            string[] sDataAddrSect = StringFunctions.Split(sTypesAddrSect, ";");

            string[] sFindContacts = StringFunctions.Split(sReplaceContacts, ",");
            string[] sDataContacts = StringFunctions.Split(sTypesContacts, ";");
            string[] sFindPros = StringFunctions.Split(sReplacePros, ",");
            string[] sDataPros = StringFunctions.Split(sTypesPros, ";");

            string[] sFindCust = StringFunctions.Split(sReplaceCust, ",");
            string[] sDataCust = StringFunctions.Split(sTypesCust, ";");
            string[] sFindCustBankData = StringFunctions.Split(sReplaceCustBankData, ",");
            string[] sDataCustBankData = StringFunctions.Split(sTypesCustBankData, ";");

            string[] sFindSupplier = StringFunctions.Split(sReplaceSupplier, ",");
            string[] sDataSupplier = StringFunctions.Split(sTypesSupplier, ";");
            string[] sFindSupplBankData = StringFunctions.Split(sReplaceSupplBankData, ",");
            string[] sDataSupplBankData = StringFunctions.Split(sTypesSupplBankData, ";");
            string[] sFindAttributes = StringFunctions.Split(sReplaceAttr, ",");
            string[] sDataAttributes = StringFunctions.Split(sTypesAttr, ";");
            // The attribute field names are split by commas so msCreateAttribute can get the field
            // name at the same position as the placeholder it is filling.
            string[] sFieldAttributes = StringFunctions.Split(sFieldsAttr, ",");
            string[] sFindMarketingGroups = StringFunctions.Split(sReplaceMarketing, ",");
            // The marketing group names come from the field list, in the same order as the
            // placeholders. sMarketingGroupStmts is rebuilt for each line that inserts an address.
            string[] sMarketingGroups = StringFunctions.Split(sFieldsMarketing, ",");
            string[] sMarketingGroupStmts = StringFunctions.Split("", ",");

            string[] sData;
            string[] aData;
            string sContent = "";
            string sArea = null;
            string sSpecialField = null;

            string sAddressNumber = "";
            string sContactNumber;

            int iPos;
            // -1 means the reference delimiter count is not yet known. The first data line sets it
            // if no header line did.
            int lLineCount = -1;

            // read the first line
            if (ImportFile.gbGetFirstLine(ref oClientInfo, ref oXML))
            {
                // When gbGetFirstLine returns true, one line is read and discarded before the
                // loop. Its delimiter count becomes the reference, and the error protocol is
                // started for this import.
                ImportFile.gasGetLineArray(ref oClientInfo, ref oXML, ref oTextStream);
                lLineCount = ImportFile.glCountDelimiter(oClientInfo, oXML);
                ImportFile.gProtokollErrorline(oClientInfo, lImportID);
                ErrorAppeared = false;
            }

            // Decides whether existing addresses, and for reused addresses their contacts, are
            // matched instead of inserted. Customer, prospect and supplier numbers are checked
            // regardless of this flag.
            bool bCheckDuplicates = mbCheckDuplicates(oClientInfo);

            List<Dictionary<string, int>> colMainAddressAlias = null;
            bool bDuplicateCheckCreateFields = false;
            string sFoundDuplicates = string.Empty;
            if (bCheckDuplicates)
            {
                // The alias definitions and the empty-field setting are fetched once and reused by
                // DoubleCheck for every line.
                colMainAddressAlias = DoubleCheck.goGetMainAddressFields(oClientInfo);
                bDuplicateCheckCreateFields = DoubleCheck.gbDoubleCheckEmtpyFields(oClientInfo);
                // Translated prefix for each duplicate protocol line. The numbers found on a line
                // are appended after it, separated by commas.
                sFoundDuplicates = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Dubletten Inhalt") + ":";
            }

            // These constants are what mbReplaceFirst uses when a mapped cell is empty. They are
            // read only when the matching page produced fields.
            string sCustomerGroupConst = null;
            string sSupplierGroupConst = null;
            string sProspectGroupConst = null;
            string sCurrencyUnitConst = null;
            string sCurrencyConstSuppliers = null;

            if (!string.IsNullOrEmpty(sFieldsCust))
            {
                var oCustomerConstNode = oXMLCustomers.selectSingleNode("//Call/Params/DlgParams/cbo_tdCustomers.CustomerGroupCombo");
                if (oCustomerConstNode != null)
                    sCustomerGroupConst = oCustomerConstNode.text;
                oCustomerConstNode = oXMLCustomers.selectSingleNode("//Call/Params/DlgParams/cbo_tdCustomers.CurrencyUnitCombo");
                if (oCustomerConstNode != null)
                    sCurrencyUnitConst = oCustomerConstNode.text;
            }
            if (!string.IsNullOrEmpty(sFieldsSupplier))
            {
                var oSupplierConstNode = oXMLSuppliers.selectSingleNode("//Call/Params/DlgParams/cbo_tdSuppliers.SupplierGroupCombo");
                if (oSupplierConstNode != null)
                    sSupplierGroupConst = oSupplierConstNode.text;
                oSupplierConstNode = oXMLSuppliers.selectSingleNode("//Call/Params/DlgParams/cbo_tdSuppliers.CurrencyUnitCombo");
                if (oSupplierConstNode != null)
                    sCurrencyConstSuppliers = oSupplierConstNode.text;
            }
            if (!string.IsNullOrEmpty(sFieldsPros))
            {
                var oProspectGroupConstNode = oXMLProspects.selectSingleNode("//Call/Params/DlgParams/cbo_tdProspects.ProspectGroupCombo");
                if (oProspectGroupConstNode != null)
                    sProspectGroupConst = oProspectGroupConstNode.text;
            }
            // Property bag for msCreatePriceGroup. CurrencyUnit is set per line by the customer
            // loop, with the dialog constant and then the internal currency as fallbacks. The bag
            // lives across lines, so CurrencyUnit keeps the last value set.
            DynamicObject oParamPriceGroup = new DynamicObject();
            oParamPriceGroup.set_Prop("CurrencyUnitConst", sCurrencyUnitConst);
            oParamPriceGroup.set_Prop("CurrUnitInternal", Currencies.gsCurrUnitInternal(oClientInfo, -1));
            // Holds the previous line's filled address VALUES string. An identical string on the
            // next line means the same address.
            string sLastRecordNo = "";

            // One pass per source line. The loop ends only through the break statements on null or
            // empty data.
            while (!bContinue)
            {
                int lContactID = 0;
                // Becomes true only after every statement for the line was built without an
                // exception. Only then is the transaction below attempted.
                bool bHasData = false;
                // Starts as true and becomes false for repeated or matched addresses. Contacts,
                // prospects, customers and suppliers may still be inserted against the reused
                // lAddressID.
                bool bInsertAddr = true;
                string sSQLAttr = "";
                string sSQLAddr = "";
                string sSQLAddrUser = "";
                string sSQLAddrSect = "";
                string sSQLContacts = "";
                string sSQLPros = "";
                string sSQLSupplier = "";
                string sSQLSupplBankData = "";
                string sSQLCust = "";
                string sSQLCustBankData = "";
                // Any exception while this line's statements are built is caught below, logged and
                // protocolled, and the line is skipped. That includes a failed auto-number from
                // msFormatBaseNumber or a failed lookup insert. Lookup rows created by the
                // msCreate helpers are written outside the transaction and remain.
                try
                {
                    // Each line fills fresh copies of the templates, because ReplaceFirst consumes
                    // placeholders and the originals must stay intact for the next line.
                    string sValuesAddr2 = sValuesAddr;
                    string sValuesAddrUser2 = sValuesAddrUser;
                    string sValuesAddrSect2 = sValuesAddrSect;
                    string sValuesContacts2 = sValuesContacts;
                    string sFieldsContacts2 = sFieldsContacts;
                    string sValuesPros2 = sValuesPros;
                    string sValuesCust2 = sValuesCust;
                    string sValuesCustBankData2 = sValuesCustBankData;
                    string sValuesSupplier2 = sValuesSupplier;
                    string sValuesSupplBankData2 = sValuesSupplBankData;
                    string sValuesAttr2 = sValuesAttr;
                    string sValuesMarketing2 = sValuesMarketing;

                    // data stored in "array" aData()
                    aData = ImportFile.gasGetLineArray(ref oClientInfo, ref oXML, ref oTextStream);
                    if (aData == null)
                    {
                        bContinue = true;
                        break;
                    }

                    if (lLineCount < 0) lLineCount = ImportFile.glCountDelimiter(oClientInfo, oXML);
                    // A different delimiter count is only logged. The line is still imported, and
                    // missing columns read as null after the array growth below.
                    if (lLineCount != ImportFile.glCountDelimiter(oClientInfo, oXML)) oClientInfo.LogSysEvent("Unterschiedliche Anzahl Trennzeichen");

                    // Cells are trimmed before any conversion, so surrounding blanks never reach
                    // the database or the lookups.
                    for (iPos = 0; iPos <= BasicFunctions.UBound(aData); iPos += 1)
                    {
                        aData[iPos] = StringFunctions.Trim(aData[iPos]);
                    }

                    // An empty array ends the whole import, not just this line.
                    if (BasicFunctions.UBound(aData) == -1)
                    {
                        bContinue = true;
                        break;
                    }

                    // sArea names the current section. The catch block writes it to the log to
                    // show where building failed.
                    sArea = "Addr";
                    // This line's address values keyed case-insensitively by "tdAddresses.Field".
                    // It feeds the AddressNumber lookup and DoubleCheck's duplicate matching.
                    var dictFieldContent = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindAddr); iPos += 1)
                    {
                        bool specialContentFound = false;
                        // The column index is parsed from the placeholder. For "$12$" the plain
                        // branch takes Len-2 = 2 characters from position 2, giving 12. For
                        // "$10-5$" the dash branch takes Len-4 = 2 characters from position 4, and
                        // the minus that comes along is removed by Math.Abs below, giving 5.
                        if (StringFunctions.InStr(1, sFindAddr[iPos], "-", true) > 0)
                            lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAddr[iPos], 4, StringFunctions.Len(sFindAddr[iPos]) - 4));
                        else
                            lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAddr[iPos], 2, StringFunctions.Len(sFindAddr[iPos]) - 2));
                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        // A line shorter than the highest column referenced is padded. With 5
                        // cells (upper bound 4) and column 7, the array becomes 8 long, cells 0-4
                        // are copied, and cells 5-7 stay null, so those fields are handled as
                        // empty.
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        // The first three fields map the cell text through a lookup page:
                        // Language, Country, and AddrRepresentativeID through the
                        // AddrRepresentative page. The rest hand the cell to an msCreate helper,
                        // which finds or inserts the lookup row and returns its key.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "Language")) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "Country")) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "AddrRepresentativeID", "AddrRepresentative")) specialContentFound = true;
                        // AddrTitle is registered in mbGetSQLStmt's switch as AddrTitel and so
                        // keeps the bare $n$ form; mbItemExists matches it here because it
                        // compares whole placeholders.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "AddrTitle", this.msCreateAddrTitle)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "AddrContactTitle", this.msCreateAddrContactTitle)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "MarketingAttribute", this.msCreateMarketingAttribute)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "AddressGroup", this.msCreateAddressGroup)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "AdressSource", this.msCreateAddressSource)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "AccessFlag", this.msCreateAccessFlag)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "Position", this.msCreatePosition)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "VisitGroupID", this.msCreateVisitGroup)) specialContentFound = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "DivisionNr", this.msCreateDivision)) specialContentFound = true;
                        // After these calls specialContentFound tells whether any of the listed
                        // fields owned the placeholder. If none did, the generic typed conversion
                        // below fills it.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddr, ref sValuesAddr2, sFindAddr[iPos], aData[lFakeSpecial], "Keywords", this.msCreateKeywords)) specialContentFound = true;

                        if (!specialContentFound)
                        {
                            // The type descriptor splits into [0] type code, [1] column size and
                            // [2] "table.field".
                            sData = StringFunctions.Split(sDataAddr[iPos], ":");
                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    // AddressNumber is run through msFormatBaseNumber only when it
                                    // is the first placeholder in the list. The result is then cut
                                    // to the column size like any other string.
                                    sContent = aData[lFakeSpecial];
                                    // format!
                                    if ((iPos == 0) && sData[2] == "tdAddresses.AddressNumber")
                                        sContent = this.msFormatBaseNumber(oClientInfo, "Addresses", sContent, lTypeConversion);

                                    // A 45-character name in a column of size 40 keeps its first
                                    // 40 characters.
                                    sContent = StringFunctions.Left(sContent, DataTypeFunctions.glCInt(sData[1]));
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    // Numbers of this type are written as glCInt's integer result,
                                    // without quotes, since the template left them bare.
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);

                                    sContent = lEnum.ToString();
                                    break;
                                // Numeric text is normalised through decimal and Str. Non-numeric
                                // text and conversion exceptions both give 0.
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    try
                                    {
                                        sContent = aData[lFakeSpecial];
                                        if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                        else sContent = "0";
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "0";
                                    }
                                    break;
                                default:
                                    // Type codes without a case here are only logged with the
                                    // column, cell and partly filled template.
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesAddr2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent))
                            {
                                // An empty result falls back to the dialog constant stored under
                                // the same "table.field" key, if any.
                                colFieldContentAlt.TryGetValue(sData[2], out sContent);
                            }
                            // When the content is empty and the type code is "0", the quoted
                            // placeholder including its quotes becomes NULL. Otherwise the bare
                            // placeholder is replaced, so an empty string column becomes ''.
                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesAddr2 = StringFunctions.ReplaceFirst(sValuesAddr2, "'" + sFindAddr[iPos] + "'", "NULL", true);
                            else
                            {
                                dictFieldContent[sData[2]] = sContent;
                                // ReplaceAZ doubles single quotes, so a value A'B is written as
                                // A''B inside the quoted literal the template already provides.
                                sValuesAddr2 = StringFunctions.ReplaceFirst(sValuesAddr2, sFindAddr[iPos], this.ReplaceAZ(sContent), true);
                            }
                        }
                    }

                    // User settings use the same parsing and typed conversion as addresses but
                    // have no lookup-backed fields.
                    sArea = "AddrUserSetting";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindAddrUser); iPos += 1)
                    {
                        bool bSpecialContent = false;
                        if (StringFunctions.InStr(1, sFindAddrUser[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAddrUser[iPos], 4, StringFunctions.Len(sFindAddrUser[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAddrUser[iPos], 2, StringFunctions.Len(sFindAddrUser[iPos]) - 2));

                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        // bSpecialContent is never set in this section, so every user-settings
                        // placeholder takes the typed path.
                        if (bSpecialContent == false)
                        {
                            sData = StringFunctions.Split(sDataAddrUser[iPos], ":");

                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    sContent = StringFunctions.Left(DataTypeFunctions.gsCStr(aData[lFakeSpecial]), DataTypeFunctions.glCInt(sData[1]));
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);


                                    sContent = lEnum.ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    try
                                    {
                                        sContent = aData[lFakeSpecial];
                                        if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                        else sContent = "0";
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "0";
                                    }
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesAddrUser2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent))
                            {
                                colFieldContentAlt.TryGetValue(sData[2], out sContent);
                            }
                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesAddrUser2 = StringFunctions.ReplaceFirst(sValuesAddrUser2, "'" + sFindAddrUser[iPos] + "'", "NULL", true);
                            else
                                sValuesAddrUser2 = StringFunctions.ReplaceFirst(sValuesAddrUser2, sFindAddrUser[iPos], this.ReplaceAZ(sContent), true);
                        }
                    }

                    // Sectors have one lookup-backed field, IndustrySectorID, resolved through
                    // msCreateIndustrySectorID. All other sector fields take the typed path.
                    sArea = "AddrSectors";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindAddrSect); iPos += 1)
                    {
                        bool bSpecialContent = false;
                        if (StringFunctions.InStr(1, sFindAddrSect[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAddrSect[iPos], 4, StringFunctions.Len(sFindAddrSect[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAddrSect[iPos], 2, StringFunctions.Len(sFindAddrSect[iPos]) - 2));

                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsAddrSect, ref sValuesAddrSect2, sFindAddrSect[iPos], aData[lFakeSpecial], "IndustrySectorID", this.msCreateIndustrySectorID)) bSpecialContent = true;

                        if (bSpecialContent == false)
                        {
                            sData = StringFunctions.Split(sDataAddrSect[iPos], ":");

                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    try
                                    {
                                        sContent = StringFunctions.Left(DataTypeFunctions.gsCStr(aData[lFakeSpecial]), DataTypeFunctions.glCInt(sData[1]));
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "";
                                    }

                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);


                                    sContent = lEnum.ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    try
                                    {
                                        sContent = aData[lFakeSpecial];
                                        if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                        else sContent = "0";
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "0";
                                    }
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesAddrSect2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent)) colFieldContentAlt.TryGetValue(sData[2], out sContent);
                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesAddrSect2 = StringFunctions.ReplaceFirst(sValuesAddrSect2, "'" + sFindAddrSect[iPos] + "'", "NULL", true);
                            else
                                sValuesAddrSect2 = StringFunctions.ReplaceFirst(sValuesAddrSect2, sFindAddrSect[iPos], this.ReplaceAZ(sContent), true);
                        }
                    }

                    sArea = "Contacts";
                    // Keeps this line's escaped contact values. FirstName and LastName are read
                    // from it when a contact is matched under a reused address.
                    var dictFieldContentCont = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindContacts); iPos += 1)
                    {
                        bool bSpecialContent = false;
                        if (StringFunctions.InStr(1, sFindContacts[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindContacts[iPos], 4, StringFunctions.Len(sFindContacts[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindContacts[iPos], 2, StringFunctions.Len(sFindContacts[iPos]) - 2));

                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        // Language and CompanyCountry map through the ContactLanguage and
                        // ContactCompanyCountry lookup pages. Group, position, department and
                        // title are found or created through the msCreate helpers.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsContacts, ref sValuesContacts2, sFindContacts[iPos], aData[lFakeSpecial], "Language", "ContactLanguage")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsContacts, ref sValuesContacts2, sFindContacts[iPos], aData[lFakeSpecial], "CompanyCountry", "ContactCompanyCountry")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsContacts, ref sValuesContacts2, sFindContacts[iPos], aData[lFakeSpecial], "ContactGroup", this.msCreateContactGroup)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsContacts, ref sValuesContacts2, sFindContacts[iPos], aData[lFakeSpecial], "Position", this.msCreatePosition)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsContacts, ref sValuesContacts2, sFindContacts[iPos], aData[lFakeSpecial], "Department", this.msCreateDepartment)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsContacts, ref sValuesContacts2, sFindContacts[iPos], aData[lFakeSpecial], "ContactTitle", this.msCreateAddrContactTitle)) bSpecialContent = true;

                        if (bSpecialContent == false)
                        {
                            sData = StringFunctions.Split(sDataContacts[iPos], ":");
                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    try
                                    {
                                        // sContactNumber serves only as a temporary here. The real
                                        // contact number is built later from the address's
                                        // existing contact numbers.
                                        sContactNumber = aData[lFakeSpecial];
                                        sContent = StringFunctions.Left(sContactNumber, DataTypeFunctions.glCInt(sData[1]));
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "";
                                    }
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);

                                    sContent = lEnum.ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    try
                                    {
                                        sContent = aData[lFakeSpecial];
                                        if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                        else sContent = "0";
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "0";
                                    }
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesContacts2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent))
                                colFieldContentAlt.TryGetValue(sData[2], out sContent);
                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesContacts2 = StringFunctions.ReplaceFirst(sValuesContacts2, "'" + sFindContacts[iPos] + "'", "NULL", true);
                            else
                            {
                                // The escaped value is stored first and then used as the
                                // replacement, so the duplicate lookup sees exactly what goes into
                                // the insert.
                                dictFieldContentCont[sData[2]] = this.ReplaceAZ(sContent);
                                sValuesContacts2 = StringFunctions.ReplaceFirst(sValuesContacts2, sFindContacts[iPos], dictFieldContentCont[sData[2]], true);
                            }
                        }
                    }

                    // Prospect fields follow the address pattern, but their date types are
                    // converted here, and ProspectNumber is formatted when it is the first
                    // placeholder.
                    sArea = "Pros";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindPros); iPos += 1)
                    {
                        bool bSpecialContent = false;
                        if (StringFunctions.InStr(1, sFindPros[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindPros[iPos], 4, StringFunctions.Len(sFindPros[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindPros[iPos], 2, StringFunctions.Len(sFindPros[iPos]) - 2));
                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        // An empty ProspectGroup cell falls back to the dialog constant before
                        // msCreateProspectGroup is called. Only when both are empty is the
                        // placeholder set to NULL.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsPros, ref sValuesPros2, sFindPros[iPos], aData[lFakeSpecial], "ProspectGroup", this.msCreateProspectGroup, sProspectGroupConst)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsPros, ref sValuesPros2, sFindPros[iPos], aData[lFakeSpecial], "ProspectSource", this.msCreateProspectSource)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsPros, ref sValuesPros2, sFindPros[iPos], aData[lFakeSpecial], "ProspectSource", this.msCreateProspectSource)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsPros, ref sValuesPros2, sFindPros[iPos], aData[lFakeSpecial], "Division", this.msCreateDivision)) bSpecialContent = true;
                        // Representative values are mapped through the ProspRepresentative lookup
                        // page instead of being created.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsPros, ref sValuesPros2, sFindPros[iPos], aData[lFakeSpecial], "Representative", "ProspRepresentative")) bSpecialContent = true;

                        if (bSpecialContent == false)
                        {
                            sData = StringFunctions.Split(sDataPros[iPos], ":");
                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    sContent = aData[lFakeSpecial];

                                    // format!
                                    if (((iPos == 0) && (sData[2] == "tdProspects.ProspectNumber")))
                                        sContent = this.msFormatBaseNumber(oClientInfo, "Prospects", sContent, lTypeConversion);

                                    sContent = StringFunctions.Left(sContent, DataTypeFunctions.glCInt(sData[1]));
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);

                                    sContent = lEnum.ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    sContent = aData[lFakeSpecial];
                                    if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                    else sContent = "0";
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:

                                    // A valid date becomes gsDate2Sql output with its quotes
                                    // stripped, because mbGetSQLStmt already quoted the
                                    // placeholder. Text that is not a date becomes empty and then
                                    // falls back to the constant.
                                    sContent = aData[lFakeSpecial];
                                    if (DataTypeFunctions.IsDate(sContent)) sContent = DT.gsDate2Sql(sContent).Replace("'", "");
                                    else sContent = "";
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesPros2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent)) colFieldContentAlt.TryGetValue(sData[2], out sContent);
                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesPros2 = StringFunctions.ReplaceFirst(sValuesPros2, "'" + sFindPros[iPos] + "'", "NULL", true);
                            else
                                sValuesPros2 = StringFunctions.ReplaceFirst(sValuesPros2, sFindPros[iPos], this.ReplaceAZ(sContent), true);
                        }
                    }

                    // Collects formatted key numbers under CustomerNumber and SupplierNumber. The
                    // customer and supplier existence checks below read them; a ProspectNumber
                    // entry is looked up there as well.
                    var dictFieldContentCust = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                    sArea = "Supplier";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindSupplier); iPos += 1)
                    {
                        bool bSpecialContent = false;
                        if (StringFunctions.InStr(1, sFindSupplier[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindSupplier[iPos], 4, StringFunctions.Len(sFindSupplier[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindSupplier[iPos], 2, StringFunctions.Len(sFindSupplier[iPos]) - 2));

                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        // A supplier currency is mapped through the SupplierCurrency page. An
                        // empty result falls back to the supplier currency constant instead of
                        // NULL.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "CurrencyUnit", "SupplierCurrency", sCurrencyConstSuppliers)) bSpecialContent = true;
                        // SupplierGroup prefers the cell, then the dialog constant. Whichever is
                        // used goes through msCreateSupplierGroup, which finds or creates the
                        // group.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "SupplierGroup", this.msCreateSupplierGroup, sSupplierGroupConst)) bSpecialContent = true;
                        // When no Taxation mapping is found, the literal 1 is written. PriceType
                        // on the next line gets 0 the same way. These defaults replace the NULL
                        // that mbReplaceFirst would otherwise write.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "Taxation", "SupplierTax", "1")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "PriceType", "SupplierPriceType", "0")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "ShipmentCondition", "SupplierShipmentCondition")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "PaymentConditions", "SupplierPayment")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "Representative", "SupplierRepresentative")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "CostCenter", "SupplierCostCenter")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "CostObjective", "SupplierCostObjective")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "TourID", this.msCreateTour)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "DeliveryCondition", this.msCreateDeliveryCondition)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "SalesDistrictID", this.msCreateSalesDistrict)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "GroupAccount", this.msCreateGroupAccountS)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "PrintGroupID", "SupplierPrintGroup")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "PrintVariant", "SupplierPrintVariant")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "DefaultWarehouse", "SupplierWarehouse")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsSupplier, ref sValuesSupplier2, sFindSupplier[iPos], aData[lFakeSpecial], "TaxEUCountry", "SupplierCountry")) bSpecialContent = true;

                        if (bSpecialContent == false)
                        {
                            sData = StringFunctions.Split(sDataSupplier[iPos], ":");
                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    sContent = aData[lFakeSpecial];

                                    // format!
                                    if (((iPos == 0) && (sData[2] == "tdSuppliers.SupplierNumber")))
                                    {
                                        // SupplierNumber is formatted only when it is the first
                                        // placeholder. It is truncated, then remembered for the
                                        // existence check.
                                        sContent = this.msFormatBaseNumber(oClientInfo, "Suppliers", sContent, lTypeConversion);
                                        sContent = StringFunctions.Left(sContent, DataTypeFunctions.glCInt(sData[1]));
                                        dictFieldContentCust["SupplierNumber"] = sContent;
                                    }
                                    else sContent = StringFunctions.Left(sContent, DataTypeFunctions.glCInt(sData[1]));
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);

                                    sContent = lEnum.ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    try
                                    {
                                        sContent = aData[lFakeSpecial];
                                        if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                        else sContent = "0";
                                    }
                                    catch (Exception)
                                    {
                                        sContent = "0";
                                    }
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesSupplier2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent))
                                colFieldContentAlt.TryGetValue(sData[2], out sContent);

                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesSupplier2 = StringFunctions.ReplaceFirst(sValuesSupplier2, "'" + sFindSupplier[iPos] + "'", "NULL", true);
                            else
                                sValuesSupplier2 = StringFunctions.ReplaceFirst(sValuesSupplier2, sFindSupplier[iPos], this.ReplaceAZ(sContent), true);
                        }
                    }

                    // Bank rows are considered only when the fields include the Bank or BankIBAN
                    // column. "tdBankDataS.BankNumber" alone does not count, since the Bank test
                    // needs either the end of the list or a following comma.
                    bHasSupplBankData = sFieldsSupplBankData.bIsNotNullOrEmpty() && (sFieldsSupplBankData.EndsWith("tdBankDataS.Bank") || sFieldsSupplBankData.Contains("tdBankDataS.Bank,") || sFieldsSupplBankData.Contains("tdBankDataS.BankIBAN"));

                    if (bHasSupplBankData)
                    {
                        // The flag is cleared and set again only when at least one bank
                        // placeholder got a non-NULL value, so a line with all bank cells empty
                        // produces no bank row.
                        bHasSupplBankData = false;
                        sArea = "SupplBankData";
                        // Replace placeholders in field statements
                        for (iPos = 0; iPos <= BasicFunctions.UBound(sFindSupplBankData); iPos += 1)
                        {
                            bool bSpecialContent = false;
                            if (StringFunctions.InStr(1, sFindSupplBankData[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindSupplBankData[iPos], 4, StringFunctions.Len(sFindSupplBankData[iPos]) - 4));
                            else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindSupplBankData[iPos], 2, StringFunctions.Len(sFindSupplBankData[iPos]) - 2));
                            lFakeSpecial = Math.Abs(lFakeSpecial);
                            if (aData.GetUpperBound(0) < lFakeSpecial)
                            {
                                string[] copyArray = aData;
                                aData = new string[lFakeSpecial + 1];
                                if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                            }

                            if (bSpecialContent == false)
                            {
                                sData = StringFunctions.Split(sDataSupplBankData[iPos], ":");

                                switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                                {
                                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                        try
                                        {
                                            sContent = StringFunctions.Left(DataTypeFunctions.gsCStr(aData[lFakeSpecial]), DataTypeFunctions.glCInt(sData[1]));
                                        }
                                        catch (Exception)
                                        {
                                            sContent = "";
                                        }

                                        break;
                                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                        int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);

                                        sContent = lEnum.ToString();
                                        break;
                                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                        try
                                        {
                                            sContent = aData[lFakeSpecial];
                                            if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                            else sContent = "0";
                                        }
                                        catch (Exception)
                                        {
                                            sContent = "0";
                                        }
                                        break;
                                    default:
                                        oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesSupplBankData2);
                                        break;
                                }
                                if (string.IsNullOrEmpty(sContent)) colFieldContentAlt.TryGetValue(sData[2], out sContent);

                                if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                {
                                    sValuesSupplBankData2 = StringFunctions.ReplaceFirst(sValuesSupplBankData2, "'" + sFindSupplBankData[iPos] + "'", "NULL", true);
                                }
                                else
                                {
                                    sValuesSupplBankData2 = StringFunctions.ReplaceFirst(sValuesSupplBankData2, sFindSupplBankData[iPos], this.ReplaceAZ(sContent), true);
                                    bHasSupplBankData = true;
                                }
                            }
                        }
                    }

                    // The customer section handles CurrencyUnit itself, because its value must
                    // also reach the price-group property bag before PriceGroup is resolved.
                    sArea = "Cust";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindCust); iPos += 1)
                    {
                        bool bSpecialContent = false;
                        if (StringFunctions.InStr(1, sFindCust[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindCust[iPos], 4, StringFunctions.Len(sFindCust[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindCust[iPos], 2, StringFunctions.Len(sFindCust[iPos]) - 2));

                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        // Applies when the placeholder belongs to CurrencyUnit. The cell is mapped
                        // through the Currency page, and an empty result falls back to the
                        // customer currency constant.
                        if (mbItemExists(colSpecialFieldsCust, "CurrencyUnit", sFindCust[iPos]))
                        {
                            string sCurr = this.msConvertValue(oClientInfo, aData[lFakeSpecial], "Currency");
                            if (string.IsNullOrEmpty(sCurr)) sCurr = sCurrencyUnitConst;
                            // An empty currency is written without going through ReplaceAZ. Any
                            // other currency has its quotes doubled.
                            sValuesCust2 = StringFunctions.ReplaceFirst(sValuesCust2, sFindCust[iPos], string.IsNullOrEmpty(sCurr) ? sCurr : this.ReplaceAZ(sCurr), true);
                            // The value is stored in the shared bag, so a PriceGroup created later
                            // on this line uses this currency.
                            oParamPriceGroup.set_Prop("CurrencyUnit", sCurr);
                            bSpecialContent = true;
                        }
                        // PriceGroup is the only field using the extended creator; it receives
                        // oParamPriceGroup for the currency fallbacks.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "PriceGroup", this.msCreatePriceGroup, "", oParamPriceGroup)) bSpecialContent = true;
                        // In these calls the second text is the lookup page key. Calls with only a
                        // field name, such as InvoiceTo, use that name as the page key. A third
                        // text, 1 or 0, is written when no mapping is found.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "Taxation", "Tax", "1")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "InvoiceTo")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "PriceListID", "PriceList")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "DiscountListID", "DiscountList")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "PriceType", "PriceType", "0")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "PaymentConditions", "Payment")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "DefaultWarehouse", "Warehouse")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "Representative")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "Division", this.msCreateDivision)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "CostCenter")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "PrintGroupID", "PrintGroup")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "PrintVariant")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "ReminderCondition")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "FreezeType", "FreezeType", "0")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "ShipmentCondition")) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "TaxEUCountry", "CustomerCountry")) bSpecialContent = true;
                        // CustomerGroup uses the same cell-then-constant order as SupplierGroup.
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "CustomerGroup", this.msCreateCustomerGroup, sCustomerGroupConst)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "DeliveryCondition", this.msCreateDeliveryCondition)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "TourID", this.msCreateTour)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "CollectiveInvoiceType", this.msCreateCollInvoiceType)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "SalesDistrictID", this.msCreateSalesDistrict)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "RevenueCode", this.msCreateRevenueCodeAddr)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "GroupAccount", this.msCreateGroupAccount)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "ServiceLevelAgreement", this.msCreateServiceLevelAgreement)) bSpecialContent = true;
                        if (mbReplaceFirst(oClientInfo, colSpecialFieldsCust, ref sValuesCust2, sFindCust[iPos], aData[lFakeSpecial], "CentralTransactor")) bSpecialContent = true;

                        if (bSpecialContent == false)
                        {
                            sData = StringFunctions.Split(sDataCust[iPos], ":");

                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    sContent = aData[lFakeSpecial];

                                    // format!
                                    if ((iPos == 0) && (sData[2] == "tdCustomers.CustomerNumber"))
                                    {
                                        // CustomerNumber is formatted only when it is the first
                                        // placeholder. It is then truncated and stored for the
                                        // existence check below.
                                        sContent = this.msFormatBaseNumber(oClientInfo, "Customers", sContent, lTypeConversion);
                                        sContent = StringFunctions.Left(sContent, DataTypeFunctions.glCInt(sData[1]));
                                        dictFieldContentCust["CustomerNumber"] = sContent;
                                    }
                                    else sContent = StringFunctions.Left(sContent, DataTypeFunctions.glCInt(sData[1]));

                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);


                                    sContent = lEnum.ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                    sContent = aData[lFakeSpecial];
                                    if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                    else sContent = "0";
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:

                                    sContent = aData[lFakeSpecial];
                                    if (DataTypeFunctions.IsDate(sContent)) sContent = DT.gsDate2Sql(sContent).Replace("'", "");
                                    else sContent = "";
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesCust2);
                                    break;
                            }
                            if (string.IsNullOrEmpty(sContent))
                                colFieldContentAlt.TryGetValue(sData[2], out sContent);

                            if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                sValuesCust2 = StringFunctions.ReplaceFirst(sValuesCust2, "'" + sFindCust[iPos] + "'", "NULL", true);
                            else
                            {
                                sValuesCust2 = StringFunctions.ReplaceFirst(sValuesCust2, sFindCust[iPos], this.ReplaceAZ(sContent), true);
                            }
                        }
                    }

                    // Same gate as for supplier bank data, but for tdBankData columns in the
                    // customer bank field list.
                    bHasCustBankData = sFieldsCustBankData.bIsNotNullOrEmpty() && (sFieldsCustBankData.EndsWith("tdBankData.Bank") || sFieldsCustBankData.Contains("tdBankData.Bank,") || sFieldsCustBankData.Contains("tdBankData.BankIBAN"));
                    if (bHasCustBankData)
                    {
                        // As for suppliers, a customer bank row is written only if at least one
                        // bank value is non-empty after the constant fallback.
                        bHasCustBankData = false;
                        sArea = "CustBankData";

                        // Replace placeholders in field statements
                        for (iPos = 0; iPos <= BasicFunctions.UBound(sFindCustBankData); iPos += 1)
                        {
                            bool bSpecialContent = false;
                            if (StringFunctions.InStr(1, sFindCustBankData[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindCustBankData[iPos], 4, StringFunctions.Len(sFindCustBankData[iPos]) - 4));
                            else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindCustBankData[iPos], 2, StringFunctions.Len(sFindCustBankData[iPos]) - 2));
                            lFakeSpecial = Math.Abs(lFakeSpecial);
                            if (aData.GetUpperBound(0) < lFakeSpecial)
                            {
                                string[] copyArray = aData;
                                aData = new string[lFakeSpecial + 1];
                                if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                            }

                            if (bSpecialContent == false)
                            {
                                sData = StringFunctions.Split(sDataCustBankData[iPos], ":");

                                switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(sData[0]))
                                {
                                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                        try
                                        {
                                            sContent = StringFunctions.Left(DataTypeFunctions.gsCStr(aData[lFakeSpecial]), DataTypeFunctions.glCInt(sData[1]));
                                        }
                                        catch (Exception)
                                        {
                                            sContent = "";
                                        }

                                        break;
                                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                        int lEnum = DataTypeFunctions.glCInt(aData[lFakeSpecial]);

                                        sContent = lEnum.ToString();
                                        break;
                                    case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                        try
                                        {
                                            sContent = aData[lFakeSpecial];
                                            if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.Str(Convert.ToDecimal(sContent));
                                            else sContent = "0";
                                        }
                                        catch (Exception)
                                        {
                                            sContent = "0";
                                        }
                                        break;
                                    default:
                                        oClientInfo.LogSysEvent("Can't convert field " + lFakeSpecial + " content " + aData[lFakeSpecial] + " in " + sValuesCustBankData2);
                                        break;
                                }
                                if (string.IsNullOrEmpty(sContent)) colFieldContentAlt.TryGetValue(sData[2], out sContent);

                                if (sContent.bIsNullOrEmpty() && sData[0] == "0")
                                {
                                    sValuesCustBankData2 = StringFunctions.ReplaceFirst(sValuesCustBankData2, "'" + sFindCustBankData[iPos] + "'", "NULL", true);
                                }
                                else
                                {
                                    sValuesCustBankData2 = StringFunctions.ReplaceFirst(sValuesCustBankData2, sFindCustBankData[iPos], this.ReplaceAZ(sContent), true);
                                    bHasCustBankData = true;
                                }
                            }
                        }
                    }

                    // Attribute values are typed per attribute by msCreateAttribute instead of by
                    // column type. Empty cells become NULL.
                    sArea = "Attr";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindAttributes); iPos += 1)
                    {
                        // Same placeholder parsing as the other sections, including the Math.Abs
                        // step for prefixed placeholders.
                        if (StringFunctions.InStr(1, sFindAttributes[iPos], "-", true) > 0) lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAttributes[iPos], 4, StringFunctions.Len(sFindAttributes[iPos]) - 4));
                        else lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindAttributes[iPos], 2, StringFunctions.Len(sFindAttributes[iPos]) - 2));
                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        if (DataTypeFunctions.gsCStr(aData[lFakeSpecial]).bIsNullOrEmpty())
                        {
                            // Empty cells first become "$NULL$". The two Replace calls then turn
                            // "'$NULL$'" into NULL for string-quoted fields and the bare "$NULL$"
                            // into NULL otherwise, so '$4$' ends up as NULL without quotes.
                            sValuesAttr2 = StringFunctions.ReplaceFirst(sValuesAttr2, sFindAttributes[iPos], "$NULL$", true);
                            sValuesAttr2 = StringFunctions.Replace(sValuesAttr2, "'$NULL$'", "NULL", true);
                            sValuesAttr2 = StringFunctions.Replace(sValuesAttr2, "$NULL$", "NULL", true);

                        }
                        else
                        {
                            // The column size from the type descriptor is passed as the length
                            // limit to msCreateAttribute.
                            sData = StringFunctions.Split(sDataAttributes[iPos], ":");
                            // function msCreateAttribute
                            sValuesAttr2 = StringFunctions.ReplaceFirst(sValuesAttr2, sFindAttributes[iPos], this.msCreateAttribute(oClientInfo, sFieldAttributes[iPos], this.ReplaceAZ(aData[lFakeSpecial]), DataTypeFunctions.glCInt(sData[1])), true);
                        }
                    }

                    // Marketing placeholders carry no prefix, so only the bare parsing is used
                    // below.
                    sArea = "MarketingGroups";
                    // Replace placeholders in field statements
                    for (iPos = 0; iPos <= BasicFunctions.UBound(sFindMarketingGroups); iPos += 1)
                    {
                        lFakeSpecial = DataTypeFunctions.glCInt(StringFunctions.Mid(sFindMarketingGroups[iPos], 2, StringFunctions.Len(sFindMarketingGroups[iPos]) - 2));
                        lFakeSpecial = Math.Abs(lFakeSpecial);
                        if (aData.GetUpperBound(0) < lFakeSpecial)
                        {
                            string[] copyArray = aData;
                            aData = new string[lFakeSpecial + 1];
                            if (copyArray != null) Array.Copy(copyArray, aData, Math.Min(lFakeSpecial + 1, copyArray.Length));
                        }

                        sContent = aData[lFakeSpecial];

                        // Numeric cells are normalised through Val, so "-1" stays "-1".
                        // Non-numeric cells give "0", which later means no membership.
                        if (DataTypeFunctions.IsNumeric(sContent)) sContent = DataTypeFunctions.gsCStr(DataTypeFunctions.Val(sContent));
                        else sContent = "0";
                        sValuesMarketing2 = StringFunctions.ReplaceFirst(sValuesMarketing2, sFindMarketingGroups[iPos], sContent, true);
                    }

                    // Collects the key numbers this line did not insert, because they were
                    // repeated or matched. They go into one duplicate protocol line.
                    var aDuplicateFields = new List<string>();
                    //------------------------------------------------
                    // insert data rows into db
                    if (sLastRecordNo != sValuesAddr2)
                    {
                        // A new address decision is made only when the filled address values
                        // differ from the previous line's. Identical values keep lAddressID and
                        // set bInsertAddr to false.
                        string sAddrNo = null;
                        int iAddressID = 0;

                        // Duplicate matching runs in two steps: an exact AddressNumber lookup when
                        // the line has a number, then DoubleCheck over the alias fields with the
                        // line's address values.
                        dictFieldContent.TryGetValue("tdAddresses.AddressNumber", out sAddrNo);
                        if (bCheckDuplicates)
                        {
                            if (!string.IsNullOrEmpty(sAddrNo))
                                iAddressID = mlCheckAddressExists(oClientInfo, sAddrNo);
                            if (iAddressID == 0)
                                iAddressID = DoubleCheck.glCheckAddressExists(oClientInfo, colMainAddressAlias, dictFieldContent, bDuplicateCheckCreateFields);
                        }
                        // A matched address is reused. Its stored AddressNumber is read back so
                        // contact numbering and the duplicate protocol use the real number.
                        if (iAddressID != 0)
                        {
                            bInsertAddr = false;
                            lAddressID = iAddressID;
                            sAddressNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + iAddressID.ToString());

                        }
                        else
                        {
                            bInsertAddr = true;
                            // A new address gets its ID from the tdAddresses sequence. Without a
                            // number in the line, a number is generated from the "*" pattern for
                            // use in contact numbers.
                            lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                            if (string.IsNullOrEmpty(sAddrNo)) sAddressNumber = this.msFormatBaseNumber(oClientInfo, "Addresses", "*", lTypeConversion);
                            else sAddressNumber = sAddrNo;
                        }
                        // Remembered only when a decision was made, so a run of identical lines
                        // collapses onto one address.
                        sLastRecordNo = sValuesAddr2;
                    }
                    else bInsertAddr = false;

                    if (bInsertAddr)
                    {
                        // FromImport, the configured fields, then AddressID, the creation
                        // timestamp and the current user, in the same order as the values.
                        sSQLAddr = "INSERT tdAddresses(" + sFieldsAddr + ",AddressID,CreationDate,CreationUser)" +
                        " VALUES(" + sValuesAddr2 + "," + lAddressID + "," + DT.gsDateTime2Sql(DateTime.Now) + "," + DT.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ")";

                        // A literal $*$ left by a "*" column choice is swapped for a freshly
                        // generated address number in the final statement.
                        if (sSQLAddr.Contains("$*$"))
                            sSQLAddr = sSQLAddr.Replace("$*$", msFormatBaseNumber(oClientInfo, "Addresses", "*", lTypeConversion));
                    }
                    else
                    {
                        // Lines that do not insert an address, matched or repeated, report the
                        // address number as a duplicate.
                        aDuplicateFields.Add(sAddressNumber);
                    }

                    // Child Tables
                    if (sFieldsContacts2.bIsNotNullOrEmpty())
                    {
                        string sExistingContact = null;
                        // Contacts are matched only under a reused address with duplicate checks
                        // on. The key combines AddressID with FirstName and LastName, and an empty
                        // name is treated as IS NULL.
                        if (!bInsertAddr && bCheckDuplicates)
                        {
                            string sKey = "AddressID=" + lAddressID;
                            string sFirstName = null;
                            dictFieldContentCont.TryGetValue("tdContacts.FirstName", out sFirstName);
                            if (string.IsNullOrEmpty(sFirstName)) sKey = DT.gsClauseAnd(sKey, "FirstName IS NULL");
                            else sKey = DT.gsClauseAnd(sKey, "FirstName=") + sFirstName.gs2Sql();
                            string sLastName = null;
                            dictFieldContentCont.TryGetValue("tdContacts.LastName", out sLastName);
                            if (string.IsNullOrEmpty(sLastName)) sKey = DT.gsClauseAnd(sKey, "LastName IS NULL");
                            else sKey = DT.gsClauseAnd(sKey, "LastName=") + sLastName.gs2Sql();

                            sExistingContact = DataMethods.gsGetDBValue(oClientInfo, "ContactNumber", "tdContacts", sKey);
                        }

                        //Contacts
                        if (string.IsNullOrEmpty(sExistingContact))
                        {
                            // A new contact gets its ID first. Its number continues the highest
                            // dotted ContactNumber of this address.
                            lContactID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                            // Sorting by length before value gives numeric order for the suffix:
                            // with 100.9 and 100.10 present, 100.10 comes first.
                            string sql = "select top 1 ContactNumber from tdContacts where ContactNumber like '%.%' AND AddressID=" + lAddressID + " order by len(ContactNumber) desc, ContactNumber desc";
                            var rs = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, sql);
                            int lNextContact = 0;
                            // An address with no dotted contact number starts at 1, so the first
                            // contact becomes the address number followed by ".1".
                            if (rs.EOF)
                            {
                                lNextContact = 1;
                            }
                            else
                            {
                                string sLastContactNumber = rs[0].sValue;
                                int iDot = sLastContactNumber.LastIndexOf('.');
                                // The prefix is taken from the existing contact number, not from
                                // sAddressNumber. With 100.10 found, the prefix is 100 and the
                                // suffix 11, giving 100.11.
                                sAddressNumber = sLastContactNumber.Substring(0, iDot);
                                lNextContact = DataTypeFunctions.glCInt(sLastContactNumber.Substring(iDot + 1)) + 1;
                            }
                            sContactNumber = sAddressNumber + "." + lNextContact.ToString();

                            // Without a mapped Matchcode the contact gets the $M1$ marker. The
                            // update after the insert then builds a matchcode in the LastName,
                            // FirstName form.
                            if (!sFieldsContacts2.Contains("Matchcode"))
                            {
                                sFieldsContacts2 += ",tdContacts.Matchcode";
                                sValuesContacts2 += ",'$M1$'";
                            }
                            // The contact insert adds AddressID, ContactID, the computed number,
                            // the timestamp and the user after the configured fields.
                            sSQLContacts = "INSERT tdContacts(" + sFieldsContacts2 + ",AddressID,ContactID,ContactNumber,CreationDate,CreationUser)" +
                                " VALUES(" + sValuesContacts2 + "," + lAddressID + "," + lContactID + "," + DT.gsStr2Sql(sContactNumber) + "," + DT.gsDateTime2Sql(DateTime.Now) + "," + DT.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ")";
                        }
                        else
                        {
                            sSQLContacts = "";
                            // A matched contact is not inserted. Its number is reported in the
                            // duplicate line instead.
                            aDuplicateFields.Add(sExistingContact);
                        }
                    }

                    // Users
                    if ((bInsertAddr == true) && sFieldsAddrUser.bIsNotNullOrEmpty()) sSQLAddrUser = "INSERT tdAddressUserSettings(AddressID,UserInitials," + sFieldsAddrUser + ") VALUES (" + lAddressID + "," + DT.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + sValuesAddrUser2 + ")";
                    else sSQLAddrUser = "";

                    // Branches
                    if ((bInsertAddr == true) && sFieldsAddrSect.bIsNotNullOrEmpty() && sValuesAddrSect2 != "NULL") sSQLAddrSect = "INSERT tdAddressSectors(AddressID," + sFieldsAddrSect + ") VALUES(" + lAddressID + "," + sValuesAddrSect2 + ")";
                    else sSQLAddrSect = "";

                    // Prospect
                    if (sFieldsPros.bIsNotNullOrEmpty())
                    {
                        // By default a prospect is inserted exactly when the address is. A
                        // prospect number found in dictFieldContentCust overrides that with the
                        // result of a tdProspects lookup.
                        var bInsertProspect = bInsertAddr;
                        string sProspectNumber = "";
                        if (dictFieldContentCust.TryGetValue("ProspectNumber", out sProspectNumber) && !string.IsNullOrEmpty(sProspectNumber))
                        {
                            lProspectID = mlCheckProspectExists(oClientInfo, sProspectNumber);
                            if (lProspectID != 0)
                            {
                                bInsertProspect = false;
                                aDuplicateFields.Add(sProspectNumber);
                            }
                            else
                                bInsertProspect = true;
                        }
                        // A $*$ marker in the prospect values is replaced with a generated
                        // prospect number.
                        if (bInsertProspect)
                        {
                            lProspectID = RecordID.glGetNextRecordID(oClientInfo, "tdProspects");
                            sSQLPros = "INSERT tdProspects(ProspectID,AddressID,CreationDate,CreationUser," + sFieldsPros + ")" +
                                " VALUES (" + lProspectID + "," + lAddressID + "," + DT.gsDateTime2Sql(DateTime.Now) + "," + DT.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + sValuesPros2 + ")";

                            if (sSQLPros.Contains("$*$"))
                                sSQLPros = sSQLPros.Replace("$*$", msFormatBaseNumber(oClientInfo, "Prospects", "*", lTypeConversion));
                        }
                    }

                    // Customer
                    if (sFieldsCust.bIsNotNullOrEmpty())
                    {
                        // Customers follow the same rule. With a reused address and no customer
                        // number, no customer is inserted. With a customer number not yet in
                        // tdCustomers, a customer is inserted even under a reused address.
                        var bInsertCustomer = bInsertAddr;
                        string sCustomerNumber = "";
                        if (dictFieldContentCust.TryGetValue("CustomerNumber", out sCustomerNumber) && !string.IsNullOrEmpty(sCustomerNumber))
                        {
                            lCustomerID = mlCheckCustomerExists(oClientInfo, sCustomerNumber);
                            if (lCustomerID != 0)
                            {
                                bInsertCustomer = false;
                                aDuplicateFields.Add(sCustomerNumber);
                            }
                            else
                                bInsertCustomer = true;
                        }
                        if (bInsertCustomer)
                        {
                            lCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                            sSQLCust = "INSERT tdCustomers(CustomerID,AddressID,CreationDate,CreationUser," + sFieldsCust + ")" +
                            " VALUES(" + lCustomerID + "," + lAddressID + "," + DT.gsDateTime2Sql(DateTime.Now) + "," + DT.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + sValuesCust2 + ")";

                            if (sSQLCust.Contains("$*$"))
                                sSQLCust = sSQLCust.Replace("$*$", msFormatBaseNumber(oClientInfo, "Customers", "*", lTypeConversion));


                            // Bank data belongs to the new CustomerID, so it is built only when a
                            // customer row is inserted.
                            if (bHasCustBankData)
                            {
                                int lBankDataID = RecordID.glGetNextRecordID(oClientInfo, "tdBankData");
                                sSQLCustBankData = "INSERT tdBankData(BankDataID, CustomerID,CreationDate,CreationUser," + sFieldsCustBankData + ") VALUES(" + lBankDataID + "," + lCustomerID + "," +
                                    DT.gsDateTime2Sql(DateTime.Now) + "," + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," + sValuesCustBankData2 + ")";
                            }
                        }
                    }

                    // Writes the duplicates collected up to this point as one protocol line,
                    // prefixed with the translated text.
                    if (aDuplicateFields.Count > 0)
                        ImportFile.gbProtokollDuplicateline(oClientInfo, lImportID, sFoundDuplicates + string.Join(",", aDuplicateFields));

                    // Supplier
                    if (sFieldsSupplier.bIsNotNullOrEmpty())
                    {
                        // Suppliers repeat the customer logic, with SupplierNumber checked against
                        // tdSuppliers.
                        var bInsertSupplier = bInsertAddr;
                        string sSupplierNumber = "";
                        if (dictFieldContentCust.TryGetValue("SupplierNumber", out sSupplierNumber) && !string.IsNullOrEmpty(sSupplierNumber))
                        {
                            lSuppliersID = mlCheckSupplierExists(oClientInfo, sSupplierNumber);
                            if (lSuppliersID != 0)
                            {
                                bInsertSupplier = false;
                                aDuplicateFields.Add(sSupplierNumber);
                            }
                            else
                                bInsertSupplier = true;
                        }
                        if (bInsertSupplier)
                        {
                            lSuppliersID = RecordID.glGetNextRecordID(oClientInfo, "tdSuppliers");
                            sSQLSupplier = "INSERT tdSuppliers(SupplierID,AddressID,CreationDate,CreationUser," + sFieldsSupplier + ")" +
                           " VALUES (" + lSuppliersID + "," + lAddressID + "," + DateTime.Now.gs2Sql() + "," + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," + sValuesSupplier2 + ")";

                            if (sSQLSupplier.Contains("$*$"))
                                sSQLSupplier = sSQLSupplier.Replace("$*$", msFormatBaseNumber(oClientInfo, "Suppliers", "*", lTypeConversion));


                            // The supplier bank row needs the new SupplierID, so it is built only
                            // inside the insert branch.
                            if (bHasSupplBankData)
                            {
                                int lSupplBankDataID = RecordID.glGetNextRecordID(oClientInfo, "tdBankDataS");
                                sSQLSupplBankData = "INSERT tdBankDataS(BankDataID,SupplierID,CreationDate,CreationUser," + sFieldsSupplBankData + ") VALUES(" +
                                    lSupplBankDataID + "," + lSuppliersID + "," + DT.gsDateTime2Sql(DateTime.Now) + "," + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," + sValuesSupplBankData2 + ")";
                            }
                        }
                    }
                    // Attributes
                    if ((bInsertAddr == true) && sFieldsAttr.bIsNotNullOrEmpty()) sSQLAttr = "INSERT tdAttributeValues(RecordID,EntityID," + sFieldsAttr + ") VALUES(" + lAddressID + ",1000," + sValuesAttr2 + ")";
                    else sSQLAttr = "";

                    // Marketing Groups
                    if ((bInsertAddr == true) && sFieldsMarketing.bIsNotNullOrEmpty())
                    {
                        // Membership statements are built only for newly inserted addresses. A
                        // group gets a row only when its cell value is -1. Any other value,
                        // including the 0 used for non-numeric cells, leaves that statement empty.
                        var aValuesMarketing = StringFunctions.Split(sValuesMarketing2, ",");
                        sMarketingGroupStmts = StringFunctions.Split(sFieldsMarketing, ",");

                        for (iPos = 0; iPos <= BasicFunctions.UBound(sMarketingGroups); iPos += 1)
                        {

                            if (DataTypeFunctions.glCInt(aValuesMarketing[iPos]) == -1)
                                sMarketingGroupStmts[iPos] = "INSERT INTO tdMarketingGroupMembers(MarketingGroup,AddressID) VALUES (" + DT.gsStr2Sql(sMarketingGroups[iPos]) + "," + lAddressID + ")";
                            else
                                sMarketingGroupStmts[iPos] = "";
                        }
                    }
                    // Reached only when every step above succeeded. It lets the line go on to the
                    // database phase.
                    bHasData = true;

                }
                catch (Exception exc)
                {
                    // Building errors are logged with the section name, written to the protocol
                    // for this import, and flagged, so the protocol is kept at the end.
                    string sREM = "Error Import: " + exc.Message;
                    oClientInfo.LogSysEvent(sREM);
                    oClientInfo.LogSysEvent("sArea:" + sArea + ",sSpecialField:" + sSpecialField);
                    ImportFile.gbProtokollErrorline(oClientInfo, lImportID, sREM);
                    ErrorAppeared = true;
                    bHasData = false;
                }
                // oParam1 and sTempTable are created per line for the before-event below.
                DynamicObject oParam1 = null;
                string sTempTable = "";
                if (bHasData)
                {
                    try
                    {
                        // All statements of one line run in one transaction, so a failing child
                        // insert also undoes that line's address insert.
                        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                        // The built statements are offered to the Import/AddressesImport
                        // before-event along with the AddressID.
                        oParam1 = new DynamicObject();
                        oParam1.set_Prop("ssQLAddr", sSQLAddr);
                        oParam1.set_Prop("ssQLAddrUser", sSQLAddrUser);
                        oParam1.set_Prop("ssQLAddrSect", sSQLAddrSect);
                        oParam1.set_Prop("ssQLContacts", sSQLContacts);
                        oParam1.set_Prop("ssQLPros", sSQLPros);
                        oParam1.set_Prop("ssQLCust", sSQLCust);
                        oParam1.set_Prop("ssQLCustBankData", sSQLCustBankData);
                        oParam1.set_Prop("ssQLSupplier", sSQLSupplier);
                        oParam1.set_Prop("ssSQLSupplBankData", sSQLSupplBankData);
                        oParam1.set_Prop("ssQLAttr", sSQLAttr);
                        // When a handler returns true, the statements are read back from the
                        // property bag, so a handler can rewrite or clear them before execution.
                        if (SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Import", "AddressesImport", DataTypeFunctions.gsCStr(lAddressID), oParam1, ref sTempTable))
                        {
                            sSQLAddr = oParam1.get_sProp("sSQLAddr", "");
                            sSQLAddrUser = oParam1.get_sProp("sSQLAddrUser", "");
                            sSQLAddrSect = oParam1.get_sProp("sSQLAddrSect", "");
                            sSQLContacts = oParam1.get_sProp("sSQLContacts", "");
                            sSQLPros = oParam1.get_sProp("sSQLPros", "");
                            sSQLCust = oParam1.get_sProp("sSQLCust", "");
                            sSQLCustBankData = oParam1.get_sProp("ssQLCustBankData", "");
                            sSQLSupplier = oParam1.get_sProp("ssQLSupplier", "");
                            sSQLSupplBankData = oParam1.get_sProp("ssSQLSupplBankData", "");
                            sSQLAttr = oParam1.get_sProp("sSQLAttr", "");
                        }

                        if (bInsertAddr)
                        {
                            // The address is inserted before any child row, because contacts,
                            // prospects, customers, suppliers, sectors and attributes all
                            // reference lAddressID.
                            DataMethods2.glDBExecute(oClientInfo, sSQLAddr);
                            // A $M marker left in the insert selects a server-side Matchcode of up
                            // to 100 characters. M1 gives Name1, City; M2 gives Name1; M3 gives
                            // Name1 Name2.
                            string sWhere = "AddressID=" + lAddressID;
                            // update or replace Addr Where 
                            if (sSQLAddr.Contains("$M1$"))
                                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "Matchcode=LEFT(ISNULL(Name1,'') + ', ' + ISNULL(City,''),100)", sWhere);
                            else if (sSQLAddr.Contains("$M2$"))
                                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "Matchcode=Name1", sWhere);
                            else if (sSQLAddr.Contains("$M3$"))
                                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "Matchcode=LEFT(ISNULL(Name1,'') + ' ' + ISNULL(Name2,''),100)", sWhere);

                            // Fills empty ContactName and FormOfAddress from the address title's
                            // templates once the row exists.
                            mbReplaceAddressPlaceholders(oClientInfo, lAddressID);
                        }
                        // The user-settings and sector statements were left empty for reused
                        // addresses, so these guards skip them.
                        if (sSQLAddrUser.bIsNotNullOrEmpty()) DataMethods2.glDBExecute(oClientInfo, sSQLAddrUser);
                        if (sSQLAddrSect.bIsNotNullOrEmpty()) DataMethods2.glDBExecute(oClientInfo, sSQLAddrSect);
                        // The contact is inserted only when the configured contact fields mention
                        // LastName. Without it the prepared statement is dropped.
                        if (sSQLContacts.bIsNotNullOrEmpty() && StringFunctions.InStr(0, sFieldsContacts, "LastName", true) > 0)
                        {
                            DataMethods2.glDBExecute(oClientInfo, sSQLContacts);
                            // update or replace Contact Where
                            if (sSQLContacts.Contains("$M1$"))
                            {
                                // M1 gives LastName, FirstName. NULLIF drops the comma when
                                // LastName is empty, and the result is cut to 50 characters.
                                DataMethods2.glDBUpdate(oClientInfo, "tdContacts", "Matchcode=LEFT(ISNULL(NULLIF(LastName,'') + ', ','') + ISNULL(FirstName,''),50)",
                                    "ContactID=" + lContactID);
                            }
                            else if (sSQLContacts.Contains("$M2$"))
                            {
                                // let the database do it for us
                                var sb = new System.Text.StringBuilder("UPDATE tdContacts SET");
                                // M2 puts the contact title description between the last and first
                                // name. The description is joined in from tdContactTitles.
                                sb.Append(" Matchcode=LEFT(ISNULL(NULLIF(LastName,'') + ', ','') + ISNULL(NULLIF(ContactTitleDesc,'') + ' ','') + ISNULL(FirstName,''),50)");
                                sb.Append(" FROM tdContacts LEFT JOIN tdContactTitles ON ContactTitle=ContactTitleName WHERE ContactID=");
                                sb.Append(lContactID);
                                DataMethods2.glDBExecute(oClientInfo, sb.ToString());
                            }
                            else if (sSQLContacts.Contains("$M3$"))
                            {
                                // let the database do it for us
                                var sb = new System.Text.StringBuilder("UPDATE tdContacts SET");
                                // M3 puts the title description first, followed by LastName,
                                // FirstName.
                                sb.Append(" Matchcode=LEFT(ISNULL(NULLIF(ContactTitleDesc,'') + ' ','') + ISNULL(NULLIF(LastName,'') + ', ','')  + ISNULL(FirstName,''),50)");
                                sb.Append(" FROM tdContacts LEFT JOIN tdContactTitles ON ContactTitle=ContactTitleName WHERE ContactID=");
                                sb.Append(lContactID);
                                DataMethods2.glDBExecute(oClientInfo, sb.ToString());
                            }
                            // A contact whose Matchcode ended up empty, for example with no names
                            // under M1, is deleted again inside the same transaction.
                            DataMethods2.glDBDelete(oClientInfo, "tdContacts", "Matchcode='' AND ContactID=" + lContactID);

                            // Fills the contact's empty ContactName and FormOfAddress from the
                            // title templates, as for addresses.
                            mbReplaceContactsPlaceholders(oClientInfo, lContactID);
                        }
                        if (sSQLPros.bIsNotNullOrEmpty())
                        {
                            // Prospects get MatchcodeAdd copied from the address row just written.
                            // The same M1/M2/M3 forms are cut to 50 characters.
                            DataMethods2.glDBExecute(oClientInfo, sSQLPros);
                            string sMatchcode;
                            // update or replace Prospect Where
                            if (sSQLPros.Contains("$M1$"))
                            {
                                // let the database do it for us
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "LEFT(ISNULL(Name1,'') + ', ' + ISNULL(City,''),50)",
                                    "tdAddresses", "AddressID=" + lAddressID);

                                DataMethods2.glDBUpdate(oClientInfo, "tdProspects", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "ProspectID=" + lProspectID);
                            }
                            if (sSQLPros.Contains("$M2$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdAddresses", "AddressID=" + lAddressID);

                                DataMethods2.glDBUpdate(oClientInfo, "tdProspects", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "ProspectID=" + lProspectID);
                            }
                            if (sSQLPros.Contains("$M3$"))
                            {
                                // let the database do it for us
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "LEFT(ISNULL(Name1,'') + ' ' + ISNULL(Name2,''),50)",
                                    "tdAddresses", "AddressID=" + lAddressID);

                                DataMethods2.glDBUpdate(oClientInfo, "tdProspects", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "ProspectID=" + lProspectID);
                            }
                        }
                        if (sSQLCust.bIsNotNullOrEmpty())
                        {
                            DataMethods2.glDBExecute(oClientInfo, sSQLCust);
                            string sMatchcode;
                            // update or replace Cust Where
                            if (sSQLCust.Contains("$M1$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "LEFT(ISNULL(Name1,'') + ', ' + ISNULL(City,''),50)",
                                    "tdAddresses", "AddressID=" + lAddressID);
                                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "CustomerID=" + lCustomerID);
                            }
                            if (sSQLCust.Contains("$M2$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdAddresses", "AddressID=" + lAddressID);
                                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "CustomerID=" + lCustomerID);
                            }
                            if (sSQLCust.Contains("$M3$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "LEFT(ISNULL(Name1,'') + ' ' + ISNULL(Name2,''),50)",
                                    "tdAddresses", "AddressID=" + lAddressID);
                                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "CustomerID=" + lCustomerID);
                            }
                            // The customer bank row runs right after the customer row it refers
                            // to.
                            if (bHasCustBankData)
                                DataMethods2.glDBExecute(oClientInfo, sSQLCustBankData);
                        }
                        if (sSQLSupplier.bIsNotNullOrEmpty())
                        {
                            DataMethods2.glDBExecute(oClientInfo, sSQLSupplier);
                            string sMatchcode;
                            // update or replace Supplier Where
                            if (sSQLSupplier.Contains("$M1$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "LEFT(ISNULL(Name1,'') + ', ' + ISNULL(City,''),50)",
                                    "tdAddresses", "AddressID=" + lAddressID);
                                DataMethods2.glDBUpdate(oClientInfo, "tdSuppliers", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "SupplierID=" + lSuppliersID);
                            }
                            if (sSQLSupplier.Contains("$M2$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdAddresses", "AddressID=" + lAddressID);
                                DataMethods2.glDBUpdate(oClientInfo, "tdSuppliers", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "SupplierID=" + lSuppliersID);
                            }
                            if (sSQLSupplier.Contains("$M3$"))
                            {
                                sMatchcode = DataMethods.gsGetDBValue(oClientInfo, "LEFT(ISNULL(Name1,'') + ' ' + ISNULL(Name2,''),50)",
                                    "tdAddresses", "AddressID=" + lAddressID);
                                DataMethods2.glDBUpdate(oClientInfo, "tdSuppliers", "MatchcodeAdd=" + DT.gsStr2Sql(sMatchcode), "SupplierID=" + lSuppliersID);
                            }
                            // The supplier bank row likewise runs after its supplier row.
                            if (bHasSupplBankData)
                                DataMethods2.glDBExecute(oClientInfo, sSQLSupplBankData);
                        }
                        if (sSQLAttr.bIsNotNullOrEmpty())
                        {
                            // The attribute row uses the AddressID as RecordID with EntityID 1000
                            // and was built only for inserted addresses.
                            DataMethods2.glDBExecute(oClientInfo, sSQLAttr);
                        }
                        if ((bInsertAddr == true) && sFieldsMarketing.bIsNotNullOrEmpty())
                        {
                            // Empty entries mark groups whose cell was not -1. They are skipped.
                            for (iPos = 0; iPos <= BasicFunctions.UBound(sMarketingGroupStmts); iPos += 1)
                            {
                                if (sMarketingGroupStmts[iPos].bIsNotNullOrEmpty())
                                    DataMethods2.glDBExecute(oClientInfo, sMarketingGroupStmts[iPos]);
                            }
                        }

                        // Commit ends the line. Lookup rows from the msCreate helpers were already
                        // written before the transaction began.
                        oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                    }
                    catch (Exception exc)
                    {
                        // Rollback undoes this line's inserts and matchcode updates. The line is
                        // protocolled, and the loop moves on to the next line.
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);

                        string sREM = "Error Import-SQL: " + exc.Message;
                        oClientInfo.LogSysEvent(sREM);
                        ImportFile.gbProtokollErrorline(oClientInfo, lImportID, sREM);
                        ErrorAppeared = true;
                    }
                }
            }
            // The error protocol is deleted only when no line failed in either phase.
            if (ErrorAppeared == false) ImportFile.gDeleteProtokoll(oClientInfo, lImportID);

            // Always true. Per-line outcomes are in ErrorAppeared, the protocol and the log.
            return true;
        }

        /// <summary>
        /// Looks for an existing tdBankData row that matches either account number plus bank
        /// number, or IBAN alone, ignoring blanks on both sides. For example "DE12 3456" and
        /// "DE123456" compare equal.
        /// </summary>
        private static bool mbBankDataExists(ClientInfo oClientInfo, string sBankAccountNumber, string sBankNumber, string sBankIBAN)
        {
            var sClause = "(replace(BankAccountNumber, ' ', '')=replace(" + sBankAccountNumber.gs2Sql() + ", ' ', '')" +
                     " AND replace(BankNumber, ' ', '')=replace(" + sBankNumber.gs2Sql() + ", ' ', ''))" +
                     " OR (replace(BankIBAN, ' ', '')=replace(" + sBankIBAN.gs2Sql() + ", ' ', ''))";
            return DataMethods.gbDBExists(oClientInfo, "BankDataID", "tdBankData", sClause);
        }

        /// <summary>
        /// Lookup-page variant whose page key is the field name itself. On an empty mapping it
        /// writes NULL.
        /// </summary>
        private bool mbReplaceFirst(ClientInfo oClientInfo, Collection colSpecialFields, ref string sExpression, string sFind, string sContent, string sItem)
        {
            return this.mbReplaceFirst(oClientInfo, colSpecialFields, ref sExpression, sFind, sContent, sItem, sItem, null);
        }

        /// <summary>
        /// Lookup-page variant with a separate page key and no default, so an empty mapping still
        /// becomes NULL.
        /// </summary>
        private bool mbReplaceFirst(dorrador.Sys.Data.ClientInfo oClientInfo, dorrador.Sys.Tools.Collection colSpecialFields, ref string sExpression, string sFind, string sContent, string sItem, string sKey)
        {
            return this.mbReplaceFirst(oClientInfo, colSpecialFields, ref sExpression, sFind, sContent, sItem, sKey, null);
        }

        /// <summary>
        /// Returns false without changes unless sFind is the placeholder registered for sItem.
        /// Otherwise the cell is mapped through the sKey lookup page and one occurrence of the
        /// placeholder is replaced.
        /// </summary>
        private bool mbReplaceFirst(ClientInfo oClientInfo, Collection colSpecialFields, ref string sExpression, string sFind, string sContent, string sItem, string sKey, string sDefaultReplace)
        {

            if (this.mbItemExists(colSpecialFields, sItem, sFind))
            {
                // msConvertValue returns an empty string when no entry on the page matches the
                // trimmed cell.
                string sReplace = this.msConvertValue(oClientInfo, sContent, sKey);
                if (string.IsNullOrEmpty(sReplace))
                {
                    // Without a default, an unmatched value becomes NULL. If the quoted form '$5$'
                    // is present, the quotes are replaced too, so the SQL gets NULL rather than
                    // 'NULL'.
                    if (sDefaultReplace == null)
                    {
                        string sSourceSTR = sFind.gs2Sql();
                        sReplace = "NULL";
                        if (sExpression.Contains(sSourceSTR))
                        {
                            sFind = sSourceSTR;
                        }
                    }
                    else
                        sReplace = sDefaultReplace;
                }
                else
                    sReplace = this.ReplaceAZ(sReplace);
                // Only the first occurrence is replaced. Each placeholder is consumed once per
                // line in the copied template.
                sExpression = StringFunctions.ReplaceFirst(sExpression, sFind, sReplace, true);
                return true;
            }
            // A false result lets the caller try the next field and finally fall back to the typed
            // conversion.
            return false;
        }

        /// <summary>
        /// Creator variant: an empty cell falls back to sConst. If both are empty, the placeholder
        /// becomes NULL, quoted form first. Otherwise the creator gets the quote-doubled cell and
        /// its return value replaces the placeholder.
        /// </summary>
        private bool mbReplaceFirst(ClientInfo oClientInfo, Collection colSpecialFields, ref string sExpression, string sFind, string sContent, string sItem, msCreate sCreate, string sConst)
        {
            if (this.mbItemExists(colSpecialFields, sItem, sFind))
            {
                // The constant applies only to empty cells and is never preferred over a non-empty
                // cell.
                if (string.IsNullOrEmpty(sContent))
                {
                    if (!string.IsNullOrEmpty(sConst))
                        sContent = sConst;
                }
                // Both the quoted and the bare form are checked, so string and numeric fields both
                // get a plain NULL.
                if (string.IsNullOrEmpty(sContent))
                {
                    string sSourceSTR = sFind.gs2Sql();
                    if (sExpression.Contains(sSourceSTR))
                        sExpression = StringFunctions.ReplaceFirst(sExpression, sSourceSTR, "NULL", true);
                    else
                        sExpression = StringFunctions.ReplaceFirst(sExpression, sFind, "NULL", true);
                }
                else
                    sExpression = StringFunctions.ReplaceFirst(sExpression, sFind, sCreate(oClientInfo, ReplaceAZ(sContent)), true);

                // True tells the caller the field was handled, even when NULL was written.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as the creator variant but passes oParam to the creator. Only the PriceGroup call
        /// uses it, with the currency bag.
        /// </summary>
        private bool mbReplaceFirst(ClientInfo oClientInfo, Collection colSpecialFields, ref string sExpression, string sFind, string sContent, string sItem, msCreateExtended sCreate, string sConst, DynamicObject oParam)
        {
            if (this.mbItemExists(colSpecialFields, sItem, sFind))
            {
                if (string.IsNullOrEmpty(sContent))
                {
                    if (!string.IsNullOrEmpty(sConst))
                        sContent = sConst;
                }
                if (string.IsNullOrEmpty(sContent))
                {
                    string sSourceSTR = sFind.gs2Sql();
                    if (sExpression.Contains(sSourceSTR))
                        sExpression = StringFunctions.ReplaceFirst(sExpression, sSourceSTR, "NULL", true);
                    else
                        sExpression = StringFunctions.ReplaceFirst(sExpression, sFind, "NULL", true);
                }
                else
                    sExpression = StringFunctions.ReplaceFirst(sExpression, sFind, sCreate(oClientInfo, ReplaceAZ(sContent), oParam), true);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Creator variant without a constant, so empty cells become NULL directly.
        /// </summary>
        private bool mbReplaceFirst(ClientInfo oClientInfo, Collection colSpecialFields, ref string sExpression, string sFind, string sContent, string sItem, msCreate sCreate)
        {
            return this.mbReplaceFirst(oClientInfo, colSpecialFields, ref sExpression, sFind, sContent, sItem, sCreate, null);

        }

        /// <summary>
        /// True only if sItem is registered and its placeholder equals sFind exactly, for example
        /// CustomerGroup with "$02-4$".
        /// </summary>
        private bool mbItemExists(dorrador.Sys.Tools.Collection colSpecialFields, string sItem, string sFind)
        {
            return colSpecialFields.get_bItemExists(sItem) && DataTypeFunctions.gsCStr(colSpecialFields.get_Item(sItem)) == sFind;
        }

        /// <summary>
        /// Maps a cell to a stored value through the lookup page named by sKey. Each node whose
        /// name starts with TXT holds a source text. The first one that matches the trimmed cell,
        /// ignoring case, selects the cboSource_ node that holds the stored value.
        /// </summary>
        private string msConvertValue(ClientInfo oClientInfo, string sContent, string sKey)
        {
            XmlDocument oXML = this.moLoadConfig(oClientInfo, sKey);

            XmlNode oNode = oXML.selectSingleNode("//Call/Params/DlgParams");
            if (oNode != null)
            {
                // The cell is trimmed, and node texts are trimmed too, so blanks on either side do
                // not prevent a match.
                sContent = StringFunctions.Trim(sContent);
                foreach (XmlNode oItem in oNode.childNodes())
                {
                    if (StringFunctions.UCase(StringFunctions.Left(oItem.nodeName, 3)) == "TXT")
                    {
                        if (string.Equals(StringFunctions.Trim(oItem.text), sContent, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The name from its 11th character on is appended to cboSource_. A
                            // node named txtSource_7 therefore maps to cboSource_7.
                            string sValue = "cboSource_" + StringFunctions.Mid(oItem.nodeName, 11);
                            XmlNode oRealValue = oXML.selectSingleNode("//Call/Params/DlgParams/" + sValue);
                            return oRealValue.text;
                        }
                    }
                }
            }
            // Returned when nothing matched or the page has no DlgParams. mbReplaceFirst then
            // writes its default or NULL.
            return string.Empty;
        }

        /// <summary>
        /// The title is trimmed, cut to 10 characters and cleaned by gsCleanText, then inserted
        /// into tdAddressTitles when missing. The cleaned text itself is both the key and the
        /// return value.
        /// </summary>
        private string msCreateAddrTitle(ClientInfo oClientInfo, string sContent)
        {
            string sTitle = StringFunctions.gsCleanText(StringFunctions.Trim(StringFunctions.Left(sContent, 10)));

            // The existence check and the insert use the same cleaned text, so repeated titles in
            // a file create only one row.
            if (!DataMethods.gbDBExists(oClientInfo, "TitleID", "tdAddressTitles", "TitleID=" + DT.gsStr2Sql(sTitle)))
            {
                string sql = "Insert Into tdAddressTitles(TitleID) Values(" + DT.gsStr2Sql(sTitle) + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "AddressTitles", sTitle);
            }
            return sTitle;
        }

        /// <summary>
        /// Contact titles go through the generic find-or-create on tdContactTitles.
        /// </summary>
        private string msCreateAddrContactTitle(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "ContactTitles", "tdContactTitles", "ContactTitleName", "ContactTitleDesc");
        }


        /// <summary>
        /// Finds a country by description or creates one whose ID comes from the first two
        /// characters, adding a counter until the ID is free.
        /// </summary>
        private string msCreateCountry(ref ClientInfo oClientInfo, ref string sContent)
        {
            int lCount;
            string sDesc = StringFunctions.Trim(StringFunctions.Left(sContent, 50));
            string sCountryID = DataMethods.gsGetDBValue(oClientInfo, "CountryID", "tdCountries", "CountryDesc=" + sDesc.gs2Sql());

            if (sCountryID.bIsNullOrEmpty())
            {
                // A description Atlantis yields At. If At is taken, At1 and then At2 are tried,
                // and so on.
                sCountryID = StringFunctions.Trim(StringFunctions.Left(sDesc, 2));
                lCount = 1;
                while (DataMethods.gbDBExists(oClientInfo, "CountryID", "tdCountries", "CountryID=" + DT.gsStr2Sql(sCountryID)))
                {
                    sCountryID = StringFunctions.Trim(StringFunctions.Left(sContent, 2)) + lCount.ToString();
                    lCount = lCount + 1;
                }
                string sql = "Insert Into tdCountries(CountryID,CountryDesc) VALUES(" + sCountryID.gs2Sql() + "," + sDesc.gs2Sql() + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "Countries", sCountryID);

            }
            return sCountryID;
        }

        /// <summary>
        /// Group and account helpers below use msCreateGeneral with default 10-character keys.
        /// GroupAccountsS uses its own table, separate from GroupAccounts.
        /// </summary>
        private string msCreateSupplierGroup(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "SupplierGroups", "tdSupplierGroups", "SupplierGroupName", "SupplierGroupDesc");
        }

        private string msCreateCustomerGroup(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "CustomerGroups", "tdCustomerGroups", "CustomerGroupName", "CustomerGroupDesc");
        }

        private string msCreateGroupAccount(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "GroupAccounts", "tdGroupAccounts", "GroupAccountName", "GroupAccountDesc");
        }

        private string msCreateGroupAccountS(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "GroupAccountsS", "tdGroupAccountsS", "GroupAccountName", "GroupAccountDesc");
        }

        /// <summary>
        /// Price groups are matched by description, then by a short name derived from it. Only when
        /// both fail is a group inserted, with the currency the property bag supplies.
        /// </summary>
        private string msCreatePriceGroup(ClientInfo oClientInfo, string sContent, DynamicObject oParam)
        {
            sContent = StringFunctions.Trim(StringFunctions.Left(sContent, 50));

            // The description match is tried first, so an existing group is found even if its key
            // differs from what would be derived.
            string sPriceGroup = DataMethods.gsGetDBValue(oClientInfo, "PriceGroupName", "tdPriceGroupsCustomers", "PriceGroupDesc=" + sContent.gs2Sql());

            if (sPriceGroup.bIsNullOrEmpty())
            {
                // The short name is the cleaned text cut to 10 characters. It is also the key of
                // the new row.
                string sShort = StringFunctions.gsCleanWordText(sContent);
                sShort = StringFunctions.Left(sShort, 10);
                sPriceGroup = DataMethods.gsGetDBValue(oClientInfo, "PriceGroupName", "tdPriceGroupsCustomers", "PriceGroupName=" + sShort.gs2Sql());

                if (sPriceGroup.bIsNullOrEmpty())
                {
                    sPriceGroup = sShort;

                    if (sPriceGroup.bIsNotNullOrEmpty())
                    {
                        // Currency fallbacks in order: this line's CurrencyUnit, the dialog
                        // constant, the internal currency.
                        string sCurr = oParam.get_sProp("CurrencyUnit", "");
                        if (string.IsNullOrEmpty(sCurr)) sCurr = oParam.get_sProp("CurrencyUnitConst", "");
                        if (string.IsNullOrEmpty(sCurr)) sCurr = oParam.get_sProp("CurrUnitInternal", "");

                        // The values are put into quoted $1/$2/$3 slots. The creator receives
                        // content with quotes already doubled by mbReplaceFirst.
                        string sql = "INSERT INTO tdPriceGroupsCustomers(PriceGroupName,PriceGroupDesc, CurrUnit) VALUES('$1','$2','$3')";
                        sql = StringFunctions.Replace(sql, "$1", sPriceGroup, true);
                        sql = StringFunctions.Replace(sql, "$2", sContent, true);
                        sql = StringFunctions.Replace(sql, "$3", string.IsNullOrEmpty(sCurr) ? sCurr : this.ReplaceAZ(sCurr), true);

                        DataMethods2.glDBExecute(oClientInfo, sql);
                        this.gLogBaseDataCreated(oClientInfo, "PriceGroupsCustomers", sPriceGroup);
                    }
                }
            }
            return sPriceGroup;
        }

        /// <summary>
        /// Revenue codes use the generic helper with a 5-character key instead of the default 10.
        /// </summary>
        private string msCreateRevenueCodeAddr(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "RevenueCodesAddr", "tdRevenueCodesAddr", "RevenueCode", "RevenueCodeDesc", 5);
        }

        /// <summary>
        /// Same match-then-create scheme as price groups, on tdCollectiveInvoiceTypes. New types
        /// are inserted with IsCollectiveInvoice 0.
        /// </summary>
        private string msCreateCollInvoiceType(ClientInfo oClientInfo, string sContent)
        {
            sContent = StringFunctions.Trim(StringFunctions.Left(sContent, 50));

            string sCollInvoice = DataMethods.gsGetDBValue(oClientInfo, "InvoiceName", "tdCollectiveInvoiceTypes", "InvoiceDesc=" + sContent.gs2Sql());

            if (sCollInvoice.bIsNullOrEmpty())
            {
                string sShort = StringFunctions.gsCleanWordText(sContent);
                sShort = StringFunctions.Left(sShort, 10);
                sCollInvoice = DataMethods.gsGetDBValue(oClientInfo, "InvoiceName", "tdCollectiveInvoiceTypes", "InvoiceName=" + sShort.gs2Sql());

                if (sCollInvoice.bIsNullOrEmpty())
                {
                    sCollInvoice = sShort;

                    if (sCollInvoice.bIsNotNullOrEmpty())
                    {
                        // The name and the description fill the $1/$2 slots inside quotes. The
                        // content was escaped before it arrived here.
                        string sql = "INSERT INTO tdCollectiveInvoiceTypes(InvoiceName,InvoiceDesc, IsCollectiveInvoice) VALUES('$1','$2',0)";
                        sql = StringFunctions.Replace(sql, "$1", sCollInvoice, true);
                        sql = StringFunctions.Replace(sql, "$2", sContent, true);
                        DataMethods2.glDBExecute(oClientInfo, sql);
                        this.gLogBaseDataCreated(oClientInfo, "CollectiveInvoiceTypes", sCollInvoice);
                    }
                }
            }
            return sCollInvoice;
        }

        private string msCreateDeliveryCondition(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "DeliveryConditions", "tdDeliveryConditions", "DeliveryCondName", "DeliveryCondDesc");

        }

        private string msCreateProspectGroup(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "ProspectGroups", "tdProspectGroups", "ProspectGroupName", "ProspectGroupDesc");
        }
        private string msCreateProspectSource(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "ProspectSources", "tdProspectSources", "ProspectSourceName", "ProspectSourceDesc");

        }

        private string msCreateAddressGroup(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "AddressGroups", "tdAddressGroups", "AddressGroupName", "AddressGroupDesc");
        }

        private string msCreateAddressSource(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "AddressSources", "tdAddressSources", "AddressSourceName", "AddressSourceDesc");

        }

        /// <summary>
        /// Generic find-or-create for name/description lookup tables. The description, trimmed to
        /// 50 characters, is looked up first. Failing that, a key is derived with gsCleanWordText
        /// and lKeyLength, and a row is inserted only when that key is free. The key is returned
        /// either way.
        /// </summary>
        private string msCreateGeneral(ClientInfo oClientInfo, string sContent, string sEntity, string sTable, string sColKey, string sColDesc, int lKeyLength = 10)
        {

            sContent = StringFunctions.Trim(StringFunctions.Left(sContent, 50));

            string sKey = DataMethods.gsGetDBValue(oClientInfo, sColKey, sTable, sColDesc + "=" + sContent.gs2Sql());

            if (sKey.bIsNullOrEmpty())
            {
                // If the derived key already exists with a different description, that existing
                // key is returned and nothing is inserted.
                sKey = StringFunctions.gsCleanWordText(sContent);
                sKey = StringFunctions.Trim(StringFunctions.Left(sKey, lKeyLength));
                if (!DataMethods.gbDBExists(oClientInfo, sColKey, sTable, sColKey + "=" + sKey.gs2Sql()))
                {
                    string sql = "Insert Into " + sTable + "(" + sColKey + "," + sColDesc + ") Values(" + sKey.gs2Sql() + "," + sContent.gs2Sql() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sql);
                    this.gLogBaseDataCreated(oClientInfo, sEntity, sKey);
                }
            }
            // The key is what replaces the placeholder in the line's VALUES template.
            return sKey;
        }

        private string msCreateMarketingAttribute(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "MarketingAttributes", "tdMarketingAttributes", "AttributeName", "AttributeDesc");
        }

        /// <summary>
        /// Finds a division by description or inserts one with the next ID after the current
        /// maximum. A highest DivisionID of 7 gives 8.
        /// </summary>
        private string msCreateDivision(ClientInfo oClientInfo, string sContent)
        {
            int lDivID;

            string sDesc = (StringFunctions.Trim(StringFunctions.Left(sContent, 50))).gs2Sql();
            if (DataMethods.gbDBExists(oClientInfo, "DivisionID", "tdDivisions", "DivisionDesc=" + sDesc))
                lDivID = DataMethods.glGetDBValue(oClientInfo, "DivisionID", "tdDivisions", "DivisionDesc=" + sDesc);
            else
            {
                lDivID = DataMethods.glGetDBValue(oClientInfo, "MAX(DivisionID)", "tdDivisions", "") + 1;
                string sql = "Insert Into tdDivisions(DivisionID,DivisionDesc) Values(" + lDivID.ToString() + "," + sDesc + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "Divisions", lDivID);
            }
            return lDivID.ToString();
        }

        /// <summary>
        /// Tours, service level agreements, sales districts and visit groups below all match by
        /// description. When none matches, they insert a row with an ID from the table's record
        /// sequence and return that ID as text.
        /// </summary>
        private string msCreateTour(ClientInfo oClientInfo, string sContent)
        {
            int lTourID;

            string sDesc = (StringFunctions.Trim(StringFunctions.Left(sContent, 50))).gs2Sql();
            if (DataMethods.gbDBExists(oClientInfo, "TourID", "tdTours", "TourDesc=" + sDesc))
                lTourID = DataMethods.glGetDBValue(oClientInfo, "TourID", "tdTours", "TourDesc=" + sDesc);
            else
            {
                lTourID = RecordID.glGetNextRecordID(oClientInfo, "tdTours");
                string sql = "Insert Into tdTours(TourID,TourDesc) Values(" + lTourID.ToString() + "," + sDesc + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "Tours", lTourID);
            }
            return lTourID.ToString();
        }

        private string msCreateServiceLevelAgreement(ClientInfo oClientInfo, string sContent)
        {
            int lAgreementID;

            string sDesc = (StringFunctions.Trim(StringFunctions.Left(sContent, 50))).gs2Sql();
            if (DataMethods.gbDBExists(oClientInfo, "AgreementID", "tdServiceLevelAgreement", "AgreementDesc=" + sDesc))
                lAgreementID = DataMethods.glGetDBValue(oClientInfo, "AgreementID", "tdServiceLevelAgreement", "AgreementDesc=" + sDesc);
            else
            {
                lAgreementID = RecordID.glGetNextRecordID(oClientInfo, "tdServiceLevelAgreement");
                string sql = "Insert Into tdServiceLevelAgreement(AgreementID,AgreementDesc) Values(" + lAgreementID.ToString() + "," + sDesc + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "ServiceLevelAgreement", lAgreementID);
            }
            return lAgreementID.ToString();
        }

        /// <summary>
        /// Strips the tdAttributeValues.Attr_ prefix to get the attribute name, reads its
        /// AttributeType, and converts the value accordingly. Types 0 and 5 are limited to lLength;
        /// 1 and 4 become integers, 2 a currency string, 3 the output of gsDate2Sql. All other
        /// types pass the value unchanged.
        /// </summary>
        private string msCreateAttribute(ClientInfo oClientInfo, string sFieldAttr, string sAttributeValue, int lLength)
        {
            string sAttribute = StringFunctions.Replace(sFieldAttr, "tdAttributeValues.Attr_", "", true);
            int lAttrType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + sAttribute.gs2Sql());

            switch (lAttrType)
            {
                case 0:
                    return StringFunctions.Left(sAttributeValue, lLength);
                case 1:
                    return DataTypeFunctions.gsCStr(DataTypeFunctions.glCInt(sAttributeValue));
                case 2:
                    return DataTypeFunctions.Str(DataTypeFunctions.gcCCur(sAttributeValue));
                case 3:
                    return DataTypeFunctions.gsCStr(DT.gsDate2Sql(sAttributeValue));
                case 4:
                    return DataTypeFunctions.gsCStr(DataTypeFunctions.glCInt(sAttributeValue));
                case 5:
                    // For type 5 the value must exist in tdAttributesLists. msCheckAttribute adds
                    // it when it is missing.
                    return this.msCheckAttribute(oClientInfo, sAttribute, sAttributeValue, lLength);
                case 6:
                case 7:
                case 8:
                default:
                    return sAttributeValue;
            }
        }

        /// <summary>
        /// Trims the value to lLength and adds it to the attribute's list when it is not yet there.
        /// Insert failures are logged and not thrown, so the line continues with the value anyway.
        /// </summary>
        private string msCheckAttribute(ClientInfo oClientInfo, string sAttribute, string sAttributeValue, int lLength)
        {
            string sValue = StringFunctions.Trim(StringFunctions.Left(sAttributeValue, lLength));
            if (!DataMethods.gbDBExists(oClientInfo, "ListValue", "tdAttributesLists", "AttributeName=" + sAttribute.gs2Sql() + "AND ListValue=" + sValue.gs2Sql()))
            {
                string sql = "Insert Into tdAttributesLists(AttributeName,ListValue) Values(" + sAttribute.gs2Sql() + "," + sValue.gs2Sql() + ")";
                try
                {

                    DataMethods2.glDBExecute(oClientInfo, sql);
                    this.gLogBaseDataCreated(oClientInfo, "Attributes", sAttribute);
                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent(ex.ToString());
                }
            }

            return sValue;
        }

        private string msCreateSalesDistrict(ClientInfo oClientInfo, string sContent)
        {
            int lSalesDistrictID;

            string sDesc = (StringFunctions.Trim(StringFunctions.Left(sContent, 50))).gs2Sql();
            if (DataMethods.gbDBExists(oClientInfo, "SalesDistrictID", "tdSalesDistricts", "SalesDistrictDesc=" + sDesc))
                lSalesDistrictID = DataMethods.glGetDBValue(oClientInfo, "SalesDistrictID", "tdSalesDistricts", "SalesDistrictDesc=" + sDesc);
            else
            {
                lSalesDistrictID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesDistricts");
                string sql = "Insert Into tdSalesDistricts(SalesDistrictID,SalesDistrictDesc) Values(" + lSalesDistrictID.ToString() + "," + sDesc + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "SalesDistricts", lSalesDistrictID);
            }
            return lSalesDistrictID.ToString();
        }

        /// <summary>
        /// Sectors are matched first by description (up to 200 characters), then by a name built
        /// from it. Only when both fail is a sector inserted under a new record ID, and that ID is
        /// logged with the name as display text.
        /// </summary>
        private string msCreateIndustrySectorID(ClientInfo oClientInfo, string sContent)
        {
            int lIndustryID;

            string sDesc = (StringFunctions.Trim(StringFunctions.Left(sContent, 200))).gs2Sql();
            string sName = (StringFunctions.Trim(StringFunctions.Left(sDesc, 50))).gs2Sql();
            if (DataMethods.gbDBExists(oClientInfo, "SectorID", "tdIndustrySectors", "SectorDesc=" + sDesc))
                lIndustryID = DataMethods.glGetDBValue(oClientInfo, "SectorID", "tdIndustrySectors", "SectorDesc=" + sDesc);
            else if (DataMethods.gbDBExists(oClientInfo, "SectorID", "tdIndustrySectors", "SectorName=" + sName))
                lIndustryID = DataMethods.glGetDBValue(oClientInfo, "SectorID", "tdIndustrySectors", "SectorName=" + sName);
            else
            {
                lIndustryID = RecordID.glGetNextRecordID(oClientInfo, "tdIndustrySectors");
                string sql = "Insert Into tdIndustrySectors(SectorID,SectorName,SectorDesc) Values(" + lIndustryID.ToString() + "," + sName + "," + sDesc + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                // Trimming single quotes leaves the bare name for the display column of the
                // base-data log.
                this.gLogBaseDataCreated(oClientInfo, "Industries", lIndustryID, sName.Trim('\''));
            }
            return lIndustryID.ToString();
        }

        /// <summary>
        /// Access flags, positions and departments use msCreateGeneral with their own tables.
        /// </summary>
        private string msCreateAccessFlag(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "AccessFlags", "tdAccessFlags", "AccessFlagName", "AccessFlagDesc");

        }

        private string msCreatePosition(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "ContactPositions", "tdContactPositions", "ContactPositionName", "ContactPositionDesc");
        }

        private string msCreateDepartment(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "ContactDepartments", "tdContactDepartments", "ContactDepartmentName", "ContactDepartmentDesc");

        }

        /// <summary>
        /// Splits the cell by semicolons, trims each keyword to 50 characters, inserts the missing
        /// ones and rejoins them. "red; blue" becomes "red;blue".
        /// </summary>
        private string msCreateKeywords(ClientInfo oClientInfo, string sContent)
        {
            string sSQL;
            string sKeyword;
            string sReturn = "";

            string[] aKeywords = StringFunctions.Split(sContent, ";");
            for (int iPos = 0; iPos <= BasicFunctions.UBound(aKeywords); iPos += 1)
            {
                sKeyword = (StringFunctions.Trim(StringFunctions.Left(aKeywords[iPos], 50)));
                if (!DataMethods.gbDBExists(oClientInfo, "KeywordText", "tdKeywords", "KeywordText=" + DT.gsStr2Sql(sKeyword)))
                {
                    sSQL = "INSERT INTO tdKeywords(KeywordText) VALUES (" + DT.gsStr2Sql(sKeyword) + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                    this.gLogBaseDataCreated(oClientInfo, "Keywords", sKeyword);
                }
                // Each keyword is appended with a leading semicolon. The separator at the front is
                // removed after the loop.
                sReturn = sReturn + ";" + sKeyword;
            }

            // With at least one keyword the leading semicolon is dropped, giving a list like
            // "red;blue".
            if (sReturn.Length > 1)
                sReturn = sReturn.Substring(1);
            return sReturn;
        }

        private string msCreateVisitGroup(ClientInfo oClientInfo, string sContent)
        {
            int lVisitGroupID;

            string sDesc = (StringFunctions.Trim(StringFunctions.Left(sContent, 50))).gs2Sql();
            if (DataMethods.gbDBExists(oClientInfo, "VisitGroupID", "tdVisitGroups", "VisitGroupDesc=" + sDesc))
                lVisitGroupID = DataMethods.glGetDBValue(oClientInfo, "VisitGroupID", "tdVisitGroups", "VisitGroupDesc=" + sDesc);
            else
            {
                lVisitGroupID = RecordID.glGetNextRecordID(oClientInfo, "tdVisitGroups");
                string sql = "Insert Into tdVisitGroups(VisitGroupID,VisitGroupDesc) Values(" + lVisitGroupID.ToString() + "," + sDesc + ")";
                DataMethods2.glDBExecute(oClientInfo, sql);
                this.gLogBaseDataCreated(oClientInfo, "VisitGroups", lVisitGroupID);
            }
            return lVisitGroupID.ToString();
        }

        private string msCreateContactGroup(ClientInfo oClientInfo, string sContent)
        {
            return this.msCreateGeneral(oClientInfo, sContent, "ContactGroups", "tdContactGroups", "ContactGroupName", "ContactGroupDesc");
        }

        /// <summary>
        /// Every dialog page is stored as the client value "Addresses" followed by the key, for
        /// example AddressesBaseCustomers, and parsed into a new document on each call.
        /// </summary>
        private XmlDocument moLoadConfig(ClientInfo oClientInfo, string sKey)
        {
            // msConvertValue calls this once per mapped cell, so each call parses the page again.
            string sXML = ClientValues.gsGetClientValue(oClientInfo, "Addresses" + sKey);

            XmlDocument oXML = new XmlDocument();
            oXML.loadXML(sXML);

            return oXML;
        }

        /// <summary>
        /// Reads cboConverID from the Start page, saves it as a user preference, and returns it as
        /// an integer. It returns 0 when the node is missing.
        /// </summary>
        private int mlConvertNumbers(ClientInfo oClientInfo)
        {
            XmlDocument oXML = this.moLoadConfig(oClientInfo, "Start");

            XmlNode oNode = oXML.selectSingleNode("//Call/Params/DlgParams/cboConverID");
            if (oNode != null)
            {
                User.gbSetUserPreference(oClientInfo, "AddressImportConverID", oNode.text, false, false);
                return DataTypeFunctions.glCInt(oNode.text);
            }
            else return 0;
        }

        /// <summary>
        /// Reads chkCheckDuplicates from the Start page and stores its text as the
        /// AddressDuplicatesChecked user preference. Without that node the method returns false,
        /// and no address matching is done.
        /// </summary>
        private bool mbCheckDuplicates(ClientInfo oClientInfo)
        {
            XmlDocument oXML = this.moLoadConfig(oClientInfo, "Start");
            XmlNode oNode;

            oNode = oXML.selectSingleNode("//Call/Params/DlgParams/chkCheckDuplicates");
            if (oNode == null)
                return false;
            else
            {
                User.gbSetUserPreference(oClientInfo, "AddressDuplicatesChecked", oNode.text, false, false);
                return !(DataTypeFunctions.gbCBool(oNode.text));
            }

        }

        /// <summary>
        /// Fills the given collection with "typecode:size:table.field" descriptors for every column
        /// of sTable, keyed by "table.field".
        /// </summary>
        private void mcolGetDatatypes(ClientInfo oClientInfo, string sTable, Collection col)
        {
            Recordset rs;

            // The condition 0=1 returns no rows but still yields the field list, so only the
            // schema is read.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, "0=1");
            foreach (Field fld in rs.Fields)
            {
                string sKey = sTable + "." + fld.Name;
                col.Add(DataTypeFunctions.gsCStr(((int)fld.Type).ToString() + ":" + fld.Size.ToString() + ":" + sKey), sKey);

            }
        }

        /// <summary>
        /// The same as the overload above, but it returns a new collection for a single table.
        /// mbGetSQLStmt uses this one.
        /// </summary>
        private Collection mcolGetDatatypes(ClientInfo oClientInfo, string sTable)
        {
            var col = new Collection();
            Recordset rs;

            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, "0=1");
            foreach (Field fld in rs.Fields)
            {
                string sKey = sTable + "." + fld.Name;
                col.Add(DataTypeFunctions.gsCStr(((int)fld.Type).ToString() + ":" + fld.Size.ToString() + ":" + sKey), sKey);
            }
            return col;
        }

        /// <summary>
        /// Collects the descriptors of all target tables into one collection. Keys differ across
        /// tables because each carries its table name.
        /// </summary>
        private Collection mcolGetDatatypes(ClientInfo oClientInfo)
        {
            Collection col = new Collection();
            this.mcolGetDatatypes(oClientInfo, "tdAddresses", col);
            this.mcolGetDatatypes(oClientInfo, "tdContacts", col);
            this.mcolGetDatatypes(oClientInfo, "tdProspects", col);
            this.mcolGetDatatypes(oClientInfo, "tdCustomers", col);
            this.mcolGetDatatypes(oClientInfo, "tdSuppliers", col);
            this.mcolGetDatatypes(oClientInfo, "tdAddressUserSettings", col);
            this.mcolGetDatatypes(oClientInfo, "tdAddressSectors", col);
            this.mcolGetDatatypes(oClientInfo, "tdContactUserSettings", col);
            this.mcolGetDatatypes(oClientInfo, "tdAttributeValues", col);
            this.mcolGetDatatypes(oClientInfo, "tdBankData", col);
            this.mcolGetDatatypes(oClientInfo, "tdBankDataS", col);
            return col;
        }
        // Replace ( ' ) with ( '' ) in String
        private string ReplaceAZ(string sValue)
        {
            // Doubles single quotes so content can sit inside an already quoted SQL literal.
            // Callers apply it once per value.
            return StringFunctions.Replace(sValue, "'", "''", true);
        }

        /// <summary>
        /// Fills empty ContactName and FormOfAddress from the standard templates of the address's
        /// title. The tokens $ContactFirstName$, $ContactLastName$, $ContactAddrTitle$ and
        /// $ContactTitle$ are replaced with Name2, Name1, the title and the title description, and
        /// one double space is collapsed.
        /// </summary>
        private bool mbReplaceAddressPlaceholders(ClientInfo oClientInfo, int lAddressID)
        {
            var sSQL = new System.Text.StringBuilder("UPDATE tdAddresses SET ContactName=");
            sSQL.Append("COALESCE(NULLIF(ContactName,''),REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(at.StdContactName,'$ContactFirstName$',");
            sSQL.Append("ISNULL(a.Name2,'')),'$ContactLastName$',ISNULL(a.Name1,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),");
            sSQL.Append("'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' ')),FormOfAddress=");
            sSQL.Append("COALESCE(NULLIF(FormOfAddress,''),REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(at.StdFormOfAddress,'$ContactFirstName$',ISNULL(a.Name2,'')),");
            sSQL.Append("'$ContactLastName$',ISNULL(a.Name1,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' '))");
            // The inner join on tdAddressTitles means an address whose title is not in that table
            // gets no update. The left join lets an unknown contact title just give an empty text.
            sSQL.Append(" FROM tdAddresses a inner join tdAddressTitles at ON a.AddrTitle=at.TitleID left join tdContactTitles ct on ct.ContactTitleName=a.AddrTitle");
            sSQL.Append(" WHERE AddressID=" + lAddressID);
            // True only when exactly one row was updated. mbInsertData does not check the result.
            return (DataMethods2.glDBExecute(oClientInfo, sSQL.ToString()) == 1);
        }

        /// <summary>
        /// The same template fill as for addresses but on tdContacts, using the contact's FirstName
        /// and LastName in place of Name2 and Name1.
        /// </summary>
        private bool mbReplaceContactsPlaceholders(ClientInfo oClientInfo, int lContactID)
        {
            var sSQL = new System.Text.StringBuilder("UPDATE tdContacts SET ContactName=");
            sSQL.Append("COALESCE(NULLIF(ContactName,''),REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(at.StdContactName,'$ContactFirstName$',");
            sSQL.Append("ISNULL(a.FirstName,'')),'$ContactLastName$',ISNULL(a.LastName,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),");
            sSQL.Append("'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' ')),FormOfAddress=");
            sSQL.Append("COALESCE(NULLIF(FormOfAddress,''),REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(at.StdFormOfAddress,'$ContactFirstName$',ISNULL(a.FirstName,'')),");
            sSQL.Append("'$ContactLastName$',ISNULL(a.LastName,'')),'$ContactAddrTitle$',ISNULL(a.AddrTitle,'')),'$ContactTitle$',ISNULL(ct.ContactTitleDesc,'')),'  ',' '))");
            sSQL.Append(" FROM tdContacts a inner join tdAddressTitles at ON a.AddrTitle=at.TitleID left join tdContactTitles ct on ct.ContactTitleName=a.AddrTitle");
            sSQL.Append(" WHERE ContactID=" + lContactID);
            return (DataMethods2.glDBExecute(oClientInfo, sSQL.ToString()) == 1);
        }

        /// <summary>
        /// Returns the AddressID for an exact AddressNumber, or whatever glGetDBValue returns when
        /// none is found; mbInsertData treats 0 as not found.
        /// </summary>
        private int mlCheckAddressExists(ClientInfo oClientInfo, string sAddressNumber)
        {
            return DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber=" + sAddressNumber.gs2Sql());
        }

        /// <summary>
        /// The overloads that take an AddressID add it to the condition only when it is positive;
        /// mbInsertData calls only the number-only versions.
        /// </summary>
        private int mlCheckCustomerExists(ClientInfo oClientInfo, string sCustomerNumber, int lAddressID)
        {
            var sWhere = "CustomerNumber=" + sCustomerNumber.gs2Sql();
            return DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", sWhere.gsClauseAnd("AddressID=" + lAddressID, (lAddressID > 0)));
        }
        private int mlCheckCustomerExists(ClientInfo oClientInfo, string sCustomerNumber)
        {
            return DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "CustomerNumber=" + sCustomerNumber.gs2Sql());
        }

        private int mlCheckSupplierExists(ClientInfo oClientInfo, string sSupplierNumber, int lAddressID)
        {
            var sWhere = "SupplierNumber=" + sSupplierNumber.gs2Sql();
            return DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers", sWhere.gsClauseAnd("AddressID=" + lAddressID, (lAddressID > 0)));
        }
        private int mlCheckSupplierExists(ClientInfo oClientInfo, string sSupplierNumber)
        {
            return DataMethods.glGetDBValue(oClientInfo, "SupplierID", "tdSuppliers", "SupplierNumber=" + sSupplierNumber.gs2Sql());
        }
        private int mlCheckProspectExists(ClientInfo oClientInfo, string sProspectNumber, int lAddressID)
        {
            var sWhere = "ProspectNumber=" + sProspectNumber.gs2Sql();
            return DataMethods.glGetDBValue(oClientInfo, "ProspectID", "tdProspects", sWhere.gsClauseAnd("AddressID=" + lAddressID, (lAddressID > 0)));
        }

        private int mlCheckProspectExists(ClientInfo oClientInfo, string sProspectNumber)
        {
            return DataMethods.glGetDBValue(oClientInfo, "ProspectID", "tdProspects", "ProspectNumber=" + sProspectNumber.gs2Sql());
        }

        /// <summary>
        /// Produces a base number for an entity. Empty input and $*$ both mean "*", which asks
        /// gsFormatBaseNumberNew for a new number. Other values are reformatted only when lOption
        /// is non-zero and otherwise returned as they are.
        /// </summary>
        private string msFormatBaseNumber(ClientInfo oClientInfo, string sEntity, string sValue, int lOption)
        {
            // $*$ is accepted because it is the literal the templates carry for an auto-number
            // field.
            if (string.IsNullOrEmpty(sValue) || sValue == "$*$")
                sValue = "*";
            string sNumber = sValue;
            if ((lOption != 0) || (sValue == "*"))
            {
                sNumber = dorrador.Sys.Main.BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sValue, sEntity, lOption);
                // An empty result for an explicit value falls back to the value itself. For "*"
                // there is no fallback, so a known entity throws and the line fails in
                // mbInsertData's catch.
                if (string.IsNullOrEmpty(sNumber))
                {
                    if (sValue == "*")
                    {
                        switch (sEntity)
                        {
                            case "Addresses": throw new Exception("Adressnummer kann nicht korrekt formatiert werden");
                            case "Prospects": throw new Exception("Prospektnummer kann nicht korrekt formatiert werden");
                            case "Customers": throw new Exception("Kundennummer kann nicht korrekt formatiert werden");
                            case "Suppliers": throw new Exception("Lieferantennummer kann nicht korrekt formatiert werden");
                        }
                    }
                    // Reached for an explicit value whose formatting failed, and for "*" when the
                    // entity is not one of the four listed.
                    sNumber = sValue;
                }
            }
            return sNumber;
        }

        /// <summary>
        /// Set once by gbImport before any template is built. It ends up in FromImport values,
        /// base-data log rows and protocol entries.
        /// </summary>
        public int lImportID = 0;
        /// <summary>
        /// Written to tdBaseImports; taken from txtImportName or, failing that, the description.
        /// </summary>
        public string sImportName = "";
        public string sImportDesc = "";

        /// <summary>
        /// Signature of the find-or-create helpers. They receive the cell with single quotes
        /// already doubled and return the text that replaces the placeholder.
        /// </summary>
        private delegate string msCreate(ClientInfo oClientInfo, string sContent);
        /// <summary>
        /// Extended creator signature that also receives a property bag; used for price groups and
        /// their currency fallbacks.
        /// </summary>
        private delegate string msCreateExtended(ClientInfo oClientInfo, string sContent, DynamicObject oParam);
    }

}
