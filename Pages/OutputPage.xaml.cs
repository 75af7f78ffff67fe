/*
 * Lets the user save, apply and delete avatar response presets through dialogs, passing each
 * action to the view model the running App holds. Saving asks for a name and shows any exception
 * from the view model in a second dialog. Deleting needs a selected preset and a confirmation
 * first.
 */
using System;
using FakeDilation.Models;
using FakeDilation.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FakeDilation.Pages;

public sealed partial class OutputPage : Page
{
    /// <summary>
    /// Read from the App on every access instead of being stored, so the page always uses the App's
    /// current instance.
    /// </summary>
    public MainViewModel ViewModel => ((App)Application.Current).ViewModel;

    public OutputPage() => InitializeComponent();

    private async void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // MaxLength stops typing past 48 characters; any other check on the name is left to
        // SaveResponsePreset.
        var nameBox = new TextBox { PlaceholderText = "Preset name", MaxLength = 48 };
        var dialog = new ContentDialog
        {
            Title = "Save avatar preset",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = $"Save the current response settings for {ViewModel.ActiveAvatarName}." },
                    nameBox
                }
            },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Only the Save button goes on; Cancel or dismissing the dialog saves nothing.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            try
            {
                ViewModel.SaveResponsePreset(nameBox.Text);
            }
            catch (Exception ex)
            {
                var errorDialog = new ContentDialog
                {
                    Title = "Could not save preset",
                    Content = ex.Message,
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }
    }

    private void ApplyPreset_Click(object sender, RoutedEventArgs e) => ViewModel.ApplySelectedResponsePreset();

    private async void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        // With no preset selected, it returns before any dialog opens.
        if (ViewModel.SelectedResponsePreset is not ResponsePreset preset)
            return;
        // DefaultButton is Close, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            Title = "Delete avatar preset?",
            Content = $"Delete “{preset.Name}” for {preset.AvatarName}?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.DeleteSelectedResponsePreset();
    }
}
