/*
 * Builds an ordered list of named Npgsql parameters through chained Add calls, each returning
 * this. Names are kept without the leading @ and are unique regardless of case, so adding a name
 * again replaces the earlier entry and moves it to the end. The list can be merged into other
 * sets, cloned into commands and turned into a cache key.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;

namespace dorrador.Sys.Data
{
    /// <summary>Named command parameters (@Name in the SQL); each becomes a real Npgsql parameter.</summary>
    public class QueryParams
    {
        private readonly List<NpgsqlParameter> moParams = new List<NpgsqlParameter>();

        public QueryParams() { }
        public QueryParams(string sName, object vntValue) { AddParam(sName, vntValue); }

        private QueryParams mAdd(string sName, object vntValue, NpgsqlDbType? nType)
        {
            sName = sName.TrimStart('@');
            // Replacing keeps one value per name, e.g. AddParamInt("Id",1) followed by
            // AddParam("@id",2) leaves only id=2.
            moParams.RemoveAll(o => string.Equals(o.ParameterName, sName, StringComparison.OrdinalIgnoreCase));
            // A null value is sent as SQL NULL via DBNull.
            var oPar = new NpgsqlParameter(sName, vntValue ?? DBNull.Value);
            if (nType.HasValue) oPar.NpgsqlDbType = nType.Value;
            moParams.Add(oPar);
            return this;
        }

        /// <summary>Type from the value; booleans become -1/0 like T-SQL bits.</summary>
        public QueryParams AddParam<T>(string sName, T vntValue) => vntValue is bool b ? AddParamInt(sName, b ? -1 : 0) : mAdd(sName, vntValue, null);
        public QueryParams AddParamInt(string sName, int lValue) => mAdd(sName, lValue, NpgsqlDbType.Integer);
        public QueryParams AddParamLong(string sName, long lValue) => mAdd(sName, lValue, NpgsqlDbType.Bigint);
        public QueryParams AddParamCurr(string sName, decimal cValue) => mAdd(sName, cValue, NpgsqlDbType.Numeric);
        public QueryParams AddParamString(string sName, string sValue) => mAdd(sName, sValue, NpgsqlDbType.Text);
        public QueryParams AddParamAsStr(string sName, object vntValue) => AddParamString(sName, vntValue?.ToString());
        public QueryParams AddParamDateTime(string sName, DateTime dtValue) => mAdd(sName, dtValue, NpgsqlDbType.Timestamp);
        /// <summary>
        /// Only the date part is kept, while the parameter type stays Timestamp.
        /// </summary>
        public QueryParams AddParamDate(string sName, DateTime dtValue) => mAdd(sName, dtValue.Date, NpgsqlDbType.Timestamp);

        /// <summary>A parameter with value NULL.</summary>
        public QueryParams AddNoParam(string sName) => mAdd(sName, DBNull.Value, NpgsqlDbType.Unknown);
        public QueryParams RemoveParam(string sName)
        {
            moParams.RemoveAll(o => string.Equals(o.ParameterName, sName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            return this;
        }

        internal QueryParams gAddAll(QueryParams oParams)
        {
            // The source's NpgsqlDbType is carried over, so a merged parameter keeps its type;
            // names coming from oParams replace the same names already here.
            if (oParams != null) foreach (var o in oParams.moParams) mAdd(o.ParameterName, o.Value, o.NpgsqlDbType);
            return this;
        }

        /// <summary>Copies the parameters into a command.</summary>
        internal void gCopyTo(NpgsqlCommand oCmd)
        {
            // Clones each parameter so every command gets its own objects and this set can be
            // copied into several commands.
            foreach (var o in moParams) oCmd.Parameters.Add(o.Clone());
        }

        internal string sCacheKey()
        {
            var s = new System.Text.StringBuilder();
            foreach (var o in moParams) s.Append('\u0001').Append(o.ParameterName).Append('=').Append(Convert.ToString(o.Value, System.Globalization.CultureInfo.InvariantCulture));
            return s.ToString();
        }
    }
}
