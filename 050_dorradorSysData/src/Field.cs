using System;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>A column of a <see cref="Recordset"/>; the values are those of the current row.</summary>
    public class Field
    {
        private readonly Recordset moRs;
        internal int mlIndex;
        public string Name;
        public int Size;
        public DataTypeFunctions.wfEnumDataTypes Type;
        public bool IsNullable = true;
        public bool IsAutoIncrement;
        public string FieldName => Name;
        public int Index => mlIndex;
        /// <summary>A text without length limit.</summary>
        public bool IsMemo => Type == DataTypeFunctions.wfEnumDataTypes.wfDataTypeString && Size <= 0;

        public Field(Recordset oRs, int lIndex, string sName, int lSize, DataTypeFunctions.wfEnumDataTypes nType)
        {
            moRs = oRs; mlIndex = lIndex; Name = sName; Size = lSize; Type = nType;
        }

        /// <summary>Raw value of the current row (DBNull for NULL); settable.</summary>
        public object Value
        {
            get => moRs.gvntGetValue(mlIndex);
            set => moRs.gSetValue(mlIndex, value);
        }

        public string sValue => DataTypeFunctions.gsCStr(Value);
        public int lValue => DataTypeFunctions.glCInt(Value);
        public decimal cValue => DataTypeFunctions.gcCCur(Value);
        public double dValue => DataTypeFunctions.gdCDbl(Value);
        public bool bValue => DataTypeFunctions.gbCBool(Value);
        public DateTime dtValue => DataTypeFunctions.gdtCDate(Value);
        /// <summary>Date and time of day (dtValue keeps the time as well).</summary>
        public DateTime dtTimeValue => DataTypeFunctions.gdtCDate(Value);
        public byte[] abyValue => Value as byte[] ?? (Value is string s ? System.Text.Encoding.UTF8.GetBytes(s) : null);

        public override string ToString() => sValue;
    }
}
