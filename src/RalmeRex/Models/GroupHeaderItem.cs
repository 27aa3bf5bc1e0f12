/*
 * Holds a title that is set once, by the constructor.
 */
namespace RalmeRex.Models;

public class GroupHeaderItem
{
    public string Title { get; }
    public GroupHeaderItem(string title) => Title = title;
}
