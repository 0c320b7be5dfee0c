/*
 * Brings the client database in line with the system templates when its system event fires.
 * OnBefore may copy the upload web.config, then imports each dataview and form template that is
 * missing or older on the client (forms also when manual or without a valid form). It calls
 * gbSetCustomReport for every form template. Dataviews run first because gbSetCustomReport reads
 * the DataviewID stored under the form template's name. Afterwards sales forms are imported once
 * and tsSysNumbers is filled when empty.
 */
using dorrador.TalsaLor.PrintServices;
using dorrador.Sys.Data;
using dorrador.Sys.DataViews;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    public class TemplateImport : ISysEvents
    {

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo,
                                         string sPublisher, string sEventName, string sParams,
                                         ref bool bCancel, ref string sMsg)
        {

            Recordset rsList;
            Recordset rsData;
            string sErr = "";

            // The copy is skipped only when the setting is exactly "-1"; the default "0" or any
            // other value keeps it.
            bool bSkipCopy = Settings.gsGetSetting(oClientInfo, "CustomUploadConfigNoCopy", "0") == "-1";

            if (!bSkipCopy)
            {
                // The source is the web.config in the application's Customupload folder; the
                // target is the web.config at the root of the document path.
                string sAppConfig = oClientInfo.sAppPath + "\\Customupload\\web.config";
                string sDocConfig = oClientInfo.sDocPath + "\\web.config";
                // avoid copying configuration of upload handler, so that previously configured whitelisted file types are retained
                if (!FileSystem.FileExists(sDocConfig))
                {
                    try
                    {
                        FileSystem.CopyFile(sAppConfig, sDocConfig, false);
                    }
                    catch (Exception) { } // ignore any errors, since they preferrably get handled during upload processing only
                }
            }

            // copy dataview templates to database
            rsList = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsDataviewTemplates", "", "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // Each system template is matched by name in the client table. It is imported when no
            // client row exists or when the client VersionID is lower. For example, client version
            // 3 against system version 4 triggers an import, while 4 against 4 does not.
            while (!rsList.EOF)
            {
                rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDataViewTemplates",
                    "DataviewTemplateName=" + DataTools.gsStr2Sql(rsList["DataviewTemplateName"].sValue), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (rsData.EOF)
                    gbInsertDataview(oClientInfo, rsList, rsData, ref sErr);
                else
                {
                    if (rsData["VersionID"].lValue < rsList["VersionID"].lValue)
                        gbInsertDataview(oClientInfo, rsList, rsData, ref sErr);
                }
                rsList.MoveNext();
            }

            // copy form templates to database
            rsList = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsFormTemplates", "", "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            while (!rsList.EOF)
            {
                rsData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdFormTemplates", "FormTemplateName=" + DataTools.gsStr2Sql(rsList["FormTemplateName"].sValue), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (rsData.EOF)
                    gbInsertForm(oClientInfo, rsList, rsData, ref sErr);
                else
                {
                    // Check if form exists (could be deleted manually, but we can't detect it...)
                    if (!DataMethods.gbDBExists(oClientInfo, "FormID", "tdPrintForms", "FormID=" + rsData["FormID"].lValue.ToString()))
                    {
                        // The recordset value is reset as well, so the condition below and
                        // gbInsertForm both see FormID 0 for a form that is gone from
                        // tdPrintForms.
                        rsData["FormID"].Value = 0;
                        DataMethods2.glDBUpdate(oClientInfo, "tdFormTemplates", "FormID=0", "FormTemplateName=" + DataTools.gsStr2Sql(rsList["FormTemplateName"].sValue));
                    }
                    // A form is reimported when its template row is IsManual, older than the
                    // system version, or has no form. Otherwise only the existing print form is
                    // set to DesignType -1.
                    if ((rsData["IsManual"].bValue || rsData["VersionID"].lValue < rsList["VersionID"].lValue) || rsData["FormID"].lValue == 0)
                        gbInsertForm(oClientInfo, rsList, rsData, ref sErr);
                    else
                        DataMethods2.glDBUpdate(oClientInfo, "tdPrintForms", "DesignType=-1", "FormID=" + rsData["FormID"].lValue.ToString()); // set fixed designtype
                }
                // This runs for every system form template, imported in this pass or not, so a
                // report missing from tdCustomReports is recreated on a later run.
                gbSetCustomReport(oClientInfo, rsList["FormTemplateName"].sValue);
                rsList.MoveNext();
            }

            // import salesforms once on first startup
            if(!GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesFormsImported", false, 0, 0))
            {
                // The property is set after this call whatever mImportSalesForms did, including
                // its early returns, so the sales form import is attempted only once.
                mImportSalesForms(oClientInfo);
                GeneralProperties.gbSetGeneralProperty(oClientInfo, "SalesFormsImported", -1, 0, 0);
            }

            // insert new numbers for tables with type wfTableNumberFree
            if(!DataMethods.gbDBExists(oClientInfo, "Number", "tsSysNumbers", "", PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                // insert 1.000.000 numbers
                string sInsert = @"INSERT INTO tsSysNumbers(Number)  SELECT TOP (1000000) Number = CONVERT(INT, ROW_NUMBER() OVER (ORDER BY s1.[object_id]))  FROM sys.all_objects AS s1 CROSS JOIN sys.all_objects AS s2 OPTION (MAXDOP 1)";
                // ROW_NUMBER over sys.all_objects cross-joined with itself numbers the joined rows
                // 1, 2, 3 and so on, and TOP caps them at 1,000,000. The table thus gets
                // consecutive integers from 1, as long as the join yields enough rows. This runs
                // only when tsSysNumbers has no row at all.
                DataMethods2.glDBExecute(oClientInfo, sInsert);
            }

        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }




        /// <summary>
        /// Imports one dataview XML file, whose path is the system row's Path appended directly to
        /// sAppPath, and records it in tdDataviewTemplates. Returns false, with a translated and
        /// logged message in sErr, when the file is missing, the XML does not load, or the import
        /// fails.
        /// </summary>
        public bool gbInsertDataview(ClientInfo oclientinfo, Recordset rsSystem, Recordset rsData, ref string sErr)
        {

            XmlDocument xmlDoc = new XmlDocument();
            string sFilename;
            int lDataviewID = 0;
            string sSql;
            int lDataviewTemplateID = 0;

            sFilename = rsSystem["Path"].sValue;
            sFilename = oclientinfo.sAppPath + sFilename;

            if (!FileSystem.FileExists(sFilename))
            {
                sErr = Dictionary.gsTranslate(oclientinfo, "Fehler beim Importieren des Dataviews. Die angegebene Datei ist nicht vorhanden: $1$");
                sErr = StringFunctions.Replace(sErr, "$1$", sFilename);
                oclientinfo.LogSysEvent( sErr);
                return false;
            }

            if (!xmlDoc.load(sFilename))
            {
                sErr = Dictionary.gsTranslate(oclientinfo, "Fehler beim Importieren des Dataviews. Das XML ist ungültig: $1$");
                sErr = StringFunctions.Replace(sErr, "$1$", sFilename);
                oclientinfo.LogSysEvent( sErr);
                return false;
            }

            // Update, if existing
            if (!rsData.EOF)
            {
                // With an existing client row, its IDs are reused: gbImportDataView gets the
                // current DataviewID, and the template row is updated instead of inserted. Without
                // one, both IDs stay 0.
                lDataviewTemplateID = rsData["DataviewTemplateID"].lValue;
                lDataviewID = rsData["DataviewID"].lValue;
            }

            // lDataviewID is passed by reference and holds the ID the import hands back; that
            // value is stored in a new template row.
            if (DataViewTools.gbImportDataView(oclientinfo, ref lDataviewID, xmlDoc.xml))
            {
                if (lDataviewTemplateID == 0)
                {
                    // Insert into dataview table
                    lDataviewTemplateID = RecordID.glGetNextRecordID(oclientinfo, "tdDataviewTemplates");
                    sSql = "INSERT tdDataviewTemplates(DataviewTemplateID,DataviewTemplateName,VersionID,DataviewID) VALUES($1$,$2$,$3$,$4$)";
                    sSql = StringFunctions.Replace(sSql, "$1$", lDataviewTemplateID);
                    sSql = StringFunctions.Replace(sSql, "$2$", DataTools.gsStr2Sql(rsSystem["DataviewTemplateName"].sValue));
                    sSql = StringFunctions.Replace(sSql, "$3$", rsSystem["VersionID"].lValue);
                    sSql = StringFunctions.Replace(sSql, "$4$", lDataviewID);

                    DataMethods2.glDBExecute(oclientinfo, sSql);
                }
                else
                {
                    // For an existing row, only VersionID is updated, matched by name; its
                    // DataviewID column keeps the earlier value.
                    sSql = "VersionID=" + rsSystem["VersionID"].lValue.ToString();
                    DataMethods2.glDBUpdate(oclientinfo, "tdDataviewTemplates", sSql, "DataviewTemplateName=" + DataTools.gsStr2Sql(rsSystem["DataviewTemplateName"].sValue));
                }
            }
            else
            {
                sErr = Dictionary.gsTranslate(oclientinfo, "Fehler beim Importieren des Dataviews: $1$");
                sErr = StringFunctions.Replace(sErr, "$1$", sFilename);
                oclientinfo.LogSysEvent( sErr);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Imports one form file for a system form template and records it in tdFormTemplates. It
        /// follows the same insert-or-update steps as gbInsertDataview but has no XML check. The
        /// file goes to Form.gbFormImport together with the template's FormTemplateDesc.
        /// </summary>
        public bool gbInsertForm(ClientInfo oclientinfo, Recordset rsSystem, Recordset rsData, ref string sErr)
        {

            XmlDocument xmlDoc = new XmlDocument();
            string sFilename;
            int lFormTemplateID = 0;
            int lFormID = 0;
            string sSql;

            sFilename = rsSystem["Path"].sValue;
            sFilename = oclientinfo.sAppPath + sFilename;

            if (!FileSystem.FileExists(sFilename))
            {
                sErr = Dictionary.gsTranslate(oclientinfo, "Fehler beim Importieren des Formulars. Die angegebene Datei ist nicht vorhanden: $1$");
                sErr = StringFunctions.Replace(sErr, "$1$", sFilename);
                oclientinfo.LogSysEvent( sErr);
                return false;
            }

            // Update, if existing
            if (!rsData.EOF)
            {
                lFormTemplateID = rsData["FormTemplateID"].lValue;
                lFormID = rsData["FormID"].lValue;
            }

            // lFormID is 0 for a new template or after OnBefore reset a missing form; otherwise it
            // is the existing form ID. The value returned by reference is what gets stored below.
            if (Form.gbFormImport(oclientinfo, sFilename, ref lFormID, true, rsSystem["FormTemplateDesc"].sValue, "0"))
            {
                if (lFormTemplateID == 0)
                {
                    // Insert into form template table
                    lFormTemplateID = RecordID.glGetNextRecordID(oclientinfo, "tdFormTemplates");
                    // A new row starts with UserName '*', UserType 0, today's date and
                    // CustomReportID 0. That 0 lets gbSetCustomReport create a report for it right
                    // afterwards.
                    sSql = "INSERT tdFormTemplates(FormTemplateID,FormTemplateName,VersionID,FormID,UserName,UserType,ImportDate,CustomReportID) VALUES($1$,$2$,$3$,$4$,'*',0,$5$,$6$)";
                    sSql = StringFunctions.Replace(sSql, "$1$", lFormTemplateID);
                    sSql = StringFunctions.Replace(sSql, "$2$", DataTools.gsStr2Sql(rsSystem["FormTemplateName"].sValue));
                    sSql = StringFunctions.Replace(sSql, "$3$", rsSystem["VersionID"].lValue);
                    sSql = StringFunctions.Replace(sSql, "$4$", lFormID);
                    sSql = StringFunctions.Replace(sSql, "$5$", DataTools.gsDate2Sql(DateTime.Now));
                    sSql = StringFunctions.Replace(sSql, "$6$", 0);

                    DataMethods2.glDBExecute(oclientinfo, sSql);
                }
                else
                {
                    // An update also stores the new FormID and import date, but keeps the row's
                    // CustomReportID.
                    sSql = "VersionID=" + rsSystem["VersionID"].lValue.ToString() + ",ImportDate=" + DataTools.gsDate2Sql(DateTime.Now) + ",FormID=" + lFormID.ToString();
                    DataMethods2.glDBUpdate(oclientinfo, "tdFormTemplates", sSql, "FormTemplateName=" + DataTools.gsStr2Sql(rsSystem["FormTemplateName"].sValue));
                }

                // set fixed designtype
                DataMethods2.glDBUpdate(oclientinfo, "tdPrintForms", "DesignType=-1", "FormID=" + lFormID.ToString());
            }
            else
            {
                sErr = Dictionary.gsTranslate(oclientinfo, "Fehler beim Importieren des Formulares: $1$");
                sErr = StringFunctions.Replace(sErr, "$1$", sFilename);
                oclientinfo.LogSysEvent( sErr);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes sure the client form template named sTemplateName has a row in tdCustomReports and
        /// is linked to it through CustomReportID. Returns false with a logged message when the
        /// template has no form, when DataSourceType 0 finds no dataview, or when the insert fails.
        /// An existing report is left as it is, and true is returned.
        /// </summary>
        public bool gbSetCustomReport(ClientInfo oClientInfo, string sTemplateName)
        {

            int lDataviewID = 0;
            int lFormID = 0;
            int lCustomReportID = 0;
            int lDataSourceType;
            string sSql;
            string sReportDesc;

            string sErr;
            Recordset rsFormTemplate;
            string sDataSource;

            rsFormTemplate = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdFormTemplates", "FormTemplateName=" + DataTools.gsStr2Sql(sTemplateName), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rsFormTemplate.EOF)
            {
                lFormID = rsFormTemplate["FormID"].lValue;
                // A stored ID that no longer matches any ReportID becomes 0 through the lookup
                // default, so a fresh report is created below.
                lCustomReportID = rsFormTemplate["CustomReportID"].lValue;
                // check if reportid still exists in customreport
                lCustomReportID = DataMethods.glGetDBValue(oClientInfo, "ReportID", "tdCustomReports", "ReportID=" + lCustomReportID.ToString(), 0);
            }

            if (lFormID == 0)
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen des Berichtes: Kein Formular hinterlegt.");
                oClientInfo.LogSysEvent( sErr);
                return false;
            }

            // Maps the system template's DataSourceType to the value stored in the report. Type 0
            // needs the dataview registered under the same name in tdDataviewTemplates and becomes
            // 2 with that DataviewID. Any other type becomes 1 with UserDataviewID 0. For example,
            // type 0 with a dataview template holding DataviewID 17 gives DataSourceType 2 and
            // UserDataviewID 17.
            lDataSourceType = DataMethods.glGetDBValue(oClientInfo, "DataSourceType", "tsFormTemplates", "FormTemplateName=" + DataTools.gsStr2Sql(sTemplateName), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // DataSourceType: 0=DataSource Direkt, 1=DataSource=DataView, 2=UserDataView
            if (lDataSourceType == 0)
            {

                lDataviewID = DataMethods.glGetDBValue(oClientInfo, "DataviewID", "tdDataviewTemplates", "DataviewTemplateName=" + DataTools.gsStr2Sql(sTemplateName), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lDataviewID == 0)
                {
                    sErr = sTemplateName + ": " + Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen des Berichtes: Kein Dataview hinterlegt.");
                    oClientInfo.LogSysEvent( sErr);
                    return false;
                }
                lDataSourceType = 2;
            }
            else
                lDataSourceType = 1;

            // create custom report?
            if (lCustomReportID == 0)
            {
                // The description falls back to the Datasource column when FormTemplateDesc is
                // NULL; DataSource itself is stored as ReportingPage.
                sReportDesc = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(FormTemplateDesc,Datasource)", "tsFormTemplates", "FormTemplateName=" + DataTools.gsStr2Sql(sTemplateName), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                sDataSource = DataMethods.gsGetDBValue(oClientInfo, "DataSource", "tsFormTemplates", "FormTemplateName=" + DataTools.gsStr2Sql(sTemplateName), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                lCustomReportID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomReports");
                sSql = "INSERT tdCustomReports(ReportID, ReportDesc, DataSourceType, FormID,UserDataviewID,Owner,ReportingPage ) VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$)";
                sSql = StringFunctions.Replace(sSql, "$1$", lCustomReportID);
                sSql = StringFunctions.Replace(sSql, "$2$", DataTools.gsStr2Sql(sReportDesc));
                sSql = StringFunctions.Replace(sSql, "$3$", lDataSourceType);
                sSql = StringFunctions.Replace(sSql, "$4$", lFormID);
                sSql = StringFunctions.Replace(sSql, "$5$", lDataviewID);
                sSql = StringFunctions.Replace(sSql, "$6$", "'*'");
                sSql = StringFunctions.Replace(sSql, "$7$", DataTools.gsStr2Sql(sDataSource));

                // A result of 0 from glDBExecute counts as a failed insert, and the method returns
                // before CustomReportID is written.
                if( DataMethods2.glDBExecute(oClientInfo, sSql) == 0) {
                    sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen des Berichtes: $1$");
                    sErr = StringFunctions.Replace(sErr, "$1$", sTemplateName);
                    oClientInfo.LogSysEvent(sErr);
                    return false;
                }

                // Storing the new ReportID lets later runs find the report and skip creating it.
                DataMethods2.glDBUpdate(oClientInfo, "tdFormTemplates", "CustomReportID=" + lCustomReportID.ToString(), "FormTemplateName=" + DataTools.gsStr2Sql(sTemplateName));
            }

            return true;
        }

        /// <summary>
        /// Import all salesforms (valid until we have a packaging solution)
        /// </summary>
        private void mImportSalesForms(ClientInfo oClientInfo)
        {
            // is there an active salesforms?
            string sManual = "0";
            int lPos;
            string sPath;
            Folder folder;

            // The import goes ahead only when at most one print form with DesignType 0 exists;
            // with two or more the method returns at once.
            int lCountForms = DataMethods.glGetDBCount(oClientInfo, "tdPrintForms", "DesignType=0", "*", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lCountForms > 1)
            {
                // forms available, so nothing to do
                return;
            }

            // Every file in the application's template\salesforms folder is imported; a null
            // folder ends the method.
            sPath = oClientInfo.sAppPath + "\\template\\salesforms";
            folder = FileSystem.GetFolder(sPath);
            if (folder == null)
                return;

            string sName;
            foreach (dorrador.Sys.FileObjects.File file in folder.Files)
            {
                sName = file.Name;
                // When a dot position is found, the name is cut just before it. For example,
                // "Offer.xml" with the dot at position 6 becomes "Offer", which is then used as
                // the form's name.
                lPos = StringFunctions.InStr(-1, sName, ".", true);
                if (lPos > 0)
                    sName = StringFunctions.Left(sName, lPos - 1);
                int lFormID = 0;
                // Each file is imported as a new form, with lFormID 0, false as the fourth
                // argument and sManual "0". A false result from one import does not stop the loop.
                Form.gbFormImport(oClientInfo, file.Path, ref lFormID, false, sName, sManual);
            }
        }

    }
}
