using BrariNia.Services;

namespace BrariNia.Tests;

public class VirtualCameraTests
{
    [Fact]
    public void OutputSendsFramesBottomUpToTheCameraLibrary()
    {
        // The stand-in camera library keeps the last frame it was sent as a BMP, whose rows also run bottom-up.
        string image = Path.Combine(Path.GetTempPath(), "draderex_virtual_camera.bmp");
        File.Delete(image);
        // This is an 8×4 BGR24 frame with 24 bytes per row. Only the top row is white.
        byte[] frame = new byte[8 * 4 * 3];
        frame.AsSpan(0, 8 * 3).Fill(255);
        using (var output = new VirtualCameraOutputService())
        {
            output.Start(8, 4);
            // Submission may be refused until output is ready, so it is retried for up to a
            // second.
            Assert.True(SpinWait.SpinUntil(() => output.TrySubmitBgr24(frame), 1000));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(image), 10000));
        }

        byte[] expected = new byte[frame.Length];
        // After the bottom-up flip the white row comes last, starting at 3 rows × 24 = 72 bytes.
        expected.AsSpan(3 * 8 * 3).Fill(255);
        // This skips the 54-byte BMP headers. A 24-byte row is already a multiple of 4, so rows
        // carry no padding.
        Assert.Equal(expected, File.ReadAllBytes(image)[54..]);
    }
}
