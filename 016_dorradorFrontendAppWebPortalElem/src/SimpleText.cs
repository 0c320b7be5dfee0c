/*
 * Writes the element's stored Text, fetched by element ID through gsGetElementText, straight into
 * the page without reading properties or processing it further.
 */
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SimpleText
	//------------------------------------------------------
	public class SimpleText : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sHTML = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "Text");
			osHTML.bAppend(sHTML);
			return true;
		}
	}
}
