using ImageMagick;
using ImageViewer.Core.Editing.Lossless;

namespace ImageViewer.Core.Tests;

/// <summary>테스트가 쓰는 이미지와 jpegtran. 이미지는 실행할 때마다 같은 픽셀로 만든다.</summary>
internal static class TestImages
{
    /// <summary>
    /// 128×<paramref name="height"/> 그러데이션(오른쪽으로 갈수록 빨강이 짙다)에 PNG 필터로도 줄지 않는 고정된 잡티를 얹는다.
    /// <paramref name="alpha"/>면 왼쪽 절반은 완전히 투명하다.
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

    /// <summary>PATH의 jpegtran. 없으면 그것이 필요한 테스트는 실패한다.</summary>
    public static JpegTranRunner JpegTran()
        => new(Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(d => Path.Combine(d, "jpegtran")).First(File.Exists));
}
