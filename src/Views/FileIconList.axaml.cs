/*
 * Builds a vertical list with one row per hard-coded file extension, each pairing the icon
 * geometry FileIconHelper returns for it with the extension text, and makes that list the
 * control's entire content.
 */
using Avalonia.Controls;
using RalmeRex.Helpers;

namespace RalmeRex.Views
{
    public partial class FileIconList : UserControl
    {
        public FileIconList()
        {
            // Loads the markup first, so the Content assignment at the end replaces any content
            // the markup defined.
            InitializeComponent();

            var stack = new StackPanel();

            string[] extensions =
            {
                ".txt", ".jpg", ".mp3", ".mp4", ".pdf", ".zip",
                ".cs", ".exe", ".xls", ".ppt", ".mdb", ".ost",
                ".olm", ".mhtml", ".sql", ".abc"
            };

            foreach (var ext in extensions)
            {
                var icon = new PathIcon
                {
                    Data = FileIconHelper.GetIconForExtension(ext),
                    Margin = new Avalonia.Thickness(5)
                };

                var text = new TextBlock
                {
                    Text = ext,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };

                // Horizontal layout puts each icon to the left of its extension label.
                var row = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Children = { icon, text }
                };

                stack.Children.Add(row);
            }

            this.Content = stack;
        }
    }

}
