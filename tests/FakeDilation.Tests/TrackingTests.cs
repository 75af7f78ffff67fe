/*
 * Runs brightness tracking end to end: the harness writes a grey PNG as the game window, and the
 * view model maps its brightness to a pupil value and sends it to the harness's listener. PupilFor
 * and DilationValues turn grey levels and received lines into expected and actual pupil values,
 * and TrackAsync starts tracking on a harness that each test then owns and disposes.
 */
using System.Globalization;
using Xunit;

namespace FakeDilation.Tests;

public class TrackingTests
{
    /// <summary>
    /// The trailing space ends the address, so the slice after it is just the number.
    /// </summary>
    private const string Dilation = "/avatar/parameters/v2/PupilDilation ";

    /// <summary>
    /// A grey level's pupil with the default response: brightness grey/255 mapped from 0.05..0.95.
    /// </summary>
    private static double PupilFor(byte grey) => 1 - (grey / 255.0 - 0.05) / 0.9;

    private static double[] DilationValues(IEnumerable<string> messages) => messages
        .Where(m => m.StartsWith(Dilation, StringComparison.Ordinal))
        .Select(m => double.Parse(m[Dilation.Length..], CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Settings and window exist before the view model starts, so it loads one and finds the other;
    /// the 50 ms interval keeps the tests short.
    /// </summary>
    private static async Task<Harness> TrackAsync(byte grey, string? settingsJson = null, string target = "VRChat")
    {
        var harness = new Harness();
        if (settingsJson is not null)
            harness.WriteSettings(settingsJson);
        harness.ShowWindow(grey, target);
        var viewModel = await harness.StartAsync();
        await Ui.Run(async () =>
        {
            viewModel.UpdateIntervalMs = 50;
            await viewModel.StartCommand.ExecuteAsync(null);
        });
        // The status is the message, so a failed start reports why.
        Assert.True(viewModel.IsRunning, viewModel.Status);
        return harness;
    }

    [Fact]
    public async Task Tracking_SendsPupilFromTheWindowsBrightness_StopsAndStopsWhenTheWindowCloses()
    {
        await using var harness = await TrackAsync(64);
        var viewModel = harness.ViewModel;
        Assert.Equal("Brightness tracking active.", viewModel.Status);
        // Grey 64 is brightness 0.251, giving 1 − (0.251 − 0.05) / 0.9 ≈ 0.777.
        Assert.Equal(PupilFor(64), DilationValues(await harness.ReceivedAsync(1))[0], 3);
        Assert.Equal(64 / 255.0, viewModel.LiveBrightness, 3);

        // A brighter window gives a smaller pupil.
        harness.ShowWindow(200);
        await Harness.WaitUntil(() => Math.Abs(viewModel.LivePupil - PupilFor(200)) < 0.01);
        // Grey 200 gives about 0.184.
        Assert.True(DilationValues(harness.Messages).Last() < 0.3);
        Assert.NotEmpty(viewModel.PupilHistory);

        await Ui.Run(() => viewModel.StopCommand.ExecuteAsync(null));
        Assert.False(viewModel.IsRunning);
        Assert.Equal("Tracking stopped.", viewModel.Status);

        await Ui.Run(() => viewModel.StartCommand.ExecuteAsync(null));
        Assert.True(viewModel.IsRunning);
        // Deleting the PNG stands for the game window closing while tracking.
        harness.CloseWindow();
        await Harness.WaitUntil(() => !viewModel.IsRunning);
        Assert.Equal("The tracked window closed. Tracking stopped.", viewModel.Status);

        await Ui.Run(() => viewModel.StartCommand.ExecuteAsync(null));
        // With the window gone, a new start fails.
        Assert.Equal("Could not start: VRChat window not found. Open VRChat and try Start tracking again.", viewModel.Status);
    }

    [Fact]
    public async Task ChangeThreshold_HoldsSmallChanges_AndKeepAliveResendsAnUnchangedValue()
    {
        await using (var keepAlive = await TrackAsync(64, """{ "KeepAliveSeconds": 1 }"""))
        {
            // Unchanged grey for 1.6 s with a 1 s keep-alive: the first send plus one resend.
            await Task.Delay(1600);
            Assert.Equal(2, DilationValues(keepAlive.Messages).Length);
            Assert.NotEqual("0", keepAlive.ViewModel.HoldCountDisplay);
        }

        // Keep-alive off, so only a change past the threshold sends again.
        await using var harness = await TrackAsync(64, """{ "KeepAlive": false }""");
        // One grey level moves the pupil by 0.0044, under the 0.005 threshold.
        harness.ShowWindow(65);
        await Task.Delay(1200);
        Assert.Single(DilationValues(harness.Messages));

        // Grey 120 moves the pupil far past the threshold, so a second value follows.
        harness.ShowWindow(120);
        await Harness.WaitUntil(() => DilationValues(harness.Messages).Length > 1);
    }

    [Fact]
    public async Task Tracking_ShowsASendThatFails_InsteadOfReportingTrackingActive()
    {
        // The Resonite target looks for a window of that name.
        await using var harness = await TrackAsync(64, """{ "UseResonite": true }""", "Resonite");
        var viewModel = harness.ViewModel;
        Assert.Equal("Brightness tracking active.", viewModel.Status);

        // A base path edited while tracking, here without its leading slash.
        await Ui.Run(() => viewModel.ResoniteOscBasePath = "FakeDilation");
        harness.ShowWindow(200, "Resonite");
        // The next send fails and its error replaces the tracking-active status.
        await Harness.WaitUntil(() => viewModel.Status.StartsWith("OSC send failed: Resonite OSC base path must start with /", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Target_CannotChangeWhileTracking()
    {
        await using var harness = await TrackAsync(64);
        var viewModel = harness.ViewModel;
        // While tracking the switch is ignored and CanChangeTarget is false.
        await Ui.Run(() => viewModel.SelectTarget(true, false));
        Assert.False(viewModel.CanChangeTarget);
        Assert.Equal("VRChat", viewModel.TargetName);

        await Ui.Run(async () =>
        {
            await viewModel.StopCommand.ExecuteAsync(null);
            // The same call after stopping does switch the target.
            viewModel.SelectTarget(true, false);
        });
        Assert.Equal("Resonite", viewModel.TargetName);
    }

    [Fact]
    public async Task Response_SettingsChangeThePupil_AndResetRestoresTheDefaults()
    {
        await using var harness = await TrackAsync(64);
        var viewModel = harness.ViewModel;
        await Harness.WaitUntil(() => Math.Abs(viewModel.LivePupil - PupilFor(64)) < 0.001);

        await Ui.Run(() => { viewModel.Invert = true; viewModel.Gamma = 2; });
        // Inverted, grey 64 normalizes to 1 − 0.777 ≈ 0.223; Gamma 2 squares it to about 0.050.
        var normalized = 1 - PupilFor(64);
        await Harness.WaitUntil(() => Math.Abs(viewModel.LivePupil - normalized * normalized) < 0.001);

        await Ui.Run(() =>
        {
            viewModel.PupilMax = 0.5;
            viewModel.Deadband = 0.2;
            viewModel.Smoothing = 0.9;
            // Reset also undoes the changes just made, to the defaults asserted below.
            viewModel.ResetResponseCommand.Execute(null);
        });
        Assert.Equal(
            (0.05, 0.95, 1.0, 0.35, 1.0, 0.0, 0.0, false, false),
            (viewModel.MinBrightness, viewModel.MaxBrightness, viewModel.Gamma, viewModel.Smoothing, viewModel.PupilMax,
                viewModel.MaxChangePerSecond, viewModel.Deadband, viewModel.SteppedOutput, viewModel.Invert));
        Assert.Equal("Response settings reset.", viewModel.Status);
        // With the defaults back, the pupil returns to its value for grey 64.
        await Harness.WaitUntil(() => Math.Abs(viewModel.LivePupil - PupilFor(64)) < 0.001);
    }
}
