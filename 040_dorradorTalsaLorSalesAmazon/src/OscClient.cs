/*
 * Builds a Client for the OSC data transfer API from the SPAPI_Token property, sending it as a
 * bearer token against API_URL. With no token it returns null.
 */
using dorrador.TalsaLor.Sales.Amazon.OscService;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Net;
using System.Net.Http;

namespace dorrador.TalsaLor.Sales.Amazon
{
    internal class OscClient
    {
        internal const string API_URL = "https://api.datentransfer-osc.de";

        internal static Client oGetOscClient(ClientInfo oClientInfo)
        {
            string sAuth = Tools.gsGetAmazonProperty(oClientInfo, "SPAPI_Token");
            if (sAuth.bIsNullOrEmpty())
                return null;
            // This sets TLS 1.2 for the whole process, not only for this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.Http.HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + sAuth);
            client.DefaultRequestHeaders.Add("ContentType", "application/json; charset=UTF-8");
            client.BaseAddress = new Uri(API_URL);
            return new Client(client);
        }
    }
}
