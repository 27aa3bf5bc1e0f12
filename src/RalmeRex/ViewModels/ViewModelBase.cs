/*
 * Common base giving view models property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalmeRex.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
        public ViewModelBase()
        {

        }
    }
}
