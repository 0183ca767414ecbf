using System.Text;
using GalacticRacerVR.Core.Edit;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// <summary>
/// One Play session: the other motion programs closed, GameLink started when it is chosen, the
/// motion-compensation file for the chosen program and the ports in use put in place, the
/// graphics settings written, the game started through Steam, UEVR attached, Sim Racing Studio's
/// link started out of sight when it is chosen, and the lights kept up to date until the game
/// exits. Everything goes through the host, so the same session runs on the PC and in the sandbox.
/// </summary>
internal sealed class Player(IHost host, Paths paths, Payload payload, Log log, Options opt)
{
    const int GameStartS = 120, AttachS = 60, CloseS = 10;

    /// <summary>The name of the chosen program's light on the Play page; null when none is chosen.</summary>
    public static string? LightName(Motion m) => m is Motion.GameLink or Motion.SimHub or Motion.Srs ? MotionChoice.Name(m) : null;

    /// <summary>Where the person's own copy of the motion-compensation file for a form is kept while another form is in place.</summary>
    public static string KeptForm(Paths paths, string form) => Path.Combine(paths.Install, "kept-forms", form + ".ini");

    static RunResult CancelledBeforeStart => new(3, "Play was cancelled before the game started.");

    IUi ui = null!;
    Motion motion;
    string? light;

    public RunResult Play(State st, IUi ui)
    {
        this.ui = ui;
        var f = Locator.Gather(host, paths);
        motion = MotionChoice.Selected(f, st);
        light = LightName(motion);
        log.Write($"play: {MotionChoice.Name(motion)} drives the rig");

        if (f.GameRunning) return new RunResult(2, "The game is already running. Close it, then press Play: Play starts it with VR.");
        if (f.InjectorRunning) return new RunResult(2, "Please close the open UEVR window, then press Play again.");
        var older = f.OlderBridgesRunning.Concat(f.Bridges.Select(b => b.Name)).Distinct().ToList();
        if (older.Count > 0)
            return new RunResult(2, $"An older telemetry bridge is running ({string.Join(", ", older)}). Close its window, then press Play again: two links must never drive one rig.");
        var tag = st.UevrTag ?? Bundle.UevrTag;
        if (!new Installer(host, paths, payload, log, opt).UevrCopyOk(tag))
            return new RunResult(2, "UEVR's files are missing or changed. Press Repair on the Play page, then Play again.");
        if (!opt.IgnoreVdWarnings && f.VdStreamer.Count > 0)
            ui.Tell("Virtual Desktop's streamer is running. In Virtual Desktop's settings, let the game use SteamVR or VDXR as its OpenXR runtime, so motion compensation can load.");

        // Only the chosen program drives the rig.
        CloseRivals(false);
        if (motion == Motion.GameLink && !Running(Motion.GameLink))
        {
            ui.Status("Starting GameLink...");
            host.OpenUrl("steam://rungameid/" + Bundle.GameLinkAppId);
            if (!WaitFor(() => Running(Motion.GameLink), 60))
                return ui.Cancelled ? CancelledBeforeStart : new RunResult(6, "GameLink did not start. Start it yourself, then press Play again.");
            bool auto = host.FileExists(paths.SettingsDat) && new SettingsDat(host.ReadAllBytes(paths.SettingsDat)).Raw("TryAutoConnect") == "true";
            if (!auto && !ui.Ask("Click your chair in GameLink, then press Continue.", "Continue", "Cancel"))
                return CancelledBeforeStart;
        }

        PutMotionCompensation(st);
        PutPorts(st);
        PutUevrConfig();
        WriteGraphicsSettings();
        foreach (var w in PortsTaken(st)) ui.Tell(w);
        Lights(null, null);

        // The game, through Steam.
        ui.Status("Starting the game through Steam...");
        host.OpenUrl("steam://rungameid/" + Bundle.GameAppId);
        ProcInfo? game = null;
        if (!WaitFor(() => (game = host.Processes(Bundle.GameExeStem).FirstOrDefault()) != null, GameStartS))
            return ui.Cancelled ? CancelledBeforeStart : new RunResult(6, $"The game did not start within {GameStartS / 60} minutes. Start Steam and sign in, then press Play again.");
        log.Write($"play: the game runs (pid {game!.Pid})");
        if (host.IsProcessElevated(game.Pid) == true && !host.SelfElevated())
            return new RunResult(2, "The game runs as administrator, so VR cannot be added to it. Start Steam normally (not 'Run as administrator'), then press Play again.");

        // UEVR, once the game can take it.
        ui.Status("VR is starting. This takes a few seconds.");
        if (!WaitFor(() => !host.IsRunning(game.Pid) || host.IsInjectableProcess(game.Pid), AttachS) || !host.IsRunning(game.Pid))
            return new RunResult(ui.Cancelled ? 3 : 6, ui.Cancelled ? "Play was cancelled while the game started."
                : "The game closed, or did not open its window, before VR could be added. Press Play to try again.");
        var newConfig = st.UserConfigDir == null ? InjectorConfigDirs() : null;
        var injector = host.StartChild(st.InjectorPath ?? paths.Injector(tag), "", paths.UevrDir(tag), null, minimized: true);
        SrsLink? link = null;
        try
        {
            var failed = Attach(game.Pid, tag, injector);
            if (failed != null) return failed;
            NoteInjectorConfig(st, newConfig);

            if (motion == Motion.Srs)
            {
                SrsLink.EndIdleOurs(host, paths, log);
                link = SrsLink.Start(host, log, paths.BridgeExe, paths.Bridge, null, MotionPorts.InUse(st));
                log.Write($"play: Sim Racing Studio's link started out of sight (pid {link.Child?.Pid})");
            }
            return Watch(game, injector, link);
        }
        finally
        {
            Close(injector);
            EndLink(link);
            injector.Dispose();
        }
    }

