/*
 * Maps a bound value to a uniform Thickness: only a boxed true gives 2 on every side, and false,
 * null or any other value gives 0. The shared Instance avoids allocating a converter per binding,
 * and converting back always throws.
 */
namespace Torletec.App.Converters;

using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

public class BoolToThicknessConverter : IValueConverter
{
    public static readonly BoolToThicknessConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? new Thickness(2) : new Thickness(0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
