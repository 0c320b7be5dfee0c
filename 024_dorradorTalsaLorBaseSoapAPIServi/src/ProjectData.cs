/*
 * Static methods back a SOAP service for projects and the records attached to them: project
 * states, groups, budgets and their per-project usages, and fixed-cost order positions. The list
 * methods run one query, copy each row into a new data object through its dynamic property bag,
 * call the per-row process delay and return the list. The put methods first check mandatory fields
 * and foreign keys, then decide between create and update. They build the INSERT or UPDATE from
 * the object's dynamic properties matched against the table's columns. Failures are turned into an
 * error code on the response object, and the caller's record ID is reset to 0. Only goPutProject
 * runs inside a database transaction and writes a change log; the other put and delete methods
 * issue their statements directly.
 */
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Base.Attributes;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.Updates.General;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Holds no fields, so every call depends only on its arguments and on the connection reached
    /// through the ClientInfo passed in.
    /// </summary>
    public class ProjectData
    {
        /// <summary>
        /// Gibt die Liste der Projektphasen zurück
        /// </summary>
        public static List<ProjectState> glstGetProjectStates(ClientInfo oClientInfo)
        {
            // Stays empty when tdProjectStates has no rows; an empty list is a normal result, not
            // an error.
            List<ProjectState> oProjectStates = new List<ProjectState>();

            Recordset rs;

            // Only name and description are selected, ordered by name, so the returned list is
            // sorted alphabetically by ProjectStateName.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProjectStateName, ProjectStateDesc", "tdProjectStates", "", "", "ProjectStateName");
            while (!rs.EOF)
            {
                ProjectState state = new ProjectState();

                // Fills the state's dynamic object from the current row, so only the two selected
                // columns reach the returned object.
                DynamicObjectTools.gbInit(state.oDyn, rs);

                // Prozessverzögerung
                SoapAPITools.gProcessDelay(oClientInfo);

                // ***** Setzt die Daten in die Auftragsantwort oAnswer ein *****
                oProjectStates.Add(state);

                // Must stay the last step of the loop body; without it the recordset never reaches
                // EOF and the loop does not end.
                rs.MoveNext();
            }

            // There is no try/catch here, so a database exception reaches the caller, unlike
            // glstGetProjects, which logs and swallows it.
            return oProjectStates;
        }

        /// <summary>
        /// Gibt die Liste der Projekte zurück
        /// </summary>
        public static List<Project> glstGetProjects(ClientInfo oClientInfo, ProjectCondition oProjectCondition)
        {
            // Returned even after an exception, so a failure partway through yields the rows read
            // so far, or an empty list.
            List<Project> Projects = new List<Project>();

            try
            {
                // An empty clause means no filter: with a null condition, or one whose fields are
                // all empty, every project is returned.
                string clause = string.Empty;
                if (oProjectCondition != null)
                {
                    // Empty bounds are skipped. A null ProjectNumberFrom or ProjectNumberTo throws
                    // here, and the catch below logs it and returns an empty list.
                    if (oProjectCondition.ProjectNumberFrom.Length > 0)
                    {
                        // Both bounds are inclusive and are quoted by gsStr2Sql before they are
                        // combined into the clause by gsClauseAnd, so From and To together select
                        // a closed range.
                        clause = DataTools.gsClauseAnd(clause, $"p.ProjectNumber>={DataTools.gsStr2Sql(oProjectCondition.ProjectNumberFrom)}");
                    }
                    if (oProjectCondition.ProjectNumberTo.Length > 0)
                    {
                        clause = DataTools.gsClauseAnd(clause, $"p.ProjectNumber<={DataTools.gsStr2Sql(oProjectCondition.ProjectNumberTo)}");
                    }
                    // Each requested project may carry an ID, a number or both; all of them are
                    // reduced to a list of numeric IDs for one IN filter.
                    if (oProjectCondition.Projects.Count > 0)
                    {
                        List<int> lstIDs = new List<int>();
                        foreach (Project Project in oProjectCondition.Projects)
                        {
                            // Resolves a number to its ID only when no ID was sent, and writes the
                            // result back into the caller's condition object.
                            if (Project.ProjectNumber.Length > 0 && Project.ProjectID == 0)
                            {
                                Project.ProjectID = DataMethods.glGetDBValue(oClientInfo, "ProjectID", "tdProjects", $"ProjectNumber={DataTools.gsStr2Sql(Project.ProjectNumber)}");
                            }
                            // Entries that end with no positive ID, for example an unknown number,
                            // are dropped without an error.
                            if (Project.ProjectID > 0)
                            {
                                lstIDs.Add(Project.ProjectID);
                            }
                        }
                        // When no entry resolves, no ID filter is added at all. The query is then
                        // limited only by the number range, or returns every project, rather than
                        // returning none.
                        if (lstIDs.Count > 0)
                        {
                            // For example, IDs 5 and 9 produce "p.ProjectID IN (5,9)", which
                            // gsClauseAnd joins to any range clause already built.
                            clause = DataTools.gsClauseAnd(clause, $"p.ProjectID IN ({string.Join<int>(",", lstIDs.ToArray())})");
                        }
                    }
                }

                // Kennzeichen verarbeiten (Abfrage aller Kennzeichen vom entsprechenden Modul)
                List<string> lstCheck = new List<string>();
                // Collects one extra select column per attribute, each with a leading comma so it
                // can be appended straight to sFields.
                string s = string.Empty;
                // Reads the attribute names registered for entity 6100, the same entity number
                // used for the attribute-value join and for saving attributes in goPutProject.
                var AttributeRecord = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", $"AttributeEntity=6100", "", "a.AttributeName");
                while (!AttributeRecord.EOF)
                {
                    // For an attribute named Color this appends ", av.Attr_Color", so each
                    // attribute is read from its own column of tdAttributeValues.
                    s += $", av.Attr_{AttributeRecord["AttributeName"].sValue}";
                    // lstCheck keeps the bare names in the same order, so the row loop can read
                    // each column back by its Attr_ alias.
                    lstCheck.Add(AttributeRecord["AttributeName"].sValue);
                    AttributeRecord.MoveNext();
                }

                // Die Spalten der DS-Klasse sollten beim Attribut beginnen
                string sFields = "p.ProjectID, p.ProjectNumber, p.DivisionNr, p.CustomerID, p.Matchcode, p.IsCompleted, p.StartDate, p.EndDate, p.ProjectManager, p.BudgetHours, p.PriceList, p.Memo, p.ProjectState, p.InActive, p.ProjectGroup";
                // Both conditions hold exactly when at least one attribute name was found; without
                // attributes only the fixed project columns are selected.
                if (s.Length > 0 && s.Contains("Attr_"))
                {
                    sFields = string.Concat(sFields, s);
                }

                // The LEFT JOIN keeps projects that have no attribute-value row; their Attr_
                // columns come back without values.
                string sJoin = "tdProjects p LEFT JOIN tdAttributeValues av ON av.EntityID=6100 And av.RecordID=p.ProjectID";

                // Results are ordered by project number, whatever filter was built above.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sJoin, clause, "", "p.ProjectNumber");
                while (!rs.EOF)
                {
                    Project _project = new Project();

                    // Copies the selected project columns into the dynamic object; the Attr_
                    // columns are read separately below into the Attributes list.
                    SoapAPITools.gbInit(_project.oDyn, rs);
                    // The attribute loop runs only when the attribute query above returned names.
                    if (lstCheck.Count > 0)
                    {
                        foreach (var attribute in lstCheck)
                        {
                            // Only non-empty values are added, so a project's Attributes list
                            // leaves out every attribute that has no value for it.
                            string val = rs[$"Attr_{attribute}"].sValue;
                            if (val.Length > 0)
                            {
                                _project.Attributes.Add(new DataTypes.Attribute(attribute, val));
                            }
                        }
                    }
                    // Prozessverzögerung
                    SoapAPITools.gProcessDelay(oClientInfo);

                    // ***** Setzt die Daten in die Auftragsantwort oAnswer ein *****
                    Projects.Add(_project);

                    rs.MoveNext();
                }
            }
            catch (Exception e)
			{
                // Only the message is logged; the exception is not rethrown, so callers see a
                // short or empty list instead of an error.
                oClientInfo.LogSysEvent($"SoapAPI - glstGetProjects, Exception: {e.Message}");
            }
            return Projects;
        }

        /// <summary>
        /// Legt ein Projekt an oder ändert ein bestehenden Projekt ab.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oProject"></param>
        public static ResponseProject goPutProject(ClientInfo oClientInfo, Project oProject)
        {
            // Carries either the saved project or the error code and message set in one of the
            // catch blocks.
            ResponseProject result = new ResponseProject();

            try
            {
                // The transaction is opened before any validation. Every throw below therefore
                // lands in a catch that rolls it back, including throws raised after the INSERT or
                // UPDATE has run.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // Decided in the validation region below; it controls the choice of ID, audit
                // fields, statement type and change log.
                bool bCreate = false;

                #region Plausibilitätsprüfung

                //Prüfung auf Pflichtparameter
                if (oProject == null)
                {
                    // A plain Exception rather than a ProcessException, so a null project is
                    // reported with the generic error code "1".
                    throw new Exception("Ungültige Projektdaten");
                }

                //Prüfung auf Pflichtparameter
                if (oProject.DivisionNr == 0)
                {
                    // Validation failures use codes "7" to "15"; each is caught below and returned
                    // as the response error code.
                    throw new ProcessException("Betriebsstätte ist ein Pflichtfeld", "7");
                }

                //Prüfung auf Existenz der Betriebsstätte
                if (!DataMethods.gbDBExists(oClientInfo, "DivisionID", "tdDivisions", $"DivisionID={oProject.DivisionNr}"))
                {
                    throw new ProcessException("Betriebsstätte existiert nicht", "8");
                }

                //Prüfung auf Pflichtparameter
                if (oProject.Matchcode.Length == 0)
                {
                    throw new ProcessException("Bezeichnung ist ein Pflichtfeld", "9");
                }

                //Prüfung auf Pflichtparameter
                if (oProject.CustomerID == 0)
                {
                    throw new ProcessException("Auftraggeber ist ein Pflichtfeld", "10");
                }

                //Prüfung auf Existenz des Auftraggebers
                if (!DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", $"CustomerID={oProject.CustomerID}"))
                {
                    throw new ProcessException("Auftraggeber existiert nicht", "11");
                }

                // This and the next three checks are optional references: an empty state, manager
                // or group name, or a PriceList of 0, skips the existence check, while a set value
                // must exist.
                if (oProject.ProjectStateName.Length > 0 && !DataMethods.gbDBExists(oClientInfo, "ProjectStateName", "tdProjectStates", $"ProjectStateName={oProject.ProjectStateName.gs2Sql()}"))
                {
                    throw new ProcessException("Projektphase existiert nicht", "12");
                }

                if (oProject.ProjectManager.Length > 0 && !DataMethods.gbDBExists(oClientInfo, "UserInitials", "tsDatabaseUsers", $"UserInitials={oProject.ProjectManager.gs2Sql()}"))
                {
                    throw new ProcessException("Verantwortlicher Mitarbeiter existiert nicht", "13");
                }

                if (oProject.PriceList > 0 && !DataMethods.gbDBExists(oClientInfo, "PriceListID", "tdPriceLists", $"PriceListID={oProject.PriceList}"))
                {
                    throw new ProcessException("Preisliste existiert nicht", "14");
                }

                if (oProject.ProjectGroupName.Length > 0 && !DataMethods.gbDBExists(oClientInfo, "ProjectGroupName", "tdProjectGroups", $"ProjectGroupName={oProject.ProjectGroupName.gs2Sql()}"))
                {
                    throw new ProcessException("Projektgruppe existiert nicht", "15");
                }

                // A positive ID means update and must exist, error "2". Without an ID the project
                // number decides: "*" forces creation, an existing number switches to update, and
                // an unknown number creates. No number at all also creates.
                if (oProject.ProjectID > 0)
                {
                    //ID vorhanden aber Projekt nicht vorhanden
                    if (!DataMethods.gbDBExists(oClientInfo, "ProjectID", "tdProjects", $"ProjectID={oProject.ProjectID}"))
                    {
                        throw new ProcessException("Projekt existiert nicht", "2");
                    }
                }
                else if (oProject.ProjectNumber != null && oProject.ProjectNumber.Length > 0) // ID nicht vorhanden -> Neuanlage versuchen
                {
                    if (oProject.ProjectNumber == "*")
                    {
                        bCreate = true;
                    }
                    else
                    {
                        // Writes the found ID into the caller's object. For example, number "P-1"
                        // stored with ID 42 turns the request into an update of project 42.
                        oProject.ProjectID = DataMethods.glGetDBValue(oClientInfo, "ProjectID", "tdProjects", $"ProjectNumber={oProject.ProjectNumber.gs2Sql()}");

                        // Projekt nicht gefunden -> Projekt wird neu angelegt
                        if (oProject.ProjectID == 0)
                        {
                            bCreate = true;
                        }
                    }
                }
                else
                    bCreate = true;

                #endregion

                // Starts empty, so the change-log test at the end can read EOF on the create path;
                // on the update path it is replaced by the row as it was before the change.
                Recordset rs = new Recordset();

                if (bCreate)
                {
                    // The new ID is drawn before the INSERT, so it is already set on the object
                    // when the insert expression is built.
                    oProject.ProjectID = RecordID.glGetNextRecordID(oClientInfo, "tdProjects");

                    // A number is generated only for a missing, empty or "*" number; a specific
                    // number that matched no project is stored as given.
                    if (oProject.ProjectNumber == null || oProject.ProjectNumber == "" || oProject.ProjectNumber == "*")
                        oProject.ProjectNumber =  BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Projects");

                    // Audit values go into the dynamic object so the insert builder picks them up
                    // like any other column; the update path sets ChangeDate and ChangeUser
                    // instead.
                    oProject.oDyn.set_Prop("CreationDate", System.DateTime.Now);
                    oProject.oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                }
                else
                {
                    oProject.oDyn.set_Prop("ChangeDate", System.DateTime.Now);
                    oProject.oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);

                    // This snapshot must be read before the UPDATE runs, because it serves as the
                    // before image for the change log.
                    rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjects", $"ProjectID={oProject.ProjectID}");
                }

                //Kürzt den Matchcode bei Überlänge auf 100 Zeichen
                oProject.Matchcode = StringFunctions.Left(oProject.Matchcode, 100);

                // For the insert, sSql2 receives the column list and sSql the matching values; for
                // the update, only sSql is used.
                string sSql = "";
                string sSql2 = "";

                if (bCreate) //wenn neu, dann alle Felder
                {
                    // The condition 1=2 matches no row; the recordset is fetched only for its
                    // column layout, so the builder uses just properties that exist as columns.
                    Recordset rs2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjects", "1=2");

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProject.oDyn, rs2, "", ref sSql2, ref sSql);

                    rs2.Close();

                    string sSqlQry = $"INSERT INTO tdProjects ({sSql2}) VALUES ({sSql})";

                    // Exactly one inserted row counts as success; anything else raises error "3"
                    // and the transaction is rolled back.
                    if (DataMethods2.glDBExecute(oClientInfo, sSqlQry) != 1)
                    {
                        oProject.ProjectID = 0;
                        throw new ProcessException("Fehler bei der Anlage des Projekts", "3");
                    }
                }
                else //ansonsten nur vorhandene Felder
                {
                    // ProjectID is always passed to the builder as a column to leave out.
                    // ProjectNumber is added when no number was sent, so an update without a
                    // number does not overwrite the stored one.
                    string sUnsetting = "ProjectID";
                    if (oProject.ProjectNumber.Length == 0)
                        sUnsetting += ",ProjectNumber";

                    // The builder receives the project's current row together with the dynamic
                    // object to produce the SET part of the update.
                    Recordset rs2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjects", $"ProjectID={oProject.ProjectID}");

                    SoapAPITools.gbBuildUpdateExpression(oClientInfo, oProject.oDyn, rs2, sUnsetting, ref sSql);

                    rs2.Close();

                    // An empty expression means there was nothing to write: no UPDATE runs, and
                    // processing continues with the attributes and the commit.
                    if (!string.IsNullOrEmpty(sSql))
                    {
                        // The update must hit exactly one row, otherwise error "4" is raised and
                        // the transaction is rolled back.
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProjects", sSql, $"ProjectID={oProject.ProjectID}") != 1)
                        {
                            oProject.ProjectID = 0;
                            throw new ProcessException("Fehler bei der Aktualisierung des Projekts", "4");
                        }

                    }
                }

                //Attribute
                if (oProject.Attributes.Count > 0)
                {
                    // Each attribute is normalised by gsCheckAttributeValue2 before use. An
                    // attribute name that does not exist raises error "6", and the catch rolls
                    // back the transaction opened at the start.
                    foreach (DataTypes.Attribute attribute in oProject.Attributes)
                    {
                        string oAttributeName = attribute.AttributeName;
                        string oAttributeValue = attribute.AttributeValue;

                        oAttributeValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, oAttributeName, oAttributeValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, oAttributeName))
                        {
                            //Auflösung des Attributwertes
                            if ((AttributeFields.gsGetAttributeValue(oClientInfo, 6100, oProject.ProjectID, oAttributeName) ?? "") != (oAttributeValue ?? ""))
                            {
                                if (!AttributeFields.gbSetAttributeValue(oClientInfo, 6100, oProject.ProjectID, oAttributeName, oAttributeValue))
                                {
                                    throw new ProcessException("Fehler beim Speichern der Kennzeichen von dem Projekt", "5");
                                }
                            }
                        }
                        else
                        {
                            throw new ProcessException($"Kennzeichen {oAttributeName} existiert nicht", "6");
                        }
                    }
                }

                // Written only on updates whose before image was found; rs2 is read after the
                // changes, so the log compares the old row with the new one.
                if (!bCreate && !rs.EOF)
                {
                    Recordset rs2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjects", $"ProjectID={oProject.ProjectID}");
                    ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Projects", oProject.ProjectID.ToString(), "", rs, rs2);
                }

                // The commit comes after the project row, the attributes and the change log have
                // all succeeded; any earlier throw skips it.
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                //ACHTUNG: Nur die Projekt ID wird benötigt - die restlichen Felder dienen nur zur Referenzierung
                result.Project = oProject;
            }
            catch (ProcessException ex)
            {
                // Validation and processing errors keep their own code. The ID is reset so the
                // caller does not see an ID for a record that was rolled back.
                oClientInfo.LogSysEvent(ex.Message);
                result.SetError(ex.sErrorCode, ex.Message);
                if (oProject != null)
                    oProject.ProjectID = 0;
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                // Any other exception, including the null-project case, is reported with code "1",
                // rolled back, and the ID is reset as well.
                oClientInfo.LogSysEvent(ex.Message);
                result.SetError("1", ex.Message);
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                if (oProject != null)
                    oProject.ProjectID = 0;
            }

            // Errors never leave this method as exceptions; the caller must check the error on the
            // response.
            return result;
        }

        /// <summary>
        /// Löscht ein Projekt
        /// </summary>
        public static ResponseDeleteProject goDeleteProject(ClientInfo oClientInfo, int lProjectID)
        {
            // On success the response carries no data, only the absence of an error.
            ResponseDeleteProject oResponse = new ResponseDeleteProject();

            try
            {
                #region Plausibilitätsprüfung

                // Only 0 is rejected here; any other ID, negative ones included, goes on to the
                // existence check.
                if (lProjectID == 0)
                {
                    throw new ProcessException("Es wurde kein Projekt übergeben", "2");
                }

                // A missing project yields error "3" before any deletion is attempted.
                if (!DataMethods.gbDBExists(oClientInfo, "ProjectID", "tdProjects", $"ProjectID={lProjectID}"))
                {
                    throw new ProcessException("Projekt existiert nicht", "3");
                }

                #endregion

                string msg = string.Empty;
                // The deletion is handed to EntitiesT.gbDeleteEntity under the entity name
                // "Projects". On failure, the text it writes into msg is appended to error "4". No
                // transaction is opened in this method.
                if (!EntitiesT.gbDeleteEntity(oClientInfo, "Projects", lProjectID, ref msg))
                {
                    throw new ProcessException($"Projekt kann nicht gelöscht werden: {msg}", "4");
                }
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            // As in the other methods, errors are reported only through the response object.
            return oResponse;
        }

        /// <summary>
        /// Gibt die Liste der Projektbudgets zurück
        /// </summary>
        public static List<ProjectBudget> glstGetProjectBudgets(ClientInfo oClientInfo)
        {
            // Stays empty when no budget types exist.
            List<ProjectBudget> oBudgets = new List<ProjectBudget>();

            Recordset rs;

            // Lists every budget type with its default amount, ordered by BudgetNumber;
            // goPutProjectBudgetsUsage copies BudgetDesc and BudgetAmount from these rows for new
            // usages.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "BudgetID, BudgetNumber, BudgetDesc, Memo, BudgetAmount", "tdProjectBudgets", "", "", "BudgetNumber");
            while (!rs.EOF)
            {
                ProjectBudget oBudget = new ProjectBudget();

                // Only the five selected columns are copied into the budget's dynamic object.
                DynamicObjectTools.gbInit(oBudget.oDyn, rs);

                // Prozessverzögerung
                SoapAPITools.gProcessDelay(oClientInfo);

                // ***** Setzt die Daten in die Auftragsantwort oAnswer ein *****
                oBudgets.Add(oBudget);

                // Advancing last keeps the EOF test meaningful.
                rs.MoveNext();
            }

            return oBudgets;
        }

        /// <summary>
        /// Gibt die Liste der Projektbudgetzuordnungen zurück
        /// </summary>
        public static List<ProjectBudgetsUsage> glstGetProjectBudgetsUsages(ClientInfo oClientInfo, int lProjectID)
        {
            // One entry per usage row, that is, per project and budget-type pair.
            List<ProjectBudgetsUsage> oUsages = new List<ProjectBudgetsUsage>();

            string sWhereClause = string.Empty;
            // A project ID of 0 or below adds no filter, so the usages of all projects are
            // returned; for example, 12 yields the clause "ProjectID=12".
            if (lProjectID > 0)
            {
                sWhereClause = DataTools.gsClauseAnd(sWhereClause, "ProjectID=" + lProjectID.ToString());
            }

            Recordset rs;

            // Sorted by usage description, not by ID.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProjectBudgetsUsageID, BudgetID, ProjectID, BudgetUsageDesc, BudgetUsageAmount", "tdProjectBudgetsUsage", sWhereClause, "", "BudgetUsageDesc");
            while (!rs.EOF)
            {
                ProjectBudgetsUsage oUsage = new ProjectBudgetsUsage();

                // Copies the selected columns, IDs included, so each entry can be sent back to
                // goPutProjectBudgetsUsage for an update.
                DynamicObjectTools.gbInit(oUsage.oDyn, rs);

                // Prozessverzögerung
                SoapAPITools.gProcessDelay(oClientInfo);

                // ***** Setzt die Daten in die Auftragsantwort oAnswer ein *****
                oUsages.Add(oUsage);

                // Moves to the next usage row.
                rs.MoveNext();
            }

            return oUsages;
        }

        /// <summary>
        /// Legt ein Projektbudget an oder ändert ein bestehenden Projektbudget ab.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oProjectBudgetsUsage"></param>
        public static ResponseProjectBudgetsUsage goPutProjectBudgetsUsage(ClientInfo oClientInfo, ProjectBudgetsUsage oProjectBudgetsUsage)
        {
            // This put runs without a transaction, so each statement takes effect on its own.
            ResponseProjectBudgetsUsage result = new ResponseProjectBudgetsUsage();

            try
            {
                bool bCreate = false;

                #region Plausibilitätsprüfung

                //Prüfung auf Pflichtparameter
                if (oProjectBudgetsUsage == null)
                {
                    // A null argument is reported with the generic code "1" through the second
                    // catch.
                    throw new Exception("Ungültige Projekt-Budget-Daten");
                }

                //Prüfung auf Pflichtparameter
                if (oProjectBudgetsUsage.ProjectID == 0 || oProjectBudgetsUsage.BudgetID == 0)
                {
                    // Both keys are mandatory; error "5" is returned when either one is 0.
                    throw new ProcessException("Projekt und Projekt-Budgettyp sind Pflichtfelder", "5");
                }

                //Prüfung auf Existenz des Projekts
                if (!DataMethods.gbDBExists(oClientInfo, "ProjectID", "tdProjects", "ProjectID=" + oProjectBudgetsUsage.ProjectID.ToString()))
                {
                    throw new ProcessException("Projekt existiert nicht", "6");
                }

                //Prüfung auf Existenz des Budget-Typs
                if (!DataMethods.gbDBExists(oClientInfo, "BudgetID", "tdProjectBudgets", "BudgetID=" + oProjectBudgetsUsage.BudgetID.ToString()))
                {
                    throw new ProcessException("Projekt-Budgettyp existiert nicht", "7");
                }

                // An existing usage may change only its description and amount. For example, usage
                // 7 stored with project 3 and budget 2, sent with budget 4, fails with error "8".
                if (oProjectBudgetsUsage.ProjectBudgetsUsageID > 0)
                {
                    //ID vorhanden aber Projekt-Budget nicht vorhanden
                    if (!DataMethods.gbDBExists(oClientInfo, "ProjectBudgetsUsageID", "tdProjectBudgetsUsage", "ProjectBudgetsUsageID=" + oProjectBudgetsUsage.ProjectBudgetsUsageID.ToString()))
                    {
                        throw new ProcessException("Projekt-Budget existiert nicht", "2");
                    }
                    else if (!DataMethods.gbDBExists(oClientInfo, "ProjectBudgetsUsageID", "tdProjectBudgetsUsage", "ProjectBudgetsUsageID=" + oProjectBudgetsUsage.ProjectBudgetsUsageID.ToString() + " AND ProjectID=" + oProjectBudgetsUsage.ProjectID.ToString() + " AND BudgetID=" + oProjectBudgetsUsage.BudgetID.ToString()))
                    {
                        throw new ProcessException("Das Projekt sowie der Projekt-Budgettyp können nicht geändert werden!", "8");
                    }
                }
                else // ID nicht vorhanden -> Neuanlage versuchen
                {
                    // Any ID of 0 or below means creation, and a project may hold each budget type
                    // only once: a second usage for the same pair fails with error "9".
                    bCreate = true;

                    //Prüfung ob der Budgettyp dem Projekt bereits zugeordnet ist, wenn neu
                    if (DataMethods.glGetDBCount(oClientInfo, "tdProjectBudgetsUsage", "ProjectID=" + oProjectBudgetsUsage.ProjectID.ToString() + " AND BudgetID=" + oProjectBudgetsUsage.BudgetID.ToString()) > 0)
                    {
                        throw new ProcessException("Ein Budgettyp kann nur einmal einem Projekt zugeordnet werden!", "9");
                    }
                }

                #endregion

                if (bCreate)
                {
                    // The new ID is assigned before the insert expression is built, so it becomes
                    // part of the inserted row.
                    oProjectBudgetsUsage.ProjectBudgetsUsageID = RecordID.glGetNextRecordID(oClientInfo, "tdProjectBudgetsUsage");

                    // A new usage left blank takes its defaults from the budget type. For example,
                    // an amount of 0 copies that type's BudgetAmount, and an empty description
                    // copies its BudgetDesc.
                    if (oProjectBudgetsUsage.BudgetUsageDesc.Length == 0)
                    {
                        oProjectBudgetsUsage.BudgetUsageDesc = DataMethods.gsGetDBValue(oClientInfo, "BudgetDesc", "tdProjectBudgets", "BudgetID=" + oProjectBudgetsUsage.BudgetID.ToString());
                    }

                    if (oProjectBudgetsUsage.BudgetUsageAmount == 0)
                    {
                        oProjectBudgetsUsage.BudgetUsageAmount = DataMethods.gcGetDBValue(oClientInfo, "BudgetAmount", "tdProjectBudgets", "BudgetID=" + oProjectBudgetsUsage.BudgetID.ToString());
                    }
                }

                //Kürzt bei Überlänge auf 100 Zeichen
                oProjectBudgetsUsage.BudgetUsageDesc = StringFunctions.Left(oProjectBudgetsUsage.BudgetUsageDesc, 100);

                string sSql = "";
                string sSql2 = "";

                if (bCreate) //wenn neu, dann alle Felder
                {
                    // As for projects, 1=2 fetches no rows; only the column layout is needed for
                    // the insert builder.
                    Recordset rs3 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjectBudgetsUsage", "1=2");

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProjectBudgetsUsage.oDyn, rs3, "", ref sSql2, ref sSql);

                    rs3.Close();

                    string sSqlQry = "INSERT INTO tdProjectBudgetsUsage (" + sSql2 + ") VALUES (" + sSql + ")";

                    // Anything other than exactly one inserted row is reported as error "3".
                    if (DataMethods2.glDBExecute(oClientInfo, sSqlQry) != 1)
                    {
                        throw new ProcessException("Fehler bei der Anlage des Projekt-Budgets", "3");
                    }
                }
                else //ansonsten nur vorhandene Felder
                {
                    // The key columns are left out of the UPDATE; the check above already rejects
                    // any attempt to change them.
                    string sUnsetting = "ProjectBudgetsUsageID,ProjectID,BudgetID";

                    Recordset rs3 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjectBudgetsUsage", "ProjectBudgetsUsageID=" + oProjectBudgetsUsage.ProjectBudgetsUsageID.ToString());

                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oProjectBudgetsUsage.oDyn, rs3, sUnsetting, ref sSql);

                    rs3.Close();

                    // An empty expression skips the UPDATE without error; otherwise it must affect
                    // exactly one row, or error "4" is raised.
                    if (!string.IsNullOrEmpty(sSql))
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProjectBudgetsUsage", sSql, "ProjectBudgetsUsageID=" + oProjectBudgetsUsage.ProjectBudgetsUsageID.ToString()) != 1)
                        {
                            throw new ProcessException("Fehler bei der Aktualisierung des Projekt-Budgets", "4");
                        }
                }

                // The object is returned with its ID and any default values filled in on creation.
                result.ProjectBudgetsUsage = oProjectBudgetsUsage;
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                result.SetError(ex.sErrorCode, ex.Message);
                // The ID is reset on failure, as in goPutProject, although no rollback happens
                // here.
                if (oProjectBudgetsUsage != null)
                    oProjectBudgetsUsage.ProjectBudgetsUsageID = 0;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                // Unexpected failures, including a null argument, use code "1".
                result.SetError("1", ex.Message);
                if (oProjectBudgetsUsage != null)
                    oProjectBudgetsUsage.ProjectBudgetsUsageID = 0;
            }

            return result;
        }

        /// <summary>
        /// Löscht eine Projektbudgetzuordnung
        /// </summary>
        public static ResponseDeleteProjectBudgetsUsage goDeleteProjectBudgetsUsage(ClientInfo oClientInfo, int lProjectBudgetsUsageID)
        {
            // An empty response means the usage was deleted.
            ResponseDeleteProjectBudgetsUsage oResponse = new ResponseDeleteProjectBudgetsUsage();

            try
            {
                #region Plausibilitätsprüfung

                // Only 0 is rejected directly; other IDs must exist in tdProjectBudgetsUsage.
                if (lProjectBudgetsUsageID == 0)
                {
                    throw new ProcessException("Es wurde kein Projekt-Budget übergeben", "2");
                }

                if (!DataMethods.gbDBExists(oClientInfo, "ProjectBudgetsUsageID", "tdProjectBudgetsUsage", $"ProjectBudgetsUsageID={lProjectBudgetsUsageID}"))
                {
                    throw new ProcessException("Projekt-Budget existiert nicht", "3");
                }

                #endregion

                // The delete's return value is not checked, so after passing the existence check
                // the response carries no error.
                DataMethods2.glDBDelete(oClientInfo, "tdProjectBudgetsUsage", $"ProjectBudgetsUsageID={lProjectBudgetsUsageID}");
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }

        /// <summary>
        /// Gibt die Liste der Festkosten zurück
        /// </summary>
        public static List<ProjectOrderPosition> glstGetProjectOrderPositions(ClientInfo oClientInfo, int lProjectID)
        {
            // Fixed-cost positions of one project, or of all projects when no ID is given.
            List<ProjectOrderPosition> oProjectOrderPositions = new List<ProjectOrderPosition>();

            string sWhereClause = string.Empty;
            // A project ID of 0 or below leaves the clause empty, so every position is returned.
            if (lProjectID > 0)
            {
                sWhereClause = DataTools.gsClauseAnd(sWhereClause, "ProjectID=" + lProjectID.ToString());
            }

            Recordset rs;

            // Ordered by position ID. IsCalculated and OrderID are included here, although
            // goPutProjectOrderPosition never writes them.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProjectOrderPosID, ProjectID, ProductID, Quantity, Price, ProjectOrderPosDesc, UseInCalc, IsCalculated, ValuationPrice, OrderID", "tdProjectOrderPos", sWhereClause, "", "ProjectOrderPosID");
            while (!rs.EOF)
            {
                ProjectOrderPosition oProjectOrder = new ProjectOrderPosition();

                // Copies all selected columns into the position's dynamic object.
                DynamicObjectTools.gbInit(oProjectOrder.oDyn, rs);

                // Prozessverzögerung
                SoapAPITools.gProcessDelay(oClientInfo);

                // ***** Setzt die Daten in die Auftragsantwort oAnswer ein *****
                oProjectOrderPositions.Add(oProjectOrder);

                // Advances to the next position row.
                rs.MoveNext();
            }

            return oProjectOrderPositions;
        }

        /// <summary>
        /// Legt ein Festkosten an oder ändert ein bestehenden Festkosten ab.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oProjectOrderPosition"></param>
        public static ResponseProjectOrderPosition goPutProjectOrderPosition(ClientInfo oClientInfo, ProjectOrderPosition oProjectOrderPosition)
        {
            // Runs without a transaction, like the budget-usage put.
            ResponseProjectOrderPosition result = new ResponseProjectOrderPosition();

            try
            {
                bool bCreate = false;

                #region Plausibilitätsprüfung

                //Prüfung auf Pflichtparameter
                if (oProjectOrderPosition == null)
                {
                    // A null argument becomes error code "1" through the generic catch.
                    throw new Exception("Ungültige Festkosten-Daten");
                }

                //Prüfung auf Pflichtparameter
                if (oProjectOrderPosition.ProjectID == 0 || oProjectOrderPosition.ProductID == 0)
                {
                    // Both the project and the product are mandatory; error "5" is returned when
                    // either is 0.
                    throw new ProcessException("Projekt und Artikel sind Pflichtfelder", "5");
                }

                //Prüfung auf Existenz des Projekts
                if (!DataMethods.gbDBExists(oClientInfo, "ProjectID", "tdProjects", $"ProjectID={oProjectOrderPosition.ProjectID}"))
                {
                    throw new ProcessException("Projekt existiert nicht", "6");
                }

                //Prüfung auf Existenz des Artikels
                if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", $"ProductID={oProjectOrderPosition.ProductID}"))
                {
                    throw new ProcessException("Artikel existiert nicht", "7");
                }

                // As with budget usages, an existing position must exist, error "2", and must keep
                // its project and product, error "8"; any other ID means creation.
                if (oProjectOrderPosition.ProjectOrderPosID > 0)
                {
                    //ID vorhanden aber Festkosten nicht vorhanden
                    if (!DataMethods.gbDBExists(oClientInfo, "ProjectOrderPosID", "tdProjectOrderPos", $"ProjectOrderPosID={oProjectOrderPosition.ProjectOrderPosID}"))
                    {
                        throw new ProcessException("Festkosten existieren nicht", "2");
                    }
                    else if (!DataMethods.gbDBExists(oClientInfo, "ProjectOrderPosID", "tdProjectOrderPos", $"ProjectOrderPosID={oProjectOrderPosition.ProjectOrderPosID} AND ProjectID={oProjectOrderPosition.ProjectID} AND ProductID={oProjectOrderPosition.ProductID}"))
                    {
                        throw new ProcessException("Das Projekt sowie der Artikel können nicht geändert werden!", "8");
                    }
                }
                else // ID nicht vorhanden -> Neuanlage versuchen
                {
                    bCreate = true;
                }

                #endregion

                if (bCreate)
                {
                    // The new ID is assigned first, so it is included in the insert.
                    oProjectOrderPosition.ProjectOrderPosID = RecordID.glGetNextRecordID(oClientInfo, "tdProjectOrderPos");

                    // On creation only, a price of 0 is replaced by the product price calculated
                    // for the project's customer.
                    if (oProjectOrderPosition.Price == 0)
                    {
                        var CustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdProjects", $"ProjectID={oProjectOrderPosition.ProjectID}");
                        oProjectOrderPosition.Price = Sales.Prices.SalesPrices.gcGetProductPrice(oClientInfo, CustomerID, oProjectOrderPosition.ProductID, 1, -1);
                    }

                    // A valuation price of 0 is read from stock info for variant 0. With
                    // DivisionDependency set and client division 2, the filter ends in
                    // "DivisionNr=2"; without it, it ends in "DivisionNr=0".
                    if (oProjectOrderPosition.ValuationPrice == 0)
                    {
                        var sWhere = $"ProductID={oProjectOrderPosition.ProductID} AND VariantID=0 ";
                        var DivisionDependency = DataMethods.gbGetDBValue(oClientInfo, "DivisionDependency", "tdProducts", $"ProductID={oProjectOrderPosition.ProductID}");
                        if (DivisionDependency)
                        {
                            sWhere += $" AND DivisionNr={oClientInfo.oClientProperties.lDivisionNr}";
                        }
                        else
                        {
                            sWhere += " AND DivisionNr=0";
                        }
                        oProjectOrderPosition.ValuationPrice = DataMethods.gcGetDBValue(oClientInfo, "ValuationPrice", "tdProductStockInfo", sWhere);
                    }
                }
                else
				{
                    // Preis nicht ändern
                    oProjectOrderPosition.oDyn.set_Prop("PriceManual", true);
				}

                //Kürzt bei Überlänge auf 100 Zeichen
                oProjectOrderPosition.ProjectOrderPosDesc = StringFunctions.Left(oProjectOrderPosition.ProjectOrderPosDesc, 100);

                string sSql = "";
                string sSql2 = "";
                // IsCalculated and OrderID are listed as columns to leave out on both paths, so a
                // request cannot set them directly.
                string sUnsetting = "IsCalculated,OrderID";
                if (bCreate) //wenn neu, dann alle Felder
                {
                    // Fetches no rows; the insert builder needs only the column layout of
                    // tdProjectOrderPos.
                    Recordset rs3 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjectOrderPos", "1=2");

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProjectOrderPosition.oDyn, rs3, sUnsetting, ref sSql2, ref sSql);

                    rs3.Close();

                    string sSqlQry = $"INSERT INTO tdProjectOrderPos ({sSql2}) VALUES ({sSql})";

                    // Anything other than exactly one inserted row raises error "3".
                    if (DataMethods2.glDBExecute(oClientInfo, sSqlQry) != 1)
                    {
                        throw new ProcessException("Fehler bei der Anlage der Festkosten", "3");
                    }
                }
                else //ansonsten nur vorhandene Felder
                {
                    // On update, the key columns are also left out, matching the check that
                    // forbids changing the project or the product.
                    sUnsetting += ",ProjectOrderPosID,ProjectID,ProductID";

                    Recordset rs3 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProjectOrderPos", $"ProjectOrderPosID={oProjectOrderPosition.ProjectOrderPosID}");

                    // Builds the SET part from the dynamic object against the position's current
                    // row.
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oProjectOrderPosition.oDyn, rs3, sUnsetting, ref sSql);

                    rs3.Close();

                    // An empty expression skips the UPDATE; otherwise it must affect exactly one
                    // row, or error "4" is raised.
                    if (!string.IsNullOrEmpty(sSql))
                        if (DataMethods2.glDBUpdate(oClientInfo, "tdProjectOrderPos", sSql, $"ProjectOrderPosID={oProjectOrderPosition.ProjectOrderPosID}") != 1)
                        {
                            throw new ProcessException("Fehler bei der Aktualisierung der Festkosten", "4");
                        }
                }

                // Returns the position with its assigned ID and any prices filled in on creation.
                result.ProjectOrderPosition = oProjectOrderPosition;
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                result.SetError(ex.sErrorCode, ex.Message);
                // The ID is reset so a failed create does not hand back a number that was never
                // stored.
                if (oProjectOrderPosition != null)
                    oProjectOrderPosition.ProjectOrderPosID = 0;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                result.SetError("1", ex.Message);
                if (oProjectOrderPosition != null)
                    oProjectOrderPosition.ProjectOrderPosID = 0;
            }

            return result;
        }

        /// <summary>
        /// Löscht ein Festkosten;
        /// </summary>
        public static ResponseDeleteProjectOrderPosition goDeleteProjectOrderPosition(ClientInfo oClientInfo, int lProjectOrderPosID)
        {
            // An empty response signals a successful delete.
            ResponseDeleteProjectOrderPosition oResponse = new ResponseDeleteProjectOrderPosition();

            try
            {
                #region Plausibilitätsprüfung

                // Only 0 is rejected directly; other IDs must exist in tdProjectOrderPos.
                if (lProjectOrderPosID == 0)
                {
                    throw new ProcessException("Es wurde keine Festkosten übergeben", "2");
                }

                if (!DataMethods.gbDBExists(oClientInfo, "ProjectOrderPosID", "tdProjectOrderPos", $"ProjectOrderPosID={lProjectOrderPosID}"))
                {
                    throw new ProcessException("Festkosten existieren nicht", "3");
                }

                // Positions whose IsCalculated flag is set cannot be deleted and return error "4".
                if (DataMethods.gbGetDBValue(oClientInfo, "IsCalculated", "tdProjectOrderPos", $"ProjectOrderPosID={lProjectOrderPosID}"))
                {
                    throw new ProcessException("Festkosten sind bereits abgerechnet", "4");
                }

                #endregion

                // Runs only after all three checks pass; the affected row count is not examined.
                DataMethods2.glDBDelete(oClientInfo, "tdProjectOrderPos", $"ProjectOrderPosID={lProjectOrderPosID}");
            }
            catch (ProcessException ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError(ex.sErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }

        /// <summary>
        /// Gibt die Liste der Projektgruppen zurück
        /// </summary>
        public static List<ProjectGroup> glstGetProjectGroups(ClientInfo oClientInfo)
        {
            // Stays empty when no groups exist.
            List<ProjectGroup> oProjectGroups = new List<ProjectGroup>();

            Recordset rs;

            // Left empty, so every group is returned.
            string sWhere = string.Empty;

            // ProjectGroupTree is selected along with the name and description; groups are sorted
            // by name.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProjectGroupName, ProjectGroupDesc, ProjectGroupTree", "tdProjectGroups", sWhere, "", "ProjectGroupName");
            while (!rs.EOF)
            {
                ProjectGroup oAnswer = new ProjectGroup();

                // Copies the three selected columns into the group's dynamic object.
                DynamicObjectTools.gbInit(oAnswer.oDyn, rs);

                // Prozessverzögerung
                SoapAPITools.gProcessDelay(oClientInfo);

                // ***** Setzt die Daten in die Auftragsantwort oAnswer ein *****
                oProjectGroups.Add(oAnswer);

                // Advancing last keeps the EOF test meaningful.
                rs.MoveNext();
            }

            return oProjectGroups;
        }
    }
}
