/*
 * The launcher's news feed: a list of entries and the home page the feed names. LoadCache reads the
 * copy kept on disk, so news shows before any request; FetchAsync downloads a fresh feed and
 * replaces that copy, but only once the download has parsed, so a bad response never spoils it.
 */
using System.Net.Http;
using System.Text.Json;

namespace elreLix.Launcher;

/// <summary>One entry, shown in the list by title and date and in full by the detail view.</summary>
internal sealed record NewsItem(string Title, string Date, string Text);

internal sealed class LauncherFeed
{
    // A JSON null or a missing key becomes an empty value, so the window never checks for null.
    public List<NewsItem> Items { get; init => field = value ?? []; } = [];
    public string Homepage { get; init => field = value ?? ""; } = "";
}

internal static class NewsFeed
{
    private static readonly HttpClient Http = new();
    // Case-insensitive like the update manifest, so Title, title and TITLE all bind.
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static LauncherFeed LoadCache(string path)
    {
        // The window's constructor calls this, so a missing, unreadable or damaged cache means no
        // news rather than no window.
        try { return Parse(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException) { return new(); }
    }

    public static async Task<LauncherFeed> FetchAsync(string url, string cachePath, CancellationToken token)
    {
        var json = await Http.GetStringAsync(new Uri(url), token);
        var feed = Parse(json);
        // The document is cached as it came, and only after it parsed.
        File.WriteAllText(cachePath, json);
        return feed;
    }

    /// <summary>
    /// A document that is not a feed object throws JsonException; a JSON null, or a null entry that
    /// the list could not draw, throws InvalidDataException.
    /// </summary>
    private static LauncherFeed Parse(string json) =>
        JsonSerializer.Deserialize<LauncherFeed>(json, Options) is { } feed && !feed.Items.Contains(null!)
            ? feed : throw new InvalidDataException("News feed is empty or invalid.");
}
