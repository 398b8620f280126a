/*
 * Turns a zero-based integer index into a one-based number label for a WPF binding; editing the
 * label never writes back.
 */
using System.Windows.Data;

namespace EVRARO;

/// <summary>번호 칸 — 0부터 시작한다.</summary>
public sealed class RowNumber : IValueConverter
{
    /// <summary>
    /// Index 0 shows as "1"; any value that isn't an int, null included, shows as an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is int i ? (i + 1).ToString() : "";
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
