/*
 * Renders one anchor element whose id and name are both the element name and whose content is the
 * element's "Text" element text. It returns false and writes nothing if the properties cannot be
 * read.
 */
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class Anchor : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sClass;
			string vElementText;

			if(!(bReadProps())) return false;

			// WPFormatExt takes precedence, and Class is read only when it is empty; if both are
			// empty, no class attribute is written.
			sClass = oProps.sProp("WPFormatExt","");
			if(sClass.bIsNullOrEmpty()) 
				sClass = oProps.sProp("Class","");

			vElementText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text",false);

			osHTML.bAppend("<a");
			osHTML.bAppend(" id=\"" + sElementName + "\"");
			osHTML.bAppend(" name=\"" + sElementName + "\"");
			if(sClass.bIsNotNullOrEmpty())
				osHTML.bAppend(" class=\"" + sClass + "\"");

			osHTML.bAppend(">" + StringFunctions.vbCrLf());
			osHTML.bAppend(vElementText);
			osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

			return true;
		}

	}
}
