using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendSystem.AspTools
{
    public partial class AspMenu
    {
        /// <summary>
        /// Menüleiste aus der Menü-XML: jedes Element unter der Wurzel ist ein Menü, seine Kindelemente die Einträge
        /// (weitere Kinder = Untermenü). Attribute: ID, Text, Command, WindowMode, Edition; Einträge ohne Edition des
        /// Benutzers entfallen. bSubMenu schreibt nur die Einträge (ohne Menüleisten-Zellen).
        /// </summary>
        private static bool mbWriteMenu(ClientInfo oClientInfo, FastString oFastString, XmlDocument oXML, bool bSmallApplication, string sWebPageRoot, bool bIE50, bool bSubMenu)
        {
            XmlNode oRoot = oXML.selectSingleNode("/*");
            if (oRoot == null) return false;
            foreach (XmlNode oMenu in oRoot.childNodes())
            {
                if (oMenu.nodeType != 1 || !Editions.gbCheckUserEditions(oClientInfo, oMenu.getAttribute("Edition") ?? "")) continue;
                if (!bSubMenu) oFastString.bAppend("<td class=\"root\" nowrap id=\"mnu" + HttpUtility.HtmlAttributeEncode(oMenu.getAttribute("ID") ?? "") + "\">" + msText(oClientInfo, oMenu) + StringFunctions.vbCrLf());
                mWriteItems(oClientInfo, oFastString, oMenu, bIE50);
                if (!bSubMenu) oFastString.bAppend("</td>" + StringFunctions.vbCrLf());
            }
            return true;
        }

        private static string msText(ClientInfo oClientInfo, XmlNode oItem) => HttpUtility.HtmlEncode(Dictionary.gsTranslate(oClientInfo, oItem.getAttribute("Text") ?? ""));

        private static void mWriteItems(ClientInfo oClientInfo, FastString oFastString, XmlNode oParent, bool bIE50)
        {
            oFastString.bAppend("<table class=\"menu\" cellspacing=\"0\" style=\"display:none\">" + StringFunctions.vbCrLf());
            foreach (XmlNode oItem in oParent.childNodes())
            {
                if (oItem.nodeType != 1 || !Editions.gbCheckUserEditions(oClientInfo, oItem.getAttribute("Edition") ?? "")) continue;
                string sCommand = oItem.getAttribute("Command") ?? "";
                oFastString.bAppend("<tr><td class=\"item\" nowrap");
                if (sCommand.bIsNotNullOrEmpty())
                    oFastString.bAppend(" onclick=\"" + HttpUtility.HtmlAttributeEncode(msOpenPageString(oClientInfo, sCommand, oItem.getAttribute("ID") ?? "", DataTypeFunctions.glCInt(oItem.getAttribute("WindowMode")), Dictionary.gsTranslate(oClientInfo, oItem.getAttribute("Text") ?? ""), bIE50)) + "\"");
                oFastString.bAppend(">" + msText(oClientInfo, oItem));
                if (oItem.selectSingleNode("*") != null) mWriteItems(oClientInfo, oFastString, oItem, bIE50);
                oFastString.bAppend("</td></tr>" + StringFunctions.vbCrLf());
            }
            oFastString.bAppend("</table>" + StringFunctions.vbCrLf());
        }
    }
}
