namespace dorrador.TalsaLor.Sales.Amazon
{
    public static class Enums
    {
        /// <summary>tdAmazonProducts.FulFillmentType: Versand durch den Händler (0), durch Amazon (1) oder beides (2).</summary>
        public enum AmazonFulfillmentType
        {
            eAmazonOnly = 0,
            eFulfillingOnly = 1,
            eBoth = 2
        }
    }
}
