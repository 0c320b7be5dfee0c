/*
 * Extends the framework's string converter with one extra target type: a string can be converted
 * to int?, and every other destination type is passed on to StringConverter unchanged.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Extensions;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Conversion;

[SuppressMessage("ReSharper","RedundantDefaultMemberInitializer")]
internal class StringToNullableConverter : StringConverter
{
    #region TypeConverter overrides

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
        if (destinationType == typeof(int?))
            return true;

        return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(
            ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        // The value is cast directly, so a non-string value throws InvalidCastException; what
        // empty or non-numeric text gives is whatever ToNullable<int> returns.
        if (destinationType == typeof(int?))
            return ((string)value).ToNullable<int>();

        return base.ConvertTo(context, culture, value, destinationType);
    }

    #endregion TypeConverter overrides
}
