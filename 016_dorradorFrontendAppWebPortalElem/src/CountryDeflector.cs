/*
 * Draws the Then or Else element depending on whether a country appears in the semicolon-separated
 * CountryCondition list. ParameterOrigin selects the source of the country: the UserCountry portal
 * parameter, or the Country of the login, delivery or payment address.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class CountryDeflector : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
            string sCondition;
            string sCountry;
			int lThenElementID;
			int lElseElementID;
			bool bCondition;
			int lParameterOrigin;

			if(!(bReadProps())) return false;

			lParameterOrigin = oProps.lProp("ParameterOrigin",0);
			lElseElementID = oProps.lProp("ElseElementID",0);
			lThenElementID = oProps.lProp("ThenElementID",0);
			sCondition = oProps.sProp("CountryCondition","");
			sCountry = "";
			// An origin other than 0 to 3 leaves the country empty, and it is then treated as
			// "EMPTY".
			switch(lParameterOrigin)
			{
				case 0 :
					sCountry = Toolfunctions.gsGetWebPortalParam(moPortalInfo,"UserCountry");
					break;
				case 1 :
				case 2 :
				case 3 :
					int lAddressID = 0;
					if (lParameterOrigin == 1)
						lAddressID = moPortalInfo.oLogInInfo.lAddressID;
					else if (lParameterOrigin == 2)
						lAddressID = ShoppingCartFunctions.glGetDeliveryAddressID(moPortalInfo);
					else if (lParameterOrigin == 3)
						lAddressID = ShoppingCartFunctions.glGetPaymentAddressID(moPortalInfo);
					sCountry = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo,"Country","tdAddresses","AddressID=" + lAddressID.ToString(),"",PublicEnums.wfEnumDataSources.wfDataSourceCache);
					break;
			}

			// Mapping a missing country to "EMPTY" lets the condition list include EMPTY to catch
			// users without a country.
			if(sCountry.bIsNullOrEmpty()) sCountry="EMPTY";
			
			// The list and the country are both padded with semicolons and uppercased so that only
			// whole entries match; for example "DE;AT" becomes ";DE;AT;", which contains ";AT;"
			// for "at" but not ";A;".
			sCondition = ";" + sCondition + ";";
			sCondition = sCondition.ToUpper();
			sCountry = sCountry.ToUpper();

			bCondition = sCondition.Contains(";" + sCountry + ";");

			if(bCondition)
                bDrawElement(osHTML, lThenElementID);
            else
                bDrawElement(osHTML, lElseElementID);

			return true;
		}

	}
}
