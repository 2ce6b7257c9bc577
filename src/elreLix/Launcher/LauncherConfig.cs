/*
 * Reads the launcher's key=value settings file into a record, using a default for every missing
 * key, so a missing file yields all defaults. Section headers are ignored, so keys from every
 * section go into one table.
 */
namespace elreLix.Launcher;

internal sealed record LauncherConfig(
    string Url, string Channel, string GameExe, bool VerifyOnStart,
    string Homepage, string ServerHost, string NewsUrl = "")
{
    public static LauncherConfig Load(string path)
    {
        // Keys are matched without regard to case, and a later duplicate overwrites an earlier
        // one.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path))
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                // Skips section headers, ';' comments and lines without an '=' or starting with
                // one; for a line like `name = "x"` the stored value is x.
                if (!line.StartsWith('[') && !line.StartsWith(';') && equals > 0)
                    values[line[..equals].Trim()] = line[(equals + 1)..].Trim().Trim('"');
            }
        return new LauncherConfig(
            valvoVex.Patching.PatchEndpoint.Normalize(values.GetValueOrDefault("url")),
            values.GetValueOrDefault("channel", "live"),
            values.GetValueOrDefault("game_exe", "Binaries/valvoVex_Game.exe"),
            values.GetValueOrDefault("verify_on_start", "false")
                .Equals("true", StringComparison.OrdinalIgnoreCase),
            values.GetValueOrDefault("homepage", "http://127.0.0.1/"),
            values.GetValueOrDefault("server_host", ""),
            WebAddress(values.GetValueOrDefault("news_url")));
    }

    // Only an http or https address is ever handed to the news control.
    internal static string WebAddress(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var web)
            && (web.Scheme == Uri.UriSchemeHttps || web.Scheme == Uri.UriSchemeHttp)
            ? web.AbsoluteUri : "";
}
