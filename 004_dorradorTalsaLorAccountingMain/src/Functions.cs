namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>VB-style truth helpers of the booking code.</summary>
    public static class Functions
    {
        public const bool TRUE = true, FALSE = false;

        public static bool bIsTrue(bool bValue) => bValue;

        /// <summary>The number of vntTrue or vntFalse (enum members become their values).</summary>
        public static int mlIIf(bool bCondition, object vntTrue, object vntFalse) => System.Convert.ToInt32(bCondition ? vntTrue : vntFalse);
    }
}
