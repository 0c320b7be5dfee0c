namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    /// <summary>Eine Spalte des Reports; nStyles sind Bits aus PublicEnums.wfEnumRptHeaderStyles.</summary>
    public class clsRptHeaderItem
    {
        public string sSize = "";
        public string sDesc = "";
        public string sName = "";
        public PublicEnums.wfEnumAligns nAlign;
        public PublicEnums.wfEnumVAligns nVAlign;
        public int nStyles;
        /// <summary>nStyles wie vom Report gesetzt, bevor Benutzereinstellungen sie ändern.</summary>
        public int nCodeStyles;
        public string sNumberFormat = "";
        public string sStyles = "";
        public string sHeaderStyles = "";
        /// <summary>Übertrag (Summe) und letzter Wert der Spalte.</summary>
        public decimal cCarrier;
        public decimal cRunning;
    }
}
