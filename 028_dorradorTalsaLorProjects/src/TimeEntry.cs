/*
 * Represents one time booking row of tdHiringTimes together with its add-on rows in
 * tdHiringTimeAddOns, which are held in memory as a collection of dynamic objects. bLoad reads a
 * row by EntryID into the private fields and then appends its add-ons; bSave checks the period
 * lock, fills default user and resource, optionally recalculates the amount, then updates or
 * inserts the row and rewrites the add-ons. lInit marks the object as new, so the next bSave
 * inserts instead of updating. The client info kept by bLoad or lInit is what mdCalcAmount uses,
 * so one of these must run before an amount is calculated.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Projects
{
    public class TimeEntry
    {
        #region Public Enumerations

        /// <summary>
        /// The mode only chooses the arguments for gdGetAvailableAmountInIntervall in mdCalcAmount:
        /// net passes "100" and two true flags, Gross passes "0" and leaves the remaining arguments
        /// at their defaults.
        /// </summary>
        public enum wfEnumAmountCalcMode
        {
            Gross = 0,
            net = -1
        }

        #endregion

        #region Public Fields

        /// <summary>
        /// Public field with no property, read only by mdCalcAmount; it defaults to net.
        /// </summary>
        public wfEnumAmountCalcMode lAmountCalcMode = wfEnumAmountCalcMode.net;
        #endregion

        #region Private Fields

        private System.DateTime mdtWorkingDate; // Buchungsdatum
        private System.DateTime mdtStartTime; // Anfangszeit
        private System.DateTime mdtEndTime; // Endzeit
        private decimal mdAmount; // Kostenbetrag
        private int mlEntityID; // Entitaet falls direkt verlinkt
        private int mlRecordID; // Record falls direkt verlinkt
        private int mlTimeTypeID; // ID der Zeitart
        private int mlActivityID;
        private int mlEntryID; // ID des Zeiteintrags
        private int mlResourceID; // ID der Ressource
        private string msUserInitials; // Kürzel des Users
        private string msEntryDesc;
        private string msEntryMemo;
        /// <summary>
        /// When true, dSetAmount and bSave overwrite mdAmount with the calculated value; when
        /// false, mdAmount keeps whatever was assigned through dAmount.
        /// </summary>
        private bool mbCalcAmount = false; // Kostenhöhe für diesen Eintrag anhand der Ressource und Zeitraum berechnen und in mdAmount ablegen

        /// <summary>
        /// Set by lInit and cleared after an insert; while true, bSave inserts even when mlEntryID
        /// already holds a caller-supplied ID.
        /// </summary>
        private bool bIsNewEntry = false;
        /// <summary>
        /// Assigned only by bLoad and lInit; mdCalcAmount passes this object, not the client info
        /// handed to dSetAmount or bSave, to the amount calculation.
        /// </summary>
        private dorrador.Sys.Data.ClientInfo moClientinfo;
        /// <summary>
        /// Stays null until the first bAddAddOn call; each item is a DynamicObject with AddOnID and
        /// Amount properties, and a null collection makes mbStoreAddOns leave the database add-ons
        /// untouched.
        /// </summary>
        private Collection mColAddOns;

        /// <summary>
        /// Stored in the IsRunning column as a plain integer; bLoad and bSave copy it without
        /// interpreting it.
        /// </summary>
        private int mlIsRunning = 0;
        #endregion

        #region Public Methods

        /// <summary>Funktion um einen Kostenbetrag für den Zeiteintrag anhand der Ressource
        /// und dem Zeitraum zu ermitteln</summary>
        /// <param name="oClientinfo">Clientinfoobjekt</param>
        /// <returns>Den berechneten Betrag für diesen Zeitraum</returns>
        public decimal dSetAmount(ClientInfo oClientinfo)
        {
            // Recalculates only when working date, start and end all differ from dtNull, the calc
            // flag is set and start is strictly before end; for example, start 08:00 and end 08:00
            // skip recalculation and the stored mdAmount is returned unchanged.
            if (mdtStartTime != dorrador.Sys.Tools.DataTypeFunctions.dtNull &&
                mdtEndTime != dorrador.Sys.Tools.DataTypeFunctions.dtNull &&
                mdtWorkingDate != dorrador.Sys.Tools.DataTypeFunctions.dtNull)
            {
                if (mbCalcAmount && (mdtStartTime < mdtEndTime))
                    mdAmount = mdCalcAmount();
            }
            return mdAmount;
        }
        /// <summary> POS: 10080
        /// Sub fügt einen Zuschlag hinzu o ändert einen bestehenden </summary>
        /// <param name="lAmount">Wert des Zuschlags</param>
        public bool bAddAddOn(ClientInfo oClientinfo, int lAddOnID, int lAmount = 1)
        {
            try
            {
                if (mColAddOns == null)
                    mColAddOns = new Collection(); ;
                // Every call appends a new item; an existing item with the same AddOnID is not
                // changed, so two calls with one ID give two items and later two database rows.
                DynamicObject oDyn = new DynamicObject();
                oDyn.set_Prop("AddOnID", lAddOnID);
                oDyn.set_Prop("Amount", lAmount);
                mColAddOns.Add(oDyn);
                return true;
            }
            catch (System.Exception e)
            {
                // On any exception the message is logged and false is returned; nothing else is
                // rolled back.
                oClientinfo.LogSysEvent("bAddAddOn: " + e.Message);
            }
            return false;
        }
        /// <summary> POS: 10080
        /// Sub entfernt einen Zuschlag </summary>
        public bool bRemoveAddOn(ClientInfo oClientinfo, int lAddOnID)
        {
            int i;
            try
            {
                i = 0;
                // A null collection means nothing was ever added, which counts as success.
                if (mColAddOns == null)
                    return true;
                // i tracks the position of the current item so that Remove is called with the
                // index of the item whose AddOnID matches; items without an AddOnID property read
                // as 0.
                foreach (DynamicObject oDyn in mColAddOns)
                {
                    if (oDyn.get_lProp("AddOnID", 0) == lAddOnID)
                        mColAddOns.Remove(i);
                    i++;
                }
                return true;
            }
            catch (System.Exception e)
            {
                oClientinfo.LogSysEvent("bRemoveAddOn: " + e.Message);
            }
            return false;
        }
        #endregion

        #region Public Properties

        public int lIsRunning
        {
            get
            {
                return mlIsRunning;
            }

            set
            {
                mlIsRunning = value;
            }
        }
        /// <summary>
        /// Plain accessors without checks follow; setting a value here only changes the field, and
        /// nothing is written to the database until bSave runs.
        /// </summary>
        public bool bCalculateAmount
        {
            get
            {
                return mbCalcAmount;
            }

            set
            {
                mbCalcAmount = value;
            }
        }

        public int lEntryID
        {
            get
            {
                return mlEntryID;
            }

            set
            {
                mlEntryID = value;
            }
        }

        public System.DateTime dtWorkingDate
        {
            get
            {
                return mdtWorkingDate;
            }

            set
            {
                mdtWorkingDate = value;
            }
        }

        public System.DateTime dtStartTime
        {
            get
            {
                return mdtStartTime;
            }

            set
            {
                mdtStartTime = value;
            }
        }

        public System.DateTime dtEndTime
        {
            get
            {
                return mdtEndTime;
            }

            set
            {
                mdtEndTime = value;
            }
        }

        public int lEntityID
        {
            get
            {
                return mlEntityID;
            }

            set
            {
                mlEntityID = value;
            }
        }

        public int lRecordID
        {
            get
            {
                return mlRecordID;
            }

            set
            {
                mlRecordID = value;
            }
        }

        /// <summary>
        /// A value set here is overwritten by bSave whenever bCalculateAmount is true, start is
        /// before end and a working date is set.
        /// </summary>
        public decimal dAmount
        {
            get
            {
                return mdAmount;
            }
            set
            {
                mdAmount = value;
            }
        }

        public int lTimeTypeID
        {
            get
            {
                return mlTimeTypeID;
            }

            set
            {
                mlTimeTypeID = value;
            }
        }

        public int lActivityID
        {
            get
            {
                return mlActivityID;
            }

            set
            {
                mlActivityID = value;
            }
        }

        public int lResourceID
        {
            get
            {
                return mlResourceID;
            }

            set
            {
                mlResourceID = value;
            }
        }

        public string sUserInitials
        {
            get
            {
                return msUserInitials;
            }

            set
            {
                msUserInitials = value;
            }
        }

        public string sEntryDesc
        {
            get
            {
                return msEntryDesc;
            }

            set
            {
                msEntryDesc = value;
            }

        }

        /// <summary>
        /// bSave writes the memo through this property; bLoad does not read the Memo or Amount
        /// columns, so those two keep the values they had before loading.
        /// </summary>
        public string sEntryMemo
        {
            get
            {
                return msEntryMemo;
            }

            set
            {
                msEntryMemo = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary> Läd einen Zeiteintrag</summary>
        /// <param name="oclientinfo">Clientinfoobjekt</param>
        /// <param name="mlEntryID">Zeiteintrag ID</param>
        /// <returns>true wenn Zeiteintrag gefunden wurde</returns>
        public bool bLoad(dorrador.Sys.Data.ClientInfo oclientinfo, int mlEntryID)
        {
            dorrador.Sys.Data.Recordset orst;
            bool bLoad = false;
            string SQLSelect;

            try
            {
                // The client info and the requested ID are stored before the query, so they stay
                // set even when no row is found.
                this.moClientinfo = oclientinfo;
                this.mlEntryID = mlEntryID;
                // The parameter mlEntryID shadows the field of the same name; the integer is
                // concatenated directly, so no quoting is needed.
                SQLSelect = " SELECT * FROM tdHiringTimes WHERE EntryID="
                              + mlEntryID.ToString();
                orst = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetDirect(oclientinfo, SQLSelect);
                // Only the first returned row is read; when there is none, the fields keep their
                // previous values and false is returned.
                if (!orst.EOF)
                {
                    mdtWorkingDate = orst.get_Item("WorkingDate").dtValue;
                    mdtStartTime = orst.get_Item("StartTime").dtValue;
                    mdtEndTime = orst.get_Item("EndTime").dtValue;
                    mlActivityID = orst.get_Item("ActivityID").lValue;
                    mlEntityID = orst.get_Item("EntityID").lValue;
                    mlRecordID = orst.get_Item("RecordID").lValue;
                    mlTimeTypeID = orst.get_Item("TimeTypeID").lValue;
                    mlResourceID = orst.get_Item("ResourceID").lValue;
                    msUserInitials = orst.get_Item("UserInitials").sValue;
                    msEntryDesc = orst.get_Item("EntryDesc").sValue;
                    mlIsRunning = orst.get_Item("IsRunning").lValue;
                    bLoad = true;
                }

                // The recordset is closed before the add-on query opens another one. mbLoadAddOns
                // appends without clearing mColAddOns, so loading twice into one object leaves
                // each add-on in the collection twice.
                orst.Close();
                if (bLoad)
                    mbLoadAddOns(oclientinfo);
            }
            catch (System.Exception e)
            {
                oclientinfo.LogSysEvent("timeEntry.bLoad:Error loading timeentry: "
                                        + e.Message);
            }
            return bLoad;
        }
        /// <summary> Speichert einen Zeiteintrag</summary>
        /// <param name="oclientinfo">Clientinfoobjekt</param>
        /// <returns>true wenn erfolgreich</returns>
        public bool bSave(dorrador.Sys.Data.ClientInfo oclientinfo)
        {
            string SQLInsert, SQLUpdate, SQLWhr;
            int lRecordsAffected;
            bool bSave = false;

            try
            {
                // The lock check runs only when the general property is enabled; a locked period
                // adds an error to oErrors and returns before the entry or its add-ons are
                // written.
                if (GeneralProperties.gbGetGeneralProperty(oclientinfo, "LockTimeEntriesInLockedPeriods"))
                {
                    int lPeriod = Period.glDate2Period(oclientinfo, mdtWorkingDate);
                    if (Period.gbPeriodLocked(oclientinfo, lPeriod))
                    {
                        oclientinfo.oErrors.bAdd("Periode ist gesperrt für das Datum: " + mdtWorkingDate.ToShortDateString());
                        return false;
                    }
                }

                // The initials must be filled before the resource lookup below, because
                // glCreateUserResource receives them.
                if (string.IsNullOrEmpty(msUserInitials))
                    msUserInitials = oclientinfo.oClientProperties.sCurrentUser;
                if (mlResourceID == 0)
                    mlResourceID = dorrador.TalsaLor.Resources.ToolFunctions.glCreateUserResource(oclientinfo, msUserInitials);
                // The resource must already be resolved here, because mdCalcAmount calculates the
                // amount for mlResourceID.
                if (mbCalcAmount && (mdtStartTime < mdtEndTime) && (mdtWorkingDate != dorrador.Sys.Tools.DataTypeFunctions.dtNull))
                    mdAmount = mdCalcAmount();
                if (mlEntityID == 9100)
                { // Freie Zeiten, hier die Zeitart (ZeittypID) als Entity speichern
                    // A non-zero RecordID is kept as given; only 0 is replaced by the time type
                    // ID.
                    if (mlRecordID == 0)
                        mlRecordID = mlTimeTypeID;
                }
                // After lInit, mlEntryID is 0 and bIsNewEntry is true, so the insert branch runs;
                // after a successful bLoad, the ID is positive and the flag is false, so the row
                // is updated.
                if ((mlEntryID > 0) && !bIsNewEntry)
                {
                    SQLWhr = " EntryID=" + mlEntryID.ToString();
                    // Dates, times and strings go through the DataTools helpers and the amount
                    // through DataTypeFunctions.Str; integers are appended as plain text.
                    SQLUpdate = " WorkingDate=" + dorrador.Sys.Data.DataTools.gsDate2Sql(mdtWorkingDate);
                    SQLUpdate = SQLUpdate + ",StartTime=" + dorrador.Sys.Data.DataTools.gsTime2Sql(mdtStartTime);
                    SQLUpdate = SQLUpdate + ",EndTime=" + dorrador.Sys.Data.DataTools.gsTime2Sql(mdtEndTime);
                    SQLUpdate = SQLUpdate + ",ActivityID=" + mlActivityID.ToString();
                    SQLUpdate = SQLUpdate + ",EntityID=" + mlEntityID.ToString();
                    SQLUpdate = SQLUpdate + ",RecordID=" + mlRecordID.ToString();
                    SQLUpdate = SQLUpdate + ",TimeTypeID=" + mlTimeTypeID.ToString();
                    SQLUpdate = SQLUpdate + ",UserInitials=" + dorrador.Sys.Data.DataTools.gsStr2Sql(msUserInitials);
                    SQLUpdate = SQLUpdate + ",ResourceID=" + mlResourceID.ToString();
                    SQLUpdate = SQLUpdate + ",EntryDesc=" + dorrador.Sys.Data.DataTools.gsStr2Sql(msEntryDesc);
                    SQLUpdate = SQLUpdate + ",Amount=" + dorrador.Sys.Tools.DataTypeFunctions.Str(mdAmount);
                    SQLUpdate = SQLUpdate + ",Memo=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntryMemo);
                    SQLUpdate = SQLUpdate + ",IsRunning=" + mlIsRunning.ToString();
                    // When no row matches the EntryID, the affected count is 0, so bSave returns
                    // false and add-ons are not stored.
                    lRecordsAffected = dorrador.Sys.Data.DataMethods2.glDBUpdate(oclientinfo, "tdHiringTimes", SQLUpdate, SQLWhr);
                }
                else
                {
                    // A new ID is taken from the record ID counter only when none was set; an ID
                    // assigned through lEntryID after lInit is inserted as given.
                    if (mlEntryID == 0)
                        mlEntryID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oclientinfo, "tdHiringTimes");
                    SQLInsert = " INSERT tdHiringTimes (WorkingDate,StartTime,EndTime,ActivityID,EntityID,RecordID,TimeTypeID,EntryID,UserInitials,ResourceID,EntryDesc,Amount,Memo,IsRunning) VALUES ("
                     + dorrador.Sys.Data.DataTools.gsDate2Sql(mdtWorkingDate) + ","
                     + dorrador.Sys.Data.DataTools.gsTime2Sql(mdtStartTime) + ","
                     + dorrador.Sys.Data.DataTools.gsTime2Sql(mdtEndTime) + ","
                     + mlActivityID.ToString() + ","
                     + mlEntityID.ToString() + ","
                     + mlRecordID.ToString() + ","
                     + mlTimeTypeID.ToString() + ","
                     + mlEntryID.ToString() + ","
                     + dorrador.Sys.Data.DataTools.gsStr2Sql(msUserInitials) + ","
                     + mlResourceID.ToString() + ","
                     + dorrador.Sys.Data.DataTools.gsStr2Sql(msEntryDesc) + ","
                     + dorrador.Sys.Tools.DataTypeFunctions.Str(mdAmount) + ","
                     + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntryMemo) + ","
                     + mlIsRunning.ToString() + ")";
                    lRecordsAffected = dorrador.Sys.Data.DataMethods2.glDBExecute(oclientinfo, SQLInsert);
                    // Cleared once the insert statement has run, so the next bSave on this object
                    // updates the same EntryID.
                    bIsNewEntry = false;
                }
                if (lRecordsAffected > 0)
                    bSave = true;
                // Add-ons are rewritten only after the main row was written, because they
                // reference mlEntryID.
                if (bSave)
                    mbStoreAddOns(oclientinfo);
            }
            catch (System.Exception e)
            {
                oclientinfo.LogSysEvent("timeEntry.bSave:Error loading timeentry: " + e.Message);
            }
            return bSave;
        }
        /// <summary> Intialisiert einen Zeiteintrag</summary>
        /// <param name="oclientinfo">Clientinfoobjekt</param>
        /// <returns>immer 0</returns>
        public int lInit(dorrador.Sys.Data.ClientInfo oclientinfo)
        {
            // Only the ID and the new flag are reset; every other field keeps its current value,
            // and the method always returns 0.
            try
            {
                this.moClientinfo = oclientinfo;
                mlEntryID = 0;
                bIsNewEntry = true;
            }
            catch (System.Exception e)
            {
                oclientinfo.LogSysEvent("timeEntry.bInit:Error loading timeentry: "
                                        + e.Message);
            }
            return 0;
        }
        #endregion

        #region Private Methods

        private decimal mdCalcAmount()
        {
            // Only the time of day is taken from start and end, and it is combined with the date
            // of the working date; for example, start 08:00 and end 12:30 give an interval from
            // 08:00 to 12:30 on the working date.
            System.DateTime dtFrom = dorrador.TalsaLor.Resources.ToolFunctions.goMakeDate(mdtWorkingDate.Date, DataTypeFunctions.gdtTime(mdtStartTime));
            System.DateTime dtTo = dorrador.TalsaLor.Resources.ToolFunctions.goMakeDate(mdtWorkingDate.Date, DataTypeFunctions.gdtTime(mdtEndTime));
            // In net mode the call gets "100" and two true flags; any other mode gets "0" and the
            // default remaining arguments.
            if (lAmountCalcMode == wfEnumAmountCalcMode.net)
                return dorrador.TalsaLor.Resources.ToolFunctions.gdGetAvailableAmountInIntervall(moClientinfo, mlResourceID, dtFrom, dtTo, "100", true, true);
            else return dorrador.TalsaLor.Resources.ToolFunctions.gdGetAvailableAmountInIntervall(moClientinfo, mlResourceID, dtFrom, dtTo, "0");

        }
        /// <summary> Liest die Zuschläge zu einem Stundeneintrag </summary>
        /// <param name="oclientinfo">Clientinfoobjekt</param>

        private bool mbLoadAddOns(dorrador.Sys.Data.ClientInfo oclientinfo)
        {
            dorrador.Sys.Data.Recordset orstAddOns;
            string SQLSelect;
            int lAddOnID;
            int lAmount;

            try
            {
                // Add-on rows are linked by HiringTimeEntryID, which holds the EntryID of the time
                // entry.
                SQLSelect = " SELECT * FROM tdHiringTimeAddOns WHERE HiringTimeEntryID="
                              + mlEntryID.ToString();
                orstAddOns = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetDirect(oclientinfo, SQLSelect);
                while (!orstAddOns.EOF)
                {
                    lAddOnID = orstAddOns.get_Item("AddOnID").lValue;
                    lAmount = orstAddOns.get_Item("Amount").lValue;
                    // Each database row becomes one collection item through bAddAddOn, which
                    // creates the collection if needed.
                    bAddAddOn(oclientinfo, lAddOnID, lAmount);
                    orstAddOns.MoveNext();
                }
                orstAddOns.Close();
                // Zero matching rows still count as success.
                return true;
            }
            catch (System.Exception e)
            {
                oclientinfo.LogSysEvent("mbLoadAddOns: " + e.Message);
            }
            return false;
        }
        /// <summary> Merkt die Zuschläge eines Stundeneintrags</summary> 
        /// <param name="oclientinfo">Clientinfoobjekt</param>
        /// <param name="bClearBefore"> vorhandene Zuschläge löschen</param>
        private bool mbStoreAddOns(dorrador.Sys.Data.ClientInfo oclientinfo, bool bClearBefore = true)
        {

            int lEntryID;
            int lAddOnID; // Kennung des Zuschlags
            int lAmount; // Stunden des Zuschlags
            string SQLInsert, SQLDelete;
            int lRecordsAffected = 0;
            try
            {
                // With no collection, existing database add-ons for this entry are neither deleted
                // nor replaced.
                if (mColAddOns == null)
                    return true;
                // bSave uses the default true, so every save deletes this entry's add-on rows and
                // inserts the collection again. If bRemoveAddOn emptied the collection, the delete
                // runs, nothing is inserted, and false is returned.
                if (bClearBefore)
                {
                    SQLDelete = " DELETE tdHiringTimeAddOns WHERE HiringTimeEntryID=" + mlEntryID.ToString();
                    dorrador.Sys.Data.DataMethods2.glDBExecute(oclientinfo, SQLDelete);
                }
                foreach (DynamicObject oDyn in mColAddOns)
                {
                    lAmount = oDyn.get_lProp("Amount", 0);
                    lAddOnID = oDyn.get_lProp("AddOnID", 0);
                    // Each add-on row gets its own ID from the record ID counter, separate from
                    // the HiringTimeEntryID link.
                    lEntryID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oclientinfo, "tdHiringTimeAddOns");
                    SQLInsert = " INSERT tdHiringTimeAddOns (EntryID,AddOnID,HiringTimeEntryID,Amount) VALUES ("
                                + lEntryID.ToString() + ","
                                + lAddOnID.ToString() + ","
                                + mlEntryID.ToString() + ","
                                + lAmount.ToString() + ")";
                    dorrador.Sys.Data.DataMethods2.glDBExecute(oclientinfo, SQLInsert);
                    lRecordsAffected++;
                }
                // The count is the number of insert statements issued, not rows reported by the
                // database, so false here means the collection was empty.
                if (lRecordsAffected > 0)
                    return true;
            }
            catch (System.Exception e)
            {
                oclientinfo.LogSysEvent("bRemoveAddOn: " + e.Message);
            }
            return false;
        }
        #endregion
    }
}
