/*
 * Maps a boolean binding value to a state index for WPF: true gives 1 and false gives 3. The value
 * must be a non-null bool, or the cast throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Sydevan.ALDETIX
{
    public class BoolToStateIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((bool)value) ? 1 : 3;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
