namespace ImageViewer.Core.Editing.Lossless;

/// <summary>jpegtran이 화질 손실 없이 할 수 있는 변환.</summary>
public enum JpegOp
{
    None,
    FlipHorizontal,
    Rotate180,
    FlipVertical,
    Transpose,
    Rotate90,
    Transverse,
    Rotate270,
}

public static class JpegTransforms
{
    /// <summary>EXIF 방향 값(1~8)대로 보이게 픽셀을 세우는 변환. 그 밖의 값은 <see cref="JpegOp.None"/>이다.</summary>
    public static JpegOp ForExifOrientation(int orientation) => orientation switch
    {
        2 => JpegOp.FlipHorizontal,
        3 => JpegOp.Rotate180,
        4 => JpegOp.FlipVertical,
        5 => JpegOp.Transpose,
        6 => JpegOp.Rotate90,
        7 => JpegOp.Transverse,
        8 => JpegOp.Rotate270,
        _ => JpegOp.None,
    };
}
