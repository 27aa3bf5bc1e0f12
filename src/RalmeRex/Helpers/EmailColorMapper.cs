/*
 * Hashes a normalised address into ColorSelector.Palette; CurrentTheme, set by the caller, selects
 * the dark-theme variant.
 */
using Avalonia.Media;
using Avalonia.Styling;

namespace RalmeRex.Helpers
{
    // Gives each sender address the same colour every time, lighter in the dark theme.
    public class EmailColorMapper
    {
        public ThemeVariant? CurrentTheme { get; set; }

        public SolidColorBrush GetColorForEmail(string? email)
        {
            var key = (email ?? string.Empty).Trim().ToLowerInvariant();
            uint hash = 17;
            foreach (var c in key)
                hash = hash * 31 + c;

            var color = ColorSelector.Palette[hash % (uint)ColorSelector.Palette.Length];
            // Averaging each channel with 255 moves it halfway to white, e.g. 0x00 becomes 127.
            if (CurrentTheme == ThemeVariant.Dark)
                color = Color.FromRgb((byte)((color.R + 255) / 2), (byte)((color.G + 255) / 2), (byte)((color.B + 255) / 2));

            return new SolidColorBrush(color);
        }
    }
}
