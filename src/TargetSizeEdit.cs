using ImageViewer.Core.Editing.Lossless;
using ImageMagick;

namespace ImageViewer.Core.Editing;

/// <summary>
/// 지정한 용량 이하로 줄인다. 수백 장을 한 번에 맞추려면 기준값을 직접 찾아야 해서 이진 탐색으로 한다.
///
/// PNG는 팔레트 색 수를 줄이며 맞추고, JPEG는 되도록 원본을 손대지 않는 무손실 재배치를 먼저 시도한다.
/// </summary>
public sealed class TargetSizeEdit : IImageEdit
{
    /// <summary>JPG 품질을 이보다 더 낮추지는 않는다.</summary>
    public const int MinJpegQuality = 20;

    /// <summary>PNG 팔레트 색 수의 하한.</summary>
    public const int MinPaletteColors = 16;

    /// <summary>PNG 팔레트 색 수의 상한.</summary>
    public const int MaxPaletteColors = 256;

    /// <summary>
    /// Above this pixel count the colours are never counted, so the palette PNG is not tried. For
    /// example, 6000×5000 = 30,000,000 is still counted.
    /// </summary>
    private const long MaxPixelsForColorCount = 30_000_000;

    private readonly long _targetBytes;
    private readonly bool _stripMetadata;
    private readonly bool _allowJpgFallback;
    private readonly JpegTranRunner? _jpegTran;
    private readonly MagickColor _fallbackBackground;

    public TargetSizeEdit(long targetBytes, bool stripMetadata = false, bool allowJpgFallback = false, string? fallbackBackgroundHex = null, JpegTranRunner? jpegTran = null)
    {
        _targetBytes = targetBytes;
        _stripMetadata = stripMetadata;
        _allowJpgFallback = allowJpgFallback;
        _jpegTran = jpegTran;
        // A null colour means white. The colour is only used where the JPG fallback fills in
        // transparency.
        _fallbackBackground = fallbackBackgroundHex is null
            ? MagickColors.White
            : new MagickColor(fallbackBackgroundHex);
    }

    public string DefaultSuffix => "compressed";

    public string GetOutputExtension(string sourcePath) => Path.GetExtension(sourcePath);

    public EditOutcome Apply(string sourcePath, string outputPath, CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // The choice rests on the source extension alone, not on the file's content.
        var isJpeg = extension is ".jpg" or ".jpeg" or ".jpe" or ".jfif";
        var isPng = extension == ".png";
        if (!isJpeg && !isPng)
        {
            return EditOutcome.Skip("용량 변경은 JPG와 PNG만 지원합니다. 먼저 [형식 변경]으로 바꿔 주세요.");
        }

        var originalSize = new FileInfo(sourcePath).Length;
        // A file exactly at the target counts as already small enough.
        if (originalSize <= _targetBytes)
        {
            return EditOutcome.Skip($"이미 목표보다 작습니다({ByteSizeFormatter.Format(originalSize)}).");
        }
        // This runs after the size check, so small files skip the frame scan. Recompression reads
        // only the first frame, so a multi-frame PNG would lose its other frames.
        if (isPng && CountFrames(sourcePath) > 1)
        {
            return EditOutcome.Skip("움직이는 PNG는 지원하지 않습니다.");
        }

        return isJpeg
            ? CompressJpeg(sourcePath, outputPath, originalSize, cancellationToken)
            : CompressPng(sourcePath, outputPath, originalSize, cancellationToken);
    }

