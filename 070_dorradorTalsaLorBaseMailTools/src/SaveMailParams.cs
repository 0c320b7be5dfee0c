namespace dorrador.TalsaLor.Base.MailTools
{
    /// <summary>
    /// Angaben für MailTools.gbSaveMail: lContentType ist ein wfEnumBodyFormat (0 HTML, 1 Text).
    /// </summary>
    public class SaveMailParams
    {
        public string sFrom;
        public string sTo;
        public string sSubject;
        public string sContent;
        public int lContentType;
        public bool bSend;
    }
}
