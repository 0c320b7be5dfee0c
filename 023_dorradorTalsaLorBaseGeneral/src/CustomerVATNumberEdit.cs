/*
 * Handles system events with handlers that do nothing. It leaves bError, bCancel and sMsg exactly
 * as the caller passed them.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Base.General
{

	public class CustomerVATNumberEdit : ISysEvents
	{
		public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
		{
		}
		
		public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
		{
		}
		
		public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
		{
		}
	}

}
