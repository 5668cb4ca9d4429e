using ImageMagick;
using ImageViewer.Core.Editing.Lossless;

namespace ImageViewer.Core.Tests;

/// <summary>테스트가 쓰는 이미지와 jpegtran. 이미지는 실행할 때마다 같은 픽셀로 만든다.</summary>
internal static class TestImages
{
    /// <summary>
    /// 128×<paramref name="height"/> gradients (red grows to the right) with a fixed grain that PNG filters can't squeeze
    /// away. With <paramref name="alpha"/> the left half is fully transparent.
    /// </summary>
    public static MagickImage Photo(uint height = 128, bool alpha = false)
    {
        const uint width = 128;
        var channels = alpha ? 4 : 3;
        var pixels = new byte[width * height * channels];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * (int)width + x) * channels;
                var hash = (uint)(x * 374761393 + y * 668265263);
                var grain = (int)((hash ^ hash >> 13) * 1274126177u >> 26);
                pixels[i] = (byte)(x + grain);
                pixels[i + 1] = (byte)(y + grain);
                pixels[i + 2] = (byte)(x * y / 64 + grain);
                if (alpha)
                {
                    pixels[i + 3] = (byte)(x < width / 2 ? 0 : 255);
                }
            }
        }
        return new MagickImage(pixels, new PixelReadSettings(width, height, StorageType.Char, alpha ? PixelMapping.RGBA : PixelMapping.RGB));
    }

    /// <summary>The jpegtran on PATH; a test that needs it fails when it is missing.</summary>
    public static JpegTranRunner JpegTran()
        => new(Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(d => Path.Combine(d, "jpegtran")).First(File.Exists));
}
