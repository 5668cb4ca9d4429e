/*
 * Tests UndoStore and UndoBatch against real files in a temporary folder. Each test records
 * created outputs and replaced originals, then changes files behind the store's back. It then
 * checks what Undo restores, what it reports as problems, and what stays recorded. Fresh UndoStore
 * instances on the same folder prove the record survives on disk. Two test trashes cover a trash
 * that refuses every file, which makes Undo delete outputs, and a trash that begins a new batch in
 * the middle of an undo.
 */
using ImageViewer.Core.Editing;

namespace ImageViewer.Core.Tests;

public sealed class UndoStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string UndoFolder => Path.Combine(_folder, "undo");

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>파일을 폴더로 옮긴다. 폴더가 없으면 모두 거절한다.</summary>
    private sealed class FolderTrash(string? folder) : IFileTrash
    {
        /// <summary>
        /// A null folder refuses every path, which the tests use to make Undo delete outputs
        /// instead of trashing them.
        /// </summary>
        public bool CanTrash(string path) => folder is not null;

        public void MoveToTrash(string path) => File.Move(path, Path.Combine(folder!, Path.GetFileName(path)));
    }

    /// <summary>되돌리는 도중에 다른 스레드가 새 작업을 시작한 것처럼, 휴지통으로 보낼 때 새 작업을 시작한다.</summary>
    private sealed class BeginningTrash(UndoStore store) : IFileTrash
    {
        public UndoBatch? Batch { get; private set; }

        public bool CanTrash(string path) => true;

        public void MoveToTrash(string path)
        {
            // Deleting the output means it counts as removed, just as if it had been trashed.
            File.Delete(path);
            Batch = store.Begin("새 작업");
        }
    }

    [Fact]
    public void RecordsOnlyLatestBatchAndReadsItBackLater()
    {
        var store = new UndoStore(UndoFolder);
        var first = store.Begin("첫 작업");
        // Two originals of the same name get backups of their own.
        string[] backups = [first.Backup(Write(Path.Combine("x", "a.png"), "x")), first.Backup(Write(Path.Combine("y", "a.png"), "y"))];
        Assert.Equal(["x", "y"], backups.Select(File.ReadAllText));

        var batch = store.Begin("둘째 작업");
        // Beginning a new batch deletes the previous batch's backups.
        Assert.DoesNotContain(backups, File.Exists);
        // A batch with no entries yet leaves nothing to undo.
        Assert.Null(store.Last);
        batch.AddCreated(Write("b_compressed.png", "b"));

        // A fresh store on the same folder reads the record back from disk.
        var last = new UndoStore(UndoFolder).Last;
        Assert.NotNull(last);
        Assert.Equal("둘째 작업", last.Description);
        Assert.Equal(Path.Combine(_folder, "b_compressed.png"), Assert.Single(last.Entries).OutputPath);
    }

    [Fact]
    public void UndoTrashesOutputsAndRestoresOriginals()
    {
        var trash = Directory.CreateDirectory(Path.Combine(_folder, "trash")).FullName;
        var store = new UndoStore(UndoFolder);
        var batch = store.Begin("용량 줄이기");
        var created = Write("a_compressed.png", "small a");
        batch.AddCreated(created);
        var original = Write("b.png", "original b");
        var backup = batch.Backup(original);
        File.WriteAllText(original, "small b");
        batch.AddReplaced(original, original, backup);

        var result = store.Undo(new FolderTrash(trash));

        // Two entries restored: the created output trashed and the replaced original copied back
        // from its backup.
        Assert.Equal((2, 0), (result.Restored, result.Problems.Count));
        Assert.True(File.Exists(Path.Combine(trash, "a_compressed.png")));
        Assert.False(File.Exists(created));
        Assert.Equal("original b", File.ReadAllText(original));
        // A fully undone batch leaves no record behind.
        Assert.Null(new UndoStore(UndoFolder).Last);
    }

    [Fact]
    public void TakenPlaceGetsRestoredNameAndRefusedTrashDeletes()
    {
        var store = new UndoStore(UndoFolder);
        var batch = store.Begin("JPG로 대신 저장");
        var original = Write("c.png", "original c");
        var backup = batch.Backup(original);
        var output = Write("c.jpg", "jpg c");
        // Mimics the JPG fallback in replace mode: the original is gone, and a differently named
        // output takes its role.
        File.Delete(original);
        batch.AddReplaced(output, original, backup);
        // A new file now sits at the original's path, so the restore must not overwrite it.
        Write("c.png", "new c");

        var result = store.Undo(new FolderTrash(null));

        Assert.Equal(1, result.Restored);
        Assert.False(File.Exists(output));
        Assert.Equal("new c", File.ReadAllText(original));
        // The backup comes back under a name with a "(복원)" suffix, leaving the newer c.png alone.
        Assert.Equal("original c", File.ReadAllText(Path.Combine(_folder, "c (복원).png")));
    }

    [Fact]
    public void ChangedOutputIsLeftAndReported()
    {
        var store = new UndoStore(UndoFolder);
        var output = Write("d_compressed.png", "d");
        var batch = store.Begin("작업");
        batch.AddCreated(output);
        var replaced = Write("g.png", "original g");
        var backup = batch.Backup(replaced);
        File.WriteAllText(replaced, "small g");
        batch.AddReplaced(replaced, replaced, backup);
        File.WriteAllText(output, "changed by another program");
        File.WriteAllText(replaced, "g changed by another program");

        var result = store.Undo(new FolderTrash(null));

        Assert.Equal(0, result.Restored);
        // The replaced file's problem comes first in the list, so index 1 is the created output's
        // problem.
        Assert.Equal(new UndoProblem(output, "작업 뒤에 바뀐 파일이라 그대로 두었습니다."), result.Problems[1]);
        Assert.True(File.Exists(output));
        // The replaced file's original stays kept for a retry.
        Assert.Equal(replaced, Assert.Single(new UndoStore(UndoFolder).Last!.Entries).OutputPath);
        Assert.Equal("original g", File.ReadAllText(backup));
    }

    [Fact]
    public void BeginDuringUndoKeepsTheNewBatch()
    {
        var store = new UndoStore(UndoFolder);
        store.Begin("작업").AddCreated(Write("h_compressed.png", "h"));
        var trash = new BeginningTrash(store);

        // Undo must finish without erasing the record or backups of the batch begun during it.
        Assert.Equal(1, store.Undo(trash).Restored);
        var original = Write("i.png", "original i");
        var backup = trash.Batch!.Backup(original);
        trash.Batch.AddReplaced(original, original, backup);

        Assert.Equal("새 작업", new UndoStore(UndoFolder).Last!.Description);
        Assert.True(File.Exists(backup));
    }

    [Fact]
    public void MissingBackupIsReportedAndFailedRestoreStaysForRetry()
    {
        var store = new UndoStore(UndoFolder);
        var batch = store.Begin("작업");
        var lost = Write("e.png", "original e");
        var lostBackup = batch.Backup(lost);
        batch.AddReplaced(lost, lost, lostBackup);
        var kept = Write(Path.Combine("sub", "f.png"), "original f");
        batch.AddReplaced(kept, kept, batch.Backup(kept));
        File.Delete(lostBackup);
        // With its folder gone, f.png can't be copied back.
        Directory.Delete(Path.Combine(_folder, "sub"), recursive: true);

        var result = store.Undo(new FolderTrash(null));

        Assert.Equal(0, result.Restored);
        // An entry whose backup is missing is reported and dropped from the record, since retrying
        // could never succeed.
        Assert.Contains(result.Problems, p => p.Path == lost && p.Message.StartsWith("보관해 둔 원본 사본이 없습니다"));
        Assert.Contains(result.Problems, p => p.Path == kept);
        // The restore that failed stays recorded, so a later Undo can retry it.
        Assert.Equal(kept, Assert.Single(new UndoStore(UndoFolder).Last!.Entries).OriginalPath);

        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        // With the folder back, the retry succeeds and the record is cleared.
        Assert.Equal(1, store.Undo(new FolderTrash(null)).Restored);
        Assert.Equal("original f", File.ReadAllText(kept));
        Assert.Null(store.Last);
    }

    [Fact]
    public void CorruptRecordMeansNothingToUndo()
    {
        Directory.CreateDirectory(UndoFolder);
        // Unparseable JSON in last.json is treated as having nothing to undo, not as an error.
        File.WriteAllText(Path.Combine(UndoFolder, "last.json"), "{ not json");

        Assert.Null(new UndoStore(UndoFolder).Last);
    }
}
