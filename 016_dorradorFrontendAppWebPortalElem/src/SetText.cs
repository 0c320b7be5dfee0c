/*
 * Sets or clears the TextID portal parameter while drawing, without output. Reset takes priority
 * and stores 0. Otherwise a TextID property above 0 is stored, and 0 or a negative value leaves
 * the parameter as it was.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetText
	//------------------------------------------------------
	public class SetText : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (! bReadProps()) return false;

			int lID = this.oProps.get_lProp("TextID", (int)0);
			bool bReset = this.oProps.get_bProp("Reset", false);
			
			if(bReset)
			{
				Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "TextID", (int) 0);
			}
			else if(lID > 0)
			{
				Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "TextID", lID);
			}
			return true;		
		}
	}
}
