/*
 * Builds the column and value parts of SQL INSERT and UPDATE statements from XML value documents,
 * checked against a field definition template. bInit loads the template through
 * moGetTableDefTemplate, which can merge extra fragments from tsXmlTemplates rows and an
 * after-event into the template file's XML. bInit then fills Fields from the template's child
 * nodes and applies overrides from tsTableDefFields. The build methods match value nodes to those
 * fields and check required flags, formats (through mbCheckFieldFormat) and data types. On failure
 * they return false and leave a "Kind;FieldName" style text in sErrorMsg.
 */
namespace dorrador.Sys.Main
{

using System;
using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.Sys.Main;

/// <summary>
/// Holds one loaded table definition. bInit must run first, because it resets bDialogCtl and
/// lDialogRow and builds Fields. Set those two public fields after bInit and before calling a build
/// method.
/// </summary>
public class TableDef
{
    // class that handles the TableDef related stuff

    private ClientInfo moClientInfo;
    /// <summary>
    /// The XML string or file path last passed to bInit.
    /// </summary>
    private string msTableDefXml;
    /// <summary>
    /// Set by moGetTableDefTemplate only when the template came from a file path. An empty value
    /// makes bInit skip the tsTableDefFields overrides.
    /// </summary>
    private string msTableDefName;
    /// <summary>
    /// Reset to null by bInit so that Fields builds a fresh collection on next access.
    /// </summary>
    private TableDefFields moFields;
    /// <summary>
    /// Also written directly by mbCheckFieldFormat, because the build methods pass this field to it
    /// by ref.
    /// </summary>
    public string sErrorMsg; // contains the latest error message (e.g. if build functions fail)
    /// <summary>
    /// When true, each node name is cut with StringFunctions.Mid(name, 4) before the field lookup,
    /// so the leading control prefix is not part of the name that is matched.
    /// </summary>
    public bool bDialogCtl; // if the TableDef is from a DialogCtl the controlnames are different
    /// <summary>
    /// -1 means no row suffix. For row 2, only nodes ending in "_R2" are used, so "Qty_R2" becomes
    /// "Qty". Nodes for other rows match no field.
    /// </summary>
    public int lDialogRow; // if the presentation of the TableDef fields is Horizontal, include the rowindex to get the controlnames
    /// <summary>
    /// Read from GeneralProperties in bInit, with false as the default. When true, string values
    /// are trimmed before they are written, and in updates before the old/new comparison.
    /// </summary>
    public bool bBaseEditUpdateTrimStrings;


		
    /// <summary>
    /// Creates the collection lazily, so it is never null for callers, even before bInit or after
    /// bInit has cleared moFields.
    /// </summary>
    public TableDefFields Fields
    {
        get
        {
            if (moFields == null)
                moFields = new TableDefFields();
            return moFields;
        }
    }


