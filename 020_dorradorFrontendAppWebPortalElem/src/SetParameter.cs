/*
 * Stores the ParamName and ParamValue element properties as a web portal parameter while the
 * element is drawn. It writes no HTML and returns true in every case, so a failed property read or
 * an empty name just skips the store.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Setzt einen WebPortal Parameter auf einen frei wählbaren Wert
    /// </summary>
    public class SetParameter : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Erzeugt den HTML-Code
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {

            if (!bReadProps())
            {
                return true;
            }

            string sParamName;
            string sParamValue;

            DynamicObject oProps;

            oProps = oProps = this.oProps;

            sParamName = oProps.get_sProp("ParamName", "");
            sParamValue = oProps.get_sProp("ParamValue", "");

            // An empty ParamValue is still stored; only an empty name is skipped.
            if (!string.IsNullOrEmpty(sParamName))
            {
              
                Toolfunctions.gbSetWebPortalParam
                (moPortalInfo, sParamName, sParamValue);
            }
            return true;
        }
    }
}
