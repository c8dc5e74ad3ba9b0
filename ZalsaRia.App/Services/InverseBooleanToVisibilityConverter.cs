/*
 * A one-way WPF binding converter that hides an element when the bound value is true and shows it
 * for false, null or any other value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalsaRia.App.Services;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
