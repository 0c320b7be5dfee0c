/*
 * Refreshes the EntityDesc column of tdBaseNumberFormats when the number-format editor raises its
 * event. OnBefore walks every EntityName in that table, takes the entity's ItemDescription from
 * tsEntities, translates it and writes it back. OnAfter and OnInfo do nothing.
 */
using dorrador.Sys.Data;


namespace dorrador.TalsaLor.Base.General
{
    public class NumberFormatsEdit : dorrador.Sys.Main.ISysEvents2
    {

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {

        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // Both names are compared in lower case, and any other publisher or event leaves the
            // table untouched.
            if (dorrador.Sys.Tools.StringFunctions.LCase(sPublisher) != "baseeditmain" || dorrador.Sys.Tools.StringFunctions.LCase(sEventName) != "basenumberformats")
                return;

            Recordset rst = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "EntityName", "tdBaseNumberFormats", "",
                "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rst.EOF)
            {
                // Column 0 is EntityName, the only column selected above; the empty string passed
                // is the default for an entity without a tsEntities row.
                string sDescription = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ItemDescription", "tsEntities",
                    "EntityName=" + oClientInfo.oClientApplication.DataTools.gsStr2Sql(rst.GetItem(0).sValue), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sDescription = Sys.Main.Dictionary.gsTranslate(oClientInfo, sDescription);
                // Truncation happens after translation, so the stored text is at most the first 50
                // characters of the translated description.
                sDescription = Sys.Tools.StringFunctions.Left(sDescription, 50);

                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdBaseNumberFormats", "EntityDesc=" +
                    oClientInfo.oClientApplication.DataTools.gsStr2Sql(sDescription), "EntityName=" + oClientInfo.oClientApplication.DataTools.gsStr2Sql(rst.GetItem(0).sValue));

                rst.MoveNext();
            }

        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {

        }
    }
}
