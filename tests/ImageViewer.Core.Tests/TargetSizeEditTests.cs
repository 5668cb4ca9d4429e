/*
 * Tests TargetSizeEdit.Apply for each route it takes to reach a byte limit. For JPEG it tries a
 * lossless jpegtran rewrite, then a search for the highest quality that fits. For PNG it tries
 * lossless recompression, then palette reduction, then an optional JPG fallback. It also covers
 * refusals for other formats, files already small enough and animated images, and the tests check
 * that a skip leaves no output file. Outcome messages are checked by their Korean wording.
 */
using System.Text.RegularExpressions;
using ImageMagick;
using ImageViewer.Core.Editing;
using ImageViewer.Core.Editing.Lossless;

namespace ImageViewer.Core.Tests;

public sealed class TargetSizeEditTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes under the test's temporary folder and returns the path.
    /// </summary>
    private string Save(MagickImage image, string name, MagickFormat format)
    {
        var path = Path.Combine(_folder, name);
        image.Write(path, format);
        return path;
    }

    private string SaveJpeg(MagickImage image, string name = "photo.jpg")
    {
        // Quality 95 makes a large file, so lower-quality targets have room below it.
        image.Quality = 95;
        // Standard Huffman tables, as many cameras write: room for jpegtran's lossless rewrite.
        image.Settings.SetDefine(MagickFormat.Jpeg, "optimize-coding", "false");
        return Save(image, name, MagickFormat.Jpeg);
    }

    /// <summary>
    /// The default output path has no extension; Apply writes there whatever format it chooses.
    /// </summary>
    private string Output(string name = "out") => Path.Combine(_folder, name);

    private static long Size(string path) => new FileInfo(path).Length;

    [Fact]
    public void JpegTranShrinksJpegWithoutTouchingPixels()
    {
        using var photo = TestImages.Photo();
        var source = SaveJpeg(photo);

        // A target one byte under the source means any saving at all fits, so the lossless route
        // should be enough.
        var outcome = new TargetSizeEdit(Size(source) - 1, jpegTran: TestImages.JpegTran()).Apply(source, Output(), default);

        Assert.True(outcome.IsDone, outcome.Message);
        Assert.EndsWith("(화질 손실 없음)", outcome.Message);
        using var before = new MagickImage(source);
        using var after = new MagickImage(Output());
        Assert.Equal(0, before.Compare(after, ErrorMetric.Absolute));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void JpegSearchesHighestQualityWhenJpegTranIsAbsentOrNotEnough(bool jpegTranThere)
    {
        using var photo = TestImages.Photo();
        var source = SaveJpeg(photo);
        // When absent, the runner points at a path in the empty temporary folder that never
        // exists, so running it cannot succeed.
        var jpegTran = jpegTranThere ? TestImages.JpegTran() : new JpegTranRunner(Path.Combine(_folder, "jpegtran"));

        // 8000 bytes is set low enough that the lossless rewrite alone is not expected to reach
        // it.
        var outcome = new TargetSizeEdit(8000, jpegTran: jpegTran).Apply(source, Output(), default);

        Assert.True(outcome.IsDone, outcome.Message);
        Assert.True(Size(Output()) <= 8000);
        // One step higher must not fit, or the search stopped too low.
        var quality = int.Parse(Regex.Match(outcome.Message, @"\(품질 (\d+)\)").Groups[1].Value);
        // Re-encodes the source one quality step higher with plane interlacing, the settings this
        // test assumes the search uses; for example, if the message reports 57, quality 58 must
        // exceed 8000 bytes.
        using var image = new MagickImage(source) { Quality = (uint)quality + 1 };
        image.Settings.Interlace = Interlace.Plane;
        Assert.True(image.ToByteArray(MagickFormat.Jpeg).Length > 8000);
    }

    [Fact]
    public void JpegSkipsWhenEvenLowestQualityIsTooBig()
    {
        using var photo = TestImages.Photo();
        var source = SaveJpeg(photo);

        // 1000 bytes is below what the lowest searched quality, 20, produces, so the edit skips.
        var outcome = new TargetSizeEdit(1000, jpegTran: TestImages.JpegTran()).Apply(source, Output(), default);

        Assert.False(outcome.IsDone);
        Assert.Contains("품질 20에서도", outcome.Message);
        Assert.False(File.Exists(Output()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StripMetadataTurnsPixelsUprightAndDropsExif(bool jpegTranThere)
    {
        // Height 64 gives a source 128 wide; with orientation 6 applied, the stored result must be
        // 64 by 128.
        using var photo = TestImages.Photo(height: 64);
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Orientation, (ushort)6);
        photo.SetProfile(exif);
        photo.Orientation = Orientation.RightTop;
        var source = SaveJpeg(photo);
        var jpegTran = jpegTranThere ? TestImages.JpegTran() : null;

        var outcome = new TargetSizeEdit(Size(source) - 1, stripMetadata: true, jpegTran: jpegTran).Apply(source, Output(), default);

        Assert.True(outcome.IsDone, outcome.Message);
        // Only the jpegtran route is lossless; without it, the edit re-encodes and the message
        // lacks the no-loss marker.
        Assert.Equal(jpegTranThere, outcome.Message.EndsWith("(화질 손실 없음)"));
        using var after = new MagickImage(Output());
        Assert.Null(after.GetExifProfile());
        Assert.Equal((64u, 128u), (after.Width, after.Height));
        // Turned clockwise: the source's left edge (little red) is now at the top.
        using var pixels = after.GetPixels();
        Assert.True(pixels.GetPixel(32, 0)[0] < pixels.GetPixel(32, 127)[0]);
    }

    [Fact]
    public void PngFitsLosslessly()
    {
        using var photo = TestImages.Photo();
        // Compression level 0 stores the PNG nearly uncompressed, so 90 percent of its size is
        // reachable by recompressing without changing pixels.
        photo.Settings.SetDefine(MagickFormat.Png, "compression-level", "0");
        var source = Save(photo, "photo.png", MagickFormat.Png);

        var outcome = new TargetSizeEdit(Size(source) * 9 / 10).Apply(source, Output(), default);

        Assert.True(outcome.IsDone, outcome.Message);
        Assert.EndsWith("(화질 손실 없음)", outcome.Message);
        using var after = new MagickImage(Output());
        // Compared with the in-memory photo, proving the PNG route lost nothing.
        Assert.Equal(0, photo.Compare(after, ErrorMetric.Absolute));
    }

    [Fact]
    public void PngReducesPaletteWhenLosslessIsTooBig()
    {
        using var photo = TestImages.Photo();
        var source = Save(photo, "photo.png", MagickFormat.Png);

        // A normally compressed PNG cannot shrink to 10,000 bytes losslessly, so the edit must
        // reduce the colour count, which the message reports.
        var outcome = new TargetSizeEdit(10_000).Apply(source, Output(), default);

        Assert.True(outcome.IsDone, outcome.Message);
        Assert.Matches(@"\(색 \d+개로 줄임\)$", outcome.Message);
        Assert.True(Size(Output()) <= 10_000);
    }

    [Fact]
    public void PngThatCannotFitSkipsWithFallbackHint()
    {
        using var photo = TestImages.Photo();
        var source = Save(photo, "photo.png", MagickFormat.Png);

        // 3000 bytes is out of reach even with a reduced palette, and without the fallback flag
        // the edit skips with a hint naming the fallback option.
        var outcome = new TargetSizeEdit(3000).Apply(source, Output(), default);

        Assert.False(outcome.IsDone);
        Assert.Contains("[JPG로 대신 저장]", outcome.Message);
        Assert.False(File.Exists(Output()));
    }

    [Fact]
    public void PngFallsBackToJpgFillingTransparency()
    {
        using var photo = TestImages.Photo(alpha: true);
        var source = Save(photo, "photo.png", MagickFormat.Png);

        // With the fallback allowed, transparent areas are filled with the given green before the
        // image is saved as JPEG.
        var outcome = new TargetSizeEdit(3000, allowJpgFallback: true, fallbackBackgroundHex: "#00FF00").Apply(source, Output(), default);

        Assert.True(outcome.IsDone, outcome.Message);
        // OutputExtension tells the caller to rename; the file at the extensionless output path is
        // still JPEG data.
        Assert.Equal(".jpg", outcome.OutputExtension);
        using var after = new MagickImage(Output());
        Assert.Equal(MagickFormat.Jpeg, after.Format);
        // The sampled pixel must come out near pure green, the background given above.
        var pixel = after.GetPixels().GetPixel(16, 64).ToColor()!;
        Assert.True(pixel.G > 200 && pixel.R < 50 && pixel.B < 50, pixel.ToString());
    }

    [Fact]
    public void RefusesOtherFormatsSmallFilesAndAnimatedPng()
    {
        using var photo = TestImages.Photo();
        var gif = Save(photo, "photo.gif", MagickFormat.Gif);
        var png = Save(photo, "photo.png", MagickFormat.Png);
        // ImageMagick reads the frames of MNG, the PNG family's animation format.
        using var frames = new MagickImageCollection { photo.Clone(), photo.Clone() };
        var animated = Path.Combine(_folder, "animated.png");
        frames.Write(animated, MagickFormat.Mng);

        Assert.Contains("JPG와 PNG만", new TargetSizeEdit(1000).Apply(gif, Output(), default).Message);
        // A target equal to the file's own size counts as already small enough.
        Assert.Contains("이미 목표보다 작습니다", new TargetSizeEdit(Size(png)).Apply(png, Output(), default).Message);
        // An MNG stream written under a .png name must be refused as an animated PNG.
        Assert.Equal("움직이는 PNG는 지원하지 않습니다.", new TargetSizeEdit(1000).Apply(animated, Output(), default).Message);
        Assert.False(File.Exists(Output()));
    }
}
