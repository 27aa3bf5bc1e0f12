using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Styling;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Avalonia.Controls.Shapes;
using HtmlAgilityPack;
using RalmeRex.ViewModels;
using System.Threading.Channels;
using Aspose.Email.Mapi;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

using Avalonia.Interactivity;
using static RalmeRex.ViewModels.HomeViewModel;
using static RalmeRex.ViewModels.ViewModelBase;


using ContactOutput = RalmeRex.ViewModels.ViewModelBase.ContactOutput;
using static RalmeRex.ViewModels.ViewModelBase;
using static RalmeRex.ViewModels.HomeViewModel;


using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Aspose.Email;
using static RalmeRex.ViewModels.ViewModelBase.ContactOutput;


namespace RalmeRex.Views
{
    public partial class MailView : UserControl
    {
    }
}
