/*
 * Reads launcher.cfg as the window does at start: keys matched without regard to case, section
 * headers and comments skipped, quotes dropped, and every missing key given its default.
 */
using elreLix.Launcher;

namespace Launcher.Tests;

public class LauncherConfigTests
{
    [Fact]
    public void MissingFileGivesEveryDefault()
    {
        var config = LauncherConfig.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "launcher.cfg"));

        Assert.Equal(new LauncherConfig("http://patch.updates.example:18080/", "live", "Binaries/valvoVex_Game.exe",
            false, "http://127.0.0.1/", "", ""), config);
    }

    [Fact]
    public void KeysAreReadAcrossSectionsWithCommentsSkippedAndUrlsNormalised()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path,
        [
            "[patch]",
            "; url=http://ignored.example/",
            "URL = http://127.0.0.1:18080",
            "channel=beta",
            "channel = \"test\"",
            "[game]",
            "game_exe=Game/Other.exe",
            "Verify_On_Start=TRUE",
            "server_host=play.example",
            "=orphan",
            "news_url=ftp://127.0.0.1/news.json",
        ]);

        var config = LauncherConfig.Load(path);

        // The url gains its closing slash; the later channel wins; a news address that is not
        // http or https is dropped.
        Assert.Equal(new LauncherConfig("http://127.0.0.1:18080/", "test", "Game/Other.exe",
            true, "http://127.0.0.1/", "play.example", ""), config);
        File.Delete(path);
    }

    [Fact]
    public void TheLivePatchHostOnItsNextPathIsSentToTheRoot()
    {
        Assert.Equal("http://patch.updates.example:18080/", valvoVex.Patching.PatchEndpoint.Normalize(" http://patch.updates.example:18080/next/ "));
        Assert.Equal("http://127.0.0.1:18080/next/", valvoVex.Patching.PatchEndpoint.Normalize("http://127.0.0.1:18080/next"));
    }
}
