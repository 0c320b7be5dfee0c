using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /// <summary>
    /// Klasse dient dazu, um den Wert eines mit <c>WPElementParamter</c> gesetzten Parameterwertes im WebPortal-Seite anzeigen zu lassen.
    /// </summary>
    public class ParamText : WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
           
            string sClass;
            string sParamName;

            #region Member lesen
            if (!bReadProps()) return false;


            // Style Class holen
            sClass = oProps.get_sProp("WPFormatExt", "");
            if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");


            // Parameter-Name
            sParamName = oProps.get_sProp("ParamName", "");
            #endregion

            // Element zeichnen -------------------------------------------------
            // Tag erstellen                    
            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">");


            // Parameter-Wert holen
            osHTML.bAppend(HttpUtility.HtmlEncode(Toolfunctions.gsGetWebPortalParam(moPortalInfo, sParamName)));


            // End-Tag
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());
            return true;


        }

    }
}
