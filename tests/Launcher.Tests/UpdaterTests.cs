/*
 * Runs Updater against the patch-server stand-in on loopback, with releases made by the release
 * tool stand-in: a whole update, a delta update of a chunked file, the failures the window reports
 * when an update cannot go on, and the launcher's own update. Also what an update pass leans on:
 * the running game found in the install, and crash reports sent to the server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using elreLix.Launcher;
using Stubs;
using valvoVex.Diagnostics;

namespace Launcher.Tests;

/// <summary>
/// Every test publishes from a small game folder holding a text file and a 3,000,000-byte pack,
/// with a PatchServer on a free loopback port serving the server folder; Dispose stops the server
/// before it deletes the whole folder.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
    private readonly PatchServer _server;
    private readonly string _url;
    /// <summary>
    /// Filled from Random(7) in the constructor, so the pack has the same bytes in every run; the
    /// delta test compares its fetched bytes against half this length.
    /// </summary>
    private readonly byte[] _pack = new byte[3_000_000];

    private string Game => Path.Combine(_dir, "game");
    private string Channel => Path.Combine(_dir, "server", "live");
    private string Install => Path.Combine(_dir, "install");

    public UpdaterTests()
    {
        // Game is what the release tool publishes; Install is the updater's target and starts
        // empty, so on the first pass every published file is outdated.
        Directory.CreateDirectory(Path.Combine(Game, "Data"));
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Game, "Data", "my file.txt"), "sample");
        new Random(7).NextBytes(_pack);
        File.WriteAllBytes(Path.Combine(Game, "Data", "world.pck"), _pack);
        var port = MainFormTests.FreePort();
        // The server serves the server folder, and releases go to server/live, which the "live"
        // channel under the URL reaches.
        _server = new PatchServer(Path.Combine(_dir, "server"), port);
        _url = $"http://127.0.0.1:{port}/";
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Loading a path with no file gives the defaults; the with expression then replaces only Url
    /// and Channel.
    /// </summary>
    private Updater NewUpdater(string channel = "live") =>
        new(LauncherConfig.Load("none") with { Url = _url, Channel = channel }, Install);

    private static Task<List<ManifestFile>> OutdatedAsync(Updater updater, Manifest manifest) =>
        updater.FindOutdatedAsync(manifest, (_, _) => { }, CancellationToken.None);

    /// <summary>
    /// Runs one full pass and returns the second argument of the last progress report, which the
    /// delta test takes as the bytes fetched.
    /// </summary>
    private async Task<long> UpdateAsync()
    {
        var updater = NewUpdater();
        var manifest = await updater.FetchManifestAsync(CancellationToken.None);
        long total = 0;
        await updater.DownloadAsync(await OutdatedAsync(updater, manifest), (_, all, _) => total = all, CancellationToken.None);
        // A new Updater does the check, so nothing the downloading one kept in memory can make it
        // pass.
        Assert.Empty(await OutdatedAsync(NewUpdater(), manifest));
        return total;
    }

    [Fact]
    public async Task AReleaseIsVerifiedAndDownloadedUntilNothingIsOutdated()
    {
        ReleaseTool.Make(Game, Channel, "1.0", 1);
        var updater = NewUpdater();
        var manifest = await updater.FetchManifestAsync(CancellationToken.None);

        var outdated = await OutdatedAsync(updater, manifest);
        // The expected order is the manifest's: game files in ordinal order with '/' separators,
        // then the helper that ReleaseTool always appends.
        Assert.Equal(["Data/my file.txt", "Data/world.pck", "valvoVex_LauncherUpdate.exe"], outdated.Select(file => file.path));
        await updater.DownloadAsync(outdated, (_, _, _) => { }, CancellationToken.None);

        Assert.Equal(_pack, File.ReadAllBytes(Path.Combine(Install, "Data", "world.pck")));
        Assert.Empty(await OutdatedAsync(NewUpdater(), manifest));
    }

    [Fact]
    public async Task AChangedChunkedFileIsRebuiltFetchingOnlyItsChangedChunks()
    {
        ReleaseTool.Make(Game, Channel, "1.0", 1);
        await UpdateAsync();
        // These are the chunk files of release 1.0, kept so that they can be deleted once 1.1 is
        // published.
        var held = Directory.GetFiles(Path.Combine(Channel, "chunks"));
        // Zeroing 100 bytes at offset 1,500,000 changes the pack near its middle, so the chunks
        // away from that offset keep their content.
        Array.Clear(_pack, 1_500_000, 100);
        File.WriteAllBytes(Path.Combine(Game, "Data", "world.pck"), _pack);
        // A chunk is stored under its hash, so the unchanged pieces of 1.1 land on the same names
        // as in held, and the deletion below removes them too, while the changed ones remain.
        ReleaseTool.Make(Game, Channel, "1.1", 2);
        // The chunks the install already holds, and the whole file, are taken off the server, so
        // the update can only succeed by reusing local chunks and fetching the changed ones.
        foreach (var chunk in held) File.Delete(chunk);
        File.Delete(Path.Combine(Channel, "files", "Data", "world.pck"));

        var fetched = await UpdateAsync();

        // At least one byte had to come from the server, and less than half of the 3,000,000-byte
        // file may, so at most 1,500,000.
        Assert.InRange(fetched, 1, _pack.Length / 2);
        Assert.Equal(_pack, File.ReadAllBytes(Path.Combine(Install, "Data", "world.pck")));
    }

    [Fact]
    public async Task AFileWhoseBodyFailsItsHashIsTriedThreeTimesThenRefused()
    {
        ReleaseTool.Make(Game, Channel, "1.0", 1);
        // "SAMPLE" has the size of "sample" but not its hash, while manifest.json and its
        // signature stay untouched and still valid.
        File.WriteAllText(Path.Combine(Channel, "files", "Data", "my file.txt"), "SAMPLE");
        var updater = NewUpdater();
        var manifest = await updater.FetchManifestAsync(CancellationToken.None);
        // Only the corrupted file is downloaded, so the three tries and their waits cover that
        // file alone.
        var outdated = (await OutdatedAsync(updater, manifest)).Where(file => file.path == "Data/my file.txt").ToList();
        var clock = Stopwatch.StartNew();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(outdated, (_, _, _) => { }, CancellationToken.None));

        Assert.Equal("Downloaded file is corrupt: Data/my file.txt", error.Message);
        // Two waits between the three tries: one second, then two.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(3));
        // GetFiles would throw on a missing folder, so this shows the Data folder was made but
        // holds neither the bad body nor a partial copy.
        Assert.Empty(Directory.GetFiles(Path.Combine(Install, "Data")));
    }

    [Fact]
    public async Task ReleasesTheWindowCannotUpdateFromAreRefused()
    {
        // No release was ever published on the beta channel, so the server answers 404, which
        // comes back as an HttpRequestException with that status code.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => NewUpdater("beta").FetchManifestAsync(CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

        ReleaseTool.Make(Game, Channel, "1.0", 1);
        var manifest = File.ReadAllBytes(Path.Combine(Channel, "manifest.json"));
        // Flipping the lowest bit of the middle byte leaves the JSON the same length but no longer
        // matching manifest.sig.
        manifest[manifest.Length / 2] ^= 1;
        File.WriteAllBytes(Path.Combine(Channel, "manifest.json"), manifest);
        var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdater().FetchManifestAsync(CancellationToken.None));
        Assert.Equal("Patch signature is invalid. The update server cannot be trusted.", tampered.Message);

        var json = Encoding.UTF8.GetBytes("{\"build\":1,\"version\":\"1\",\"notes\":\"\",\"files\":[{\"path\":\"../evil.exe\",\"size\":1,\"sha256\":\"" + new string('0', 64) + "\"}]}");
        File.WriteAllBytes(Path.Combine(Channel, "manifest.json"), json);
        // This manifest is signed with the key file read from the working directory, so its
        // rejection comes from the path check and not from the signature; the all-zero hash is
        // never compared.
        File.WriteAllText(Path.Combine(Channel, "manifest.sig"), Convert.ToBase64String(ReleaseTool.Sign(json, "release-signing-key.pem")));
        var unsafePath = await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdater().FetchManifestAsync(CancellationToken.None));
        Assert.Equal("Invalid manifest file: ../evil.exe", unsafePath.Message);

        // With the server stopped, the request gets no HTTP answer at all, so there is no status
        // code, only a ConnectionError.
        _server.Dispose();
        var unreachable = await Assert.ThrowsAsync<HttpRequestException>(() => NewUpdater().FetchManifestAsync(CancellationToken.None));
        Assert.Equal((null, HttpRequestError.ConnectionError), (unreachable.StatusCode, unreachable.HttpRequestError));
    }

    [Fact]
    public async Task TheLauncherNeedsAnUpdateOnceItsConfigDiffersFromTheRelease()
    {
        var launcher = Path.Combine(_dir, "launcher");
        Directory.CreateDirectory(launcher);
        File.WriteAllText(Path.Combine(launcher, "Launcher.exe"), "launcher");
        File.WriteAllText(Path.Combine(launcher, "launcher.cfg"), "channel=live");
        // With launcherDir set, the manifest carries a descriptor for Launcher.exe and
        // launcher.cfg, and those two files are not copied under files/.
        ReleaseTool.Make(Game, Channel, "1.0", 1, launcherDir: launcher);
        foreach (var name in new[] { "Launcher.exe", "launcher.cfg" })
            File.Copy(Path.Combine(launcher, name), Path.Combine(Install, name));
        var updater = NewUpdater();
        var manifest = await updater.FetchManifestAsync(CancellationToken.None);
        // The install holds copies of both launcher files, so it matches the descriptor.
        Assert.False(updater.NeedsLauncherUpdate(manifest));

        // Same size, other bytes: only the hash tells them apart.
        File.WriteAllText(Path.Combine(Install, "launcher.cfg"), "channel=beta");
        Assert.True(updater.NeedsLauncherUpdate(manifest));
    }

    [Fact]
    public void AGameRunningFromTheInstallIsFoundBeforeAnUpdate()
    {
        // A native program under the game's name: Mono runs a managed game under its own name.
        var binaries = Directory.CreateDirectory(Path.Combine(Install, "Binaries")).FullName;
        // Copying /bin/sleep ties this test to a system that has that program.
        File.Copy("/bin/sleep", Path.Combine(binaries, "valvoVex_Game"));
        using var game = Process.Start(Path.Combine(binaries, "valvoVex_Game"), "30")!;
        try
        {
            // The process runs from Install/Binaries, so its parent folder Install finds none, and
            // only the folder holding the executable does.
            Assert.Empty(GameUpdateGuard.RunningIn(Install));
            var running = GameUpdateGuard.RunningIn(binaries);
            Assert.Equal(game.Id, Assert.Single(running).Id);
            // The caller disposes the Process objects that RunningIn returns.
            running[0].Dispose();
        }
        finally { game.Kill(); }
    }

    [Fact]
    public async Task CrashReportsTenMinutesOldAreSentToTheReportEndpoint()
    {
        var folder = Path.Combine(_dir, "reports");
        // Reports go to the reports folder, and the server keeps what it receives under
        // server/reports.
        var reports = new CrashReports(folder, endpoint: new Uri(_url + "reports/v1"));
        reports.Record("launcher", "game-exit", code: 3);
        var old = Assert.Single(Directory.GetFiles(folder));
        var body = File.ReadAllText(old);
        // Backdating by 11 minutes puts the first report past the ten-minute mark, while the one
        // recorded next stays fresh.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-11));
        reports.Record("launcher", "startup-failed", new TimeoutException());

        await reports.SendPendingAsync();

        Assert.DoesNotContain(old, Directory.GetFiles(folder));
        Assert.Single(Directory.GetFiles(folder));
        // The sent file is gone and only the fresh report is left, and the server holds the sent
        // body unchanged.
        Assert.Equal(body, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_dir, "server", "reports")))));
    }
}
