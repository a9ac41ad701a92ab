/*
 * Declares song PDF storage: its root songs folder, saving one PDF from a stream for a musician
 * and song, and moving song folders between titles.
 */
namespace StageCueLive.Server.Services;

/// <summary>Where the song PDFs are kept: songs/&lt;musician&gt;/pdf/&lt;song&gt;/.</summary>
public interface ISongPdfStorage
{
    string SongsDirectory { get; }

    Task<string> SavePdfAsync(string musicianName, string songTitle, string originalFileName, Stream content, CancellationToken cancellationToken = default);

    int MoveSongFolders(string oldTitle, string newTitle, bool keepOld);
}
