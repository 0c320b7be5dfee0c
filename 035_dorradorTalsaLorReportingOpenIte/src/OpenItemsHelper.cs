using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
	/// <summary>
	/// module
	/// </summary>
	internal static class OpenItemsHelper
	{
		/// <summary>
		/// Only checks whether chkUseBookingRate holds any text; the currency argument is not used.
		/// </summary>
		internal static bool fbCurrUnitInternal(ClientInfo oClientInfo, string sParams, string sCurr)
		{
			string sUseBookingRate;
			sUseBookingRate = XmlFunctions.gsGetXMLText(sParams, "chkUseBookingRate", "");
			if(sUseBookingRate.bIsNotNullOrEmpty())
				return true;
			return false;
		}

		/// <summary>
		/// Gibt die Kopfzeile für Skonto/Kupno-Skonto
		/// </summary>
		/// <param name="oClientInfo">ClientInfo</param>
		/// <param name="sCaption">caption ohne währungszusatz</param>
		/// <param name="dtDate">datum für den Kurs. kann auch leer sein! dann nehme ich das aktelle Datum</param>
		internal static string fsCaption(ClientInfo oClientInfo, string sParams, string sCaption, DateTime dtDate)
		{
			StringBuilder oString = new StringBuilder(Dictionary.gsTranslate(oClientInfo, sCaption));
			string sRate = null;
			string sCurr = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", "");

			//die verwendeten Werte anzeigen
			oString.Append(" (");
			oString.Append(Dictionary.gsTranslate(oClientInfo, "in"));
			oString.Append(" ");
			oString.Append(sCurr);

			//Periode bestimmen
			int lDatePeriod = 0;
			// DateTime.MinValue means "no date given": the current period is used, unless the
			// booking-rate option is set, in which case no period is used and no rate is shown.
			if (dtDate == DateTime.MinValue)
			{
				//wenn die option Zeige es sich zur Belegwährung nicht gesetzt ist, dann kommt überhaupt keine Periode raus
				//also rufe ich fbCurrUnitInternal() 
				bool bCurrUnitInternal = fbCurrUnitInternal(oClientInfo, sParams, sCurr);
				if(!bCurrUnitInternal)
					lDatePeriod = oClientInfo.oClientProperties.lCurrentPeriod;
			}
			else//es wurde ein Datum angegeben
				lDatePeriod = Period.glDate2Period(oClientInfo, dtDate);

			// Period 0 means no rate lookup, so the caption ends as " (in XXX)".
			if (lDatePeriod != 0)
			{
				//Kurs aus der kurstabelle holen
				sRate = Currencies.gsCurrRateInfo(oClientInfo, lDatePeriod, sCurr, 0);
				// When no rate is found, the rate part is left out but the closing parenthesis is
				// still added, e.g. "Skonto (in EUR - Kurs: 1.08)" or "Skonto (in EUR)".
				if (!string.IsNullOrEmpty(sRate))
				{
					oString.Append(" - ");
					oString.Append(Dictionary.gsTranslate(oClientInfo, "Kurs"));
					oString.Append(": ");
					oString.Append(sRate);
				}
			}
			oString.Append(")");
			return oString.ToString();
		}
	}
}
