// Stands in for DPD's LoginService 2.0 SOAP client (the code fixes its address): issues auth tokens locally.
using dorrador.Stubs.DPD;

namespace dorrador.TalsaLor.Sales.Shipment.DPDLoginService
{
    /// <summary>getAuth: a token for a DelisID with a password, else a SOAP fault LOGIN_5 as DPD answers.</summary>
    public class LoginServicePublic_2_0
    {
        public string Url { get; set; }

        public Login getAuth(string delisId, string password, string messageLanguage)
        {
            if (string.IsNullOrEmpty(delisId) || string.IsNullOrEmpty(password))
                throw new DpdFaultException("LOGIN_5: The given DelisID or password is wrong.");
            return new Login { authToken = DpdStandIn.sIssueToken(delisId) };
        }
    }
}
