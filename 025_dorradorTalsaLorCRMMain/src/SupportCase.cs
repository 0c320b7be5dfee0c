/*
 * Represents one CRM support case as a property bag of its tdSupportCases row, plus a list of case
 * positions, and loads, validates, saves and serializes it. gbLoad replaces both containers and
 * clears the new flag, while gbNew loads an empty column template and fills in defaults. gbSave
 * runs the checks, numbering and uniqueness test, the row write, the default creation position and
 * the position writes inside one database transaction, and rolls back on any thrown error. gsXml
 * writes the case as XML, gbSetXml applies incoming XML tags through the change helpers, and
 * gbSetAnswerProperties copies configured answer defaults onto the case in memory.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.CRM.Main
{
    /// <summary>
    /// Klasse für Support-Fall
    /// </summary>
    public class SupportCase
    {
        /// <summary>
        /// Starts true, but gbLoad sets it to false and gbNew sets it back to true after loading.
        /// It decides whether saving copies attributes and adds a creation position, and whether
        /// the default description is rejected.
        /// </summary>
        private bool mbNew = true;
        /// <summary>
        /// After a load its keys are the column names of tdSupportCases. Every gbLoad replaces the
        /// object, so a reference taken earlier from oMembers keeps the old data.
        /// </summary>
        private DynamicObject moMembers;

        public DynamicObject oMembers
        {
            get
            {
                return moMembers;
            }
        }

        /// <summary>
        /// Replaced by a new empty list on every gbLoad, and filled only when positions are loaded
        /// or the creation position is added in gbSave.
        /// </summary>
        private SupportCasePositions moPositions;

        public SupportCasePositions oPositions
        {
            get
            {
                return moPositions;
            }
        }

        public bool bNew
        {
            get
            {
                return mbNew;
            }
        }

        /// <summary>
        /// Loading with ID 0 gives every column as an empty string. For that reason the new flag
        /// must be restored after gbLoad, which always clears it. The guarded fields below are
        /// filled only while they are still zero or empty.
        /// </summary>
        public bool gbNew(ClientInfo oClientInfo)
        {
            bool bLoadedCase;

            bLoadedCase = this.gbLoad(oClientInfo, 0);
            // On failure the case keeps the fresh empty containers from gbLoad and stays marked as
            // not new.
            if (!bLoadedCase) return false;

            //initialisieren
            this.mbNew = true;
            // The ID is reserved up front because gbSaveSupportCase refuses to write a case whose
            // CaseID is 0.
            if (oMembers.get_lProp("CaseID", 0) == 0) oMembers.set_Prop("CaseID", RecordID.glGetNextRecordID(oClientInfo, "tdSupportCases"));
            if (string.IsNullOrEmpty(oMembers.get_sProp("CaseNumber", ""))) oMembers.set_Prop("CaseNumber", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "SupportCases"));
            // A new case may be saved with this default text, but once it is reloaded as an
            // existing case, msCheckCase rejects the unchanged translation.
            if (string.IsNullOrEmpty(oMembers.get_sProp("CaseDesc", ""))) oMembers.set_Prop("CaseDesc", Dictionary.gsTranslate(oClientInfo, "Neuer Supportfall"));
            oMembers.set_Prop("CreationDate", DateTime.Now);
            oMembers.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            oMembers.set_Prop("TakingUser", oClientInfo.oClientProperties.sCurrentUser);
            // -1 is the "set" value, the same value msCheckCase tests for in the general
            // properties.
            oMembers.set_Prop("IsActive", -1);
            //aus UserPreferences holen
            oMembers.set_Prop("CasePriority", User.gsGetUserPreference(oClientInfo, "CRMSupport_CasePriority", true));
            // If the user has no CaseState preference, the next statement falls back to the
            // AutoSupportCaseState general property, read as an integer with default 0.
            oMembers.set_Prop("CaseState", User.gsGetUserPreference(oClientInfo, "CRMSupport_CaseState", true));
            oMembers.set_Prop("Category1", User.gsGetUserPreference(oClientInfo, "CRMSupport_Categorie1", true));
            oMembers.set_Prop("SupportSource", User.gsGetUserPreference(oClientInfo, "CRMSupport_SupportSource", true));
            oMembers.set_Prop("SupportDepartment", User.gsGetUserPreference(oClientInfo, "CRMSupport_SupportDepartment", true));
            oMembers.set_Prop("HandlingUser", User.gsGetUserPreference(oClientInfo, "CRMSupport_HandlingUser", true));
            //AutoSupportCaseState
            if(string.IsNullOrEmpty(oMembers.get_sProp("CaseState", ""))) oMembers.set_Prop("CaseState", DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName=" + DataTools.gsStr2Sql("AutoSupportCaseState"), 0));

            return true;
        }

        /// <summary>
        /// Full load: the case row and its positions.
        /// </summary>
        public bool gbLoad(ClientInfo oClientInfo, int lCaseID)
        {
            return this.gbLoad(oClientInfo, lCaseID, false);
        }

        /// <summary>
        /// Both containers and the new flag are reset before anything is read, so a failed load
        /// leaves an empty case and never the previous data. bOnlyInfo skips the positions.
        /// </summary>
        public bool gbLoad(ClientInfo oClientInfo, int lCaseID, bool bOnlyInfo)
        {
            this.moMembers = new DynamicObject();
            this.moPositions = new SupportCasePositions();
            this.mbNew = false;
            //Fall
            if (!this.mbLoadCase(oClientInfo, lCaseID)) return false;
            //Positionen
            if (!bOnlyInfo)
            {
                if (!this.mbLoadPositions(oClientInfo, lCaseID)) return false;
            }

            return true;
        }


        /// <summary>
        /// Validation runs before the transaction starts, but its message is thrown only inside the
        /// try block. The steps are: number, uniqueness, row, attributes, creation position,
        /// positions, commit. Any exception rolls back and returns false.
        /// </summary>
        internal bool gbSave(ClientInfo oClientInfo, Boolean bNoCheck)
        {
            string sErrMsg = string.Empty;

            // With bNoCheck set, msCheckCase is skipped, including its 100-character cut of
            // CaseDesc.
            if (!bNoCheck) sErrMsg = this.msCheckCase(oClientInfo);

            try
            {
                if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
                    throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");

                // The check message is thrown after the transaction has begun, so the catch block
                // finds an open transaction and rolls it back.
                if (!String.IsNullOrEmpty(sErrMsg))
                    throw new Exception(sErrMsg);

                // "*" and an empty value are both placeholders. They are replaced by a freshly
                // formatted number inside the transaction.
                if (this.oMembers.get_sProp("CaseNumber", "") == "*" || string.IsNullOrEmpty(this.oMembers.get_sProp("CaseNumber", "")))
                    this.oMembers.set_Prop("CaseNumber", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "SupportCases"));

                // The check gets the case's CaseID together with the number. Any message it writes
                // into sErrMsg becomes the exception text.
                if (!Entities.gbCheckUniqueField(oClientInfo, "SupportCases", this.oMembers.get_sProp("CaseID", ""), "CaseNumber", this.oMembers.get_sProp("CaseNumber", ""), ref sErrMsg))
                {
                    throw new Exception(sErrMsg);
                }

                if (!this.gbSaveSupportCase(oClientInfo))
                    throw new Exception("Supportfall konnte nicht gespeichert werden!");

                #region Attribute vereinnahmen, wenn neu

                // This is the class property, not the local flag of the same name in
                // gbSaveSupportCase. Attributes are copied only if the general property
                // CopyAttributeToSupportCase reads true, which defaults to false when it is
                // missing.
                if (bNew)
                {
                    if (dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='CopyAttributeToSupportCase'", false))
                    {
                        SupportCaseFunctions.gbSetAttributes(oClientInfo, this);
                    }
                }

                #endregion

                // A new case with no positions gets a "Creation" position here, so the position
                // save below writes it in the same transaction.
                if (this.bNew && this.oPositions.lCount() == 0)
                {
                    SupportCasePos oPosition = new SupportCasePos();
                    if (!oPosition.gbNew(oClientInfo, this, "Creation")) throw new Exception("Anlageposition konnte nicht erstellt werden!");
                    this.oPositions.bAdd(oPosition);
                }
                
                //Positionen speichern
                if (!this.gbSaveSupportCasePos(oClientInfo))
                {
                    // The empty message makes the catch block roll back without adding another
                    // error text.
                    throw new Exception(string.Empty);
                }
                //Workflow
                this.mbProcessWorkflow(oClientInfo);

                if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                    throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
            }
            catch (Exception exc)
            {
                // A failure in gbBeginTrans leaves no transaction open, so the rollback happens
                // only when one is active.
                if (oClientInfo.oDataConn.get_gbInTrans(oClientInfo))
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                // Messages are stored untranslated and are translated only when they are recorded
                // here.
                if (!String.IsNullOrEmpty(exc.Message))
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, exc.Message));
                return false;
            }

            // A successful save leaves mbNew unchanged; only gbLoad and gbNew set it.
            return true;
        }

        /// <summary>
        /// The public entry point always runs msCheckCase.
        /// </summary>
        public bool gbSave(ClientInfo oClientInfo)
        {
            return gbSave(oClientInfo, false);
        }

        /// <summary>
        /// Returns the first failing rule's text, untranslated, or an empty string. DueDate may be
        /// empty, but if given it must be a date. CreationDate, CaseDesc and a non-zero AddressID
        /// are always required.
        /// </summary>
        private string msCheckCase(ClientInfo oClientInfo)
        {
            if (!String.IsNullOrEmpty(this.oMembers.get_sProp("DueDate", ""))
                && !DataTypeFunctions.gbDate(this.oMembers.get_sProp("DueDate", ""))) return "Das Fälligkeitsdatum hat keinen gültigen Wert!";
            if (!DataTypeFunctions.gbDate(this.oMembers.get_sProp("CreationDate", ""))) return "Das Anlagedatum hat keinen gültigen Wert!";
            if (string.IsNullOrEmpty(this.oMembers.get_sProp("CaseDesc", ""))) return "Das Feld Kurzbeschreibung darf nicht leer sein!";
            if (this.oMembers.get_lProp("AddressID", 0) == 0) return "Die Adresse darf nicht leer sein!";
            // A general property value of -1 makes a department mandatory. A missing property
            // reads as 0 and skips the check.
            if (DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName=" + DataTools.gsStr2Sql("NeedsDepartment"), 0) == -1)
            {
                // Both an empty value and 0 count as no department.
                if (string.IsNullOrEmpty(this.oMembers.get_sProp("SupportDepartment", "")) || this.oMembers.get_lProp("SupportDepartment", 0) == 0) return "Bitte geben Sie eine Supportabteilung an.";
            }
            if (DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName=" + DataTools.gsStr2Sql("NeedsHandlingUser"), 0) == -1)
            {
                if (string.IsNullOrEmpty(this.oMembers.get_sProp("HandlingUser", ""))) return "Bitte geben Sie einen Bearbeiter an.";
            }
            // Only existing cases must replace the translated default description.
            if (!this.bNew)
            {
                if (this.oMembers.get_sProp("CaseDesc", "") == Dictionary.gsTranslate(oClientInfo, "Neuer Supportfall"))
                    return "Bitte geben Sie eine eindeutige Kurzbeschreibung an.";
            }
            // Runs only when every rule passed. It shortens CaseDesc to 100 characters, for
            // example a 120-character text keeps its first 100.
            this.oMembers.set_Prop("CaseDesc", StringFunctions.Left(this.oMembers.get_sProp("CaseDesc", ""), 100));
            return string.Empty;
        }

        /// <summary>
        /// A positive ID selects that row. Any other ID uses "1=2", which matches no row and yields
        /// only the column list. For ID 0 every column is set to an empty string. A negative ID,
        /// for example -5, also gets the empty result, but since it is non-zero and EOF, the load
        /// fails with an error.
        /// </summary>
        private bool mbLoadCase(ClientInfo oClientInfo, int lCaseID)
        {
            Recordset Rst = null;

            if (lCaseID > 0) Rst = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportCases", "CaseID=" + lCaseID, ""); 
            else Rst = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportCases", "1=2", "");

            if (lCaseID != 0 && Rst.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Supportfall konnte nicht ermittelt werden!"));
                return false;
            }
            // Only the current (first) row is read. Each column becomes a property of the same
            // name.
            foreach (Field oField in Rst.Fields)
            {
                if (!Rst.EOF) oMembers.set_Prop(oField.Name, oField.Value);
                else oMembers.set_Prop(oField.Name, string.Empty);
            }

            Rst.Close();

            return true;
        }

        /// <summary>
        /// ID 0 has no stored positions, so it returns true with the list left empty.
        /// </summary>
        private bool mbLoadPositions(ClientInfo oClientInfo, int lCaseID)
        {

            if (lCaseID == 0) return true;

            Recordset Rst = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportCasePos", "CaseID=" + lCaseID, string.Empty, "PosDate");
            while (!Rst.EOF)
            {
                SupportCasePos oPosition = new SupportCasePos();

                // Every column of the position row is copied onto the position's property bag.
                foreach (Field oField in Rst.Fields)
                    oPosition.oMembers.set_Prop(oField.Name, oField.Value);

                this.oPositions.bAdd(oPosition);
                Rst.MoveNext();
            }

            Rst.Close();

            return true;
        }

        /// <summary>
        /// The local flag records whether this call inserted the row. Whether to insert or update
        /// depends on the row existing in the database, not on mbNew.
        /// </summary>
        private bool gbSaveSupportCase(ClientInfo oClientInfo)
        {
            Boolean bNew = false;

            // A CaseID is needed for both the existence check and the WHERE clause.
            if (oMembers.get_lProp("CaseID", 0) == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Supportfall wurde nicht initialisiert!"));
                return false;
            }

            //Änderungsinfo
            oMembers.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
            // Change info is written on every save and becomes part of the update expression.
            oMembers.set_Prop("ChangeDate", DateTime.Now);
            //Anlageinfo, falls nicht vorhanden
            if (string.IsNullOrEmpty(oMembers.get_sProp("CreationDate", ""))) oMembers.set_Prop("CreationDate", DateTime.Now);
            if (string.IsNullOrEmpty(oMembers.get_sProp("CreationUser", ""))) oMembers.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);


            //Event vor dem Speichern
            DynamicObject oEventPara = new DynamicObject();
            // Handlers get the case itself. If one sets Return to true, its Result is returned and
            // the write, the workflow events and the after-event are all skipped.
            oEventPara.set_Prop("Case", this);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SupportCase", "SaveSupportCase", string.Empty, oEventPara);
            if (oEventPara.get_bProp("Return", false))
            {
                return oEventPara.get_bProp("Result", false);
            }

            string sSQL = string.Empty;
            Recordset Rst = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportCases", "CaseID=" + oMembers.get_lProp("CaseID",0), "");
            if (!Rst.EOF)
            {
                String sSQLFields = String.Empty;

                if (!DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oMembers, Rst, String.Empty, ref sSQLFields)) return false;
                // When no field differs, the method returns true with no SQL, no workflow event
                // and no after-event.
                if (String.IsNullOrEmpty(sSQLFields)) return true;

                sSQL = @"UPDATE tdSupportCases SET " + sSQLFields + " WHERE CaseID=" + oMembers.get_lProp("CaseID", 0);
            }
            else
            {
                String sSQLFields = String.Empty;
                String sSQLValues = String.Empty;

                if (!DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oMembers, Rst, String.Empty, ref sSQLFields, ref sSQLValues)) return false;
                if (String.IsNullOrEmpty(sSQLFields)) return true;

                sSQL = @"INSERT tdSupportCases(" + sSQLFields + ")VALUES(" + sSQLValues + ")";

                bNew = true;
            }
            Rst.Close();

            //ausführen
            if (!String.IsNullOrEmpty(sSQL))
            {
                // Exactly one affected row counts as success. Any other count fails the save, and
                // gbSave then rolls back.
                if (DataMethods2.glDBExecute(oClientInfo, sSQL) != 1) return false;

                if (bNew) SupportCaseFunctions.gbRaiseWorkflowNewEvent(oClientInfo, oMembers.get_lProp("CaseID", 0));
                else
                {
                    // The statement is split on commas. A single piece means only one field was
                    // updated. If that field is ChangeDate, for example "UPDATE tdSupportCases SET
                    // ChangeDate=... WHERE CaseID=7" when the same user saves again with no other
                    // change, no change workflow event is raised.
                    String[] saSQLFields = StringFunctions.Split(sSQL, ",");
                    if (BasicFunctions.UBound((Array)saSQLFields) == 0 && StringFunctions.InStr(-1, sSQL, "ChangeDate", true) > 0) { }
                    else SupportCaseFunctions.gbRaiseWorkflowChangeEvent(oClientInfo, oMembers.get_lProp("CaseID", 0));
                }
            }

            string sErrors = "";
            // A failing after-event is only logged and does not change the result.
            if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportCase", "SaveSupportCase", string.Empty, this, ref sErrors))
                if (sErrors.bIsNotNullOrEmpty())
                    oClientInfo.LogSysEvent(sErrors);

            return true;
        }


        /// <summary>
        /// Each position is written through gbUpdatePosition, and the loop stops at the first
        /// failure, which makes gbSave roll back everything.
        /// </summary>
        private bool gbSaveSupportCasePos(ClientInfo oClientInfo)
        {
            string sSQL = string.Empty;
            foreach (SupportCasePos oPosition in this.oPositions)
            {
                if (!SupportCasePosFunctions.gbUpdatePosition(oClientInfo, oPosition, false)) return false;
            }
            return true;
        }


        private bool mbProcessWorkflow(ClientInfo oClientInfo)
        {
            return true;
        }


        /// <summary>
        /// Layout: a SupportCase root holding the member XML, then a Positions element with one
        /// Position element per position, each holding that position's member XML, with CRLF
        /// between the parts.
        /// </summary>
        public string gsXml()
        {
            FastString oXmlStrBuilder = new FastString();
            oXmlStrBuilder.bAppend("<SupportCase>");
            oXmlStrBuilder.bAppend(StringFunctions.vbCrLf());
            oXmlStrBuilder.bAppend(DynamicObjectTools.gsXml(oMembers));
            oXmlStrBuilder.bAppend(StringFunctions.vbCrLf());
            oXmlStrBuilder.bAppend("<Positions>");
            oXmlStrBuilder.bAppend(StringFunctions.vbCrLf());
            foreach (SupportCasePos oPos in this.oPositions)
            {
                oXmlStrBuilder.bAppend("<Position>");
                oXmlStrBuilder.bAppend(DynamicObjectTools.gsXml(oPos.oMembers));
                oXmlStrBuilder.bAppend("</Position>");
                oXmlStrBuilder.bAppend(StringFunctions.vbCrLf());
            }
            oXmlStrBuilder.bAppend("</Positions>");
            oXmlStrBuilder.bAppend(StringFunctions.vbCrLf());
            oXmlStrBuilder.bAppend("</SupportCase>");
            oXmlStrBuilder.bAppend(StringFunctions.vbCrLf());

            return oXmlStrBuilder.sString;
        }

        /// <summary>
        /// A parse failure is logged with the parser's reason and thrown, not returned as false.
        /// Each direct child of the root is applied by its tag name. Only a failed status change
        /// stops the loop with false, and tags applied before it stay applied.
        /// </summary>
        public bool gbSetXml(ClientInfo oClientInfo, string sXml)
        {
            //alle verwendeten tags in einer Collection
            Collection oUsedTags = new Collection();
            XmlDocument oXml = new XmlDocument();
            if (!oXml.loadXML(sXml))
            {
                BasicFunctions.LogSysEvent(oXml.parseError.reason,"dorrador");
                throw new System.Exception("Fehler beim Lesen des Xml!");
            }
            XmlNode oRoot = oXml.documentElement;
            foreach (XmlNode oNode in (System.Collections.IEnumerable)oRoot.childNodes())
            {
                switch (oNode.nodeName)
                {
                    case "SupportDepartment":
                        // Department, status, user, address and priority go through the change
                        // helpers instead of being set directly. Only the status helper's result
                        // is checked.
                        SupportCaseFunctions.gbChangeDepartment(oClientInfo, this, DataTypeFunctions.glCInt(oNode.text));
                        break;
                    case "CaseState":
                        if (!SupportCaseFunctions.gbChangeStatus(oClientInfo, this, DataTypeFunctions.glCInt(oNode.text)))
                        {
                            return false;
                        }
                        break;
                    case "HandlingUser":
                        SupportCaseFunctions.gbChangeUser(oClientInfo, this, oNode.text);
                        break;
                    case "AddressID":
                        SupportCaseFunctions.gbSetAddress(oClientInfo, this, DataTypeFunctions.glCInt(oNode.text));
                        break;
                    case "CasePriority":
                        SupportCaseFunctions.gbChangePriority(oClientInfo, this, DataTypeFunctions.glCInt(oNode.text));
                        break;
                    case "CompletedDate":
                        // The tag's text is ignored. The property is set to its own current value,
                        // read as a date or time.
                        this.oMembers.set_Prop(oNode.nodeName, this.oMembers.get_dtDateOrTimeProp("CompletedDate"));
                        break;
                    default:
                        // Every other tag is stored as the raw node text under the tag name.
                        this.oMembers.set_Prop(oNode.nodeName, oNode.text);
                        break;
                }
                oUsedTags.Add(oNode.nodeName, oNode.nodeName);
            }
            return true;
        }

        /// <summary>
        /// A zero or empty answer property means "not configured" and leaves the field alone. For
        /// example, AnswerAutoSupportPriority 3 with CasePriority 1 sets the priority to 3 and
        /// returns true, while a current value of 3 leaves it as is. The changes stay in memory
        /// until gbSave is called.
        /// </summary>
        public bool gbSetAnswerProperties(ClientInfo oClientInfo, DynamicObject oProperties)
        {
            int lAnswerAutoSupportCaseState = oProperties.get_lProp("AnswerAutoSupportCaseState", 0);
            int lAnswerAutoSupportCaseSource = oProperties.get_lProp("AnswerAutoSupportCaseSource", 0);
            int lAnswerAutoSupportPriority = oProperties.get_lProp("AnswerAutoSupportPriority", 0);
            int lAnswerSupportDepartment = oProperties.get_lProp("AnswerSupportDepartment", 0);
            string sAnswerAutoSupportCategories1 = oProperties.get_sProp("AnswerAutoSupportCategories1", "");

            bool bRet = false;
            if ((lAnswerAutoSupportCaseState != 0) && (oMembers.get_lProp("CaseState", 0) != lAnswerAutoSupportCaseState))
            {
                        oMembers.set_Prop("CaseState", lAnswerAutoSupportCaseState);
                        bRet = true;
            }
            if ((lAnswerAutoSupportCaseSource != 0) && (oMembers.get_lProp("SupportSource", 0) != lAnswerAutoSupportCaseSource))
            {
                        oMembers.set_Prop("SupportSource", lAnswerAutoSupportCaseSource);
                        bRet = true;
            }
            if ((lAnswerAutoSupportPriority != 0) && (oMembers.get_lProp("CasePriority", 0) != lAnswerAutoSupportPriority))
            {
                        oMembers.set_Prop("CasePriority", lAnswerAutoSupportPriority);
                        bRet = true;
            }
            if ((lAnswerSupportDepartment != 0) && (oMembers.get_lProp("SupportDepartment", 0) != lAnswerSupportDepartment))
            {
                        oMembers.set_Prop("SupportDepartment", lAnswerSupportDepartment);
                        bRet = true;
            }
            if ((!string.IsNullOrEmpty(sAnswerAutoSupportCategories1)) && (sAnswerAutoSupportCategories1 != oMembers.get_sProp("Category1", "")))
            {
                        oMembers.set_Prop("Category1", sAnswerAutoSupportCategories1);
                        bRet = true;
            }
            return bRet;
        }
    }

}
