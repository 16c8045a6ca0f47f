/*
 * Runs InstallJob and InstallTarget against a local HTTP server that serves a temporary shelf
 * folder signed with a fresh P-256 key, whose public half goes to the job. Each test gets its own
 * shelf and target folder from the constructor, and Dispose deletes both. Progress records are
 * kept in order, so tests can check phase codes and which files were downloaded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolviMex.Updater;
using Xunit;

namespace SolviMex.Tests;

/// <summary>
/// Kurulumun işleri, pencerenin çağırdığı gibi, geçici bir rafla.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private readonly string _shelf = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// A "SolviMex" child that does not exist yet, so the install must create it; Dispose removes
    /// its parent.
    /// </summary>
    private readonly string _dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SolviMex");
    private readonly ShelfServer _server;
    private readonly InstallJob _job;
    private readonly List<Progress> _progress = new();

    public SetupTests()
    {
        Directory.CreateDirectory(OnShelf("data"));
        File.WriteAllText(OnShelf("info.json"), "{\"status\":\"online\",\"launcher\":{\"version\":\"2.1.0\"}}");
        var files = new List<ShelfFile>();
        foreach (var (path, text) in new[] { ("SolviMex.exe", "exe"), ("data/a.bin", "aaaa") })
        {
            File.WriteAllText(OnShelf(path), text);
            // text.Length equals the UTF-8 byte count only because these texts are ASCII.
            files.Add(new(path, text.Length, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))));
        }
        byte[] raf = JsonSerializer.SerializeToUtf8Bytes(new Shelf("1.4.0", files));
        // The key lives only for the constructor, so only the job built with its exported public
        // key accepts this signature.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllBytes(OnShelf("raf.json"), raf);
        File.WriteAllBytes(OnShelf("raf.json.sig"), key.SignData(raf, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        _server = new ShelfServer(_shelf);
        _job = new InstallJob(_server.BaseUrl, "1.0.0", key.ExportSubjectPublicKeyInfoPem());
        _job.OnProgress += _progress.Add;
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_shelf, true);
        Directory.Delete(Path.GetDirectoryName(_dir)!, true);
    }

    private string OnShelf(string path) => Path.Combine(_shelf, path);

    private string In(string path) => Path.Combine(_dir, path);

    private Task<InstallJob.Result> Install(CancellationToken ct = default) =>
        _job.RunAsync(new InstallJob.Options { TargetDir = _dir, Language = "en" }, ct);

    [Fact]
    public void TextsSwitchLanguage()
    {
        Strings.Lang = "en";
        Assert.Equal("SolviMex 1.4.0 is installed in this folder.", Strings.F("setup.existing", "1.4.0"));
        // Lang is static and shared with other tests, so this one sets it back to "tr".
        Strings.Lang = "tr";
        Assert.Equal("Bu klasörde SolviMex 1.4.0 kurulu.", Strings.F("setup.existing", "1.4.0"));
        // 1536*1024 bytes is 1.5 MB, and 2048 B/s is "2 KB/s".
        Assert.Equal(("512 B", "1.5 MB", "2 KB/s"), (Fmt.Size(512), Fmt.Size(1536 * 1024), Fmt.Speed(2048)));
        Assert.Equal(("2:30", "1:01:40", "-"), (Fmt.Eta(150, 1), Fmt.Eta(3700, 1), Fmt.Eta(5, 0)));
    }

    [Fact]
    public async Task ProbeReadsTheSignedShelfAndRefusesOneNotSignedByTheKey()
    {
        await _job.ProbeAsync(default);
        Assert.Equal(("online", "2.1.0", "1.4.0"), (_job.Info.status, _job.Info.launcher?.version, _job.Remote?.version));
        Directory.CreateDirectory(In("data"));
        File.WriteAllText(In("data/a.bin"), "zzzz");
        // 3 + 4 = 7 bytes in total. The rewritten a.bin keeps its 4-byte length, so the size-only
        // estimate counts just the 3-byte exe.
        Assert.Equal((7, 3), (_job.InstalledBytes, _job.DownloadEstimate(_dir)));

        // A job with the built-in key rejects a shelf signed by the test key.
        await Assert.ThrowsAsync<InvalidDataException>(() => new InstallJob(_server.BaseUrl, "1.0.0").ProbeAsync(default));
        // One appended byte changes the data, so the old signature no longer matches.
        File.AppendAllText(OnShelf("raf.json"), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => _job.ProbeAsync(default));
    }

    [Fact]
    public void FolderIsValidatedNormalizedAndItsRecordRead()
    {
        Assert.All(new[] { "", "relative/dir", OnShelf("raf.json") }, dir => Assert.NotNull(InstallTarget.Validate(dir)));
        Assert.Null(InstallTarget.Validate(_dir));
        Assert.Equal((_dir, "/"), (InstallTarget.Normalize(" " + _dir + "//"), InstallTarget.Normalize("/")));
        Directory.CreateDirectory(_dir);
        File.WriteAllText(In("raf.json"), "{bozuk");
        // A corrupt record still counts as installed but yields no version.
        Assert.Equal((true, null), (InstallTarget.IsInstalled(_dir), InstallTarget.ExistingVersion(_dir)));
    }

    [Fact]
    public async Task InstallThenRepairFetchesOnlyTheDamagedFile()
    {
        Assert.True((await Install()).Ok);
        // Distinct keeps first-seen order, so this also checks the phase sequence.
        Assert.Equal(["baglaniyor", "dogrulaniyor", "indiriliyor", "hazir"], _progress.Select(p => p.Phase).Distinct());
        Assert.Equal(File.ReadAllBytes(OnShelf("raf.json")), File.ReadAllBytes(In("raf.json")));
        Assert.Equal(("en", "1.4.0"), (File.ReadAllText(In("lang.txt")), InstallTarget.ExistingVersion(_dir)));

        File.WriteAllText(In("data/a.bin"), "zzzz");
        _progress.Clear();
        Assert.True((await Install()).Ok);
        // The exe still matches, so only the damaged file is downloaded again.
        Assert.Equal(["data/a.bin"], _progress.Where(p => p.Phase == "indiriliyor").Select(p => p.Detail).Distinct());
        Assert.Equal("aaaa", File.ReadAllText(In("data/a.bin")));
    }

    [Fact]
    public async Task DamagedDownloadFailsNamingItAndCancelReportsCancelled()
    {
        // Changed after signing, so the file keeps its size but fails the hash check; the record
        // is never written.
        File.WriteAllText(OnShelf("data/a.bin"), "bbbb");
        InstallJob.Result damaged = await Install();
        Assert.Contains("data/a.bin", damaged.Error);
        Assert.False(File.Exists(In("data/a.bin")));
        Assert.False(damaged.Ok || InstallTarget.IsInstalled(_dir));

        using var cts = new CancellationTokenSource();
        // Cancels as the download phase starts, so the next request sees a cancelled token.
        _job.OnPhase += _ => cts.Cancel();
        InstallJob.Result cancelled = await Install(cts.Token);
        Assert.Equal((false, true), (cancelled.Ok, cancelled.Cancelled));
    }

    [Fact]
    public async Task UninstallKeepsForeignFilesUnlessForced()
    {
        await Install();
        InstallTarget.RunUninstall(_dir, force: false);
        // With no foreign files left, the non-forced uninstall removes the folder.
        Assert.False(Directory.Exists(_dir));

        await Install();
        File.WriteAllText(In("notes.txt"), "");
        InstallTarget.RunUninstall(_dir, force: false);
        // The foreign file survives, and so does the folder; only files are listed, so the empty
        // data folder does not show.
        Assert.Equal([In("notes.txt")], Directory.GetFiles(_dir, "*", SearchOption.AllDirectories));
        InstallTarget.RunUninstall(_dir, force: true);
        Assert.False(Directory.Exists(_dir));
    }
}
