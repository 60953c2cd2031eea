/*
 * Dispatches the launcher's command-line switches, then starts the normal single-instance launcher
 * window. Most switches run one self-test, proof or probe, write its result to a path given in the
 * arguments, and return before any window opens. Switches are matched by argument count and exact
 * name, and the first match wins, so order matters. Initialization and the language setting are
 * applied partway through the chain, so they affect only the switches that come after them. Only
 * when no switch returns does the code reach the named mutex and event that coordinate a running
 * launcher with later launches.
 */
using System.Text.Json;

namespace DraleNo;

static class Program
{
  /// <summary>
  /// WinForms requires the main thread to be single-threaded apartment, including for the preview
  /// and dialog switches further down.
  /// </summary>
  [STAThread]
  static void Main(string[] args)
  {
    if (args.Length == 3 && args[0] == "--item-effect-tooltips-self-test")
    {
      // Exit code 0 means Run returned true, 1 means it returned false. Nothing here catches an
      // exception from Run.
      Environment.ExitCode = ItemEffectTooltipSelfTest.Run(args[1], args[2]) ? 0 : 1;
      return;
    }
    if (args.Length == 3 && args[0] == "--silver-regions-self-test")
    {
      SilverRegions.Test(args[1], args[2]);
      return;
    }
    if (args.Length == 3 && args[0] == "--silver-adapters-self-test")
    {
      NativeSilverAdaptersSelfTest.Run(args[1], args[2]);
      return;
    }
    if (args.Length == 3 && args[0] == "--rain-texture-self-test")
    {
      NativeRainWeather.Test(args[1], args[2]);
      return;
    }
    if (args.Length == 3 && args[0] == "--password-limit-self-test")
    {
      NativePasswordLimit.Test(args[1], args[2]);
      return;
    }
    // These five switches above return before this point, so they run without the UTF-8 console
    // encoding and without WinForms application configuration. Every branch below gets both.
    Console.OutputEncoding = new System.Text.UTF8Encoding(false);
    ApplicationConfiguration.Initialize();
    if (args.Length == 2 && args[0] == "--npc-city-menu-self-test")
    {
      NpcCityMenuSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 2 && args[0] == "--orange-dep-proof")
    {
      // These fixed values are passed to Build and also echoed into the JSON, so the same run
      // always produces the same output. Dep and Size are written as constants and are not passed
      // to Build.
      uint image = 553648640u;
      uint hook = 553656320u;
      uint state = 1342177280u;
      uint flags = 1342177536u;
      uint buffer = 1342177792u;
      uint table = 1342178048u;
      File.WriteAllText(args[1], JsonSerializer.Serialize(new
      {
        Image = image,
        Hook = hook,
        State = state,
        Flags = flags,
        Buffer = buffer,
        Table = table,
        Dep = 8439296u,
        Size = 64,
        Code = Convert.ToHexStringLower(NativeOrangeDep.Build(image, hook, state, flags, buffer, table))
      }));
      return;
    }
    if (args.Length == 2 && args[0] == "--startup-diagnostics-self-test")
    {
      StartupDiagnosticsSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 2 && args[0] == "--native-startup-self-test")
    {
      NativeStartupProbeSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 2 && args[0] == "--ground-hover-proof")
    {
      // For each of the two base values, Address is that base plus each site offset. Mouse and
      // Original do not use the site, so every site entry under the same base repeats the same two
      // strings.
      File.WriteAllText(args[1], JsonSerializer.Serialize(new uint[] { 4194304u, 272629760u }.Select(silver => new
      {
        Silver = silver,
        Sites = NativeGroundLoot.Sites.Select(site => new
        {
          Address = silver + site,
          Mouse = Convert.ToHexStringLower(NativeGroundLoot.LoadMouse(silver + 7100932u)),
          Original = Convert.ToHexStringLower(NativeGroundLoot.LoadMouse(7791680u))
        })
      })));
      return;
    }
    if (args.Length == 2 && args[0] == "--contracts-native-proof")
    {
      File.WriteAllBytes(args[1], NativeContractsUi.Build(553648128u, 20971520u));
      return;
    }
    if (args.Length == 2 && args[0] == "--native-flame-proof")
    {
      File.WriteAllText(args[1], JsonSerializer.Serialize(new
      {
        Image = 553648128u,
        Silver = 20971520u,
        NativeFlameStream.Plan.Size,
        NativeFlameStream.Plan.SilverPointer,
        Code = Convert.ToHexStringLower(NativeFlameStream.Build(553648128u, 20971520u)),
        NativeFlameStream.Plan.Hooks
      }));
      return;
    }
    if (args.Length == 2 && args[0] == "--launch-required-self-test")
    {
      LaunchRequiredSelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 3 && args[0] == "--launch-verify-check")
    {
      try
      {
        // Verify is passed only the game path plus null and false options. Any exception writes an
        // Ok=false record and sets exit code 1 instead of being thrown out of Main.
        var verification = LaunchVerification.Verify(args[1], CancellationToken.None, null, null, null, false).GetAwaiter().GetResult();
        File.WriteAllText(args[2], JsonSerializer.Serialize(new { Ok = true, Preface = Convert.ToHexStringLower(verification.Preface(31001, "russian", "new")) }));
      }
      catch (Exception error)
      {
        File.WriteAllText(args[2], JsonSerializer.Serialize(new { Ok = false, Error = error.ToString() }));
        Environment.ExitCode = 1;
      }
      return;
    }
    if (args.Length == 2 && args[0] == "--client-icon-self-test")
    {
      GameWindowIconSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 3 && args[0] == "--client-icon")
    {
      // args[1] must be a valid int, because int.Parse throws on anything else and nothing here
      // catches it.
      GameWindowIcon.AttachExisting(int.Parse(args[1]), args[2]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 2 && args[0] == "--native-turn-proof")
    {
      uint turnBase = 553648128u;
      File.WriteAllText(args[1], JsonSerializer.Serialize(new
      {
        Base = turnBase,
        Code = Convert.ToHexStringLower(NativeBattleTurn.Build(turnBase)),
        Jump = Convert.ToHexStringLower(NativeDoorGrid.Jump(7461437u, turnBase)[..5])
      }));
      return;
    }
    if (args.Length == 2 && args[0] == "--native-door-proof")
    {
      uint doorBase = 536870912u;
      File.WriteAllText(args[1], JsonSerializer.Serialize(new
      {
        Base = doorBase,
        Code = Convert.ToHexStringLower(NativeDoorGrid.Build(doorBase)),
        NativeDoorGrid.Plan.FogEntry,
        NativeDoorGrid.Plan.DoorEntry,
        ReconMarker = Convert.ToHexStringLower(NativeDoorGrid.ReconMarkerJump(4194304u)),
        FogJump = Convert.ToHexStringLower(NativeDoorGrid.Jump(7225508u, doorBase + (uint)NativeDoorGrid.Plan.FogEntry)),
        DoorJump = Convert.ToHexStringLower(NativeDoorGrid.Jump(7527568u, doorBase + (uint)NativeDoorGrid.Plan.DoorEntry))
      }));
      return;
    }
    // Any later switch ending in "self-test" runs with the Russian language. Self-test switches
    // handled above have already returned and are not affected.
    if (args.Length != 0 && args[0].EndsWith("self-test", StringComparison.Ordinal))
      L.Language = "russian";
    if (args.Length == 2 && args[0] == "--steam-self-test")
    {
      SteamDistributionSelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    // This matches only when Steam distribution is enabled. Otherwise the three-argument form
    // falls through to the remaining checks. Apply's last argument is false, which the JSON
    // reports as Full = false.
    if (args.Length == 3 && args[0] == "--steam-package-check" && SteamDistribution.Enabled)
    {
      using var updater = new Updater(args[1], SteamDistribution.ContentHandler());
      var release = updater.Fetch(CancellationToken.None).GetAwaiter().GetResult();
      updater.Apply(release, new Progress<UpdateProgress>(), CancellationToken.None, false).GetAwaiter().GetResult();
      File.WriteAllText(args[2], JsonSerializer.Serialize(new { Ok = true, release.Version, Files = release.Files.Length, Full = false }));
      return;
    }
    if (args.Length == 3 && args[0] == "--native-english-self-test")
    {
      NativeEnglishSelfTest.Run(args[1], args[2]);
      return;
    }
    if (args.Length == 2 && args[0] == "--language-self-test")
    {
      GameLanguageSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 2 && args[0] == "--website-self-test")
    {
      GameWebsiteSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 3 && args[0] == "--language-qa-apply")
    {
      // Applies the language to the game path first, then sets the launcher's own text language to
      // the same value.
      GameLanguage.Apply(args[1], args[2], false);
      L.Language = args[2];
      return;
    }
    if (args.Length == 3 && args[0] == "--preview-language")
    {
      GameLanguage.Validate(args[1]);
      L.Language = args[1];
      // Rewrites the arguments rather than returning. The process continues to the launcher path
      // below, where the "--preview" branch captures the form, and it still needs the
      // single-instance mutex.
      args = new[] { "--preview", args[2] };
    }
    if (args.Length == 4 && args[0] == "--preview-settings")
    {
      GameLanguage.Validate(args[1]);
      L.Language = args[1];
      using var dialog = new LauncherSettingsDialog(args[2]);
      // The dialog is shown and pending messages are pumped before capture. DrawToBitmap then
      // renders the laid-out window into a bitmap the size of the dialog.
      dialog.Show();
      Application.DoEvents();
      using var dialogImage = new Bitmap(dialog.Width, dialog.Height);
      dialog.DrawToBitmap(dialogImage, new Rectangle(Point.Empty, dialog.Size));
      dialogImage.Save(args[3]);
      return;
    }
    if (args.Length == 2 && args[0] == "--interface-self-test")
    {
      GameInterfaceSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 3 && args[0] == "--interface-image-self-test")
    {
      Environment.ExitCode = GameInterfaceSelfTest.RunImage(args[1], args[2]) ? 0 : 1;
      return;
    }
    if (args.Length == 2 && args[0] == "--launcher-update-helper")
    {
      LauncherUpdate.RunHelper(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 2 && args[0] == "--launcher-update-self-test")
    {
      LauncherUpdateSelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 2 && args[0] == "--install-location-self-test")
    {
      InstallLocationSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 2 && args[0] == "--game-path-self-test")
    {
      GamePathSelfTest.Run(args[1]);
      return;
    }
    if (args.Length == 2 && args[0] == "--tls-endpoint-probe")
    {
      try
      {
        // The bridge is created inside the outer try, so a constructor failure is also reported as
        // Ok=false with exit code 1.
        var bridge = new TlsBridge(TlsEndpoint.Production, null, "russian", null, "new", null, null);
        try
        {
          bridge.ValidateEndpoints(CancellationToken.None).GetAwaiter().GetResult();
          // Success is written only after ValidateEndpoints returns without throwing. Status,
          // Validated and Failures are fixed values in that record.
          File.WriteAllText(args[1], JsonSerializer.Serialize(new
          {
            Ok = true,
            TlsEndpoint.Production.Host,
            TlsEndpoint.Production.ConnectHost,
            Ports = new[] { TlsEndpoint.Production.LoginPort, TlsEndpoint.Production.SessionPort },
            Status = "Online",
            Validated = true,
            Failures = 0
          }));
        }
        finally
        {
          // The bridge is disposed synchronously even when validation throws. The outer catch then
          // records the error.
          bridge.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
      }
      catch (Exception error)
      {
        File.WriteAllText(args[1], JsonSerializer.Serialize(new { Ok = false, Error = error.ToString(), Failures = 0 }));
        Environment.ExitCode = 1;
      }
      return;
    }
    // Three switch names share this handler. Each verifies the game files, starts the game through
    // a bridge, and writes the JSON result to args[2].
    if (args.Length == 3 && (args[0] == "--tls-native-probe" || args[0] == "--probe-tls-route" || args[0] == "--native-turn-self-test"))
    {
      try
      {
        var verification = LaunchVerification.Verify(args[1], CancellationToken.None, null, null, null, false).GetAwaiter().GetResult();
        // The verification result feeds both the bridge and the launch profile. The bridge's
        // LoginPort and SessionPort values are the ones passed to the game.
        var bridge = new TlsBridge(TlsEndpoint.Production, null, "russian", verification, "new", null, null);
        using var lifetime = new GameLifetime();
        try
        {
          // lifetime.Assign is handed to the starter as a callback. The lifetime object is
          // disposed when the outer try block exits, which happens after the finally below has
          // disposed the bridge.
          uint processId = GameStarter.Start(args[1], true, new GameLaunchProfile(bridge.LoginPort, bridge.SessionPort, true, verification, "new", null), lifetime.Assign);
          File.WriteAllText(args[2], JsonSerializer.Serialize(new
          {
            Ok = true,
            ProcessId = processId,
            bridge.LoginPort,
            bridge.SessionPort,
            Failures = 0,
            Scope = "Owned hidden native loader and TLS route only; no auth, relay or hosted validation",
            Trace = GameStarter.LastTrace
          }));
        }
        finally
        {
          bridge.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
      }
      catch (Exception error)
      {
        // LastTrace is written on failure too, so a partial start still leaves its trace in the
        // output.
        File.WriteAllText(args[2], JsonSerializer.Serialize(new { Ok = false, Error = error.ToString(), Trace = GameStarter.LastTrace }));
        Environment.ExitCode = 1;
      }
      return;
    }
    if (args.Length == 2 && args[0] == "--tls-self-test")
    {
      TlsSelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 2 && args[0] == "--tls-bootstrap-proof")
    {
      uint thunkBase = 536870912u;
      uint imageBase = 1073741824u;
      // The thunk is built first because its byte length is an argument to BuildBootstrap.
      // ThunkEntry and ThunkHost in the JSON repeat the two addresses passed here.
      byte[] thunk = NativeTlsRoute.BuildThunk(thunkBase + 2048u, thunkBase + 2304u, 0u, 41001, 41002);
      File.WriteAllText(args[1], JsonSerializer.Serialize(new
      {
        ThunkBase = thunkBase,
        ImageBase = imageBase,
        DataBase = 805306368u,
        HostAddress = 805312112u,
        State = 1342177280u,
        Buffer = 1342181376u,
        Scratch = 1342185472u,
        Bootstrap = Convert.ToHexStringLower(NativeTlsRoute.BuildBootstrap(thunkBase, imageBase, 1342177280u, 1342181376u, 1342185472u, thunk.Length)),
        Thunk = Convert.ToHexStringLower(thunk),
        ThunkEntry = thunkBase + 2048u,
        ThunkHost = thunkBase + 2304u,
        ThunkEnd = thunkBase + 4096u,
        ImageHook = imageBase + 4495u,
        RouteCall = 7442420u,
        RouteReturn = 7442425u,
        LoginPort = 41001,
        SessionPort = 41002,
        Pattern = "a0f5509b0c84c074238b0df0509b0c85c974198b4424108b54240c508b44240c528b54240c5052e8"
      }));
      return;
    }
    if (args.Length == 4 && args[0] == "--tls-game" && (args[3] == "qa" || args[3] == "player"))
    {
      // Clearing the context means awaited continuations inside RunChild do not need this thread,
      // which stays blocked in GetResult until the task finishes.
      SynchronizationContext.SetSynchronizationContext(null);
      SecureGame.RunChild(args[1], args[2], args[3] == "qa").GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 3 && args[0] == "--tls-qa-start")
    {
      try
      {
        var status = SecureGame.Start(args[1], true).GetAwaiter().GetResult();
        // With FileMode.CreateNew, an existing file at args[2] throws. That case lands in the
        // catch with exit code 1 and a description on standard error.
        using var output = new FileStream(args[2], FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        JsonSerializer.Serialize(output, status);
      }
      catch (Exception error)
      {
        Environment.ExitCode = 1;
        Console.Error.WriteLine(SecureGame.Describe(error));
      }
      return;
    }
    if (args.Length == 2 && args[0] == "--tls-route-proof")
    {
      File.WriteAllText(args[1], JsonSerializer.Serialize(new
      {
        Entry = 536870912u,
        Host = 536871040u,
        HostAddress = 805312112u,
        LoginPort = 41001,
        SessionPort = 41002,
        Thunk = Convert.ToHexStringLower(NativeTlsRoute.BuildThunk(536870912u, 536871040u, 805312112u, 41001, 41002)),
        HostBytes = Convert.ToHexStringLower(System.Text.Encoding.ASCII.GetBytes("127.0.0.1\0"))
      }));
      return;
    }
    if (args.Length == 3 && args[0] == "--probe-start")
    {
      try
      {
        // Starts the game with no launch profile and no callback. On success the file contains a
        // "PASS" line with the returned process id; otherwise it holds the exception text.
        File.WriteAllText(args[2], "PASS: ORANGE loaded, pid=" + GameStarter.Start(args[1], true, null, null));
      }
      catch (Exception error)
      {
        File.WriteAllText(args[2], error.ToString());
        Environment.ExitCode = 1;
      }
      return;
    }
    if (args.Length == 2 && args[0] == "--self-test")
    {
      SelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 2 && args[0] == "--archive-self-test")
    {
      ArchiveSelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 2 && args[0] == "--cache-self-test")
    {
      CacheSelfTest.Run(args[1]).GetAwaiter().GetResult();
      return;
    }
    if (args.Length == 3 && (args[0] == "--client-update-check" || args[0] == "--client-full-check"))
    {
      using var updater = new Updater(args[1], null);
      var release = updater.Fetch(CancellationToken.None).GetAwaiter().GetResult();
      // Both switches fetch and apply a release. Only "--client-full-check" passes true as Apply's
      // last argument.
      updater.Apply(release, new Progress<UpdateProgress>(), CancellationToken.None, args[0] == "--client-full-check").GetAwaiter().GetResult();
      File.WriteAllText(args[2], JsonSerializer.Serialize(new
      {
        Ok = true,
        release.Version,
        Files = release.Files.Length,
        release.Archive,
        updater.ManifestBytesReceived,
        updater.ManifestNotModified,
        updater.Metrics
      }));
      return;
    }
    if (args.Length == 2 && args[0] == "--validate-manifest")
    {
      // The manifest is parsed with the updater's own JSON options. Nothing here catches
      // exceptions, so a failure propagates out of Main.
      Updater.Validate(JsonSerializer.Deserialize<Release>(File.ReadAllText(args[1]), Updater.Json));
      return;
    }
    // The mutex and event names depend on SteamDistribution.Enabled, so the two distributions keep
    // separate single-instance locks and signals. firstInstance is true only in the process that
    // created the mutex.
    using (var singleton = new Mutex(true, SteamDistribution.Enabled ? "BELRIRA.Steam.Launcher" : "BELRIRA.PrivateServer.Launcher", out bool firstInstance))
    using (var updateRequest = new EventWaitHandle(false, EventResetMode.AutoReset, SteamDistribution.Enabled ? "BELRIRA.Steam.UpdateAndPlay" : "BELRIRA.PrivateServer.UpdateAndPlay"))
    {
      // A pattern check for exactly one argument guards the args[0] access.
      bool resumePlay = args is { Length: 1 } && args[0] == "--update-and-play";
      if (!firstInstance && resumePlay)
      {
        // A second launch asked to update and play only signals the running launcher through the
        // auto-reset event, then exits.
        updateRequest.Set();
        return;
      }
      if (!firstInstance)
      {
        MessageBox.Show(L.Text("Лаунчер уже открыт."));
        return;
      }
      // Only the non-Steam launcher cleans up completed downloads at startup.
      if (!SteamDistribution.Enabled)
        LauncherUpdate.CleanCompletedDownloads();
      // "--setup-qa" builds the install location from args[1]. Every other launch passes null.
      using var form = new LauncherForm(args.Length == 2 && args[0] == "--setup-qa" ? new InstallLocation(args[1], null) : null);
      if (args.Length == 2 && args[0] == "--preview")
      {
        form.Show();
        Application.DoEvents();
        using var image = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
        image.Save(args[1]);
        return;
      }
      // The form is polled every 500 ms. WaitOne(0) never blocks, and it consumes the auto-reset
      // signal only when the form can update. A signal that arrives while CanUpdate is false stays
      // set until a later tick.
      using var updateRequestTimer = new System.Windows.Forms.Timer { Interval = 500 };
      updateRequestTimer.Tick += async (_, _) =>
      {
        if (form.CanUpdate && updateRequest.WaitOne(0))
          await form.UpdateClient(false, true);
      };
      updateRequestTimer.Start();
      // The first update starts when the window is shown. Its second argument is true only when
      // this process itself was launched with "--update-and-play".
      form.Shown += async (_, _) => await form.UpdateClient(false, resumePlay);
      Application.Run(form);
    }
  }
}
