using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Base.Updates.General
{
    /// <summary>Messages of the base edit updates.</summary>
    public static class BaseUpdateData
    {
        /// <summary>
        /// Turns the error of a table definition check ("Missing;txtName", "NoInt;…", "NoNumber;…",
        /// "NoDate;…" or a message of the field) into a translated text naming the column and table.
        /// </summary>
        public static string gsGetUpdateErrorMessage(ClientInfo oClientInfo, string sTable, string sMsgParams)
        {
            string[] asParts = (sMsgParams ?? "").Split(';');
            if (asParts.Length != 2) return Dictionary.gsTranslate(oClientInfo, sMsgParams ?? "");
            string sText;
            switch (asParts[0])
            {
                case "Missing": sText = "Bitte füllen Sie das Pflichtfeld aus"; break;
                case "NoInt": sText = "Bitte geben Sie eine ganze Zahl ein"; break;
                case "NoNumber": sText = "Bitte geben Sie eine Zahl ein"; break;
                case "NoDate": sText = "Bitte geben Sie ein gültiges Datum ein"; break;
                default: return Dictionary.gsTranslate(oClientInfo, sMsgParams);
            }
            // Dialog fields carry a 3-letter control prefix (txtName, cboCountry, chkInActive).
            string sColumn = asParts[1].Length > 3 && char.IsLower(asParts[1][0]) ? asParts[1].Substring(3) : asParts[1];
            return Dictionary.gsTranslate(oClientInfo, sText) + ": " + Dictionary.gsTranslate(oClientInfo, sColumn) + " (" + sTable + ")";
        }
    }
}
