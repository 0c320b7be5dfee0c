/*
 * Renders a heading whose level comes from the HeaderLevel property and whose content is the
 * element's "Text" element text. A new element is set up with level 1 and a default heading text.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class H1 : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			int lHeaderLevel;
			string sH;
			string sClass;
			
			if(!(bReadProps())) return false;

			lHeaderLevel = oProps.lProp("HeaderLevel",0);
			// A level below 1, including the default 0, becomes 1; other values are used as given,
			// so 3 yields h3.
			if(lHeaderLevel<1)
				lHeaderLevel = 1;
			sH = "h" + lHeaderLevel.ToString();
			
			sClass = oProps.sProp("WPFormatExt","");
			if(sClass.bIsNullOrEmpty())
				sClass = oProps.sProp("Class","");


			osHTML.bAppend("<" + sH);
			osHTML.bAppend(" id=\"" + sElementName + "\"");
			if(sClass.bIsNotNullOrEmpty())
				osHTML.bAppend(" class=\"" + sClass + "\"");
			osHTML.bAppend(">");
			osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text",false));
			osHTML.bAppend("</" + sH + ">" + StringFunctions.vbCrLf());

			return true;
		}


		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID,"HeaderLevel","1");
			// The last argument is false and is passed together with the initial heading text for
			// the new element.
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID,"Text","Neue Überschrift", false);

			return true;
		}

	}
}
