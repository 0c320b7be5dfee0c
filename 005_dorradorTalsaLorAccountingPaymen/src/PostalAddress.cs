/*
 * Holds a country and address lines. The constructor sets only Country and leaves AddressLine
 * null.
 */
namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	public class PostalAddress
	{
		public string Country;
		public string[] AddressLine;
		public PostalAddress(string sCountry)
		{
			Country = sCountry;
		}
	}
}
