/*
 * Starts the game through a helper copy of the launcher and gets the outcome back over a named
 * pipe that is unique to each launch. Start runs in the parent process. It creates an inbound pipe
 * limited to the current user, starts the same executable with the mode switch and launch
 * arguments, and waits for one JSON status line. RunChild runs in that helper. It connects to the
 * pipe, verifies the install, starts the TLS bridge and the game, writes the status line, closes
 * the pipe, and then stays alive until the game exits or the bridge fails. Failures before the
 * status is sent go back to the parent inside a status object, and later ones are shown by the
 * helper itself.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Authentication;
using System.Text.Json;
using System.IO.Pipes;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;

namespace DraleNo;

internal static class SecureGame
{
    /// <summary>
    /// Appends a timestamped phase marker to a log named after the current process id, so the
    /// parent and the helper write separate files in the same settings folder. IO and permission
    /// errors are swallowed so that tracing cannot stop a launch.
    /// </summary>
    private static void Trace(string phase)
    {
        try
        {
            string directory = SteamDistribution.SettingsRoot;
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, $"secure-startup-{Environment.ProcessId}.log"),
                $"{DateTime.UtcNow:O} phase={phase}\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal static async Task<SecureGameStatus> Start(string root, bool ownedQa = false)
    {
        // The GUID suffix makes the pipe name unique for each launch, and the limit of one server
        // instance with CurrentUserOnly narrows who can attach.
        string name = "BELRIRA.TLS." + Guid.NewGuid().ToString("N");
        using NamedPipeServerStream pipe = new(name, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        ProcessStartInfo startInfo = new(Environment.ProcessPath ?? throw new IOException(L.Text("Не найден исполняемый файл лаунчера.")))
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
        };
        // Under the dotnet host, ProcessPath is dotnet itself, so the launcher assembly path has
        // to come first or the helper would not run this program.
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath)
            .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory,
                SteamDistribution.Enabled ? "BELRIRA Steam.dll" : "DraleNo.dll"));
        // The arguments are positional: the mode switch, the full game root, the pipe name, then
        // qa or player.
        startInfo.ArgumentList.Add("--tls-game");
        startInfo.ArgumentList.Add(Path.GetFullPath(root));
        startInfo.ArgumentList.Add(name);
        startInfo.ArgumentList.Add(ownedQa ? "qa" : "player");
        // The language and interface choices reach the helper through environment variables, and
        // RunChild falls back to russian and new when they are absent.
        startInfo.Environment["BELRIRA_GAME_LANGUAGE"] = L.Language;
        startInfo.Environment["BELRIRA_GAME_INTERFACE"] = GameInterface.Load();
        using Process helper = Process.Start(startInfo)
            ?? throw new IOException(L.Text("Не удалось запустить защищённый мост игры."));
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(30));
            // One 30-minute budget covers both the connection and the status read, because the
            // helper may spend up to 25 minutes on verification before it replies.
            await pipe.WaitForConnectionAsync(timeout.Token);
            Trace("parent_connected");
            using StreamReader reader = new(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            string? line = await reader.ReadLineAsync(timeout.Token);
            Trace("parent_status_received");
            // If the helper closes the pipe without writing, line is null and becomes an empty
            // string, which makes Deserialize throw instead of returning null; the literal null
            // gives the IOException.
            SecureGameStatus status = JsonSerializer.Deserialize<SecureGameStatus>(line ?? "")
                ?? throw new IOException(L.Text("Мост не подтвердил запуск игры."));
            // An UpdateStatus from 1 to 3 becomes a required-release exception, and it is checked
            // before any error text.
            if (status.UpdateStatus is >= 1 and <= 3)
                throw new ReleaseRequiredException(status.UpdateStatus);
            // An error that carries code 225 or 226 is raised as a Win32Exception with that native
            // code, and any other error text becomes an IOException.
            if (status.Error is not null && status.FileBlockCode is 225 or 226)
                throw new Win32Exception(status.FileBlockCode, status.Error);
            if (status.Error is not null) throw new IOException(status.Error);
            // A status with no error is still rejected unless it has a nonzero game pid, validated
            // certificates, this helper's id as BridgePid, and two distinct ports of 1024 or
            // above; for example, LoginPort 5000 with SessionPort 5000 fails.
            return status.Pid == 0 || !status.EndpointCertificatesValidated ||
                   status.BridgePid != helper.Id ||
                   status.LoginPort < 1024 || status.SessionPort < 1024 ||
                   status.LoginPort == status.SessionPort
                ? throw new IOException(L.Text("Мост сообщил неподдерживаемый профиль запуска."))
                : status;
        }
        catch
        {
            // Any failure, including the timeout, kills a helper that is still running so it does
            // not outlive a failed launch, and the exception is rethrown unchanged.
            if (!helper.HasExited) helper.Kill();
            throw;
        }
    }

    internal static async Task RunChild(string root, string pipeName, bool ownedQa)
    {
        // startupPhase names the step in progress and is saved to the startup diagnostics if that
        // step throws before hand-off.
        string? startupPhase = "bridge_connect";
        Stopwatch startupTime = Stopwatch.StartNew();
        using NamedPipeClientStream output = new(".", pipeName, PipeDirection.Out,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        StreamWriter? writer = null;
        // handedOff turns true once the success status is written, and it decides whether a
        // failure goes to the parent through the pipe or is shown here in dialogs.
        bool handedOff = false;
        try
        {
            using CancellationTokenSource connectTimeout = new(TimeSpan.FromSeconds(5));
            await output.ConnectAsync(connectTimeout.Token).ConfigureAwait(false);
            Trace("child_connected");
            // The writer uses UTF-8 without a BOM and AutoFlush, so the single status line reaches
            // the parent at once and parses as JSON.
            writer = new(output, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            string language = Environment.GetEnvironmentVariable("BELRIRA_GAME_LANGUAGE") ?? "russian";
            GameLanguage.Validate(language);
            L.Language = language;
            string interfaceName = Environment.GetEnvironmentVariable("BELRIRA_GAME_INTERFACE") ?? "new";
            GameInterface.Validate(interfaceName);
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(25));
            startupPhase = "update_verification";
            LaunchVerification verification = await LaunchVerification
                .Verify(root, timeout.Token, ownedQa: ownedQa).ConfigureAwait(false);
            startupPhase = "language_setup";
            GameLanguage.Apply(root, language, ownedQa);
            using ScoutAnimation animation = ScoutAnimation.Apply(root, interfaceName);
            await using TlsBridge bridge = new(TlsEndpoint.Production, null, language,
                verification, interfaceName, null, TlsEndpoint.Netcup);
            startupPhase = "tls_preflight";
            // The endpoints are validated before bridge.Start, so a certificate failure ends the
            // launch before the bridge runs.
            await bridge.ValidateEndpoints().ConfigureAwait(false);
            bridge.Start();
            using GameLifetime lifetime = new();
            GameLaunchProfile profile = new GameLaunchProfile(bridge.LoginPort, bridge.SessionPort, ownedQa,
                verification, interfaceName, bridge.Channels);
            startupPhase = "native_startup";
            // GameStarter.Start returns synchronously, so it runs on a pool thread, and
            // lifetime.Assign is passed in for it to use.
            uint pid = await Task.Run(() => GameStarter.Start(root, false, profile,
                lifetime.Assign)).ConfigureAwait(false);
            Trace("child_game_started");
            using Process gameProcess = Process.GetProcessById(checked((int)pid));
            await using GameWindowIcon icon = new(gameProcess);
            using var contractsLink = NativeContractsUi.Attach(bridge, gameProcess);
            using NpcCityMenu cityMenu = new(bridge, gameProcess, interfaceName);
            startupPhase = "startup_confirmation";
            await writer.WriteLineAsync(JsonSerializer.Serialize(new SecureGameStatus(pid,
                Environment.ProcessId, bridge.LoginPort, bridge.SessionPort))).ConfigureAwait(false);
            Trace("child_status_sent");
            handedOff = true;
            // The pipe is closed right after the status line, and writer is set to null so the
            // catch and finally blocks do not write to or dispose it again.
            writer.Dispose();
            writer = null;
            output.Dispose();
            Task gameExit = gameProcess.WaitForExitAsync();
            NotifyIcon? releaseIcon = new() { Icon = System.Drawing.SystemIcons.Information, Text = "Total Influence" };
            try
            {
                // If a control update wins this first wait, a tray balloon says an update is
                // required while the game keeps running.
                if (await Task.WhenAny(gameExit, bridge.Failure, bridge.ControlUpdate).ConfigureAwait(false)
                    == bridge.ControlUpdate)
                {
                    releaseIcon.Visible = true;
                    NotifyIcon releaseIconForTip = releaseIcon;
                    ReleaseRequiredException release = await bridge.ControlUpdate;
                    releaseIconForTip.ShowBalloonTip(8000, "Total Influence",
                        release.Message + (L.Language == "english"
                            ? " You can finish playing and update later."
                            : " Можно закончить игру и обновиться позже."), ToolTipIcon.Info);
                }
                // The second wait watches only the game and the bridge. A bridge failure is
                // rethrown into the catch with handedOff true, and if the game had already exited
                // this returns at once.
                if (await Task.WhenAny(gameExit, bridge.Failure).ConfigureAwait(false)
                    == bridge.Failure) throw await bridge.Failure.ConfigureAwait(false);
                await gameExit.ConfigureAwait(false);
            }
            finally { releaseIcon?.Dispose(); }
        }
        catch (Exception startupFailure)
        {
            // Exit code 1 marks the helper as failed in every phase.
            Environment.ExitCode = 1;
            if (!handedOff)
                StartupDiagnostics.TrySave(SteamDistribution.SettingsRoot, startupPhase, startupTime.Elapsed,
                    startupFailure, GameStarter.LastTrace);
            string message = Describe(startupFailure);
            // Before hand-off the failure is sent as a status with pid 0, which Start always
            // rejects. A file-protection block supplies its own message and code, and a release
            // exception supplies its status; for example, status 2 makes the parent throw
            // ReleaseRequiredException(2). Write errors are ignored because the parent may already
            // be gone.
            if (!handedOff && writer is not null)
            {
                var block = FileProtection.Block(startupFailure);
                try
                {
                await writer.WriteLineAsync(JsonSerializer.Serialize(new SecureGameStatus(0,
                    Environment.ProcessId, 0, 0, block?.Message ?? message,
                    false, startupFailure is ReleaseRequiredException release ? release.Status : (byte)0,
                    block?.Code ?? 0)));
                }
                catch (IOException) { }
            }
            // After hand-off a required release can relaunch the launcher with --update-and-play
            // if the user accepts, a source change offers Retry, and any other failure opens an
            // error dialog.
            if (handedOff && startupFailure is ReleaseRequiredException releaseFailure)
            {
                if (releaseFailure.OfferUpdate())
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--update-and-play")
                    {
                        UseShellExecute = false
                    })?.Dispose();
            }
            else if (handedOff && startupFailure is TlsBridge.SourceChangedException)
            {
                if (MessageBox.Show(message, L.Text("Защищённое соединение BELRIRA"),
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
                {
                    try
                    {
                        // Retry runs a complete new Start from this helper, which starts another
                        // helper; its status is discarded and only a failure is shown.
                        await SecureGame.Start(root, ownedQa).ConfigureAwait(false);
                    }
                    catch (Exception retryError)
                    {
                        ErrorDialog.Read(null, Describe(retryError));
                    }
                }
            }
            else if (handedOff)
            {
                ErrorDialog.Read(null, message);
            }
        }
        finally
        {
            // This disposes the writer only when an exception came before the hand-off that set it
            // to null.
            writer?.Dispose();
        }
    }

    /// <summary>
    /// Turns an exception into user text in a fixed order: file-protection details, an IP change, a
    /// certificate failure, a timeout, an unreachable socket, then a generic prefix. Only the last
    /// four append the exception's messages.
    /// </summary>
    internal static string Describe(Exception error)
    {
        if (FileProtection.Block(error) is var media and not null)
            return FileProtection.Details(media.Value, null);
        if (error is TlsBridge.SourceChangedException)
            return L.Language == "english"
                ? "Your IP address changed between sign-in and entering the game. " +
                  "Keep the same network or VPN connection and select Retry to sign in again."
                : "IP-адрес изменился между авторизацией и входом в игру. " +
                  "Оставьте одно подключение к сети или VPN и нажмите «Повторить», чтобы войти заново.";
        if (error is AuthenticationException)
            return L.Text("Сертификат игрового сервера не прошёл проверку Windows. " +
                "Защищённое соединение закрыто. Проверьте дату компьютера и повторите запуск.") +
                Environment.NewLine + ErrorDialog.Messages(error);
        if (error is OperationCanceledException)
            return L.Text("Истекло время подключения к защищённому игровому серверу. Повторите запуск позже.") +
                Environment.NewLine + ErrorDialog.Messages(error);
        if (error is SocketException)
            return L.Text("Защищённый игровой сервер недоступен. Проверьте интернет и повторите запуск.") +
                Environment.NewLine + ErrorDialog.Messages(error);
        return L.Text("Защищённый запуск остановлен: ") + ErrorDialog.Messages(error);
    }
}
