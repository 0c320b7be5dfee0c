/*
 * Declares an address record as private fields: three name lines, street, postal code, city,
 * post-office box, contact, phone, fax, country and bank details as strings, plus an integer
 * language code.
 */
namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	public class Address
	{
		private string id;
		private string name1;
		private string name2;
		private string name3;
		private string street;
		private string postalCode;
		private string city;
		private string briefDescription;
		private string postOfficeBox;
		private string contactPerson;
		private string phone;
		private string fax;
		private int languageCode;
		private string countryCode;
		private string bankCodeNumber;
		private string accountNumber;
		private string referenceNumber;
		private string accountType;
		private string BIC;
		private string IBAN;
		private string country;
		private string sequenceNumber;
	}
}
