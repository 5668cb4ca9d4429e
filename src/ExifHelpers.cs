using ImageMagick;

namespace ImageViewer.Core.Editing;

/// <summary>다시 인코딩할 이미지의 방향 표시와 메타데이터를 다룬다.</summary>
public static class ExifHelpers
{
    /// <summary>
    /// <c>AutoOrient</c> 뒤에 부른다. 이미지와 EXIF 모두에 똑바로 선 방향(TopLeft)을 적어, 저장한 파일이 다시 돌아가지 않게 한다.
    /// </summary>
    public static void ResetOrientation(MagickImage image)
    {
        image.Orientation = Orientation.TopLeft;
        var exif = image.GetExifProfile();
        if (exif is not null)
        {
            exif.SetValue(ExifTag.Orientation, (ushort)1);
            image.SetProfile(exif);
        }
    }

    /// <summary>EXIF, XMP, IPTC 프로필과 주석을 지운다. 색을 바꾸는 ICC 프로필은 남긴다.</summary>
    public static void StripMetadata(MagickImage image)
    {
        image.RemoveProfile("exif");
        image.RemoveProfile("xmp");
        image.RemoveProfile("iptc");
        image.RemoveAttribute("comment");
    }
}
