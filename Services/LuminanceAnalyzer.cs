/*
 * Averages luminance over every pixel of a BGRA buffer with padded rows, giving a value from 0 to
 * 1.
 */
namespace FakeDilation.Services;

public static class LuminanceAnalyzer
{
    public static float CalculateBgra(ReadOnlySpan<byte> pixels, int width, int height, int rowPitch)
    {
        // BT.709 relative luminance approximation on BGRA data.
        if (width <= 0 || height <= 0 || rowPitch < width * 4 || pixels.Length < rowPitch * height)
            throw new ArgumentException("Invalid BGRA pixel buffer.");
        // The checks above ensure every row slice fits inside the buffer.
        double total = 0;
        for (var y = 0; y < height; y++)
        {
            // Each row starts at y × rowPitch, and the slice drops any padding past width × 4
            // bytes.
            var row = pixels.Slice(y * rowPitch, width * 4);
            for (var x = 0; x < width; x++)
            {
                var o = x * 4;
                total += 0.2126 * row[o + 2] + 0.7152 * row[o + 1] + 0.0722 * row[o + 0];
            }
        }
        return (float)(total / (width * height * 255d));
    }
}