    private EditOutcome CompressJpeg(string source, string output, long original, CancellationToken ct)
    {
        // 무손실 재배치를 먼저 시도한다. 툴이 없거나 실패하면 기존 재압축 경로가 그대로 맡는다.
        var lossless = TryLosslessJpeg(source, output, original, ct);
        if (lossless is not null)
        {
            return lossless;
        }

        using var image = LoadForRecompression(source);
        ct.ThrowIfCancellationRequested();

        var search = SearchJpegQuality(image, ct);
        if (search is null)
        {
            // This is an extra encode made only to report the smallest reachable size in the
            // message.
            var smallest = EncodeJpeg(image, MinJpegQuality).Length;
            return EditOutcome.Skip(
                $"목표 {ByteSizeFormatter.Format(_targetBytes)}에 맞추려면 화질이 너무 낮아져서 건너뛰었습니다" +
                $"(품질 {MinJpegQuality}에서도 {ByteSizeFormatter.Format(smallest)}). 먼저 [크기 변경]으로 줄여 보세요.");
        }

        File.WriteAllBytes(output, search.Value.Bytes);
        var note = search.Value.Quality < 50 ? " — 화질이 많이 낮아졌습니다" : "";
        return EditOutcome.Done($"{Describe(original, search.Value.Bytes.Length)} (품질 {search.Value.Quality}){note}");
    }

    /// <summary>
    /// jpegtran으로 원본 픽셀을 한 비트도 건드리지 않는 것만 시도한다. 성공하면 결과, 어려우면 null이다.
    ///
    /// 목표에 못 미치면 만든 파일을 지우고 null을 돌려 재압축 경로에 맡긴다.
    /// </summary>
    private EditOutcome? TryLosslessJpeg(string source, string output, long original, CancellationToken ct)
    {
        if (_jpegTran is null || !_jpegTran.IsAvailable)
        {
            return null;
        }

        // Without stripping, the orientation tag survives the transform, so the pixels are left as
        // they are.
        var orientation = JpegOp.None;
        if (_stripMetadata)
        {
            // 메타데이터를 지우면 방향 표시도 함께 사라지니, 방향을 미리 픽셀에 반영한다.
            try
            {
                orientation = JpegTransforms.ForExifOrientation(JpegExif.ReadOrientation(source));
            }
            catch (IOException)
            {
                // If the orientation cannot be read, the lossless step is abandoned and
                // recompression takes over.
                return null;
            }
        }

        var result = _jpegTran.Transform(source, output, orientation, ct, true);
        if (result.Status != JpegTransformStatus.Ok)
        {
            return null;
        }

        try
        {
            if (_stripMetadata)
            {
                // Metadata is removed before the size is measured, so the target check sees the
                // stripped file.
                JpegSegments.RemoveMetadata(output);
            }
            var size = new FileInfo(output).Length;
            if (size <= _targetBytes)
            {
                return EditOutcome.Done($"{Describe(original, size)} (화질 손실 없음)");
            }
        }
        catch (IOException)
        {
        }

        // This also runs after a swallowed IOException. If recompression later skips, no oversized
        // file is left at the output path.
        TryDelete(output);
        return null;
    }

