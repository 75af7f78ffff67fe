using FakeDilation.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FakeDilation.Pages;

/// <summary>
/// Shows whether the current target's avatar exposes the parameters that Fake Dilation sends.
/// </summary>
public sealed partial class AvatarSetupPage : Page
{
    public MainViewModel ViewModel => ((App)Application.Current).ViewModel;

    public AvatarSetupPage() => InitializeComponent();
}
