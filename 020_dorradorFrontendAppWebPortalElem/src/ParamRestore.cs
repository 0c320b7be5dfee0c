/*
 * Writes the value saved by a ParamBackup element back into the original portal parameter. The
 * parameter name is read from that element's WPParameter property in tdWPElementProperties and
 * turned into the backup name "<name>-BACKUP-<ID>", so the backup element must have been drawn
 * first for a value to exist.
 */
using System.Security.Principal;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class ParamRestore : WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            string sParamName;
            string sValue;
            int lBackupElementID;
            
            #region Member lesen
            if (!this.bReadProps()) return false;
            lBackupElementID = oProps.get_lProp("ParamBackupElementID", 0);
            #endregion

            // Zero means no backup element is configured and no parameter is changed.
            if (lBackupElementID == 0) return true;

            // Name des zu laufenden Parameters des Back-Up-Elements holen
            sParamName = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "PropertyValue", "tdWPElementProperties", "ElementID=" + lBackupElementID + " AND PropertyName='WPParameter'");

            // Back-Up-Parameter lesen und Back-Up-Wert in den Sitzungsparameterwert schreiben
            sValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, sParamName + "-BACKUP-" + lBackupElementID);
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, sParamName, sValue);

            // OK, fertig
            return true;


        }
    }
}
