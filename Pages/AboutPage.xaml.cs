/*
 * Shows the running assembly's version and runs a check-then-install update flow against the app's
 * shared update service. The constructor reads the version once. The first Loaded event starts an
 * automatic check, and the check button can repeat it. A successful check stores the download
 * address and latest version. The install handler needs both of these before it downloads with
 * progress reporting and passes the installer path to the app to install and restart.
 */
using System.Reflection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FakeDilation.Pages;

public sealed partial class AboutPage : Page
{
    /// <summary>
    /// Read once in the constructor and passed to every check; only major, minor and build appear
    /// in the displayed text.
    /// </summary>
    private readonly Version _currentVersion;
    /// <summary>
    /// Set only when a check finds an update, and cleared at the start of each check; the install
    /// handler does nothing while this or the latest version is null.
    /// </summary>
    private Uri? _downloadUri;
    private Version? _latestVersion;

    public string VersionText { get; }

    public AboutPage()
    {
        _currentVersion = GetVersion();
        VersionText = $"Version {_currentVersion.Major}.{_currentVersion.Minor}.{_currentVersion.Build}";

        InitializeComponent();
        Loaded += AboutPage_Loaded;
    }

    private async void AboutPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first limits the automatic check to one run, even if Loaded fires again.
        Loaded -= AboutPage_Loaded;
        await CheckForUpdatesAsync();
    }

    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        // The service keeps its outcome in CheckFailed and Result, which are read after CheckAsync
        // completes rather than returned from it.
        var updates = ((App)Application.Current).Updates;

        CheckForUpdatesButton.IsEnabled = false;
        UpdateProgressBar.Visibility = Visibility.Visible;
        UpdateInfoBar.IsOpen = false;
        UpdateStatusText.Text = "Checking for updates…";
        _downloadUri = null;
        _latestVersion = null;

        UpdateProgressBar.IsIndeterminate = true;
        UpdateProgressBar.Value = 0;

        try
        {
            await updates.CheckAsync(_currentVersion);

            if (updates.CheckFailed || updates.Result is null)
            {
                // Routing a failed check or a missing result through the catch gives both the same
                // retry message, and finally still hides the bar and re-enables the button.
                throw new InvalidOperationException("The update check failed.");
            }

            var result = updates.Result;

            if (result.IsUpdateAvailable)
            {
                _downloadUri = result.DownloadUri;
                _latestVersion = result.LatestVersion;

                UpdateStatusText.Text = $"Version {result.LatestVersion} is available.";
                UpdateInfoBar.Severity = InfoBarSeverity.Informational;
                UpdateInfoBar.Title = "Update available";
                // Blank or whitespace-only release notes fall back to a generic ready-to-download
                // message.
                UpdateInfoBar.Message = string.IsNullOrWhiteSpace(result.ReleaseNotes)
                    ? $"Fake Dilation {result.LatestVersion} is ready to download."
                    : result.ReleaseNotes;
                UpdateInfoBar.IsOpen = true;
            }
            else
            {
                UpdateStatusText.Text = "You're running the latest version.";
            }
        }
        catch (Exception)
        {
            UpdateStatusText.Text = "Couldn't check for updates. Check your connection and try again.";
        }
        finally
        {
            UpdateProgressBar.Visibility = Visibility.Collapsed;
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadUri is null || _latestVersion is null)
        {
            return;
        }

        CheckForUpdatesButton.IsEnabled = false;
        InstallUpdateButton.IsEnabled = false;
        UpdateProgressBar.Visibility = Visibility.Visible;
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressBar.Value = 0;
        UpdateStatusText.Text = $"Downloading version {_latestVersion}…";

        try
        {
            // Progress is created on the UI thread, so its callbacks run there and can update the
            // controls directly.
            var progress = new Progress<FakeDilation.Services.UpdateDownloadProgress>(download =>
            {
                // With a known total, 512 of 2048 bytes gives 25 and shows "25%". A null or zero
                // total switches the bar to indeterminate and shows whole kilobytes, so 3,072,000
                // bytes shows "3,000 KB".
                if (download.TotalBytes is > 0)
                {
                    var percent = 100d * download.ReceivedBytes / download.TotalBytes.Value;
                    UpdateProgressBar.Value = percent;
                    UpdateStatusText.Text = $"Downloading update… {percent:F0}%";
                }
                else
                {
                    UpdateProgressBar.IsIndeterminate = true;
                    UpdateStatusText.Text = $"Downloaded {download.ReceivedBytes / 1024:N0} KB…";
                }
            });

            var installerPath = await FakeDilation.Services.UpdateInstaller.DownloadAsync(
                _downloadUri,
                _latestVersion,
                progress);

            UpdateProgressBar.Value = 100;
            UpdateStatusText.Text = "Download complete. Fake Dilation will close while the update installs, then restart.";

            ((App)Application.Current).InstallUpdateAndRestart(installerPath);
        }
        catch (Exception ex)
        {
            // Both buttons are re-enabled only on failure so the user can retry; after a
            // successful download they stay disabled while the app closes to install.
            UpdateProgressBar.Visibility = Visibility.Collapsed;
            UpdateStatusText.Text = $"Couldn't install the update: {ex.Message}";
            CheckForUpdatesButton.IsEnabled = true;
            InstallUpdateButton.IsEnabled = true;
        }
    }

    static Version GetVersion()
    {
        // Falls back to 1.0.0 when the assembly carries no version.
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    }
}
