/*
 * Writes the current shopping cart's currency into the page. The element's Mode property picks the
 * form: the raw currency unit, or the CurrSign or CurrDesc column of that unit's tdCurrencies row.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using StringFunctions = dorrador.Sys.Tools.StringFunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
	public class CurrSign : WPElement
	{
        public override bool bDraw(FastString osHTML)
        {
            int lMode;
            string sCurrUnit;
            if (!bReadProps())
                return false;

            lMode = this.oProps.get_lProp("Mode", 0);
            sCurrUnit = FrontendApp.WebPortal.Shop.ShoppingCartFunctions.gsGetCurrUnit(this.moPortalInfo);

            // If no currency unit is found, nothing is written, but the element still reports
            // success.
            if (sCurrUnit.bIsNotNullOrEmpty())
            {
                // Mode 0 writes the unit itself, 1 writes the sign and 2 writes the description.
                // Any other mode writes nothing.
                switch (lMode)
                {
                    case (0):
                        osHTML.bAppend(sCurrUnit);
                        break;
                    case (1):
                        // The unit is quoted with gsStr2Sql before it goes into the filter.
                        osHTML.bAppend(DataMethods.gsGetDBValueCache(this.moPortalInfo.oClientInfo, "CurrSign", "tdCurrencies", "CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit)));
                        break;
                    case (2):
                        osHTML.bAppend(DataMethods.gsGetDBValueCache(this.moPortalInfo.oClientInfo, "CurrDesc", "tdCurrencies", "CurrUnit=" + DataTools.gsStr2Sql(sCurrUnit)));
                        break;
                }
            }
            return true;

        }
	}
}
