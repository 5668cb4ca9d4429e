/*
 * Tests JpegExif and JpegSegments on JPEG files built by splicing a hand-written APP1 segment into
 * an encoded test photo. They check that the orientation is read in both byte orders and that a
 * non-JPEG is refused with IOException. They also check that stripping metadata removes the
 * orientation and comment while leaving pixels identical.
 */
using ImageMagick;
using ImageViewer.Core.Editing.Lossless;

namespace ImageViewer.Core.Tests;

public sealed class LosslessTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temporary folder, and
    /// Dispose removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Inserts the given bytes right after the first two bytes, the JPEG start-of-image marker, so
    /// the segment precedes everything the encoder wrote; with no bytes, the file carries only the
    /// comment.
    /// </summary>
    private string Jpeg(params byte[] app1)
    {
        using var photo = TestImages.Photo();
        // Gives RemoveMetadataKeepsPixels a comment to check for removal.
        photo.Comment = "메모";
        var jpeg = photo.ToByteArray(MagickFormat.Jpeg);
        var path = Path.Combine(_folder, "photo.jpg");
        File.WriteAllBytes(path, [.. jpeg[..2], .. app1, .. jpeg[2..]]);
        return path;
    }

    /// <summary>IFD 항목이 방향 6 하나뿐인 APP1 "Exif" 구간.</summary>
    private static byte[] ExifOrientation6(bool littleEndian)
    {
        byte[] motorola = [0xFF, 0xE1, 0, 34, .. "Exif\0\0"u8, .. "MM\0*"u8, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        byte[] intel = [0xFF, 0xE1, 0, 34, .. "Exif\0\0"u8, .. "II*\0"u8, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0];
        return littleEndian ? intel : motorola;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReadsOrientationInEitherByteOrder(bool littleEndian)
    {
        Assert.Equal(6, JpegExif.ReadOrientation(Jpeg(ExifOrientation6(littleEndian))));
        // A JPEG without any Exif segment reads as orientation 1.
        Assert.Equal(1, JpegExif.ReadOrientation(Jpeg()));
    }

    [Fact]
    public void ReadOrientationOfNonJpegThrowsIOException()
    {
        var path = Path.Combine(_folder, "photo.png");
        using var photo = TestImages.Photo();
        photo.Write(path, MagickFormat.Png);

        // A PNG must raise IOException specifically, not some other exception.
        Assert.Throws<IOException>(() => JpegExif.ReadOrientation(path));
    }

    [Fact]
    public void RemoveMetadataKeepsPixels()
    {
        var path = Jpeg(ExifOrientation6(littleEndian: false));
        // Decoded before stripping, so the comparison after it checks pixel data, not just file
        // bytes.
        using var before = new MagickImage(path);

        JpegSegments.RemoveMetadata(path);

        Assert.Equal(1, JpegExif.ReadOrientation(path));
        using var after = new MagickImage(path);
        Assert.Null(after.Comment);
        // An absolute-error distance of 0 means every pixel matches.
        Assert.Equal(0, before.Compare(after, ErrorMetric.Absolute));
    }
}
