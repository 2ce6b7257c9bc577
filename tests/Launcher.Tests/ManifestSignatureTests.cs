/*
 * Fetches a manifest through Updater from a server on loopback: signed with the stand-in release
 * key it is read, and with one byte changed it is refused before anything is parsed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using elreLix.Launcher;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Launcher.Tests;

public class ManifestSignatureTests
{
    [Fact]
    public async Task AGoodSignaturePassesAndOneChangedByteIsRefused()
    {
        var manifest = Encoding.UTF8.GetBytes("{\"build\":7,\"version\":\"1.2\",\"notes\":\"\",\"files\":[]}");
        var signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(manifest)) + "\n");
        var files = new Dictionary<string, byte[]> { ["/live/manifest.json"] = manifest, ["/live/manifest.sig"] = signature };
        var url = Serve(files);
        var updater = new Updater(LauncherConfig.Load("none") with { Url = url }, Path.GetTempPath());

        var fetched = await updater.FetchManifestAsync(CancellationToken.None);
        Assert.Equal((7, "1.2"), (fetched.build, fetched.version));

        files["/live/manifest.json"] = Encoding.UTF8.GetBytes("{\"build\":8,\"version\":\"1.2\",\"notes\":\"\",\"files\":[]}");
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => updater.FetchManifestAsync(CancellationToken.None));
        Assert.StartsWith("Patch signature is invalid.", refused.Message);
    }

    /// <summary>IEEE P1363 form: r then s, 32 bytes each.</summary>
    private static byte[] Sign(byte[] data)
    {
        using var reader = new StreamReader("release-signing-key.pem");
        var key = (ECPrivateKeyParameters)new PemReader(reader).ReadObject();
        var signer = new ECDsaSigner();
        signer.Init(true, new Org.BouncyCastle.Crypto.Parameters.ParametersWithRandom(key, new SecureRandom()));
        var rs = signer.GenerateSignature(System.Security.Cryptography.SHA256.HashData(data));
        return [.. rs[0].ToByteArrayUnsigned().PadLeft(32), .. rs[1].ToByteArrayUnsigned().PadLeft(32)];
    }

    /// <summary>Answers each GET with the bytes stored under its path, or 404.</summary>
    private static string Serve(Dictionary<string, byte[]> files)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return url;
    }
}

internal static class Bytes
{
    public static byte[] PadLeft(this byte[] value, int length) => [.. new byte[length - value.Length], .. value];
}
