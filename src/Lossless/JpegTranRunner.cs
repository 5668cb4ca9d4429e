using System.Diagnostics;

namespace ImageViewer.Core.Editing.Lossless;

/// <summary>jpegtran 프로그램으로 JPEG를 다시 디코딩하지 않고 돌리거나 다시 배치한다.</summary>
public sealed class JpegTranRunner
{
    private readonly string _toolPath;

    public JpegTranRunner(string toolPath)
    {
        _toolPath = toolPath;
    }

    public bool IsAvailable => File.Exists(_toolPath);

    /// <summary>
    /// 메타데이터를 모두 옮기고 <paramref name="op"/>를 적용한다. 가장자리를 잘라야만 되는 변환은 실패로 본다(-perfect).
    /// <paramref name="optimize"/>면 가장 작은 무손실 결과(최적화 허프만 표, 진행형)를 만든다. 실패하면 결과 파일을 남기지 않는다.
    /// </summary>
    public JpegTransformResult Transform(string sourcePath, string outputPath, JpegOp op, CancellationToken ct, bool optimize = false)
    {
        string[] flags = op switch
        {
            JpegOp.FlipHorizontal => ["-flip", "horizontal"],
            JpegOp.Rotate180 => ["-rotate", "180"],
            JpegOp.FlipVertical => ["-flip", "vertical"],
            JpegOp.Transpose => ["-transpose"],
            JpegOp.Rotate90 => ["-rotate", "90"],
            JpegOp.Transverse => ["-transverse"],
            JpegOp.Rotate270 => ["-rotate", "270"],
            _ => [],
        };
        List<string> arguments = ["-copy", "all", .. flags, "-perfect"];
        if (optimize)
        {
            arguments.AddRange(["-optimize", "-progressive"]);
        }
        arguments.AddRange(["-outfile", outputPath, sourcePath]);

        using var process = Process.Start(new ProcessStartInfo(_toolPath, arguments) { RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            process.WaitForExitAsync(ct).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            File.Delete(outputPath);
            throw;
        }

        if (process.ExitCode == 0)
        {
            return new JpegTransformResult(JpegTransformStatus.Ok, null);
        }
        File.Delete(outputPath);
        return new JpegTransformResult(JpegTransformStatus.Failed, error.GetAwaiter().GetResult().Trim());
    }
}

public enum JpegTransformStatus
{
    Ok,
    Failed,
}

/// <param name="Error">실패했을 때 jpegtran이 남긴 오류 문구.</param>
public sealed record JpegTransformResult(JpegTransformStatus Status, string? Error);
