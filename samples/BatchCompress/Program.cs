/*
 * Runs one target-size compression batch over the files named on the command line, or undoes the
 * last recorded batch when "undo" is the only argument. Each file goes through
 * TargetSizeEdit.Apply, and each success is recorded in the UndoBatch that UndoStore.Begin
 * returns. A success is recorded either as a created file or as a replaced original, whose backup
 * is taken before the edit runs. In replace mode the edit writes to a temporary name, and the
 * original is touched only after a successful result.
 */
using BatchCompress;
using ImageMagick;
using ImageViewer.Core.Editing;
using ImageViewer.Core.Editing.Lossless;

// Plays the part of the viewer's batch runner: one target-size batch from the shell, and its undo.
var undoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ImageViewer", "undo");
var store = new UndoStore(undoFolder);

// Matches only when "undo" is the sole argument; "undo" with anything after it falls through to
// the usage check and exits with 2.
if (args is ["undo"])
{
    var last = store.Last;
    Console.WriteLine(last is null
        ? "되돌릴 작업이 없습니다."
        : $"되돌릴 작업: {last.Description} ({last.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, 항목 {last.Entries.Count}개)");
    // The trash folder sits beside the undo folder, under the same ImageViewer folder in local
    // application data.
    var result = store.Undo(new FolderTrash(Path.Combine(Path.GetDirectoryName(undoFolder)!, "trash")));
    Console.WriteLine($"되살린 항목: {result.Restored}개");
    foreach (var problem in result.Problems)
    {
        Console.WriteLine($"{problem.Path}: {problem.Message}");
    }
    return 0;
}

if (args.Length < 2 || !long.TryParse(args[0], out var targetBytes))
{
    Console.Error.WriteLine("사용법: BatchCompress <목표 바이트> <파일>... [--replace] [--strip-metadata] [--jpg-fallback] [--background #RRGGBB]");
    Console.Error.WriteLine("        BatchCompress undo");
    return 2;
}

var files = new List<string>();
string? background = null;
// Index 0 is the target size, so scanning starts at 1; "--background" takes the next argument as
// its value, and a trailing "--background" with no value is dropped.
for (var i = 1; i < args.Length; i++)
{
    if (args[i] == "--background" && i + 1 < args.Length)
    {
        background = args[++i];
    }
    else if (!args[i].StartsWith("--"))
    {
        files.Add(Path.GetFullPath(args[i]));
    }
}
var replace = args.Contains("--replace");
// Takes the first PATH folder holding a file named exactly "jpegtran"; when none exists, the edit
// gets a null runner.
var jpegTranPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
    .Select(folder => Path.Combine(folder, "jpegtran")).FirstOrDefault(File.Exists);
var edit = new TargetSizeEdit(targetBytes, args.Contains("--strip-metadata"), args.Contains("--jpg-fallback"), background,
    jpegTranPath is null ? null : new JpegTranRunner(jpegTranPath));

// Begin is called even when no files were given; per UndoStoreTests, beginning a batch discards
// the previous batch's backups, so the earlier batch can no longer be undone.
var batch = store.Begin($"용량 줄이기({ByteSizeFormatter.Format(targetBytes)}, 파일 {files.Count}개)");
// Shared across every OutputNaming.Unique call of this run and compared case-insensitively.
var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
foreach (var file in files)
{
    var folder = Path.GetDirectoryName(file)!;
    // Where the result belongs: the file itself, or a new "name_compressed" beside it.
    var wanted = replace
        ? file
        : OutputNaming.Unique(folder, $"{Path.GetFileNameWithoutExtension(file)}_{edit.DefaultSuffix}", edit.GetOutputExtension(file), reserved);
    // The temporary name is in the same folder, so the later move stays on one volume, and the
    // original is untouched if the edit fails.
    var output = replace ? Path.Combine(folder, Path.GetRandomFileName()) : wanted;
    string? backup = null;
    EditOutcome outcome;
    try
    {
        // The backup comes before Apply; if Backup throws IOException, backup stays null and the
        // file is skipped.
        backup = replace ? batch.Backup(file) : null;
        outcome = edit.Apply(file, output, CancellationToken.None);
    }
    catch (Exception ex) when (ex is MagickException or IOException)
    {
        outcome = EditOutcome.Skip($"읽을 수 없습니다: {ex.Message}");
    }
    Console.WriteLine($"{Path.GetFileName(file)}: {(outcome.IsDone ? "완료" : "건너뜀")} — {outcome.Message}");

    if (!outcome.IsDone)
    {
        if (backup is not null)
        {
            UndoBatch.DiscardBackup(backup);
        }
        if (replace)
        {
            // Only replace mode has a temporary file to clean up; otherwise the skipped output
            // path was never kept.
            File.Delete(output);
        }
        continue;
    }

    // For example, a PNG that falls back to JPG gets ".jpg", so "photo.png" with --replace becomes
    // a fresh unique "photo.jpg" rather than JPEG bytes under a .png name.
    var result = outcome.OutputExtension is { } extension && !extension.Equals(Path.GetExtension(wanted), StringComparison.OrdinalIgnoreCase)
        ? OutputNaming.Unique(folder, Path.GetFileNameWithoutExtension(wanted), extension, reserved)
        : wanted;
    // Without an extension change in normal mode, result equals output and nothing moves; in
    // replace mode this move puts the temporary file over the original.
    if (result != output)
    {
        File.Move(output, result, overwrite: true);
    }
    if (replace)
    {
        if (result != file)
        {
            // The extension changed, so the original is removed here; its content survives only in
            // the backup recorded just below.
            File.Delete(file);
        }
        batch.AddReplaced(result, file, backup!);
    }
    else
    {
        batch.AddCreated(result);
    }
}
// Returns 0 even when some files were skipped.
return 0;
