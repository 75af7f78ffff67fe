#nullable disable
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace FakeDilation
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// 0x40 is the Win32 information-icon flag. With no button flag, the box shows only OK.
        /// </summary>
        private const uint MessageBoxIconInformation = 0x40;

        private global::Microsoft.UI.Xaml.Window _window;
        private DebugWindow _debugWindow;
        private Services.NotificationAreaIcon _notificationAreaIcon;
        private bool _isShuttingDown;
        private Mutex _instanceMutex;

        [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

        /// <summary>
        /// Gets the view model shared by the application's windows.
        /// </summary>
        public ViewModels.MainViewModel ViewModel { get; private set; }

        /// <summary>
        /// Gets the update coordinator.
        /// </summary>
        public Services.UpdateCoordinator Updates { get; } = new Services.UpdateCoordinator();

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // A second launch request in the same process only brings the existing window forward.
            if (_instanceMutex != null)
            {
                _window?.Activate();
                return;
            }

            // The name is scoped to the session by the Local\ prefix. Holding it from creation
            // marks this process as the running instance until RequestExit releases it.
            _instanceMutex = new Mutex(true, "Local\\FakeDilation.SingleInstance", out var createdNew);
            if (!createdNew)
            {
                // Another process holds the name. The field is cleared before exiting so nothing
                // later tries to release a mutex this process never owned.
                _instanceMutex.Dispose();
                _instanceMutex = null;
                MessageBox(0, "Fake Dilation is already running.", "Fake Dilation", MessageBoxIconInformation);
                Exit();
                return;
            }

            ViewModel = new ViewModels.MainViewModel(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            _window = new MainWindow();
            // Every close is cancelled until _isShuttingDown is set. RequestExit sets it and then
            // closes the window itself, and this handler lets that close through.
            _window.AppWindow.Closing += (_, closingArgs) =>
            {
                if (_isShuttingDown)
                {
                    return;
                }

                closingArgs.Cancel = true;
                if (!ViewModel.MinimizeToTray)
                {
                    RequestExit();
                    return;
                }

                try
                {
                    // The icon is created on the first hide and reused after that. If this fails,
                    // the window stays visible and the error goes to the status text.
                    _notificationAreaIcon ??= new Services.NotificationAreaIcon(_window, RestoreMainWindow, RequestExit);
                    _notificationAreaIcon.Show();
                    _window.AppWindow.Hide();
                }
                catch (Exception ex)
                {
                    ViewModel.Status = "Could not minimize to the notification area: " + ex.Message;
                    _window.Activate();
                }
            };
            _window.Activate();
        }

        /// <summary>
        /// Opens the capture debug window, or brings it to the front if it is already open.
        /// </summary>
        public void ShowDebugWindow()
        {
            if (_isShuttingDown)
            {
                return;
            }

            try
            {
                if (_debugWindow == null)
                {
                    _debugWindow = new DebugWindow(ViewModel);
                    // Clearing the field when the user closes the window makes the next call build
                    // a new one.
                    _debugWindow.Closed += (_, _) => _debugWindow = null;
                }

                _debugWindow.Activate();
            }
            catch (Exception ex)
            {
                // Dropped so that a window which failed part-way is not reused.
                _debugWindow = null;
                ViewModel.Status = "Could not open debug view: " + ex.Message;
            }
        }

        /// <summary>
        /// Shows the about page in the main window.
        /// </summary>
        public void NavigateToAbout()
        {
            if (_window is MainWindow mainWindow)
            {
                mainWindow.NavigateToAbout();
            }
        }

        /// <summary>
        /// Runs the downloaded installer after this process exits and starts the application again.
        /// </summary>
        /// <param name="installerPath">The path of the downloaded installer.</param>
        public void InstallUpdateAndRestart(string installerPath)
        {
            // RequestExit below does nothing once shutdown has begun or before launch, so the
            // helper is not started in those cases.
            if (_isShuttingDown || _window == null)
            {
                throw new InvalidOperationException("The application is already closing.");
            }

            var appPath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Could not locate the running application executable.");
            var installerDirectory = Path.GetDirectoryName(installerPath)
                ?? throw new InvalidOperationException("The update installer path is invalid.");
            // Written next to the installer, overwriting any earlier copy.
            var scriptPath = Path.Combine(installerDirectory, "install-and-restart.ps1");
            // The script waits for this process to end so the installer can replace its files,
            // asks for elevation, then restarts the app. If the installer cannot be started, for
            // example when elevation is declined, it restarts the current version instead.
            File.WriteAllText(
                scriptPath,
                "param([int]$ParentPid, [string]$InstallerPath, [string]$AppPath)\r\n" +
                "$ErrorActionPreference = 'Stop'\r\n" +
                "Wait-Process -Id $ParentPid -ErrorAction SilentlyContinue\r\n" +
                "try {\r\n" +
                "    $setup = Start-Process -FilePath $InstallerPath -ArgumentList '/SILENT /SUPPRESSMSGBOXES /NORESTART' -Verb RunAs -Wait -PassThru\r\n" +
                "} catch {\r\n" +
                "    Start-Process -FilePath $AppPath\r\n" +
                "    exit\r\n" +
                "}\r\n" +
                "Start-Process -FilePath $AppPath");

            var startInfo = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // ArgumentList quotes each entry separately, so paths with spaces arrive intact.
            // Bypass lets the generated, unsigned script run for this PowerShell process only.
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(scriptPath);
            startInfo.ArgumentList.Add("-ParentPid");
            // The script's Wait-Process waits on this id.
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add("-InstallerPath");
            startInfo.ArgumentList.Add(installerPath);
            startInfo.ArgumentList.Add("-AppPath");
            startInfo.ArgumentList.Add(appPath);

            if (Process.Start(startInfo) == null)
            {
                throw new InvalidOperationException("Could not start the update installer helper.");
            }

            // The app exits only after the helper has started. If anything above throws, the app
            // keeps running.
            RequestExit();
        }

        private void RestoreMainWindow()
        {
            if (_isShuttingDown || _window == null)
            {
                return;
            }

            _window.AppWindow.Show();
            _window.Activate();
        }

        /// <summary>
        /// Runs once: later calls from the tray menu, the close button or an update stop at the
        /// guard. The finally block still closes the window and exits if disposal throws.
        /// </summary>
        private async void RequestExit()
        {
            if (_isShuttingDown || _window == null)
            {
                return;
            }

            _isShuttingDown = true;
            try
            {
                _notificationAreaIcon?.Dispose();
                _notificationAreaIcon = null;
                _debugWindow?.Close();
                await ViewModel.DisposeAsync();
            }
            finally
            {
                if (_instanceMutex != null)
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException when the calling thread does
                        // not own the mutex. That is ignored so the handle is still disposed.
                        _instanceMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                    finally
                    {
                        _instanceMutex.Dispose();
                        _instanceMutex = null;
                    }
                }

                // _isShuttingDown is already true, so the Closing handler lets this close through.
                _window.Close();
                Exit();
            }
        }
    }
}
