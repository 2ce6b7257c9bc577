/*
 * Stand-ins for the newer .NET members the launcher calls that .NET Framework 4.8 (and Mono, which
 * runs it here) lacks and that the Polyfill package does not cover:
 * - Application.SetHighDpiMode (ApplicationConfiguration): marks the process system-DPI-aware
 *   through user32 on Windows; elsewhere there is nothing to set.
 * - GC.GetGCMemoryInfo().TotalAvailableMemoryBytes (Hardware.Detect): the machine's physical
 *   memory, which Visual Basic's ComputerInfo reports on Windows and under Mono alike.
 * - HttpRequestException.StatusCode and .HttpRequestError (MainForm.RunAsync): net48 keeps the
 *   status of a failed response only in the message EnsureSuccessStatusCode writes, "... 404 (Not
 *   Found)", and the kind of a failed connection in the inner exception: a SocketException where
 *   Mono's handler sends the request, a WebException where .NET Framework's does.
 * - ECDsa.Create() and ImportSubjectPublicKeyInfo (Updater.FetchManifestAsync): net48 cannot import
 *   a DER SubjectPublicKeyInfo and Mono's ECDsa.Create() is not implemented, so this ECDsa, which
 *   Updater's own namespace finds first, verifies with BouncyCastle. Like .NET's, it hashes the data
 *   with the algorithm asked for and takes the signature in IEEE P1363 form (r then s).
 * `await using` on streams needs IAsyncDisposable, which net48 streams lack; those statements are
 * plain `using`, which disposes the same way.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware }
}

namespace System.Net.Http
{
    /// <summary>The kinds of connection failure that the inner exceptions on net48 and Mono tell apart.</summary>
    internal enum HttpRequestError { Unknown, NameResolutionError, ConnectionError, SecureConnectionError, InvalidResponse, ResponseEnded }
}

namespace System
{
    internal readonly record struct GCMemoryInfo(long TotalAvailableMemoryBytes);
}

// In the global namespace, so that ApplicationConfiguration, which has none, sees it too.
internal static class Net48Compat
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => !OperatingSystem.IsWindows() || SetProcessDPIAware();
    }

    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo() =>
            new((long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory);
    }

    extension(HttpRequestException exception)
    {
        public HttpStatusCode? StatusCode =>
            Regex.Match(exception.Message, @"\b([1-5][0-9][0-9]) \(") is { Success: true } status
                ? (HttpStatusCode)int.Parse(status.Groups[1].Value) : null;

        public HttpRequestError HttpRequestError => exception.InnerException switch
        {
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData }
                or WebException { Status: WebExceptionStatus.NameResolutionFailure } => HttpRequestError.NameResolutionError,
            SocketException or WebException { Status: WebExceptionStatus.ConnectFailure } => HttpRequestError.ConnectionError,
            AuthenticationException or WebException { Status: WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure }
                => HttpRequestError.SecureConnectionError,
            WebException { Status: WebExceptionStatus.ServerProtocolViolation } => HttpRequestError.InvalidResponse,
            IOException or WebException { Status: WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure }
                => HttpRequestError.ResponseEnded,
            _ => HttpRequestError.Unknown,
        };
    }
}

namespace elreLix.Launcher
{
    /// <summary>Verifies ECDSA signatures with BouncyCastle; it holds a public key only.</summary>
    internal sealed class ECDsa : System.Security.Cryptography.ECDsa
    {
        private ECPublicKeyParameters? _key;

        public static new ECDsa Create() => new();

        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            _key = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
            bytesRead = source.Length;
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using var hash = IncrementalHash.CreateHash(hashAlgorithm);
            hash.AppendData(data, offset, count);
            return hash.GetHashAndReset();
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            // P1363 gives r and s the field's byte length each, so any other length is no signature.
            var half = (_key!.Parameters.Curve.FieldSize + 7) / 8;
            if (signature.Length != 2 * half) return false;
            var verifier = new ECDsaSigner();
            verifier.Init(false, _key);
            return verifier.VerifySignature(hash, new Org.BouncyCastle.Math.BigInteger(1, signature, 0, half),
                new Org.BouncyCastle.Math.BigInteger(1, signature, half, half));
        }

        public override byte[] SignHash(byte[] hash) => throw new NotSupportedException();
    }
}
