using Avalonia.Markup.Xaml;
using System;

namespace RalmeRex.Views;

// Hands the view that builds its layout in code to the template builders (the month view's BuildDayCell and BuildEntryItem, the week view's BuildItem) as their root object,
// the way compiled XAML does.
internal sealed class RootObjectServiceProvider(IServiceProvider? parent, object root) : IServiceProvider, IRootObjectProvider
{
    /// <summary>
    /// The view acts as both the root and the intermediate root.
    /// </summary>
    public object RootObject => root;
    public object IntermediateRootObject => root;

    /// <summary>
    /// Returns itself for IRootObjectProvider and defers everything else to the parent, or returns
    /// null when there is none.
    /// </summary>
    public object? GetService(Type serviceType)
    {
        if (serviceType == typeof(IRootObjectProvider))
        {
            return this;
        }

        return parent?.GetService(serviceType);
    }
}
