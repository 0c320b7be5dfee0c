/*
 * Pairs a string CountryID with a description in oDyn, and holds a Customer reference outside it.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Country : DataObject
    {
        public string CountryDesc { get => mS("CountryDesc"); set => mSet("CountryDesc", value); }
        public string CountryID { get => mS("CountryID"); set => mSet("CountryID", value); }
        /// <summary>
        /// An auto property with no initializer, so it is null until assigned, unlike the list
        /// properties of the other types.
        /// </summary>
        public Customer Customer { get; set; }
        /// <summary>
        /// The parameterless constructor is needed for XmlSerializer once the two-argument one is
        /// declared.
        /// </summary>
        public Country() { }
        public Country(string sCountryID, string sCountryDesc) { CountryID = sCountryID; CountryDesc = sCountryDesc; }
    }
}
