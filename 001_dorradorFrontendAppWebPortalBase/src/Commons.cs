/*
 * Declares integer-backed enums for the portal: cookie consent states, fixed numeric record entity
 * IDs and search categories.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace dorrador.FrontendApp.WebPortal.Base
{
    #region Enums 

    public enum wfCookiePolicy
    {
        /// <summary>
        /// Zero is the enum's default value, so an uninitialized policy reads as Unset.
        /// </summary>
        Unset = 0,
        Declined = 1,
        Allowed = 2,
        Details = 3
    }

    public enum wfEnumRecordEntityIDs
    {
        wfPage = 5500,
        wfElement = 5600,
        wfDocuments = 6000,
        wfForumGroups = 5400,
        CRMEvent = 7500,
        KBRecord = 7900
    }

    public enum wfEnumPortalSearchType
    {
        Product = 1,
        Forum = 2,
        SupportCase = 3,
        Lead = 4
    }

    #endregion Enums
}
