using Microsoft.UI.Xaml.Controls;
using Xunit;

namespace FakeDilation.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Status text shortens this id to its first 12 and last 4 characters.
    /// </summary>
    private const string AvatarId = "avtr_5c1f2e3a-8b4d-4f6e-9a7c-0d1e2f3a4b5c";

    [Fact]
    public async Task Discovery_FindsTheAvatar_WithItsNameAndWritableParameters_AndReconnectsWhenAPollFails()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();
        Assert.Equal("Waiting for an avatar", viewModel.AvatarSetupStatusTitle);

        // Returns only once ActiveAvatarId equals this id, so the checks below read settled
        // results; Blink is writable but is not a pupil route.
        await harness.StartVrChatAsync(AvatarId, "Night Owl",
            "/avatar/parameters/v2/PupilDilation", "/avatar/parameters/v2/PupilDiameterLeft", "/avatar/parameters/Blink");

        Assert.Equal("Night Owl", viewModel.ActiveAvatarName);
        // The three paths passed; the tree's read-only ReadOnly node and /avatar/change are not
        // counted.
        Assert.Equal(3, viewModel.DiscoveredParameterCount);
        Assert.Equal("Night Owl · avtr_5c1f2e3…4b5c · 3 writable parameters", viewModel.OscQueryStatus);
        // Pupil routes only, without the /avatar/parameters/ prefix and in ordinal order, where
        // 'a' sorts before 'i'.
        Assert.Equal("• v2/PupilDiameterLeft" + Environment.NewLine + "• v2/PupilDilation", viewModel.DetectedPupilRoutes);
        Assert.Equal(("Avatar is ready", InfoBarSeverity.Success), (viewModel.AvatarSetupStatusTitle, viewModel.AvatarSetupSeverity));
        Assert.Equal(("Ready", "Optional · not detected", "Optional · available"),
            (viewModel.PupilDilationSetupStatus, viewModel.PupilDiameterSetupStatus, viewModel.PupilDiameterLeftSetupStatus));

        await harness.StopVrChatAsync();
        await Harness.WaitUntil(() => viewModel.OscQueryStatus.StartsWith("OSCQuery reconnecting: ", StringComparison.Ordinal));
        // A failed poll resets the avatar fields to their no-avatar values.
        Assert.Equal(("Waiting for VRChat", "No avatar detected", 0), (viewModel.ActiveAvatarName, viewModel.ActiveAvatarId, viewModel.DiscoveredParameterCount));
    }

    [Fact]
    public async Task TestOsc_WithDiscovery_SendsToDiscoveredRoutes_AndEncodesTheLargestBinaryGroup()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();
        // Two binary groups for PupilDiameter, Small and Large; only the larger one is sent to.
        await harness.StartVrChatAsync(AvatarId, "Night Owl",
            "/avatar/parameters/v2/PupilDilation",
            "/avatar/parameters/OSCm/Binary/Small/v2/PupilDiameter1",
            "/avatar/parameters/OSCm/Binary/Small/v2/PupilDiameter2",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter1",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter2",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter3",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter4",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter8");
        await Ui.Run(() =>
        {
            viewModel.ManualValue = 0.6;
            // Per-eye sends are off, so no left or right messages join the expected list.
            viewModel.SendLeft = false;
            viewModel.SendRight = false;
            viewModel.TestOscCommand.Execute(null);
        });
        // Binary routes alone make a parameter available.
        Assert.Equal("Optional · available", viewModel.PupilDiameterSetupStatus);

        // 0.6 of the largest group's 15 steps is 9 = 8 + 1; the suffix 3 is not a bit weight.
        string[] expected =
        [
            "/avatar/parameters/v2/PupilDilation 0.6",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter1 True",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter2 False",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter4 False",
            "/avatar/parameters/OSCm/Binary/Large/v2/PupilDiameter8 True",
            "/avatar/parameters/v2/JawOpen 1",
            "/avatar/parameters/FT/v2/JawOpen 1",
            "/avatar/parameters/OSCm/Binary/FT/v2/JawOpen1 True",
            "/avatar/parameters/OSCm/Binary/FT/v2/JawOpen2 True",
            "/avatar/parameters/OSCm/Binary/FT/v2/JawOpen4 True",
        ];
        // Sorted on both sides because send order is not compared; JawOpen still goes to its fixed
        // routes though the tree has none for it.
        Assert.Equal(expected.Order(), (await harness.ReceivedAsync(expected.Length)).Order());
    }

    [Fact]
    public async Task Presets_AreSavedAppliedAndDeletedForTheDetectedAvatar()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();
        // Presets belong to an avatar, so saving before one is detected throws.
        Assert.Throws<InvalidOperationException>(() => viewModel.SaveResponsePreset("Night"));
        await harness.StartVrChatAsync(AvatarId, "Night Owl", "/avatar/parameters/v2/PupilDilation");

        await Ui.Run(() =>
        {
            Assert.Equal("Presets for Night Owl", viewModel.ResponsePresetStatus);
            viewModel.Gamma = 2.5;
            viewModel.Invert = true;
            // Names are trimmed and compared without case, so the NIGHT save below replaces this
            // one, keeping its casing and Gamma 3.
            viewModel.SaveResponsePreset("  Night ");
            viewModel.Gamma = 3;
            viewModel.SaveResponsePreset("NIGHT");
            viewModel.Gamma = 1;
            viewModel.Invert = false;
        });
        var preset = Assert.Single(viewModel.AvailableResponsePresets);
        Assert.Equal(("NIGHT", AvatarId, "Night Owl"), (preset.Name, preset.AvatarId, preset.AvatarName));
        // The preset last saved becomes the selection that Apply and Delete act on.
        Assert.Same(preset, viewModel.SelectedResponsePreset);

        await Ui.Run(viewModel.ApplySelectedResponsePreset);
        Assert.Equal((3.0, true), (viewModel.Gamma, viewModel.Invert));
        Assert.Equal("Applied response preset “NIGHT”.", viewModel.Status);
        // The file is written after the UI call returns, so the test polls it.
        await Harness.WaitUntil(() => File.ReadAllText(harness.SettingsPath).Contains("\"NIGHT\""));

        await Ui.Run(viewModel.DeleteSelectedResponsePreset);
        Assert.Empty(viewModel.AvailableResponsePresets);
        Assert.False(viewModel.HasSelectedResponsePreset);
        await Harness.WaitUntil(() => !File.ReadAllText(harness.SettingsPath).Contains("\"NIGHT\""));
    }
}
