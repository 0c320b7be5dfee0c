/*
 * Outputs one value wrapped in the portal's label tag, unless NoFormat leaves out both tags. The
 * value comes either from SysParam with portal parameters replaced, or from a named entry in
 * tdWPDBValues whose field, table and clause each get their parameters replaced before one
 * database value is read. SysParam takes priority when both are set.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// WebPortal-Feldelement
    /// </summary>
    public class ParamValue : WPElement
    {
        /// <summary>
        /// WebPortal-Elemente ausgeben
        /// </summary>
        /// <returns>
        /// Result (Success/ Error)
        /// </returns>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            string sValue = string.Empty;

            #region Member lesen
            if (!bReadProps()) return false;



            // Style Class holen
            string sClass = oProps.get_sProp("WPFormatExt", "");
            // The extended format property wins over the plain Class property; with neither set,
            // no class attribute is written.
            if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");

            
            // Sys-Parameter
            string sSysParam = oProps.get_sProp("SysParam", "");

            // DB-Value, das angezeigt soll
            string sDBValueName = oProps.get_sProp("DBValueName", "");

            // NoFormat: kein end-Tag
            bool bNoFormat = oProps.get_bProp("NoFormat", false);            
            #endregion


            #region Element zeichnen   
            // Tag erstellen                    
            if (!bNoFormat)
            {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + this.sElementName + "\"");
                if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
                osHTML.bAppend(">");
            }
            #endregion


            #region Daten ermitteln


            //- Sonderfall: Sys-Parameter
            if (!string.IsNullOrEmpty(sSysParam))
            {
                // SysParam is output after parameter replacement without any database access.
                sValue = Toolfunctions.gsReplaceWPParams(moPortalInfo, sSysParam);
            }

            //- Normalfall: Wert ermitteln
            else
            {
                // In edit mode with no value name, a translated hint is written instead of a
                // value; outside edit mode the lookup runs with the empty name.
                if (sDBValueName.bIsNullOrEmpty() && moPortalInfo.bInEditMode)
                    //- kein Wert ausgewählt: Platzhalter im Bearbeitungsmodus
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie den anzuzeigenden Parameterwert aus."));
                else
                {
                    FastRecordset rds = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "FieldSQL,TableSQL,ClauseSQL", "tdWPDBValues", "ValueName=" + DataTools.gsStr2Sql(sDBValueName));
                    // An unknown value name leaves sValue empty, so only the tags are written.
                    if (!rds.EOF) // Wert gefunden: Parameter ersetzen
                    {
                        string sField = rds[0].sValue;
                        string sTable = rds[1].sValue;
                        string sClause = rds[2].sValue;

                        // Replacement runs on each part separately, so placeholders may appear in
                        // the field, the table or the clause.
                        sField = Toolfunctions.gsReplaceWPParams(moPortalInfo, sField);
                        sTable = Toolfunctions.gsReplaceWPParams(moPortalInfo, sTable);
                        sClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, sClause);

                        sValue = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, sField, sTable, sClause);   
                    }
                }
            }
            #endregion

            #region Text ausgeben
            // An empty result writes nothing between the tags.
            if (!string.IsNullOrEmpty(sValue))
                osHTML.bAppend(sValue);
            #endregion

            #region End-Tag
            // Uses the same condition as the opening tag, so the tags are always written as a pair
            // or not at all.
            if (!bNoFormat)
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            #endregion

            return true;
        }


    }
}
