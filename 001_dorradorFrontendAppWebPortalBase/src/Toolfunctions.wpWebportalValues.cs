namespace dorrador.FrontendApp.WebPortal.Base
{
	public partial class Toolfunctions
	{
		/// <summary>Log value of a page (tdWPLogValues.LogValueID): which portal parameter a detail page shows.</summary>
		public enum wpWebportalValues { wpProductID = 3, wpCurrentCatalogID = 4, wpTextID = 5, wpTextGroup = 6 }
	}
}
