/*
 * Handles address delete events. After the event, if address connections exist, the address ID
 * parsed from sParams is marked for deleting through FromLocalAddressMethods with an empty user
 * name. The info and before hooks do nothing.
 */
using Sys = dorrador.Sys;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
	/// <summary>
	/// Summary description for AddressDelete.
	/// </summary>
	public sealed class AddressDelete : Sys.Main.ISysEvents2
	{
		#region IFmSysEvents Members

		public void OnInfo(Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
		{
		}

		public void OnBefore(Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
		{
		}

		/// <summary>
		/// Runs only after the delete, so it never cancels it and leaves bError and sMsg untouched.
		/// </summary>
		public void OnAfter(Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
		{
			if (ExchangeMethods.gbHasAddressConnections(oClientInfo))
			{
				int lAddressID;
				lAddressID = Sys.Tools.DataTypeFunctions.glCInt(sParams);

				//Auch den Adressserver informieren, soll es löschen
				FromLocalAddressMethods.gbMarkForDeletingAddress(oClientInfo, lAddressID, "");
			}
		}

		#endregion
	}
}
