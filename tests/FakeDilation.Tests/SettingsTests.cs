/*
 * Checks settings persistence through the view model: rapid changes end with the last value saved
 * and reloaded by a new view model, loading clamps values or falls back to defaults on broken
 * JSON, and the VRCX startup state follows a shortcut file in the harness's config folder.
 */
using FakeDilation.ViewModels;
using Microsoft.UI.Dispatching;
using Xunit;

namespace FakeDilation.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Settings_AChangeIsSaved_AndANewViewModelLoadsIt()
    {
        await using var harness = new Harness();
        var first = await harness.StartAsync();
        await Ui.Run(() =>
        {
            first.SendLeft = false;
            // As a slider drag gives them: many changes in a row, each saved while the last is
            // still being written.
            for (var step = 40; step >= 0; step--)
            {
                // The loop ends at step 0, leaving Gamma 2.25 and prefix "Eyes".
                first.Gamma = 2.25 + step / 64.0;
                first.ParameterPrefix = "Eyes" + new string('s', step);
            }
        });
        // Quoted "Eyes" matches only the final prefix, so this waits for the last save rather than
        // an earlier one.
        await Harness.WaitUntil(() => File.Exists(harness.SettingsPath) && File.ReadAllText(harness.SettingsPath).Contains("\"Eyes\""));
        await Ui.Run(() => first.DisposeAsync().AsTask());

        // Reads the same settings file, since the harness's folder variables are still set.
        var second = await Ui.Run(() => new MainViewModel(DispatcherQueue.GetForCurrentThread()));
        try
        {
            // OscPort, set by the harness to its listener's port, also comes back from the file.
            Assert.Equal((2.25, false, "Eyes", first.OscPort), (second.Gamma, second.SendLeft, second.ParameterPrefix, second.OscPort));
        }
        finally
        {
            await Ui.Run(() => second.DisposeAsync().AsTask());
        }
    }

    [Fact]
    public async Task SettingsLoad_ClampsEachValue_AndFallsBackToDefaultsOnABrokenFile()
    {
        await using (var harness = new Harness())
        {
            harness.WriteSettings("""
                { "Gamma": 9, "Smoothing": 0, "PupilMax": 1.5, "MaxChangePerSecond": 7, "Deadband": -1,
                  "MinBrightness": 0.8, "MaxBrightness": 0.4, "UseResonite": true, "UseChilloutVr": true }
                """);
            var viewModel = await harness.StartAsync();
            // Gamma 9 is clamped to 4, Smoothing 0 to 0.01, PupilMax 1.5 to 1, MaxChangePerSecond
            // 7 to 2 and Deadband −1 to 0.
            Assert.Equal((4.0, 0.01, 1.0, 2.0, 0.0), (viewModel.Gamma, viewModel.Smoothing, viewModel.PupilMax, viewModel.MaxChangePerSecond, viewModel.Deadband));
            // An inverted brightness range is reset whole, and Resonite wins over ChilloutVR.
            Assert.Equal((0.05, 0.95), (viewModel.MinBrightness, viewModel.MaxBrightness));
            Assert.Equal((true, false), (viewModel.UseResonite, viewModel.UseChilloutVr));
        }

        await using (var harness = new Harness())
        {
            // Truncated JSON keeps nothing, not even Gamma 2; every setting takes its default.
            harness.WriteSettings("""{ "Gamma": 2, """);
            var viewModel = await harness.StartAsync();
            Assert.Equal((1.0, "FT", 250, false), (viewModel.Gamma, viewModel.ParameterPrefix, viewModel.UpdateIntervalMs, viewModel.UseResonite));
        }
    }

    [Fact]
    public async Task VrcxStartup_FollowsTheShortcutFile()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();
        // Under XDG_CONFIG_HOME, which the harness points at its config folder.
        var folder = Path.Combine(harness.Root, "config", "VRCX", "startup");
        Assert.False(viewModel.IsVrcxStartupShortcutInstalled);
        Assert.Equal("Adds a Fake Dilation shortcut to " + folder + ".", viewModel.VrcxStartupStatus);

        Directory.CreateDirectory(folder);
        var shortcut = Path.Combine(folder, "Fake Dilation.lnk");
        // Made outside the view model, yet both properties reflect it without any command being
        // run.
        File.WriteAllText(shortcut, "shortcut");
        Assert.True(viewModel.IsVrcxStartupShortcutInstalled);
        Assert.False(viewModel.CanAddToVrcxStartup);

        await Ui.Run(() => viewModel.RemoveFromVrcxStartupCommand.Execute(null));
        Assert.False(File.Exists(shortcut));
        Assert.Equal(("Fake Dilation was removed from VRCX auto start.", true), (viewModel.Status, viewModel.CanAddToVrcxStartup));
    }
}