    // ---------------------------------------------------------------- the session

    RunResult? Attach(int pid, string tag, IChild injector)
    {
        var dir = paths.UevrDir(tag);
        foreach (var dll in new[] { Bundle.UevrNullifierDll, Bundle.UevrRuntimeDll, Bundle.UevrBackendDll })
        {
            if (injector.HasExited && injector.ExitCode != 0)
                return new RunResult(6, $"UEVR's window closed (code {injector.ExitCode}) before VR was added to the game. Press Play to try again.");
            var path = Path.Combine(dir, dll);
            var r = host.InjectLibrary(pid, path);
            if (r.Ok && dll == Bundle.UevrNullifierDll) r = host.CallExport(pid, path, r.ModuleBase, Bundle.UevrNullifyExport);
            if (!r.Ok)
                return new RunResult(6, $"VR could not be added to the game: UEVR could not {r.FailedStep} (Windows error {r.Win32Error}). Close the game, then press Play to try again.");
            log.Write("play: " + dll + " is in the game");
        }
        return null;
    }

    RunResult Watch(ProcInfo game, IChild injector, SrsLink? link)
    {
        bool vrSaid = false, linkSaid = false;
        while (host.IsRunning(game.Pid))
        {
            if (ui.Cancelled) return new RunResult(3, "Play was stopped while the game ran. The game is still open; VR and motion stop when it closes.");
            if (injector.MinimizeNoFocus() == WindowMin.Minimized) log.Write("play: UEVR's window minimized");
            bool vr = VrUp(game.Pid);
            Lights(vr, McOn());
            if (vr && !vrSaid) { ui.Status("VR is running. Race on."); vrSaid = true; }
            CloseRivals(true);
            if (link?.Child is { HasExited: true } c && !linkSaid && host.IsRunning(game.Pid))
            {
                ui.Tell($"Sim Racing Studio's link stopped (code {c.ExitCode}) while the game runs, so Sim Racing Studio gets no motion now.");
                linkSaid = true;
            }
            host.Sleep(1000);
        }
        Lights(false, false);
        log.Write("play: the game has closed");
        if (linkSaid) return new RunResult(6, "The game has closed. Sim Racing Studio's link had stopped during the race, so part of it ran without motion.");
        return new RunResult(0, "The game has closed. VR and motion are off.");
    }

    bool WaitFor(Func<bool> done, int seconds)
    {
        var until = host.Now.AddSeconds(seconds);
        while (!done())
        {
            if (ui.Cancelled || host.Now >= until) return false;
            host.Sleep(500);
        }
        return true;
    }

    void Lights(bool? vr, bool? mc) => ui.Lights(light, light == null ? null : Running(motion), vr, mc);

    /// <summary>UEVR is up: its mapping names this game's process.</summary>
    bool VrUp(int gamePid)
    {
        var m = host.ReadMapping(Bundle.UevrMapping, Bundle.UevrMappingPidAt + 4);
        return m != null && m.Length >= Bundle.UevrMappingPidAt + 4 && BitConverter.ToInt32(m, Bundle.UevrMappingPidAt) == gamePid;
    }

    bool McOn()
    {
        var m = host.ReadMapping(Bundle.OxrmcStatusMapping, 4);
        return m != null && m.Length >= 4 && (BitConverter.ToInt32(m, 0) & Bundle.OxrmcActivatedBit) != 0;
    }

    static string ProcessOf(Motion m) => m switch
    {
        Motion.GameLink => Bundle.GameLinkProcess,
        Motion.SimHub => Bundle.SimHubProcess,
        _ => Bundle.SrsProcess,
    };

    bool Running(Motion m) => host.Processes(ProcessOf(m)).Count > 0;

