using System;
using System.Globalization;
using System.Windows.Data;

namespace BridaVan.Converters
{
    /// <summary>
    /// Passes a selection through both ways, except that a list losing its selection (cleared or
    /// refilled) does not write null back: FirmwareSelectionViewModel's browse step writes into the
    /// selected firmware, which must stay set.
    /// </summary>
    public class IgnoreNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value ?? Binding.DoNothing;
        }
    }
}
