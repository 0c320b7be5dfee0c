/*
 * Plain data holder for a customer address, with nullable checks switched off for the file and no
 * JSON attributes, so its field names in JSON come from the property names and the serializer
 * settings in use.
 */
#nullable disable

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Customer;

public class Address : IApiEntity
{
    /// <summary>
    /// Nested enum for the two address roles, with Billing as 0 and Shipping as 1 by default
    /// underlying values.
    /// </summary>
    public enum AddressType
    {
        Billing, Shipping
    }

    public string Id { get; set; }
    public string customerId { get; set; }
    public string countryStateId { get; set; }
    public string salutationId { get; set; }
    public string firstName { get; set; }
    public string lastName { get; set; }
    public string zipcode { get; set; }
    public string city { get; set; }
    public string company { get; set; }
    public string street { get; set; }
    public string department { get; set; }
    public string title { get; set; }
    public string vatId { get; set; }
    public string phoneNumber { get; set; }
    public string additionalAddressLine1 { get; set; }
    public string additionalAddressLine2 { get; set; }
}
