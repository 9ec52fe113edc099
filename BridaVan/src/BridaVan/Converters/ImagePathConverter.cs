using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BridaVan.Converters
{
    /// <summary>
    /// Turns a resource path such as "/BridaVan;component/Resources/connection.png" into the image
    /// it names, for an Image bound to a string.
    /// </summary>
    public class ImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            return new BitmapImage(new Uri("pack://application:,,," + path, UriKind.Absolute));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
