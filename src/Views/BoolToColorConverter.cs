/*
 * XAML binding converter that turns true into a fixed highlight color and anything else, including
 * null or non-bool values, into transparent.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace RalmeLia.Mobile.Views;

public sealed class BoolToColorConverter : IValueConverter
{
    public static readonly BoolToColorConverter Instance = new();

    public object Convert(object value, Type t, object p, CultureInfo c)
        => (value is bool b && b) ? Color.FromArgb("#147efb") : Colors.Transparent;

    /// <summary>
    /// Converting back ignores its input and always yields false.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => false;
}
