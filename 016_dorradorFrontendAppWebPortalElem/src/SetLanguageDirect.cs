/*
 * Switches the portal language while drawing to the LanguageID property, producing no HTML. An
 * empty LanguageID leaves the language unchanged.
 */
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetLanguageDirect
	//------------------------------------------------------
	public class SetLanguageDirect : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (! bReadProps()) return false;

			string sLang = this.oProps.get_sProp("LanguageID", "");
			if (!string.IsNullOrEmpty(sLang)) this.moPortalInfo.SetLanguage(sLang);

			return true;		
		}
	}
}
