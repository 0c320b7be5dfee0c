/*
 * Produces a paged report of time entries from tdHiringTimes through the reporting interface: a
 * caption, a column header, a page count, page bodies, group header texts and group footer totals.
 * All the data methods build their SQL from msGetTables (the joins) and msGetClause (the filters
 * read from the parameter XML), so the count, the pages and the totals cover the same rows.
 * grsGetRptBody fetches one page and rewrites each row in place. The cboGroup setting makes the
 * body emit an RptGroupValue per row. gsGetRptInfoString turns that value into a group caption,
 * and moGetRptFooters turns it back into a filter for the group's hour totals.
 */
using dorrador.FrontendSystem.Calendar;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.TalsaLor.Projects
{
    /// <summary>
    /// Interface für benutzerdefinierte Reports
    /// Der Name der Klasse muss genau so lauten wie der Name des Reports in die Datenbank eingetragen wird (tdReports)
    /// </summary>
    public class InputTimes : TalsaLor.Reporting.wfIRptInterface.IRptInterface
    {
        /// <summary>
        /// Aufgerufen um den Bericht einen Zweckbestimmten Namen zu geben (Wird für die im Client für den Bericht angezeigt)
        /// </summary>
        /// <param name="oClientInfo">Server Info für Datenbank</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten aus lsGetXMLFromControl(me) erzeugen lassen</param>
        public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
        {
            // The caption is a fixed text run through the dictionary, so it depends only on the
            // client's language and not on sParams.
            return (Dictionary.gsTranslate(oClientInfo, "Zeiteingaben aus der Zeiterfassung"));
        }

        /// <summary>
        /// Wird benötigt um Infotexte im Kopf der einzelnen Seiten anzeigen zu können (die Texte werden nur im Berichtskopf auf der letzten Seite angezeigt)
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten aus lsGetXMLFromControl(me) erzeugen lassen</param>
        /// <param name="nInfoString">Welche Information wird benötigt</param>
        /// <returns>String zum Anzeigen auf der Seite</returns>
        public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
        {

            // Both stay empty for any info string other than the group header, and also for
            // grouping 0, so those cases return an empty string.
            String tsGroupValue = "";
            String tsText = "";
            if (nInfoString == TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader)
            {
                // cboGroup must be read the same way here, in grsGetRptBody and in
                // moGetRptFooters; the three switches rely on matching numbers (0 none, 1
                // resource, 2 project, 3 customer).
                int tlGroup = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboGroup", ""));
                // RptGroupValue carries the value that grsGetRptBody selected as RptGroupValue for
                // the group now being printed; -1 stands for "no resource" or "no project".
                tsGroupValue = XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "");

                // Each case looks up a readable name for the group key and falls back to a
                // translated "without ..." text when the lookup finds nothing, which is what
                // happens for the -1 key.
                switch (tlGroup)
                {
                    case 0: // Ohne Gruppierung
                        break;
                    case 1: // Nach Ressource
                        tsText = DataMethods.gsGetDBValue(oClientInfo,
                                                      "ResourceDesc",
                                                      "tdResources",
                                                      "ResourceID=" + DataTypeFunctions.glCInt(tsGroupValue).ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (tsText.bIsNullOrEmpty()) tsText = Dictionary.gsTranslate(oClientInfo, "Ohne Ressourcenangabe");
                        break;
                    case 2: // Nach Projekt
                        // For a project group the caption joins project number and matchcode with
                        // a space, for example number "P-17" and matchcode "Hall" give "P-17
                        // Hall".
                        tsText = DataMethods.gsGetDBValue(oClientInfo,
                                                         "ProjectNumber +' ' + Matchcode",
                                                         "tdProjects",
                                                         "ProjectID=" + DataTypeFunctions.glCInt(tsGroupValue).ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (tsText.bIsNullOrEmpty()) tsText = Dictionary.gsTranslate(oClientInfo, "Ohne Projektangabe");
                        break;
                    case 3: // Nach Kunde
                        // A customer key of 0, -1 or a NULL converted by glCInt skips the entity
                        // lookup, so the "Ohne Kundenangabe" fallback is used.
                        if (DataTypeFunctions.glCInt(tsGroupValue) > 0)
                            tsText = Entities.gsGetEntityDesc(oClientInfo, "Customers", DataTypeFunctions.glCInt(tsGroupValue), Sys.Main.wfEnumEntityDescType.wfEntityDescTypeIndexField2);
                        if (tsText.bIsNullOrEmpty()) tsText = Dictionary.gsTranslate(oClientInfo, "Ohne Kundenangabe");
                        break;
                }
                return (tsText);
            }
            else return ("");
        }

        /// <summary>
        /// Wird benötigt um den Kopfbereich der Tabelle bestimmen zu können
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">ParameterXML. Am Besten aus lsGetXMLFromControl(me) erzeugen lassen</param>
        /// <returns>Rückgabe-Klasse für Tabellenkopf mit Breiten und Überschriften</returns>
        public TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
        {
            // The header defines 18 columns. moGetRptFooters adds exactly 18 footer items, so a
            // change here needs the matching change there to keep the sums under "Menge" (7th) and
            // "Menge ger." (18th).
            TalsaLor.Reporting.wfIRptInterface.clsRptHeader rsRet = new TalsaLor.Reporting.wfIRptInterface.clsRptHeader();

            rsRet.gAddItem("20", "Tag", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("60", "Datum", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("120", "Zeittyp", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("50", "Aktivität", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("40", "von", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("40", "bis", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("60", "Menge", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
            rsRet.gAddItem("20", "ME", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            // This column takes "*" as its width instead of a number, unlike every other column.
            rsRet.gAddItem("*", "Beschreibung", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("110", "Ressource", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("80", "Bezug", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("120", "Auf", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("120", "Info", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("30", "Status", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("30", "Betriebsstätte", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("80", "Zulagen", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
            rsRet.gAddItem("200", "Memo", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
            rsRet.gAddItem("100", "Menge ger.", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);

            // Captions are entered untranslated above and are translated all at once here, after
            // every column has been added.
            rsRet.gbTranslateDescriptions(oClientInfo);

            return (rsRet);
        }

        /// <summary>
        /// Gibt die Daten der Seite zurück
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten aus lsGetXMLFromControl(me) erzeugen lassen</param>
        /// <param name="lPage">Angefragte Seite</param>
        /// <returns>Inhaltsbereich der Tabelle im Bericht</returns>
        public Sys.Data.Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
        {
            Sys.Data.Recordset rsRet;
            String tsOrder = "";
            int tlPageSize, tlOrder, tlGroup;
            string tsTables;
            string tsFields;
            // One Day instance is reused for every row; bInit re-targets it to each row's date
            // inside the loop.
            Day toDay = new Day();

            // The reporting page size must match the one used in glGetRptPageCount, or the page
            // numbers computed there would not line up with the pages returned here.
            tlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
            tlGroup = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboGroup", ""));
            tlOrder = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboOrder", ""));

            // This column setting decides whether the rounded amount is computed. When it is off,
            // AmountCalc keeps the raw Amount value that the SELECT copied into it.
            bool tbShowAmountCalc = TalsaLor.Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, XmlFunctions.gsGetXMLText(sParams, "Report", ""), "Menge ger.", true);

            tsTables = msGetTables(oClientInfo, sParams);
            // Several columns are placeholders that the row loop below overwrites: 'xx' becomes
            // the weekday, RecordID and RecordDesc are converted to nvarchar so they can take
            // text, MyEntityID becomes an entity caption, and AddOnDescs is a 200-character empty
            // string for the add-on summary. The hidden... columns carry the values the loop
            // needs. When grouping by project, the activity text is prefixed with the project
            // number or the sales order number.
            tsFields = " 'xx' as WorkingDay, " +
                      " tdHiringTimes.WorkingDate AS EntityHiringTimes, " +
                      " tdHiringTimes.WorkingDate, " +
                      " tdHiringTimeTypes.TimeTypeDesc, " +
          (tlGroup != 2 ? "ProjectActivityDesc" : "CASE WHEN tdHiringTimes.EntityID=6100 THEN p.ProjectNumber + CASE WHEN tdProjectActivities.Description IS NULL THEN '' ELSE ', '+tdProjectActivities.Description END  WHEN tdHiringTimes.EntityID=3100 THEN so.OrderNumber + CASE WHEN tdProjectActivities.Description IS NULL THEN '' ELSE ', '+tdProjectActivities.Description END ELSE tdProjectActivities.Description END AS ProjectActivityDesc") + ", " +
                      " CONVERT(nvarchar,tdHiringTimes.StartTime,8) as StartTime, " +
                      " CONVERT(nvarchar,tdHiringTimes.EndTime,8) as EndTime, " +
                      " tdHiringTimes.Amount, " +
                      " CASE tdHiringTimes.IsDayToDay WHEN -1 THEN " + Dictionary.gsTranslate(oClientInfo, "Tage").gs2Sql() + " ELSE 'h' END, " +
                      " tdHiringTimes.EntryDesc, " +
                      " tdHiringTimes.ResourceID as EntityResources, tdResources.ResourceDesc, " +
                      " CONVERT(nvarchar,tdHiringTimes.EntityID) AS MyEntityID," +
                      " CONVERT(nvarchar,tdHiringTimes.RecordID) AS RecordID," +
                      " CONVERT(nvarchar,tdHiringTimes.RecordID) AS RecordDesc, " +
                      " CASE tdHiringTimes.IsCalculated WHEN -1 THEN " + Dictionary.gsTranslate(oClientInfo, "abgerechnet").gs2Sql() + " ELSE " + Dictionary.gsTranslate(oClientInfo, "offen").gs2Sql() + " END, " +
                      " tdDivisions.DivisionDesc, " +
                      " CONVERT(nvarchar,'',200) as AddOnDescs, " +
                      " tdHiringTimes.Memo, tdHiringTimes.Amount AS AmountCalc, tdHiringTimes.TimeTypeID AS hiddenTimeTypeID, tdHiringTimes.EntryID AS hiddenEntryID, TimeInputRounding AS hiddenTimeInputRounding, TimeInputRoundUp AS hiddenTimeInputRoundUp, tdHiringTimes.IsDayToDay AS hiddenIsDayToDay";

            // Order 1 sorts by resource, date and start time; order 2 by date and start time;
            // order 3 by the project key used for grouping. Any other value leaves the order
            // empty.
            switch (tlOrder)
            {
                case 1:
                    tsOrder = "tdResources.ResourceDesc,tdHiringTimes.WorkingDate,tdHiringTimes.StartTime";
                    break;
                case 2:
                    tsOrder = "tdHiringTimes.WorkingDate,tdHiringTimes.StartTime";
                    break;
                case 3:
                    tsOrder = "CASE WHEN so.ProjectID>0 THEN so.ProjectID WHEN (tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID >0 ) THEN tdHiringTimes.RecordID ELSE  -1 END,tdHiringTimes.StartTime";
                    break;
            }

            // Each grouping adds an RptGroupValue column and puts the same key first in the order,
            // so all rows of one group arrive together across pages. The key expression must match
            // the filter that moGetRptFooters builds for that group.
            switch (tlGroup)
            {
                case 0: // Ohne Gruppierung
                    break;
                case 1:
                    // Entries without a resource get -1, which moGetRptFooters maps back to
                    // "ResourceID IS NULL".
                    tsFields = tsFields + ",CASE WHEN tdHiringTimes.ResourceID is NULL THEN -1 ELSE tdHiringTimes.ResourceID END AS RptGroupValue ";
                    // The Contains check avoids a second resource key when order 1 already starts
                    // with it. For example, group 1 with order 2 yields
                    // "tdResources.ResourceDesc,tdHiringTimes.WorkingDate,tdHiringTimes.StartTime".
                    if (!tsOrder.Contains("tdResources.ResourceDesc,")) tsOrder = "tdResources.ResourceDesc," + tsOrder;
                    break;
                case 2:
                    // The project key is the sales order's project if it has one, otherwise the
                    // RecordID of a project entry (entity 6100) when it is positive, otherwise -1.
                    tsFields = tsFields + ",CASE WHEN so.ProjectID>0 THEN so.ProjectID WHEN (tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID >0 ) THEN tdHiringTimes.RecordID ELSE  -1 END AS RptGroupValue ";
                    if (!tsOrder.Contains("CASE WHEN so.ProjectID>0 THEN")) tsOrder = "CASE WHEN so.ProjectID>0 THEN so.ProjectID WHEN (tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID >0 ) THEN tdHiringTimes.RecordID ELSE  -1 END," + tsOrder;
                    break;
                case 3:
                    // The customer key is the first non-null of the four customer joins c1 to c4,
                    // in that order, and may be NULL when none of them matches.
                    tsFields = tsFields + ",ISNULL(c1.CustomerID,ISNULL(c2.CustomerID,ISNULL(c3.CustomerID,c4.CustomerID))) AS RptGroupValue ";
                    tsOrder = "ISNULL(c1.CustomerID,ISNULL(c2.CustomerID,ISNULL(c3.CustomerID,c4.CustomerID))), " + tsOrder;
                    break;
            }
            // EntryID is always the last sort key, so rows with equal sort values keep a fixed
            // order from page to page. With no grouping and no order, it is the only key.
            if (tsOrder.bIsNotNullOrEmpty()) tsOrder += ",";
            tsOrder += "tdHiringTimes.EntryID";
            // Only the rows of page lPage are fetched here; the totals are computed separately
            // over all rows in moGetRptFooters.
            rsRet = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, tlPageSize, tsFields, tsTables, msGetClause(oClientInfo, sParams), "", tsOrder);

            // Each row is changed in place. Numeric values such as MyEntityID and RecordID are
            // read before they are overwritten later in the same pass, so the order of the steps
            // inside the loop matters.
            while (!rsRet.EOF)
            {
                string tsMatchcode = "";
                string tsOrderNumber = "";
                // The weekday text comes from the working date and replaces the 'xx' placeholder.
                toDay.bInit(oClientInfo, rsRet["WorkingDate"].dtValue);
                rsRet.get_Fields("WorkingDay").Value = toDay.get_sDayDesc(oClientInfo);

                if (tbShowAmountCalc) // Rundungswert inkl. Tagefaktor berechnen
                {
                    decimal tcAmountCalc = rsRet["Amount"].cValue;
                    // Amounts of day-based entries are multiplied by 24 before rounding, so 1.5
                    // days become 36 before the time type's rounding rules are applied.
                    if (rsRet["hiddenIsDayToDay"].bValue) tcAmountCalc *= 24;
                    rsRet.get_Fields("AmountCalc").Value = CustomerOrders.gcRoundFromTimeType(oClientInfo, tcAmountCalc, rsRet["hiddenTimeInputRounding"].lValue, rsRet["hiddenTimeInputRoundUp"].bValue);
                }

                // For a sales order position, both the matchcode and the order number come from
                // the parent sales order, found by joining the position to its order.
                if (rsRet.get_Fields("MyEntityID").lValue == 3100) //Spezialfall Auftragsposition, hier Referenz auf Auftrag
                {
                    tsMatchcode = DataMethods.gsGetDBValue(oClientInfo, "MatchCode", "tdSAlesOrders,tdSalesOrderPos", "tdSalesOrders.OrderID=tdSalesOrderPos.OrderID AND OrderPosID=" + rsRet.get_Fields("RecordID").lValue.ToString());
                    if (tsMatchcode.bIsNotNullOrEmpty()) tsMatchcode = "<font size=1>" + tsMatchcode + "</font><br>";
                    tsOrderNumber = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSAlesOrders,tdSalesOrderPos", "tdSalesOrders.OrderID=tdSalesOrderPos.OrderID AND OrderPosID=" + rsRet.get_Fields("RecordID").lValue.ToString());
                    // RecordID and RecordDesc now hold display text, not IDs. Both lookups above
                    // had to read the numeric RecordID before this write.
                    rsRet.get_Fields("RecordID").Value = tsMatchcode;
                    rsRet.get_Fields("RecordDesc").Value = tsOrderNumber;
                }
                else
                {
                    // Each entity type gets its own matchcode lookup, because the matchcode lives
                    // in a different table for each of them.
                    switch (rsRet.get_Fields("MyEntityID").lValue) // Spezialfall Debitor, Projekt, Support etc
                    {
                        case 1100: // Debitor
                            tsMatchcode = DataMethods.gsGetDBValue(oClientInfo, "MatchCode", "tdCustomers join tdAddresses ON tdCustomers.AddressID=tdAddresses.AddressID", "CustomerID=" + rsRet.get_Fields("RecordID").lValue.ToString());
                            break;
                        case 6100: // Projekt
                            tsMatchcode = DataMethods.gsGetDBValue(oClientInfo, "MatchCode", "tdProjects", "ProjectID=" + rsRet.get_Fields("RecordID").lValue.ToString());
                            break;
                        case 7600: // Support
                            // For a support case, the text is the address matchcode, " - ", then
                            // the case description, for example "ABC - Printer offline".
                            int tlCaseID = rsRet["RecordID"].lValue;
                            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSupportCases", "CaseID=" + tlCaseID);
                            tsMatchcode = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdAddresses", "AddressID=" + lAddressID)
                                          + " - " +
                                          DataMethods.gsGetDBValue(oClientInfo, "CaseDesc", "tdSupportCases", "CaseID=" + tlCaseID);
                            break;
                        // Other entity types are resolved through the entity name and the generic
                        // IndexField2 description.
                        default:
                            tsMatchcode = Entities.gsGetEntityDesc(oClientInfo, Sys.Main.Entities.gsGetEntityName(oClientInfo, rsRet.get_Fields("MyEntityID").lValue), rsRet.get_Fields("RecordID").lValue, Sys.Main.wfEnumEntityDescType.wfEntityDescTypeIndexField2);
                            break;
                    }
                    // A non-empty matchcode is wrapped in small-font HTML followed by a line
                    // break; an empty one stays empty, so no markup is added.
                    if (tsMatchcode.bIsNotNullOrEmpty()) tsMatchcode = "<font size=1>" + tsMatchcode + "</font><br>";
                    // The record description for the second reference column comes from the
                    // generic entity description, as the RecordDesc type.
                    tsOrderNumber = Entities.gsGetEntityDesc(oClientInfo,
                                   Sys.Main.Entities.gsGetEntityName(oClientInfo, rsRet.get_Fields("MyEntityID").lValue),
                                   rsRet.get_Fields("RecordID").lValue,
                                   Sys.Main.wfEnumEntityDescType.wfEntityDescTypeRecordDesc);
                    rsRet.get_Fields("RecordID").Value = tsMatchcode;
                    rsRet.get_Fields("RecordDesc").Value = tsOrderNumber;
                }
                // This runs last because it replaces the numeric entity ID with the translated
                // entity caption from the system data source; every lookup above reads the number
                // first.
                rsRet.get_Fields("MyEntityID").Value = Dictionary.gsTranslate(oClientInfo,
                                                       DataMethods.gsGetDBValue(oClientInfo,
                                                                                "ItemDescription",
                                                                                "tsEntities",
                                                                                "EntityID=" + rsRet.get_Fields("MyEntityID").lValue.ToString(), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem));
                // The add-on query filters on this row's EntryID, which is kept in a hidden column
                // because the visible columns have already been rewritten.
                string tsWhereClause = " tdHiringTimes.EntryID = " + rsRet.get_Fields("hiddenEntryID").lValue.ToString();
                // Add-ons are summed per product and add-on entry text, so several bookings of the
                // same product with the same text appear as one amount.
                string tsAddOnStmt = "SELECT tdProducts.ProductNumber,tdProducts.Name1, tdHiringAddOns.ProductID as AddOnProduct," +
                                     "tdHiringTimeAddOns.EntryDesc AS AddOnEntryDesc, " +
                                     " SUM(tdHiringTimeAddOns.Amount) AS AddOnAmount " +
                                     " FROM tdHiringTimes " +
                                     " JOIN tdHiringTimeAddOns ON tdHiringTimes.EntryID=tdHiringTimeAddOns.HiringTimeEntryID " +
                                     " JOIN tdHiringAddOns ON tdHiringTimeAddOns.AddOnID=tdHiringAddOns.AddOnID " +
                                     " JOIN tdProducts ON tdHiringAddOns.ProductID=tdProducts.ProductID " +
                                     " WHERE " + tsWhereClause + " GROUP BY tdProducts.ProductNumber,tdProducts.Name1,tdHiringAddOns.ProductID,tdHiringTimeAddOns.EntryDesc ";
                // A separate query runs for every row on the page.
                Sys.Data.Recordset rsAddOns = DataMethods.grsGetDBRecordsetDirect(oClientInfo, tsAddOnStmt);
                string tsAddOnDescs = "";
                // With no add-ons, AddOnDescs keeps the empty string from the SELECT.
                if (!rsAddOns.EOF)
                {
                    while (!rsAddOns.EOF)
                    {
                        // Entries are joined with commas in the form Name(Number,Menge:Amount),
                        // for example "Lift(P-1,Menge:3),Crane(P-2,Menge:1)". The "Menge" label is
                        // translated.
                        tsAddOnDescs += (tsAddOnDescs.bIsNotNullOrEmpty() ? "," : "") +
                            rsAddOns["Name1"].sValue +
                            "(" + rsAddOns["ProductNumber"].sValue +
                            "," + Dictionary.gsTranslate(oClientInfo, "Menge") + ":" + rsAddOns["AddOnAmount"].sValue + ")";
                        rsAddOns.MoveNext();
                    }
                    // The text is cut to 200 characters to fit the column created as
                    // CONVERT(nvarchar,'',200).
                    rsRet["AddOnDescs"].Value = StringFunctions.Left(tsAddOnDescs, 200);
                }
                rsRet.MoveNext();
            }
            // The recordset is rewound so the caller reads the page from its first row after the
            // loop has walked to EOF.
            rsRet.MoveFirst();
            return (rsRet);
        }
        /// <summary>
        /// Erzeugen des Berichtsfuß auf der letzten Berichtsseite
        /// Wird die Option am Bericht nicht markiert, so wird diese Methode nicht aufgerufen
        /// </summary>
        public TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
        {
            // Returning null means there is no report-wide footer; totals come only from the group
            // footers.
            return (null);
        }

        /// <summary>
        /// Erzeugt den Footer um neue Summen pro Gruppe ausgeben zu können
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten mit lsGetXMLFromControl(me) erzeugen lassen</param>
        /// <param name="vntGroupValue">Gruppenwert dessen Ausgabe beendet ist, um darauf filtern zu können</param>
        public TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // The group value passed in is the RptGroupValue of the group that has just ended, as
            // emitted by grsGetRptBody.
            return (moGetRptFooters(oClientInfo, sParams, vntGroupValue));
        }

        /// <summary>
        /// Hilfsroutine für Footer (damit goGetRptGroupFooter und goGetRptFooter auf selben Quell-Code zugreifen können
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten mit lsGetXMLFromControl(me) erzeugen lassen</param>
        /// <param name="vntGroupValue">Gruppenwert dessen Ausgabe beendet ist, um darauf filtern zu können</param>

        private TalsaLor.Reporting.wfIRptInterface.clsRptFooter moGetRptFooters(ClientInfo oClientInfo, string sParams, object vntGroupValue)
        {
            // The totals start from the same filter as the body, so they include only rows the
            // report shows.
            string tsClause = msGetClause(oClientInfo, sParams);
            int tlGroup = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboGroup", ""));

            // Each case turns the group key back into a filter. The -1 key must select exactly the
            // rows that the SELECT expression in grsGetRptBody mapped to -1.
            switch (tlGroup)
            {
                case 0: // Ohne Gruppierung
                    break;
                case 1:
                    // Resource key -1 means the entry has no resource.
                    if (DataTypeFunctions.glCInt(vntGroupValue) == -1) tsClause += " AND tdHiringTimes.ResourceID IS NULL";
                    else tsClause += " AND tdHiringTimes.ResourceID=" + DataTypeFunctions.glCInt(vntGroupValue).ToString();
                    break;
                case 2:
                    // Project key -1 selects entries that are neither a project entry with a
                    // positive RecordID nor linked to a sales order project; entries with no
                    // entity at all are added explicitly.
                    if (DataTypeFunctions.glCInt(vntGroupValue) == -1) tsClause += " AND (NOT ((tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID>0) OR (so.ProjectID IS NOT NULL)) OR tdHiringTimes.EntityID IS NULL)"; // ((Entitiy=6100 UND RecordID>0) ODER (Entity=3100 UND ProjectID>0))
                    else tsClause += " AND ((tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID=" + DataTypeFunctions.glCInt(vntGroupValue).ToString() + ") OR (so.ProjectID=" + DataTypeFunctions.glCInt(vntGroupValue).ToString() + "  AND tdHiringTimes.EntityID=3100))";
                    break;
                case 3:
                    int tlCustomerID = DataTypeFunctions.glCInt(vntGroupValue);
                    // Any customer key of 0 or less selects entries that none of the four customer
                    // joins matches, which is the case where the body's ISNULL chain gives NULL.
                    if (tlCustomerID <= 0) tsClause = tsClause.gsClauseAnd("c1.CustomerID IS NULL AND c2.CustomerID IS NULL AND c3.CustomerID IS NULL AND c4.CustomerID IS NULL");
                    else tsClause = tsClause.gsClauseAnd("((c1.CustomerID=" + tlCustomerID.ToString() + ") OR (c2.CustomerID=" + tlCustomerID.ToString() + ") OR (c3.CustomerID=" + tlCustomerID.ToString() + ") OR (c4.CustomerID=" + tlCustomerID.ToString() + "))");
                    break;
            }

            bool tbShowAmountCalc = TalsaLor.Reporting.wfIRptInterface.ReportingTools.gbSettingShowCol(oClientInfo, XmlFunctions.gsGetXMLText(sParams, "Report", ""), "Menge ger.", true);
            // Rounding columns are fetched only when the rounded sum is needed; the loop reads
            // them under the same flag.
            String tsFields = "tdHiringTimes.Amount,tdHiringTimes.IsDayToDay AS hiddenIsDayToDay";
            if (tbShowAmountCalc) tsFields += ",TimeInputRounding AS hiddenTimeInputRounding,TimeInputRoundUp AS hiddenTimeInputRoundUp";
            // This query is not paged, so the totals cover the whole group across all pages, or
            // all rows when there is no grouping.
            Sys.Data.Recordset rsFooters = DataMethods.grsGetDBRecordset(oClientInfo, tsFields, msGetTables(oClientInfo, sParams), tsClause);
            decimal tcFooters = 0;
            decimal tcFootersCalculated = 0;

            while (!rsFooters.EOF)
            {
                decimal tcAmount = rsFooters["Amount"].cValue;
                // Day-based amounts are converted to hours in the same way as in the body, so all
                // totals are in hours: 2 days plus 3 hours sum to 51.
                if (rsFooters["hiddenIsDayToDay"].bValue) tcAmount *= 24;
                tcFooters += tcAmount;
                // Each row is rounded on its own before summing, using its own time type's
                // rounding, so the rounded total can differ from the rounded plain total.
                if (tbShowAmountCalc) tcFootersCalculated += CustomerOrders.gcRoundFromTimeType(oClientInfo, tcAmount, rsFooters["hiddenTimeInputRounding"].lValue, rsFooters["hiddenTimeInputRoundUp"].bValue);
                rsFooters.MoveNext();
            }
            // The 18 items line up with the 18 header columns: the label sits in the 4th column,
            // the hour sum under "Menge" and the rounded sum under "Menge ger.".
            TalsaLor.Reporting.wfIRptInterface.clsRptFooter rsRet = new TalsaLor.Reporting.wfIRptInterface.clsRptFooter();
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // "#.00" prints two decimals with no leading zero, so 7.5 gives "7.50 h" and 0 gives
            // ".00 h".
            rsRet.gAddItem(tcFooters.ToString("#.00") + " h", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            rsRet.gAddItem("", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
            // When the rounded column is switched off, this sum stays 0.
            rsRet.gAddItem(tcFootersCalculated.ToString("#.00") + " h", TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);

            return rsRet;
        }

        /// <summary>
        /// Gibt die Anzahl der Seiten zurück. Es kann der Text geändert werden, um auf Warnungen oder
        /// Besonderheiten im Bericht hinzuweisen.
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten mit lsGetXMLFromControl(me) erzeugen lassen</param>
        /// <param name="sInfoText">InfoText, der im Infofeld angezeigt wird</param>
        public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
        {

            int tlRet;
            // The page size must be the same one grsGetRptBody uses.
            int tlPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

            // The count uses the same joins and filter as the body, so the page count matches the
            // rows it will return.
            tlRet = DataMethods.glGetDBCount(oClientInfo, msGetTables(oClientInfo, sParams), msGetClause(oClientInfo, sParams));

            // This is ceiling division: with 101 rows and a page size of 50, (100 / 50) + 1 gives
            // 3 pages. With no rows it returns 0.
            if (tlRet > 0) return (((tlRet - 1) / tlPageSize) + 1);
            return 0;
        }

        /// <summary>
        /// Gibt die Clause des SQL-Statments zurück (ohne Tabellen).
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten mit lsGetXMLFromControl(me) erzeugen lassen</param>
        private string msGetClause(ClientInfo oClientInfo, string sParams)
        {
            String tsClause;
            // The clause always starts with this condition, so every later filter can be appended
            // with gsClauseAnd.
            tsClause = "tdHiringTimes.EntryID>0";
            string tsParam = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
            // Date bounds are inclusive, and each is applied only when its parameter is present.
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "tdHiringTimes.WorkingDate>=" + DataTools.gsDate2Sql(tsParam));
            tsParam = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "tdHiringTimes.WorkingDate<=" + DataTools.gsDate2Sql(tsParam));
            tsParam = XmlFunctions.gsGetXMLText(sParams, "txtResourceID", "");
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "tdHiringTimes.ResourceID=" + DataTypeFunctions.glCInt(tsParam));
            tsParam = XmlFunctions.gsGetXMLText(sParams, "cboStatus", "");
            // Status "1" keeps entries not yet invoiced and "2" keeps invoiced ones, treating a
            // NULL flag as 0. Any other value applies no status filter.
            switch (tsParam)
            {
                case "1": // noch nicht verrechnet
                    tsClause = DataTools.gsClauseAnd(tsClause, "ISNULL(tdHiringTimes.IsCalculated,0)=0");
                    break;
                case "2": // bereits verrechnet
                    tsClause = DataTools.gsClauseAnd(tsClause, "ISNULL(tdHiringTimes.IsCalculated,0)=-1");
                    break;
            }
            tsParam = XmlFunctions.gsGetXMLText(sParams, "cboTimeTypeID", "");
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "tdHiringTimes.TimeTypeID=" + DataTypeFunctions.glCInt(tsParam));

            tsParam = XmlFunctions.gsGetXMLText(sParams, "txtDivisionID", "");
            // The division filter works on the resource's division, so entries without a resource
            // drop out when it is set.
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "tdResources.DivisionID=" + DataTypeFunctions.glCInt(tsParam));

            tsParam = XmlFunctions.gsGetXMLText(sParams, "txtActivityID", "");
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "tdHiringTimes.ActivityID=" + DataTypeFunctions.glCInt(tsParam));

            // A customer matches if any of the four customer joins (direct, via project, via sales
            // order, via support case address) has that ID. A value of 0 means no filter.
            int tlCustSearchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtCustomerID", ""));
            if (tlCustSearchID != 0) tsClause = DataTools.gsClauseAnd(tsClause, "((c1.CustomerID=" + tlCustSearchID.ToString() + ")" +
                                                                               "  OR (c2.CustomerID = " + tlCustSearchID.ToString() + ")" +
                                                                               "  OR (c3.CustomerID = " + tlCustSearchID.ToString() + ")" +
                                                                               "  OR (c4.CustomerID = " + tlCustSearchID.ToString() + "))");
            tsParam = XmlFunctions.gsGetXMLText(sParams, "txtProjectID", "");
            // A project matches either a project entry with that RecordID or a sales order
            // position whose order belongs to the project.
            if (tsParam.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, "((tdHiringTimes.EntityID=6100 AND tdHiringTimes.RecordID=" + DataTypeFunctions.glCInt(tsParam) + ") OR (so.ProjectID=" + DataTypeFunctions.glCInt(tsParam) + "  AND tdHiringTimes.EntityID=3100))");


            // The resource permission clause is added to the other filters when it is not empty.
            String tsPerm = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Resources", "");
            if (tsPerm.bIsNotNullOrEmpty()) tsClause = DataTools.gsClauseAnd(tsClause, tsPerm);

            // The finished clause and the raw parameters are passed to the "ReportClause" event,
            // where a handler may replace the clause.
            DynamicObject loParams = new DynamicObject();
            loParams.set_Prop("Params", sParams);
            loParams.set_Prop("Clause", tsClause);
            string tsReport = XmlFunctions.gsGetXMLText(sParams, "Report", "");
            Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", tsReport, "", loParams);
            // The clause is read back after the event, so any change made there applies to the
            // count, the pages and the footers alike.
            tsClause = loParams.get_sProp("Clause", "");
            return (tsClause);
        }

        /// <summary>
        /// Gibt die Tabellen des SQL-Statements zurück.
        /// </summary>
        /// <param name="oClientInfo">Instanz von ClientInfo</param>
        /// <param name="sParams">Parameter für Bericht. Am Besten mit lsGetXMLFromControl(me) erzeugen lassen</param>
        private string msGetTables(ClientInfo oClientInfo, string sParams)
        {
            // Every join is a LEFT JOIN, so entries without a resource, type, activity or
            // reference still appear. The project, sales order position and support case joins
            // match only for their own entity ID. c1 to c4 reach a customer directly, through the
            // project, through the sales order, or through the support case address; c4 takes the
            // first customer for that address ordered by Inactive and CustomerID, both descending.
            return ("tdHiringTimes" +
                    " LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID" +
                    " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID" +
                    " LEFT JOIN tdDivisions ON tdResources.DivisionID=tdDivisions.DivisionID" +
                    " LEFT JOIN tdProjectActivities ON tdHiringTimes.ActivityID=tdProjectActivities.ProjectActivityID" +
                    " LEFT JOIN tdProjects p ON tdHiringTimes.EntityID=6100 and tdHiringTimes.RecordID=p.ProjectID" +
                    " LEFT JOIN tdSalesOrderPos sop ON tdHiringTimes.EntityID=3100 and tdHiringTimes.RecordID=sop.OrderPosID" +
                    " LEFT JOIN tdSalesOrders so ON so.OrderID=sop.OrderID" +
                    " LEFT JOIN tdSupportCases sc ON tdHiringTimes.EntityID=7600 and tdHiringTimes.RecordID=sc.CaseID" +
                    " LEFT JOIN tdCustomers c1 ON tdHiringTimes.EntityID=1100 and tdHiringTimes.RecordID=c1.CustomerID" +
                    " LEFT JOIN tdCustomers c2 ON p.CustomerID=c2.CustomerID" +
                    " LEFT JOIN tdCustomers c3 ON so.CustomerID=c3.CustomerID" +
                    " LEFT JOIN tdCustomers c4 ON c4.CustomerID = (SELECT TOP 1 CustomerID FROM tdCustomers csc WHERE csc.AddressID=sc.AddressID ORDER BY Inactive DESC, CustomerID DESC)");
        }
    }
}
