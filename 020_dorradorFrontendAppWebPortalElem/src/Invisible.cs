/*
 * Draws nothing: bDraw appends no HTML and returns true, so drawing succeeds without any output.
 */
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
	public class Invisible : WPElement
    {
        
        #region "Standardmethoden"

        public  override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            // Sonderelement, wird nicht dargestellt
            return true;
        }
        
        #endregion
    }
}
