using FakeDilation.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FakeDilation;

/// <summary>
/// The main window: a navigation pane over the pages, opening on Home.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["Home"] = typeof(HomePage),
        ["Response"] = typeof(ResponsePage),
        ["Output"] = typeof(OutputPage),
        ["AvatarSetup"] = typeof(AvatarSetupPage),
        ["Settings"] = typeof(SettingsPage),
        ["About"] = typeof(AboutPage),
    };

    public MainWindow()
    {
        InitializeComponent();
        Title = "Fake Dilation";
        Navigation.SelectedItem = HomeItem;
        // One check when the window opens, so Home can offer an update without a visit to About.
        _ = ((App)Application.Current).Updates.CheckAsync(
            typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0));
    }

    public void NavigateToAbout() => Navigation.SelectedItem = AboutItem;

    private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is NavigationViewItem { Tag: string tag } && ContentFrame.CurrentSourcePageType != PageTypes[tag])
            ContentFrame.Navigate(PageTypes[tag]);
    }
}
