/*
 * Checks what a test send puts on the wire: with no discovery, every output and JawOpen on the
 * fixed v2, FT and binary routes; the Resonite and ChilloutVR route sets with per-eye offsets; and
 * invalid settings refused. Each test compares the "address value" lines the harness's loopback
 * listener receives.
 */
using Xunit;

namespace FakeDilation.Tests;

public class OutputTests
{
    /// <summary>
    /// Character i of bits is the route with weight 1 &lt;&lt; i, so "001" sends weights 1 and 2
    /// False and 4 True.
    /// </summary>
    private static string[] BlindRoutes(string parameter, string value, string bits) =>
    [
        $"/avatar/parameters/v2/{parameter} {value}",
        $"/avatar/parameters/FT/v2/{parameter} {value}",
        .. bits.Select((bit, index) => $"/avatar/parameters/OSCm/Binary/FT/v2/{parameter}{1 << index} {(bit == '1' ? "True" : "False")}")
    ];

    [Fact]
    public async Task TestOsc_WithoutDiscovery_SendsEveryOutputAndJawOpenToTheConfiguredEndpoint()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();

        // Untouched, the manual value gives pupil 0.50, as the status shows.
        await Ui.Run(() => viewModel.TestOscCommand.Execute(null));

        // 0.5 on three bits is round(3.5) = 4; JawOpen 1.0 sets all three.
        string[] expected =
        [
            .. BlindRoutes("PupilDilation", "0.5", "001"),
            .. BlindRoutes("PupilDiameter", "0.5", "001"),
            .. BlindRoutes("PupilDiameterLeft", "0.5", "001"),
            .. BlindRoutes("PupilDiameterRight", "0.5", "001"),
            .. BlindRoutes("JawOpen", "1", "111"),
        ];
        // Compared in order, so sends follow the listed order.
        Assert.Equal(expected, await harness.ReceivedAsync(expected.Length));
        Assert.Equal("Sent pupil 0.50 and JawOpen 1.0.", viewModel.Status);
    }

    [Fact]
    public async Task TestOsc_ResoniteAndChilloutVr_UseTheirOwnRoutes_WithoutJawOpen_AndClampEyeOffsets()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();
        await Ui.Run(() =>
        {
            viewModel.ManualValue = 0.9;
            viewModel.LeftOffset = 0.3;
            // Offsets apply to the per-eye routes only: 0.9 + 0.3 = 1.2 is clamped to 1, and 0.9 −
            // 0.8 = 0.1.
            viewModel.RightOffset = -0.8;
            viewModel.UseResonite = true;
            // The trailing slash is not doubled when a parameter name is appended.
            viewModel.ResoniteOscBasePath = "/Avatar/Eyes/";
            viewModel.TestOscCommand.Execute(null);
        });
        Assert.Equal(
            ["/Avatar/Eyes/PupilDilation 0.9", "/Avatar/Eyes/PupilDiameter 0.9", "/Avatar/Eyes/PupilDiameterLeft 1", "/Avatar/Eyes/PupilDiameterRight 0.1"],
            await harness.ReceivedAsync(4));
        Assert.Equal("Sent pupil 0.90 to Resonite.", viewModel.Status);

        harness.ClearMessages();
        await Ui.Run(() =>
        {
            // ChilloutVR routes sit directly under /avatar/parameters; SendDiameter off drops only
            // the shared PupilDiameter route.
            viewModel.UseChilloutVr = true;
            viewModel.SendDiameter = false;
            viewModel.TestOscCommand.Execute(null);
        });
        Assert.Equal(
            ["/avatar/parameters/PupilDilation 0.9", "/avatar/parameters/PupilDiameterLeft 1", "/avatar/parameters/PupilDiameterRight 0.1"],
            await harness.ReceivedAsync(3));
    }

    [Fact]
    public async Task TestOsc_RefusesInvalidSettings_AndSendsNothing()
    {
        await using var harness = new Harness();
        var viewModel = await harness.StartAsync();
        var port = viewModel.OscPort;

        // Applies one bad setting, runs the test and keeps its status, then restores the valid
        // settings so each case fails only for its own reason.
        async Task<string> TestWith(Action change)
        {
            return await Ui.Run(() =>
            {
                change();
                viewModel.TestOscCommand.Execute(null);
                var status = viewModel.Status;
                viewModel.OscHost = "127.0.0.1";
                viewModel.OscPort = port;
                viewModel.MinBrightness = 0.05;
                viewModel.UseVrChat = true;
                return status;
            });
        }

        Assert.Equal("OSC test failed: Invalid OSC host.", await TestWith(() => viewModel.OscHost = "not a host"));
        Assert.Equal("OSC test failed: OSC port must be 1–65535.", await TestWith(() => viewModel.OscPort = 0));
        Assert.Equal("OSC test failed: Minimum brightness must be below maximum.", await TestWith(() => viewModel.MinBrightness = 0.95));
        Assert.StartsWith("OSC test failed: Resonite OSC base path must start with /",
            await TestWith(() => { viewModel.UseResonite = true; viewModel.ResoniteOscBasePath = "Eyes"; }));
        // Gives any stray packet time to arrive before checking that no refused test sent
        // anything.
        await Task.Delay(300);
        Assert.Empty(harness.Messages);
    }
}
