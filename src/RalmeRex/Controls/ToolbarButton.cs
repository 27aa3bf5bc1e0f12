using Avalonia.Controls;

namespace RalmeRex.Controls
{
    // A toolbar button; Tile registers its Text and Icon properties on it.
    public class ToolbarButton : Button
    {
    }
}
