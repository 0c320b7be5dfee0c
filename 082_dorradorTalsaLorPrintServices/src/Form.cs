using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.PrintServices
{
    /// <summary>Print forms (tdPrintForms): a form's definition is the XML of its form file.</summary>
    public static class Form
    {
        /// <summary>
        /// Imports the form file: updates form lFormID, or creates a new form (lFormID 0, returned by ref)
        /// with description sDesc. bSystemForm marks a form shipped as template; sManual is stored as given.
        /// </summary>
        public static bool gbFormImport(ClientInfo oClientInfo, string sFileName, ref int lFormID, bool bSystemForm, string sDesc, string sManual)
        {
            string sDefinition;
            try { sDefinition = System.IO.File.ReadAllText(sFileName); }
            catch (Exception oEx)
            {
                oClientInfo.oErrors.bAddErrObj(oEx);
                return false;
            }
            var oParams = new QueryParams().AddParamString("Def", sDefinition).AddParamString("Desc", sDesc).AddParamInt("Sys", bSystemForm ? -1 : 0).AddParamString("Manual", sManual);
            if (lFormID > 0 && DataMethods.gbDBExistsPQ(oClientInfo, "FormID", "tdPrintForms", "FormID=@ID", new QueryParams().AddParamInt("ID", lFormID)))
                return DataMethods2.glDBUpdatePQ(oClientInfo, "tdPrintForms", "FormDefinition=@Def, FormDesc=@Desc, SystemForm=@Sys, Manual=@Manual", "FormID=@ID", oParams.AddParamInt("ID", lFormID)) == 1;
            lFormID = RecordID.glGetNextRecordID(oClientInfo, "tdPrintForms");
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdPrintForms (FormID, FormDesc, FormDefinition, SystemForm, Manual, DesignType) VALUES (@ID, @Desc, @Def, @Sys, @Manual, 0)",
                oParams.AddParamInt("ID", lFormID)) == 1;
        }
    }
}
