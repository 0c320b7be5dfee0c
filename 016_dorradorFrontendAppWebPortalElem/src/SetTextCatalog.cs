/*
 * Copies the CatalogName property into the TextCatalog portal parameter while drawing, producing
 * no HTML. An empty property stores an empty string, replacing any earlier value.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetTextCatalog
	//------------------------------------------------------
	public class SetTextCatalog : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (! bReadProps()) return false;

			string sCatName = this.oProps.get_sProp("CatalogName", "");
			Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "TextCatalog", sCatName);

			return true;		
		}
	}
}
