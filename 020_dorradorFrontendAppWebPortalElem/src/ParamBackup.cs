/*
 * Copies the current value of the portal parameter named in WPParameter into a backup parameter
 * that ParamRestore reads back later; with no name configured nothing is copied.
 */
using System.Security.Principal;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    public class ParamBackup : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            string sParamName;
            string sValue;

            #region Member lesen
            if (!bReadProps()) return false;
            sParamName = oProps.get_sProp("WPParameter", "");
            #endregion

            if (sParamName.bIsNullOrEmpty()) return true;

            // Back-Up-Parameter setzen
            sValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, sParamName);
            // The backup name adds the element ID, e.g. "TextID" in element 12 is saved as
            // "TextID-BACKUP-12".
            Toolfunctions.gbSetWebPortalParam(moPortalInfo, sParamName + "-BACKUP-" + this.mlElementID, sValue);

            // OK, fertig
            return true;


        }
    }
}
