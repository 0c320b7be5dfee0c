/*
 * Handles the after-delete event for an address. When any address connection exists, the ID parsed
 * from sParams is passed to FromLocalAddressMethods, which marks that contact for deleting. The
 * before and info hooks are empty.
 */
using dorrador.IBase.Inofmation;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

#nullable disable

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
   public sealed class ContactDelete : dorrador.Sys.Main.ISysEvents2
   {
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            if (Base.ExchangeConnector.ExchangeMethods.gbHasAddressConnections(oClientInfo))
            {
                int iKundeID = DataTypeFunctions.glCInt(sParams);
                // An empty string is passed as the user here, whereas the save handler passes the
                // current user name.
                Base.ExchangeConnector.FromLocalAddressMethods.gbMarkForDeletingContact(oClientInfo, iKundeID, "");
            }
        }
    }
}
