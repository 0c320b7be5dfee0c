namespace dorrador.Sys.DataViews
{
    /// <summary>A field of a data view (tdDataViewFields): SQL expression, caption and its column in rsData.</summary>
    public class DataViewField
    {
        public int lFieldID;
        public string sFieldName = "", sFieldDesc = "";
        /// <summary>Column name of the field in the data recordset.</summary>
        public string sNameRecordSet => "F" + lFieldID;
    }
}
