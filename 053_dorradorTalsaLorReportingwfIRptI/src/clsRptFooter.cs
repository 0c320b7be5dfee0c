using dorrador.Sys.Tools;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    /// <summary>
    /// Fuß- oder Gruppenfußzeile: eine Zelle je sichtbarer Spalte des Kopfs, dazu ein
    /// Schlusstext unter der Tabelle.
    /// </summary>
    public class clsRptFooter
    {
        private Collection mcolItems = new Collection();
        public string sFinalText = "";

        public void gAddItem(string sDesc, wfEnumAligns nAlign = wfEnumAligns.wfEnumAlignsLeft, string sName = "")
        {
            mcolItems.Add(new clsRptFooterItem { sDesc = sDesc, nAlign = nAlign, sName = sName ?? "" });
        }

        public Collection gcolGetItems()
        {
            return mcolItems;
        }
    }
}
