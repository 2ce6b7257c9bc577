/*
 * The news feed as the window uses it: a feed served on 127.0.0.1 is fetched, cached and read back
 * from the cache; a bad download is rejected and leaves the cache alone; a bad cache gives no news.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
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

    /// <summary>Serves one response with the body on a free loopback port and fetches it.</summary>
    private async Task<LauncherFeed> FetchServedAsync(string body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var fetch = NewsFeed.FetchAsync($"http://127.0.0.1:{port}/news.json", CachePath, CancellationToken.None);
        var context = await listener.GetContextAsync();
        Assert.Equal("/news.json", context.Request.Url!.AbsolutePath);
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
        return await fetch;
    }
}
