/*
 * Turns a true binding value into a solid brush in the accent color of the current theme variant.
 * It reads the SystemAccentColor resource and falls back to a fixed hex color when that resource
 * is missing or is not a Color. Any other value leaves the target unchanged.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Globalization;

namespace RalmeRex.Converters
{

    public class BoolToAccentColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool flag && flag)
            {
                // The lookup uses ActualThemeVariant so that the accent matches the current light
                // or dark variant.
                if (Avalonia.Application.Current?.TryGetResource("SystemAccentColor", Avalonia.Application.Current.ActualThemeVariant, out var resourceColor) == true && resourceColor is Avalonia.Media.Color systemColor)
                {
                    return new Avalonia.Media.SolidColorBrush(systemColor, 1);
                }

                return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0073cf"), 1);
            }
            return Avalonia.Data.BindingOperations.DoNothing;
        }

        /// <summary>
        /// The conversion is one-way, so writing back from the target throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
