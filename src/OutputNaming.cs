namespace ImageViewer.Core.Editing;

/// <summary>결과 파일이 기존 파일을 덮어쓰지 않도록 겹치지 않는 이름을 고른다.</summary>
public static class OutputNaming
{
    /// <summary>
    /// <paramref name="folder"/> 안에서 디스크에도 <paramref name="reserved"/>에도 없는 경로. "이름.확장자"를 먼저 보고,
    /// 그다음 "이름 (2)", "이름 (3)" 순서로 본다. 고른 경로는 <paramref name="reserved"/>에 더한다.
    /// </summary>
    public static string Unique(string folder, string baseName, string extension, HashSet<string> reserved)
    {
        var path = Path.Combine(folder, baseName + extension);
        for (var n = 2; Path.Exists(path) || reserved.Contains(path); n++)
        {
            path = Path.Combine(folder, $"{baseName} ({n}){extension}");
        }
        reserved.Add(path);
        return path;
    }
}
