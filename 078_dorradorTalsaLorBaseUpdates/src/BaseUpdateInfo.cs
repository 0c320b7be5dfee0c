namespace dorrador.TalsaLor.Base.Updates.wfIBaseUpdate
{
    /// <summary>What a base edit dialog saved: edit page, record keys and the dialog values before and after.</summary>
    public class BaseUpdateInfo
    {
        public string sEditName = "";
        public string sRecordID = "";
        public string sNewRecordID = "";
        public string sParentID = "";
        public string sCopySourceID = "";
        public string sXmlOrigValues = "";
        public string sXmlNewValues = "";
    }
}
