namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    /// <summary>Antwort einer SOAP-Methode: ResponseCode OK oder ERROR mit Fehlercode und -text.</summary>
    public class SoapAPIResponse
    {
        public string ResponseCode { get; set; } = "OK";
        public string ErrCode { get; set; } = "";
        public string ErrMsg { get; set; } = "";

        public void SetError(string sErrCode, string sErrMsg)
        {
            ResponseCode = "ERROR";
            ErrCode = sErrCode;
            ErrMsg = sErrMsg;
        }
    }
}
