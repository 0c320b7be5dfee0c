/*
 * Fills a DataView's field list from tdDataViewFields and imports data view definitions from XML
 * into tdDataViews and tdDataViewFields. The import inserts or updates the header row, then
 * deletes and rebuilds every field row. It numbers fields 1, 2, 3 in document order and uses that
 * number as both FieldID and SortIndex.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;

namespace dorrador.Sys.DataViews
{
    /// <summary>Setting up data views: fields and import.</summary>
    public static class DataViewTools
    {
        /// <summary>Fills oDataView.DataViewFields (in order) with all fields ("*") or those named in the ';' list sFields.</summary>
        public static bool gbSetDataViewFieldsAll(ClientInfo oClientInfo, DataView oDataView, int lDataViewID, string sFields)
        {
            oDataView.DataViewFields.Clear();
            // Wrapping the lowered list in ';' makes each name match whole and case-insensitively:
            // "a;b" becomes ";a;b;", which contains ";b;" but not ";ab;".
            string sList = ";" + sFields.ToLowerInvariant() + ";";
            // Rows come in SortIndex, then FieldID order, so DataViewFields keeps that order;
            // sFields "*" takes every field.
            for (Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "FieldID,FieldName,FieldDesc", "tdDataViewFields", "DataViewID=@ID ORDER BY SortIndex,FieldID", new QueryParams("ID", lDataViewID)); !rs.EOF; rs.MoveNext())
                if (sFields == "*" || sList.Contains(";" + rs["FieldName"].sValue.ToLowerInvariant() + ";"))
                    oDataView.DataViewFields.Add(new DataViewField { lFieldID = rs["FieldID"].lValue, sFieldName = rs["FieldName"].sValue, sFieldDesc = rs["FieldDesc"].sValue });
            // True even when no field matched and the list stays empty.
            return true;
        }

        /// <summary>
        /// Creates (lDataViewID 0, then set to the new ID) or replaces a data view from
        /// &lt;DataView Name DataSource WhereClause OrderBy&gt;&lt;Field Name Desc/&gt;…&lt;/DataView&gt;.
        /// </summary>
        public static bool gbImportDataView(ClientInfo oClientInfo, ref int lDataViewID, string sXml)
        {
            XmlDocument oDoc = new XmlDocument();
            // On a parse failure nothing is written, and the parser's reason goes into the error
            // list.
            if (!oDoc.loadXML(sXml) || oDoc.documentElement == null)
            {
                oClientInfo.oErrors.bAdd(oDoc.parseError.reason);
                return false;
            }
            XmlNode oRoot = oDoc.documentElement;
            bool bNew = lDataViewID == 0;
            // A new ID is drawn only for 0, and the ref parameter hands it back to the caller.
            if (bNew) lDataViewID = RecordID.glGetNextRecordID(oClientInfo, "tdDataViews");
            QueryParams oParams = new QueryParams("ID", lDataViewID).AddParamString("Name", oRoot.getAttribute("Name") ?? "")
                .AddParamString("Source", oRoot.getAttribute("DataSource") ?? "").AddParamString("Clause", oRoot.getAttribute("WhereClause") ?? "").AddParamString("OrderBy", oRoot.getAttribute("OrderBy") ?? "");
            DataMethods2.glDBExecutePQ(oClientInfo, bNew ? "INSERT INTO tdDataViews (DataViewID,DataViewName,DataSource,WhereClause,OrderBy) VALUES (@ID,@Name,@Source,@Clause,@OrderBy)"
                : "UPDATE tdDataViews SET DataViewName=@Name,DataSource=@Source,WhereClause=@Clause,OrderBy=@OrderBy WHERE DataViewID=@ID", oParams);
            // Old fields are removed before reinserting, so fields missing from the XML disappear
            // and FieldIDs restart at 1.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdDataViewFields WHERE DataViewID=@ID", new QueryParams("ID", lDataViewID));
            int lIndex = 0;
            foreach (XmlNode oField in oRoot.selectNodes("Field"))
            {
                lIndex++;
                // FieldID doubles as SortIndex, so the XML order becomes the display order read by
                // gbSetDataViewFieldsAll.
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDataViewFields (DataViewID,FieldID,FieldName,FieldDesc,SortIndex) VALUES (@ID,@FieldID,@Name,@Desc,@FieldID)",
                    new QueryParams("ID", lDataViewID).AddParamInt("FieldID", lIndex).AddParamString("Name", oField.getAttribute("Name") ?? "").AddParamString("Desc", oField.getAttribute("Desc") ?? ""));
            }
            return true;
        }
    }
}
