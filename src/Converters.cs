/*
 * Two WPF binding converters that turn bound values into display strings. Both are one-way:
 * ConvertBack throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace SmartTweezers_BT_Util
{
    public class DeviceCommandConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = new string[values.Length];            
            for(int i = 0 ; i < result.Length ; i++ )
            {
                // Each bound value becomes its ToString text and a null becomes "-", so the result
                // has one entry per input; {5, null} gives {"5", "-"}.
                result[i] = values[i]?.ToString() ?? "-";
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class DeviceCommandSelectedConverted : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true gives "True". False, null and any non-bool value all give "False".
            if (value is bool && (bool) value )
            {
                return "True";
            }
        
            return "False";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
