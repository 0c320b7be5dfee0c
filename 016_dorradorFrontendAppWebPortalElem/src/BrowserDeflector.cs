/*
 * Draws one of two configured elements depending on the browser. The Condition property holds
 * semicolon-separated fragments, and the Then element is drawn if any fragment occurs in the
 * browser type; otherwise the Else element is drawn.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class BrowserDeflector : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sCondition;
			bool bCondition;
			int lThenElementID;
			int lElseElementID;
			string[] sToken;

			if(!(bReadProps())) return false;

			sCondition = oProps.sProp("Condition","");
			lElseElementID = oProps.lProp("ElseElementID",0);
			lThenElementID = oProps.lProp("ThenElementID",0);
			
			bCondition = false;
			sToken = sCondition.Split(';');
			foreach(string sCond in sToken)	
			{
                // Empty fragments are skipped, so an empty Condition never matches and the Else
                // element is drawn.
                if (string.IsNullOrEmpty(sCond)) continue;

				if(!bCondition)
				{
					// The match is a case-insensitive substring test, so "ie" also matches any
					// browser type that contains those letters.
					if(this.moPortalInfo.sBrowserType.ToUpper().Contains(sCond.ToUpper()))
						bCondition = true;
				}
			}

			if(bCondition)
                bDrawElement(osHTML, lThenElementID);
            else
                bDrawElement(osHTML, lElseElementID);


			return true;
		}

	}
}
