namespace ImageViewer.Core.Editing.Lossless;

/// <summary>JPEG의 마커 구간을 읽고 고친다. 압축된 데이터는 건드리지 않는다.</summary>
public static class JpegSegments
{
    /// <summary>
    /// 메타데이터 구간(APP1의 EXIF와 XMP, APP13의 IPTC, COM)을 빼고 제자리에 다시 쓴다. 나머지 구간과 압축된 데이터는
    /// 바이트 그대로 옮기니 픽셀은 바뀌지 않는다.
    /// </summary>
    public static void RemoveMetadata(string path)
    {
        var data = File.ReadAllBytes(path);
        using var output = new MemoryStream(data.Length);
        output.Write(data, 0, 2);
        var scanStart = 2;
        foreach (var (marker, start, length) in Read(data))
        {
            if (marker is not (0xE1 or 0xED or 0xFE))
            {
                output.Write(data, start, length);
            }
            scanStart = start + length;
        }
        // From the start of scan on: the compressed data and the end marker.
        output.Write(data, scanStart, data.Length - scanStart);
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>SOI 뒤부터 SOS 앞까지의 구간들(마커, 시작 위치, 마커를 포함한 길이). JPEG가 아니거나 구조가 깨졌으면 IOException이다.</summary>
    internal static IEnumerable<(byte Marker, int Start, int Length)> Read(byte[] data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        {
            throw new IOException("JPEG 파일이 아닙니다.");
        }
        var position = 2;
        while (true)
        {
            if (position + 4 > data.Length || data[position] != 0xFF)
            {
                throw new IOException("JPEG 파일의 구조가 손상되었습니다.");
            }
            var marker = data[position + 1];
            if (marker is 0xDA or 0xD9)
            {
                yield break;
            }
            var length = 2 + (data[position + 2] << 8 | data[position + 3]);
            // The length field counts its own two bytes.
            if (length < 4 || position + length > data.Length)
            {
                throw new IOException("JPEG 파일의 구조가 손상되었습니다.");
            }
            yield return (marker, position, length);
            position += length;
        }
    }
}