    /// <summary>Closes the motion programs that are not chosen; with none chosen, none.</summary>
    void CloseRivals(bool racing)
    {
        if (motion == Motion.None) return;
        foreach (var m in MotionChoice.Programs.Where(m => m != motion))
            foreach (var p in host.Processes(ProcessOf(m)))
            {
                using var child = host.Hold(p);
                if (child == null) continue;
                if (!child.CloseMainWindow() || !WaitForExit(child)) child.Kill();
                var said = $"{MotionChoice.Name(m)} was closed" + (racing ? " (it was started while you raced)" : "")
                           + $": only {MotionChoice.Name(motion)} drives your rig.";
                log.Write("play: " + said);
                if (racing) ui.Tell(said); else ui.Status(said);
            }
    }

    bool WaitForExit(IChild c)
    {
        for (int i = 0; i < CloseS * 2 && !c.HasExited; i++) host.Sleep(500);
        return c.HasExited;
    }

    /// <summary>UEVR's window is closed when the session ends; one that does not answer is ended.</summary>
    void Close(IChild injector)
    {
        if (injector.HasExited)
        {
            // Its process id may belong to another program by now: that one is left alone.
            log.Write("play: UEVR's window had already closed");
            return;
        }
        for (int i = 0; i < CloseS * 2 && !injector.HasExited; i++)
        {
            if (injector.WindowBusy != true && injector.CloseMainWindow() && WaitForExit(injector)) break;
            host.Sleep(500);
        }
        if (injector.HasExited) { log.Write("play: UEVR's window closed"); return; }
        injector.Kill();
        log.Write("play: UEVR's window did not answer, so it was ended");
    }

    void EndLink(SrsLink? link)
    {
        if (link?.Child == null) return;
        using (link)
        {
            var until = host.Now.AddSeconds(SrsLink.SelfEndWaitS);
            while (!link.Child.HasExited && host.Now < until) host.Sleep(250);
            if (link.Child.HasExited) { log.Write("play: Sim Racing Studio's link closed by itself" + (link.EasedToRest ? " with the rig at rest" : "")); return; }
            link.Child.Kill();
            log.Write("play: Sim Racing Studio's link was ended (last said: " + (link.LastEvent ?? "nothing") + ")");
        }
    }

    // ---------------------------------------------------------------- files written before the game starts

    /// <summary>The motion-compensation file for the chosen program: GameLink's form, or the own-tracker form for SimHub and Sim Racing Studio.</summary>
    void PutMotionCompensation(State st)
    {
        if (motion == Motion.None) return;
        string want = motion == Motion.GameLink ? State.FormGameLink : State.FormOwn, now = st.FormInPlace;
        var shipped = payload.Get(State.FormRel(want));
        if (shipped == null || (want == now && host.FileExists(paths.OxrmcGameIni))) return;
        // The person's changes to the form that goes out are kept, to come back with it.
        var outgoing = payload.Get(State.FormRel(now));
        if (host.FileExists(paths.OxrmcGameIni) && want != now)
        {
            if (Hash.Sha256File(host, paths.OxrmcGameIni) != outgoing?.Sha256) Put(KeptForm(paths, now), host.ReadAllBytes(paths.OxrmcGameIni));
            else if (host.FileExists(KeptForm(paths, now))) host.DeleteFile(KeptForm(paths, now));
        }
        var kept = KeptForm(paths, want);
        Put(paths.OxrmcGameIni, host.FileExists(kept) ? host.ReadAllBytes(kept) : shipped.Bytes());
        log.Write($"play: motion-compensation file for {MotionChoice.Name(motion)} in place ({want} form" + (host.FileExists(kept) ? ", with your own changes" : "") + ")");
        st.OxrmcForm = want;
        var record = st.FileFor("oxrmc/UEVR_SWGR-Win64-Shipping.ini");
        if (record != null) record.Sha256 = shipped.Sha256;
        st.Save(host, paths);
    }

    /// <summary>The ports in use, in the cockpit's motion file: the next Play applies what the Ports page saved.</summary>
    void PutPorts(State st)
    {
        var cfg = paths.TargetFor(Bundle.MotionCfgRel, null);
        if (cfg == null || !host.FileExists(cfg)) return;
        var was = host.ReadAllBytes(cfg);
        var now = MotionPorts.InUse(st).ApplyToCfg(was);
        if (now == was) return;
        Put(cfg, now);
        log.Write("play: ports " + MotionPorts.InUse(st).Describe() + " written to " + cfg);
        var record = st.FileFor(Bundle.MotionCfgRel);
        if (record != null && record.Sha256 == Hash.Sha256(was)) { record.Sha256 = Hash.Sha256(now); st.Save(host, paths); }
    }

