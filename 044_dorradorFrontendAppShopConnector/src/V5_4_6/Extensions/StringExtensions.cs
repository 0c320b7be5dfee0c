using System;
using System.ComponentModel;

namespace dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Extensions
{
    /// <summary>Umwandlungen von API-Texten.</summary>
    public static class StringExtensions
    {
        /// <summary>Text als T?; leer oder nicht umwandelbar gibt null.</summary>
        public static T? ToNullable<T>(this string s) where T : struct
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            try { return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(s.Trim()); }
            catch (Exception) { return null; }
        }
    }
}
