using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    /// <summary>
    /// Spaltenkopf eines Reports. Die Spalten gehören der Reihe nach zu den Feldern des Bodys
    /// (ohne HIDDEN*/RPTGROUP*-Felder).
    /// </summary>
    public class clsRptHeader
    {
        private Collection mcolItems = new Collection();
        /// <summary>Zellen bekommen IDs aus Spaltenname und Zeilennummer.</summary>
        public bool bUseFieldIDs;

        public void gAddItem(clsRptHeaderItem oItem)
        {
            mcolItems.Add(oItem);
        }

        public void gAddItem(string sSize, string sDesc, wfEnumAligns nAlign = wfEnumAligns.wfEnumAlignsLeft, string sName = "", long nStyles = 0)
        {
            goAddItem(sSize, sDesc, nAlign, sName, nStyles);
        }

        /// <summary>Stile als Wert einer der Stil-Enums der Reports.</summary>
        public void gAddItem(string sSize, string sDesc, wfEnumAligns nAlign, string sName, Enum nStyles)
        {
            goAddItem(sSize, sDesc, nAlign, sName, Convert.ToInt64(nStyles));
        }

        public clsRptHeaderItem goAddItem(string sSize, string sDesc, wfEnumAligns nAlign = wfEnumAligns.wfEnumAlignsLeft, string sName = "", long nStyles = 0)
        {
            var oItem = new clsRptHeaderItem { sSize = sSize, sDesc = sDesc, nAlign = nAlign, sName = sName ?? "", nStyles = (int)nStyles };
            mcolItems.Add(oItem);
            return oItem;
        }

        /// <summary>Spalte nach sName (ohne Groß-/Kleinschreibung), sonst null.</summary>
        public clsRptHeaderItem goGetItem(string sName)
        {
            foreach (clsRptHeaderItem oItem in mcolItems)
                if (string.Equals(oItem.sName, sName, StringComparison.OrdinalIgnoreCase)) return oItem;
            return null;
        }

        public Collection gcolGetItems()
        {
            return mcolItems;
        }

        /// <summary>Übersetzt die Spaltentitel über das Wörterbuch.</summary>
        public bool gbTranslateDescriptions(ClientInfo oClientInfo, string sLanguage = "", string sCategory = "*")
        {
            foreach (clsRptHeaderItem oItem in mcolItems)
                if (!string.IsNullOrEmpty(oItem.sDesc))
                    oItem.sDesc = Dictionary.gsTranslate(oClientInfo, oItem.sDesc, sLanguage, sCategory);
            return true;
        }
    }
}
