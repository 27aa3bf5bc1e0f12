/*
 * User control code-behind that only loads its markup.
 */
using Avalonia.Controls;

namespace RalmeRex.Views
{
    public partial class StatTile : UserControl
    {
        public StatTile()
        {
            InitializeComponent();
        }
    }
}
