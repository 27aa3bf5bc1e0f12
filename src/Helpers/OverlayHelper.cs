/*
 * Defines an attached Avalonia property, OverlayContent, that lets any Control carry another
 * Control as overlay content. It defaults to null and is not inherited by child elements. The
 * static Set/Get pair is the accessor form XAML uses for attached properties.
 */
using Avalonia;
using Avalonia.Controls;

namespace RalmeRex.Helpers;

public class OverlayHelper
{
    public static readonly AttachedProperty<Control> OverlayContentProperty =
        AvaloniaProperty.RegisterAttached<OverlayHelper, Control, Control>(
            "OverlayContent", null, false);

    public static void SetOverlayContent(Control element, Control value)
    {
        element.SetValue(OverlayContentProperty, value);
    }

    public static Control GetOverlayContent(Control element)
    {
        return element.GetValue(OverlayContentProperty);
    }
}
