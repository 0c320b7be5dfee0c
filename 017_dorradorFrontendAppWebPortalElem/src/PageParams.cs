/*
 * Holds paging state: a page number, a from/to date range, and whether this is the last page.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    class PageParams
    {
        public int lPageNumber { get; set; }
        public DateTime dtFrom { get; set; }
        public DateTime dtTo { get; set; }
        public bool bIsLastPage { get; set; }



    }

}
