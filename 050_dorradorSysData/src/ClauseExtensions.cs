namespace dorrador.Sys.Data
{
    /// <summary>sClause.gsClauseAnd(…) / gsClauseOr(…); beside <see cref="Extensions"/>, whose plain gsClauseAnd has the same parameters.</summary>
    public static class ClauseExtensions
    {
        public static string gsClauseAnd(this string sClause, string sAnd, bool bCondition = true) => DataTools.gsClauseAnd(sClause, sAnd, bCondition);
        public static string gsClauseOr(this string sClause, string sOr, bool bCondition = true) => DataTools.gsClauseOr(sClause, sOr, bCondition);
    }
}
