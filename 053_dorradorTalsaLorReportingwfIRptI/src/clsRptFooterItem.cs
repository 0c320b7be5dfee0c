namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    /// <summary>Eine Zelle der Fußzeile; sDesc "checkbox"/"checkboxckecked" zeichnet ein Kontrollkästchen.</summary>
    public class clsRptFooterItem
    {
        public string sDesc = "";
        public PublicEnums.wfEnumAligns nAlign;
        public string sName = "";
    }
}
