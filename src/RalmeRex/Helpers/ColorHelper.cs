/*
 * Supplies colours: a fixed palette with random picks, shared with EmailColorMapper, and a
 * snapshot of the active theme's system colour resources, built on the UI dispatcher and returned
 * as a fresh dictionary on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalmeRex.Helpers
{
    // The palette that avatars, events and contacts are coloured from.
    public static class ColorSelector
    {
        /// <summary>
        /// Twelve fixed entries; EmailColorMapper indexes this array by hash, so reordering or
        /// resizing it changes every sender's colour.
        /// </summary>
        internal static readonly Color[] Palette =
        {
            Color.Parse("#0078D4"), Color.Parse("#038387"), Color.Parse("#8764B8"), Color.Parse("#CA5010"),
            Color.Parse("#498205"), Color.Parse("#C239B3"), Color.Parse("#986F0B"), Color.Parse("#E3008C"),
            Color.Parse("#004E8C"), Color.Parse("#D13438"), Color.Parse("#5C2E91"), Color.Parse("#567C73")
        };

        /// <summary>
        /// Next(Length) yields 0 to Length - 1, so every entry can be picked.
        /// </summary>
        public static Color GetRandomColor() => Palette[Random.Shared.Next(Palette.Length)];
    }

    public static class ColorHelper
    {
        private static readonly string[] SystemColorKeys =
        {
            "SystemAccentColor", "SystemAltHighColor", "SystemAltLowColor", "SystemAltMediumColor",
            "SystemAltMediumHighColor", "SystemAltMediumLowColor", "SystemBaseHighColor", "SystemBaseLowColor",
            "SystemBaseMediumColor", "SystemBaseMediumHighColor", "SystemBaseMediumLowColor", "SystemChromeAltLowColor",
            "SystemChromeBlackHighColor", "SystemChromeBlackLowColor", "SystemChromeBlackMediumLowColor",
            "SystemChromeBlackMediumColor", "SystemChromeDisabledHighColor", "SystemChromeDisabledLowColor",
            "SystemChromeHighColor", "SystemChromeLowColor", "SystemChromeMediumColor", "SystemChromeMediumLowColor",
            "SystemChromeWhiteColor", "SystemListLowColor", "SystemListMediumColor", "SystemErrorTextColor"
        };

        public static SolidColorBrush GetRandomColor() => new SolidColorBrush(ColorSelector.GetRandomColor());

        // The theme's system colours (by resource key) as brushes, read on the UI thread.
        public static Task<Dictionary<string, SolidColorBrush>> GetSystemColorsAsync()
        {
            // Resource lookup touches Avalonia objects, so it is marshalled onto the UI thread;
            // GetTask turns the dispatcher operation into an awaitable Task.
            return Dispatcher.UIThread.InvokeAsync(() =>
            {
                var colors = new Dictionary<string, SolidColorBrush>();
                var app = Application.Current;
                // Without a running application the result is an empty dictionary, not null.
                if (app == null)
                    return colors;

                foreach (var key in SystemColorKeys)
                {
                    // Keys absent from the active theme variant, or not holding a Color, are
                    // skipped, so the result may have fewer than 26 entries.
                    if (app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is Color color)
                        colors[key] = new SolidColorBrush(color);
                }
                return colors;
            }).GetTask();
        }
    }
}
