/*
 * Declares a Bank type that holds one private string identifier.
 */
namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	public class Bank
	{
		private string id;
	}
}
