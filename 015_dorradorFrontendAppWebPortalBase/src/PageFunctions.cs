/*
 * Creates and deletes web portal pages in the tdWP tables. A new page is added as the last sibling
 * under its parent. Deletion works bottom-up: child pages are removed recursively, then the page's
 * elements, then the page's own rows and every reference to it, so no row is left pointing at a
 * removed page.
 */
using System;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class PageFunctions
    {
        /// <summary>
        /// Returns the new PageID. With no portal given it returns 0 and adds a translated error to
        /// oClientInfo.oErrors.
        /// </summary>
        public static int glCreateNewPage(dorrador.Sys.Data.ClientInfo oClientInfo, int lPortalID, int lParentPageID, int lTemplateID)
        {
            if (lPortalID == 0)
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie vor dem Erstellen einer neuen Seite ein Portal aus."));
                return 0;
            }
            int lRet = dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPPages");
            string sSQL = "";
            // Seitennamen erstellen
            string sPageDesc = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Neue Seite $1");
            // The $1 placeholder in the translated text is replaced by the new ID, e.g. page 42
            // becomes "Neue Seite 42" in the untranslated wording.
            sPageDesc = dorrador.Sys.Tools.StringFunctions.Replace(sPageDesc, "$1", lRet, true);
            // Places the page after its siblings: if the highest PageIndex under this parent is 3,
            // the new page gets 4.
            int lMaxIndex = 1 + EditTools.glGetMaxPageIndex(oClientInfo, lPortalID, lParentPageID);
            sSQL = "INSERT INTO tdWPPages(PageID,PortalID,PageDesc,ParentPage,ShowInMenu,PageIndex) VALUES(" + lRet.ToString() + ", " + lPortalID.ToString() + ", " + dorrador.Sys.Data.DataTools.gsStr2Sql(sPageDesc) + ", " + lParentPageID.ToString() + ", -1, " + lMaxIndex.ToString() + ")";
            dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            return lRet;
        }

        /// <summary>
        /// Delete page and all childpages and elements
        /// </summary>
        public static Boolean gbDeletePage(dorrador.Sys.Data.ClientInfo oClientInfo, int lPageID)
        {
            return gbDeletePage(oClientInfo, lPageID, 0);
        }
        /// <summary>
        /// lSubCount is the recursion depth. Past 200 levels the call returns true without deleting
        /// that branch. It returns false as soon as any child page or element fails to delete, and
        /// rows deleted up to that point stay deleted.
        /// </summary>
        public static Boolean gbDeletePage(dorrador.Sys.Data.ClientInfo oClientInfo, int lPageID, int lSubCount)
        {
            // 200 als Tiefenbegrenzung da Rekursives Löschen
            if (lSubCount > 200)
                return true;

            dorrador.Sys.Data.FastRecordset rsFastSub;
            string sSQL = "";

            // Alle Unterseiten löschen
            rsFastSub = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "PageID", "tdWPPages", "ParentPage=" + lPageID.ToString(), "", "PageID");
            while (!rsFastSub.EOF)
            {
                if (!gbDeletePage(oClientInfo, (int)rsFastSub[0].lValue, lSubCount + 1))
                {
                    // Fehler
                    return false;
                }
                rsFastSub.MoveNext();
            } // while

            // Alle Elemente auf der Seite löschen
            rsFastSub = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "PageID=" + lPageID.ToString(), "", "ElementID");
            while (!rsFastSub.EOF)
            {
                if (!EditTools.gbDeleteElement(oClientInfo, (int)rsFastSub[0].lValue))
                {
                    // Fehler
                    return false;
                }
                rsFastSub.MoveNext();
            } // while

            // Seite selbst löschen
            sSQL = "PageID=" + lPageID.ToString();
            // Dependent rows go first, then the page row, then redirects whose target is this
            // page. Other pages that redirect here keep their row but get RedirectPage cleared.
            dorrador.Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tdWPPageNames", sSQL);
            dorrador.Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tdWPPageTexts", sSQL);
            dorrador.Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tdWPPages", sSQL);
            dorrador.Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tdProductCatalogWPPages", sSQL);
            dorrador.Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tdWPPageRedirects", "TargetPageID=" + lPageID.ToString());
            dorrador.Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "RedirectPage=NULL", "RedirectPage=" + lPageID.ToString());

            return true;
        }
    }
}
