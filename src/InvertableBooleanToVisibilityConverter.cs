/*
 * Converts a bool to Visible or Collapsed, reversed when the parameter string is "Inverted".
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace BriroFen
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InvertableBooleanToVisibilityConverter : IValueConverter
    {
        private enum Parameters
        {
            Normal, Inverted
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var booleanValue = (bool)value;
            // The parameter must be the text "Normal" or "Inverted". Enum.Parse throws on null or
            // any other text, and a non-bool value fails the cast above.
            var direction = (Parameters)Enum.Parse(typeof(Parameters), (string)parameter);

            if (direction == Parameters.Inverted)
                return !booleanValue ? Visibility.Visible : Visibility.Collapsed;

            return booleanValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back always yields null.
            return null;
        }
    }
}
