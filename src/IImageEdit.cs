namespace ImageViewer.Core.Editing;

/// <summary>일괄 작업이 파일마다 적용하는 편집 하나.</summary>
public interface IImageEdit
{
    /// <summary>결과 파일 이름 뒤에 붙이는 말(예: "photo_compressed.jpg").</summary>
    string DefaultSuffix { get; }

    /// <summary>결과 파일의 확장자. 편집이 형식을 바꾸면 <see cref="EditOutcome.OutputExtension"/>이 이보다 앞선다.</summary>
    string GetOutputExtension(string sourcePath);

    /// <summary>원본을 읽어 결과를 <paramref name="outputPath"/>에 쓴다. 건너뛰면 아무 파일도 남기지 않는다.</summary>
    EditOutcome Apply(string sourcePath, string outputPath, CancellationToken cancellationToken);
}
