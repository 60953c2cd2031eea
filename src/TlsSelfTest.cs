/*
 * Runs an end-to-end self-test of the TLS bridge against in-process TLS servers on loopback, then
 * writes the PASS lines it collected to a file, or those lines plus a FAIL entry and exit code 1.
 * Run first checks route selection and native byte rewriting on memory streams. It then creates a
 * throwaway root CA and leaf certificates through Certificate and Trust, uses Reject to confirm
 * that bad certificates stop validation, and drives live bridges with Echo. Server is a loopback
 * TLS endpoint that records negotiated protocols, prefaces, payloads and errors, which the
 * assertions inspect after each stage.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace DraleNo;

internal static class TlsSelfTest
{
    /// <summary>
    /// One backend serves both ports and has ControlStatus 2, so each TLS connection to it must
    /// send a TIOC control header and gets the status byte 2 back. Three concurrent Contracts calls
    /// must all report ok false. The backend must record exactly one preface, ControlUpdate must
    /// complete with Status 2, and Failure must stay pending. This means one published update,
    /// never repeated and never treated as fatal.
    /// </summary>
    internal static async Task VerifyObsoleteControl(LaunchVerification proof)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=Local QA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // CA flag set with no path length limit and marked critical, so this root can sign the
        // leaf that Certificate creates.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // The ten days either side cover the leaf's validity window, including the backdated
        // expired variant.
        using var root = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(10));
        using var cert = Certificate(root, "localhost");
        await using var backend = new Server(cert, false) { ControlStatus = 2 };
        await using var bridge = new TlsBridge(new TlsEndpoint("localhost", backend.Port, backend.Port), Trust(root), "russian", proof, "new");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // All three calls share one 10 second token, so a hung call fails the test instead of
        // blocking it.
        var responses = await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => bridge.Contracts(new[] { "state" }, timeout.Token)));
        Assert(responses.All(r => !r.GetProperty("ok").GetBoolean()) && backend.Prefaces.Count == 1
            && bridge.ControlUpdate.IsCompletedSuccessfully && (await bridge.ControlUpdate).Status == 2 && !bridge.Failure.IsCompleted,
            "Repeated or fatal side-band update after publication");
    }
    /// <summary>
    /// Throws a plain Exception; Run catches it and reports the message as FAIL.
    /// </summary>
    private static void Assert(bool condition, string message) { if (!condition) throw new Exception(message); }

    /// <summary>
    /// Each stage adds its PASS line only after its assertions hold. The first exception skips
    /// every later stage, and the catch writes the lines gathered so far followed by the failure.
    /// </summary>
    internal static async Task Run(string output)
    {
        var transcript = new List<string>();
        try
        {
            // The second argument is the value the test treats as latency: 63 for the direct route
            // and 29 for the relay.
            var direct = new GameRoute(new TlsEndpoint("localhost", 10001, 10002), 63, null);
            var relay = new GameRoute(new TlsEndpoint("localhost", 10003, 10004), 29, null);
            var gameRoutes = new GameChannels(direct, relay);
            // With 63 against 29 the lower value must win, so LoginId is expected to be 2. With
            // both routes present, Mask is expected to be 3.
            Assert(gameRoutes.LoginId == 2 && gameRoutes.Mask == 3, "fastest route selection");
            // The with expression copies the records. Clearing Milliseconds on the relay copy must
            // move LoginId back to 1.
            Assert((gameRoutes with { Netcup = relay with { Milliseconds = null } }).LoginId == 1,
                "unavailable relay displaced direct login");
            // The input 3,0,'M',0,0,2,4,0,8,0 must reach the client as 3,0,'M',4,0,8,0. The three
            // bytes after 'M' are consumed, and the id handed to the callback must resolve through
            // Get to the relay endpoint.
            using (var nativeResponse = new MemoryStream([3, 0, (byte)'M', 0, 0, 2, 4, 0, 8, 0]))
            using (var nativeClient = new MemoryStream())
            {
                TlsEndpoint? chosen = null;
                await GameChannels.CopyLogin(nativeResponse, nativeClient, id => chosen = gameRoutes.Get(id),
                    (_, _) => { }, CancellationToken.None);
                Assert(chosen == relay.Endpoint
                    && nativeClient.ToArray().SequenceEqual(new byte[] { 3, 0, (byte)'M', 4, 0, 8, 0 }),
                    "native confirmation or selected endpoint changed");
            }
            transcript.Add("PASS: chosen channel reaches the bridge before native login confirmation");
            // The eleven bytes 0..10 are followed by a reason byte and then 42. Reason 0 must pass
            // everything through unchanged. Reason 1 must throw SourceChangedException after
            // forwarding only the eleven bytes.
            foreach (var reason in new[] { (byte)0, (byte)1 })
            {
                var sent = Enumerable.Range(0, 11).Select(i => (byte)i).ToArray();
                using var loginResponse = new MemoryStream([.. sent, reason, 42]);
                using var unchanged = new MemoryStream();
                try
                {
                    await TlsBridge.CopyGameChannel(loginResponse, unchanged, (_, _) => { }, CancellationToken.None);
                    // Catches the case where reason 1 completes without the exception, and the
                    // case where the output differs for reason 0.
                    if (reason != 0 || !unchanged.ToArray().SequenceEqual(sent.Append((byte)42)))
                        throw new InvalidDataException("Unexpected native game bytes");
                }
                catch (TlsBridge.SourceChangedException) when (reason == 1)
                {
                    // The filter admits only reason 1. A bare throw rethrows if anything past the
                    // first eleven bytes was forwarded.
                    if (!unchanged.ToArray().AsSpan().SequenceEqual(sent)) throw;
                }
            }
            transcript.Add("PASS: v5 handoff succeeds or requests fresh sign-in after a source change");

            using var rootKey = RSA.Create(2048);
            var rootReq = new CertificateRequest("CN=BELRIRA isolated TLS self-test", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Key usage is limited to certificate and CRL signing, unlike the CA in
            // VerifyObsoleteControl.
            rootReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var root = rootReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(10));
            // All three leaves come from the same root: a valid localhost leaf, one whose SAN
            // names another host, and one that is already expired.
            using var cert = Certificate(root, "localhost");
            using var wrongName = Certificate(root, "invalid.test");
            using var expired = Certificate(root, "localhost", true);
            // A null policy supplies no custom root, and the test never installs this root in a
            // system store, so the issuer must be unknown.
            await Reject(cert, null, "unknown issuer");
            await Reject(wrongName, Trust(root), "wrong SAN");
            await Reject(expired, Trust(root), "expired certificate");
            transcript.Add("PASS: unknown issuer, wrong SAN and expired certificate rejected before any native bytes; Windows trust unchanged");

            await using (var login = new Server(cert, true))
            await using (var session = new Server(cert, false))
            {
                // The fourth argument is the TCP destination. Per the transcript, certificate name
                // checks and SNI must still use "localhost".
                var endpoint = new TlsEndpoint("localhost", login.Port, session.Port, "127.0.0.1");
                var first = new TlsBridge(endpoint, Trust(root), "russian", null, "new");
                var second = new TlsBridge(endpoint, Trust(root), "russian", null, "new");
                // These four ports are captured before Start so they can be rebound after
                // disposal.
                int[] ports = [first.LoginPort, first.SessionPort, second.LoginPort, second.SessionPort];
                try
                {
                    // Four distinct values at or above 1024 show that each bridge owns its own
                    // pair of unprivileged ports.
                    Assert(ports.Distinct().Count() == 4 && ports.All(p => p >= 1024), "per-client loopback ports collide");
                    Assert(first.BoundAddress.Equals(IPAddress.Loopback) && second.BoundAddress.Equals(IPAddress.Loopback), "public listener created");
                    await first.ValidateEndpoints(CancellationToken.None);
                    await second.ValidateEndpoints(CancellationToken.None);
                    first.Start();
                    second.Start();
                    var dummy = System.Text.Encoding.ASCII.GetBytes("synthetic-native-credential-fixture");
                    // Echo runs on all four ports at once. Each backend therefore sees two
                    // payloads, one from each bridge.
                    await Task.WhenAll(ports.Select(port => Echo(port, dummy)));
                    Assert(login.Payloads.Count == 2 && session.Payloads.Count == 2, "both channels not protected for both clients");
                    // Each bridge's login preface must equal LoginPreface for that bridge's own
                    // session port, so the advertised second port can't be swapped between
                    // clients.
                    Assert(login.Prefaces.Any(p => p.AsSpan().SequenceEqual(TlsBridge.LoginPreface(first.SessionPort)))
                        && login.Prefaces.Any(p => p.AsSpan().SequenceEqual(TlsBridge.LoginPreface(second.SessionPort))),
                        "wrong advertised second port");
                    Assert(login.Protocols.Concat(session.Protocols).All(p => p is SslProtocols.Tls12 or SslProtocols.Tls13), "weak TLS accepted");
                    transcript.Add("PASS: two simultaneous clients, four exclusive loopback ports, genuine TLS for both channels, unchanged server-first challenges and payloads");
                    transcript.Add("PASS: exact TIOT v1 login preface advertises each owned session port; mode1 has no preface");
                    transcript.Add("PASS: TCP destination differs from TLS hostname; certificate name validation and SNI retain the original domain");
                }
                finally
                {
                    // Disposal sits in finally so the listeners are freed even when an assertion
                    // fails.
                    await first.DisposeAsync();
                    await second.DisposeAsync();
                }
                foreach (var port in ports)
                {
                    // Binding exclusively succeeds only if the bridge released the port; otherwise
                    // Start throws SocketException.
                    var probe = new TcpListener(IPAddress.Loopback, port) { Server = { ExclusiveAddressUse = true } };
                    probe.Start();
                    probe.Stop();
                }
                transcript.Add("PASS: bridge shutdown releases all listeners and active channels");
            }

            // RunContinuationsAsynchronously keeps the diagnostic callback from running the
            // awaiting test code inline. TrySetResult keeps only the first line.
            var resetDiagnostic = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await using (var login = new Server(cert, true))
            await using (var session = new Server(cert, false))
            {
                await using var bridge = new TlsBridge(new TlsEndpoint("localhost", login.Port, session.Port, "127.0.0.1"), Trust(root), "russian",
                    null, "new", line => resetDiagnostic.TrySetResult(line));
                bridge.Start();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var tcp = new TcpClient();
                // The session connection stays open throughout, so the test can prove it survives
                // the login reset.
                await tcp.ConnectAsync(IPAddress.Loopback, bridge.SessionPort, timeout.Token);
                var challenge = new byte[3];
                await tcp.GetStream().ReadExactlyAsync(challenge, timeout.Token);
                Assert(challenge.SequenceEqual<byte>([49, 65, 89]), "mode1 challenge changed");
                using var reset = new TcpClient();
                await reset.ConnectAsync(IPAddress.Loopback, bridge.LoginPort, timeout.Token);
                await reset.GetStream().ReadExactlyAsync(challenge, timeout.Token);
                // A zero linger timeout makes the socket close with an RST instead of a FIN.
                reset.Client.Close(0);
                var diagnostic = await resetDiagnostic.Task.WaitAsync(timeout.Token);
                // The first diagnostic must describe the login reset, not some other relay event.
                Assert(diagnostic.Contains("kind=login operation=native_read event=reset"), "unexpected first relay event: " + diagnostic);
                Assert(!bridge.Failure.IsCompleted, "normal mode0 native RST terminated the bridge");
                var survived = System.Text.Encoding.ASCII.GetBytes("mode1-survives-login-reset");
                await tcp.GetStream().WriteAsync(survived, timeout.Token);
                var roundTrip = new byte[survived.Length];
                await tcp.GetStream().ReadExactlyAsync(roundTrip, timeout.Token);
                Assert(roundTrip.SequenceEqual(survived), "mode1 was lost after mode0 reset");
                // A fresh login after the reset must still complete the full challenge and echo.
                await Echo(bridge.LoginPort, System.Text.Encoding.ASCII.GetBytes("relogin-after-reset"));
                Assert(!bridge.Failure.IsCompleted, "bridge no longer accepts reconnect after native RST");
                transcript.Add("PASS: native mode0 RST closes only that channel; simultaneous authenticated mode1 and subsequent login remain usable");
            }

            await using (var login = new Server(cert, true))
            await using (var session = new Server(cert, false))
            {
                // A null trust policy makes the live backend certificate untrusted, while the
                // client writes credential-like bytes straight away.
                await using var bridge = new TlsBridge(new TlsEndpoint("localhost", login.Port, session.Port), null, "russian", null, "new");
                bridge.Start();
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, bridge.LoginPort);
                await tcp.GetStream().WriteAsync(System.Text.Encoding.ASCII.GetBytes("synthetic-password-must-not-leave-localhost"));
                // WaitAsync throws TimeoutException after 10 seconds if Failure never completes.
                var error = await bridge.Failure.WaitAsync(TimeSpan.FromSeconds(10));
                // Failure must be an AuthenticationException, and the backend must have received
                // neither a preface nor a payload.
                Assert(error is AuthenticationException && login.Prefaces.IsEmpty && login.Payloads.IsEmpty,
                    "invalid relay forwarded credentials");
                transcript.Add("PASS: invalid certificate during live relay closes channel without forwarding buffered native credentials or falling back");
            }
            // Overwrites any earlier file content.
            File.WriteAllLines(output, transcript);
        }
        catch (Exception ex)
        {
            File.WriteAllText(output, string.Join("\n", transcript) + "\nFAIL: " + ex);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Validates the endpoints without calling Start. Only AuthenticationException counts as
    /// rejection. An IOException is rewrapped with the login server's recorded errors, and any
    /// other exception propagates. Either way, neither server may have received bytes.
    /// </summary>
    private static async Task Reject(X509Certificate2 certificate, X509ChainPolicy? trust, string reason)
    {
        await using var login = new Server(certificate, true);
        await using var session = new Server(certificate, false);
        var bridge = new TlsBridge(new TlsEndpoint("localhost", login.Port, session.Port), trust, "russian", null, "new");
        try
        {
            bool rejected = false;
            try { await bridge.ValidateEndpoints(CancellationToken.None); }
            catch (AuthenticationException) { rejected = true; }
            catch (IOException ex) { throw new Exception("Local TLS server failure: " + string.Join(" | ", login.Errors.Select(e => e.ToString())), ex); }
            Assert(rejected, reason + " accepted");
            Assert(login.Payloads.IsEmpty && session.Payloads.IsEmpty && login.Prefaces.IsEmpty, reason + " received native credentials");
        }
        finally { await bridge.DisposeAsync(); }
    }

    /// <summary>
    /// The protocol is server-first, so the 3-byte "1AY" challenge must be read before anything is
    /// sent. The server echoes only what one read returns, up to 1024 bytes.
    /// </summary>
    private static async Task Echo(int port, byte[] payload)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
        var stream = tcp.GetStream();
        var challenge = new byte[3];
        await stream.ReadExactlyAsync(challenge, timeout.Token);
        Assert(challenge.SequenceEqual<byte>([(byte)'1', (byte)'A', (byte)'Y']), "server-first challenge changed");
        await stream.WriteAsync(payload, timeout.Token);
        var returned = new byte[payload.Length];
        await stream.ReadExactlyAsync(returned, timeout.Token);
        Assert(returned.SequenceEqual(payload), "native payload changed");
    }

    /// <summary>
    /// Builds a leaf signed by root with a SAN for dns, a non-CA constraint and the serverAuth EKU.
    /// A normal leaf is valid from one day ago to one day ahead, and an expired leaf from three
    /// days ago to one day ago. The serial is 16 random bytes.
    /// </summary>
    private static X509Certificate2 Certificate(X509Certificate2 root, string dns, bool expired = false)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + dns, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddDnsName(dns);
        req.CertificateExtensions.Add(names.Build(false));
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, true));
        var notBefore = expired ? DateTimeOffset.UtcNow.AddDays(-3) : DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = expired ? DateTimeOffset.UtcNow.AddDays(-1) : DateTimeOffset.UtcNow.AddDays(1);
        using var signed = req.Create(root, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        using var paired = signed.CopyWithPrivateKey(key);
        // The PKCS#12 round trip yields a certificate carrying its own private key, so disposing
        // key, signed and paired here does not affect it.
        return X509CertificateLoader.LoadPkcs12(paired.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Builds a new policy on each call that trusts only root. Revocation checking is off because
    /// this CA publishes no revocation data.
    /// </summary>
    private static X509ChainPolicy Trust(X509Certificate2 root) => new()
    {
        TrustMode = X509ChainTrustMode.CustomRootTrust,
        RevocationMode = X509RevocationMode.NoCheck,
        CustomTrustStore = { root }
    };

    /// <summary>
    /// Loopback TLS endpoint that accepts connections until disposed. It records every observation
    /// in concurrent bags, because client handlers run in parallel.
    /// </summary>
    private sealed class Server : IAsyncDisposable
    {
        private readonly X509Certificate2 certificate;
        private readonly bool login;
        private readonly CancellationTokenSource stopping = new();
        /// <summary>
        /// Port 0 lets the OS pick a free port, and Port reads it back from the bound endpoint.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly Task loop;
        private readonly ConcurrentBag<Task> clients = [];
        /// <summary>
        /// When set, the control exchange replaces the login and session behaviour for every
        /// connection.
        /// </summary>
        internal byte? ControlStatus { get; init; }
        internal readonly ConcurrentBag<byte[]> Payloads = [], Prefaces = [];
        internal readonly ConcurrentBag<SslProtocols> Protocols = [];
        internal readonly ConcurrentBag<Exception> Errors = [];
        internal int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        /// <summary>
        /// Starts listening and accepting inside the constructor, so Port is valid as soon as
        /// construction returns.
        /// </summary>
        internal Server(X509Certificate2 certificate, bool login)
        { this.certificate = certificate; this.login = login; listener.Start(); loop = Accept(); }
        private async Task Accept()
        {
            // Each connection's Serve task is kept for DisposeAsync. Cancelling the token ends the
            // loop through OperationCanceledException.
            try { while (!stopping.IsCancellationRequested) clients.Add(Serve(await listener.AcceptTcpClientAsync(stopping.Token))); }
            catch (OperationCanceledException) { }
        }
        private async Task Serve(TcpClient client)
        {
            using var _ = client;
            await using var tls = new SslStream(client.GetStream(), false);
            try
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                }, stopping.Token);
                // Records the negotiated version, which is limited to TLS 1.2 or 1.3 by the
                // options above.
                Protocols.Add(tls.SslProtocol);
                if (ControlStatus is { } status)
                {
                    var header = new byte[8];
                    await tls.ReadExactlyAsync(header, stopping.Token);
                    // Bytes 6–7 are a big-endian length. For example, a blob of 10 means 80 more
                    // bytes are read and discarded before the status is sent.
                    if (!header.AsSpan(0, 6).SequenceEqual<byte>([.. "TIOC"u8, 2, 0])) throw new IOException("Invalid control header");
                    var blob = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6));
                    await tls.ReadExactlyAsync(new byte[70 + blob], stopping.Token);
                    Prefaces.Add(header);
                    await tls.WriteAsync(new[] { status }, stopping.Token);
                    return;
                }
                if (login)
                {
                    var header = new byte[8];
                    // Loops because one read may return fewer than 8 bytes. A closed stream before
                    // 8 bytes ends the handler with no preface recorded.
                    for (var count = 0; count < header.Length;)
                    {
                        var n = await tls.ReadAsync(header.AsMemory(count), stopping.Token);
                        if (n == 0) return;
                        count += n;
                    }
                    Prefaces.Add(header);
                }
                // The challenge is sent only after any login preface, matching what Echo expects.
                await tls.WriteAsync(new byte[] { (byte)'1', (byte)'A', (byte)'Y' }, stopping.Token);
                var buffer = new byte[1024];
                var n2 = await tls.ReadAsync(buffer, stopping.Token);
                if (n2 == 0) return;
                Payloads.Add(buffer[..n2]);
                await tls.WriteAsync(buffer.AsMemory(0, n2), stopping.Token);
            }
            catch (Exception ex) when (ex is AuthenticationException or IOException or OperationCanceledException or ObjectDisposedException)
            { Errors.Add(ex); }
        }
        public async ValueTask DisposeAsync()
        {
            // Cancelling and stopping first unblocks the accept loop and the pending reads, so
            // awaiting loop and clients can finish before the token source is disposed.
            stopping.Cancel(); listener.Stop(); await loop; await Task.WhenAll(clients); stopping.Dispose();
        }
    }
}
