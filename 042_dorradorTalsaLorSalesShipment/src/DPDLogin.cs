/*
 * Obtains a DPD login token by decrypting the given password, choosing the stage endpoint when the
 * DPD carrier row is not marked live, and returning getAuth's authToken; on any exception it
 * returns error text instead.
 */
using dorrador.TalsaLor.Sales.Shipment.DPDLoginService;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using System;

namespace dorrador.TalsaLor.Sales.Shipment
{
    static class DPDLogin
    {
        internal static string sKey = "<ENCRYPTION_KEY>";

        internal static string moGetToken(ClientInfo oClientInfo, string sUser = "",
                                                    string sPassword = "", string sLanguage = "de_DE")
        {
            try
            {

                // The password argument is wrapped in a wfXML element and decrypted with sKey; d,
                // not sPassword, is what getAuth receives.
                string T = "<wfXML>" + sPassword + "</wfXML>";
                string d = XmlFunctions.gsXMLDecrypt(T, sKey);

                int iLive = DataMethods.glGetDBValue(oClientInfo,
                                        "ShipmentCarrierLive",
                                        "tdShipmentCarriers",
                                        "ShipmentCarrier='DPD'",
                                        0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                LoginServicePublic_2_0 oLoginService = new LoginServicePublic_2_0();

                // ShipmentCarrierLive of 0 switches to the stage URL; any other value keeps the
                // proxy's built-in Url.
                if (iLive == 0)
                {
                    //NUR Testsystem
                    oLoginService.Url = "https://public-ws-stage.dpd.com/services/LoginService/V2_0/";
                }

                Login oLogin = new Login();

                oLogin = oLoginService.getAuth(sUser, d, sLanguage);

                return oLogin.authToken;

            }
            catch (Exception oError)
            {
                // Callers get this text where a token would be; it holds whatever DPDErrorObject
                // writes into T.
                string T = "";
                DPDException CE = new DPDException();
                var dpd = CE.DPDErrorObject(ref oError, ref T);

                return T;
            }
        }
    }
}
