/*
 * Avalonia user control whose content comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace RalmeRex.Views
{
    public partial class CalendarDayView : UserControl
    {
        public CalendarDayView()
        {
            // Builds the XAML-defined children; without it the control stays empty.
            InitializeComponent();
        }
    }
}