    #region Main functions
    /// <summary>
    /// Returns false only when the template cannot be loaded or parsed. A loaded template without a
    /// root element throws instead. Calling it again discards all earlier fields and dialog
    /// settings.
    /// </summary>
    public bool bInit(ClientInfo oClientInfo, string sXmlTableDef)
    {
        moClientInfo = oClientInfo;
        moFields = null;
        msTableDefXml = sXmlTableDef;
        // Must be cleared before the template load, since moGetTableDefTemplate sets it again when
        // loading from a file. A string template therefore leaves it empty.
        msTableDefName = "";
        bDialogCtl = false;
        // Resets to the no-row mode, so callers need to set lDialogRow again after each bInit.
        lDialogRow = -1;

        // check GeneralProperties for default options

        bBaseEditUpdateTrimStrings = GeneralProperties.gbGetGeneralProperty(oClientInfo, "BaseEditUpdateTrimStrings", false);

        // load the TableDef Template to fill the fields
        moXml = moGetTableDefTemplate(sXmlTableDef);
        // moGetTableDefTemplate has already logged the parse error through the ClientInfo, so
        // bInit only reports failure.
        if (moXml == null)
        {
            // error loading templete --> GAME OVER man!

            return false;
        }
        else
        {
            // Each child of the root element describes one field. The child's node name is the
            // field name and its subnodes hold the settings.
            XmlNode oRoot = moXml.documentElement;
            if (oRoot == null)
                throw new Exception("TableDef.bInit oRoot is nothing");
            TableDefField oField;
            // Node type 8 is the DOM comment node. Every other child, text nodes included, becomes
            // a field.
            foreach (XmlNode oNode in oRoot.childNodes())
            {
                // skip comment nodes
                if (oNode.nodeType != 8)
                {
                    // Missing subnodes read as empty text, which the conversion helpers turn into
                    // the data type and flags.
                    oField = new TableDefField();
                    oField.sName = oNode.nodeName;
                    // DBTYPE is a number that is cast to wfEnumDataTypes. It decides which switch
                    // branch formats the value in the build methods.
                    oField.lDataType = (DataTypeFunctions.wfEnumDataTypes)DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oNode, "DBTYPE", ""));
                    oField.bRequired = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oNode, "REQUIRED", ""));
                    // The template's own required flag and format are kept in the Def copies,
                    // because the tsTableDefFields overrides below may change bRequired and
                    // sFormat.
                    oField.bDefRequired = oField.bRequired;
                    oField.sErrorMsg = XmlFunctions.gsGetXMLSubNodeText(oNode, "MESSAGE", "");
                    oField.sFormat = XmlFunctions.gsGetXMLSubNodeText(oNode, "FORMAT", "");
                    oField.sDefFormat = oField.sFormat;
                    oField.lUnique = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oNode, "UNIQUE", "")); // 0:nothing 1:max.1 field {2:all fields 3:index} 4:index with null sToUpper
                    oField.bNullUpdate = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oNode, "NULLUPDATE", ""));
                    // Fields are keyed by the node name. The build methods look fields up by the
                    // stripped value node name, and a failed lookup gives null.
                    Fields.bAdd(oField, oNode.nodeName);
                }
            }
            // read the field definitions from tsTableDefFields
            if (msTableDefName.bIsNotNullOrEmpty())
            {
                // The override rows come from the cache data source and are filtered by the table
                // def name found while loading the template file.
                Recordset rsFields = DataMethods.grsGetDBRecordset(oClientInfo, "FieldName,IsRequired,Message,FieldFormat", "tsTableDefFields", "TableDefName=" + DataTools.gsStr2Sql(msTableDefName), "", "", wfEnumDataSources.wfDataSourceCache);
                while (!rsFields.EOF)
                {
                    // Rows whose FieldName is not in the template are skipped.
                    oField = Fields[rsFields.get_Item("FieldName").sValue];
                    if (oField != null)
                    {
                        // An override can only make a field required, never optional again.
                        // Message and FieldFormat replace the template values only when they are
                        // not empty.
                        if (rsFields.get_Item("IsRequired").bValue)
                            oField.bRequired = true;
                        if (rsFields.get_Item("Message").sValue.bIsNotNullOrEmpty())
                            oField.sErrorMsg = rsFields.get_Item("Message").sValue;
                        if (rsFields.get_Item("FieldFormat").sValue.bIsNotNullOrEmpty())
                            oField.sFormat = rsFields.get_Item("FieldFormat").sValue;
                    }
                    rsFields.MoveNext();
                }
            }
            // Reached even when no tsTableDefFields rows exist, so a template-only definition is
            // valid.
            return true;
        }
    }


    /// <summary>
    /// Fills sInsertFields and sInsertValues as matching comma-separated lists. For example,
    /// &lt;r&gt;&lt;Name&gt;Bob&lt;/Name&gt;&lt;Qty&gt;5&lt;/Qty&gt;&lt;/r&gt; gives "Name,Qty" and
    /// the SQL string for Bob followed by ",5". Both are cleared first, so on a false return they
    /// hold only a partial build.
    /// </summary>
    public bool gbBuildInsertExpression(string sXMLValues, ref string sInsertFields, ref string sInsertValues)
    {

        // build the expression part for a SQl-Insert Statement (Part2)
        // return false on error

        sInsertFields = "";
        sInsertValues = "";
        sErrorMsg = "";

        // A parse failure returns the parser's reason as the error text.
        XmlDocument oValues = new XmlDocument();
        if (!oValues.loadXML(sXMLValues))
        {
            sErrorMsg = oValues.parseError.reason;
            return false;
        }

        // check rows for missing required info

        string sFieldName;

        // The required check runs over all fields before any value is formatted. A missing
        // required field fails the call even if other fields are invalid.
        foreach(TableDefField oField in Fields)
        {
            sFieldName = oField.sName;

            if (oField.bRequired)
            {
                bool bMissing = false;

                // The flag named bMissing is set when a node with this field's name (compared
                // case-insensitively after prefix and row stripping) carries non-empty text, and
                // the loop then ends.
                foreach (XmlNode oRowNode in oValues.documentElement.childNodes())
                {
                    string sNodeName = oRowNode.nodeName;
                    // Same prefix stripping as in the value loop below, so both passes resolve
                    // node names alike.
                    if (bDialogCtl)
                        sNodeName = StringFunctions.Mid(sNodeName, 4);
                    // A node of another row gets an empty name here, so it cannot satisfy the
                    // required check for this row.
                    if (lDialogRow != -1)
                    {
                        string sRowell = "_R" + lDialogRow.ToString();
                        if (StringFunctions.Right(sNodeName, StringFunctions.Len(sRowell)) == sRowell)
                            sNodeName = StringFunctions.Left(sNodeName, StringFunctions.Len(sNodeName) - StringFunctions.Len(sRowell));
                        else
                            sNodeName = "";
                    }
                    // The comparison ignores case, while the Fields lookup in the value loop uses
                    // the collection's own key rules.
                    if (StringFunctions.UCase(sFieldName) == StringFunctions.UCase(sNodeName))
                    {
                        if (oRowNode.text.bIsNotNullOrEmpty())
                        {
                            bMissing = true;
                            break;
                        }
                    }
                }

                // No matching node with text was found. The field's own message wins, otherwise
                // "Missing;FieldName" is used, for example "Missing;Qty".
                if (!bMissing)
                {
                    sErrorMsg = oField.sErrorMsg;
                    if (sErrorMsg.bIsNullOrEmpty())
                        sErrorMsg = "Missing;" + sFieldName;
                    return false;

                    // MISSING REQUIRED DATA!!!!

                }

            }

        }


        // handle all sFieldNames of sXMLValues

        string sValue;
        string sName;
        string sRowNoChar;
        

        // Only nodes that have text and resolve to a known field add a column. Unknown nodes are
        // ignored silently.
        foreach (XmlNode oRowNode in oValues.documentElement.childNodes())
        {
            sValue = oRowNode.text;

            // include only fields with a value!!!!!!
            if (sValue.bIsNotNullOrEmpty())
            {
                // The stripping below mirrors the required check: Mid(name, 4) for dialog
                // controls, then removal of the "_R" + row suffix.
                sName = oRowNode.nodeName;
                if (bDialogCtl)
                    sName = StringFunctions.Mid(sName, 4);

                // if DataEditCtl with lDialogRow != -1 the node-names end with _RowNo
                // --> check the ending if it is the right row
                if (lDialogRow != -1)
                {
                    // For example, with lDialogRow = 3 the suffix is "_R3". "Price_R3" becomes
                    // "Price", and "Price_R1" becomes "" and is skipped.
                    sRowNoChar = "_R" + lDialogRow.ToString();
                    if (StringFunctions.Right(sName, StringFunctions.Len(sRowNoChar)) == sRowNoChar)
                        sName = StringFunctions.Left(sName, StringFunctions.Len(sName) - StringFunctions.Len(sRowNoChar));
                    else
                        sName = "";
                }

                // get the field by name
                TableDefField oField = null;
                // An empty name is not looked up at all, which prevents a lookup with an empty
                // key.
                if (sName.bIsNotNullOrEmpty())
                    oField = Fields[sName];

                // The column written is oField.sName, taken from the template, not the node name.
                // This gives the template's spelling of the column.
                if (oField != null)
                {
                    // name if field has to be as in DB

                    sFieldName = oField.sName;

                    // check the format of the field 
                    if (oField.sFormat.bIsNotNullOrEmpty())
                    {
                        // The format check runs before the column is added, so a format failure
                        // stops the build with sErrorMsg already set by mbCheckFieldFormat.
                        if (!mbCheckFieldFormat(oField, sValue, ref sErrorMsg))
                            return false;
                    }


                    // create the expression part
                    sInsertFields = sInsertFields + sFieldName + ",";
                    // The column name was already appended above. Each branch appends the matching
                    // value with a trailing comma, some with a space before it.
                    switch (oField.lDataType)
                    {
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                            // Zeichenkette
                            if (bBaseEditUpdateTrimStrings)
                                sValue = StringFunctions.Trim(sValue);
                            sInsertValues = sInsertValues + DataTools.gsStr2Sql(sValue) + ",";
                            break;
                        // Numeric text goes through glCInt. The words true and false, in any case,
                        // become -1 and 0, so checkbox-style values fit integer columns. Other
                        // text fails with "NoInt;FieldName".
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                            // Ganzzahl
                            if (DataTypeFunctions.IsNumeric(sValue))
                                sInsertValues = sInsertValues + DataTypeFunctions.glCInt(sValue).ToString() + ",";
                            else if (StringFunctions.LCase(sValue) == "true")
                                sInsertValues = sInsertValues + (-1).ToString() + " ,";
                            else if (StringFunctions.LCase(sValue) == "false")
                                sInsertValues = sInsertValues + (0).ToString() + " ,";
                            else if (sValue.bIsNullOrEmpty())
                                sInsertValues = sInsertValues + (0).ToString() + " ,";
                            else
                            {
                                sErrorMsg = "NoInt;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeLong:
                            // Ganzzahl
                            if (DataTypeFunctions.IsNumeric(sValue))
                                sInsertValues = sInsertValues + DataTypeFunctions.glCLong(sValue).ToString() + ",";
                            else if (StringFunctions.LCase(sValue) == "true")
                                sInsertValues = sInsertValues + "-1 ,";
                            else if (StringFunctions.LCase(sValue) == "false")
                                sInsertValues = sInsertValues + "0 ,";
                            else if (sValue.bIsNullOrEmpty())
                                sInsertValues = sInsertValues + "0 ,";
                            else
                            {
                                sErrorMsg = "NoInt;" + sFieldName;
                                return false;
                            }
                            break;
                        // Str formats the converted double for SQL. Non-numeric text fails with
                        // "NoNumber;FieldName".
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                            // Zahl
                            if (DataTypeFunctions.IsNumeric(sValue))
                                sInsertValues = sInsertValues + DataTypeFunctions.Str(System.Convert.ToDouble(sValue)) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sInsertValues = sInsertValues + (0).ToString() + " ,";
                            else
                            {
                                sErrorMsg = "NoNumber;" + sFieldName;
                                return false;
                            }
                            break;
                        // Dates and date-times are checked with gbDate and then formatted by the
                        // matching DataTools helper. Invalid text fails with "NoDate;FieldName".
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                            // Datum
                            if (DataTypeFunctions.gbDate(sValue))
                                sInsertValues = sInsertValues + DataTools.gsDate2Sql(sValue) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sInsertValues = sInsertValues + "NULL ,";
                            else
                            {
                                sErrorMsg = "NoDate;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                            // Datum/Zeight
                            if (DataTypeFunctions.gbDate(sValue))
                                sInsertValues = sInsertValues + DataTools.gsDateTime2Sql(sValue) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sInsertValues = sInsertValues + "NULL ,";
                            else
                            {
                                sErrorMsg = "NoDate;" + sFieldName;
                                return false;
                            }
                            break;
                        // Times are checked with gbTime, parsed with gdtTime and formatted by
                        // gsTime2Sql. Invalid text also reports "NoDate;FieldName".
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:
                            if (DataTypeFunctions.gbTime(sValue, true))
                                sInsertValues = sInsertValues + DataTools.gsTime2Sql(DataTypeFunctions.gdtTime(sValue)) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sInsertValues = sInsertValues + "NULL ,";
                            else
                            {
                                sErrorMsg = "NoDate;" + sFieldName;
                                return false;
                            }
                            break;
                    }
                }
            }

        }

        // remove the last ","
        if (sInsertFields.bIsNotNullOrEmpty())
            sInsertFields = StringFunctions.Left(sInsertFields, StringFunctions.Len(sInsertFields) - 1);
        // Left with length minus one drops only the final character, which is the last comma
        // appended above.
        if (sInsertValues.bIsNotNullOrEmpty())
            sInsertValues = StringFunctions.Left(sInsertValues, StringFunctions.Len(sInsertValues) - 1);

        // Cleared again on success, so a leftover text from mbCheckFieldFormat cannot remain.
        sErrorMsg = "";
        return true;
    }


    /// <summary>
    /// Builds "Col=value" pairs separated by commas, for example "Qty=7,Note=NULL". Columns that
    /// were in the original XML and are unchanged are left out. The original nodes decide which
    /// columns are compared, and a second pass adds nodes that appear only in the new XML.
    /// </summary>
    public bool gbBuildUpdateExpression(string sXMLValuesOrig, string sXMLValuesNew, ref string sUpdateExpression)
    {

        // build the expression part for a SQl-Update Statement
        // return false on error

        sUpdateExpression = "";
        sErrorMsg = "";

        // Both documents must parse before any comparison starts. The parser reason of whichever
        // one fails becomes sErrorMsg.
        XmlDocument oOrigValues = new XmlDocument();
        if (!oOrigValues.loadXML(sXMLValuesOrig))
        {
            sErrorMsg = oOrigValues.parseError.reason;
            return false;
        }

        // The new values are looked up by the original node name through selectSingleNode, so both
        // documents must use the same node names, prefixes and row suffixes included.
        XmlDocument oNewValues = new XmlDocument();
        if (!oNewValues.loadXML(sXMLValuesNew))
        {
            sErrorMsg = oNewValues.parseError.reason;
            return false;
        }

        // check sFieldName of the original XML data

        string sValue;
        string sOldValue;
        string sFieldName;
        string sRowNoChar;

        string sNodeName;

        // First pass: every original node that maps to a known field is either nulled, when it is
        // absent from the new XML, or compared and written when its value changed.
        foreach (XmlNode oANode in oOrigValues.documentElement.childNodes())
        {

            // get the left part of Node-Name
            // this is the name of the Field in the XMLDocument
            sNodeName = oANode.nodeName;
            // sNodeName keeps the full name for the lookup in the new document. sFieldName is the
            // stripped name used for Fields and for the written column.
            if (bDialogCtl)
                sFieldName = StringFunctions.Mid(sNodeName, 4);
            else
                sFieldName = sNodeName;

            // get the field by name
            TableDefField oField = null;
            // Unlike the insert path, a node without the current row's suffix leaves oField null
            // and is skipped.
            if (lDialogRow != -1)
            {
                // sFieldName can end with _RowNo
                // --> check the ending if it is the right row
                sRowNoChar = "_R" + lDialogRow.ToString();
                if (StringFunctions.Right(sFieldName, StringFunctions.Len(sRowNoChar)) == sRowNoChar)
                {
                    // remove rowindex
                    sFieldName = StringFunctions.Left(sFieldName, StringFunctions.Len(sFieldName) - StringFunctions.Len(sRowNoChar));
                    oField = Fields[sFieldName];
                }
            }
            else
                oField = Fields[sFieldName];

            // Here the written column is the stripped node name, not oField.sName.
            if (oField != null)
            {
                // get the matching node of the new values
                XmlNode oValueNode = oNewValues.documentElement.selectSingleNode(sNodeName);
                // A node missing from the new XML clears the column. A required field fails
                // instead with its message or "Missing;FieldName".
                if (oValueNode == null)
                {
                    // does nor exist --> null

                    // check if it is required
                    if (oField.bRequired)
                    {
                        try
                        {
                            //MISSING REQUIRED DATA

                            sErrorMsg = oField.sErrorMsg;
                            if (sErrorMsg.bIsNullOrEmpty())
                                sErrorMsg = "Missing;" + sFieldName;
                            return false;
                        }
                        catch
                        {
                        }
                    }

                    // Integer, long and double columns get 0 unless bNullUpdate is set. All other
                    // types, and numeric ones with bNullUpdate, get NULL.
                    if ((oField.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger | oField.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeLong | oField.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble) & oField.bNullUpdate == false)
                        sUpdateExpression = sUpdateExpression + sFieldName + "=0,";
                    else
                        sUpdateExpression = sUpdateExpression + sFieldName + "=NULL,";
                }
                else
                {
                    // get values
                    sOldValue = oANode.text;
                    // Values are compared as raw text, so "5" and "05" count as a change.
                    sValue = oValueNode.text;

                    // Trimming happens before the comparison, so a value that differs only in
                    // surrounding spaces is not written.
                    if (oField.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeString & bBaseEditUpdateTrimStrings)
                        sValue = StringFunctions.Trim(sValue);

                    // check sFieldName
                    if (sOldValue != sValue)
                    {
                        // Only a change to an empty value triggers the required check. An
                        // unchanged empty value passes.
                        if (sValue.bIsNullOrEmpty() & oField.bRequired)
                        {
                            try
                            {
                                //MISSING REQUIRED DATA

                                sErrorMsg = oField.sErrorMsg;
                                if (sErrorMsg.bIsNullOrEmpty())
                                    sErrorMsg = "Missing;" + sFieldName;
                                return false;
                            }
                            catch
                            {
                            }
                        }

                        // check the format of the field 
                        if (oField.sFormat.bIsNotNullOrEmpty())
                        {
                            // The format check runs only for changed values, so a stored value
                            // that no longer fits a new format is not checked again unless it is
                            // edited.
                            if (!mbCheckFieldFormat(oField, sValue, ref sErrorMsg))
                                return false;
                        }
                        // Same conversions as the insert builder. Here empty text is reachable:
                        // numbers become 0, and dates and times become NULL.
                        switch (oField.lDataType)
                        {
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                                // Zeichenkette

                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsStr2Sql(sValue) + ",";
                                break;
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                                // Ganzzahl
                                if (DataTypeFunctions.IsNumeric(sValue))
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTypeFunctions.glCInt(sValue).ToString() + ",";
                                else if (StringFunctions.LCase(sValue) == "true")
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (-1).ToString() + " ,";
                                else if (StringFunctions.LCase(sValue) == "false")
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                                else if (sValue.bIsNullOrEmpty())
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                                else
                                {
                                    sErrorMsg = "NoInt;" + sFieldName;
                                    return false;
                                }
                                break;
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeLong:
                                // Ganzzahl
                                if (DataTypeFunctions.IsNumeric(sValue))
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTypeFunctions.glCLong(sValue).ToString() + ",";
                                else if (StringFunctions.LCase(sValue) == "true")
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (-1).ToString() + " ,";
                                else if (StringFunctions.LCase(sValue) == "false")
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                                else if (sValue.bIsNullOrEmpty())
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                                else
                                {
                                    sErrorMsg = "NoInt;" + sFieldName;
                                    return false;
                                }
                                break;
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                                // Zahl
                                if (DataTypeFunctions.IsNumeric(sValue))
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTypeFunctions.Str(System.Convert.ToDouble(sValue)) + ",";
                                else if (sValue.bIsNullOrEmpty())
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                                else
                                {
                                    sErrorMsg = "NoNumber;" + sFieldName;
                                    return false;
                                }
                                break;
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                                // Datum
                                if (DataTypeFunctions.gbDate(sValue))
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsDate2Sql(sValue) + ",";
                                else if (sValue.bIsNullOrEmpty())
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=NULL ,";
                                else
                                {
                                    sErrorMsg = "NoDate;" + sFieldName;
                                    return false;
                                }
                                break;
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                                // Datum/Zeit
                                if (DataTypeFunctions.gbDate(sValue))
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsDateTime2Sql(sValue) + ",";
                                else if (sValue.bIsNullOrEmpty())
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=NULL ,";
                                else
                                {
                                    sErrorMsg = "NoDate;" + sFieldName;
                                    return false;
                                }
                                break;
                            case DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:
                                if (DataTypeFunctions.gbTime(sValue, true))
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsTime2Sql(DataTypeFunctions.gdtTime(sValue)) + ",";
                                else if (sValue.bIsNullOrEmpty())
                                    sUpdateExpression = sUpdateExpression + sFieldName + "=NULL ,";
                                else
                                {
                                    sErrorMsg = "NoDate;" + sFieldName;
                                    return false;
                                }
                                break;
                        }
                    }
                }
            }


        }


        // check sFieldName of the NEW XML data

        foreach (XmlNode oValueNode in oNewValues.documentElement.childNodes())
        {
            // Second pass: new nodes that were absent from the original XML.
            sNodeName = oValueNode.nodeName;
            sValue = oValueNode.text;

            // does it exist in the original values??
            XmlNode oANode = oOrigValues.documentElement.selectSingleNode(sNodeName);
            // A new node is written only when its name is missing from the original document and
            // it has text. Empty new nodes add nothing.
            if (oANode == null & sValue.bIsNotNullOrEmpty())
            {
                // not present in the original values but now filled
                // --> update the sFieldName

                // get the left part of Node-Name
                // this is the name of the Field in the XMLDocument
                sNodeName = oValueNode.nodeName;
                if (bDialogCtl)
                    sFieldName = StringFunctions.Mid(sNodeName, 4);
                else
                    sFieldName = sNodeName;

                // get the field by name
                TableDefField oField = null;
                // Same row-suffix rule as the first pass: names without the current suffix find no
                // field.
                if (lDialogRow != -1)
                {
                    // sFieldName can end with _RowNo
                    // --> check the ending if it is the right row
                    sRowNoChar = "_R" + lDialogRow.ToString();
                    if (StringFunctions.Right(sFieldName, StringFunctions.Len(sRowNoChar)) == sRowNoChar)
                    {
                        // remove rowindex
                        sFieldName = StringFunctions.Left(sFieldName, StringFunctions.Len(sFieldName) - StringFunctions.Len(sRowNoChar));
                        oField = Fields[sFieldName];
                    }
                }
                else
                    oField = Fields[sFieldName];

                if (oField != null)
                {
                    // check the format of the field 
                    if (oField.sFormat.bIsNotNullOrEmpty())
                    {
                        if (!mbCheckFieldFormat(oField, sValue, ref sErrorMsg))
                            return false;
                    }

                    // No required or change check is done here, since the value is known to be
                    // non-empty. Only the format and data type checks apply.
                    switch (oField.lDataType)
                    {
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
                            // Zeichenkette
                            if (bBaseEditUpdateTrimStrings)
                                sValue = StringFunctions.Trim(sValue);

                            sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsStr2Sql(sValue) + ",";
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                            // Ganzzahl
                            if (DataTypeFunctions.IsNumeric(sValue))
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTypeFunctions.glCInt(sValue).ToString() + ",";
                            else if (StringFunctions.LCase(sValue) == "true")
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (-1).ToString() + " ,";
                            else if (StringFunctions.LCase(sValue) == "false")
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                            else if (sValue.bIsNullOrEmpty())
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                            else
                            {
                                sErrorMsg = "NoInt;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeLong:
                            // Ganzzahl
                            if (DataTypeFunctions.IsNumeric(sValue))
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTypeFunctions.glCLong(sValue).ToString() + ",";
                            else if (StringFunctions.LCase(sValue) == "true")
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (-1).ToString() + " ,";
                            else if (StringFunctions.LCase(sValue) == "false")
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                            else if (sValue.bIsNullOrEmpty())
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                            else
                            {
                                sErrorMsg = "NoInt;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDouble:
                            // Zahl
                            if (DataTypeFunctions.IsNumeric(sValue))
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTypeFunctions.Str(System.Convert.ToDouble(sValue)) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + (0).ToString() + " ,";
                            else
                            {
                                sErrorMsg = "NoNumber;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                            // Datum
                            if (DataTypeFunctions.gbDate(sValue))
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsDate2Sql(sValue) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sUpdateExpression = sUpdateExpression + sFieldName + "=NULL ,";
                            else
                            {
                                sErrorMsg = "NoDate;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                            // Datum/Zeit
                            if (DataTypeFunctions.gbDate(sValue))
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsDateTime2Sql(sValue) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sUpdateExpression = sUpdateExpression + sFieldName + "=NULL ,";
                            else
                            {
                                sErrorMsg = "NoDate;" + sFieldName;
                                return false;
                            }
                            break;
                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:
                            if (DataTypeFunctions.gbTime(sValue))
                                sUpdateExpression = sUpdateExpression + sFieldName + "=" + DataTools.gsTime2Sql(DataTypeFunctions.gdtTime(sValue)) + ",";
                            else if (sValue.bIsNullOrEmpty())
                                sUpdateExpression = sUpdateExpression + sFieldName + "=NULL ,";
                            else
                            {
                                sErrorMsg = "NoDate;" + sFieldName;
                                return false;
                            }
                            break;
                    }
                }
            }

        }

        // remove the last ","
        if (sUpdateExpression.bIsNotNullOrEmpty())
            sUpdateExpression = StringFunctions.Left(sUpdateExpression, StringFunctions.Len(sUpdateExpression) - 1);

        // Reached only when both passes succeed. The result keeps no trailing comma.
        sErrorMsg = "";
        return true;
    }

    /// <summary>
    /// Returns the merged template loaded by the last bInit, or null if loading failed.
    /// </summary>
    public XmlDocument goGetTableDefXml()
    {
        return moXml;
    }

    #endregion
    #region TableDefTemplate

    /// <summary>
    /// Set by bInit from moGetTableDefTemplate and returned by goGetTableDefXml.
    /// </summary>
    private XmlDocument moXml = null;

    /// <summary>
    /// A parameter starting with "&lt;" is parsed as the XML itself. Anything else is loaded as a
    /// file path and then merged with template rows. Returns null after logging a parse error.
    /// </summary>
    private XmlDocument moGetTableDefTemplate(string sFileName)
    {
        // loads the TableDef with all additional definitions for the TableDef-Table

        XmlDocument oXml = new XmlDocument();

        // A string template skips the tsXmlTemplates lookup, so msTableDefName stays empty.
        if (StringFunctions.Left(sFileName, 1) == "<")
        {
            // loading file from string
            if (!oXml.loadXML(sFileName))
            {
                moClientInfo.LogSysEvent(StringFunctions.vbCrLf() + oXml.parseError.reason);
                return null;
            }
            else
                return oXml;
        }
        else if (!oXml.load(sFileName))
        {
            moClientInfo.LogSysEvent(StringFunctions.vbCrLf() + oXml.parseError.reason);
            return null;
        }
        else
        {

            // load templates from TemplateFolder
            string xPath = "";
            string sAns = "";
            // The path is made relative by removing sAppPath, and backslashes become forward
            // slashes. For example, sAppPath "C:\app\" and "C:\app\defs\a.xml" give "defs/a.xml",
            // the key used in the lookups below.
            string sCompareFileName = StringFunctions.Replace(sFileName, moClientInfo.sAppPath, "", false);
            sCompareFileName = StringFunctions.Replace(sCompareFileName, "\\", "/", true);
            // xPath is a SQL filter text here, not an XPath expression. In the collection case it
            // is later reused for the child query.
            xPath = "TemplatePath=" + DataTools.gsStr2Sql(sCompareFileName);

            // This sets the name bInit uses to read tsTableDefFields overrides.
            msTableDefName = DataMethods.gsGetDBValue(moClientInfo, "TableDefName", "tsDialogDesignerTableDefs", "TableDefPath=" + DataTools.gsStr2Sql(sCompareFileName), "", wfEnumDataSources.wfDataSourceSystem);
            // Template rows are applied in TemplateIndex order. This order matters because each
            // row appends to, or clears, what earlier rows built.
            Recordset rsT = DataMethods.grsGetDBRecordset(moClientInfo, "*", "tsXmlTemplates", xPath, "", "TemplateIndex", wfEnumDataSources.wfDataSourceSystem);

            // The merge starts from the loaded file's XML. If no row changes it, the comparison at
            // the end leaves oXml as loaded.
            string sAdd = oXml.innerXml;

            while (!rsT.EOF)
            {
                // Rows whose partner or module permission fails are skipped entirely, including
                // their ReplaceTemplate flag.
                if (AddInModules.gbModulePermission(moClientInfo, rsT.get_Item("PartnerID").sValue, rsT.get_Item("ModuleID").sValue, ""))
                {
                    string sToAdd = "";
                    // ReplaceTemplate drops everything built so far, including the file's own XML,
                    // before this row's content is added.
                    if (rsT.get_Item("ReplaceTemplate").bValue)
                        sAdd = "";

                    // Action types 0, 1 and 2 are handled. Any other value adds nothing but can
                    // still have cleared sAdd above.
                    switch (rsT.get_Item("ActionType").lValue)
                    {
                        // The file path is relative to sAppPath. A load error is logged and this
                        // row adds nothing.
                        case 0:
                            // Template File was specified
                            XmlDocument oTemplate = new XmlDocument();
                            if (!oTemplate.load(moClientInfo.sAppPath + rsT.get_Item("ActionSource").sValue))
                                moClientInfo.LogSysEvent("Error loading Customtemplate " + rsT.get_Item("ActionSource").sValue + StringFunctions.vbCrLf() + oTemplate.parseError.reason);
                            else
                                sToAdd = oTemplate.innerXml;
                            oTemplate = null;
                            break;
                        // The wrapping wfTableDef tags are removed so that only the field nodes
                        // are added, since the whole result is wrapped once at the end.
                        case 1:
                            // Template string was specified
                            sToAdd = rsT.get_Item("ActionSource").sValue;
                            sToAdd = StringFunctions.Replace(sToAdd, "<wfTableDef>", "", false);
                            sToAdd = StringFunctions.Replace(sToAdd, "</wfTableDef>", "", false);
                            break;
                        // ActionSource names another TemplatePath, whose rows (also ordered by
                        // TemplateIndex and permission-checked) are concatenated into sToAdd.
                        case 2:
                            // Template-Collection was specified


                            xPath = "TemplatePath=" + DataTools.gsStr2Sql(rsT.get_Item("ActionSource").sValue);


                            // Child rows use ActionType 1 for an inline string. Any other
                            // ActionType is treated as a file path.
                            Recordset rsChildTemplates = DataMethods.grsGetDBRecordset(moClientInfo, "*", "tsXmlTemplates", xPath, "", "TemplateIndex", wfEnumDataSources.wfDataSourceSystem);

                            while (!rsChildTemplates.EOF)
                            {
                                if (AddInModules.gbModulePermission(moClientInfo, rsChildTemplates.get_Item("PartnerID").sValue, rsChildTemplates.get_Item("ModuleID").sValue, ""))
                                {
                                    string sAdd2 = "";
                                    // A child's ReplaceTemplate clears both the overall result and
                                    // what earlier children of this collection added.
                                    if (rsChildTemplates.get_Item("ActionType").lValue == 1)
                                    {
                                        // add
                                        if (rsChildTemplates.get_Item("ReplaceTemplate").bValue)
                                        {
                                            sAdd = "";
                                            sToAdd = "";
                                        }
                                        sAdd2 = rsChildTemplates.get_Item("ActionSource").sValue;
                                        sAdd2 = StringFunctions.Replace(sAdd2, "<wfTableDef>", "", false);
                                        sAdd2 = StringFunctions.Replace(sAdd2, "</wfTableDef>", "", false);
                                    }
                                    else
                                    {
                                        // replace
                                        oTemplate = new XmlDocument();
                                        if (!oTemplate.load(moClientInfo.sAppPath + rsChildTemplates.get_Item("ActionSource").sValue))
                                            moClientInfo.LogSysEvent("Error loading Customtemplate " + rsT.get_Item("ActionSource").sValue + StringFunctions.vbCrLf() + oTemplate.parseError.reason);
                                        else
                                            sAdd2 = oTemplate.innerXml;
                                        oTemplate = null;
                                    }
                                    // Child contributions collect in sToAdd, which is appended to
                                    // sAdd once the collection is done.
                                    sToAdd = sToAdd + sAdd2;

                                }
                                rsChildTemplates.MoveNext();
                            }

                            // The child recordset is closed within this case, before the outer
                            // loop moves on.
                            rsChildTemplates.Close();

                            break;
                    }

                    // Appended after any ReplaceTemplate clearing, so a replacing row leaves
                    // exactly its own content plus what later rows add.
                    sAdd = sAdd + sToAdd;

                }

                rsT.MoveNext();
            }

            rsT.Close();

            // add for fields from AfterEventTools
            SysEvents.gbRaiseAfterEvent(moClientInfo, "XmlTemplate", sCompareFileName, sAdd, ref sAns);

            // add dynamic fields
            if (sAns.bIsNotNullOrEmpty())
                sAdd = sAns;


            // The document is rebuilt only if the merge changed the text. The merged text is
            // wrapped in a wfTableDef root and parsed again, and a parse failure is logged with
            // the file name and returns null.
            if (sAdd != oXml.innerXml)
            {
                // add template to Xml-File

                sAdd = "<wfTableDef>" + sAdd + "</wfTableDef>";

                // After a successful parse, oXml holds the merged fields instead of the file's
                // original content.
                if (!oXml.loadXML(sAdd))
                {
                    moClientInfo.LogSysEvent("Error loading Customtemplate " + sFileName + StringFunctions.vbCrLf() + oXml.parseError.reason);
                    return null;
                }

            }

            // bInit reads the field definitions from the root's children of this document.
            return oXml;


        }
    }


    #endregion

    #region Check IF FIELD IS VALID

    /// <summary>
    /// Resolves oField.sFormat to a pattern and checks sValue against it. Returns true for a match,
    /// and for an empty value unless the format is KEY or KEY2. On failure it writes
    /// "NoFormat;Name;hint" into the ref error text.
    /// </summary>
    private bool mbCheckFieldFormat(TableDefField oField, string sValue, ref string sErrorMsg)
    {
        sErrorMsg = "";

        // The format is looked up first by FormatName, then by FormatDesc, both from the cache
        // source. If neither is found, the format text itself is used as the pattern.
        string sCheck = DataMethods.gsGetDBValue(moClientInfo, "FormatString", "tsInputFormats", "FormatName=" + DataTools.gsStr2Sql(oField.sFormat), "", wfEnumDataSources.wfDataSourceCache);
        if (sCheck.bIsNullOrEmpty())
            sCheck = DataMethods.gsGetDBValue(moClientInfo, "FormatString", "tsInputFormats", "FormatDesc=" + DataTools.gsStr2Sql(oField.sFormat), "", wfEnumDataSources.wfDataSourceCache);
        // A format that is not in tsInputFormats is therefore used as a pattern directly.
        if (sCheck.bIsNullOrEmpty())
            sCheck = oField.sFormat;

        // Empty values skip the check for every format except KEY and KEY2, so those two are also
        // checked against empty input.
        if (sValue.bIsNullOrEmpty() & oField.sFormat != "KEY" & oField.sFormat != "KEY2")
            // value is empty
            return true;

        // check format with RegularExpression
        else if (BasicFunctions.gbCheckFormat(sCheck, sValue))
            return true;

        else
        {
            // invalid input
            if (oField.sFormat == "KEY" | oField.sFormat == "KEY2")
                sCheck = Dictionary.gsTranslate(moClientInfo, "(keine Sonderzeichen, Leerzeichen oder Umlaute)");
            else if (oField.sFormat == "EMAIL")
                sCheck = Dictionary.gsTranslate(moClientInfo, "(Email-Adresse)");
            // The third part is the pattern for most formats. For KEY, KEY2 and EMAIL it is the
            // translated hint text instead, for example "NoFormat;Email;" followed by that hint.
            sErrorMsg = "NoFormat;" + oField.sName + ";" + sCheck;
            return false;
        }
    }

    #endregion


}
}
