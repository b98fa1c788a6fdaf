/*
 * Parses text into value types through their TypeDescriptor converter using the invariant culture,
 * and returns null instead of throwing when conversion fails. The Type-based overload also accepts
 * a comma as the decimal separator for floating types.
 */
using System;
using System.ComponentModel;

namespace QuariTix.Toolbox
{
    public static class StringParsers
    {
        public static T? Parse<T>(string input) where T : struct
        {
            if (string.IsNullOrEmpty(input)) return null;

            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (converter == null) throw new ArgumentException("There is no available parser for the given type.");
            
            try
            {
                // Any exception from the converter is swallowed, so Parse<int>("abc") returns null
                // and "12" returns 12.
                return (T?)converter.ConvertFromInvariantString(input);
            }
            catch
            {
                return null;
            }
        }

        public static object Parse(string input, Type targetType)
        {
            try
            {
                // This ArgumentException is thrown inside the try, so the catch turns a reference
                // or Nullable target into a null result as well.
                if (!targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null)
                    throw new ArgumentException("Target Type must be a non-nullable type.", nameof(targetType));

                TypeConverter converter = TypeDescriptor.GetConverter(targetType);
                
                if (targetType == typeof(double) || targetType == typeof(float) || targetType == typeof(decimal))
                {
                    // Trims the text and turns commas into dots, so " 1,5 " parses as 1.5.
                    string formattedInput = input.Trim().Replace(',', '.');
                    return converter.ConvertFromInvariantString(formattedInput);
                }

                return converter.ConvertFromInvariantString(input);
            }
            catch
            {
                return null; 
            }
        }
    }
}
