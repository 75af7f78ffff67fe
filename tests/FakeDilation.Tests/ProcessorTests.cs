using FakeDilation.Services;
using Xunit;

namespace FakeDilation.Tests;

public class ProcessorTests
{
    private static float Pupil(double brightness, double pupilMax = 1, double deadband = 0, bool stepped = false) =>
        new DilationProcessor().Process(brightness, 0, 1, 1, 0, false, pupilMax, 0, deadband, stepped).Pupil;

    [Fact]
    public void Processor_AppliesDeadbandPupilMaxStepsAndRateLimit()
    {
        // Deadband 0.1 snaps 0.45..0.55 to 0.5 and leaves 0.7 alone.
        Assert.Equal(0.5f, Pupil(0.45, deadband: 0.1));
        Assert.Equal(0.7f, Pupil(0.3, deadband: 0.1), 5);
        // Pupil max caps the value, and stepped output keeps to fifteenths under the cap.
        Assert.Equal(0.6f, Pupil(0.1, pupilMax: 0.6), 5);
        Assert.Equal(10 / 15f, Pupil(0.32, stepped: true), 5);
        Assert.Equal(0.6f, Pupil(0.32, pupilMax: 0.6, stepped: true), 5);

        // At 1 per second the pupil moves no further than the time since the last value allows.
        var processor = new DilationProcessor();
        Assert.Equal(0f, processor.Process(1, 0, 1, 1, 0, false, 1, 1).Pupil);
        Thread.Sleep(200);
        var limited = processor.Process(0, 0, 1, 1, 0, false, 1, 1).Pupil;
        Assert.InRange(limited, 0.15f, 0.5f);
        processor.Reset();
        Assert.Equal(1f, processor.Process(0, 0, 1, 1, 0, false, 1, 1).Pupil);
    }
}
