using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using StageCueLive.Shared;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// Whole-library backup and restore.
///
/// A backup is one zip holding the app data (appdata.json), every song's PDF,
/// plus - when asked for - all the referenced audio. Backups can be several
/// gigabytes once audio is included, so files are added one at a time, and
/// downloads go through a temp file in the data directory that is deleted
/// the moment its stream is disposed.
///
/// A zip without appdata.json is refused as not being a backup.
/// </summary>
public class BackupService
{
    public const string DataEntryName = "appdata.json";
    public const string InfoEntryName = "backup-info.json";
    public const string SongsPrefix = "songs/";
    public const string AudioPrefix = "audio/";

    /// <summary>
    /// With audio, uncompressed size is irrelevant (tracks are stored as-is) and
    /// the check is the FREE SPACE on the data disk instead.
    /// </summary>
    private const long MaxUncompressedBytesWithoutAudio = 2147483648; // 2 GB

    /// <summary>Restoring adds audio on top of what is already here, so keep clear of the disk's end.</summary>
    private const long KeepFreeBytes = 1073741824; // 1 GB

    private readonly JsonFileAppDataStore _store;
    private readonly ISongPdfStorage _pdfStorage;
    private readonly string _dataDirectory;
    private readonly ILogger<BackupService> _logger;

    /// <summary>Prepared downloads waiting to be collected: token -> temp file + the file name to propose to the browser.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (string Path, string FileName)> _downloads = new();

    public BackupService(JsonFileAppDataStore store, ISongPdfStorage pdfStorage, string dataDirectory, ILogger<BackupService> logger)
    {
        _store = store;
        _pdfStorage = pdfStorage;
        _dataDirectory = dataDirectory;
        _logger = logger;
        DeleteOldTempFiles();
    }

    private string AudioDirectory => Path.Combine(_dataDirectory, "audio");
    private string TempDirectory => Path.Combine(_dataDirectory, "backups", "temp");

    // ---------------------------------------------------------------------
    // Download
    // ---------------------------------------------------------------------

    /// <summary>
    /// A suggested file name for a download, e.g.
    /// StageCueLive-backup-2026-01-30-0930.zip.
    /// </summary>
    public static string SuggestedFileName(DateTime now, bool withAudio = false)
        => $"StageCueLive-backup-{now:yyyy-MM-dd-HHmm}{(withAudio ? "-with-audio" : "")}.zip";

    /// <summary>How many audio tracks a backup would hold and how big they are on disk, for the dialogue's size warning.</summary>
    public (int Count, long Bytes) AudioSize()
    {
        var files = AudioSourceFiles().ToList();
        return (files.Count, files.Sum(f => new FileInfo(f.Path).Length));
    }

    /// <summary>
    /// Writes the whole library into <paramref name="output"/> as a zip whose
    /// PDFs and audio are stored without compression (they are barely
    /// compressible, and skipping it keeps multi-gigabyte backups quick to make).
    /// When <paramref name="includeAudio"/> is true every referenced audio track
    /// is added too, with its progress reported after each file.
    /// </summary>
    public void CreateBackup(Stream output, bool includeAudio = false,
                             IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // leaveOpen keeps the caller's stream usable; the zip's central directory is written only
        // when this archive is disposed at the end of the method.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        WriteTextEntry(zip, DataEntryName, _store.SerializeCurrent());
        WriteTextEntry(zip, InfoEntryName, JsonSerializer.Serialize(new
            {
                App = "StageCueLive",
                Version = AppInfo.Version,
                CreatedAt = DateTime.UtcNow,
                IncludesAudio = includeAudio
            },
            new JsonSerializerOptions { WriteIndented = true }));

        // Every PDF in the songs folder, subfolders and all.
        var songsDirectory = _pdfStorage.SongsDirectory;
        if (Directory.Exists(songsDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(songsDirectory, "*", SearchOption.AllDirectories))
            {
                // Zip entry names use forward slashes, so Windows separators are converted.
                var relative = Path.GetRelativePath(songsDirectory, file).Replace('\\', '/');
                zip.CreateEntryFromFile(file, SongsPrefix + relative, CompressionLevel.NoCompression);
            }
        }

        if (!includeAudio)
            return;

        var audio = AudioSourceFiles().ToList();
        for (var i = 0; i < audio.Count; i++)
        {
            // Cancellation is checked only between audio tracks; the PDFs and data entries above
            // always complete.
            cancellationToken.ThrowIfCancellationRequested();
            var (fileId, source) = audio[i];
            zip.CreateEntryFromFile(source, $"{AudioPrefix}{fileId:N}/{Path.GetFileName(source)}", CompressionLevel.NoCompression);
            progress?.Report(new BackupProgress(i + 1, audio.Count));
        }
    }

