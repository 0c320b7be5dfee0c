/*
 * Carries per-request portal settings and context as public fields, mostly filled by callers.
 * bInitDefaultValues loads the portal's stored settings from tdWPPortals for lPortalID, so
 * oClientInfo and lPortalID must be set before it is called. The login state is created from
 * oClientInfo on first access to oLogInInfo, which likewise needs oClientInfo set beforehand. Two
 * script-include lists collect lower-cased, deduplicated entries. SetLanguage and a successful
 * bInitDefaultValues both raise a Webportal after-event that carries this object under the
 * PortalInfo property.
 */
using dorrador.Sys.Tools;
using System.Web;

namespace dorrador.FrontendApp.WebPortal.Base
{
	public class PortalInfo
    {
		/// <summary>
		/// Null until the first gbAddHeaderScriptInclude call, so the public getter can return
		/// null.
		/// </summary>
		internal Sys.Tools.Collection mColHeaderScriptIncludes;
		public Sys.Tools.Collection CollectionHeaderScriptIncldues
		{
			get
			{
				return mColHeaderScriptIncludes;
			}
		}

		/// <summary>
		/// Created on first use by gbAddBodyEndScriptInclude, like the header list.
		/// </summary>
		internal Sys.Tools.Collection mColBodyEndScriptIncudes;
		public Sys.Tools.Collection CollectionBodyEndScriptIncldues
		{
			get
			{
				return mColBodyEndScriptIncudes;
			}
		}

		public Sys.Data.ClientInfo oClientInfo;
        public System.Web.HttpRequest oRequest;
        public System.Web.HttpResponse oResponse;

        public string sLogClientID;
        public string sLanguage;
        public string sDefaultTextLanguage;
        public string sPortalName;
        public bool bUseCookies;
        public wfCookiePolicy lCookiePolicy;
        public string sCookiePolicyDetails;

        public int lPortalID;
        public bool bXHTML;
        public string sDocType;

		private LogInInfo moLogInfo = null;
		public LogInInfo oLogInInfo
		{
			get
			{
				// Built once from the oClientInfo present at first access. Assigning a different
				// oClientInfo later does not rebuild it.
				if (moLogInfo == null)
				{
					moLogInfo = new LogInInfo(this.oClientInfo);
				}
				return moLogInfo;
			}
		}

		public bool bInEditMode;
        public bool bEditorialMode;

        public string sBrowserType;
        public string sUserAgent;
        public string sBrowserVersion;

        public int lLogID;
        public bool bMultipleProductDetailPages;
        public int lLogPosID;

        public int lRobotKey;
        public bool bBlockedRobot;

        public int lTargetPage;
        public bool bSSL;
        public string sRedirectLink;

        public string sLinkURL;
        public string sLinkURLSSL;
		public bool bUseAbsoluteLinks;

		public int lFixedProductDetailPage;
        public bool bCompleteHierarchy;
        public bool bUsePageLeaveLogging;
        public bool bSetCatalogID;
        public bool bDoNotTrack;
		public bool bAddJQueryFirst;
		public bool bTextEditorialMode;
		public bool bRedirectOtherDomains;

		public bool bUseProductSearchCache;

		public string sBadURLSuffix;
		public int lStartPageID;
		public int lErrorPageNotFoundID;
		public int lErrorPagePermission;
		public bool bPasswordSetByUserRequired;
		public int lPasswordChangePageID;
		public int lFixRedirectPageID;
		public bool bUseFrameAncestors;
        public bool bUseApprovals;

		public string sHostCountryID;

		public bool bUseGlobalCache;

		/// <summary>
		/// Updates the field first and stores the language under WP_Language only when a client
		/// context exists. The event is raised in either case, so handlers see the new sLanguage.
		/// </summary>
		public void SetLanguage(string sNewLanguage)
		{
			sLanguage = sNewLanguage;
			if (this.oClientInfo != null)
			{
				dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "WP_Language", sNewLanguage);
			}
			var oChangeEventObject = new Sys.Tools.DynamicObject();
			oChangeEventObject.set_Prop("PortalInfo", this);
			dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(this.oClientInfo, "Webportal", "SetLanguage", lPortalID.ToString(), oChangeEventObject);
		}

