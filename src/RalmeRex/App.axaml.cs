/*
 * Starts the Avalonia application by loading its XAML, building a dependency injection container
 * and attaching the resolved main view model to a main window, whether the app runs on a desktop
 * or a single-view lifetime. The container, the window's TopLevel and a colour dictionary are kept
 * in static properties for other code, and each stays null until framework initialization has set
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using RalmeRex.Helpers;
using RalmeRex.Services;
using RalmeRex.ViewModels;
using RalmeRex.Views;

namespace RalmeRex;

public class App : Application
{
    public static TopLevel? TopLevel { get; private set; }
    public static ServiceProvider? ServiceProvider { get; private set; }

    public static Dictionary<string, Avalonia.Media.SolidColorBrush>? ColorDictionary { get; private set; }
    
    public static bool IsDemo { get; set; }
    public static bool IsPersonalLicense { get; set; }
        
    /// <summary>
    /// Shared static list; being observable, any bound view updates as items are added or removed.
    /// </summary>
    public static ObservableCollection<string> PstFiles = new ObservableCollection<string>();
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    public override void RegisterServices()
    {
        base.RegisterServices();
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        Name = "NordeLix OLM to Office 365 Migration Tool";
        
        var services = new ServiceCollection();
        
        // Services
        services.AddTransient<MainWindowViewModel>();
        // Registered as transient, so each resolution returns a new view model, while the
        // singletons below share one instance per container.
        services.AddTransient<MailViewModel>(); 
        services.AddTransient<CalendarViewModel>();
        services.AddTransient<ContactViewModel>();
        
        services.AddSingleton<IOLMDataService, OLMDataService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<PlaywrightPdfService>();
        
        ServiceProvider = services.BuildServiceProvider();

        var viewModel = ServiceProvider.GetRequiredService<MainWindowViewModel>();
        
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel,
            };
            
            TopLevel = TopLevel.GetTopLevel(desktop.MainWindow);

        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainWindow
            {
                DataContext = viewModel
            };
            
            TopLevel = TopLevel.GetTopLevel(singleViewPlatform.MainView);
        }
        
        // Runs after the window is attached, so views may read ColorDictionary before it is set;
        // the base call waits until the colours load.
        ColorDictionary = await ColorHelper.GetSystemColorsAsync();
        
        base.OnFrameworkInitializationCompleted();
    }
}
