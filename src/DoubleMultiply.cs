/*
 * Multiplies the bound value by the converter parameter, each converted to double with the binding
 * culture. For example, 0.5 with parameter "200" gives 100. Converting back throws.
 */
using System;
using System.Windows.Data;

namespace BriroFen
{
    public class DoubleMultiply : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double d1 = System.Convert.ToDouble(value, culture);
            double d2 = System.Convert.ToDouble(parameter, culture);
            return d1 * d2;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
