/*
 * Code-behind for a page that manages avatar response presets through the view model held by App.
 * Saving asks for a preset name in a dialog and passes it to the view model. If saving throws, the
 * exception's message is shown in a second dialog. Applying forwards straight to the view model,
 * and deleting first asks the user to confirm the current selection.
 */
using System;

using FakeDilation.Models;
using FakeDilation.ViewModels;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FakeDilation.Pages;

public sealed partial class ResponsePage : Page
{
    /// <summary>
    /// Read from the application object on every access, so the page uses whatever view model App
    /// currently holds instead of owning one.
    /// </summary>
    public MainViewModel ViewModel => ((App)Application.Current).ViewModel;

    public ResponsePage()
    {
        InitializeComponent();
    }

    private async void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // MaxLength caps typed input at 48 characters; whatever is typed, including an empty
        // string, reaches SaveResponsePreset as-is.
        var nameBox = new TextBox
        {
            PlaceholderText = "Preset name",
            MaxLength = 48
        };

        var dialog = new ContentDialog
        {
            Title = "Save avatar preset",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Save the current response settings for {ViewModel.ActiveAvatarName}."
                    },

                    nameBox
                }
            },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // Cancel, Escape or any other non-primary result ends the handler without saving.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Catching here shows any save failure to the user as a message instead of letting it
        // escape the async void handler.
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

    private void ApplyPreset_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplySelectedResponsePreset();
    }

    private async void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        var preset = ViewModel.SelectedResponsePreset;

        // With nothing selected, the handler returns without showing a confirmation.
        if (preset is null)
        {
            return;
        }

        // The default button is Close, so pressing Enter cancels rather than deletes.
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
        {
            ViewModel.DeleteSelectedResponsePreset();
        }
    }
}