    /// <summary>UEVR's settings for this game ask for the OpenXR runtime (motion compensation is an OpenXR layer) and open with its menu closed.</summary>
    void PutUevrConfig()
    {
        if (!host.FileExists(paths.ProfileConfigTxt)) return;
        var text = Encoding.UTF8.GetString(host.ReadAllBytes(paths.ProfileConfigTxt));
        var lines = text.Split('\n').ToList();
        string cr = text.Contains("\r\n") ? "\r" : "";
        foreach (var (key, value) in new[] { (Bundle.ConfigRuntimeKey, Bundle.ConfigRuntimeValue), (Bundle.ConfigMenuOpenKey, "false"), (Bundle.ConfigRememberMenuKey, "false") })
        {
            int i = lines.FindIndex(l => l.Split('=')[0].Trim() == key);
            if (i < 0) lines.Insert(lines.Count - (text.EndsWith("\n", StringComparison.Ordinal) ? 1 : 0), key + "=" + value + cr);
            else if (lines[i].TrimEnd('\r') != key + "=" + value) lines[i] = key + "=" + value + cr;
        }
        var now = string.Join("\n", lines);
        if (now == text) return;
        Put(paths.ProfileConfigTxt, Encoding.UTF8.GetBytes(now));
        log.Write("play: UEVR's settings for this game set to the OpenXR runtime with its menu closed");
    }

    /// <summary>The package's graphics lines merged into the game's Engine.ini; the file from before is kept under Backups\engine-ini.</summary>
    void WriteGraphicsSettings()
    {
        var lines = payload.Get("engine/engine-fix.ini")?.Bytes();
        if (lines == null) return;
        bool existed = host.FileExists(paths.EngineIni);
        if (existed && host.IsReadOnly(paths.EngineIni))
        {
            ui.Tell("The game's Engine.ini is set to read-only, so the graphics settings were not written.");
            return;
        }
        var before = existed ? host.ReadAllBytes(paths.EngineIni) : Array.Empty<byte>();
        byte[] merged;
        try { merged = EngineIni.Merge(before, lines); }
        catch (EngineIniTextException e)
        {
            ui.Tell($"The game's Engine.ini could not be read ({e.Message}), so the graphics settings were not written.");
            return;
        }
        if (merged.SequenceEqual(before)) return;
        if (existed)
        {
            var dir = Path.Combine(paths.Backups, "engine-ini");
            var stamp = host.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var copy = Path.Combine(dir, stamp + ".ini");
            for (int n = 2; host.FileExists(copy); n++) copy = Path.Combine(dir, stamp + "-" + n + ".ini");
            host.WriteAllBytesDurable(copy, before);
        }
        Put(paths.EngineIni, merged);
        log.Write("play: graphics settings written to " + paths.EngineIni);
    }

    /// <summary>A warning for each port the chosen program should receive on that another program holds.</summary>
    IEnumerable<string> PortsTaken(State st)
    {
        var ports = MotionPorts.InUse(st);
        var want = motion switch
        {
            Motion.SimHub => new[] { (ports.SimHub, MotionPorts.SimHubName), (ports.SimHubExternal, MotionPorts.SimHubExternalName) },
            Motion.Srs => new[] { (ports.SimRacingStudio, MotionPorts.SrsName) },
            _ => Array.Empty<(int, string)>(),
        };
        var ours = host.Processes(ProcessOf(motion)).Select(p => p.Pid).ToList();
        foreach (var (port, name) in want)
            foreach (var pid in host.UdpListenerPids(port).Where(p => !ours.Contains(p)))
                yield return $"Another program (process {pid}) listens on the {name}, {port}, so {MotionChoice.Name(motion)} may not get the motion data. Close it, or choose other ports on the Ports page.";
    }

    /// <summary>The injector's own settings folders (per copy of it) there are now.</summary>
    List<string> InjectorConfigDirs() =>
        host.ListDirs(paths.LocalAppData, "*").SelectMany(d => host.ListDirs(d, Bundle.InjectorProcess + "*"))
            .Select(d => Path.Combine(d, Bundle.InjectorConfigVersion)).Where(host.DirExists).ToList();

    /// <summary>The settings folder this package's injector made on its first run, for the uninstall.</summary>
    void NoteInjectorConfig(State st, List<string>? before)
    {
        if (before == null) return;
        var made = InjectorConfigDirs().Except(before, StringComparer.OrdinalIgnoreCase).ToList();
        if (made.Count != 1) return;
        st.UserConfigDir = made[0];
        st.UserConfigDirCreated = true;
        st.Save(host, paths);
    }

    void Put(string path, byte[] data)
    {
        var temp = path + ".evrovo-tmp";
        host.WriteAllBytesDurable(temp, data);
        host.MoveFile(temp, path);
    }
}
