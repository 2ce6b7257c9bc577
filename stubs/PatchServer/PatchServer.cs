/*
 * Stand-in for the patch server. It serves a release folder over HTTP on its port, for any host
 * name that reaches it (127.0.0.1, or patch.example mapped there, the crash reports' host), as the
 * launcher's Updater asks for it ({channel}/manifest.json, manifest.sig, files/<path> with
 * percent-escaped segments, chunks/<sha256>) along with anything else in the folder, such as the
 * news feed, and answers 404 for what the folder lacks. It takes crash reports by POST
 * /reports/v1, keeps each body as a file under reports/ and answers 202. Each request is printed
 * with its answer.
 */
using System.Net;

namespace Stubs;

public sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public PatchServer(string root, int port)
    {
        _root = Path.GetFullPath(root);
        // Any host name: a prefix for 127.0.0.1 alone has HttpListener answer 400 to the crash
        // reports, which name patch.example.
        _listener.Prefixes.Add($"http://*:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/reports/v1")
            {
                var reports = Path.Combine(_root, "reports");
                Directory.CreateDirectory(reports);
                using (var file = File.Create(Path.Combine(reports, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json")))
                    request.InputStream.CopyTo(file);
                response.StatusCode = 202;
                return;
            }
            // The full path must stay inside the folder, so a request cannot read beside it.
            var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/')));
            if (request.HttpMethod != "GET" || !path.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            using var body = File.OpenRead(path);
            response.ContentLength64 = body.Length;
            body.CopyTo(response.OutputStream);
        }
        catch (Exception e) when (e is IOException or HttpListenerException)
        {
            // The launcher dropped the connection (a cancelled download); nothing is left to answer.
        }
        finally
        {
            // One line a request, so a run by hand shows what the launcher fetched.
            Console.WriteLine($"{request.HttpMethod} {request.Url!.AbsolutePath} {response.StatusCode}");
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
