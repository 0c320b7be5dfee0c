/*
 * Draws its child elements only when at least one watched portal parameter differs from the value
 * stored at the previous draw. The watched names are the semicolon list in ParamNames plus
 * ProductID, CurrentCatalogID and TextID when their switches are on, with duplicates removed. Each
 * current value is saved as the element property "SavedParam_<name>", which the next draw compares
 * against.
 */
using dorrador.Sys.Tools;
using System;
using System.Linq;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.BaseUpdates;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Führt nachfolgende Elemente nur aus, wenn sich ein Parameterwert geändert hat
    /// </summary>
    public class ParamChanged : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) return false;

            #region Param-Name auswerten
            string sParamNames = string.Empty;

            sParamNames = oProps.get_sProp("ParamNames", "");

            // The leading semicolon is harmless when ParamNames is empty, because empty entries
            // are dropped at the split; e.g. "" plus ";ProductID" gives just ProductID.
            if (oProps.get_bProp("ProductID", false))
                sParamNames = sParamNames + ";ProductID";

            if (oProps.get_bProp("CatalogID", false))
                sParamNames = sParamNames + ";CurrentCatalogID";

            if(oProps.get_bProp("TextID", false))
                sParamNames = sParamNames + ";TextID";

            // Doppelte einträge entfernen
            string[] arrParamNames = sParamNames.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
            #endregion

            #region loop über Parameternamen
            // With no names configured the loop does nothing, so the children are never drawn.
            bool bHasChanged = false;
            string sOldValue = string.Empty;
            string sNewValue = string.Empty;

            // Every name is compared and saved even after a change is found, so all stored values
            // stay current for the next draw.
            foreach (string sParamName in arrParamNames)
            {
                //Parameterwert holen
                sNewValue = Toolfunctions.gsGetWebPortalParam(moPortalInfo, sParamName);

                //Wert aus letzten Durchlauf holen
                sOldValue = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "PropertyValue", "tdWPElementProperties", "PropertyName=" + ("SavedParam_" + sParamName).gs2Sql() + " AND ElementID=" + this.lElementID.ToString());

                //Feststellen ob sich Parameterwertände geändert hat
                if (!bHasChanged && sNewValue != sOldValue) bHasChanged = true;

                //neuen Wert speichern
                EditTools.gbSetElementPropertyValue(moPortalInfo.oClientInfo, this.lElementID, "SavedParam_" + sParamName, sNewValue);
            }
            #endregion

            #region Falls sich ein Parameterwert geändert hat, Elemente ausführen
            if (bHasChanged) this.bDrawChildElements(osHTML);

            return true;
            #endregion


        }
    }
}