    /// <summary>
    /// 부피를 품질의 단조 증가 함수로 보고 이진 탐색한다. 먼저 <c>low</c>를 인코딩해 보고 목표를 넘으면 null이다.
    /// 그 뒤로 <c>low</c>는 항상 통과한 값으로 남는다.
    /// </summary>
    private static (int Quality, byte[] Bytes)? Search(Func<int, byte[]> encode, int low, int high, long target, CancellationToken ct)
    {
        // The lowest value is encoded first. If even that is over the target, nothing in the range
        // can pass.
        var best = encode(low);
        if (best.Length > target)
        {
            return null;
        }
        var bestQuality = low;

        // For JPEG the range 20..100 holds 81 values, so this takes about 7 encodes after the
        // first.
        while (low < high)
        {
            ct.ThrowIfCancellationRequested();
            // With low=20 and high=21, the upper middle is 21. The lower middle would be 20, and
            // low would never move, so the loop would not end.
            var mid = (low + high + 1) / 2;     // 위쪽 중간 — low가 항상 통과하는 값으로 남는다
            var candidate = encode(mid);
            if (candidate.Length <= target)
            {
                best = candidate;
                bestQuality = mid;
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        return (bestQuality, best);
    }

    private (int Quality, byte[] Bytes)? SearchJpegQuality(MagickImage image, CancellationToken ct)
        => Search(q => EncodeJpeg(image, q), MinJpegQuality, 100, _targetBytes, ct);

    /// <summary>
    /// 지정한 품질의 인터레이스 진행형(progressive) JPG로 내보낸다.
    /// </summary>
    private static byte[] EncodeJpeg(IMagickImage<byte> image, int quality)
    {
        // These settings stay on the shared image after the call, so later encodes overwrite them.
        image.Quality = (uint)quality;
        image.Settings.Interlace = Interlace.Plane;
        return image.ToByteArray(MagickFormat.Jpeg);
    }

    private EditOutcome CompressPng(string source, string output, long original, CancellationToken ct)
    {
        using var image = LoadForRecompression(source);
        ct.ThrowIfCancellationRequested();

        // All lossless variants are tried first. Only when none fits is the palette reduced.
        var lossless = SmallestLosslessPng(image, ct);
        if (lossless.Length <= _targetBytes)
        {
            File.WriteAllBytes(output, lossless);
            return EditOutcome.Done($"{Describe(original, lossless.Length)} (화질 손실 없음)");
        }

        // Here the search's Quality slot carries the colour count, from 16 to 256.
        var palette = Search(n => EncodeQuantizedPng(image, n), MinPaletteColors, MaxPaletteColors, _targetBytes, ct);
        if (palette is { } found)
        {
            File.WriteAllBytes(output, found.Bytes);
            return EditOutcome.Done($"{Describe(original, found.Bytes.Length)} (색 {found.Quality}개로 줄임)");
        }

        // 팔레트 색 수를 줄여도 맞추지 못했다. 가장 적은 색 수에서의 크기를 알려 준다.
        var floor = EncodeQuantizedPng(image, MinPaletteColors).Length;
        var reason =
            $"PNG는 목표 {ByteSizeFormatter.Format(_targetBytes)} 이하로 줄일 수 없습니다" +
            $"(색 {MinPaletteColors}개로 줄여도 {ByteSizeFormatter.Format(floor)}).";

        if (!_allowJpgFallback)
        {
            return EditOutcome.Skip(reason + " JPG로 바꾸면 가능할 수 있습니다 — 옵션에서 [JPG로 대신 저장]을 켜 보세요.");
        }
        // The fallback changes this image's alpha. That is harmless, since the image is disposed
        // after this method.
        return FallbackToJpg(image, output, original, ct, reason);
    }

    /// <summary>
    /// PNG로는 못 줄이는 이미지를 JPG로 내보낸다.
    ///
    /// 이미 같은 이미지를 PNG로 넣으려다 실패한 지점에서 시작하니 무손실 단계는 건너뛰고 바로 화질 탐색으로 간다.
    /// 투명 영역이 있으면 JPG는 그걸 표현하지 못하니 배경색으로 채운다.
    /// </summary>
    private EditOutcome FallbackToJpg(MagickImage image, string output, long original, CancellationToken ct, string reason)
    {
        // Captured before the alpha is removed, so the note below still knows there was
        // transparency.
        var hasAlpha = image.HasAlpha;
        if (hasAlpha)
        {
            // The background must be set before Remove, which blends the image over the background
            // colour. Off then drops the channel.
            image.BackgroundColor = _fallbackBackground;
            image.Alpha(AlphaAction.Remove);
            image.Alpha(AlphaAction.Off);
        }

        var search = SearchJpegQuality(image, ct);
        if (search is null)
        {
            var smallest = EncodeJpeg(image, MinJpegQuality).Length;
            return EditOutcome.Skip(
                reason + $" JPG로도 {ByteSizeFormatter.Format(smallest)}까지만 줄일 수 있습니다. 먼저 [크기 변경]으로 줄여 보세요.");
        }

        File.WriteAllBytes(output, search.Value.Bytes);
        var note = hasAlpha ? " 투명한 부분은 배경색으로 채워졌습니다." : "";
        return EditOutcome.Done(
            $"PNG를 JPG로 바꿔 맞췄습니다: {Describe(original, search.Value.Bytes.Length)} (품질 {search.Value.Quality}).{note}",
            ".jpg");
    }

    /// <summary>
    /// PNG만으로 만들 수 있는 가장 작은 결과.
    ///
    /// 화소 수가 상한 이하이고 색이 256개 이하일 때만 팔레트 PNG도 시도한다. 형식마다 필터 0~5를 모두 인코딩해
    /// 가장 작은 것을 고른다.
    /// </summary>
    private static byte[] SmallestLosslessPng(MagickImage image, CancellationToken ct)
    {
        // The cast to long happens before multiplying, so large dimensions cannot overflow. The &&
        // keeps TotalColors from running on images over the limit. Png8 is offered only when it
        // can hold every colour.
        var formats = (long)image.Width * image.Height <= MaxPixelsForColorCount && image.TotalColors <= MaxPaletteColors
            ? new[] { MagickFormat.Png8, MagickFormat.Png }
            : new[] { MagickFormat.Png };

        byte[]? best = null;
        foreach (var format in formats)
        {
            // That makes up to 12 encodes, and only the smallest is kept.
            for (var filter = 0; filter <= 5; filter++)
            {
                ct.ThrowIfCancellationRequested();
                var candidate = EncodePng(image, format, filter);
                if (best is null || candidate.Length < best.Length)
                {
                    best = candidate;
                }
            }
        }

        // Never null: the format list always has at least one entry, and the first candidate is
        // always taken.
        return best!;
    }

    /// <summary>
    /// 원본을 복제해 지정한 색 수로 줄이고(플로이드-스타인버그 디더링) 팔레트 PNG로 인코딩한다.
    /// </summary>
    private static byte[] EncodeQuantizedPng(MagickImage image, int colors)
    {
        // A clone, so quantizing leaves the image intact for the next search step, the floor
        // encode and the JPG fallback.
        using var reduced = image.Clone();
        reduced.Quantize(new QuantizeSettings { Colors = (uint)colors, DitherMethod = DitherMethod.FloydSteinberg });
        return EncodePng(reduced, MagickFormat.Png8, filter: 5);
    }

    private static byte[] EncodePng(IMagickImage<byte> image, MagickFormat format, int filter)
    {
        // These defines persist on the image settings. Each call must set both.
        image.Settings.SetDefine(MagickFormat.Png, "compression-level", "9");
        image.Settings.SetDefine(MagickFormat.Png, "compression-filter", filter.ToString());
        return image.ToByteArray(format);
    }

    /// <summary>
    /// 다시 인코딩하기 전에 방향을 먼저 세운다 — 그대로 두면 저장한 뒤 픽셀은 세워 둔 채 방향 표시만 남아 이중으로 돌아간다.
    /// 첫 프레임만 읽는다.
    /// </summary>
    private MagickImage LoadForRecompression(string path)
    {
        var image = new MagickImage(path, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
        // Orientation is applied to the pixels first, then the tag is reset. Reversing these steps
        // would rotate the image twice.
        image.AutoOrient();
        ExifHelpers.ResetOrientation(image);
        if (_stripMetadata)
        {
            ExifHelpers.StripMetadata(image);
        }
        return image;
    }

    private static string Describe(long before, long after)
        => $"{ByteSizeFormatter.Format(before)} → {ByteSizeFormatter.Format(after)}";

    private static int CountFrames(string path)
    {
        try
        {
            // An empty collection counts as one frame. An unreadable file also counts as one
            // frame, so it is not skipped here.
            return Math.Max(1, MagickImageInfo.ReadCollection(path).Count());
        }
        catch (MagickException)
        {
            return 1;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
