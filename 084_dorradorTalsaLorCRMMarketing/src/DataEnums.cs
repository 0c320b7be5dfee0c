namespace dorrador.TalsaLor.CRM.Marketing
{
    /// <summary>Codes stored by the portal log and the marketing score.</summary>
    public static class DataEnums
    {
        /// <summary>What a marketing score was earned on (tdMarketingScores.ObjectType).</summary>
        public enum tyMarketingScoreObject { Page = 1 }

        /// <summary>Log value of a portal page (tdWPLogValues.LogValueID); Product = page shows the product of the ProductID parameter.</summary>
        public enum tyLogValue { Product = 3 }

        /// <summary>Kind of entry in tdWPLastProducts.Type: viewed or put into the basket.</summary>
        public enum tyWebPortalLastProductType { View = 0, Basket = 1 }
    }
}
