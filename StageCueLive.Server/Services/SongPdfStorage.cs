/*
 * Stores uploaded cue PDFs under a songs folder laid out as musician, then "pdf", then song title,
 * and keeps those song folders in step when a title changes. Every name taken from user input goes
 * through SanitizeSegment before it becomes a path segment. MoveSongFolders instead takes titles
 * as they are and does nothing unless IsFolderName accepts both. MigrateLegacySongs is static and
 * independent of the instance root, so it can run before a storage object exists.
 */
namespace StageCueLive.Server.Services;

public class SongPdfStorage : ISongPdfStorage
{
    private readonly string _rootDirectory;

    public SongPdfStorage(string rootDirectory)
        => _rootDirectory = rootDirectory;

    public string SongsDirectory => Path.Combine(_rootDirectory, "songs");

    /// <summary>
    /// Copies every file under the legacy folder, at any depth, to the same relative path under the
    /// new folder and returns how many were copied. Targets that already exist are skipped, so
    /// running it again copies only what is still missing. Legacy files are left in place. A
    /// missing legacy folder returns 0.
    /// </summary>
    public static int MigrateLegacySongs(string legacySongsDirectory, string newSongsDirectory)
    {
        if (!Directory.Exists(legacySongsDirectory))
            return 0;

        var copied = 0;
        foreach (var legacyFile in Directory.EnumerateFiles(legacySongsDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(legacySongsDirectory, legacyFile);
            var target = Path.Combine(newSongsDirectory, relative);
            if (File.Exists(target))
                continue;

            var parent = Path.GetDirectoryName(target);
            if (parent is not null)
                Directory.CreateDirectory(parent);

            File.Copy(legacyFile, target);
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Returns only the sanitized file name, not the full path. The extension is always ".pdf"
    /// whatever the upload had. For example, " ..Intro.. .pdf" yields "Intro.pdf", and a name made
    /// only of dots yields "cue.pdf".
    /// </summary>
    public async Task<string> SavePdfAsync(string musicianName, string songTitle, string originalFileName, Stream content, CancellationToken cancellationToken = default)
    {
        var musicianFolder = SanitizeSegment(musicianName, "Musician");
        var songFolder = SanitizeSegment(songTitle, "Song");
        var fileName = SanitizeSegment(Path.GetFileNameWithoutExtension(originalFileName), "cue") + ".pdf";

        var directory = Path.Combine(SongsDirectory, musicianFolder, "pdf", songFolder);
        Directory.CreateDirectory(directory);

        var targetPath = Path.Combine(directory, fileName);
        // FileMode.Create overwrites an earlier PDF with the same sanitized name in the same song
        // folder.
        await using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
        await content.CopyToAsync(fileStream, cancellationToken);

        return fileName;
    }

    /// <summary>
    /// Returns the number of musician folders that held the old title, not the number of files.
    /// Titles are used exactly as given, so they must match the folder names on disk.
    /// </summary>
    public int MoveSongFolders(string oldTitle, string newTitle, bool keepOld)
    {
        if (!IsFolderName(oldTitle) || !IsFolderName(newTitle) || oldTitle == newTitle)
            return 0;

        if (!Directory.Exists(SongsDirectory))
            return 0;

        var changed = 0;
        foreach (var musicianDir in Directory.GetDirectories(SongsDirectory))
        {
            var pdfRoot = Path.Combine(musicianDir, "pdf");
            var oldDir = Path.Combine(pdfRoot, oldTitle);
            if (!Directory.Exists(oldDir))
                continue;

            var newDir = Path.Combine(pdfRoot, newTitle);
            // This check comes after the equality test above, so it is true only when the titles
            // differ in letter case alone.
            var caseOnly = string.Equals(oldTitle, newTitle, StringComparison.OrdinalIgnoreCase);

            if (caseOnly)
            {
                // Going through a temporary name lets a case-only rename take effect where the
                // file system sees both names as the same folder. With keepOld nothing is changed
                // on disk, but the folder is still counted.
                if (!keepOld)
                {
                    var temp = oldDir + ".renaming";
                    Directory.Move(oldDir, temp);
                    Directory.Move(temp, newDir);
                }
                changed++;
            }
            else if (!keepOld && !Directory.Exists(newDir))
            {
                Directory.Move(oldDir, newDir);
                changed++;
            }
            else
            {
                // Merge path, used when the new folder already exists or the old one must be kept.
                // Only top-level files are handled, and a file whose name is already in the target
                // is left where it is.
                Directory.CreateDirectory(newDir);
                foreach (var file in Directory.GetFiles(oldDir))
                {
                    var destination = Path.Combine(newDir, Path.GetFileName(file));
                    if (File.Exists(destination))
                        continue;
                    if (keepOld)
                        File.Copy(file, destination);
                    else
                        File.Move(file, destination);
                }
                // The old folder is removed only once it is empty, so skipped files or subfolders
                // keep it alive.
                if (!keepOld && Directory.GetFileSystemEntries(oldDir).Length == 0)
                    Directory.Delete(oldDir);
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// Rejects empty or whitespace titles, titles with characters invalid in file names, titles
    /// made only of dots and spaces, and titles ending in a dot or space. For example, "Encore." is
    /// rejected even though "Encore" would be accepted.
    /// </summary>
    private static bool IsFolderName(string title)
    {
        if (string.IsNullOrWhiteSpace(title) || title.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return false;
        return title.Trim('.', ' ').Length > 0 && !title.EndsWith('.') && !title.EndsWith(' ');
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims spaces and dots from both ends.
    /// When nothing is left, the fallback is returned.
    /// </summary>
    private static string SanitizeSegment(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        var invalidChars = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Trim()
            .Select(c => invalidChars.Contains(c) ? '_' : c)
            .ToArray())
            .Trim(' ', '.');

        return string.IsNullOrEmpty(cleaned) ? fallback : cleaned;
    }
}