    /// <summary>
    /// Builds a backup into the temp directory and returns the token to hand to
    /// <see cref="OpenDownload"/>. The caller (the download endpoint) streams it
    /// out and the temp file goes with the stream - a multi-gigabyte backup is
    /// never held in memory.
    /// </summary>
    public Guid PrepareDownload(bool includeAudio, IProgress<BackupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(TempDirectory);
        var token = Guid.NewGuid();
        var path = Path.Combine(TempDirectory, $"download-{token:N}.zip");
        try
        {
            // CreateNew fails rather than overwriting if the path already exists; the 1 MB buffer
            // suits large sequential writes.
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024))
                CreateBackup(file, includeAudio, progress, cancellationToken);
        }
        catch
        {
            // A cancelled or failed build leaves no half-written zip behind in the temp directory.
            TryDelete(path);
            throw;
        }
        // Only once the file is complete is the token handed out, so "open"
        // never meets a half-written backup.
        _downloads[token] = (path, SuggestedFileName(DateTime.Now, includeAudio));
        return token;
    }

    /// <summary>
    /// Opens a prepared download exactly once: the stream deletes the file when
    /// it is disposed, so a multi-gigabyte backup does not sit on the data disk.
    /// Null when the token is unknown, already used or its file is gone.
    /// </summary>
    public (Stream Stream, string FileName)? OpenDownload(Guid token)
    {
        // TryRemove makes each token single-use even when two requests race for it; a file deleted
        // by the startup sweep also yields null.
        if (!_downloads.TryRemove(token, out var download) || !File.Exists(download.Path))
            return null;
        // DeleteOnClose removes the backup when the endpoint disposes the stream, and
        // FileShare.Delete lets that happen even while another handle is open.
        var stream = new FileStream(download.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                                    bufferSize: 1024 * 1024, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
        return (stream, download.FileName);
    }

    // ---------------------------------------------------------------------
    // Restore
    // ---------------------------------------------------------------------

    /// <summary>
    /// Uploaded backups are streamed into the temp directory first; the
    /// restore then runs against that file.
    /// </summary>
    public async Task<Guid> ReceiveUploadAsync(Stream content, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(TempDirectory);
        var token = Guid.NewGuid();
        var path = UploadPath(token);
        try
        {
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                                  bufferSize: 1024 * 1024, useAsync: true);
            await content.CopyToAsync(file, cancellationToken);
            return token;
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    /// <summary>Restores a backup a browser uploaded and lets go of it (expired ones are swept by <see cref="DeleteOldTempFiles"/>).</summary>
    public RestoreResult RestoreUploaded(Guid token, IProgress<BackupProgress>? progress = null)
    {
        var path = UploadPath(token);
        if (!File.Exists(path))
            throw new InvalidDataException("The uploaded backup is gone (it is kept for a few hours) - please choose it again.");
        try { return RestoreFromFile(path, progress); }
        finally { TryDelete(path); }
    }

    private string UploadPath(Guid token) => Path.Combine(TempDirectory, $"upload-{token:N}.zip");

    /// <summary>
    /// Validates and restores <paramref name="backupZip"/>, replacing the app
    /// data; song PDFs go into the songs folder (overwriting files of the same
    /// name) and any audio tracks the backup holds are added to the data folder
    /// (tracks already there are kept). A safety copy of the current data is
    /// written before anything is overwritten.
    /// </summary>
    public RestoreResult Restore(Stream backupZip)
    {
        // The stream is copied to a temp file first, so the zip can be read
        // with its entry sizes known up front.
        var zipPath = Path.Combine(Path.GetTempPath(), "stagecuelive-restore-" + Guid.NewGuid() + ".zip");
        try
        {
            using (var copy = File.Create(zipPath))
                backupZip.CopyTo(copy);
            return RestoreFromFile(zipPath, progress: null);
        }
        finally
        {
            TryDelete(zipPath);
        }
    }

    /// <summary>The restore, from a zip that is already a file on disk (which is never deleted here).</summary>
    private RestoreResult RestoreFromFile(string zipPath, IProgress<BackupProgress>? progress)
    {
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(zipPath); }
        catch (InvalidDataException)
        {
            throw new InvalidDataException("That file is not a zip file, so it can't be a Stage Cue Live backup.");
        }

        using (zip)
        {
            var dataEntry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, DataEntryName, StringComparison.Ordinal))
                ?? throw new InvalidDataException("That zip file is not a Stage Cue Live backup (it has no appdata.json).");

            // Size is checked before anything is written, so an oversized backup changes nothing.
            CheckSize(zip);

            string json;
            using (var reader = new StreamReader(dataEntry.Open()))
                json = reader.ReadToEnd();

            var data = JsonFileAppDataStore.TryDeserialize(json)
                ?? throw new InvalidDataException("The backup's appdata.json could not be read - the file may be damaged.");

            // The safety copy is taken only after the data has been read and validated, and before
            // any PDF or audio is overwritten.
            var safetyPath = SaveSafetyBackup();

            var pdfs = ExtractPdfs(zip);
            var (audioCopied, audioAlreadyHere) = ExtractAudio(zip, progress);

            // The data is normalised before ReplaceData, so the store never holds the raw restored
            // form.
            data.SyncBuiltInDurations();
            data.OrderBuiltInParts();
            _store.ReplaceData(data);

            _logger.LogInformation(
                "Restored a backup: {Musicians} musicians, {Setlists} setlists, {Pdfs} PDF files, {Audio} audio files ({Kept} already here). Safety copy: {Safety}",
                data.Musicians.Count, data.Setlists.Count, pdfs, audioCopied, audioAlreadyHere, safetyPath);
            return new RestoreResult(data.Musicians.Count, data.Setlists.Count, pdfs, audioCopied, audioAlreadyHere, safetyPath);
        }
    }

    private void CheckSize(ZipArchive zip)
    {
        var total = zip.Entries.Sum(e => e.Length);
        var hasAudio = zip.Entries.Any(e => e.FullName.StartsWith(AudioPrefix, StringComparison.Ordinal));
        if (!hasAudio)
        {
            if (total > MaxUncompressedBytesWithoutAudio)
                throw new InvalidDataException("That backup is unreasonably large, so it was not restored.");
            return;
        }
        // Audio backups can be several gigabytes; the useful limit is the disk.
        Directory.CreateDirectory(AudioDirectory);
        // Free space is read from the drive holding the audio folder, which is why that folder is
        // created first.
        var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AudioDirectory))!).AvailableFreeSpace;
        // Example: 3 GB free leaves 2 GB usable after the 1 GB reserve, so a 2.5 GB backup is
        // refused. Compressed PDFs are counted at their uncompressed length.
        if (total > free - KeepFreeBytes)
            throw new InvalidDataException($"That backup needs {total / (double)(1024 * 1024 * 1024):0.0} GB but only {free / (double)(1024 * 1024 * 1024):0.0} GB is free on this disk, so it was not restored.");
    }

    private int ExtractPdfs(ZipArchive zip)
    {
        var rootDirectory = Path.GetFullPath(_pdfStorage.SongsDirectory);
        var count = 0;
        foreach (var entry in zip.Entries)
        {
            // Entries ending in '/' are folder entries and have no file to extract.
            if (!entry.FullName.StartsWith(SongsPrefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                continue;
            var relative = entry.FullName[SongsPrefix.Length..];
            var target = SafeTarget(rootDirectory, relative);
            if (target is null)
            {
                _logger.LogWarning("Skipped suspicious backup entry {Entry}", entry.FullName);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Extracts the backup's audio tracks (audio/&lt;file id&gt;/source.*).
    /// Tracks whose folder already holds a source file are skipped and counted
    /// in the second value.
    /// </summary>
    private (int Copied, int AlreadyHere) ExtractAudio(ZipArchive zip, IProgress<BackupProgress>? progress)
    {
        var entries = zip.Entries.Where(e => e.FullName.StartsWith(AudioPrefix, StringComparison.Ordinal) && !e.FullName.EndsWith('/')).ToList();
        if (entries.Count == 0)
            return (0, 0);

        var rootDirectory = Path.GetFullPath(AudioDirectory);
        var copied = 0;
        var alreadyHere = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var relative = entry.FullName[AudioPrefix.Length..];
            var parts = relative.Split('/');
            // Only audio/<32-digit hex id>/source.* is accepted; anything deeper, shallower or
            // differently named is skipped.
            if (parts.Length != 2 || !Guid.TryParseExact(parts[0], "N", out var fileId) || !parts[1].StartsWith("source.", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Skipped suspicious backup entry {Entry}", entry.FullName);
                continue;
            }
            var target = SafeTarget(rootDirectory, relative);
            if (target is null)
            {
                _logger.LogWarning("Skipped suspicious backup entry {Entry}", entry.FullName);
                continue;
            }
            var folder = Path.Combine(rootDirectory, fileId.ToString("N"));
            // An existing track is never replaced, so locally stored audio wins over the backup's
            // copy.
            if (Directory.Exists(folder) && HasSource(folder))
                alreadyHere++;
            else
            {
                Directory.CreateDirectory(folder);
                entry.ExtractToFile(target, overwrite: true);
                copied++;
            }
            // Progress is also reported for kept tracks, so the count reaches the total; skipped
            // suspicious entries report nothing.
            progress?.Report(new BackupProgress(i + 1, entries.Count));
        }
        return (copied, alreadyHere);
    }

    private static bool HasSource(string folder)
    {
        // An unreadable folder counts as already holding a source, so the restore never writes
        // into it.
        try { return Directory.GetFiles(folder, "source.*").Length > 0; }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// The path <paramref name="relative"/> (forward slashes) maps to inside
    /// <paramref name="root"/>, or null when the result is not under the root
    /// (zip-slip).
    /// </summary>
    private static string? SafeTarget(string root, string relative)
    {
        // GetFullPath resolves ".." segments, so "songs/../../x.pdf" lands outside the root and is
        // refused by the check below.
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The root plus a separator is compared, so a sibling folder such as "songs-old" never
        // passes as being under "songs"; the root itself also fails.
        return target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? target : null;
    }

    /// <summary>
    /// The source file of every audio track the current data references,
    /// walking every setlist's songs and de-duplicating by file id.
    /// </summary>
    private IEnumerable<(Guid FileId, string Path)> AudioSourceFiles()
    {
        // A track used in several songs or setlists is listed once, keyed by file id.
        var fileIds = _store.Current.Setlists
            .SelectMany(s => s.Songs)
            .SelectMany(song => song.Playback?.Tracks ?? new List<PlaybackTrack>())
            .Select(t => t.FileId)
            .Distinct();

        foreach (var fileId in fileIds)
        {
            var folder = Path.Combine(AudioDirectory, fileId.ToString("N"));
            if (!Directory.Exists(folder))
                continue;
            string[] found;
            try { found = Directory.GetFiles(folder, "source.*"); }
            catch (IOException) { continue; }
            if (found.Length > 0)
                yield return (fileId, found[0]);
        }
    }

    // ---------------------------------------------------------------------
    // The folder, the safety copy and the leftovers
    // ---------------------------------------------------------------------

    private string SaveSafetyBackup()
    {
        var folder = Path.Combine(_dataDirectory, "backups");
        Directory.CreateDirectory(folder);
        // Names are unique to the second; two restores within the same second would collide.
        var path = Path.Combine(folder, "before-restore-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".zip");
        using var file = File.Create(path);
        CreateBackup(file);
        return path;
    }

    /// <summary>Temp zips older than <see cref="TempFilesKeptFor"/> are swept on every start.</summary>
    private void DeleteOldTempFiles()
    {
        try
        {
            if (!Directory.Exists(TempDirectory))
                return;
            // Both upload-* and download-* zips are swept; this runs only from the constructor, so
            // expiry happens on restart.
            foreach (var file in Directory.GetFiles(TempDirectory, "*.zip"))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TempFilesKeptFor)
                    TryDelete(file);
        }
        catch (IOException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    private static void WriteTextEntry(ZipArchive zip, string name, string text)
    {
        // UTF8Encoding(false) writes no byte-order mark before the JSON.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>How long uploaded and prepared backups are kept in the temp directory.</summary>
    private static readonly TimeSpan TempFilesKeptFor = TimeSpan.FromHours(6);
}
