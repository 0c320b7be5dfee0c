/*
 * Writes an object tag for a Shockwave Flash movie with fixed quality, scale, menu and background
 * parameters. The source is the DirectPath property or, failing that, ImagePath under the portal
 * image path.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class Flash : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sDirectPath;
			string sImagePath;
			string sPath;
			string sWidth;
			string sHeight;
			
			if(!(bReadProps())) return false;

			sDirectPath = oProps.sProp("DirectPath","");
			sImagePath = oProps.sProp("ImagePath","");
			sWidth = oProps.sProp("Width","");
			sHeight = oProps.sProp("Height","");

			// DirectPath is used unchanged and takes precedence; ImagePath is treated as relative
			// to the image path; with neither, data and movie are empty.
			if(sDirectPath.bIsNotNullOrEmpty())
				sPath = sDirectPath;
			else if(sImagePath.bIsNotNullOrEmpty())
				sPath = Toolfunctions.gsGetImagePath(moPortalInfo,true,false) + "/" + sImagePath;
			else
				sPath ="";


			// Width and height are written even when empty, which gives width="" and height="".
			osHTML.bAppend("<object id=\"" + sElementName + "\" " +
				"data=\"" + sPath + "\" " + 
				"type=\"application/x-shockwave-flash\" width=\"" + sWidth + "\" height=\"" + sHeight + "\">" + StringFunctions.vbCrLf());
			osHTML.bAppend("  <param name=\"movie\" value=\"" + sPath + "\" />" + StringFunctions.vbCrLf());
			osHTML.bAppend("  <param name=\"quality\" value=\"high\" />" + StringFunctions.vbCrLf());
			osHTML.bAppend("  <param name=\"scale\" value=\"noscale\" />" + StringFunctions.vbCrLf());
			osHTML.bAppend("  <param name=\"menu\" value=\"false\" />" + StringFunctions.vbCrLf());
			osHTML.bAppend("  <param name=\"bgcolor\" value=\"\" />" + StringFunctions.vbCrLf());
			osHTML.bAppend("</object>" + StringFunctions.vbCrLf());


			return true;
		}
	}
}
