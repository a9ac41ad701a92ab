/*
 * Exercises backup, restore and licensing through the hosted program and its HTTP endpoints. The
 * backup test makes a full round trip: a download token, the zip it yields, an upload that returns
 * a token, and a restore from that token. The other tests check refused files, the lock after the
 * trial has run out, and a key entered without a public key. Shared state that a test changes is
 * either put back or compared afterwards, so later tests in the collection see the same program.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Licensing;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

[Collection("Program")]
public sealed class SettingsJobTests(ServerFixture server)
{
    /// <summary>
    /// The shape of the upload reply; the lowercase property matches a JSON field named token.
    /// </summary>
    private sealed record Token(Guid token);

    [Fact]
    public async Task A_backup_downloads_once_and_an_uploaded_one_restores_with_its_counts_and_a_safety_copy()
    {
        var pdfs = server.Get<ISongPdfStorage>();
        await using (var pdf = new MemoryStream("%PDF-1.4 chart"u8.ToArray()))
            await pdfs.SavePdfAsync("Backup Player", "Backup Song", "chart.pdf", pdf);
        server.Store.Current.Musicians.Add(new Musician { Name = "Backup Player" });
        server.Store.NotifyChanged();
        // Counts taken before the data is cleared, to be matched against the restore result.
        var (musicians, setlists) = (server.Store.Current.Musicians.Count, server.Store.Current.Setlists.Count);
        var backup = server.Get<BackupService>();
        var client = server.CreateClient();

        var token = backup.PrepareDownload(includeAudio: false);
        var zip = await client.GetByteArrayAsync($"/api/backup/download/{token}");
        // The download token works only once: asking for it a second time returns not found.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/backup/download/{token}")).StatusCode);
        using (var archive = new ZipArchive(new MemoryStream(zip)))
        {
            Assert.Contains(archive.Entries, e => e.FullName == "appdata.json");
            Assert.Contains(archive.Entries, e => e.FullName.EndsWith("Backup Player/pdf/Backup Song/chart.pdf"));
        }

        server.Store.Current.Musicians.Clear();
        server.Store.NotifyChanged();
        using var upload = new HttpRequestMessage(HttpMethod.Post, "/api/backup/upload") { Content = new ByteArrayContent(zip) };
        upload.Headers.Add("X-SCL-Upload", "1");
        var uploaded = await (await client.SendAsync(upload)).Content.ReadFromJsonAsync<Token>();
        // Restores from the token the upload returned; the counts are those stored in the zip,
        // which still held the musician cleared above.
        var result = backup.RestoreUploaded(uploaded!.token);

        Assert.Equal((musicians, setlists), (result.Musicians, result.Setlists));
        Assert.True(result.PdfFiles >= 1);
        Assert.True(File.Exists(result.SafetyBackupPath));
        Assert.Contains(server.Store.Current.Musicians, m => m.Name == "Backup Player");
    }

    [Fact]
    public void A_file_that_is_not_a_backup_is_refused_and_nothing_changes()
    {
        var backup = server.Get<BackupService>();
        // The store serialized before the attempts; both failures must leave it exactly the same.
        var before = server.Get<JsonFileAppDataStore>().SerializeCurrent();

        var notZip = Assert.Throws<InvalidDataException>(() => backup.Restore(new MemoryStream("hello"u8.ToArray())));
        Assert.Contains("not a zip file", notZip.Message);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            archive.CreateEntry("other.txt");
        zip.Position = 0;
        Assert.Contains("no appdata.json", Assert.Throws<InvalidDataException>(() => backup.Restore(zip)).Message);
        Assert.Equal(before, server.Get<JsonFileAppDataStore>().SerializeCurrent());
    }

    [Fact]
    public async Task When_the_trial_has_run_out_editing_pages_lock_while_the_dashboard_and_tablets_work()
    {
        var license = server.Get<LicenseService>();
        var started = license.State.TrialStartedUtc;
        var client = server.CreateClient();
        Assert.DoesNotContain("Editing is locked", await client.GetStringAsync("/musicians"));

        // Moving the trial start 31 days back makes the trial run out without waiting; the finally
        // block restores it so later tests in the shared program can still edit.
        license.State.TrialStartedUtc = DateTime.UtcNow.AddDays(-31);
        try
        {
            Assert.False(license.CanEdit);
            foreach (var page in new[] { "/setlists", "/musicians", "/settings?tab=audio" })
                Assert.Contains("Editing is locked", await client.GetStringAsync(page));
            Assert.Contains("free trial has ended", await client.GetStringAsync("/setlists"));
            // The client page and the license tab carry no lock notice.
            Assert.DoesNotContain("Editing is locked", await client.GetStringAsync("/client"));
            Assert.DoesNotContain("Editing is locked", await client.GetStringAsync("/settings?tab=license"));
            using var stem = new HttpRequestMessage(HttpMethod.Post, "/api/stems?name=a.wav") { Content = new ByteArrayContent([1]) };
            stem.Headers.Add("X-SCL-Upload", "1");
            // Uploading a stem counts as an edit and is refused with 403 Forbidden.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(stem)).StatusCode);
        }
        finally { license.State.TrialStartedUtc = started; }
    }

    [Fact]
    public void A_key_entered_without_a_built_in_public_key_is_saved_and_said_to_be_unverifiable()
    {
        var license = server.Get<LicenseService>();
        // The key is trimmed before it is saved.
        license.SetLicenseKey("  made.up  ");
        Assert.Equal("made.up", license.State.LicenseKey);
        Assert.Contains("no license public key built in", license.LastMessage);
        Assert.False(license.HasValidKey);
        // An empty key goes back to trial mode.
        license.SetLicenseKey("");
        Assert.Equal("Reverted to trial mode.", license.LastMessage);
    }
}
