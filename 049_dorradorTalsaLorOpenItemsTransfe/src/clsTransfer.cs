/*
 * Carries the settings for one transfer run: division numbers, batch and sales or purchase session
 * data, booking texts, numbering options, booking period and date, and the cost-default flags.
 */
using System;

namespace dorrador.TalsaLor.OpenItems.TransferAccounting.FMS
{
	public class clsTransfer
	{
		public int lAppType = 0;
		public int lSettingDivisionNr = 0;
		public int lBookingDivisionNr = 0;
		public int lBatchID = 0;
		public int lSessionIDSales = 0;
		public bool bSessionCreatedSales = false;
		public int lSessionIDPurchase = 0;
		public bool bSessionCreatedPurchase = false;
		public string sBookingTextSales;
		public string sBookingTextPurchase;
		public bool bUseOwnNumberForSG = false;
		public bool bUseOwnNumberForSR = false;
		public string sTaskUser;
		public bool bUseDefaultAccountOnEmptyRevenueCodes = false;
		public bool bUseCurrentDivisionAccountTransform = false;
		public int lBookingPeriod = 0;
		public DateTime dtBookingDate = DateTime.MinValue;
		public bool bSetDefaultCostCenterOnEmpty = false;
		public bool bSetDefaultCostObjectiveOnEmpty = false;

		/// <summary>
		/// Wird nur f&#252;r die Variante "AktuelleDivisionFMS" ben&#246;tigt. Ansonsten => lBookingDivisionNr
		/// </summary>
		public int lAccountTransformDivisionNr
		{
			get
			{
				// With lSettingDivisionNr 2 and lBookingDivisionNr 7, this returns 2 when the flag
				// is set and 7 otherwise.
				if (this.bUseCurrentDivisionAccountTransform)
					return this.lSettingDivisionNr;
				else
					return this.lBookingDivisionNr;
			}
		}
	}
}
