/*
 * Folder-name dialog for OLM export that offers a primary or an archive destination and, on Next,
 * leaves the choice in public properties for the caller to read after it closes. Result becomes Ok
 * only through Next, and only after the selected option's text box passes the empty check.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RalmeRex.Helpers.Enums;
using RalmeRex.Views;
using System;

namespace RalmeRex;

public partial class ExchangeServerWindow : Window
{
  public DialogResult Result { get; set; }

  public string ArchiveName { get; set; }

  public bool IsPrimaryChecked { get; set; } = true;

  public ExchangeServerWindow()
  {
    InitializeComponent();
  }

  private void Border_PointerPressed(object sender, PointerPressedEventArgs e)
  {
    // Lets the window be dragged by pressing on the border.
    BeginMoveDrag(e);
  }

  private void CloseButton_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }

  private async void NextButton_Click(object sender, RoutedEventArgs e)
  {
    // Only an exact empty string is rejected, so whitespace-only names pass.
    if (rbtnPrimary.IsChecked.Value && PrimaryText.Text == "")
    {
      await MessageBox.ShowAsync(this, "Please Enter A Folder Name To Export OLM File Data Inside That Folder!", "Message", false, "OK");
      return;
    }
    if (rbtnArchive.IsChecked.Value && ArchiveText.Text == "")
    {
      await MessageBox.ShowAsync(this, "Please Enter A Folder Name To Export OLM File Data Inside That Folder!", "Message", false, "OK");
      return;
    }

    IsPrimaryChecked = rbtnPrimary.IsChecked.Value ? true : false;
    // If neither radio is checked, ArchiveName keeps its prior value (null at first) while Result
    // still becomes Ok.
    if (rbtnPrimary.IsChecked.Value || rbtnArchive.IsChecked.Value)
    {
      ArchiveName = rbtnPrimary.IsChecked.Value ? PrimaryText.Text : ArchiveText.Text;
    }
    Result = DialogResult.Ok;
    Close();
  }

  private void PrimaryRadioButton_Checked(object sender, RoutedEventArgs e)
  {
    // Unchecking and clearing the other option means only the selected option's text can reach
    // ArchiveName.
    checkArchive.IsChecked = false;
    rbtnArchive.IsChecked = false;
    ArchiveText.Text = "";
  }

  private void ArchiveRadioButton_Checked(object sender, RoutedEventArgs e)
  {
    checkPrimary.IsChecked = false;
    rbtnPrimary.IsChecked = false;
    PrimaryText.Text = "";
  }
}
