/*
 * The news feed as the window uses it: a feed served by the patch-server stand-in is fetched,
 * cached and read back from the cache; a bad download is rejected and leaves the cache alone; a
 * bad cache gives no news.
 */
using System.Text.Json;
using elreLix.Launcher;

namespace Launcher.Tests;

public sealed class NewsTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private string CachePath => Path.Combine(_dir, "launcher-news.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ServedFeedIsFetchedCachedAndLoadedFromTheCache()
    {
        // Keys in other letter cases bind as the manifest's do.
        var feed = await FetchServedAsync(
            """{"Homepage": "https://news.test/", "ITEMS": [{"title": "Patch 1.4", "Date": "2024-05-01", "text": "New map."}]}""");

        Assert.Equal("https://news.test/", feed.Homepage);
        Assert.Equal([new NewsItem("Patch 1.4", "2024-05-01", "New map.")], feed.Items);
        var cached = NewsFeed.LoadCache(CachePath);
        Assert.Equal("https://news.test/", cached.Homepage);
        Assert.Equal(feed.Items, cached.Items);
    }

    [Theory]
    [InlineData("{\"items\": [", typeof(JsonException))]
    [InlineData("null", typeof(InvalidDataException))]
    [InlineData("{\"items\": [null]}", typeof(InvalidDataException))]
    public async Task InvalidFeedIsRejectedAndTheCacheKept(string body, Type expected)
    {
        File.WriteAllText(CachePath, "old");

        var error = await Record.ExceptionAsync(() => FetchServedAsync(body));

        Assert.IsType(expected, error, exactMatch: false);
        Assert.Equal("old", File.ReadAllText(CachePath));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"items\": [")]
    [InlineData("null")]
    public void MissingOrBrokenCacheGivesAnEmptyFeed(string? cache)
    {
        if (cache is not null) File.WriteAllText(CachePath, cache);

        var feed = NewsFeed.LoadCache(CachePath);

        Assert.Empty(feed.Items);
        Assert.Equal("", feed.Homepage);
    }

    /// <summary>Serves the body with the patch-server stand-in and fetches it.</summary>
    private async Task<LauncherFeed> FetchServedAsync(string body)
    {
        var served = Directory.CreateDirectory(Path.Combine(_dir, "served")).FullName;
        File.WriteAllText(Path.Combine(served, "news.json"), body);
        var port = MainFormTests.FreePort();
        using var server = new Stubs.PatchServer(served, port);
        return await NewsFeed.FetchAsync($"http://127.0.0.1:{port}/news.json", CachePath, CancellationToken.None);
    }
}
