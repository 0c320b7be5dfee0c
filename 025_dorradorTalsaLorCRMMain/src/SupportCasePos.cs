/*
 * Holds one support case position as named members in a DynamicObject and fills in a new position
 * from the database schema and the acting user. gbNew first sets every tdSupportCasePos column to
 * an empty string, then fills in the case ID, a new record ID, the timestamps and the current
 * user. It then looks up the position type and description for the method name given by
 * SupportCaseFunctions.
 */
#region

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;

#endregion

namespace dorrador.TalsaLor.CRM.Main
{
    public class SupportCasePos
    {
        private readonly DynamicObject moMembers = new DynamicObject();

        public DynamicObject oMembers
        {
            get { return moMembers; }
        }

        public bool gbNew(ClientInfo oClientInfo, SupportCase oCase, string sMethodName)
        {
            //Dummy Recordset
            Recordset oRS;
            // The "1=2" filter returns no rows; it is used only to read the table's columns.
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportCasePos", "1=2");
            foreach (Field oField in oRS.Fields)
                moMembers.set_Prop(oField.Name, "");

            // CaseID and PosID are filled from the case and the record ID generator only when they
            // read as 0 after the reset above.
            if (oMembers.get_lProp("CaseID") == 0) oMembers.set_Prop("CaseID", oCase.oMembers.get_lProp("CaseID"));
            oRS.Close();

            if (oMembers.get_lProp("PosID") == 0) oMembers.set_Prop("PosID", RecordID.glGetNextRecordID(oClientInfo, "tdSupportCasePos"));
            oMembers.set_Prop("PosDate", DateTime.Now);
            oMembers.set_Prop("PosDueDate", DateTime.Now);
            oMembers.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            oMembers.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);

            //Neue Position?
            if (!string.IsNullOrEmpty(sMethodName))
            {
                FastRecordset oFRS;

                // Joins the method name for "SupportCases" to its position type. Column 0 is the
                // type ID and column 1 its description; a type ID of 0 leaves the defaults.
                oFRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "mt.PosTypeID,TypeDesc", "tdSupportPosMethodTypes mt " +
                        "INNER JOIN tdSupportCasePosTypes pt ON mt.PosTypeID=pt.TypeID", "mt.EntityName=" +
                        DataTools.gsStr2Sql("SupportCases") + " AND mt.MethodName=" +
                        DataTools.gsStr2Sql(sMethodName));
                if (!oFRS.EOF)
                {
                    if (oFRS[0].lValue != 0)
                    {
                        oMembers.set_Prop("PosType", oFRS[0].lValue);
                        oMembers.set_Prop("PosDesc", oFRS[1].sValue);
                        oMembers.set_Prop("PosState", 0);
                    }
                }
                oFRS.Close();
            }
            // Falls back to the translated "Anlage" text when no description was found or no
            // method name was given.
            if (string.IsNullOrEmpty(oMembers.get_sProp("PosDesc")))
                oMembers.set_Prop("PosDesc", Dictionary.gsTranslate(oClientInfo, "Anlage"));

            return true;
        }

        /// <summary>
        /// Passing an empty method name skips the type lookup, so such a position always gets the
        /// fallback description.
        /// </summary>
        public bool gbNew(ClientInfo oClientInfo, SupportCase oCase)
        {
            return gbNew(oClientInfo, oCase, string.Empty);
        }
    }
}
