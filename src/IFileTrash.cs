namespace ImageViewer.Core.Editing;

/// <summary>되돌리기가 작업으로 만든 파일을 보내는 휴지통. <see cref="UndoStore.Undo"/>를 부르는 쪽이 OS에 맞게 넘겨 준다.</summary>
public interface IFileTrash
{
    bool CanTrash(string path);

    void MoveToTrash(string path);
}
