using System.Globalization;
using Avalonia.Data.Converters;
using Vanara.PInvoke;

namespace Quaviren.Settings.Editor;

/// <summary>
/// width → the preview's height, at the screen's own width:height ratio. 0 while
/// the width is absent or not positive.
/// </summary>
internal sealed class WidthToScreenHeightConverter : IValueConverter
{
    /// <summary>
    /// Uses the primary screen's pixel metrics, so a 1920x1080 screen turns a width of 320 into
    /// 180. NaN and non-positive widths give 0 rather than a negative or NaN height.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double width && width > 0 && !double.IsNaN(width) ? width * User32.GetSystemMetrics(User32.SystemMetric.SM_CYSCREEN) / User32.GetSystemMetrics(User32.SystemMetric.SM_CXSCREEN) : 0.0;

    /// <summary>
    /// One-way only: a height is never turned back into a width.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
