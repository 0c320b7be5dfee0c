/*
 * Renders a breadcrumb trail for the current page inside a ul or div wrapper. bDraw reads the
 * format, delimiter, link and list settings into fields. It writes the wrapper and an optional
 * label, then calls the recursive msGetBreadCrumb, which walks up the ParentPage chain and returns
 * the page descriptions from the top ancestor down to the current page. The fields are shared
 * state between the two methods, so msGetBreadCrumb depends on bDraw having set them first.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class BreadCrumb : WPElement
	{
		/// <summary>
		/// Text placed between two crumbs; a new element gets "-" in bOnInsertNewElement.
		/// </summary>
		private string msDelimiter;
		/// <summary>
		/// When true, each crumb is wrapped in an anchor to its page.
		/// </summary>
		private bool mbWithLinks;
	    private string msClass;
        private string msClassA;
        /// <summary>
        /// Switches the wrapper to ul and wraps each crumb, and the label, in li.
        /// </summary>
        private bool mbUL;

        public override bool bDraw(FastString osHTML)
        {
            int lStartPageID;

            if (!(bReadProps())) return false;

            msClass = oProps.sProp("WPFormatExt", "");
            if (msClass.bIsNullOrEmpty())
                msClass = oProps.sProp("Class", "");

            msClassA = oProps.sProp("WPFormatAExt", "");
            if (msClassA.bIsNullOrEmpty())
                msClassA = oProps.sProp("ClassA", "");

            msDelimiter = oProps.sProp("Delimiter", "");
            mbWithLinks = oProps.bProp("WithLinks", false);
            lStartPageID = oProps.lProp("StartPageID", 0);
            mbUL = oProps.bProp("DrawAsUL", false);

            if(mbUL) osHTML.bAppend("<ul");
            else osHTML.bAppend("<div");

            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (msClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + msClass + "\"");
            osHTML.bAppend(">");

            string sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText", false);
            // An empty label is not wrapped, so no empty li is produced.
            if (mbUL && sLabelText.bIsNotNullOrEmpty()) sLabelText = "<li>" + sLabelText + "</li>";
            osHTML.bAppend(sLabelText);

            osHTML.bAppend(msGetBreadCrumb(moPage.lCurrentPageID, lStartPageID));

            if (mbUL) osHTML.bAppend("</ul>" + StringFunctions.vbCrLf());
            else osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            return true;
        }

		public override bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID,"Delimiter","-");

			return true;
		}

		/// <summary>
		/// Builds the trail for lPageID by recursing to the parent first and appending the
		/// delimiter and this page's crumb. Example with delimiter "-" and the chain 7→3→1, where
		/// page 1 has parent 0: with start 0 the result is "D1-D3-D7", and with start 3 it is
		/// "D3-D7". If the start page is never reached before the parent becomes 0, the empty
		/// string propagates and the whole trail is empty.
		/// </summary>
		private string msGetBreadCrumb(int lPageID,
			int lStartPageID)
		{
			string sDesc;
			string sDefaultDesc;
			int lParentPageID;
			string sLink;
			FastString osHTML;

			sDefaultDesc= Toolfunctions.gsGetPageSetting(moPortalInfo,lPageID,"PageDesc");

			lParentPageID = Toolfunctions.glGetPageSetting(moPortalInfo,lPageID,"ParentPage");

			// A translated page text takes precedence; the page setting PageDesc is the fallback.
			sDesc = Toolfunctions.gsGetPageText(moPortalInfo, lPageID, "PageDesc", false);
			
			if(sDesc.bIsNullOrEmpty())
				sDesc = sDefaultDesc;

			if(mbWithLinks)
			{
				sLink = Links.gsGetPageLink(moPortalInfo,lPageID);
				osHTML = new FastString();

                osHTML.bAppend("<a ");
                // Each anchor id is made unique per page by appending _A and the page id.
                osHTML.bAppend(" id=\"" + sElementName + "_A" + lPageID.ToString() + "\"");
                if (msClassA.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + msClassA + "\"");
                if (sLink.bIsNotNullOrEmpty())
                    osHTML.bAppend(" href=\"" + sLink + "\"");

                osHTML.bAppend(">");
				osHTML.bAppend(sDesc);
				osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
				sDesc = osHTML.sString;
			}

            if (mbUL) sDesc = "<li>" + sDesc + "</li>";

			// Start 0 means no cut-off: the trail runs to the page that has no parent.
			if(lStartPageID==0)
			{
				if(lParentPageID!=0)
				{
					return msGetBreadCrumb(lParentPageID,lStartPageID)
                         + msDelimiter 
                         + sDesc;
				}
				else
				{
					return sDesc;
				}
			}
			else
			{
				if(lPageID==lStartPageID)
				{
					return sDesc;
				}
				else if(lParentPageID!=0)
				{
					string sRet = msGetBreadCrumb(lParentPageID,lStartPageID);
					// An empty result from above means the start page was not found, so this page
					// is suppressed as well instead of showing a partial trail.
					if(sRet.bIsNullOrEmpty())
						return "";
					else
						return sRet 
							+ msDelimiter 
							+ sDesc;
				}
				else
				{
					return "";
				}
			}
		}
	}
}
