/*
 * Writes a single hr element with the element name as id and an optional class, self-closing it
 * when the portal renders XHTML.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class HR : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{

			string sClass;
			
			if(!(bReadProps())) return false;

			sClass = oProps.sProp("WPFormatExt","");
			if(sClass.bIsNullOrEmpty())
				sClass = oProps.sProp("Class","");

			osHTML.bAppend("<hr");
			osHTML.bAppend(" id=\"" + sElementName + "\"");
			if(sClass.bIsNotNullOrEmpty())
				osHTML.bAppend(" class=\"" + sClass + "\"");
			// In XHTML mode the tag ends in " />" so that it is well-formed.
			if (moPortalInfo.bXHTML)
				osHTML.bAppend(" /");
			
			osHTML.bAppend(">" + StringFunctions.vbCrLf());

			return true;
		}

	}
}
