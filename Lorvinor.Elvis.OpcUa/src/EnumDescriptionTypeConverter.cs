/*
 * Converts enum values to display text taken from each member's DescriptionAttribute, falling back
 * to the member name. The configuration's SchemaDescription uses it to turn the chosen scheme into
 * the prefix of the endpoint URI.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Lorvinor.Elvis.OpcUa
{
    public class EnumDescriptionTypeConverter<T> : EnumConverter
    {
        public EnumDescriptionTypeConverter() : base(typeof(T))
        {

        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {

                    // An undefined numeric value such as 5 has ToString "5", and GetField("5")
                    // finds no field, so null leads to the empty-string result below.
                    FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
                    if (fieldInfo != null)
                    {
                        var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        // Only the first DescriptionAttribute counts; a missing or empty
                        // description gives the member name instead.
                        return ((attributes.Length > 0 && !String.IsNullOrEmpty(attributes[0].Description)) ? attributes[0].Description : value.ToString());
                    }
                }

                return String.Empty;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
