using System;
using System.Globalization;
using Xamarin.Forms;

namespace ObmeDor.Services
{
    /// <summary>
    /// "stringNull": no parameter, true when the value has text; "N", true when the number is not
    /// 0; "N1", true when it is 0 or empty.
    /// </summary>
    public class StringNullOrEmptyBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value?.ToString();
            if (parameter == null)
                return !string.IsNullOrWhiteSpace(text);
            double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double number);
            return parameter.ToString() == "N1" ? number == 0 : number != 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// "Amount": formats a number as App.ConvertText does, the parameter naming the form.
    /// </summary>
    public class CurConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return App.ConvertText("N", value, parameter?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// "ColorConvert": an order line's STATUS to the colour of its remarks; a cancelled line shows
    /// red.
    /// </summary>
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value?.ToString() ?? "").ToUpper().StartsWith("CANCEL") ? Color.Red : Color.Black;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
