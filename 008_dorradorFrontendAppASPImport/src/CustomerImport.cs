/*
 * Imports customers from a delimited source file into tdAddresses and tdCustomers, driven by
 * dialog settings kept as XML in client values under keys that begin with Customers. gbImport
 * loads the data-source settings, opens the file and hands it to mbRunImport. mbRunImport reads
 * column types from the database schema and has mbGetSQLStmt turn the BaseCustomers dialog into
 * field lists, fixed values and $…$ placeholders that stand for source columns. mbInsertData then
 * fills those placeholders from each source line, resolving lookup fields through other stored
 * settings or by creating customer groups and address titles, and inserts one address plus one
 * linked customer per line. gbSaveTemplate writes the same settings to an XML template file, and
 * gbLoadTemplate loads such a file back into the client values.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using System.Web;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.ASPImport
{
    /// <summary>
    /// Has no fields; the methods share state only through client values and the ref parameters
    /// passed from one private method to the next.
    /// </summary>
    public class CustomerImport
    {
        /// <summary>
        /// Returns the result of mbRunImport, or false when opening or reading the source throws;
        /// the exception text goes to the system event log instead of to the caller.
        /// </summary>
        public bool gbImport(ClientInfo oClientInfo)
        {
            bool bOK = false;

            // Updates tdAddresses with the clauses FromImport=0 and FromImport=-1 before any line
            // is read; each address inserted by this import is written with FromImport -1 (see
            // mbGetSQLStmt).
            DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "FromImport=0", "FromImport=-1");

            // The GetDataSource settings tell ImportFile where the source is and how lines are
            // split; the same document goes to the stream opener, the line reader and the file
            // cleanup.
            XmlDocument oXMLDoc = moLoadConfig(oClientInfo, "GetDataSource");

            try
            {
                FileReader oTextStream = ImportFile.goGetTextStream(oClientInfo, oXMLDoc);

                bOK = mbRunImport(oClientInfo, oTextStream, oXMLDoc);

                oTextStream.Close();
            }
            catch (Exception e)
            {
                oClientInfo.LogSysEvent(e.ToString());
            }

            // Sits after the try block, so the source files are removed whether the import
            // succeeded or threw.
            ImportFile.mDeleteSourceFiles(oClientInfo, oXMLDoc);

            return bOK;
        }

        /// <summary>
        /// Writes the current GetDataSource and BaseCustomers settings into one XML template under
        /// the application's Template\Import\customers folder; returns false and writes nothing
        /// when sFile resolves outside that folder.
        /// </summary>
        public bool gbSaveTemplate(ClientInfo oClientInfo, string sFile)
        {
            var sConfig = "";
            var oXML = new XmlDocument();
            XmlNode oCall = null;
            XmlNode oChild = null;
            XmlNode oChildsParent = null;
            int PackID = 0;
            bool bAspEx1 = false;
            bool bAspEx2 = false;

            // With the ASP1 edition the package of the current database is read from the global
            // tsDatabases table; packages 1 to 4 store templates in a subfolder named after the
            // database, while any other package, or no ASP1 edition, uses the shared folder.
            if (Editions.gbCheckAppEditions(oClientInfo, "ASP1") == true)
                PackID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsDatabases",
                    "DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)), 0,
                    PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            switch (PackID)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    bAspEx1 = true;
                    break;
                default:
                    break;
            }

            if (Editions.gbCheckAppEditions(oClientInfo, "ASP2") == true)
            {
                bAspEx2 = true;
            }
            sConfig = "<Customers>";

            // Get data source configuration
            XmlDocument oGetDataSrc = moLoadConfig(oClientInfo, "GetDataSource");

            oCall = oGetDataSrc.selectSingleNode("//Call");
            oChildsParent = oCall.selectSingleNode("Params/DlgParams");

            // Removing txtSource and cboTemplates from the copied settings keeps the chosen source
            // file and template selection out of the saved template.
            oChild = oChildsParent.selectSingleNode("txtSource");
            oChildsParent.removeChild(oChild);
            oChild = oChildsParent.selectSingleNode("cboTemplates");
            oChildsParent.removeChild(oChild);

            sConfig += "<GetDataSource>";
            sConfig += oCall.xml;
            sConfig += "</GetDataSource>";

            // The BaseCustomers section is optional: without a Call node in those settings the
            // template holds only GetDataSource.
            oGetDataSrc = moLoadConfig(oClientInfo, "BaseCustomers");
            oCall = oGetDataSrc.selectSingleNode("//Call");
            if (oCall != null)
            {
                sConfig += "<BaseCustomers>";
                sConfig += oCall.xml;
                sConfig += "</BaseCustomers>";
            }

            sConfig += "</Customers>";
            oXML.loadXML(sConfig);
            // InStr returns 0 when no dot is found, so MyTemplate becomes MyTemplate.xml while
            // list.txt keeps its own extension.
            if (StringFunctions.InStr(1, sFile, ".", true) == 0)
                sFile = sFile + ".xml";

            string sTemplateFolder;
            if (bAspEx1)
                sTemplateFolder = oClientInfo.sAppPath + "\\Template\\Import\\customers\\" + oClientInfo.oClientProperties.get_sCurrentDatabase(true) + "\\";
            else sTemplateFolder = oClientInfo.sAppPath + "\\Template\\Import\\customers\\";
            sFile = sTemplateFolder + sFile;

            // sFile comes from the caller and may hold relative segments such as ..; mbIsInFolder
            // resolves them before anything is written.
            if (!mbIsInFolder(sTemplateFolder, sFile))
                return false;

            oXML.save(sFile, true);

            return true;
        }

        /// <summary>
        /// Resolves both paths and tests the prefix case-insensitively. Example: folder
        /// C:\App\Template\Import\customers\ and file ..\..\x.xml under it resolve to
        /// C:\App\Template\x.xml, which does not start with the folder, so false.
        /// </summary>
        private static bool mbIsInFolder(string sFolder, string sFile)
        {
            string sFullFolder = System.IO.Path.GetFullPath(sFolder);
            // Ending the folder with a separator keeps a sibling folder such as customersOld from
            // passing the prefix test for customers.
            if (!sFullFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                sFullFolder += System.IO.Path.DirectorySeparatorChar;
            string sFullFile = System.IO.Path.GetFullPath(sFile);
            return sFullFile.StartsWith(sFullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty name returns true and changes nothing. Otherwise sFile is a virtual path mapped
        /// to disk, and each child of Customers, e.g. GetDataSource or BaseCustomers, has its Call
        /// XML stored under Customers plus the child's name, the same key moLoadConfig reads, so a
        /// file written by gbSaveTemplate loads back into the settings it came from.
        /// </summary>
        public bool gbLoadTemplate(ClientInfo oClientInfo, string sFile, HttpServerUtility oServer)
        {
            if (sFile.bIsNullOrEmpty())
                return true;

            sFile = oServer.MapPath(sFile);

            var oXML = new XmlDocument();
            oXML.load(sFile);
            XmlNode oCustomers = oXML.selectSingleNode("//Customers");
            foreach (XmlNode oFunction in oCustomers.childNodes())
            {
                XmlNode oCall = oFunction.selectSingleNode("Call");
                ClientValues.gbClearClientValue(oClientInfo, "Customers" + oFunction.nodeName);
                ClientValues.gbSetClientValue(oClientInfo, "Customers" + oFunction.nodeName, oCall.xml);
            }

            return true;
        }

        /// <summary>
        /// Always returns true. The address lists are built before the customer lists; both passes
        /// share colTypes and the BaseCustomers settings.
        /// </summary>
        private bool mbRunImport(ClientInfo oClientInfo, FileReader oTextStream, XmlDocument oXML)
        {
            string sReplaceAddr = "";
            string sFieldsAddr = "";
            string sValuesAddr = "";
            string sFieldsCust = "";
            string sValuesCust = "";
            string sReplaceCust = "";

            string sTable;

            // Column types for both tables come from the schema, keyed table.column, and later
            // decide quoting, truncation and number handling.
            Collection colTypes = mcolGetDatatypes(oClientInfo);
            XmlDocument oXMLCustomers = moLoadConfig(oClientInfo, "BaseCustomers");

            // get the fieldnames and source fields

            sTable = "tdAddresses";
            string sTypesAddr = "";
            var colSpecialFieldsAddr = new Collection();
            mbGetSQLStmt(ref oClientInfo, sTable, ref colTypes, ref colSpecialFieldsAddr, ref oXMLCustomers,
                ref sFieldsAddr, ref sValuesAddr, ref sReplaceAddr, ref sTypesAddr);

            // sTable still holds tdCustomers when it is passed to mbInsertData below.
            sTable = "tdCustomers";
            string sTypesCust = "";
            var oColSpecialFieldsCust = new Collection();
            mbGetSQLStmt(ref oClientInfo, sTable, ref colTypes, ref oColSpecialFieldsCust, ref oXMLCustomers,
                ref sFieldsCust, ref sValuesCust, ref sReplaceCust, ref sTypesCust);

            // now insert data...

            mbInsertData(ref oClientInfo, ref oTextStream, sTable, ref colTypes, ref colSpecialFieldsAddr,
                ref oColSpecialFieldsCust, ref oXMLCustomers, ref oXML, sFieldsAddr, sFieldsCust, sValuesAddr, sValuesCust, sReplaceAddr,
                sReplaceCust, sTypesAddr, sTypesCust);

            return true;
        }

        /// <summary>
        /// Scans the BaseCustomers dialog for one table and appends to the ref strings: sFields and
        /// sValues form the column and value lists of the insert, sReplace lists the placeholders
        /// comma-separated, sTypes their type:size entries semicolon-separated, and
        /// colSpecialFields maps a bare column name to its placeholder.
        /// </summary>
        private bool mbGetSQLStmt(ref ClientInfo oClientInfo, string sTable, ref Collection colTypes,
            ref Collection colSpecialFields, ref XmlDocument oXMLCustomers, ref string sFields, ref string sValues,
            ref string sReplace, ref string sTypes)
        {
            string[] aSource;
            XmlNode oChild;
            string sContent;
            string sFieldName;


            switch (sTable)
            {
                // Only the address insert starts with a seeded column, FromImport -1; the customer
                // strings arrive empty from mbRunImport.
                case "tdAddresses":
                    sFields = "tdAddresses.FromImport";
                    sValues = "-1";
                    sTypes = "";
                    break;
            }

            // here we go through all settings ... and construct out of this settings the sql-statements

            XmlNode oChilds = oXMLCustomers.selectSingleNode("//Call/Params/DlgParams");
            foreach (XmlNode oItem in oChilds.childNodes())
            {
                sContent = "";
                sFieldName = "";

                // Only cbo_ nodes map a column; the node of the same name plus Combo holds a fixed
                // value and is read further down, not mapped itself.
                if (StringFunctions.Left(oItem.nodeName, 4) == "cbo_" &&
                    StringFunctions.Right(oItem.nodeName, 5) != "Combo")
                {
                    // Strips the cbo_ prefix, e.g. cbo_tdCustomers.CustomerGroup gives
                    // tdCustomers.CustomerGroup; the prefix test then keeps only fields of the
                    // table being built, ignoring case.
                    sFieldName = StringFunctions.Right(oItem.nodeName, StringFunctions.Len(oItem.nodeName) - 4);
                    if (StringFunctions.UCase(StringFunctions.Left(sFieldName, StringFunctions.Len(sTable))) ==
                        StringFunctions.UCase(sTable))
                    {
                        sContent = oItem.text;
                        // An empty mapping means no source column: the field takes a fixed value
                        // from the sibling Combo node or, failing that, from the txt…Text node,
                        // and it stays out of sReplace.
                        if (sContent.bIsNullOrEmpty())
                        {
                            oChild = oChilds.selectSingleNode(oItem.nodeName + "Combo");
                            if (oChild != null) sContent = oChild.text;
                            else
                            {
                                oChild = oChilds.selectSingleNode("txt" + oItem.nodeName + "Text");
                                if (oChild != null)
                                    sContent = oChild.text;
                            }
                        } // we found something in combo
                        else
                        {
                            // A filled mapping is a source column number that gets wrapped in a
                            // placeholder. Lookup fields get a two-digit code and a dash, e.g.
                            // CustomerGroup mapped to column 5 becomes $02-5$; other fields become
                            // $5$.
                            aSource = StringFunctions.Split(sFieldName, ".");
                            switch (aSource[1])
                            {
                                case "Taxation":
                                    sContent = "$03-" + sContent + "$";
                                    break;
                                case "Language":
                                    sContent = "$09-" + sContent + "$";
                                    break;
                                case "PriceType":
                                    sContent = "$06-" + sContent + "$";
                                    break;
                                case "AddrTitel":
                                    sContent = "$08-" + sContent + "$";
                                    break;
                                case "CurrencyUnit":
                                    sContent = "$01-" + sContent + "$";
                                    break;
                                case "CustomerGroup":
                                    sContent = "$02-" + sContent + "$";
                                    break;
                                case "PriceListID":
                                    sContent = "$04-" + sContent + "$";
                                    break;
                                case "DiscountListID":
                                    sContent = "$05-" + sContent + "$";
                                    break;
                                case "PaymentConditions":
                                    sContent = "$07-" + sContent + "$";
                                    break;
                                default:
                                    sContent = "$" + sContent + "$";
                                    break;
                            }
                            // The placeholder is stored under the bare column name, so
                            // mbInsertData can tell which lookup a placeholder belongs to.
                            colSpecialFields.Add(sContent, aSource[1]);
                            if (sReplace.bIsNotNullOrEmpty()) sReplace = sReplace + ",";
                            sReplace = sReplace + sContent;
                        } // we found some special content
                    } // its the right field
                } // this is a combo


                // Nodes of the other table, or with nothing configured, leave sContent empty and
                // add nothing.
                if (sContent.bIsNotNullOrEmpty())
                {
                    aSource = StringFunctions.Split(sFieldName, ".");
                    if (sFields.bIsNotNullOrEmpty()) sFields = sFields + ",";
                    if (sValues.bIsNotNullOrEmpty()) sValues = sValues + ",";

                    sFields = sFields + sFieldName;
                    // sTypes grows only for placeholder values, so its nth entry belongs to the
                    // nth entry of sReplace; mbInsertData reads both lists at the same index.
                    if (StringFunctions.Left(sContent, 1) == "$")
                    {
                        if (sTypes.bIsNotNullOrEmpty()) sTypes = sTypes + ";";
                        sTypes = sTypes + Convert.ToString(colTypes.get_Item(sTable + "." + aSource[1]));
                    }

                    var aTypes =
                        StringFunctions.Split(Convert.ToString(colTypes.get_Item(sTable + "." + aSource[1])), ":");

                    // For string columns the value, placeholder included, goes through gsStr2Sql,
                    // so the statement holds e.g. '$02-5$' and mbInsertData can look for the
                    // placeholder inside quotes; other types are added unquoted.
                    switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(aTypes[0]))
                    {
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                            sContent = DataTools.gsStr2Sql(sContent);
                            break;

                        default:
                            break;
                    }

                    // Placeholders land in sValues in the same order as in sReplace, which lets
                    // mbInsertData fill them one after another.
                    sValues = sValues + sContent;

                }
            }

            return true;
        }

        /// <summary>
        /// Reads the source line by line and, for each line, builds one address insert and one
        /// customer insert from the prepared lists, replaces every placeholder with that line's
        /// converted value and runs both statements in a transaction.
        /// </summary>
        private bool mbInsertData(ref ClientInfo oClientInfo, ref FileReader oTextStream, string sTable, ref Collection colTypes,
             ref Collection colSpecialFieldsAddr, ref Collection colSpecialFieldsCust,
                ref XmlDocument oXMLCustomers, ref XmlDocument oXML, string sFieldsAddr, string sFieldsCust, string sValuesAddr, string sValuesCust,
                string sReplaceAddr, string sReplaceCust, string sTypesAddr, string sTypesCust)
        {

            string[] aReplaceAddress = StringFunctions.Split(sReplaceAddr, ",");
            string[] aTypesAddress = StringFunctions.Split(sTypesAddr, ";");
            string[] aReplaceCustomer = StringFunctions.Split(sReplaceCust, ",");
            string[] aTypesCustomer = StringFunctions.Split(sTypesCust, ";");


            string[] aLine = null;
            // When gbGetFirstLine is true, one line is read here and its array is overwritten by
            // the first read inside the loop, so that line is never inserted.
            if (ImportFile.gbGetFirstLine(ref oClientInfo, ref oXML))
                aLine = ImportFile.gasGetLineArray(ref oClientInfo, ref oXML, ref oTextStream);

            var bReady = false;
            int iAddressID;
            string sSQlAddr;
            int iCustomerID;
            string sSQLCust;
            string sFieldsAddrFull;
            string sValuesAddrFull;
            string sFieldsCustFull;
            string sValuesCustFull;
            string sAddressNumber;
            string sContent = "";

            // The number conversion chosen in the Start settings; 0 leaves customer numbers as
            // they are in the source.
            var iConv = mlConvertNumbers(oClientInfo);

            // Creation date and user are added once before the loop, so every row of one run gets
            // the same timestamp.
            sFieldsAddrFull = sFieldsAddr + ",CreationDate";
            sValuesAddrFull = sValuesAddr + "," + DataTools.gsDateTime2Sql(DateTime.Now);
            sFieldsAddrFull = sFieldsAddrFull + ",CreationUser";
            sValuesAddrFull = sValuesAddrFull + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);

            sFieldsCustFull = sFieldsCust + ",CreationDate";
            sValuesCustFull = sValuesCust + "," + DataTools.gsDateTime2Sql(DateTime.Now);
            sFieldsCustFull = sFieldsCustFull + ",CreationUser";
            sValuesCustFull = sValuesCustFull + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);

            try
            {
                // bReady is set only in the outer catch, so the loop ends when anything in it
                // throws or when an empty line array returns false.
                while (!bReady)
                {
                    aLine = ImportFile.gasGetLineArray(ref oClientInfo, ref oXML, ref oTextStream);

                    // IDs are taken before the line is checked, and the customer row points to the
                    // new address through AddressID.
                    iAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");

                    sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses");
                    // The statements still contain the placeholders here; the loops below replace
                    // them with this line's values.
                    sSQlAddr = "INSERT tdAddresses(" + sFieldsAddrFull + ",AddressID,AddressNumber) VALUES(" + sValuesAddrFull + "," +
                               iAddressID + "," +
                               Extensions.gs2Sql(sAddressNumber) + ")";
                    iCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                    sSQLCust = "INSERT tdCustomers(" + sFieldsCustFull + ",AddressID,CustomerID) VALUES(" + sValuesCustFull +
                               "," + iAddressID +
                               "," + iCustomerID + ")";

                    int iI;
                    for (iI = 0; iI <= BasicFunctions.UBound(aLine); iI++)
                        aLine[iI] = StringFunctions.Trim(aLine[iI]);
                    // An empty line array ends the import with false; rows committed earlier stay
                    // in the database.
                    if (BasicFunctions.UBound(aLine) == -1)

                        return false;

                    // Parses the column number out of the placeholder with 1-based Mid. For $02-5$
                    // (length 6), Mid from 4 for 2 characters gives -5; for $5$, Mid from 2 for 1
                    // character gives 5.
                    for (int iCount = 0; iCount <= BasicFunctions.UBound(aReplaceAddress); iCount++)
                    {
                        var bReplaceValueDone = false;

                        string[] aType;
                        if (StringFunctions.InStr(1, aReplaceAddress[iCount], "-", true) > 0)
                            iI = DataTypeFunctions.glCInt(StringFunctions.Mid(aReplaceAddress[iCount], 4,
                                StringFunctions.Len(aReplaceAddress[iCount]) - 4));
                        else
                            iI = DataTypeFunctions.glCInt(StringFunctions.Mid(aReplaceAddress[iCount], 2,
                                StringFunctions.Len(aReplaceAddress[iCount]) - 2));
                        // Abs turns the -5 from a coded placeholder into 5; the number is used
                        // directly as the index into the trimmed line array.
                        iI = Math.Abs(iI);

                        string sSrc = "";

                        // First check my specials

                        try
                        {
                            sSrc = "";
                            // A missing key makes get_Item throw; the empty catch leaves sSrc
                            // empty, so no placeholder matches this lookup.
                            sSrc = DataTypeFunctions.gsCStr(colSpecialFieldsAddr.get_Item("AddrTitle"));
                        }
                        catch
                        {
                        }

                        if (sSrc == aReplaceAddress[iCount])
                        {
                            bReplaceValueDone = true;
                            // An empty cell replaces the quoted placeholder with NULL; otherwise
                            // msCreateAddrTitle makes sure the title exists and its ID replaces
                            // the placeholder inside its quotes.
                            if (Extensions.bIsNullOrEmpty(DataTypeFunctions.gsCStr(aLine[iI])))
                            {
                                sSQlAddr = StringFunctions.ReplaceFirst(sSQlAddr,
                                    "'" + aReplaceAddress[iCount] + "'", "NULL", true);
                            }
                            else
                                sSQlAddr = StringFunctions.ReplaceFirst(sSQlAddr, aReplaceAddress[iCount],
                                    msCreateAddrTitle(oClientInfo,
                                        StringFunctions.Replace(DataTypeFunctions.gsCStr(aLine[iI]), "'", "''", true)), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = DataTypeFunctions.gsCStr(colSpecialFieldsAddr.get_Item("Language"));
                        }
                        catch
                        {
                        }

                        if (sSrc == aReplaceAddress[iCount])
                        {
                            bReplaceValueDone = true;
                            // Language cells are translated through the Language settings by
                            // msConvertValue; a value found there replaces the placeholder,
                            // otherwise it becomes an empty string.
                            sSQlAddr = StringFunctions.ReplaceFirst(sSQlAddr, aReplaceAddress[iCount],
                                msConvertValue(oClientInfo,
                                    StringFunctions.Replace(DataTypeFunctions.gsCStr(aLine[iI]), "'", "''", true), "Language"), true);
                        }

                        // now normal datafields

                        if (!bReplaceValueDone)
                        {
                            // aTypesAddress is read at the same index as aReplaceAddress; the
                            // first part is the type code and the second the column size.
                            aType = StringFunctions.Split(aTypesAddress[iCount], ":");
                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(aType[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    // Text is cut to the column size, e.g. a 40-character cell for
                                    // a 30-character column keeps its first 30 characters.
                                    sContent = StringFunctions.Left(DataTypeFunctions.gsCStr(aLine[iI]), DataTypeFunctions.glCInt(aType[1]));
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                                    sContent = DataTypeFunctions.glCInt(aLine[iI]).ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:

                                    sContent = aLine[iI];
                                    if (DataTypeFunctions.IsNumeric(sContent))
                                    {
                                        // Numeric text is rewritten through Str, and non-numeric
                                        // text becomes 0, so the unquoted value in the statement
                                        // stays a number.
                                        sContent = DataTypeFunctions
                                            .Str(Convert.ToDecimal(sContent)); // ensure proper numeric format
                                    }
                                    else
                                        sContent = "0";
                                    break;
                                default:
                                    // Other column types are only logged; the replacement below
                                    // still runs with sContent as it stands.
                                    oClientInfo.LogSysEvent("Can't convert field " + iI + " content " + aLine[iI] + " in " +
                                               sSQlAddr);
                                    break;
                            }
                            // ReplaceFirst fills only the first remaining occurrence, so two
                            // fields mapped to the same column, which share one placeholder, are
                            // filled one after the other in list order.
                            sSQlAddr = StringFunctions.ReplaceFirst(sSQlAddr, aReplaceAddress[iCount],
                                StringFunctions.Replace(sContent, "'", "''", true), true);
                        } //bReplaceValueDone
                    }


                    // now for tdCustomers
                    for (int iCount = 0; iCount <= BasicFunctions.UBound(aReplaceCustomer); iCount++)
                    {
                        // Customer placeholders are parsed as above; lookup fields are matched
                        // against their stored placeholders and translated through the settings
                        // named Currency, Tax, PriceList, DiscountList, PriceType and Payment.
                        var bReplaceValueDone = false;
                        string[] aType;
                        if (StringFunctions.InStr(1, aReplaceCustomer[iCount], "-", true) > 0)
                            iI = DataTypeFunctions.glCInt(StringFunctions.Mid(aReplaceCustomer[iCount], 4,
                                StringFunctions.Len(aReplaceCustomer[iCount]) - 4));
                        else
                            iI = DataTypeFunctions.glCInt(StringFunctions.Mid(aReplaceCustomer[iCount], 2,
                                StringFunctions.Len(aReplaceCustomer[iCount]) - 2));

                        iI = Math.Abs(iI);

                        string sSrc = "";
                        // First check my specials

                        try
                        {
                            sSrc = "";
                            sSrc = DataTypeFunctions.gsCStr(colSpecialFieldsCust.get_Item("CurrencyUnit"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                msConvertValue(oClientInfo,
                                    StringFunctions.Replace(DataTypeFunctions.gsCStr(aLine[iI]), "'", "''", true), "Currency"), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = DataTypeFunctions.gsCStr(colSpecialFieldsCust.get_Item("CustomerGroup"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            // An empty cell replaces the placeholder with NULL; otherwise
                            // msCreateCustomerGroup finds or creates the group and its name, with
                            // quotes doubled, is used.
                            if (Extensions.bIsNullOrEmpty(DataTypeFunctions.gsCStr(aLine[iI])))
                            {
                                sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount], "NULL", true);
                            }
                            else
                                sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                    StringFunctions.Replace(msCreateCustomerGroup(oClientInfo, DataTypeFunctions.gsCStr(aLine[iI])), "'", "''", true), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = DataTypeFunctions.gsCStr(colSpecialFieldsCust.get_Item("Taxation"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                msConvertValue(oClientInfo, DataTypeFunctions.gsCStr(aLine[iI]), "Tax"), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = DataTypeFunctions.gsCStr(colSpecialFieldsCust.get_Item("PriceListID"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                msConvertValue(oClientInfo, DataTypeFunctions.gsCStr(aLine[iI]), "PriceList"), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = Convert.ToString(colSpecialFieldsCust.get_Item("DiscountListID"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                msConvertValue(oClientInfo, DataTypeFunctions.gsCStr(aLine[iI]), "DiscountList"), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = Convert.ToString(colSpecialFieldsCust.get_Item("PriceType"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                msConvertValue(oClientInfo, DataTypeFunctions.gsCStr(aLine[iI]), "PriceType"), true);
                        }

                        try
                        {
                            sSrc = "";
                            sSrc = Convert.ToString(colSpecialFieldsCust.get_Item("PaymentConditions"));
                        }
                        catch
                        {
                        }
                        if (sSrc == aReplaceCustomer[iCount])
                        {
                            bReplaceValueDone = true;
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                msConvertValue(oClientInfo, DataTypeFunctions.gsCStr(aLine[iI]), "Payment"), true);
                        }


                        // now normal datafields

                        if (!bReplaceValueDone)
                        {
                            aType = StringFunctions.Split(aTypesCustomer[iCount], ":");
                            switch ((DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(aType[0]))
                            {
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                    // Only the first placeholder of the customer list is converted
                                    // as a number, so this relies on the number field being the
                                    // first mapped customer field in the dialog settings.
                                    if (iCount == 0)
                                    {
                                        // this is the number field, so we can automatic convert this
                                        if (iConv != 0)
                                        {
                                            // If the conversion gives an empty result, the
                                            // original cell value is kept.
                                            var sSave = aLine[iI];
                                            aLine[iI] = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo,
                                                DataTypeFunctions.gsCStr(aLine[iI]), "Customers", iConv);
                                            if (Extensions.bIsNullOrEmpty(aLine[iI]))
                                                aLine[iI] = sSave;
                                        }
                                    }
                                    sContent = StringFunctions.Left(DataTypeFunctions.gsCStr(aLine[iI]), DataTypeFunctions.glCInt(aType[1]));
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                                    sContent = DataTypeFunctions.glCInt(aLine[iI]).ToString();
                                    break;
                                case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                    sContent = aLine[iI];
                                    if (DataTypeFunctions.IsNumeric(sContent))
                                    {
                                        sContent = DataTypeFunctions
                                            .Str(Convert.ToDecimal(sContent)); // ensure proper numeric format
                                    }
                                    else
                                        sContent = "0";
                                    break;
                                default:
                                    oClientInfo.LogSysEvent("Can't convert field " + iI + " content " + aLine[iI] + " in " +
                                               sSQLCust);
                                    break;
                            }
                            sSQLCust = StringFunctions.ReplaceFirst(sSQLCust, aReplaceCustomer[iCount],
                                StringFunctions.Replace(sContent, "'", "''", true), true);
                        } //bReplaceValueDone
                    }
                    // Now insert.....

                    try
                    {
                        // Each line's two inserts share one transaction, and a failing statement
                        // rolls it back.
                        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                        DataMethods2.glDBExecute(oClientInfo, sSQlAddr);
                    }
                    catch
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    }

                    try
                    {
                        DataMethods2.glDBExecute(oClientInfo, sSQLCust);
                    }
                    catch
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    }

                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                }
            }
            catch
            {
                // Any exception from reading, converting or inserting lands here and ends the
                // import; the method still returns true.
                bReady = true;
            }
            return true;
        }

        /// <summary>
        /// Looks up sContent in the settings named by sKey: a node whose name starts with txt and
        /// whose trimmed text equals the trimmed cell gives the paired cboSource_ node, whose text
        /// is returned. No match returns an empty string.
        /// </summary>
        private string msConvertValue(ClientInfo oClientInfo, string sContent, string sKey)
        {
            XmlDocument oConfig = moLoadConfig(oClientInfo, sKey);
            foreach (XmlNode oItem in oConfig.selectSingleNode("//Call/Params/DlgParams").childNodes())
            {
                if (StringFunctions.Trim(oItem.text) == StringFunctions.Trim(sContent) &&
                    StringFunctions.UCase(StringFunctions.Left(oItem.nodeName, 3)) == "TXT")
                {
                    // Mid from 11 drops the first ten characters of the node name, so a node named
                    // txtSource_12 pairs with cboSource_12.
                    string sSearchNode = "cboSource_" + StringFunctions.Mid(oItem.nodeName, 11);
                    XmlNode oChild = oConfig.selectSingleNode("//Call/Params/DlgParams/" + sSearchNode);
                    return oChild.text;
                } // we found it
            }
            return "";
        }

        /// <summary>
        /// Returns a customer group name for a description: first an existing group with that
        /// description, then a group whose name equals the first ten characters trimmed, and
        /// otherwise a new group with that name and the first 50 characters as description.
        /// Example: Wholesale Partners North gives the name Wholesale.
        /// </summary>
        private string msCreateCustomerGroup(ClientInfo oClientInfo, string sContent)
        {
            string sSQL;

            // First of all we try to find a customer group with same description.

            string sDBValue = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupName", "tdCustomerGroups", "CustomerGroupDesc=" + DataTools.gsStr2Sql(sContent), "",
                PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if(sDBValue.bIsNullOrEmpty())
            {
                // Now we propose a name...

                sDBValue = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupName", "tdCustomerGroups", "CustomerGroupName=" + DataTools.gsStr2Sql(StringFunctions.Trim(StringFunctions.Left(sContent, 10))), "",
                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (sDBValue.bIsNullOrEmpty())
                {
                    sDBValue = StringFunctions.Trim(StringFunctions.Left(sContent, 10));
                    // A blank cell trims to an empty name, so nothing is inserted and an empty
                    // string is returned.
                    if (sDBValue.bIsNotNullOrEmpty())
                    {
                        sSQL = "INSERT INTO tdCustomerGroups(CustomerGroupName,CustomerGroupDesc) VALUES($1,$2)";
                        sSQL = StringFunctions.Replace(sSQL, "$1", DataTools.gsStr2Sql(sDBValue), true);
                        sSQL = StringFunctions.Replace(sSQL, "$2", DataTools.gsStr2Sql(StringFunctions.Left(sContent, 50)), true);
                        DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            return sDBValue;
        }

        /// <summary>
        /// Uses the first ten characters of the cell, trimmed, as TitleID, inserting it into
        /// tdAddressTitles when it is not there yet, and returns it for the address insert.
        /// </summary>
        private string msCreateAddrTitle(ClientInfo oClientInfo, string sContent)
        {
            string sSQL;

            string sDBValue = StringFunctions.Trim(StringFunctions.Left(sContent, 10));
            if (!DataMethods.gbDBExists(oClientInfo, "TitleID", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(sDBValue), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                sSQL = "Insert Into tdAddressTitles(TitleID) Values(" + DataTools.gsStr2Sql(sDBValue) + ")";
                DataMethods2.glDBExecute(oClientInfo, sSQL);
            }

            return sDBValue;
        }

        /// <summary>
        /// Reads the XML stored under Customers plus sKey, e.g. CustomersBaseCustomers, the keys
        /// gbLoadTemplate writes; a missing value falls back to an empty string, which is passed to
        /// loadXML.
        /// </summary>
        private XmlDocument moLoadConfig(ClientInfo oClientInfo, string sKey)
        {
            string sXML = ClientValues.gsGetClientValue(oClientInfo, "Customers" + sKey, "");
            var oDoc = new XmlDocument();
            oDoc.loadXML(sXML);
            return oDoc;
        }

        /// <summary>
        /// Returns the number in the Start settings' cboConverID node, or 0 when that node is
        /// absent, which mbInsertData treats as no conversion.
        /// </summary>
        private int mlConvertNumbers(ClientInfo oClientInfo)
        {
            XmlDocument oConfig = moLoadConfig(oClientInfo, "Start");
            XmlNode oItem = oConfig.selectSingleNode("//Call/Params/DlgParams/cboConverID");
            if (oItem != null)
                return DataTypeFunctions.glCInt(oItem.text);
            return 0;
        }

        /// <summary>
        /// Maps table.column to its type code and size for tdCustomers and tdAddresses, e.g.
        /// type:size for tdCustomers.Name; address entries also carry the key as a third part,
        /// which callers ignore since they read only the first two parts.
        /// </summary>
        private Collection mcolGetDatatypes(ClientInfo oClientInfo)
        {
            var colDataTypes = new Collection();
            Recordset rsData;
            string sTable = "tdCustomers";

            // The condition 0=1 matches no rows, so the recordset serves only for its column
            // metadata.
            rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, "0=1", "", "",
                PublicEnums.wfEnumDataSources.wfDataSourceClient);
            foreach (Field oField in rsData.Fields)
                colDataTypes.Add(DataTypeFunctions.gsCStr(((int)oField.Type).ToString() + ":" + oField.Size.ToString()),
                    sTable + "." + oField.Name);

            sTable = "tdAddresses";
            rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, "0=1", "", "",
                PublicEnums.wfEnumDataSources.wfDataSourceClient);
            foreach (Field oField in rsData.Fields)
                colDataTypes.Add(DataTypeFunctions.gsCStr(((int)oField.Type).ToString() + ":" + oField.Size.ToString() + ":" +
                                                          sTable + "." + oField.Name),
                    sTable + "." + oField.Name);

            return colDataTypes;
        }
    }
}
