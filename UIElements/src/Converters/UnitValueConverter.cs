/*
 * Formats a number with an optional unit suffix for a two-way multi-binding, and strips that
 * suffix off again when parsing. Convert reads the number from values[0] and a suppress-suffix
 * flag from values[1]. Doubles and decimals are written in invariant culture. ConvertBack fills
 * only the first slot and leaves the second null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace UIElements.Converters
{
    public class UnitValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] == null)
            {
                return null;
            }
            
            string s = parameter as string;
            // The suffix is dropped when the parameter is null or empty, or when values[1] is a
            // boxed true. For example, 2.5 with "px" gives "2.5px", or "2.5" if the flag is set.
            // values[1] is only read when a suffix exists.
            if (string.IsNullOrEmpty(s) || true.Equals(values[1]))
            {
                if (values[0] is double)
                    return ((double)values[0]).ToString(CultureInfo.InvariantCulture);
                return values[0] is decimal ? ((decimal)values[0]).ToString(CultureInfo.InvariantCulture) : values[0].ToString();
            }

            if (values[0] is double)
                return ((double)values[0]).ToString(CultureInfo.InvariantCulture) + s;
            return values[0] is decimal ? ((decimal)values[0]).ToString(CultureInfo.InvariantCulture) + s : values[0] + s;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            object[] ss = new object[2];
            
            var sResult = value as string;
            if (string.IsNullOrEmpty(sResult))
            {
                // Empty or non-string input maps to boxed int 0, whatever the target type.
                ss[0] = 0;
                return ss;
            }

            string sParam = parameter as string;
            if (sParam != null)
            {
                // Removes every occurrence of the suffix, so "12px" becomes "12".
                sResult = sResult.Replace(sParam, "");
            }
            
            // If no parse below matches the first target type, the stripped string itself is
            // returned.
            ss[0] = sResult;

            double dResult;
            if (targetTypes[0] == typeof(double) &&
                double.TryParse(sResult, NumberStyles.Float, CultureInfo.InvariantCulture, out dResult))
            {
                ss[0] = dResult;
            }

            decimal decResult;
            if (targetTypes[0] == typeof(decimal) &&
                decimal.TryParse(sResult, NumberStyles.Float, CultureInfo.InvariantCulture, out decResult))
            {
                ss[0] = decResult;
            }
            
            int iResult;
            if (targetTypes[0] == typeof(int) &&
                int.TryParse(sResult, NumberStyles.Integer, CultureInfo.InvariantCulture, out iResult))
            {
                ss[0] = iResult;
            }

            return ss;
        }

    }
}
