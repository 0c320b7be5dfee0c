/*
 * Plain data holder for a customer record, referring to its group, payment method, sales channel,
 * language, addresses and salutation by string ids.
 */
using System;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer;

public class CustomerEntity : IApiEntity
{
    public string Id { get; set; }
    public string GroupId { get; set; }
    public string defaultPaymentMethodId { get; set; }
    public string salesChannelId { get; set; }
    public string languageId { get; set; }
    public string defaultBillingAddressId { get; set; }
    public string defaultShippingAddressId { get; set; }
    public string customerNumber { get; set; }
    public string salutationId { get; set; }
    public string firstName { get; set; }
    public string lastName { get; set; }
    public string company { get; set; }
    public string email { get; set; }
    public string title { get; set; }
    /// <summary>
    /// Nullable flags and counters let an unset value stay null rather than becoming false or 0.
    /// </summary>
    public bool? active { get; set; }
    public bool? doubleOptInRegistration { get; set; }
    public string hash { get; set; }
    public bool? guest { get; set; }
    public bool? newsletter { get; set; }
    /// <summary>
    /// Unlike lastOrderDate, the birthday is kept as text, so no date parsing happens on this
    /// property.
    /// </summary>
    public string birthday { get; set; }
    public DateTime? lastOrderDate { get; set; }
    public int? orderCount { get; set; }
}
