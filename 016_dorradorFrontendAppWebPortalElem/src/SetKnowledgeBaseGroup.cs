/*
 * Sets the portal parameter KnowledgeBaseGroupName while drawing, without writing HTML. The name
 * comes from the KnowledgeBaseGroupName property. When DynamicFromCurrentKnowledgeBase is true, it
 * comes instead from the KBGroup column of tdKnowledgeBase for the current KnowledgeBaseID
 * parameter.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/SetKnowledgeBaseGroup
	//------------------------------------------------------
	public class SetKnowledgeBaseGroup : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (! bReadProps()) return false;

			string sName = this.oProps.get_sProp("KnowledgeBaseGroupName", "");
			bool bDynamic = this.oProps.get_bProp("DynamicFromCurrentKnowledgeBase", false);

			if(bDynamic)
			{
				sName = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "KBGroup", "tdKnowledgeBase", "KnowledgeBaseID=" + dorrador.FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "KnowledgeBaseID").ToString());
			}

			// The parameter is written whatever the name turned out to be, including an empty
			// string.
			Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "KnowledgeBaseGroupName", sName);

			return true;		
		}
	}
}
