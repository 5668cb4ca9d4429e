using System.Text.Json;
using System.Text.Json.Serialization;

namespace ImageViewer.Core.Editing;

/// <summary>
/// <para>
/// 한 번의 일괄 작업 기록과 그때 덮어쓴 원본 사본을 보관한다. 기록은 항목마다 바로 저장되므로, 작업이 중간에
/// 멈춰도 그때까지 한 일은 되돌릴 수 있다.
/// </para>
///
/// <para>
/// 가장 최근 작업만 보관한다. 새 작업을 시작하면 이전 기록과 사본을 지운다.
/// </para>
///
/// <para>
/// 되돌릴 때 작업으로 만든 파일은 가능하면 OS 휴지통으로 보낸다.
/// </para>
/// </summary>
public sealed class UndoStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _folder;
    /// <summary>
    /// Guards _last and _loaded. Undo holds it only to snapshot and to write back, not during file
    /// moves.
    /// </summary>
    private readonly Lock _lock = new();

    private UndoRecord? _last;
    /// <summary>
    /// Set by Load, Begin and Undo, so the record file is read at most once.
    /// </summary>
    private bool _loaded;

    public UndoStore(string folder)
    {
        _folder = folder;
    }

    private string RecordPath => Path.Combine(_folder, "last.json");
    private string BackupFolder => Path.Combine(_folder, "backup");

    /// <summary>보관된 작업이 없거나 작업에 되돌릴 항목이 없으면 null이다.</summary>
    public UndoRecord? Last
    {
        get
        {
            using (_lock.EnterScope()) {
                if (!_loaded)
                {
                    Load();
                }
                // A record with no entries reports as no undo at all.
                return _last is { Entries.Count: > 0 } record ? record : null;
            }
        }
    }

    /// <summary>
    /// 다음 작업을 위해 이전 기록과 사본을 모두 지우고, 현재 진행 중인 작업을 담을 새 기록을 만든다.
    /// </summary>
    public UndoBatch Begin(string description)
    {
        using (_lock.EnterScope()) {
            // The previous batch's backups are deleted here for good, before any new file is
            // touched.
            ClearFiles();
            Directory.CreateDirectory(BackupFolder);
            _last = new UndoRecord(description, DateTime.UtcNow, []);
            _loaded = true;
            // An empty record is written at once. If the app stops before any Add, Last still
            // reports null.
            Save();
            return new UndoBatch(this);
        }
    }

    /// <summary>되돌릴 작업이 없으면 만들어지는 값은 비어 있다.</summary>
    public UndoResult Undo(IFileTrash trash)
    {
        UndoRecord record;
        using (_lock.EnterScope()) {
            if (!_loaded)
            {
                Load();
            }
            if (_last is not { Entries.Count: > 0 } current)
            {
                return new UndoResult(0, []);
            }
            // A snapshot. The file work below runs outside the lock.
            record = current;
        }

        // 작업을 뒤에서부터 되짚는다. 같은 파일에 여러 번 적용된 작업에서 제대로 된 원본으로 돌아가는 길이다.
        var restored = 0;
        var problems = new List<UndoProblem>();
        var failed = new List<UndoEntry>();
        foreach (var entry in Enumerable.Reverse(record.Entries))
        {
            try
            {
                if (UndoEntry(entry, trash, out var problem))
                {
                    restored++;
                }
                else
                {
                    // A false result always comes with a problem text.
                    problems.Add(new UndoProblem(entry.OutputPath, problem!));
                    failed.Add(entry);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(new UndoProblem(entry.OutputPath, ex.Message));
                failed.Add(entry);
            }
        }

        using (_lock.EnterScope()) {
            // A Begin meanwhile made a new batch and already deleted this one's backups; it is not ours to touch.
            if (_last is null || _last.CreatedUtc != record.CreatedUtc)
            {
                return new UndoResult(restored, problems);
            }
            // 되돌리기에 실패한 항목만 남긴다 — 다시 시도할 수 있게 하기 위해서다. 원본 사본은 이때까지 지우지 않는다.
            // Entries added meanwhile were not undone, so they stay too.
            var leftover = record.Entries.Where(e => e.BackupPath is not null
                && File.Exists(e.BackupPath)
                && failed.Contains(e)).Concat(_last.Entries.Skip(record.Entries.Count)).ToList();

            if (leftover.Count == 0)
            {
                // Backups are deleted only when no entry still needs them.
                ClearFiles();
                _last = null;
            }
            else
            {
                _last = record with { Entries = leftover };
                Save();
            }
        }

        return new UndoResult(restored, problems);
    }

    /// <summary>대치 전에 원본 사본을 보관 폴더에 만든다.</summary>
    internal string Backup(string originalPath)
    {
        using (_lock.EnterScope()) {
            Directory.CreateDirectory(BackupFolder);
            var backup = OutputNaming.Unique(
                BackupFolder,
                Path.GetFileNameWithoutExtension(originalPath),
                Path.GetExtension(originalPath),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Copy never overwrites, which is why a unique name is chosen first.
            File.Copy(originalPath, backup);
            return backup;
        }
    }

    internal void Add(UndoEntry entry)
    {
        using (_lock.EnterScope()) {
            // An UndoBatch comes only from Begin, which sets _last. Every Add rewrites the whole
            // record on disk.
            _last = _last with { Entries = [.. _last.Entries, entry] };
            Save();
        }
    }

    /// <summary>원본을 원래 자리로 돌리고 우리가 쓴 파일은 휴지통으로 보낸다. 보관한 사본은 여기서 지우지 않는다.</summary>
    private static bool UndoEntry(UndoEntry entry, IFileTrash trash, out string? problem)
    {
        problem = null;

        var output = new FileInfo(entry.OutputPath);
        if (output.Exists)
        {
            // 작업을 한 뒤에 다른 프로그램이 고쳐 놓은 파일일 수 있다. 그건 우리가 지워도 되는 파일이 아니다.
            if (output.Length != entry.OutputLength || output.LastWriteTimeUtc.Ticks != entry.OutputWriteTicksUtc)
            {
                problem = "작업 뒤에 바뀐 파일이라 그대로 두었습니다.";
                return false;
            }
            if (trash.CanTrash(output.FullName))
            {
                trash.MoveToTrash(output.FullName);
            }
            else
            {
                // When the file cannot go to the recycle bin, it is deleted permanently.
                output.Delete();
            }
        }

        if (entry.BackupPath is null || entry.OriginalPath is null)
        {
            // A created entry is complete once its output is gone.
            return true;
        }

        if (!File.Exists(entry.BackupPath))
        {
            problem = "보관해 둔 원본 사본이 없습니다. 휴지통에서 직접 복원해 주세요.";
            return false;
        }

        // 원래 자리에 이미 파일이 있으면 덮어쓰지 않고 " (복원)"을 붙인 새 이름으로 되살린다.
        var destination = entry.OriginalPath;
        if (File.Exists(destination))
        {
            destination = OutputNaming.Unique(
                Path.GetDirectoryName(destination)!,
                Path.GetFileNameWithoutExtension(destination) + " (복원)",
                Path.GetExtension(destination),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }
        // Copy, not Move, so the backup survives for a retry until the leftover check clears it.
        File.Copy(entry.BackupPath, destination);
        return true;
    }

    private void Load()
    {
        // Set before reading, so a corrupt record is not reread on every call.
        _loaded = true;
        try
        {
            if (File.Exists(RecordPath))
            {
                _last = JsonSerializer.Deserialize<UndoRecord>(File.ReadAllText(RecordPath), JsonOptions);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // 기록이 손상됐으면 되돌릴 것이 없는 상태로 시작한다. 앱을 고장 내지 않는 것이 우선이다.
            _last = null;
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(_folder);
        var temp = RecordPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_last, JsonOptions));
        // A crash during the write leaves only the .tmp file damaged, so last.json stays whole.
        File.Move(temp, RecordPath, overwrite: true);
    }

    private void ClearFiles()
    {
        if (Directory.Exists(BackupFolder))
        {
            Directory.Delete(BackupFolder, recursive: true);
        }
        if (File.Exists(RecordPath))
        {
            File.Delete(RecordPath);
        }
    }
}

/// <summary>
/// <see cref="UndoStore"/>의 기록. 항목이 대치인지는 <see cref="UndoEntry.OriginalPath"/>가 있는지로 본다.
/// </summary>
public sealed record UndoRecord(
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("createdUtc")] DateTime CreatedUtc,
    [property: JsonPropertyName("entries")] List<UndoEntry> Entries);

/// <param name="OutputPath">작업으로 만들어진 파일. 되돌릴 때는 지운다.</param>
/// <param name="OriginalPath">대치 항목이면 원래 자리, 만든 항목이면 null.</param>
/// <param name="BackupPath">대치 항목이면 원본 사본, 만든 항목이면 null.</param>
public sealed record UndoEntry(
    [property: JsonPropertyName("outputPath")] string OutputPath,
    [property: JsonPropertyName("outputLength")] long OutputLength,
    [property: JsonPropertyName("outputWriteTicksUtc")] long OutputWriteTicksUtc,
    [property: JsonPropertyName("originalPath")] string? OriginalPath,
    [property: JsonPropertyName("backupPath")] string? BackupPath);

/// <summary>작업 하나의 기록을 채우는 통로. 만들고 고치고 대치하는 지점을 묶어 둔다.</summary>
public sealed class UndoBatch
{
    private readonly UndoStore _store;

    internal UndoBatch(UndoStore store)
    {
        _store = store;
    }

    public string Backup(string originalPath) => _store.Backup(originalPath);

    /// <summary>원본을 바꾸지 않았으면 만들어 둔 사본을 지운다.</summary>
    public static void DiscardBackup(string backupPath)
    {
        try
        {
            File.Delete(backupPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>파일을 다 쓴 뒤에 부른다 — 지금의 크기와 수정 시각을 적어 두고, 되돌릴 때 바뀌었는지 본다.</summary>
    public void AddCreated(string outputPath) => _store.Add(Describe(outputPath, null, null));

    public void AddReplaced(string outputPath, string originalPath, string backupPath)
        => _store.Add(Describe(outputPath, originalPath, backupPath));

    private static UndoEntry Describe(string outputPath, string? originalPath, string? backupPath)
    {
        var file = new FileInfo(outputPath);
        // The values must be read after the output is fully written. Otherwise undo will treat the
        // file as changed since and leave it.
        return new UndoEntry(outputPath, file.Length, file.LastWriteTimeUtc.Ticks, originalPath, backupPath);
    }
}
