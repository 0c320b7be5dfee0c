namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>Decimal places of a number format for gsFormatNumber.</summary>
    public static class FormatNumberType
    {
        public const int Number = 2;
    }
}
