/*
 * Creates a horizontally stretching Canvas for the calendar day view's timeline.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Styling;
using RalmeRex.Services;

namespace RalmeRex.Views
{
    public partial class CalendarDayView : UserControl
    {
        private static Canvas BuildTimelineCanvas()
        {
            var canvas = new Canvas();
            canvas.BeginInit();
            // Template priority lets a later local value on the canvas override this alignment.
            canvas.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
            canvas.EndInit();
            return canvas;
        }
    }
}
