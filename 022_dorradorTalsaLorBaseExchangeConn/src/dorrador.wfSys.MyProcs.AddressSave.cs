/*
 * After an address is saved, turns a change of its favourite flag into marking or unmarking the
 * contact for deleting. Nothing happens unless a parameter object is given, an address connection
 * exists and the ID parsed from sParams is positive.
 */
using dorrador.IBase.Inofmation;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

#nullable disable

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
   public sealed class ContactsSave : dorrador.Sys.Main.ISysEvents2
   {
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            if (oParam != null)
            {
                if (Base.ExchangeConnector.ExchangeMethods.gbHasAddressConnections(oClientInfo))
                {
                    int lKundeID = DataTypeFunctions.glCInt(sParams);
                    if (lKundeID > 0)
                    {
                        string sOrgValues = ((DynamicObject)oParam).get_sProp("XMLOrgValues", "");
                        string sNewValues = ((DynamicObject)oParam).get_sProp("XMLNewValues", "");
                        // The original value comes from the MyFavorite element but the new one
                        // from chkMyFavorite, so the comparison spans two different element names.
                        string sOrgMyFavorite = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sOrgValues, "MyFavorite", "");
                        string sNewMyFavorite = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sNewValues, "chkMyFavorite", "");
                        // Only a change counts. For example, original "1" and new "" marks the
                        // contact for deleting, while original "" and new "1" unmarks it. Equal
                        // values do nothing.
                        if (sNewMyFavorite != sOrgMyFavorite)
                            if (sNewMyFavorite.bIsNullOrEmpty())
                                Base.ExchangeConnector.FromLocalAddressMethods.gbMarkForDeletingContact(oClientInfo, lKundeID, oClientInfo.oClientProperties.sCurrentUser);
                            else
                                Base.ExchangeConnector.FromLocalAddressMethods.gbUnmarkForDeletingContact(oClientInfo, lKundeID, oClientInfo.oClientProperties.sCurrentUser);
                    }

                }

            }
        }
    }
}
