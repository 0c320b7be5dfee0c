/*
 * Declares the SEPA advice types CORE, B2B and COR1 with the values 0, 1 and 2.
 */
namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
	internal class PublicEnums
	{
		public PublicEnums()
		{
		}
		
		public enum wfEnumSEPAAdviceTypes
		{
			CORE = 0,
            B2B = 1,
			COR1 = 2
		}
	}
}
