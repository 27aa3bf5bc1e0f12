/*
 * Builds a list of named brushes for display. The constructor starts AddColors, which awaits
 * ColorHelper.GetSystemColorsAsync and appends each key and brush. Colors is therefore empty when
 * the constructor returns and fills in later. PopulateColors and AddColor instead look each key up
 * in the application styles for the current theme variant.
 */
using Avalonia.Media;
using RalmeRex.Helpers;
using System;
using System.Collections.ObjectModel;

namespace RalmeRex.ViewModels
{
    public class SystemColorListViewModel : ViewModelBase
    {
        /// <summary>
        /// Observable so that bindings see items appended after the asynchronous load.
        /// </summary>
        public ObservableCollection<ColorInfo> Colors { get; set; }

        public SystemColorListViewModel()
        {
            Colors = new ObservableCollection<ColorInfo>();
            // AddColors is async void, so the constructor does not wait for it, and an exception
            // thrown inside it does not reach this caller.
            AddColors();
        }

        private void PopulateColors()
        {
            // Each call passes a label and a resource key, and AddColor stores the key as the
            // entry's Name.
            AddColor("SystemAccentColor (Light)", "SystemAccentColor");
            AddColor("SystemAltHighColor (Light)", "SystemAltHighColor");
            AddColor("SystemAltLowColor (Light)", "SystemAltLowColor");
            AddColor("SystemAltMediumColor (Light)", "SystemAltMediumColor");
            AddColor("SystemAltMediumHighColor (Light)", "SystemAltMediumHighColor");
            AddColor("SystemAltMediumLowColor (Light)", "SystemAltMediumLowColor");
            AddColor("SystemBaseHighColor (Light)", "SystemBaseHighColor");
            AddColor("SystemBaseLowColor (Light)", "SystemBaseLowColor");
            AddColor("SystemBaseMediumColor (Light)", "SystemBaseMediumColor");
            AddColor("SystemBaseMediumHighColor (Light)", "SystemBaseMediumHighColor");
            AddColor("SystemBaseMediumLowColor (Light)", "SystemBaseMediumLowColor");
            AddColor("SystemChromeAltLowColor (Light)", "SystemChromeAltLowColor");
            AddColor("SystemChromeBlackHighColor (Light)", "SystemChromeBlackHighColor");
            AddColor("SystemChromeBlackLowColor (Light)", "SystemChromeBlackLowColor");
            AddColor("SystemChromeBlackMediumLowColor (Light)", "SystemChromeBlackMediumLowColor");
            AddColor("SystemChromeBlackMediumColor (Light)", "SystemChromeBlackMediumColor");
            AddColor("SystemChromeDisabledHighColor (Light)", "SystemChromeDisabledHighColor");
            AddColor("SystemChromeDisabledLowColor (Light)", "SystemChromeDisabledLowColor");
            AddColor("SystemChromeHighColor (Light)", "SystemChromeHighColor");
            AddColor("SystemChromeLowColor (Light)", "SystemChromeLowColor");
            AddColor("SystemChromeMediumColor (Light)", "SystemChromeMediumColor");
            AddColor("SystemChromeMediumLowColor (Light)", "SystemChromeMediumLowColor");
            AddColor("SystemChromeWhiteColor (Light)", "SystemChromeWhiteColor");
            AddColor("SystemListLowColor (Light)", "SystemListLowColor");
            AddColor("SystemListMediumColor (Light)", "SystemListMediumColor");
            AddColor("SystemErrorTextColor (Light)", "SystemErrorTextColor");
            AddColor("SystemBackgroundColor (Light)", "SystemBackgroundColor");
            AddColor("SystemForegroundColor (Light)", "SystemForegroundColor");
            AddColor("SystemHighlightColor (Light)", "SystemHighlightColor");
            AddColor("SystemTextColor (Light)", "SystemTextColor");
        }

        private void AddColor(string name, string resourceKey)
        {
            // The lookup uses the theme variant active at call time, so results reflect light or
            // dark mode at that moment. A key that is not found adds nothing.
            if (Avalonia.Application.Current.Styles.TryGetResource(resourceKey, Avalonia.Application.Current.ActualThemeVariant, out var brushResource))
            {
                if (brushResource is not null)
                {
                    // The cast assumes the resource is a Color value, and any other type throws
                    // InvalidCastException.
                    var brush = new SolidColorBrush((Color)brushResource);
                    Colors.Add(new ColorInfo { Name = resourceKey, Color = brush });
                }
                else
                {
                    // A key that exists with a null value still gets an entry, drawn transparent.
                    Colors.Add(new ColorInfo { Name = resourceKey, Color = Brushes.Transparent });
                }
            }
        }

        private async void AddColors()
        {
            var colors = await ColorHelper.GetSystemColorsAsync();

            // Entries are appended in the order the returned collection enumerates.
            foreach (var kvp in colors)
            {
                Colors.Add(new ColorInfo { Name = kvp.Key, Color = kvp.Value });
            }
        }
    }

    /// <summary>
    /// Pairs a display name with a brush for list binding.
    /// </summary>
    public class ColorInfo
    {
        public string Name { get; set; }
        public IBrush Color { get; set; }
    }
}
