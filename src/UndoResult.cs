namespace ImageViewer.Core.Editing;

/// <summary>되돌리기 결과. 되살린 항목 수와 되돌리지 못한 항목들.</summary>
public sealed record UndoResult(int Restored, IReadOnlyList<UndoProblem> Problems);

/// <summary>되돌리지 못한 파일과 그 이유.</summary>
public sealed record UndoProblem(string Path, string Message);
