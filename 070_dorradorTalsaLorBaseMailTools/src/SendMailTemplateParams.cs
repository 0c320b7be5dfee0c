namespace dorrador.TalsaLor.Base.MailTools
{
    /// <summary>
    /// Angaben für MailTools.gbSendMailTemplate: Vorlage, Empfänger, Platzhalter und ihre Inhalte (paarweise nach Index).
    /// </summary>
    public class SendMailTemplateParams
    {
        public int lTemplateID;
        public string sToEMail;
        public string sDefaultFrom;
        public int lAddressID;
        public int lContactID;
        public string sForceLanguage;
        public string[] asPlaceHolders;
        public string[] asPlaceHolderContents;
    }
}
