using System.Buffers.Binary;

namespace ImageViewer.Core.Editing.Lossless;

/// <summary>JPEG를 디코딩하지 않고 EXIF 값을 읽는다.</summary>
public static class JpegExif
{
    private const ushort OrientationTag = 0x0112;

    /// <summary>APP1 "Exif" 구간의 방향 값(1~8). 없으면 1이다. JPEG로 읽을 수 없으면 IOException이다.</summary>
    public static int ReadOrientation(string path)
    {
        var data = File.ReadAllBytes(path);
        foreach (var (marker, start, length) in JpegSegments.Read(data))
        {
            var body = data.AsSpan(start + 4, length - 4);
            if (marker == 0xE1 && body.StartsWith("Exif\0\0"u8))
            {
                return ReadTiffOrientation(body[6..]);
            }
        }
        return 1;
    }

    private static int ReadTiffOrientation(ReadOnlySpan<byte> tiff)
    {
        try
        {
            var little = tiff[0] == (byte)'I';
            var ifd = (int)(little ? BinaryPrimitives.ReadUInt32LittleEndian(tiff[4..]) : BinaryPrimitives.ReadUInt32BigEndian(tiff[4..]));
            int ReadUInt16(ReadOnlySpan<byte> at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(at) : BinaryPrimitives.ReadUInt16BigEndian(at);
            var count = ReadUInt16(tiff[ifd..]);
            for (var i = 0; i < count; i++)
            {
                // Each IFD entry is 12 bytes: tag, type, count, then the value (a SHORT here).
                var entry = tiff.Slice(ifd + 2 + i * 12, 12);
                if (ReadUInt16(entry) == OrientationTag)
                {
                    return ReadUInt16(entry[8..]);
                }
            }
            return 1;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            throw new IOException("EXIF 정보가 손상되었습니다.", ex);
        }
    }
}
