/*
 * Code-behind for an about window: the constructor loads the markup, adds a view model if none is
 * set and, on Linux, gives the title bar back to the system; handlers open a web page, close the
 * window or drag it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using RalmeRex.ViewModels;
using System.Runtime.InteropServices;

namespace RalmeRex.Views;

public partial class AboutWindow : Window 
{
  public AboutWindow()
  {
    InitializeComponent();

    // A data context already present after loading the markup is kept.
    if (DataContext == null)
    {
      DataContext = new AboutWindowViewModel();
    }

    // Apply native title bar on Linux
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
    {
      UseNativeTitleBar();
    }
  }
  
  private void WebsiteTile_Clicked(object? sender, RoutedEventArgs e)
  {
    // Shell execution hands the link to the system's default handler, and any launch failure is
    // ignored.
    try
    {
      // Open website in default browser
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
      {
        FileName = "https://www.nordelix.com",
        UseShellExecute = true
      });
    }
    catch (Exception)
    {
    }
  }
  
  private void UseNativeTitleBar()
  {
    // Let the system draw the title bar
    ExtendClientAreaTitleBarHeightHint = -1;
    ExtendClientAreaToDecorationsHint = false;
  }
  
  private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
  {
    Close();
  }
  private void Border_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
  {
    BeginMoveDrag(e);
  }
}
