/*
 * Runs and configures SEO check tasks per profile. Per-profile enable flags live in
 * tdSEOCheckProfileTasks and name/value settings in tdSEOCheckTaskSettings. gbCheckTasks loads the
 * profile-wide settings, collects the tasks to run, and loads each parent group's settings once.
 * It then hands both settings objects to an SEOCheckTask and calls gbPerformTask. Enable flags are
 * written as -1 for on and 0 for off, and gbToggleTaskEnabled calls gbCreateProfileTaskRecord
 * first so its update has a row to hit.
 */
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class SEOCheckTools
    {

        #region public methods

        /// <summary>
        /// Passes a single-task ID of 0, which makes the other overload run every enabled child
        /// task of the profile.
        /// </summary>
        public static bool gbCheckTasks(ClientInfo oClientInfo, int lProfileID)
        {
            return gbCheckTasks(oClientInfo, lProfileID, 0);
        }

        public static bool gbCheckTasks(ClientInfo oClientInfo, int lProfileID, int lSingleTaskID)
        {
            // Settings stored under TaskID -1 serve as profile-wide settings, and the same object
            // is shared by every task in this run.
            DynamicObject oProfileSettings = goGetTaskSettings(oClientInfo, lProfileID, -1);
            List<int> alTasks = new List<int>();

            // Any positive ID runs just that task, without checking its enable flag or whether it
            // belongs to the profile.
            if (lSingleTaskID > 0)
            {
                alTasks.Add(lSingleTaskID);
            }
            else
            {
                // Only rows with IsEnabled=-1 and a non-zero ParentTaskID are taken, so
                // group-level tasks (parent 0) are never executed themselves.
                FastRecordset frsTasks = DataMethods.gfrsGetFastRecordset(oClientInfo, "T.TaskID", "tdSEOCheckProfileTasks PT INNER JOIN tdSEOCheckTasks T ON T.TaskID=PT.TaskID",
                                                                          "PT.ProfileID=" + lProfileID + " AND PT.IsEnabled=-1 AND T.ParentTaskID <> 0", "",
                                                                          "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!frsTasks.EOF)
                {
                    alTasks.Add(frsTasks[0].lValue);
                    frsTasks.MoveNext();
                }
            }

            Dictionary<int, DynamicObject> dicTaskGroupSettings = new Dictionary<int, DynamicObject>();
            SEOCheckTask oTask = null;

            foreach (int lTaskID in alTasks)
            {
                // If the task row is missing, the default 0 is used as the group ID, and the
                // settings stored for group 0 are loaded.
                int lGroupTaskID = DataMethods.glGetDBValue(oClientInfo, "ParentTaskID", "tdSEOCheckTasks", "TaskID=" + lTaskID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Loads each group's settings once per run. For example, tasks 11 and 12 under
                // group 10 cause a single settings query for group 10.
                if (!dicTaskGroupSettings.ContainsKey(lGroupTaskID))
                    dicTaskGroupSettings.Add(lGroupTaskID, goGetTaskSettings(oClientInfo, lProfileID, lGroupTaskID));
                oTask = new SEOCheckTask(oClientInfo, lProfileID, lTaskID, lGroupTaskID);
                oTask.oTaskGroupSettings = dicTaskGroupSettings[lGroupTaskID];
                oTask.oProfileSettings = oProfileSettings;
                // The result of gbPerformTask is not inspected, so the method returns true once
                // every listed task has been handed over.
                oTask.gbPerformTask();
            }
            return true;
        }

        /// <summary>
        /// Each PropertyName/PropertyValue row for the task and profile becomes one property of the
        /// returned object. When there are no rows, an empty object is returned.
        /// </summary>
        public static DynamicObject goGetTaskSettings(ClientInfo oClientInfo, int lProfileID, int lTaskID)
        {
            DynamicObject oSettings = new DynamicObject();
            QueryParams oParams = new QueryParams("TaskID", lTaskID);
            oParams.AddParam("ProfileID", lProfileID);
            FastRecordset frsSettings = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "PropertyName, PropertyValue", "tdSEOCheckTaskSettings", "TaskID=@TaskID AND ProfileID=@ProfileID",
                                                                           oParams, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!frsSettings.EOF)
            {
                oSettings.set_Prop(frsSettings[0].sValue, frsSettings[1].sValue);
                frsSettings.MoveNext();
            }
            return oSettings;
        }

        /// <summary>
        /// Rewrites the flag on every existing row of the profile; tasks without a row in
        /// tdSEOCheckProfileTasks stay untouched.
        /// </summary>
        public static bool gbToggleAllTaskEnable(ClientInfo oClientInfo, int lProfileID, bool bEnable)
        {
            int lIsEnabled = 0;
            if (bEnable)
                lIsEnabled = -1;

            // Zero affected rows counts as failure, which includes a profile that has no task rows
            // yet.
            if (DataMethods2.glDBUpdate(oClientInfo, "tdSEOCheckProfileTasks", "IsEnabled=" + lIsEnabled, "ProfileID=" + lProfileID) == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Beim Speichern des Wertes ist ein Fehler aufgetreten."));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ensures the row exists and writes the flag. It then applies the same flag recursively to
        /// every task whose ParentTaskID is this task, so toggling a group toggles its whole
        /// subtree.
        /// </summary>
        public static bool gbToggleTaskEnabled(ClientInfo oClientInfo, int lTaskID, int lProfileID, bool bEnabeld)
        {
            gbCreateProfileTaskRecord(oClientInfo, lTaskID, lProfileID);
            int lIsEnabled = 0;
            if (bEnabeld)
                lIsEnabled = -1;
            if (DataMethods2.glDBUpdate(oClientInfo, "tdSEOCheckProfileTasks", "IsEnabled=" + lIsEnabled,
                                        "TaskID=" + lTaskID + " AND ProfileID=" + lProfileID) == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Beim Speichern des Wertes ist ein Fehler aufgetreten."));
                return false;
            }

            FastRecordset frsSubTasks = DataMethods.gfrsGetFastRecordset(oClientInfo, "TaskID", "tdSEOCheckTasks", "ParentTaskID=" + lTaskID,
                                                                         "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!frsSubTasks.EOF)
            {
                // Each recursive call also creates the subtask's own profile row if it is missing.
                gbToggleTaskEnabled(oClientInfo, frsSubTasks[0].lValue, lProfileID, bEnabeld);
                frsSubTasks.MoveNext();
            }
            return true;
        }

        /// <summary>
        /// Inserts a row holding only TaskID and ProfileID when none exists. The insert result is
        /// not checked, and the method returns true in every case.
        /// </summary>
        public static bool gbCreateProfileTaskRecord(ClientInfo oClientInfo, int lTaskID, int lProfileID)
        {
            if (!DataMethods.gbDBExists(oClientInfo, "*", "tdSEOCheckProfileTasks", "TaskID=" + lTaskID + " AND ProfileID=" + lProfileID,
                                        PublicEnums.wfEnumDataSources.wfDataSourceClient))
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdSEOCheckProfileTasks (TaskID, ProfileID) VALUES (" + lTaskID + "," + lProfileID + ")");
            return true;
        }

        /// <summary>
        /// Upserts one setting: a missing row is inserted first, then its value is updated, so both
        /// new and existing settings go through the same update.
        /// </summary>
        public static bool gbSaveTaskSetting(ClientInfo oClientInfo, int lTaskID, int lProfielID, string sPropertyName, string sPropertyValue)
        {
            if (string.IsNullOrEmpty(sPropertyName))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Abspeichern einer Einstellung. Ein Parameter wurde nicht übergeben oder ist leer."));
                return false;
            }

            string sWhere;
            string sFields = "PropertyValue";
            // The same filter is used for the existence check and for the final update.
            sWhere = "TaskID=" + lTaskID + " AND ProfileID=" + lProfielID + " AND PropertyName=" + sPropertyName.gs2Sql();
            string sTable = "tdSEOCheckTaskSettings";

            if (!DataMethods.gbDBExists(oClientInfo, sFields, sTable, sWhere, PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                // The new row gets no value here; the update below fills in PropertyValue.
                string sSQL = "INSERT INTO tdSEOCheckTaskSettings(ProfileID,TaskID,PropertyName) "
                              + " VALUES (" + lProfielID + "," + lTaskID + "," + sPropertyName.gs2Sql() + ")";
                if (DataMethods2.glDBExecute(oClientInfo, sSQL, PublicEnums.wfEnumDataSources.wfDataSourceClient, false) != 1)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen einer neuen Einstellung."));
                    return false;
                }
            }
            string sSet = "PropertyValue=" + sPropertyValue.gs2Sql();
            int lReturn = DataMethods2.glDBUpdate(oClientInfo, sTable, sSet, sWhere);

            // Anything other than exactly one affected row counts as failure, so duplicate rows
            // with the same name also fail.
            if (lReturn != 1)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Abspeichern einer Einstellung."));
                return false;
            }
            return true;
        }
        #endregion
    }
}
