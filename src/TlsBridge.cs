/*
 * Opens two loopback TCP listeners on OS-chosen ports and connects outward over TLS, either to the
 * configured endpoint or, when an alternate is given, to whichever measured channel is selected.
 * Every outbound connection goes through Connect, which limits connect plus handshake to ten
 * seconds and rejects anything below TLS 1.2. Start launches one accept loop per listener, each
 * with its own four-slot semaphore. DisposeAsync cancels the shared stopping token, stops both
 * listeners and awaits the loops and every tracked relay. Contracts sends one framed JSON request
 * at a time, and a release-required admission is latched into ControlUpdate so later calls answer
 * from it.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace DraleNo;

internal sealed partial class TlsBridge : IAsyncDisposable
{
    private readonly TlsEndpoint endpoint, alternate;
    /// <summary>
    /// Generated once per bridge, so every contract request from this instance carries the same 32
    /// random bytes after the preface.
    /// </summary>
    private readonly byte[] contractsToken = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// contractsRequests allows one Contracts exchange at a time; the two slot semaphores, four
    /// each, are handed to the login and session accept loops.
    /// </summary>
    private readonly SemaphoreSlim contractsRequests = new(1), loginSlots = new(4), sessionSlots = new(4);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Keyed by relay number; DisposeAsync awaits every task still stored here.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> relays = new();
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Asynchronous continuations keep awaiters from running inline on the thread that completes
    /// the source.
    /// </summary>
    private readonly TaskCompletionSource<Exception> failure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed at most once, through TrySetResult in Contracts, so the first release status
    /// received wins.
    /// </summary>
    private readonly TaskCompletionSource<ReleaseRequiredException> controlUpdate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal GameChannels Channels { get; private set; } = null!;
    /// <summary>
    /// Accessed only through Volatile, and set to the login channel's id when two endpoints are
    /// measured.
    /// </summary>
    private int selectedChannel;
    internal Task<ReleaseRequiredException> ControlUpdate => controlUpdate.Task;
    /// <summary>
    /// Reads exactly one status byte. 0 admits, 1 to 3 throw ReleaseRequiredException carrying that
    /// byte (so 2 yields status 2), and any other value is rejected as unknown.
    /// </summary>
    internal static async Task ReadAdmission(Stream server, CancellationToken token)
    {
        byte[] status = new byte[1];
        await server.ReadExactlyAsync(status, token);
        if (status[0] is >= 1 and <= 3) throw new ReleaseRequiredException(status[0]);
        if (status[0] != 0) throw new InvalidDataException("Unknown admission status");
    }
    internal sealed class SourceChangedException : Exception;
    private readonly string language;
    private readonly string presentation;
    private readonly LaunchVerification? verification;
    private readonly Action<string> diagnostic;
    private readonly X509ChainPolicy? testChainPolicy;
    private readonly TcpListener login, session;
    private Task? loginLoop, sessionLoop;
    private long nextRelay;
    private bool disposed;
    /// <summary>
    /// Language and presentation are validated before any socket is bound. A null diagnostic falls
    /// back to the per-process log file.
    /// </summary>
    internal TlsBridge(TlsEndpoint endpoint, X509ChainPolicy? testChainPolicy = null, string language = "russian", LaunchVerification? verification = null, string presentation = "new", Action<string>? diagnostic = null, TlsEndpoint alternate = null)
    {
        this.endpoint = endpoint;
        this.alternate = alternate;
        this.verification = verification;
        this.diagnostic = diagnostic ?? WriteDiagnostic;
        GameLanguage.Validate(language);
        this.language = language;
        GameInterface.Validate(presentation);
        this.presentation = presentation;
        this.testChainPolicy = testChainPolicy;
        login = Listen();
        // If the second bind fails, the first listener is stopped so a half-built bridge holds no
        // port.
        try { session = Listen(); }catch{ login.Stop(); throw; }
    }
    /// <summary>
    /// Real port numbers exist only because Listen binds port 0 and starts the listener
    /// immediately.
    /// </summary>
    internal int LoginPort => ((IPEndPoint)login.LocalEndpoint).Port;
    internal int SessionPort => ((IPEndPoint)session.LocalEndpoint).Port;
    internal IPAddress BoundAddress => ((IPEndPoint)login.LocalEndpoint).Address;
    internal Task<Exception> Failure => failure.Task;
    private static TcpListener Listen()
    {
        // Port 0 lets the OS assign a free port, and exclusive use stops another socket binding
        // the same address and port. The backlog of 4 matches the slot counts.
        TcpListener listener = new(IPAddress.Loopback, 0){ Server = { ExclusiveAddressUse = true } };
        listener.Start(4);
        return listener;
    }
    /// <summary>
    /// route defaults to the primary endpoint; ConnectHost, when set, is only the dial address,
    /// while Host is still the name the certificate must match. A timeout surfaces as
    /// OperationCanceledException, and on any failure both objects are disposed before rethrowing.
    /// </summary>
    private async Task<(TcpClient tcp, SslStream tls)> Connect(int port, CancellationToken token, TlsEndpoint route = null)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(ConnectTimeout);
        TcpClient? tcp = null;
        SslStream? tls = null;
        try
        {
            route ??= endpoint;
            tcp = new TcpClient { NoDelay = true };
            await tcp.ConnectAsync(route.ConnectHost ?? route.Host, port, deadline.Token);
            tls = new SslStream(tcp.GetStream(), false);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = route.Host, EnabledSslProtocols = SslProtocols.None, CertificateRevocationCheckMode = testChainPolicy is null ? X509RevocationMode.Online : X509RevocationMode.NoCheck, CertificateChainPolicy = testChainPolicy, EncryptionPolicy = EncryptionPolicy.RequireEncryption },
                deadline.Token);
            // Protocol choice is left to the OS (SslProtocols.None), so the negotiated version is
            // checked afterwards.
            if (tls.SslProtocol is not (SslProtocols.Tls12 or SslProtocols.Tls13))
                throw new AuthenticationException(L.Text("Сервер не согласовал TLS 1.2 или новее."));
            return (tcp, tls);
        }catch
        {
            tls?.Dispose();
            tcp?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// With an alternate, both endpoints are measured concurrently and the login channel is
    /// selected. Otherwise TLS connections to both primary ports are opened and closed at once, and
    /// any failure throws. Channels then stays null, which Contracts handles by falling back to the
    /// endpoint.
    /// </summary>
    internal async Task ValidateEndpoints(CancellationToken token)
    {
        if (alternate is not null)
        {
            var measured = await Task.WhenAll(Measure(endpoint, token), Measure(alternate, token));
            Channels = new(measured[0], measured[1]);
            Volatile.Write(ref selectedChannel, Channels.LoginId);
            return;
        }
        foreach (int port in new[] { endpoint.LoginPort, endpoint.SessionPort })
        {
            var connection = await Connect(port, token);
            using (connection.tcp)
            using (connection.tls) { }
        }
    }
    internal void Start()
    {
        // A second call throws rather than starting duplicate loops on the same listeners.
        if (loginLoop is not null) throw new InvalidOperationException("Bridge already started.");
        loginLoop = Accept(login, endpoint.LoginPort, true, loginSlots);
        sessionLoop = Accept(session, endpoint.SessionPort, false, sessionSlots);
    }
    /// <summary>
    /// Builds 8 bytes: "TIOT", 1, 0, then the port big-endian. For example, 8443 (0x20FB) ends in
    /// 0x20, 0xFB.
    /// </summary>
    internal static byte[] LoginPreface(int port)
    {
        if (port < 1024 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        return "TIOT"u8.ToArray().Concat(new byte[]{1,0,(byte)(port>>8),(byte)port}).ToArray();
    }

    /// <summary>
    /// Classifies why a relay ended. The socket code comes from the error or its inner exception; a
    /// cancelled vps_connect may also be the connect deadline, hence timeout_or_cancelled. A null
    /// error means end of stream.
    /// </summary>
    private sealed record RelayEnd(DateTime Time, string Operation, Exception? Error)
    {
        private SocketError? SocketErrorCode => ((Error as SocketException) ?? Error?.InnerException as SocketException)?.SocketErrorCode;
        internal string SocketCode => SocketErrorCode?.ToString() ?? "-";
        internal string ErrorName => Error?.GetType().Name ?? "-";
        internal string Event => SocketErrorCode is SocketError.ConnectionReset or SocketError.NetworkReset ? "reset" :
            SocketErrorCode == SocketError.TimedOut ? "timeout" :
            Error is OperationCanceledException ? (Operation == "vps_connect" ? "timeout_or_cancelled" : "cancelled") :
            Error is null ? "eof" : "error";
    }

    /// <summary>
    /// The 11-byte challenge is forwarded before the handoff status is read. Status 1 means the
    /// source changed, other nonzero values are rejected, and 0 starts a one-way copy from server
    /// to native until end of stream.
    /// </summary>
    internal static async Task CopyGameChannel(Stream server, Stream native, Action<string, Exception?> record, CancellationToken token)
    {
        byte[] challenge = new byte[11];
        await server.ReadExactlyAsync(challenge, token);
        await native.WriteAsync(challenge, token);
        byte[] status = new byte[1];
        await server.ReadExactlyAsync(status, token);
        if (status[0] == 1) throw new SourceChangedException();
        if (status[0] != 0) throw new InvalidDataException("Unknown game handoff status");
        await Copy(server, native, "vps_read", "native_write", record, token);
    }
    private static async Task Copy(Stream source, Stream target, string read, string write, Action<string, Exception?> record, CancellationToken token)
    {
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
        // operation tracks the side currently active, so a failure is recorded against the read or
        // the write that threw.
        string operation = read;
        try
        {
            while (true)
            {
                operation = read;
                int count = await source.ReadAsync(buffer.AsMemory(), token);
                // A zero-byte read is end of stream and is recorded with no error.
                if (count == 0) { record(operation, null); return; }
                operation = write;
                await target.WriteAsync(buffer.AsMemory(0, count), token);
            }
        }
        catch (Exception ex) { record(operation, ex); throw; }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer, true); }
    }
    private static readonly object LogLock = new();
    private static void WriteDiagnostic(string line)
    {
        // Diagnostics must never make a TLS relay fail silently or crash shutdown.
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleNo");
            Directory.CreateDirectory(directory);
            // One file per process ID; the lock serializes appends within this process. Only IO
            // and access errors are swallowed.
            lock (LogLock) File.AppendAllText(Path.Combine(directory, $"tls-relay-{Environment.ProcessId}.log"), line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    internal async Task<JsonElement> Contracts(object request, CancellationToken token)
    {
        if (verification is null) throw new InvalidOperationException("Verified game session required.");
        await contractsRequests.WaitAsync(token);
        try{
        // Once a release has been latched, its reply is returned without connecting.
        if(ControlUpdate.IsCompletedSuccessfully)return(await ControlUpdate).ControlReply();
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Twelve seconds covers the whole exchange, while Connect separately limits its own part
        // to ten.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(request);
        if (body.Length > 4096) throw new InvalidDataException("Contract request too large.");
        TlsEndpoint route=Channels?.Get(Volatile.Read(ref selectedChannel))??endpoint;
        var connection = await Connect(route.SessionPort, deadline.Token, route);
        using var tcp = connection.tcp;
        using var tls = connection.tls;
        byte[] frame = [.."TIOC"u8.ToArray(), 2, 0, 0, 0];
        // Bytes 6 and 7 hold the body length; a 300-byte body gives 0x01, 0x2C. The 4096 cap keeps
        // the checked cast in range.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), checked((ushort)body.Length));
        // The request is the 8-byte header, the verification preface minus its first 8 bytes, the
        // bridge token, then the JSON body.
        await tls.WriteAsync(frame.Concat(verification.Preface(SessionPort,language,"new")[8..]).Concat(contractsToken).Concat(body).ToArray(), deadline.Token);
        try{ await ReadAdmission(tls, deadline.Token); }catch(ReleaseRequiredException release){ controlUpdate.TrySetResult(release); return release.ControlReply(); }
        byte[] size = new byte[4];
        await tls.ReadExactlyAsync(size, deadline.Token);
        // The checked cast throws OverflowException for lengths above int.MaxValue before the
        // range test runs.
        int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(size));
        if (length is < 2 or > 65536) throw new InvalidDataException("Invalid contract response.");
        byte[] raw = new byte[length];
        await tls.ReadExactlyAsync(raw, deadline.Token);
        using JsonDocument doc=JsonDocument.Parse(raw);
        // Clone lets the returned element outlive the disposed document.
        return doc.RootElement.Clone();
        }finally{contractsRequests.Release();}
    }
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        // Cancellation and listener shutdown come first so pending accepts end and the loops can
        // finish before they are awaited.
        stopping.Cancel();
        login.Stop();
        session.Stop();
        if (loginLoop is not null) await Task.WhenAll(loginLoop, sessionLoop!);
        await Task.WhenAll(relays.Values);
        stopping.Dispose();
        loginSlots.Dispose();
        sessionSlots.Dispose();
    }
}
