/*
 * Draws another element chosen by the ElementID property, provided it is positive and allowed for
 * the portal. A positive MaxRecursionCounter is first stored in the session cache under
 * WebPortalElement/ChildElements, where later child-element drawing can read it.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class DrawElement : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			int lTargetElementID;
			int lMaxRecursionCounter;
			

			if(!(bReadProps())) return false;

			lTargetElementID = oProps.lProp("ElementID",0);
            lMaxRecursionCounter = oProps.lProp("MaxRecursionCounter", 0);

            if (lMaxRecursionCounter>0)
            {
                // The value is written only when positive, so an earlier value in the session is
                // kept when the property is 0.
                this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortalElement", "ChildElements", "MaxRecursionCounter", lMaxRecursionCounter);
            }

            if (lTargetElementID>0 && gbElementIsAllowed(moPortalInfo, lTargetElementID))
                bDrawElement(osHTML, lTargetElementID);

			return true;
		}
	}
}
