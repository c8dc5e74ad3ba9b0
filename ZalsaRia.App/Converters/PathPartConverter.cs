/*
 * Binding converter that turns a path string into its folder when the parameter is "Folder" in any
 * case, or its file name otherwise; non-strings give an empty string and converting back throws.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace ZalsaRia.App.Converters;

public sealed class PathPartConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) =>
        value is not string path
            ? string.Empty
            : string.Equals(parameter as string, "Folder", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(path) ?? string.Empty
                : Path.GetFileName(path);

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
