using ImageViewer.Core.Editing;

namespace BatchCompress;

/// <summary>
/// OS 휴지통을 대신하는 예제용 휴지통. 되돌린 파일을 undo 폴더 옆의 trash 폴더로 겹치지 않는 이름으로 옮긴다.
/// </summary>
internal sealed class FolderTrash : IFileTrash
{
    private readonly string _folder;

    public FolderTrash(string folder)
    {
        _folder = folder;
    }

    public bool CanTrash(string path) => true;

    public void MoveToTrash(string path)
    {
        Directory.CreateDirectory(_folder);
        File.Move(path, OutputNaming.Unique(_folder, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path), []));
    }
}
