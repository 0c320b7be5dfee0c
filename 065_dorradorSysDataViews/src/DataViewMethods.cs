using System.Linq;
using dorrador.Sys.Data;

namespace dorrador.Sys.DataViews
{
    /// <summary>Reading the data of data views.</summary>
    public static class DataViewMethods
    {
        /// <summary>Reads the data view's fields (as F&lt;FieldID&gt;) from its source into oDataView.rsData.</summary>
        public static bool gbGetDataViewData(ClientInfo oClientInfo, DataView oDataView)
        {
            if (oDataView.DataViewFields.Count == 0 || oDataView.sDataSource.Length == 0) return false;
            string sFields = string.Join(",", oDataView.DataViewFields.Select(o => o.sFieldName + " AS " + o.sNameRecordSet));
            oDataView.rsData = DataMethods.grsGetDBRecordset(oClientInfo, sFields, oDataView.sDataSource, oDataView.sWhereClause, "", oDataView.sOrderBy);
            return oDataView.rsData != null;
        }
    }
}
