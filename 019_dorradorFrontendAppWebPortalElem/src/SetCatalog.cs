/*
 * Lets a page switch the shop catalog and clear the product search as a side effect of being
 * drawn, without writing any HTML. It reads the element properties and updates the shared web
 * portal parameters: CurrentCatalogID and the two product search strings.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Main.VBCompatibility;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Summary description for SetCatalog.
    /// </summary>
    public class SetCatalog : WPElement
    {

        /// <summary>
        /// Zeichnet das Element
        /// </summary>
        /// <param name="osHTML">HTML-Stream</param>
        /// <returns>true, falls das Element gezeichnet werden kann</returns>
        public override bool bDraw(FastString osHTML)
        {

            // Without readable properties the element reports that it cannot be drawn, and no
            // parameter is changed.
            if ((bReadProps() == false))
                return false;

            int lCatalogID;
            bool bSetStartCatalog;
            bool bResetSearch;

            DynamicObject oProps = this.oProps;

            lCatalogID = oProps.get_lProp("CatalogID", 0);
            bSetStartCatalog = oProps.get_bProp("StartCatalog", false);
            bResetSearch = oProps.get_bProp("ResetSearch", false);

            // StartCatalog overrides any configured CatalogID and resets the catalog to 0.
            if (bSetStartCatalog)
                lCatalogID = 0;

            // The catalog is only written when something was asked for. For example, CatalogID=12
            // stores 12, StartCatalog stores 0, and CatalogID=0 without the flag leaves the
            // current catalog as it is.
            if ((bSetStartCatalog || (lCatalogID != 0)))
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentCatalogID", lCatalogID);

            if (bResetSearch)
            {
                // The display text and its SQL form are cleared together so they cannot disagree.
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentProductSearchString", "");
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentProductSearchStringSQL", "");
            }


            return true;
        }

    }
}
