/*
 * Gives each credit card kind a fixed number, with zero as the enum's default value.
 */
namespace dorrador.TalsaLor.Base.General
{
	public enum wfEnumCreditCardTypes
	{		
		wfCreditCardTypeUndefiened = 0, 
		wfCreditCardTypeAmex = 1,
		wfCreditCardTypeVisa = 2,
		wfCreditCardTypeMastercard = 3,
		wfCreditCardTypeDiners = 4
	}
}
