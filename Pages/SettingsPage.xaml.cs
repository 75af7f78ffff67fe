/*
 * Lets three toggle buttons choose a target platform. Each click passes a pair of flags to the
 * app-wide view model's SelectTarget, then every button's checked state is re-read from that view
 * model.
 */
using FakeDilation.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;

namespace FakeDilation.Pages;

public sealed partial class SettingsPage : Page
{
    public MainViewModel ViewModel => ((App)Application.Current).ViewModel;

    public SettingsPage()
    {
        InitializeComponent();
    }

    private void VrChatButton_Click(object sender, RoutedEventArgs e)
    {
        // Both flags false stands for VRChat.
        SelectPlatform(false, false);
    }

    private void ResoniteButton_Click(object sender, RoutedEventArgs e)
    {
        SelectPlatform(true, false);
    }

    private void ChilloutVrButton_Click(object sender, RoutedEventArgs e)
    {
        SelectPlatform(false, true);
    }

    private void SelectPlatform(bool useResonite, bool useChilloutVr)
    {
        ViewModel.SelectTarget(useResonite, useChilloutVr);
        // Setting all three from the view model keeps the buttons matching its state, instead of
        // leaving each button however its own click toggled it.
        VrChatButton.IsChecked = ViewModel.UseVrChat;
        ResoniteButton.IsChecked = ViewModel.UseResonite;
        ChilloutVrButton.IsChecked = ViewModel.UseChilloutVr;
    }
}
