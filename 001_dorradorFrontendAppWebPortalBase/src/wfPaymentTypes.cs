/*
 * Integer payment-system codes of a collection type; zero means none.
 */
namespace dorrador.FrontendApp.WebPortal.Base.Enums
{
    /// <summary>Zahlungssystem einer Einzugsart (tdCollectionTypes.PaymentSystem).</summary>
    public enum wfPaymentTypes
    {
        None = 0,
        EC_Debt_Account = 1
    }
}
