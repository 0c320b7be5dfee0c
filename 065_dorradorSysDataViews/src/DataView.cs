using System.Collections.Generic;
using dorrador.Sys.Data;

namespace dorrador.Sys.DataViews
{
    /// <summary>A configured list (tdDataViews): data source, clause, order, its fields and, once read, its data.</summary>
    public class DataView
    {
        public int lDataViewID;
        public string sDataViewName = "", sDataSource = "", sWhereClause = "", sOrderBy = "";
        public List<DataViewField> DataViewFields = new List<DataViewField>();
        public Recordset rsData;

        /// <summary>Loads the definition; false when the data view does not exist.</summary>
        public bool bInit(ClientInfo oClientInfo, int lDataViewID)
        {
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "DataViewName,DataSource,WhereClause,OrderBy", "tdDataViews", "DataViewID=@ID", new QueryParams("ID", lDataViewID));
            if (rs.EOF) return false;
            this.lDataViewID = lDataViewID;
            sDataViewName = rs["DataViewName"].sValue;
            sDataSource = rs["DataSource"].sValue;
            sWhereClause = rs["WhereClause"].sValue;
            sOrderBy = rs["OrderBy"].sValue;
            DataViewFields.Clear();
            rsData = null;
            return true;
        }
    }
}
