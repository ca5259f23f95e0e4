/*
 * Turns an XML text node that holds a culture code into that culture's native name for display
 * through WPF bindings. Anything that is not an XmlText node, or a node whose text is null or
 * empty, gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Xml;

namespace Sydevan.ALDETIX
{
    class CultureCode2CultureNativeNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            XmlText xmlText = value as XmlText;
            if (xmlText == null)
            {
                return null;
            }

            if (!(string.IsNullOrEmpty(xmlText.Value)))
            {
                // A code the runtime does not recognise makes the CultureInfo constructor throw,
                // and nothing here catches it.
                CultureInfo ci = new CultureInfo(xmlText.Value);
                return ci.NativeName;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
