/*
 * Two WPF binding converters: one maps a bool to Visible or Collapsed, and the other negates a
 * bool.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BravaRel.Updater.Views;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a bool true, including null, converts to Collapsed.
        bool flag = value is bool b && b;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Visible converts back to true. Hidden and Collapsed both give false.
        return value is Visibility v
            && v == Visibility.Visible;
    }
}

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any input that is not a bool converts to true here, but ConvertBack turns such
        // input into false.
        return value is not bool b || !b;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && !b;
    }
}
