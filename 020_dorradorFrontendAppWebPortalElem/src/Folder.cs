using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
	public class Folder : WPElement
    {

        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            // Folder werden nicht dargestellt, da sie nur zu Sortierungszwecken angelegt werden

            // Ausser es sind Draggable-Elemente drin die auch nicht angezeigt werden vom Editor
            this.bDrawChildElements(osHTML);

            return true;
        }
    }

}
