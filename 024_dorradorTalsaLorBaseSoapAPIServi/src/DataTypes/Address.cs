/*
 * Describes an address record for the SOAP interface. Each scalar property keeps its value in the
 * inherited oDyn store under a key equal to the property name, reads it through the typed accessor
 * that fits its type, and writes it through mSet. Most of them have a bool ...Specified partner
 * that follows the XmlSerializer convention: when the flag is false the matching element is left
 * out of the XML, and when the element is present on deserializing, the flag is set to true. The
 * flags and the three lists are plain auto properties, so nothing assigned to them reaches oDyn.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Address : DataObject
    {
        public string AddrTitle { get => mS("AddrTitle"); set => mSet("AddrTitle", value); }
        /// <summary>
        /// Setting AddrTitle does not touch this flag, so a caller who wants the value sent must
        /// set both. The same holds for every ...Specified pair in this class.
        /// </summary>
        public bool AddrTitleSpecified { get; set; }
        public string AddressGroup { get => mS("AddressGroup"); set => mSet("AddressGroup", value); }
        public bool AddressGroupSpecified { get; set; }
        /// <summary>
        /// AddressID and AddressNumber have no ...Specified partner, so the serializer writes them
        /// every time, including an ID of 0.
        /// </summary>
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public string AddressNumber { get => mS("AddressNumber"); set => mSet("AddressNumber", value); }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can Add without a check. Attribute
        /// here resolves to the class in this namespace, not System.Attribute.
        /// </summary>
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public string City { get => mS("City"); set => mSet("City", value); }
        public bool CitySpecified { get; set; }
        public string ContactName { get => mS("ContactName"); set => mSet("ContactName", value); }
        public bool ContactNameSpecified { get; set; }
        public string Country { get => mS("Country"); set => mSet("Country", value); }
        public bool CountrySpecified { get; set; }
        /// <summary>
        /// Customer derives from Address, so every Customer also carries this list of further
        /// Customer objects.
        /// </summary>
        public List<Customer> Customers { get; set; } = new List<Customer>();
        public string EMail { get => mS("EMail"); set => mSet("EMail", value); }
        public bool EMailSpecified { get; set; }
        public string FaxNr { get => mS("FaxNr"); set => mSet("FaxNr", value); }
        public bool FaxNrSpecified { get; set; }
        public string FormOfAddress { get => mS("FormOfAddress"); set => mSet("FormOfAddress", value); }
        public bool FormOfAddressSpecified { get; set; }
        public string Homepage { get => mS("Homepage"); set => mSet("Homepage", value); }
        public bool HomepageSpecified { get; set; }
        public bool InActiveAddress { get => mB("InActiveAddress"); set => mSet("InActiveAddress", value); }
        public bool InActiveAddressSpecified { get; set; }
        public bool IsFavorite { get => mB("IsFavorite"); set => mSet("IsFavorite", value); }
        public bool IsFavoriteSpecified { get; set; }
        public bool IsPrivateAddress { get => mB("IsPrivateAddress"); set => mSet("IsPrivateAddress", value); }
        public bool IsPrivateAddressSpecified { get; set; }
        public string Language { get => mS("Language"); set => mSet("Language", value); }
        public bool LanguageSpecified { get; set; }
        public string MarketingAttribute { get => mS("MarketingAttribute"); set => mSet("MarketingAttribute", value); }
        public bool MarketingAttributeSpecified { get; set; }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public bool MatchcodeSpecified { get; set; }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public bool Name1Specified { get; set; }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public bool Name2Specified { get; set; }
        public int NewsletterReferenceID { get => mL("NewsletterReferenceID"); set => mSet("NewsletterReferenceID", value); }
        /// <summary>
        /// The enum is stored in oDyn as an int, so mL can read it back. The getter casts without
        /// checking, so an int that matches no named member comes back as an unnamed enum value and
        /// does not throw.
        /// </summary>
        public wfEnumAddressExtReferenceType NewsletterReferenceType { get => (wfEnumAddressExtReferenceType)mL("NewsletterReferenceType"); set => mSet("NewsletterReferenceType", (int)value); }
        public bool NewsletterReferenceTypeSpecified { get; set; }
        public string NewsletterRegistrationComment { get => mS("NewsletterRegistrationComment"); set => mSet("NewsletterRegistrationComment", value); }
        public bool NewsletterRegistrationCommentSpecified { get; set; }
        /// <summary>
        /// DateTime is a value type, so the getter always returns some date; the ...Specified flag
        /// is the only way to leave it out of the XML.
        /// </summary>
        public DateTime NewsletterRegistrationDate { get => mDt("NewsletterRegistrationDate"); set => mSet("NewsletterRegistrationDate", value); }
        public bool NewsletterRegistrationDateSpecified { get; set; }
        public int NewsletterRegistrationState { get => mL("NewsletterRegistrationState"); set => mSet("NewsletterRegistrationState", value); }
        public bool NewsletterRegistrationStateSpecified { get; set; }
        public bool NoNewsletters { get => mB("NoNewsletters"); set => mSet("NoNewsletters", value); }
        public bool NoNewslettersSpecified { get; set; }
        public string POBox { get => mS("POBox"); set => mSet("POBox", value); }
        public bool POBoxSpecified { get; set; }
        public string POCity { get => mS("POCity"); set => mSet("POCity", value); }
        public bool POCitySpecified { get; set; }
        public string POPostalCode { get => mS("POPostalCode"); set => mSet("POPostalCode", value); }
        public bool POPostalCodeSpecified { get; set; }
        public string PhoneNr { get => mS("PhoneNr"); set => mSet("PhoneNr", value); }
        public bool PhoneNrSpecified { get; set; }
        public string PostalCode { get => mS("PostalCode"); set => mSet("PostalCode", value); }
        public bool PostalCodeSpecified { get; set; }
        public string Street { get => mS("Street"); set => mSet("Street", value); }
        public string Street2 { get => mS("Street2"); set => mSet("Street2", value); }
        public bool Street2Specified { get; set; }
        /// <summary>
        /// StreetSpecified pairs with Street although it is declared after Street2, because the
        /// serializer matches flags by name, not by position.
        /// </summary>
        public bool StreetSpecified { get; set; }
        /// <summary>
        /// Empty by default and held outside oDyn, like Attributes and Customers.
        /// </summary>
        public List<Supplier> Suppliers { get; set; } = new List<Supplier>();
    }
}
