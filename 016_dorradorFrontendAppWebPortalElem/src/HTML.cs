/*
 * Writes the element's stored "Text" unchanged except that $textarea$ becomes textarea, and,
 * unlike the other elements, it does not call bReadProps.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class HTML : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sText;

			sText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text",true);

            if (!string.IsNullOrEmpty(sText))
            {
                // Every occurrence of $textarea$ is replaced; empty text is written as it is.
                sText = sText.Replace("$textarea$", "textarea");
            }

			osHTML.bAppend(sText);
			
			return true;
		}
	}
}
