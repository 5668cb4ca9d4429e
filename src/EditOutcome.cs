namespace ImageViewer.Core.Editing;

/// <summary>편집 하나의 결과. 완료했는지 건너뛰었는지와 사용자에게 보여 줄 메시지를 담는다.</summary>
/// <param name="OutputExtension">편집이 확장자를 바꿨으면 새 확장자(예: ".jpg"), 아니면 null.</param>
public sealed record EditOutcome(bool IsDone, string Message, string? OutputExtension)
{
    public static EditOutcome Done(string message, string? outputExtension = null) => new(true, message, outputExtension);

    public static EditOutcome Skip(string reason) => new(false, reason, null);
}
