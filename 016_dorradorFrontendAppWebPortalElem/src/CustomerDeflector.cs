/*
 * Draws the Then element when the template customer matches either a listed customer group or a
 * listed division, and draws the Else element otherwise. Both lists are semicolon-separated
 * properties. The chosen element is drawn only if it is allowed for the portal.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class CustomerDeflector : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
            string sCustomerGroupFilter;
            string sDivisionFilter;
			int lThenElementID;
			int lElseElementID;
			bool bFilter;

			if(!(bReadProps())) return false;

            int lUserCustomerID = ProductFunctions.glGetTemplateCustomer(this.moPortalInfo, false);

            Recordset prsCustomer = DataMethods.grsGetDBRecordset(this.moPortalInfo.oClientInfo, "CustomerGroup, Division", "tdCustomers", "CustomerID=" + lUserCustomerID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceCache);
            // If no customer row exists, neither element is drawn, yet the call reports success.
            if (prsCustomer.EOF)
                return true;

            string sUserCustomerGroup = prsCustomer["CustomerGroup"].sValue;
            int lUserDivision = prsCustomer["Division"].lValue;

			sCustomerGroupFilter = oProps.sProp("ConditionsMultiFilter","");
            sDivisionFilter = oProps.sProp("DivisionsMultiFilter", "");
            lElseElementID = oProps.lProp("ElseElementID", 0);
            lThenElementID = oProps.lProp("ThenElementID",0);


            bFilter = false;
            // Group entries must equal the customer group exactly, including case; empty entries
            // from doubled or trailing semicolons are skipped.
            string[] sToken = sCustomerGroupFilter.Split(';');
            foreach (string sFilter in sToken)
            {
                if (string.IsNullOrEmpty(sFilter))
                    continue;

                if (sFilter == sUserCustomerGroup)
                {
                    bFilter = true;
                    break;
                }
            }

            // The division list is checked only when no group matched, so a group match alone is
            // enough.
            if (!bFilter)
            {
                string[] sDivTokens = sDivisionFilter.Split(';');
                foreach (string sFilter in sDivTokens)
                {
                    if (string.IsNullOrEmpty(sFilter))
                        continue;

                    // Each division entry is converted to an integer and compared with the
                    // customer's division, so " 5" and "5" are compared by their converted values.
                    if (DataTypeFunctions.glCInt(sFilter) == lUserDivision)
                    {
                        bFilter = true;
                        break;
                    }
                }
            }

			if(bFilter)
            {
				if(gbElementIsAllowed(moPortalInfo, lThenElementID))
					bDrawElement(osHTML, lThenElementID);
            }
            else
            {
                if(gbElementIsAllowed(moPortalInfo, lElseElementID))
					bDrawElement(osHTML, lElseElementID);
            }

			return true;
		}

	}
}