		public bool gbAddHeaderScriptInclude(string sInclude)
		{
			if (mColHeaderScriptIncludes == null)
			{
				mColHeaderScriptIncludes = new Sys.Tools.Collection();
			}

			// Entries are compared after lower-casing, so "Lib.JS" and "lib.js" give one entry. A
			// duplicate returns true without adding, and so does a new entry, so the result never
			// signals failure.
			sInclude = dorrador.Sys.Tools.StringFunctions.LCase(sInclude);
			foreach (string s in mColHeaderScriptIncludes)
			{
				if (s == sInclude)
				{
					return true;
				}
			}

			mColHeaderScriptIncludes.Add(sInclude);
			return true;
		}

		public bool gbAddBodyEndScriptInclude(string sInclude)
		{

			if (mColBodyEndScriptIncudes == null)
			{
				mColBodyEndScriptIncudes = new Sys.Tools.Collection();
			}

			// The same lower-cased duplicate check as the header list, on a separate collection,
			// so one script can appear in both lists.
			sInclude = dorrador.Sys.Tools.StringFunctions.LCase(sInclude);
			foreach (string s in mColBodyEndScriptIncudes)
			{
				if (s == sInclude)
				{
					return true;
				}
			}

			mColBodyEndScriptIncudes.Add(sInclude);
			return true;
		}

		/// <summary>
		/// Default label tag, kept by bInitDefaultValues when the LabelTag column is null or empty.
		/// </summary>
		public string sLabelTag = "a";

		public bool bInitDefaultValues()
		{
			// Reads one tdWPPortals row. The oRs indexes below follow the column order of this
			// select list, so a new column should be appended at the end and read at the next
			// index, 23.
			var oRs = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(this.oClientInfo, "LinkURL,LinkURLSSL,UseAbsoluteLinks,ProductDetailPage,ProductCatalogHierarchy,UsePageLeaveLogging,SetCatalogID,LabelTag,MultipleProductDetailPages,AddJQueryFirst,RedirectOtherDomains,BadURLSuffix,StartPage,ErrorPageNotFound,PasswordSetByUserRequired,PasswordChangePageID,FixRedirectPageID, UseFrameAncestors, HostCountryID, UseApprovals, UseProductSearchCache, ErrorPagePermission,UseGlobalCache", "tdWPPortals", "PortalID=" + lPortalID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (!oRs.EOF)
			{
				sLinkURL = oRs[0].sValue;
				sLinkURLSSL = oRs[1].sValue;
				bUseAbsoluteLinks = oRs[2].bValue;
				lFixedProductDetailPage = oRs[3].lValue;
				bCompleteHierarchy = oRs[4].bValue;
				bUsePageLeaveLogging = oRs[5].bValue;
				bSetCatalogID = oRs[6].bValue;
				if (!string.IsNullOrEmpty(oRs[7].sValue)) { sLabelTag = oRs[7].sValue; }
				bMultipleProductDetailPages = oRs[8].bValue;
				bAddJQueryFirst = oRs[9].bValue;
				bRedirectOtherDomains = oRs[10].bValue;

				sBadURLSuffix = oRs[11].sValue;
				lStartPageID = oRs[12].lValue;
				lErrorPageNotFoundID = oRs[13].lValue;

				bPasswordSetByUserRequired = oRs[14].bValue;
				lPasswordChangePageID = oRs[15].lValue;
				lFixRedirectPageID = oRs[16].lValue;

				bUseFrameAncestors = oRs[17].bValue;

				sHostCountryID = oRs[18].sValue;
				bUseApprovals = oRs[19].bValue;

				bUseProductSearchCache = oRs[20].bValue;
				lErrorPagePermission = oRs[21].lValue;

				bUseGlobalCache = oRs[22].bValue;

				// Raised only when the row exists and after every field is set, so handlers read
				// the loaded values.
				Sys.Tools.DynamicObject oChangeEventObject = new Sys.Tools.DynamicObject();
				oChangeEventObject.set_Prop("PortalInfo", this);
				dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(this.oClientInfo, "Webportal", "InitPortalInfoDefaultValues", lPortalID.ToString(), oChangeEventObject);

				return true;
			}
			// When there is no row for lPortalID, the fields keep their prior values and no event
			// is raised.
			return false;
		}
	}

}
