/*
 * Sets the TextGroup portal parameter while drawing, without output. The value is the GroupName
 * property. When DynamicFromText is true, it is the TextGroup column of tdWPTExts for the current
 * TextID parameter instead. It is stored even if empty.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetTextGroup
	//------------------------------------------------------
	public class SetTextGroup : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (! bReadProps()) return false;

			string sName = this.oProps.get_sProp("GroupName", "");
			bool bDynamic = this.oProps.get_bProp("DynamicFromText", false);

			if(bDynamic)
			{
				sName = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "TextGroup", "tdWPTExts", "TextID=" + dorrador.FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "TextID").ToString());
			}
			
			Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "TextGroup", sName);

			return true;		
		}
	}
}
