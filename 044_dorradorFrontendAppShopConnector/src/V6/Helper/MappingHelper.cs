/*
 * Sets a public instance property from a string by converting the string to the property's type.
 * Conversion failures are collected in the caller's list instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Helper
{
    public static class MappingHelper
    {
        public static Object moMapValue(Object obj, string sPropName, string sValue, ref List<string> sErrors)
        {
            //set value
            PropertyInfo info = obj.GetType()
                .GetProperty(
                sPropName,
                BindingFlags.Public | BindingFlags.Instance
                );

            // sPropName must name an existing property, because this lookup runs outside the try;
            // only conversion and assignment failures are collected.
            Type type = info.PropertyType;
            // Unwraps nullable types, so for an int? property "5" converts to int 5.
            Type targetType = Nullable.GetUnderlyingType(type) ?? type;

            if (sValue == null)
            {
                // A null value becomes the empty string. A string property accepts it, but a
                // numeric property rejects it, which adds an error.
                sValue = "";
            }
            try
            {
                object safeValue = Convert.ChangeType(sValue, targetType);
                info.SetValue(obj, safeValue);

            }
            catch (Exception e)
            {
                sErrors.Add("Fehler beim Konvertieren des Feldes: '" + sPropName + "' mit Wert '" + sValue + "'" + e.Message);
            }


            return obj;
        }
    }

}
