/*
 * Renders a rotating image list. Each row of the element's picture list, taken in OrderIndex
 * order, becomes an anchor with an img. Only the first anchor is visible at first. When at least
 * one image was written, a script is emitted that calls gWebChangeImgListToggle on a timer with
 * the element name and the image count, and the tools script is registered as a header include.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class ChangeImgLink : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			string sClass;
			string sImgClass;
			int lTargetPage;
			string sLink;
			string sPath;
			string sSrc;
			string sWidth;
			string sHeight;
			// i numbers the anchors and images (_a0, _img0, …) and ends as the number of pictures
			// written.
			int i = 0;
			decimal cInterval;
			
			if(!(bReadProps())) return false;

			sClass = oProps.sProp("WPFormatExt","");
			if(sClass.bIsNullOrEmpty())
				sClass = oProps.sProp("Class","");
			sImgClass = oProps.sProp("WPFormatImgExt","");
			if(sImgClass.bIsNullOrEmpty())
				sImgClass = oProps.sProp("ClassImg","");
            
			sWidth = oProps.sProp("Width","");
			sHeight = oProps.sProp("Height","");

			cInterval = oProps.cProp("ChangeInterval",0);

			Recordset prsPictures = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo,"*","tdWPPictureLists","ElementID=" + lElementID.ToString(),"","OrderIndex", PublicEnums.wfEnumDataSources.wfDataSourceCache);
			while(!prsPictures.EOF)
			{
				sPath = prsPictures["PicturePath"].sValue;
				// A relative picture path is joined to the portal image path; an empty path leaves
				// out the src attribute.
				if(sPath.bIsNotNullOrEmpty())
					sSrc = Toolfunctions.gsGetImagePath(moPortalInfo,true,false) + "/" + sPath;
				else
					sSrc = "";

				lTargetPage = prsPictures["TargetPage"].lValue;
				// Only a nonzero TargetPage yields a link, which carries the row's ProductID and
				// CatalogID.
				if(lTargetPage!=0)
					sLink = Links.gsGetPageLink(moPortalInfo,lTargetPage,0,false,"",0,prsPictures["ProductID"].lValue,prsPictures["CatalogID"].lValue);
				else
					sLink = "";

				osHTML.bAppend("<a ");
				osHTML.bAppend(" id=\"" + sElementName + "_a" + i + "\"");
				if(sClass.bIsNotNullOrEmpty())
					osHTML.bAppend(" class=\"" + sClass + "\"");
				if(sLink.bIsNotNullOrEmpty())
					osHTML.bAppend(" href=\"" + sLink + "\"");
				// All anchors but the first start hidden so the toggle script can show them one at
				// a time.
				if(i>0) osHTML.bAppend(" style=\"display:none\" ");

				osHTML.bAppend(">");
				osHTML.bAppend("<img ");
				osHTML.bAppend(" id=\"" + sElementName + "_img" + i + "\"");
                if (sImgClass.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sImgClass + "\"");
                if(sSrc.bIsNotNullOrEmpty())
					osHTML.bAppend(" src=\"" + sSrc + "\"");
				if(sWidth.bIsNotNullOrEmpty())
					osHTML.bAppend(" width=\"" + sWidth + "\"");
				if(sHeight.bIsNotNullOrEmpty())
					osHTML.bAppend(" height=\"" + sHeight + "\"");

				if (moPortalInfo.bXHTML)
					osHTML.bAppend(" /");
			
				osHTML.bAppend(">" + StringFunctions.vbCrLf());
				osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

				i++;

				prsPictures.MoveNext();
			}

			if(i>0)
			{
				// ChangeInterval is in seconds and is converted to milliseconds with a lower bound
				// of 500; for example 2.5 gives 2500, while 0 or 0.3 give 500.
				int lInterval = DataTypeFunctions.glCInt(cInterval*1000);
				if(lInterval<500)
					lInterval=500;

				string sCommand = "gWebChangeImgListToggle(\"" 
					+ sElementName + "\"," 
					+ i.ToString() + ");";

				osHTML.bAppend("<script type=\"text/javascript\">" + StringFunctions.vbCrLf());
				osHTML.bAppend("window.setInterval('" + sCommand + "'," + lInterval.ToString() + ")" + StringFunctions.vbCrLf());
				osHTML.bAppend("</script>" + StringFunctions.vbCrLf());

				moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");
			}

			return true;
		}

		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			// New elements rotate every 5 seconds by default.
			BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID,"ChangeInterval","5");

			return true;
		}

	}
}
