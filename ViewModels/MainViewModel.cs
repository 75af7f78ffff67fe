/*
 * Turns the brightness of a captured window into pupil values, sends them over OSC, and exposes
 * the settings, status text and discovery results for data binding. The capture service raises raw
 * brightness samples. OnBrightness runs each one through the DilationProcessor, then moves onto
 * the dispatcher to update live values and histories and to call SendOutputs. The OSCQuery
 * discovery service pushes snapshots, which ApplyOscQuerySnapshot turns into avatar status, the
 * preset list and route readiness. SendCompatibleParameter picks float or binary routes from the
 * service's current snapshot. Nearly every setting lives in one AppSettings object, and that
 * object is saved after any property notification.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FakeDilation.Models;
using FakeDilation.Services;
using System.Collections.ObjectModel;
using System.Net;
using System.Linq;

namespace FakeDilation.ViewModels;

public partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The capture, discovery and OSC services are created and owned here; DisposeAsync disposes
    /// those three, but not the settings, startup or processor instances.
    /// </summary>
    private readonly ICaptureService _capture = new GraphicsCaptureService();
    private readonly IOscService _osc = new OscService();
    private readonly IOscQueryDiscoveryService _oscQuery = new OscQueryDiscoveryService();
    private readonly ISettingsService _settingsService = new SettingsService();
    private readonly VrcxStartupService _vrcxStartup = new();
    private readonly DilationProcessor _processor = new();
    /// <summary>
    /// Queue for the thread that owns the bound properties; service callbacks are routed through it
    /// before they touch observable state.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Its token is passed to discovery and capture start, and DisposeAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Re-enumerates capture sources every two seconds, but only while idle.
    /// </summary>
    private readonly DispatcherQueueTimer _sourceTimer;
    /// <summary>
    /// Backing store for most bindable properties; it is changed in place and always saved as a
    /// whole.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// UTC time of the last real send, used to decide when a keep-alive is due; MinValue makes the
    /// first check due at once.
    /// </summary>
    private DateTime _lastSend = DateTime.MinValue;
    /// <summary>
    /// Last value actually sent; null after start, a target change or construction, so the next
    /// SendOutputs call cannot be held back by ChangeThreshold.
    /// </summary>
    private float? _lastSent;
    /// <summary>
    /// Display counters for sends and held samples; SendOutputs stops incrementing them at
    /// long.MaxValue.
    /// </summary>
    private long _sendCount;
    private long _holdCount;
    private bool _isDisposed;
    /// <summary>
    /// The pending debounce for an endpoint change; ScheduleOscReconfigure swaps it atomically, so
    /// only the newest edit can apply.
    /// </summary>
    private CancellationTokenSource? _oscReconfigureDelay;

    /// <summary>
    /// Forwarded straight from the capture event without going through the dispatcher, so handlers
    /// run on whatever thread raised the frame.
    /// </summary>
    public event EventHandler<CaptureDebugFrame>? DebugFrameAvailable;
    public ObservableCollection<CaptureSource> Sources { get; } = new();
    /// <summary>
    /// Both histories are capped at 80 entries by AddHistory.
    /// </summary>
    public ObservableCollection<double> BrightnessHistory { get; } = new();
    public ObservableCollection<double> PupilHistory { get; } = new();
    public ObservableCollection<ResponsePreset> AvailableResponsePresets { get; } = new();
    private CaptureSource? selectedSource;
    private bool isRunning;
    private string status = "Ready";
    private double liveBrightness;
    private double livePupil;
    private double manualValue = 0.5;
    private string activeAvatarName = "Waiting for VRChat";
    private string activeAvatarId = "No avatar detected";
    private int discoveredParameterCount;
    private string oscQueryStatus = "Searching for VRChat OSCQuery…";
    private string detectedPupilRoutes = "No pupil parameters discovered yet.";
    private ResponsePreset? selectedResponsePreset;
    private string? vrcxStartupMessage;
    /// <summary>
    /// Stays disconnected until the constructor applies the service's current snapshot or a change
    /// event arrives.
    /// </summary>
    private OscQuerySnapshot _latestOscQuerySnapshot = OscQuerySnapshot.Disconnected("Searching for VRChat OSCQuery…");

    /// <summary>
    /// Only RefreshSources assigns this; a change also refreshes CaptureWindowDisplay, which
    /// depends on it.
    /// </summary>
    public CaptureSource? SelectedSource
    {
        get => selectedSource;
        private set
        {
            if (SetProperty(ref selectedSource, value))
                OnPropertyChanged(nameof(CaptureWindowDisplay));
        }
    }

    /// <summary>
    /// With no source selected, this falls back to text naming the current target.
    /// </summary>
    public string CaptureWindowDisplay => SelectedSource?.Name
        ?? (TargetName + " will be detected when you press Start tracking.");

    /// <summary>
    /// A change also notifies CanChangeTarget, because switching targets is blocked while tracking
    /// runs.
    /// </summary>
    public bool IsRunning
    {
        get => isRunning;
        set
        {
            if (SetProperty(ref isRunning, value))
                OnPropertyChanged(nameof(CanChangeTarget));
        }
    }

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public double LiveBrightness
    {
        get => liveBrightness;
        set
        {
            if (SetProperty(ref liveBrightness, value))
                OnPropertyChanged(nameof(LiveBrightnessDisplay));
        }
    }

    /// <summary>
    /// SendProgress falls back to LivePupil when nothing has been sent yet, so it and its display
    /// text are notified here too.
    /// </summary>
    public double LivePupil
    {
        get => livePupil;
        set
        {
            if (SetProperty(ref livePupil, value))
            {
                OnPropertyChanged(nameof(LivePupilDisplay));
                OnPropertyChanged(nameof(SendProgress));
                OnPropertyChanged(nameof(SendProgressDisplay));
            }
        }
    }

    public double ManualValue
    {
        get => manualValue;
        set
        {
            if (SetProperty(ref manualValue, value))
                OnPropertyChanged(nameof(ManualValueDisplay));
        }
    }

    public string LiveBrightnessDisplay => LiveBrightness.ToString("F2");
    public string LivePupilDisplay => LivePupil.ToString("F2");
    /// <summary>
    /// Shown as a percentage of the last sent value, or of the live pupil before any send; a last
    /// send of 0.42 shows 42.
    /// </summary>
    public double SendProgress => (_lastSent ?? (float)LivePupil) * 100;
    public string SendProgressDisplay => $"{SendProgress:F0}%";
    public string LastSentDisplay => _lastSent?.ToString("F3") ?? "—";
    public string SendCountDisplay => _sendCount.ToString("N0");
    public string HoldCountDisplay => _holdCount.ToString("N0");
    public string ManualValueDisplay => ManualValue.ToString("F2");
    public string ActiveAvatarName { get => activeAvatarName; set => SetProperty(ref activeAvatarName, value); }
    public string ActiveAvatarId { get => activeAvatarId; set => SetProperty(ref activeAvatarId, value); }
    public int DiscoveredParameterCount { get => discoveredParameterCount; set => SetProperty(ref discoveredParameterCount, value); }
    public string OscQueryStatus { get => oscQueryStatus; set => SetProperty(ref oscQueryStatus, value); }
    public string DetectedPupilRoutes { get => detectedPupilRoutes; set => SetProperty(ref detectedPupilRoutes, value); }
    public bool IsVrcxStartupShortcutInstalled => _vrcxStartup.IsInstalled;
    public bool CanAddToVrcxStartup => !IsVrcxStartupShortcutInstalled;
    /// <summary>
    /// A message left by the last add or remove attempt takes priority over the installed-state
    /// text and then stays until replaced.
    /// </summary>
    public string VrcxStartupStatus => vrcxStartupMessage ?? (IsVrcxStartupShortcutInstalled
        ? "Fake Dilation is listed in VRCX auto start. Shortcut: " + _vrcxStartup.ShortcutPath
        : "Adds a Fake Dilation shortcut to " + _vrcxStartup.StartupFolder + ".");
    public ResponsePreset? SelectedResponsePreset
    {
        get => selectedResponsePreset;
        set
        {
            if (SetProperty(ref selectedResponsePreset, value))
                OnPropertyChanged(nameof(HasSelectedResponsePreset));
        }
    }
    public bool HasSelectedResponsePreset => SelectedResponsePreset is not null;
    /// <summary>
    /// Presets are keyed by the discovered avatar id, so only the default target with a connected
    /// snapshot that carries an id qualifies.
    /// </summary>
    public bool HasDetectedPresetAvatar => !UseResonite && !UseChilloutVr && _latestOscQuerySnapshot.Connected && !string.IsNullOrWhiteSpace(_latestOscQuerySnapshot.AvatarId);
    public string ResponsePresetStatus => HasDetectedPresetAvatar
        ? $"Presets for {ActiveAvatarName}"
        : "Connect to VRChat with OSC enabled to save presets for the detected avatar.";
    private bool UsesDirectRoutes => UseResonite || UseChilloutVr;

    /// <summary>
    /// Chosen in order: the UseResonite target, the UseChilloutVr target, a disconnected snapshot,
    /// then whether PupilDilation is missing.
    /// </summary>
    public string AvatarSetupStatusTitle => UseResonite
        ? "Configure the Resonite receiver"
        : UseChilloutVr
            ? "Configure ChilloutVR avatar parameters"
            : !_latestOscQuerySnapshot.Connected
                ? "Waiting for an avatar"
                : MissingAvatarParameters.Count == 0 ? "Avatar is ready" : "Avatar setup needs attention";

    public string AvatarSetupStatusMessage => UseResonite
        ? "In Resonite, add an OSC_Receiver with HandlingUser set to you and Port matching Settings. Connect OSC_Value<float> components at the configured base path plus /PupilDilation (or the enabled diameter routes), then drive your avatar pupil fields. Receiver delivery is not automatically verified."
        : UseChilloutVr
            ? "Enable OSC in ChilloutVR and add float avatar parameters named PupilDilation and any optional diameter outputs you enable. Fake Dilation sends them using ChilloutVR's standard /avatar/parameters routes; delivery is not automatically verified."
            : !_latestOscQuerySnapshot.Connected
                ? "Start VRChat and enable OSC to check the active avatar’s pupil parameters."
                : MissingAvatarParameters.Count == 0
                    ? ActiveAvatarName + " exposes PupilDilation and is ready for Fake Dilation."
                    : $"{ActiveAvatarName} is missing {MissingAvatarParameters.Count} supported parameter{(MissingAvatarParameters.Count == 1 ? "" : "s")}: {string.Join(", ", MissingAvatarParameters)}.";

    /// <summary>
    /// Under either direct target ApplyOscQuerySnapshot stores a disconnected snapshot, so the
    /// severity there is always Informational.
    /// </summary>
    public InfoBarSeverity AvatarSetupSeverity => !_latestOscQuerySnapshot.Connected
        ? InfoBarSeverity.Informational
        : MissingAvatarParameters.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning;

    /// <summary>
    /// PupilDilation uses the required-parameter wording; the three diameter outputs use the
    /// optional wording.
    /// </summary>
    public string PupilDilationSetupStatus => GetParameterSetupStatus("PupilDilation");
    public string PupilDiameterSetupStatus => GetOptionalParameterSetupStatus("PupilDiameter");
    public string PupilDiameterLeftSetupStatus => GetOptionalParameterSetupStatus("PupilDiameterLeft");
    public string PupilDiameterRightSetupStatus => GetOptionalParameterSetupStatus("PupilDiameterRight");
    public Visibility VrChatSetupVisibility => UsesDirectRoutes ? Visibility.Collapsed : Visibility.Visible;

    public string ParameterSetupDescription => UseResonite
        ? "Each enabled output sends one float to the configured base path plus / and the parameter name. Connect these routes to your avatar in Resonite."
        : UseChilloutVr
            ? "Each enabled output sends one float to /avatar/parameters/ plus the parameter name. Add matching float parameters to your ChilloutVR avatar."
            : "PupilDilation is the only parameter required for readiness. A template may provide a direct float route or OSCm binary routes; either format is compatible.";

    public string ManualTestDescription => UseResonite
        ? "Sends the selected pupil value to enabled Resonite routes."
        : UseChilloutVr
            ? "Sends the selected pupil value to enabled ChilloutVR routes."
            : "Sends the selected pupil value and JawOpen 1.0.";

    public string TargetName => UseResonite ? "Resonite" : UseChilloutVr ? "ChilloutVR" : "VRChat";
    /// <summary>
    /// Also false while StartCommand is executing, so the target cannot switch between route
    /// validation and capture start.
    /// </summary>
    public bool CanChangeTarget => !IsRunning && !StartCommand.IsRunning;

    /// <summary>
    /// Derived from the other two flags; setting it false does nothing, and setting it true clears
    /// both flags through SelectTarget.
    /// </summary>
    public bool UseVrChat
    {
        get => !UseResonite && !UseChilloutVr;
        set
        {
            if (value)
                SelectTarget(false, false);
        }
    }

    public Visibility ResoniteSettingsVisibility => UseResonite ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Clearing this only resets the target when it is currently set, so unbinding a radio button
    /// for the other target does not reset it; with UseChilloutVr active, assigning false here
    /// changes nothing.
    /// </summary>
    public bool UseResonite
    {
        get => _settings.UseResonite;
        set
        {
            if (value)
            {
                SelectTarget(true, false);
                return;
            }
            if (_settings.UseResonite)
                SelectTarget(false, false);
        }
    }

    public bool UseChilloutVr
    {
        get => _settings.UseChilloutVr;
        set
        {
            if (value)
            {
                SelectTarget(false, true);
                return;
            }
            if (_settings.UseChilloutVr)
                SelectTarget(false, false);
        }
    }

    /// <summary>
    /// The snapshot is re-applied so DetectedPupilRoutes shows the new base path straight away.
    /// </summary>
    public string ResoniteOscBasePath
    {
        get => _settings.ResoniteOscBasePath;
        set
        {
            SetSetting(_settings.ResoniteOscBasePath, value, v => _settings.ResoniteOscBasePath = v);
            if (UseResonite)
                ApplyOscQuerySnapshot(_oscQuery.Snapshot);
        }
    }

    /// <summary>
    /// The new endpoint reaches the OSC service through the debounce only while running; otherwise
    /// the next Start or Test configures it.
    /// </summary>
    public string OscHost
    {
        get => _settings.OscHost;
        set
        {
            SetSetting(_settings.OscHost, value, v => _settings.OscHost = v);
            OnPropertyChanged(nameof(OscEndpointDisplay));
            ScheduleOscReconfigure();
        }
    }

    public int OscPort
    {
        get => _settings.OscPort;
        set
        {
            SetSetting(_settings.OscPort, value, v => _settings.OscPort = v);
            OnPropertyChanged(nameof(OscEndpointDisplay));
            ScheduleOscReconfigure();
        }
    }

    public string OscEndpointDisplay => $"{OscHost}:{OscPort}";

    public string ParameterPrefix
    {
        get => _settings.ParameterPrefix;
        set => SetSetting(_settings.ParameterPrefix, value, v => _settings.ParameterPrefix = v);
    }

    /// <summary>
    /// Clamped before storing: 20 becomes 50 and 10000 becomes 5000. While running, the capture
    /// service gets the new interval at once.
    /// </summary>
    public int UpdateIntervalMs
    {
        get => _settings.UpdateIntervalMs;
        set
        {
            var interval = Math.Clamp(value, 50, 5000);
            SetSetting(_settings.UpdateIntervalMs, interval, v => _settings.UpdateIntervalMs = v);
            if (IsRunning)
                _capture.SetInterval(interval);
        }
    }

    /// <summary>
    /// OnBrightness passes the current response settings to the processor on every sample, so these
    /// edits take effect on the next frame without a restart.
    /// </summary>
    public double MinBrightness
    {
        get => _settings.MinBrightness;
        set
        {
            SetSetting(_settings.MinBrightness, value, v => _settings.MinBrightness = v);
            OnPropertyChanged(nameof(MinBrightnessDisplay));
        }
    }

    public double MaxBrightness
    {
        get => _settings.MaxBrightness;
        set
        {
            SetSetting(_settings.MaxBrightness, value, v => _settings.MaxBrightness = v);
            OnPropertyChanged(nameof(MaxBrightnessDisplay));
        }
    }

    public double Gamma
    {
        get => _settings.Gamma;
        set
        {
            SetSetting(_settings.Gamma, value, v => _settings.Gamma = v);
            OnPropertyChanged(nameof(GammaDisplay));
        }
    }

    public double Smoothing
    {
        get => _settings.Smoothing;
        set
        {
            SetSetting(_settings.Smoothing, value, v => _settings.Smoothing = v);
            OnPropertyChanged(nameof(SmoothingDisplay));
        }
    }

    public double PupilMax
    {
        get => _settings.PupilMax;
        set
        {
            SetSetting(_settings.PupilMax, value, v => _settings.PupilMax = v);
            OnPropertyChanged(nameof(PupilMaxDisplay));
        }
    }

    public double MaxChangePerSecond
    {
        get => _settings.MaxChangePerSecond;
        set
        {
            SetSetting(_settings.MaxChangePerSecond, value, v => _settings.MaxChangePerSecond = v);
            OnPropertyChanged(nameof(MaxChangePerSecondDisplay));
        }
    }

    public double Deadband
    {
        get => _settings.Deadband;
        set
        {
            SetSetting(_settings.Deadband, value, v => _settings.Deadband = v);
            OnPropertyChanged(nameof(DeadbandDisplay));
        }
    }

    public bool SteppedOutput
    {
        get => _settings.SteppedOutput;
        set => SetSetting(_settings.SteppedOutput, value, v => _settings.SteppedOutput = v);
    }

    public string MinBrightnessDisplay => MinBrightness.ToString("F2");
    public string MaxBrightnessDisplay => MaxBrightness.ToString("F2");
    public string GammaDisplay => Gamma.ToString("F2");
    public string SmoothingDisplay => Smoothing.ToString("F2");
    public string PupilMaxDisplay => PupilMax.ToString("F2");
    public string MaxChangePerSecondDisplay => MaxChangePerSecond.ToString("F2");
    public string DeadbandDisplay => Deadband.ToString("F2");

    public double ChangeThreshold
    {
        get => _settings.ChangeThreshold;
        set => SetSetting(_settings.ChangeThreshold, value, v => _settings.ChangeThreshold = v);
    }

    public bool Invert
    {
        get => _settings.Invert;
        set => SetSetting(_settings.Invert, value, v => _settings.Invert = v);
    }

    public bool MinimizeToTray
    {
        get => _settings.MinimizeToTray;
        set => SetSetting(_settings.MinimizeToTray, value, v => _settings.MinimizeToTray = v);
    }

    public bool KeepAlive
    {
        get => _settings.KeepAlive;
        set => SetSetting(_settings.KeepAlive, value, v => _settings.KeepAlive = v);
    }

    public bool SendDilation
    {
        get => _settings.SendDilation;
        set => SetSetting(_settings.SendDilation, value, v => _settings.SendDilation = v);
    }

    public bool SendDiameter
    {
        get => _settings.SendDiameter;
        set => SetSetting(_settings.SendDiameter, value, v => _settings.SendDiameter = v);
    }

    public bool SendLeft
    {
        get => _settings.SendLeft;
        set => SetSetting(_settings.SendLeft, value, v => _settings.SendLeft = v);
    }

    public bool SendRight
    {
        get => _settings.SendRight;
        set => SetSetting(_settings.SendRight, value, v => _settings.SendRight = v);
    }

    public double LeftOffset
    {
        get => _settings.LeftOffset;
        set => SetSetting(_settings.LeftOffset, value, v => _settings.LeftOffset = v);
    }

    public double RightOffset
    {
        get => _settings.RightOffset;
        set => SetSetting(_settings.RightOffset, value, v => _settings.RightOffset = v);
    }

    /// <summary>
    /// Loads settings first, because every property getter reads _settings. If both direct targets
    /// were stored as true, UseResonite wins.
    /// </summary>
    public MainViewModel(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
        _settings = _settingsService.Load();
        if (_settings.UseResonite && _settings.UseChilloutVr)
            _settings.UseChilloutVr = false;
        // Event handlers are attached before discovery starts, so no snapshot change raised after
        // Start is missed.
        _capture.BrightnessAvailable += OnBrightness;
        _capture.SourceClosed += OnCaptureSourceClosed;
        _capture.DebugFrameAvailable += (_, frame) => DebugFrameAvailable?.Invoke(this, frame);
        _capture.Warning += (_, message) => _dispatcher.TryEnqueue(() => Status = message);
        _oscQuery.SnapshotChanged += OnOscQuerySnapshot;
        _oscQuery.Start(_lifetime.Token);
        // Applies whatever snapshot already exists rather than waiting for the first change event.
        ApplyOscQuerySnapshot(_oscQuery.Snapshot);
        RefreshSources();
        _sourceTimer = dispatcher.CreateTimer();
        _sourceTimer.Interval = TimeSpan.FromSeconds(2);
        // Skipped while running or starting, so the timer never replaces the source being tracked.
        _sourceTimer.Tick += (_, _) =>
        {
            if (!IsRunning && !StartCommand.IsRunning) RefreshSources();
        };
        _sourceTimer.Start();
        // Attached last, so notifications raised during construction do not trigger saves.
        PropertyChanged += SaveOnChange;
    }

    /// <summary>
    /// CallerMemberName supplies the property name. Equal values skip both the write and the
    /// notification, and so skip the save that SaveOnChange would run.
    /// </summary>
    private void SetSetting<T>(T oldValue, T value, Action<T> setter, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(oldValue, value))
            return;

        setter(value);
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Debounces endpoint edits: each call creates a new token source, installs it and cancels the
    /// one it replaced. If three keystrokes arrive within 500 ms, only the last one reaches
    /// Configure.
    /// </summary>
    private void ScheduleOscReconfigure()
    {
        if (!IsRunning)
            return;

        var delay = new CancellationTokenSource();
        Interlocked.Exchange(ref _oscReconfigureDelay, delay)?.Cancel();
        _ = ApplyOscEndpointAfterDelayAsync(delay);
    }

    /// <summary>
    /// Waits on the thread pool, then re-checks on the dispatcher, because Stop or a newer edit may
    /// have happened during the delay. Invalid input is reported in Status instead of thrown, and
    /// the previous destination stays configured.
    /// </summary>
    private async Task ApplyOscEndpointAfterDelayAsync(CancellationTokenSource delay)
    {
        try
        {
            await Task.Delay(500, delay.Token).ConfigureAwait(false);
            _dispatcher.TryEnqueue(() =>
            {
                if (!IsRunning || delay.IsCancellationRequested)
                    return;
                // Uses the same host and port rules as Validate: an IP address or a well-formed
                // host name, and a port from 1 to 65535.
                if (!IPAddress.TryParse(OscHost, out _) && Uri.CheckHostName(OscHost) == UriHostNameType.Unknown
                    || OscPort is < 1 or > 65535)
                {
                    Status = "OSC endpoint is invalid; the previous destination remains active.";
                    return;
                }
                try
                {
                    _osc.Configure(OscHost, OscPort);
                    Status = "OSC destination updated to " + OscEndpointDisplay + ".";
                }
                catch (Exception ex)
                {
                    Status = "Could not update OSC destination: " + ex.Message;
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if it still holds this delay, so a newer pending edit is not
            // dropped.
            Interlocked.CompareExchange(ref _oscReconfigureDelay, null, delay);
            delay.Dispose();
        }
    }

    /// <summary>
    /// Does nothing while running or starting, or when the flags already match. One pass of
    /// notifications refreshes every target-dependent binding and, through SaveOnChange, saves the
    /// choice.
    /// </summary>
    public void SelectTarget(bool useResonite, bool useChilloutVr)
    {
        if (!CanChangeTarget || (_settings.UseResonite == useResonite && _settings.UseChilloutVr == useChilloutVr))
            return;
        _settings.UseResonite = useResonite;
        _settings.UseChilloutVr = useChilloutVr;
        foreach (var name in new[] { nameof(UseVrChat), nameof(UseResonite), nameof(UseChilloutVr), nameof(ResoniteSettingsVisibility), nameof(TargetName), nameof(VrChatSetupVisibility), nameof(ParameterSetupDescription), nameof(ManualTestDescription) })
            OnPropertyChanged(name);
        // Sources are re-enumerated for the new target, and the snapshot is re-applied so a direct
        // target gets its stand-alone status.
        RefreshSources();
        ApplyOscQuerySnapshot(_oscQuery.Snapshot);
        // Cleared so the first value for the new target is not held back by ChangeThreshold
        // against a value sent elsewhere.
        _lastSent = null;
    }

    [RelayCommand]
    private void RefreshSources()
    {
        // Replaces the whole list and selects the first entry, or null when nothing matched the
        // target.
        Sources.Clear();
        foreach (var source in _capture.EnumerateSources(UseResonite, UseChilloutVr))
            Sources.Add(source);
        SelectedSource = Sources.FirstOrDefault();
    }

    /// <summary>
    /// Steps run in order: refresh sources, validate, configure OSC, reset processor state, then
    /// start capture. IsRunning is set only after capture start succeeds, so any exception leaves
    /// it false and its message in Status.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        try
        {
            // StartCommand is now executing, so bindings need to see CanChangeTarget turn false.
            OnPropertyChanged(nameof(CanChangeTarget));
            RefreshSources();
            if (SelectedSource is null)
                throw new InvalidOperationException(TargetName + " window not found. Open " + TargetName + " and try Start tracking again.");
            Validate();
            _osc.Configure(OscHost, OscPort);
            _processor.Reset();
            _lastSent = null;
            await _capture.StartAsync(SelectedSource, UpdateIntervalMs, _lifetime.Token);
            IsRunning = true;
            Status = "Brightness tracking active.";
            StartCommand.NotifyCanExecuteChanged();
            StopCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex) { Status = "Could not start: " + ex.Message; }
        finally { _dispatcher.TryEnqueue(() => OnPropertyChanged(nameof(CanChangeTarget))); }
    }

    private bool CanStart() => !IsRunning;

    /// <summary>
    /// Can run only while IsRunning is true; both commands are re-queried afterwards so Start
    /// becomes available again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private async Task StopAsync()
    {
        await _capture.StopAsync();
        IsRunning = false;
        Status = "Tracking stopped.";
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Forces a send that bypasses ChangeThreshold and keep-alive. It still updates _lastSent and
    /// the send counter, exactly as a tracked sample would.
    /// </summary>
    [RelayCommand]
    private void TestOsc()
    {
        try
        {
            Validate();
            _osc.Configure(OscHost, OscPort);
            SendOutputs((float)ManualValue, true);
            // JawOpen is sent only for the default target.
            if (UseVrChat)
                SendCompatibleParameter("JawOpen", 1);
            Status = UsesDirectRoutes
                ? $"Sent pupil {ManualValue:F2} to {TargetName}."
                : $"Sent pupil {ManualValue:F2} and JawOpen 1.0.";
        }
        catch (Exception ex) { Status = "OSC test failed: " + ex.Message; }
    }

    /// <summary>
    /// Each assignment goes through its property setter, so each one is notified and saved.
    /// Resetting the processor drops its carried-over smoothing state.
    /// </summary>
    [RelayCommand]
    private void ResetResponse()
    {
        MinBrightness = 0.05;
        MaxBrightness = 0.95;
        Gamma = 1;
        Smoothing = 0.35;
        PupilMax = 1;
        MaxChangePerSecond = 0;
        Deadband = 0;
        SteppedOutput = false;
        Invert = false;
        _processor.Reset();
        Status = "Response settings reset.";
    }

    /// <summary>
    /// The first notifications reflect the new installed state; the message assigned afterwards
    /// then overrides the status text. On failure the same message goes to both VrcxStartupStatus
    /// and Status.
    /// </summary>
    [RelayCommand]
    private void AddToVrcxStartup()
    {
        try
        {
            _vrcxStartup.Add();
            OnPropertyChanged(nameof(IsVrcxStartupShortcutInstalled));
            OnPropertyChanged(nameof(CanAddToVrcxStartup));
            OnPropertyChanged(nameof(VrcxStartupStatus));
            vrcxStartupMessage = "Fake Dilation was added to VRCX auto start. Shortcut: " + _vrcxStartup.ShortcutPath;
            OnPropertyChanged(nameof(VrcxStartupStatus));
            Status = "Fake Dilation was added to VRCX auto start.";
        }
        catch (Exception ex)
        {
            vrcxStartupMessage = "Could not add Fake Dilation to VRCX auto start: " + ex.Message;
            OnPropertyChanged(nameof(VrcxStartupStatus));
            Status = vrcxStartupMessage;
        }
    }

    /// <summary>
    /// Mirrors AddToVrcxStartup for removal, including the message that overrides the
    /// installed-state text afterwards.
    /// </summary>
    [RelayCommand]
    private void RemoveFromVrcxStartup()
    {
        try
        {
            _vrcxStartup.Remove();
            OnPropertyChanged(nameof(IsVrcxStartupShortcutInstalled));
            OnPropertyChanged(nameof(CanAddToVrcxStartup));
            OnPropertyChanged(nameof(VrcxStartupStatus));
            vrcxStartupMessage = "Fake Dilation was removed from VRCX auto start.";
            OnPropertyChanged(nameof(VrcxStartupStatus));
            Status = "Fake Dilation was removed from VRCX auto start.";
        }
        catch (Exception ex)
        {
            vrcxStartupMessage = "Could not remove Fake Dilation from VRCX auto start: " + ex.Message;
            OnPropertyChanged(nameof(VrcxStartupStatus));
            Status = vrcxStartupMessage;
        }
    }

    /// <summary>
    /// Upserts by avatar id and case-insensitive name, so saving "Night" after "night" for the same
    /// avatar replaces the older entry. The settings save is started but not awaited.
    /// </summary>
    public void SaveResponsePreset(string name)
    {
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Enter a preset name.");
        if (!HasDetectedPresetAvatar)
            throw new InvalidOperationException("A VRChat avatar must be detected before saving a preset.");
        var preset = new ResponsePreset
        {
            AvatarId = _latestOscQuerySnapshot.AvatarId, AvatarName = ActiveAvatarName, Name = name,
            MinBrightness = MinBrightness, MaxBrightness = MaxBrightness, Gamma = Gamma, Smoothing = Smoothing,
            PupilMax = PupilMax, MaxChangePerSecond = MaxChangePerSecond, Deadband = Deadband,
            SteppedOutput = SteppedOutput, Invert = Invert
        };
        var index = _settings.ResponsePresets.FindIndex(p => p.AvatarId == preset.AvatarId && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _settings.ResponsePresets[index] = preset;
        else _settings.ResponsePresets.Add(preset);
        RefreshResponsePresets();
        OnPropertyChanged(nameof(AvailableResponsePresets));
        _ = _settingsService.SaveAsync(_settings);
        Status = $"Saved response preset “{name}” for {ActiveAvatarName}.";
    }

    /// <summary>
    /// Each field goes through its setter and is saved. The processor is reset so the new curve
    /// starts without old smoothing state.
    /// </summary>
    public void ApplySelectedResponsePreset()
    {
        if (SelectedResponsePreset is not { } preset) return;
        MinBrightness = preset.MinBrightness; MaxBrightness = preset.MaxBrightness; Gamma = preset.Gamma;
        Smoothing = preset.Smoothing; PupilMax = preset.PupilMax; MaxChangePerSecond = preset.MaxChangePerSecond;
        Deadband = preset.Deadband; SteppedOutput = preset.SteppedOutput; Invert = preset.Invert;
        _processor.Reset(); Status = "Applied response preset “" + preset.Name + "”.";
    }

    /// <summary>
    /// Removes the selected instance from the stored list, rebuilds the filtered view and saves
    /// without awaiting.
    /// </summary>
    public void DeleteSelectedResponsePreset()
    {
        if (SelectedResponsePreset is not { } preset) return;
        _settings.ResponsePresets.Remove(preset);
        RefreshResponsePresets(); OnPropertyChanged(nameof(AvailableResponsePresets));
        _ = _settingsService.SaveAsync(_settings); Status = "Deleted response preset “" + preset.Name + "”.";
    }

    /// <summary>
    /// Lists only the presets for the current avatar id, sorted by name ignoring case. It selects
    /// the first one, or null when the list is empty or no avatar is detected.
    /// </summary>
    private void RefreshResponsePresets()
    {
        AvailableResponsePresets.Clear();
        if (HasDetectedPresetAvatar)
            foreach (var preset in _settings.ResponsePresets.Where(p => p.AvatarId == _latestOscQuerySnapshot.AvatarId).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                AvailableResponsePresets.Add(preset);
        SelectedResponsePreset = AvailableResponsePresets.FirstOrDefault();
        OnPropertyChanged(nameof(HasDetectedPresetAvatar)); OnPropertyChanged(nameof(ResponsePresetStatus));
    }

    /// <summary>
    /// Runs on the thread that raised the capture event. Processing happens there, while property
    /// updates, history and sending are queued to the dispatcher. A send failure is reported in
    /// Status and does not stop tracking.
    /// </summary>
    private void OnBrightness(object? sender, float raw)
    {
        var (brightness, pupil) = _processor.Process(raw, MinBrightness, MaxBrightness, Gamma, Smoothing, Invert,
            PupilMax, MaxChangePerSecond, Deadband, SteppedOutput);
        _dispatcher.TryEnqueue(() =>
        {
            LiveBrightness = brightness;
            LivePupil = pupil;
            AddHistory(BrightnessHistory, brightness);
            AddHistory(PupilHistory, pupil);
            try { SendOutputs(pupil, false); }
            catch (Exception ex) { Status = "OSC send failed: " + ex.Message; }
        });
    }

    /// <summary>
    /// Queued to the dispatcher; StopAfterSourceClosedAsync re-checks IsRunning, so it does nothing
    /// if tracking was already stopped by hand.
    /// </summary>
    private void OnCaptureSourceClosed(object? sender, EventArgs e)
    {
        _dispatcher.TryEnqueue(() => _ = StopAfterSourceClosedAsync());
    }

    private async Task StopAfterSourceClosedAsync()
    {
        if (!IsRunning)
            return;
        await _capture.StopAsync();
        IsRunning = false;
        Status = "The tracked window closed. Tracking stopped.";
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    private void OnOscQuerySnapshot(object? sender, OscQuerySnapshot snapshot)
    {
        _dispatcher.TryEnqueue(() => ApplyOscQuerySnapshot(snapshot));
    }

    /// <summary>
    /// For either direct target the incoming snapshot is replaced by a disconnected one. That
    /// empties the preset list and makes the readiness texts use the direct-route wording.
    /// </summary>
    private void ApplyOscQuerySnapshot(OscQuerySnapshot snapshot)
    {
        if (UseResonite)
            snapshot = OscQuerySnapshot.Disconnected("Resonite uses configured OSC routes; receiver status is not discovered.");
        else if (UseChilloutVr)
            snapshot = OscQuerySnapshot.Disconnected(
                "ChilloutVR uses direct OSC avatar routes; receiver status is not discovered.");
        _latestOscQuerySnapshot = snapshot;
        RefreshResponsePresets();
        ActiveAvatarName = UseResonite ? "Resonite OSC receiver" : UseChilloutVr ? "ChilloutVR avatar" : string.IsNullOrWhiteSpace(snapshot.AvatarName)
            ? "Waiting for VRChat"
            : snapshot.AvatarName;
        ActiveAvatarId = string.IsNullOrWhiteSpace(snapshot.AvatarId) ? "No avatar detected" : snapshot.AvatarId;
        DiscoveredParameterCount = snapshot.WritableParameters.Count;
        OscQueryStatus = snapshot.Status;
        // Keeps writable routes containing "Pupil", strips the leading "/avatar/parameters/", and
        // sorts them; at most eight are shown.
        var pupilParameters = snapshot.WritableParameters
            .Where(x => x.Contains("Pupil", StringComparison.OrdinalIgnoreCase))
            .Select(x => x["/avatar/parameters/".Length..])
            .OrderBy(x => x)
            .ToArray();
        DetectedPupilRoutes = UseResonite
            ? ResoniteOscBasePath.Trim().TrimEnd('/') + "/PupilDilation" + Environment.NewLine + "Diameter outputs use the same base path."
            : UseChilloutVr
                ? "/avatar/parameters/PupilDilation" + Environment.NewLine + "Diameter outputs use the same prefix."
            : pupilParameters.Length == 0
            ? "No pupil parameters discovered yet."
            : string.Join(Environment.NewLine, pupilParameters.Take(8).Select(route => "• " + route));
        // These computed texts read _latestOscQuerySnapshot, so they are notified after it
        // changes.
        OnPropertyChanged(nameof(AvatarSetupStatusTitle));
        OnPropertyChanged(nameof(AvatarSetupStatusMessage));
        OnPropertyChanged(nameof(AvatarSetupSeverity));
        OnPropertyChanged(nameof(PupilDilationSetupStatus));
        OnPropertyChanged(nameof(PupilDiameterSetupStatus));
        OnPropertyChanged(nameof(PupilDiameterLeftSetupStatus));
        OnPropertyChanged(nameof(PupilDiameterRightSetupStatus));
    }

    /// <summary>
    /// PupilDilation is the only parameter checked, so the result has either zero items or one.
    /// </summary>
    private IReadOnlyList<string> MissingAvatarParameters => new[] { "PupilDilation" }
        .Where(parameter => !HasCompatibleRoute(_latestOscQuerySnapshot, parameter)).ToArray();

    private string GetParameterSetupStatus(string parameter)
    {
        if (!UsesDirectRoutes)
            return _latestOscQuerySnapshot.Connected
                ? HasCompatibleRoute(_latestOscQuerySnapshot, parameter) ? "Ready" : "Missing"
                : "Waiting for VRChat";
        return "Configured route (unverified)";
    }

    private string GetOptionalParameterSetupStatus(string parameter)
    {
        if (!UsesDirectRoutes)
            return _latestOscQuerySnapshot.Connected
                ? HasCompatibleRoute(_latestOscQuerySnapshot, parameter) ? "Optional · available" : "Optional · not detected"
                : "Optional";
        return "Configured route (unverified)";
    }

    /// <summary>
    /// A parameter counts as present through a plain float route ending in "/v2/" plus the name
    /// outside "/OSCm/Binary/", or through any binary route whose suffix is a power-of-two bit.
    /// </summary>
    private static bool HasCompatibleRoute(OscQuerySnapshot snapshot, string parameter)
    {
        return snapshot.WritableParameters.Any(path =>
            path.EndsWith("/v2/" + parameter, StringComparison.Ordinal)
                && !path.Contains("/OSCm/Binary/", StringComparison.Ordinal)
            || BinaryWeight(path, parameter) > 0);
    }

    /// <summary>
    /// Skips the send when the value moved less than ChangeThreshold since the last send, unless it
    /// is forced or a keep-alive is due. With threshold 0.01, last 0.500 and new 0.505, the sample
    /// is held and counted instead.
    /// </summary>
    private void SendOutputs(float value, bool force)
    {
        var keepAliveDue = KeepAlive && DateTime.UtcNow - _lastSend >=
            TimeSpan.FromSeconds(_settings.KeepAliveSeconds);
        if (!force && !keepAliveDue && _lastSent is { } last && Math.Abs(value - last) < ChangeThreshold)
        {
            if (_holdCount < long.MaxValue) _holdCount++;
            OnPropertyChanged(nameof(HoldCountDisplay));
            return;
        }

        if (SendDilation) SendCompatibleParameter("PupilDilation", value);
        if (SendDiameter) SendCompatibleParameter("PupilDiameter", value);
        // The per-eye offsets are added after processing and clamped. For example, 0.9 with
        // LeftOffset 0.2 sends 1.0 to the left output.
        if (SendLeft) SendCompatibleParameter("PupilDiameterLeft", Math.Clamp(value + (float)LeftOffset, 0, 1));
        if (SendRight) SendCompatibleParameter("PupilDiameterRight", Math.Clamp(value + (float)RightOffset, 0, 1));
        _lastSent = value;
        _lastSend = DateTime.UtcNow; if (_sendCount < long.MaxValue) _sendCount++;
        OnPropertyChanged(nameof(LastSentDisplay)); OnPropertyChanged(nameof(SendProgress));
        OnPropertyChanged(nameof(SendProgressDisplay)); OnPropertyChanged(nameof(SendCountDisplay));
    }

    /// <summary>
    /// Direct targets send one float to a route built from the parameter name. The default target
    /// prefers routes found in the discovery service's current snapshot, and falls back to fixed
    /// routes when it is disconnected or nothing matches.
    /// </summary>
    private void SendCompatibleParameter(string parameter, float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        if (UseResonite)
        {
            _osc.Send(OscRoutes.ResonitePath(ResoniteOscBasePath, parameter), value);
            return;
        }
        if (UseChilloutVr)
        {
            _osc.Send(OscRoutes.ChilloutVrPath(parameter), value);
            return;
        }

        var snapshot = _oscQuery.Snapshot;
        if (snapshot.Connected)
        {
            // Every matching plain float route receives the value.
            var floats = snapshot.WritableParameters
                .Where(p => p.EndsWith("/v2/" + parameter, StringComparison.Ordinal) && !p.Contains("/OSCm/Binary/", StringComparison.Ordinal)).ToArray();
            foreach (var route in floats) _osc.Send(route, value);
            // Binary routes are grouped by path with the bit digits removed, and the group with
            // the most bits wins. For example, ".../v2/PupilDilation8" groups under
            // ".../v2/PupilDilation".
            var binary = snapshot.WritableParameters
                .Select(p => (path: p, bit: BinaryWeight(p, parameter)))
                .Where(x => x.bit > 0)
                .GroupBy(x => x.path[..^x.bit.ToString().Length])
                .OrderByDescending(x => x.Count())
                .FirstOrDefault()?.ToArray() ?? Array.Empty<(string, int)>();
            if (binary.Length > 0)
            {
                // The value is scaled by the sum of the available bits. With bits 1, 2, 4 and 8
                // (sum 15), a value of 0.6 encodes as 9, so bits 1 and 8 are sent true and bits 2
                // and 4 false.
                var encoded = (int)MathF.Round(value * binary.Sum(x => x.bit));
                foreach (var (path, bit) in binary) _osc.Send(path, (encoded & bit) != 0);
            }
            if (floats.Length is not 0 || binary.Length is not 0)
                return;
        }

        // Fallback: always sends the unprefixed float route. With a non-empty prefix it also sends
        // the prefixed float and a three-bit binary form.
        var prefix = (ParameterPrefix ?? "").Trim().Trim('/');
        _osc.Send("/avatar/parameters/v2/" + parameter, value);
        if (prefix.Length is 0)
            return;
        _osc.Send("/avatar/parameters/" + prefix + "/v2/" + parameter, value);
        // Three bits give a scale of 7; a value of 0.3 rounds to 2, so only bit 2 is sent true.
        var encodedBinary = (int)MathF.Round(value * 7);
        foreach (var bit in new[] { 1, 2, 4 })
            _osc.Send($"/avatar/parameters/OSCm/Binary/{prefix}/v2/{parameter}{bit}", (encodedBinary & bit) != 0);
    }

    /// <summary>
    /// Returns the numeric suffix after "/v2/" plus the name when it is a positive power of two,
    /// and 0 otherwise. "…/OSCm/Binary/x/v2/PupilDilation4" gives 4. For PupilDiameter, a route
    /// ending "PupilDiameterLeft1" leaves "Left1", which fails the parse and gives 0.
    /// </summary>
    private static int BinaryWeight(string path, string parameter)
    {
        if (!path.Contains("/OSCm/Binary/", StringComparison.Ordinal)) return 0;
        var index = path.LastIndexOf("/v2/" + parameter, StringComparison.Ordinal);
        return index < 0 || !int.TryParse(path[(index + 4 + parameter.Length)..], out var bit) || bit <= 0 || (bit & (bit - 1)) != 0 ? 0 : bit;
    }

    /// <summary>
    /// Throws on the first problem found. The route builders' results are discarded; they are
    /// called only so that any exception they raise for the configured path surfaces before OSC is
    /// configured.
    /// </summary>
    private void Validate()
    {
        if (!IPAddress.TryParse(OscHost, out _) && Uri.CheckHostName(OscHost) == UriHostNameType.Unknown) throw new ArgumentException("Invalid OSC host.");
        if (OscPort is < 1 or > 65535) throw new ArgumentException("OSC port must be 1–65535.");
        if (UseResonite) OscRoutes.ResonitePath(ResoniteOscBasePath, "PupilDilation");
        if (UseChilloutVr) OscRoutes.ChilloutVrPath("PupilDilation");
        if (MinBrightness >= MaxBrightness) throw new ArgumentException("Minimum brightness must be below maximum.");
    }

    /// <summary>
    /// Keeps the newest 80 values by dropping entries from the front.
    /// </summary>
    private static void AddHistory(ObservableCollection<double> values, double value)
    {
        values.Add(value);
        while (values.Count > 80) values.RemoveAt(0);
    }

    /// <summary>
    /// Runs after every property notification, including live values and counters, and saves the
    /// whole settings object. Any exception from the save is ignored.
    /// </summary>
    private async void SaveOnChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try { await _settingsService.SaveAsync(_settings); } catch { }
    }


    /// <summary>
    /// The flag makes repeated calls return at once. Saving is detached and the lifetime token
    /// cancelled before the services are torn down. Events are detached so no callback reaches this
    /// object during disposal. The OSC client and token source are disposed in the finally block,
    /// even if either asynchronous disposal throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        _sourceTimer.Stop();
        PropertyChanged -= SaveOnChange;
        _lifetime.Cancel();
        Interlocked.Exchange(ref _oscReconfigureDelay, null)?.Cancel();
        _capture.BrightnessAvailable -= OnBrightness;
        _capture.SourceClosed -= OnCaptureSourceClosed;
        _oscQuery.SnapshotChanged -= OnOscQuerySnapshot;
        try
        {
            await Task.WhenAll(_capture.DisposeAsync().AsTask(), _oscQuery.DisposeAsync().AsTask());
        }
        finally
        {
            _osc.Dispose();
            _lifetime.Dispose();
        }
    }
}
