namespace dorrador.Sys.Tools.PublicEnums
{
    /// <summary>T-SQL boolean values (-1 true, 0 false) as the callers compare them.</summary>
    public enum TrueFalseValue
    {
        True = -1
    }
}
