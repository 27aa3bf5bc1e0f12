using Avalonia;
using Avalonia.Dialogs;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(RalmeRex.Tests.TestAppBuilder))]

namespace RalmeRex.Tests;

// Headless tests run the program's own App (its resources, converters and service provider).
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true })
        .UseManagedSystemDialogs(); // save dialogs as windows a test fills in
}
