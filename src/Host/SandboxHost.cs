/*
 * Simulates a Windows machine inside a root directory, driven by host.json: registry values,
 * processes, shared-memory mappings, installer outcomes, environment variables and scripted stops
 * all come from it, and actions such as starts, injections, downloads and shortcuts are appended
 * as JSON lines to actions.jsonl, stamped with virtual time. Time is a counter, virtualSeconds,
 * which only Sleep and RunShellAndWait advance. Every liveness test compares against it: Alive,
 * the mapping windows, window readiness and child exit. Started children are SimProc records in
 * the shared procs list, wrapped in SandboxChild, which reads the host's clock and changes those
 * records in place. Hidden processes queue timed output lines, and DeliverHiddenLines releases
 * them as the clock passes their times. The HostBase hooks at the end can kill the whole process
 * at a scripted journal, delete or move step.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using GalacticRacerVR.Core;

namespace GalacticRacerVR.Host;

/// The sandbox: a directory plays the part of the machine - HKLM, HKCU, the
/// processes, the mappings, the installers, the downloads, the desktop and its
/// shortcut - as host.json describes it. Every action is recorded in actions.jsonl.
sealed class SandboxHost : HostBase, IHost
{
    /// <summary>
    /// Full path with trailing separators trimmed; CheckPath builds its prefix test as root plus
    /// one separator, so a trailing slash here would make every inner path fail.
    /// </summary>
    readonly string root;
    /// <summary>
    /// Null means offline: OpenDownload throws OfflineException without it.
    /// </summary>
    readonly string netDir;
    readonly string hostJsonPath;
    /// <summary>
    /// Parsed host.json; a document that is not a JSON object becomes an empty object.
    /// PersistRegistry writes this same object back to disk.
    /// </summary>
    readonly JsonObject cfg;
    public bool IsSandbox => true;

    /// <summary>
    /// Seconds elapsed on the sandbox clock; Now is start plus this value.
    /// </summary>
    double virtualSeconds;
    /// <summary>
    /// Number of appends to the journal file so far, compared against stopAfterJournalWrites in
    /// AfterAppend.
    /// </summary>
    int journalAppends;
    readonly DateTime start = DateTime.Now;
    /// <summary>
    /// Next process id to hand out; each child start, each launched process and each configured
    /// process without a "pid" takes one and increments it.
    /// </summary>
    int nextPid = 5000;
    readonly List<SimProc> procs = new();
    readonly List<SimMapping> maps = new();
    readonly List<RegEntry> registry = new();
    /// <summary>
    /// Per-name count of Processes calls, case-insensitive, used to hold a process back until a
    /// given query.
    /// </summary>
    readonly Dictionary<string, int> queries = new(StringComparer.OrdinalIgnoreCase);
    readonly List<SimHidden> hidden = new();
    /// <summary>
    /// InjectLibrary adds 0x1000 before returning it, so the first injection reports 0x41000, the
    /// next 0x42000.
    /// </summary>
    int nextModuleBase = 0x40000;

    public SandboxHost(string root, string netDir)
    {
        // Trimming both separator kinds keeps "C:\sb\" and "C:\sb" the same root for the prefix
        // comparisons below.
        this.root = Path.GetFullPath(root).TrimEnd('\\', '/');
        hostJsonPath = Path.Combine(this.root, "host.json");
        // host.json is mandatory; without it the sandbox has no machine to describe.
        if (!File.Exists(hostJsonPath)) throw new FileNotFoundException("--root needs " + hostJsonPath);
        cfg = JsonNode.Parse(File.ReadAllText(hostJsonPath)) as JsonObject ?? new JsonObject();
        // Resolve expands {root} and anchors relative paths at root, then CheckPath throws
        // GuardViolation if the result leaves the sandbox.
        this.netDir = netDir is null ? null : Resolve(netDir);
        if (this.netDir is not null) CheckPath(this.netDir);

        // Registry. Later entries win; an entry without a value reads as missing.
        foreach (var r in Arr("registry"))
            registry.Add(new RegEntry
            {
                Hive = Str(r, "hive") ?? "HKLM", Key = Str(r, "key") ?? "", Name = Str(r, "name") ?? "",
                Value = r["value"]?.DeepClone(), View32 = r["view32"]?.GetValue<bool>() ?? false,
            });

        // For each process, elevatedUnknown true leaves Elevated null; otherwise it is true only
        // when "elevated" is true. A missing pid draws from nextPid, so two pid-less entries get
        // 5000 and 5001.
        foreach (var p in Arr("processes"))
            procs.Add(new SimProc
            {
                Pid = p["pid"]?.GetValue<int>() ?? nextPid++, Name = Str(p, "name"),
                Elevated = p["elevatedUnknown"]?.GetValue<bool>() != true ? p["elevated"]?.GetValue<bool>() == true : null,
                Start = p["startsAfterSeconds"]?.GetValue<double>() ?? 0,
                End = p["exitAfterSeconds"]?.GetValue<double>(),
                IsGame = Str(p, "name") == Bundle.GameExeStem, StartedAgo = p["startedSecondsAgo"]?.GetValue<double>() ?? 0,
                WindowAfter = p["windowAfterSeconds"]?.GetValue<double>() ?? 0,
                NoWindow = p["noWindow"]?.GetValue<bool>() == true,
                VisibleFromQuery = p["visibleFromQuery"]?.GetValue<int>() ?? 1,
                Image = Str(p, "image")?.Replace("{root}", this.root), Title = Str(p, "title"),
                ImageUnknown = p["imageUnknown"]?.GetValue<bool>() == true,
                ClosesOnRequest = p["closesOnRequest"]?.GetValue<bool>(),
                Minimized = p["minimized"]?.GetValue<bool>() == true,
                CloseWritePath = Str(p["writesOnClose"], "path"), CloseWriteText = Str(p["writesOnClose"], "text"),
                BusyUntil = p["busyUntilSeconds"]?.GetValue<double>(),
                NeverInjectable = p["notInjectable"]?.GetValue<bool>() == true,
                InjectableAfter = p["injectableAfterSeconds"]?.GetValue<double>(),
            });

        // A mapping that names {root} resolves to a path on this disk - as UEVR sends.
        foreach (var m in Arr("mappings"))
        {
            // Only processes from host.json are in procs at this point, so whileProcess must name
            // one of them; a pid that matches none leaves While null, and the mapping is then tied
            // to no process.
            var holder = m["whileProcess"]?.GetValue<int>();
            // Configured mappings are readable from time zero whether or not the game runs, until
            // runsSeconds if it is given.
            maps.Add(new SimMapping
            {
                Name = Str(m, "name"), Data = MapData(m), From = 0, UntilGameExit = false, Until = m["runsSeconds"]?.GetValue<double>(),
                While = holder is { } h ? procs.FirstOrDefault(p => p.Pid == h) : null,
            });
        }
    }

    public string Root => root;

    /// <summary>
    /// Rejects empty or unparseable paths, UNC paths, anything outside root, and any path whose
    /// existing segments include a reparse point; on success it returns without effect.
    /// </summary>
    protected override void CheckPath(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new GuardViolation("(empty)", root);
        string full;
        try { full = Path.GetFullPath(path); }
        catch { throw new GuardViolation(path, root); }
        // Paths beginning with two backslashes are refused before the prefix test.
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) throw new GuardViolation(path, root);
        // With root C:\sb, C:\sb and C:\sb\a pass, while C:\sbx fails because the prefix includes
        // the separator.
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new GuardViolation(path, root);
        // A path that passes through a reparse point may lead outside the sandbox.
        var acc = root;
        // Walks from root toward the target one segment at a time, checking each segment that
        // already exists.
        foreach (var seg in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            acc += Path.DirectorySeparatorChar + seg;
            FileAttributes a;
            // The walk stops at the first segment that does not exist, since nothing beneath a
            // missing path can be a link yet.
            try { a = File.GetAttributes(acc); } catch (FileNotFoundException) { break; } catch (DirectoryNotFoundException) { break; }
            if ((a & FileAttributes.ReparsePoint) != 0) throw new GuardViolation(path + " (it passes through a link)", root);
        }
    }

    /// <summary>
    /// Expands {root}, then returns an absolute path, taking relative inputs from root. It does not
    /// call CheckPath itself; a null input gives null.
    /// </summary>
    string Resolve(string p)
    {
        if (p is null) return null;
        p = p.Replace("{root}", root);
        return Path.IsPathRooted(p) ? Path.GetFullPath(p) : Path.GetFullPath(Path.Combine(root, p));
    }

    // ----- the machine around the host: env vars, the desktop and Start Menu folders ---------------

    public string Env(string name)
    {
        // Null when host.json has no "env" object, lacks the name, or holds null for it.
        if (cfg["env"] is not JsonObject env || !env.TryGetPropertyValue(name, out var v) || v is null) return null;
        var s = v.GetValue<string>();
        // Folder-like names (APPDATA, LOCALAPPDATA, any ProgramFiles* name, USERPROFILE, TEMP,
        // TMP) go through Resolve, so "fake/AppData" becomes an absolute path under root. Other
        // names only get {root} substituted.
        return name.Equals("APPDATA", StringComparison.OrdinalIgnoreCase) || name.Equals("LOCALAPPDATA", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("ProgramFiles", StringComparison.OrdinalIgnoreCase) || name.Equals("USERPROFILE", StringComparison.OrdinalIgnoreCase)
            || name.Equals("TEMP", StringComparison.OrdinalIgnoreCase) || name.Equals("TMP", StringComparison.OrdinalIgnoreCase)
            ? Resolve(s) : s.Replace("{root}", root);
    }
    /// <summary>
    /// Both folders default to paths under root when host.json does not set them.
    /// </summary>
    public string DesktopDir() => Resolve(Str(cfg, "desktop") ?? "fake/Desktop");
    public string StartMenuProgramsDir() => Resolve(Str(cfg, "startMenuPrograms") ?? "fake/StartMenu/Programs");

    /// <summary>
    /// Any hive other than CurrentUser reads HKLM. The last matching entry wins, so entries an
    /// installer appends override those from host.json. The key, name (after {root} expansion) and
    /// view32 must all match.
    /// </summary>
    public object RegRead(Hive hive, string key, string valueName, bool view32 = false)
    {
        var h = hive == Hive.CurrentUser ? "HKCU" : "HKLM";
        var e = registry.LastOrDefault(r => r.Hive.Equals(h, StringComparison.OrdinalIgnoreCase)
            && r.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
            && r.Name.Replace("{root}", root).Equals(valueName, StringComparison.OrdinalIgnoreCase)
            && r.View32 == view32);
        // A missing entry and an entry without a value both read as null.
        if (e?.Value is null) return null;
        // Integers come back as int and strings with {root} expanded; any other JSON value, such
        // as true or an object, is returned as its JSON text.
        if (e.Value is JsonValue jv)
        {
            if (jv.TryGetValue<int>(out var i)) return i;
            if (jv.TryGetValue<string>(out var s)) return s.Replace("{root}", root);
        }
        return e.Value.ToJsonString();
    }

    /// The names of every value recorded under the key, in HKLM or HKCU.
    public string[] RegValueNames(Hive hive, string key, bool view32 = false)
    {
        // Uses the same hive, key and view matching as RegRead. Entries with no value are listed
        // too, and duplicates collapse through Distinct.
        var h = hive == Hive.CurrentUser ? "HKCU" : "HKLM";
        return registry.Where(r => r.Hive.Equals(h, StringComparison.OrdinalIgnoreCase) && r.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && r.View32 == view32)
            .Select(r => r.Name.Replace("{root}", root)).Distinct().ToArray();
    }

    // ----- processes -----

    List<SimProc> Alive() => procs.Where(p => p.Start <= virtualSeconds && (p.End is null || virtualSeconds < p.End.Value)).ToList();

    /// <summary>
    /// The query counter for the name is bumped before filtering, even when nothing matches. A
    /// process with VisibleFromQuery 3 is missing from the first two calls for its name and appears
    /// from the third.
    /// </summary>
    public List<ProcInfo> Processes(string name)
    {
        queries.TryGetValue(name, out var n);
        queries[name] = ++n;
        // StartTime is start plus Start minus StartedAgo: startedSecondsAgo 30 and Start 0 report
        // a start 30 seconds before the sandbox clock began.
        return Alive().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && n >= p.VisibleFromQuery)
            .Select(p => new ProcInfo { Pid = p.Pid, Name = p.Name, StartTime = start.AddSeconds(p.Start - p.StartedAgo) }).ToList();
    }
    /// <summary>
    /// Only processes inside their [Start, End) window count as running.
    /// </summary>
    public bool IsRunning(int pid) => Alive().Any(p => p.Pid == pid);
    /// <summary>
    /// Never null: a process that is not alive, or has noWindow, gives false, and the window
    /// appears WindowAfter seconds after Start.
    /// </summary>
    public bool? HasMainWindow(int pid) => Alive().FirstOrDefault(x => x.Pid == pid) is { } p && !p.NoWindow && virtualSeconds >= p.Start + p.WindowAfter;
    /// <summary>
    /// Falls back to any record with that pid, alive or not, so an exited process still reports its
    /// elevation; null when the pid is unknown or elevation is unknown.
    /// </summary>
    public bool? IsProcessElevated(int pid) => (Alive().FirstOrDefault(p => p.Pid == pid) ?? procs.FirstOrDefault(p => p.Pid == pid))?.Elevated;
    /// <summary>
    /// Processes without an image are placed under root/fake/Programs as name.exe.
    /// </summary>
    string ImageOf(SimProc p) => p.Image ?? Path.Combine(root, "fake", "Programs", p.Name + ".exe");
    /// <summary>
    /// Null for processes that are not alive or that are marked imageUnknown.
    /// </summary>
    public string ProcessImagePath(int pid) => Alive().FirstOrDefault(x => x.Pid == pid) is { ImageUnknown: false } p ? ImageOf(p) : null;
    /// <summary>
    /// Searches every record, alive or not, and compares full image paths case-insensitively.
    /// </summary>
    public string ProgramTitle(string exePath) => procs.FirstOrDefault(p => p.Title is not null && ImageOf(p).Equals(exePath, StringComparison.OrdinalIgnoreCase))?.Title;

    /// <summary>
    /// Reads "elevated" from host.json; absent means not elevated.
    /// </summary>
    public bool SelfElevated() => cfg["elevated"]?.GetValue<bool>() == true;
    /// Asks the OS whether the installer should carry the shield: simulated from
    /// "shellElevated" in host.json.
    public bool ShellElevated() => cfg["shellElevated"]?.GetValue<bool>() == true;

    // ----- opening things: a web page and the processes it launches ------------------

    public void OpenUrl(string url)
    {
        // Recorded before the lookup, so URLs that launch nothing are still logged.
        Record(new JsonObject { ["action"] = "open-url", ["url"] = url });
        // Launch lists are keyed by the exact URL string.
        if (cfg["simulate"]?["launch"]?[url] is not JsonArray launch) return;
        foreach (var p in launch)
        {
            // Each launched process starts delaySeconds from now and, with runsSeconds, ends after
            // that: at time 5 with delay 2 and runs 10 it is alive from 7 until 17.
            var delay = p["delaySeconds"]?.GetValue<double>() ?? 0;
            var runs = p["runsSeconds"]?.GetValue<double>();
            var name = Str(p, "name");
            procs.Add(new SimProc
            {
                Pid = nextPid++, Name = name, Start = virtualSeconds + delay,
                End = runs is null ? null : virtualSeconds + delay + runs.Value,
                Elevated = p["elevatedUnknown"]?.GetValue<bool>() != true ? p["elevated"]?.GetValue<bool>() == true : null,
                IsGame = name == Bundle.GameExeStem,
                WindowAfter = p["windowAfterSeconds"]?.GetValue<double>() ?? 0,
                NoWindow = p["noWindow"]?.GetValue<bool>() == true,
                NeverInjectable = p["notInjectable"]?.GetValue<bool>() == true,
                InjectableAfter = p["injectableAfterSeconds"]?.GetValue<double>(),
            });
        }
    }

    /// Starts a child in the sandbox: records it, and if it is the injector, plays
    /// out what host.json says of it - its mappings, when it exits and with what
    /// code, and what takes its process id afterwards.
    public IChild StartChild(string exe, string args, string workDir, IDictionary<string, string> extraEnv, bool minimized)
    {
        // The extra environment is copied into JSON only for the action record.
        var env = new JsonObject(); if (extraEnv is not null) foreach (var kv in extraEnv) env[kv.Key] = kv.Value;
        var pid = nextPid++;
        var shortName = Path.GetFileNameWithoutExtension(exe);
        Record(new JsonObject { ["action"] = "start", ["exe"] = exe, ["args"] = args, ["workDir"] = workDir, ["env"] = env, ["pid"] = pid, ["minimized"] = minimized });
        // Only an exe whose stem is the injector gets the simulate.injector script; any other
        // child runs until killed or closed, with a window after one second.
        var inj = shortName.Equals(Bundle.InjectorProcess, StringComparison.OrdinalIgnoreCase) ? cfg["simulate"]?["injector"] as JsonObject : null;
        var exitAfter = inj?["exitAfterSeconds"]?.GetValue<double>();
        // Defaults when the script is silent: window after 1 second, minimized whenever minimized
        // is requested, exit code 0, and no exit.
        var sim = new SimProc
        {
            Pid = pid, Name = shortName, Start = virtualSeconds, Elevated = false,
            Image = Path.GetFullPath(exe), WindowAfter = inj?["windowAfterSeconds"]?.GetValue<double>() ?? 1,
            Minimized = minimized && (inj?["opensMinimized"]?.GetValue<bool>() ?? true),
            End = exitAfter is null ? null : virtualSeconds + exitAfter.Value,
            ExitCode = inj?["exitCode"]?.GetValue<int>() ?? 0,
            BusyUntil = inj?["busyUntilSeconds"] is { } busy ? virtualSeconds + busy.GetValue<double>() : null,
        };
        procs.Add(sim);
        // The injector writes its mappings; by default each lasts while the game
        // runs ("untilGameExit").
        if (inj is not null)
        {
            // Each mapping opens afterSeconds from now and lasts runsSeconds if given; unlike
            // host.json mappings they default to lasting only while a game process is alive.
            foreach (var m in inj["mappings"] as JsonArray ?? new JsonArray())
            {
                var from = virtualSeconds + (m["afterSeconds"]?.GetValue<double>() ?? 0);
                var runs = m["runsSeconds"]?.GetValue<double>();
                maps.Add(new SimMapping { Name = Str(m, "name"), Data = MapData(m), From = from, Until = runs is null ? null : from + runs.Value, UntilGameExit = m["untilGameExit"]?.GetValue<bool>() ?? true });
            }
            // The replacement process needs sim.End to place its start, so pidReusedBy only takes
            // effect when the injector has a scripted exit.
            if (exitAfter is not null)
            {
                // The injector's process id may then name another process that starts after it has gone.
                if (inj["pidReusedBy"] is JsonObject reuse)
                    procs.Add(new SimProc
                    {
                        Pid = pid, Name = Str(reuse, "name") ?? "notepad", Start = sim.End.Value + (reuse["afterSeconds"]?.GetValue<double>() ?? 1), Elevated = false,
                        ClosesOnRequest = true,
                    });
            }
        }
        // The returned child shares the SimProc just added, so closing or killing it changes what
        // Alive reports.
        return new SandboxChild(this, sim);
    }

    /// <summary>
    /// Starts a windowless child whose console output is scripted. The lines are queued with
    /// virtual times and passed to the callback as the clock reaches them.
    /// </summary>
    public IChild StartHidden(string exe, string args, string workDir, IDictionary<string, string> extraEnv, Action<string> line)
    {
        var env = new JsonObject(); if (extraEnv is not null) foreach (var kv in extraEnv) env[kv.Key] = kv.Value;
        var pid = nextPid++;
        Record(new JsonObject { ["action"] = "start-hidden", ["exe"] = exe, ["args"] = args, ["workDir"] = workDir, ["env"] = env, ["pid"] = pid, ["window"] = "none", ["stdin"] = "NUL", ["output"] = "pipe" });
        var bridge = cfg["simulate"]?["bridge"] as JsonObject;
        var sim = new SimProc { Pid = pid, Name = Path.GetFileNameWithoutExtension(exe), Start = virtualSeconds, Elevated = false, Image = Path.GetFullPath(exe), NoWindow = true };
        procs.Add(sim);
        // Packets is the figure printed in each status line, 60 unless the bridge script sets it.
        var hp = new SimHidden { Proc = sim, Line = line, Packets = bridge?["packets"]?.GetValue<int>() ?? 60 };
        var t0 = virtualSeconds;
        // Line times are relative to t0, the virtual time at start.
        void At(double after, string text) => hp.Lines.Add((t0 + after, text));
        // It announces itself, then either reports a game or waits.
        var exitWithGame = (" " + args + " ").Contains(" --exit-after-game ");
        // A scripted run: it takes its lines, exit time and exit code from host.json and does not
        // look for a game.
        if (bridge?["exitAfterSeconds"] is not null)
        {
            // A scripted run: it writes the lines it is told to and exits when it is told to.
            foreach (var l in bridge["lines"] as JsonArray ?? new JsonArray()) At(l["afterSeconds"]?.GetValue<double>() ?? 0, Str(l, "text") ?? "");
            sim.End = t0 + bridge["exitAfterSeconds"].GetValue<double>();
            sim.ExitCode = bridge["exitCode"]?.GetValue<int>() ?? 0;
        }
        else
        {
            // The default run prints a fixed banner at time zero, plus one more line when
            // --exit-after-game was given.
            At(0, "EVROVO Telemetry Bridge 1.1 - close this window to stop.");
            At(0, "Games:  FlatOut 4: Total Insanity, STAR WARS Galactic Racer");
            At(0, "Sends:  Sim Racing Studio -> 127.0.0.1:33001");
            if (exitWithGame) At(0, "Closes by itself when the game it sends has closed and the rig is back at rest (--exit-after-game).");
            // noSession forces the waiting path even when a game is running.
            var noSession = bridge?["noSession"]?.GetValue<bool>() == true;
            // Picks the most recently started game process alive at this moment; a game that
            // starts later is not picked up by this child.
            var game = noSession ? null : Alive().Where(p => p.IsGame).OrderByDescending(p => p.Start).FirstOrDefault();
            if (game is null)
                At(0.1, Bundle.BridgeWaitingLine);
            else
            {
                // Status lines begin one second after start; DeliverHiddenLines then schedules one
                // every five seconds.
                hp.Game = game; hp.NextStatusAt = t0 + 1;
                At(0.1, hp.GameName + " found.");
                At(0.2, "Reading " + hp.GameName + " telemetry.");
                // While the game is running the bridge keeps reporting: a line every five seconds, so
                // whatever reads it can tell a running bridge from one that stopped printing.
                if (game.End is { } gameEnds && bridge?["ignoresGameExit"]?.GetValue<bool>() != true)
                {
                    // The game's end, made relative to t0. With t0 10 and the game ending at 40,
                    // "closed" is queued at 41, the exit line at 42.5, and the process ends at
                    // 42.6.
                    var gameEnd = gameEnds - t0;
                    At(gameEnd + 1, hp.GameName + " closed.");
                    if (exitWithGame)
                    {
                        At(gameEnd + 2.5, Bundle.BridgeExitLine);
                        sim.End = t0 + gameEnd + 2.6;
                        sim.ExitCode = 0;
                    }
                    else At(gameEnd + 1.1, Bundle.BridgeWaitingLine);
                }
            }
        }
        // Extra lines are added in both the scripted and the default run.
        foreach (var l in bridge?["extraLines"] as JsonArray ?? new JsonArray()) At(l["afterSeconds"]?.GetValue<double>() ?? 0, Str(l, "text") ?? "");
        // Sorted by time because DeliverHiddenLines only ever looks at the entry at index Next.
        hp.Lines.Sort((a, b) => a.At.CompareTo(b.At));
        hidden.Add(hp);
        // Lines due at time zero are delivered before this method returns.
        DeliverHiddenLines();
        return new SandboxChild(this, sim);
    }
    /// Plays out each hidden process up to now, in virtual-time order: what it
    /// wrote, and every five seconds while the game it reports is running.
    void DeliverHiddenLines()
    {
        // Each hidden process is drained in turn: the loop repeatedly takes the earlier of its
        // next queued line and its next status line until neither is due.
        foreach (var hp in hidden)
        {
            while (true)
            {
                // A process with no End never ends, so its cutoff is double.MaxValue.
                var procEnd = hp.Proc.End ?? double.MaxValue;
                var next = hp.Next < hp.Lines.Count ? hp.Lines[hp.Next].At : double.MaxValue;
                // A status line is due only while a game is attached, its time has come, the game
                // has not ended by then, and the process itself is still running.
                var status = hp.Game is not null && hp.NextStatusAt <= virtualSeconds
                    && (hp.Game.End is null || hp.NextStatusAt < hp.Game.End.Value)
                    && hp.NextStatusAt < procEnd ? hp.NextStatusAt : double.MaxValue;
                var at = Math.Min(next, status);
                // Stops when the next event lies in the future, falls at or after the process's
                // end, or does not exist.
                if (at > virtualSeconds || at >= procEnd || at == double.MaxValue) break;
                // When a status line and a queued line fall at the same time, the status line goes
                // first.
                if (status <= next)
                {
                    // Advancing before printing keeps the loop moving; each pass prints at most
                    // one status line.
                    hp.NextStatusAt += 5;
                    hp.Line?.Invoke("  " + hp.GameName + " | " + hp.Packets.ToString() + " packets a second | live | 220 km/h | sent pitch[-1.0,1.0] roll[-1.0,1.0]");
                }
                else { hp.Line?.Invoke(hp.Lines[hp.Next].Text); hp.Next++; }
            }
        }
    }
    /// <summary>
    /// Entries without a pid are skipped, and two entries with the same port and pid add that pid
    /// twice.
    /// </summary>
    public List<int> UdpListenerPids(int port)
    {
        // What holds a port open in the sandbox: each recorded listener on that port
        // whose process is running.
        var alive = Alive();
        var pids = new List<int>();
        foreach (var u in Arr("udpListeners"))
            if ((u["port"]?.GetValue<int>() ?? 0) == port && u["pid"] is not null && alive.Any(p => p.Pid == u["pid"].GetValue<int>())) pids.Add(u["pid"].GetValue<int>());
        return pids;
    }
    /// A process is injectable once its window exists, or after injectableAfterSeconds
    /// where that is given - identified by process id. One marked notInjectable, or
    /// without a window, never is.
    public bool IsInjectableProcess(int pid)
    {
        var p = Alive().FirstOrDefault(x => x.Pid == pid);
        // The window time sets the default: with Start 3 and WindowAfter 2 the process is
        // injectable from 5, and with injectableAfterSeconds 10 from 13.
        return p is not null && !p.NeverInjectable && !p.NoWindow && virtualSeconds >= p.Start + (p.InjectableAfter ?? p.WindowAfter);
    }
    /// <summary>
    /// Null when host.json has no simulate.attach object; the Str and ?[] reads below then give
    /// null.
    /// </summary>
    JsonObject Attach => cfg["simulate"]?["attach"] as JsonObject;
    /// <summary>
    /// Every attempt is recorded before its checks, and failures carry a step description and an
    /// error code.
    /// </summary>
    public InjectResult InjectLibrary(int pid, string dllFullPath)
    {
        var name = Path.GetFileName(dllFullPath);
        Record(new JsonObject { ["action"] = "inject", ["pid"] = pid, ["dll"] = name });
        // A pid that is not alive fails with code 5.
        if (!Alive().Any(p => p.Pid == pid)) return InjectResult.Fail("open the game", 5);
        // failLibrary is compared case-sensitively with the DLL's file name; the error code
        // defaults to 1.
        if (Str(Attach, "failLibrary") == name) return InjectResult.Fail("load " + name, Attach?["error"]?.GetValue<int>() ?? 1);
        // Only the backend DLL adds the attach mappings, timed from now like the injector's.
        if (name.Equals(Bundle.UevrBackendDll, StringComparison.OrdinalIgnoreCase) && Attach?["mappings"] is JsonArray am)
            foreach (var m in am)
            {
                var from = virtualSeconds + (m["afterSeconds"]?.GetValue<double>() ?? 0);
                var runs = m["runsSeconds"]?.GetValue<double>();
                maps.Add(new SimMapping { Name = Str(m, "name"), Data = MapData(m), From = from, Until = runs is null ? null : from + runs.Value, UntilGameExit = m["untilGameExit"]?.GetValue<bool>() ?? true });
            }
        // Success hands out a new base on every call, even for the same pid and DLL.
        return InjectResult.Good(nextModuleBase += 0x1000);
    }
    /// <summary>
    /// Nothing is checked about moduleBase; the call fails only for a dead pid or a scripted
    /// failExport.
    /// </summary>
    public InjectResult CallExport(int pid, string dllFullPath, long moduleBase, string export)
    {
        Record(new JsonObject { ["action"] = "call-export", ["pid"] = pid, ["dll"] = Path.GetFileName(dllFullPath), ["export"] = export });
        if (!Alive().Any(p => p.Pid == pid)) return InjectResult.Fail("open the game", 5);
        // failExport is compared case-sensitively with the export name.
        if (Str(Attach, "failExport") == export) return InjectResult.Fail("run " + export + " in the game", Attach?["error"]?.GetValue<int>() ?? 1);
        return InjectResult.Good(0);
    }
    /// Gives back the child that was started, while that same run of it is still
    /// there to be talked to: found by process id *and* name *and* start time, so
    /// a process that has come round again after a restart is not that child.
    public IChild Hold(ProcInfo p)
    {
        // A null StartTime in the query matches any start, so then only pid and name identify the
        // child.
        var sim = Alive().FirstOrDefault(x => x.Pid == p.Pid && x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)
            && (p.StartTime is null || start.AddSeconds(x.Start - x.StartedAgo) == p.StartTime.Value));
        return sim is null ? null : new SandboxChild(this, sim);
    }

    /// Plays the installer: reports its code, and what a real install writes.
    /// With "uacRefused" the shield dialog is declined and nothing is installed.
    /// With "tamperFile", that file is changed - an installer that rewrites what
    /// it just wrote.
    public int RunShellAndWait(string exe, string args)
    {
        // Each install has its own answer: the .NET runtime installer and the other one
        // can be refused, changed and timed differently.
        var which = Path.GetFileName(exe ?? "").StartsWith("windowsdesktop-runtime", StringComparison.OrdinalIgnoreCase) ? "dotnetInstaller" : "oxrmcInstaller";
        // Null when host.json has no script for this installer: the call then succeeds with code 0
        // and writes nothing.
        var sim = cfg["simulate"]?[which] as JsonObject;
        var refused = sim?["uacRefused"]?.GetValue<bool>() == true;
        var code = sim?["exitCode"]?.GetValue<int>() ?? 0;
        // The recorded result is the refusal code when refused, otherwise the scripted exit code.
        Record(new JsonObject { ["action"] = "run-shell-and-wait", ["exe"] = exe, ["args"] = args, ["result"] = refused ? -1223 : code });
        // The tamper step runs before the refusal check, so it happens even when the shield dialog
        // is declined.
        if (sim?["tamperFile"] is JsonValue tamper && tamper.TryGetValue<string>(out var tf) && !string.IsNullOrEmpty(tf))
        {
            var tp = Resolve(tf);
            // Appends the ASCII text " SWAPPED" to the existing file; a missing file is not
            // created, though the tamper action is still recorded.
            if (FileExists(tp)) WriteAllBytes(tp, ReadAllBytes(tp).Concat(Encoding.ASCII.GetBytes(" SWAPPED")).ToArray());
            Record(new JsonObject { ["action"] = "tamper", ["path"] = tp });
        }
        // A refusal returns at once, without installing or advancing the clock.
        if (refused) return -1223;
        // Only a zero exit code with a script present installs anything; a nonzero code leaves
        // registry and files unchanged.
        if (code == 0 && sim is not null)
        {
            foreach (var r in sim["registry"] as JsonArray ?? [])
                registry.Add(new RegEntry { Hive = Str(r, "hive") ?? "HKLM", Key = Str(r, "key") ?? "", Name = Str(r, "name") ?? "", Value = r["value"]?.DeepClone(), View32 = r["view32"]?.GetValue<bool>() ?? false });
            if (sim["files"] is JsonObject files)
                foreach (var f in files) WriteAllBytes(Resolve(f.Key), Encoding.ASCII.GetBytes(f.Value?.GetValue<string>() ?? ""));
            foreach (var d in sim["dirs"] as JsonArray ?? []) if (d is not null) CreateDir(Resolve(d.GetValue<string>()));
            // The registry, including the new entries, is written back to host.json so later runs
            // see the install.
            PersistRegistry();
        }
        // A completed install costs 20 virtual seconds, so processes and mappings move on while it
        // runs.
        virtualSeconds += 20;
        return code;
    }

    /// <summary>
    /// Returns null when no mapping with that name is open. Otherwise it returns the first size
    /// bytes of the latest open one, or fewer when its data is shorter.
    /// </summary>
    public byte[] ReadMapping(string name, int size)
    {
        var gameAlive = Alive().Any(p => p.IsGame);
        var alive = Alive();
        // A mapping is open once From has passed, before Until, while a game is alive if it is
        // tied to the game, and while its holder process is alive.
        var m = maps.LastOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && x.From <= virtualSeconds
            && ((!x.UntilGameExit || gameAlive) && (x.Until is null || virtualSeconds < x.Until.Value)) && (x.While is null || alive.Contains(x.While)));
        if (m is null) return null;
        var b = new byte[Math.Min(size, m.Data.Length)];
        Array.Copy(m.Data, b, b.Length);
        return b;
    }

    /// Opens a download from the --net-dir folder as a stream. No folder means
    /// offline; no file there means the file is gone.
    public Stream OpenDownload(string url, out long length)
    {
        // Recorded first, so offline and missing-file attempts also appear in the log.
        Record(new JsonObject { ["action"] = "download", ["url"] = url });
        if (netDir is null || !Directory.Exists(netDir)) throw new OfflineException("No connection (sandbox: no --net-dir).", null);
        // The file name is the last URL segment, unescaped: ".../a%20b.zip" looks for "a b.zip" in
        // netDir.
        var file = Uri.UnescapeDataString(new Uri(url).Segments.Last());
        var path = Path.Combine(netDir, file);
        if (!FileExists(path)) throw new NotFoundException("The file is no longer at " + url + ".");
        // The length comes from the file on disk.
        length = FileSize(path);
        return OpenRead(path);
    }

    // ----- files, time, the desktop and its shortcut ---------------------

    public DateTime Now => start.AddSeconds(virtualSeconds);
    /// Advances virtual time, and delivers what the hidden processes wrote meanwhile.
    public void Sleep(int ms) { virtualSeconds += ms / 1000.0; DeliverHiddenLines(); }

    /// <summary>
    /// The shortcut is a small JSON file marked sandboxShortcut rather than a real link, and
    /// ShortcutTarget reads it back.
    /// </summary>
    public void CreateShortcut(string lnkPath, string target, string args, string workDir, string description)
    {
        var sc = new JsonObject { ["sandboxShortcut"] = true, ["target"] = target, ["args"] = args, ["workDir"] = workDir, ["description"] = description };
        // Clears a read-only attribute first so an existing shortcut can be overwritten.
        MakeWritable(lnkPath);
        WriteAllBytes(lnkPath, Encoding.UTF8.GetBytes(sc.ToJsonString()));
        Record(new JsonObject { ["action"] = "shortcut", ["path"] = lnkPath, ["target"] = target, ["args"] = args });
    }
    public string ShortcutTarget(string lnkPath)
    {
        if (!FileExists(lnkPath)) return null;
        // Null for a missing file, a file that is not JSON, or JSON without the sandboxShortcut
        // marker.
        try { return JsonNode.Parse(Encoding.UTF8.GetString(ReadAllBytes(lnkPath))) is JsonObject o && (o["sandboxShortcut"]?.GetValue<bool>() ?? false) ? Str(o, "target") : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The program's own bytes are the ASCII text of selfExe, or a fixed stub text.
    /// </summary>
    public byte[] SelfExeBytes() => Encoding.ASCII.GetBytes(Str(cfg, "selfExe") ?? "SANDBOX STUB: Galactic Racer VR Motion.exe");
    public string SelfExePath => Resolve(Str(cfg, "selfExePath") ?? "zip/Galactic Racer VR Motion.exe");
    /// <summary>
    /// All given paths must pass CheckPath before anything is recorded. The deletion itself happens
    /// only when simulate.deleteAfterExit is true.
    /// </summary>
    public void DeleteAfterExit(string path, string folderTree = null, string parentIfEmpty = null)
    {
        CheckPath(path); if (folderTree is not null) CheckPath(folderTree); if (parentIfEmpty is not null) CheckPath(parentIfEmpty);
        Record(new JsonObject { ["action"] = "delete-after-exit", ["path"] = path, ["folder"] = folderTree, ["parentIfEmpty"] = parentIfEmpty });
        if (cfg["simulate"]?["deleteAfterExit"]?.GetValue<bool>() != true) return;
        // The folder goes too only when it is the file's own folder.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        // The file goes first; the folder steps below only run when the folder rule matches.
        MakeWritable(path); DeleteFile(path);
        // The tree is deleted only when folderTree, with trailing backslashes trimmed, equals the
        // file's own folder.
        if (folderTree is null || !Path.GetFullPath(folderTree).TrimEnd('\\').Equals(dir, StringComparison.OrdinalIgnoreCase)) return;
        DeleteDirTree(dir);
        // The parent is removed only if it is the deleted folder's direct parent, and then only
        // when it is empty.
        if (parentIfEmpty is not null && Path.GetFullPath(parentIfEmpty).TrimEnd('\\').Equals(Path.GetDirectoryName(dir), StringComparison.OrdinalIgnoreCase)) DeleteDirIfEmpty(parentIfEmpty);
    }

    /// A pin from "testPins" in host.json, or null where it has none.
    public string TestPin(string key)
    {
        // Null when there is no testPins object, no such key, or a null value.
        if (cfg["testPins"] is not JsonObject p || !p.TryGetPropertyValue(key, out var v) || v is null) return null;
        return v.GetValue<string>();
    }

    /// <summary>
    /// Only the journal file's appends count, matched by file name in any folder. With
    /// stopAfterJournalWrites 2, the second append kills the process.
    /// </summary>
    protected override void AfterAppend(string path)
    {
        if (!Path.GetFileName(path).Equals(TxJournal.FileName, StringComparison.OrdinalIgnoreCase)) return;
        journalAppends++;
        // A value of 0 or less, or a missing one, never stops.
        if ((cfg["simulate"]?["stopAfterJournalWrites"]?.GetValue<int>() ?? 0) is var n && n > 0 && journalAppends == n)
            Stop("after journal write " + n);
    }
    /// <summary>
    /// stopBeforeCommit fires when the journal is about to be deleted; stopBeforeDeleteOf fires for
    /// a named file about to be deleted.
    /// </summary>
    protected override void BeforeDelete(string path)
    {
        if (Path.GetFileName(path).Equals(TxJournal.FileName, StringComparison.OrdinalIgnoreCase)
            && cfg["simulate"]?["stopBeforeCommit"]?.GetValue<bool>() == true) Stop("before commit");
        // Only a string value names a file; other JSON values are ignored.
        var del = cfg["simulate"]?["stopBeforeDeleteOf"] is JsonValue dv && dv.TryGetValue<string>(out var dfile) ? dfile : null;
        if (del is not null && Path.GetFileName(path).Equals(del, StringComparison.OrdinalIgnoreCase)) Stop("before deleting " + del);
    }
    /// <summary>
    /// Stops before a move whose source file name matches stopBeforeMoveOf.
    /// </summary>
    protected override void BeforeMove(string from, string to)
    {
        var mov = cfg["simulate"]?["stopBeforeMoveOf"] is JsonValue mv && mv.TryGetValue<string>(out var mfile) ? mfile : null;
        if (mov is not null && Path.GetFileName(from).Equals(mov, StringComparison.OrdinalIgnoreCase)) Stop("before moving " + mov);
    }
    /// The volume two paths live on. Everything in the sandbox is one disk unless
    /// the manifest says otherwise, so `otherVolume` names paths that count as a
    /// volume of their own.
    protected override bool SameVolumeHint(string from, string to)
    {
        // A path's volume is the first otherVolume root it lies beneath, or the empty string for
        // the main disk. A path equal to such a root, with no separator after it, counts as the
        // main disk.
        string VolumeOf(string p)
        {
            var full = Path.GetFullPath(p);
            foreach (var extra in cfg["simulate"]?["otherVolume"] as JsonArray ?? new JsonArray())
                if (extra is JsonValue ev && ev.TryGetValue<string>(out var e))
                {
                    var r = Resolve(e).TrimEnd(Path.DirectorySeparatorChar);
                    if (full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return r;
                }
            return "";
        }
        // Two paths are on one volume when they map to the same root, case-insensitively.
        return VolumeOf(from).Equals(VolumeOf(to), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs where it stopped, then kills the current process at once, so no later step or cleanup
    /// runs.
    /// </summary>
    void Stop(string where)
    {
        Record(new JsonObject { ["action"] = "stopped", ["where"] = where });
        Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// Each record is stamped with virtual time rounded to three decimals, and the log path is
    /// checked before every append.
    /// </summary>
    void Record(JsonObject o) { o["t"] = Math.Round(virtualSeconds, 3); CheckPath(Path.Combine(root, "actions.jsonl")); File.AppendAllText(Path.Combine(root, "actions.jsonl"), o.ToJsonString() + "\n"); }
    /// <summary>
    /// Replaces the registry array with every entry held now, those from host.json and those added
    /// by installers, and rewrites the whole indented host.json.
    /// </summary>
    void PersistRegistry()
    {
        var arr = new JsonArray();
        foreach (var e in registry) arr.Add(new JsonObject { ["hive"] = e.Hive, ["key"] = e.Key, ["name"] = e.Name, ["value"] = e.Value?.DeepClone(), ["view32"] = e.View32 });
        cfg["registry"] = arr;
        CheckPath(hostJsonPath);
        File.WriteAllText(hostJsonPath, cfg.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Yields the elements of a top-level array, skipping nulls; a missing or non-array value
    /// yields nothing.
    /// </summary>
    IEnumerable<JsonNode> Arr(string name) => (cfg[name] as JsonArray)?.Where(n => n is not null) ?? Enumerable.Empty<JsonNode>();
    /// <summary>
    /// Null when the node is null, the property is missing, or the value is not a string.
    /// </summary>
    static string Str(JsonNode n, string name) => n?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Mapping data is taken from the first present key, in this order: "int", then the
    /// path-and-pid object, then "base64"; otherwise it is 16 zero bytes.
    /// </summary>
    byte[] MapData(JsonNode m)
    {
        // The int becomes four bytes in BitConverter's byte order.
        if (m["int"] is not null) return BitConverter.GetBytes(m["int"]!.GetValue<int>());
        if (m["uevr"] is JsonObject u)
        {
            // A fixed 533-byte block: the UTF-16 path with {root} expanded, cut to at most 518
            // bytes, and the pid as four bytes at Bundle.UevrMappingPidAt.
            var b = new byte[533];
            var path = Encoding.Unicode.GetBytes((Str(u, "path") ?? "").Replace("{root}", root));
            Array.Copy(path, b, Math.Min(path.Length, 518));
            Array.Copy(BitConverter.GetBytes(u["pid"]?.GetValue<int>() ?? 0), 0, b, Bundle.UevrMappingPidAt, 4);
            return b;
        }
        if (Str(m, "base64") is { } b64) return Convert.FromBase64String(b64);
        return new byte[16];
    }

    /// <summary>
    /// One simulated process. Time fields are virtual seconds, and a null End means it runs until
    /// killed or closed. Killed makes ExitCode read as 1.
    /// </summary>
    sealed class SimProc
    {
        public int Pid, ExitCode;
        public string Name, Image, Title, CloseWritePath, CloseWriteText;
        public bool? Elevated, ClosesOnRequest;
        public double Start, StartedAgo, WindowAfter; public double? End, BusyUntil, InjectableAfter;
        public bool IsGame, NoWindow, Minimized, NeverInjectable, Killed, ImageUnknown;
        /// The first query for this process's name that sees it: a query counts per name.
        public int VisibleFromQuery = 1;
    }
    /// <summary>
    /// A named mapping, readable from From until Until, optionally only while a game runs or while
    /// While is alive.
    /// </summary>
    sealed class SimMapping { public string Name; public byte[] Data; public double From; public bool UntilGameExit; public double? Until; public SimProc While; }
    /// <summary>
    /// One registry value; a null Value reads as missing.
    /// </summary>
    sealed class RegEntry { public string Hive, Key, Name; public JsonNode Value; public bool View32; }
    /// <summary>
    /// Output state for one hidden process: Lines is sorted by time, Next indexes the first
    /// undelivered line, and Game, when set, drives the status lines.
    /// </summary>
    sealed class SimHidden
    {
        public SimProc Proc; public Action<string> Line; public int Next; public List<(double At, string Text)> Lines = new();
        public SimProc Game; public double NextStatusAt; public string GameName = "STAR WARS Galactic Racer"; public int Packets;
    }
    /// <summary>
    /// A handle onto a shared SimProc; it reads the host's clock and edits the record, so its
    /// changes are visible to every host query.
    /// </summary>
    sealed class SandboxChild(SandboxHost h, SimProc p) : IChild
    {
        public int Pid => p.Pid;
        public string Note => null;
        /// <summary>
        /// A process without End never reports exited.
        /// </summary>
        public bool HasExited => p.End is { } e && h.virtualSeconds >= e;
        /// <summary>
        /// Null while running; 1 after Kill, otherwise the scripted exit code.
        /// </summary>
        public int? ExitCode => HasExited ? (p.Killed ? 1 : p.ExitCode) : (int?)null;
        /// <summary>
        /// A window exists only for a running process without noWindow, once WindowAfter has passed
        /// since Start.
        /// </summary>
        bool HasWindow => !HasExited && !p.NoWindow && h.virtualSeconds >= p.Start + p.WindowAfter;
        /// <summary>
        /// Null without a window; busy while the clock is before BusyUntil.
        /// </summary>
        public bool? WindowBusy => HasWindow ? p.BusyUntil is { } b && h.virtualSeconds < b : (bool?)null;
        /// <summary>
        /// Returns false without a window or while busy. Otherwise it records the request, writes
        /// any writesOnClose file, and ends the process when it closes on request.
        /// </summary>
        public bool CloseMainWindow()
        {
            if (!HasWindow || WindowBusy == true) return false;
            h.Record(new JsonObject { ["action"] = "close-window", ["pid"] = p.Pid, ["name"] = p.Name });
            if (p.CloseWritePath is not null) h.WriteAllBytes(h.Resolve(p.CloseWritePath), Encoding.UTF8.GetBytes(p.CloseWriteText ?? ""));
            // The process's own closesOnRequest wins. Otherwise the injector script's setting
            // applies to any child; when neither is true the process keeps running.
            if (p.ClosesOnRequest ?? (h.cfg["simulate"]?["injector"]?["closesOnRequest"]?.GetValue<bool>()) == true)
                p.End = h.virtualSeconds;
            return true;
        }
        /// <summary>
        /// Has no effect on an exited process; otherwise it ends it now and marks it killed.
        /// </summary>
        public void Kill() { if (!HasExited) { h.Record(new JsonObject { ["action"] = "kill", ["pid"] = p.Pid, ["name"] = p.Name }); p.End = h.virtualSeconds; p.Killed = true; } }
        /// <summary>
        /// Reports NoWindow, AlreadyMinimized or Minimized, and records only a real change.
        /// </summary>
        public WindowMin MinimizeNoFocus()
        {
            if (!HasWindow) return WindowMin.NoWindow;
            if (p.Minimized) return WindowMin.AlreadyMinimized;
            p.Minimized = true;
            h.Record(new JsonObject { ["action"] = "minimize-window", ["pid"] = p.Pid, ["name"] = p.Name });
            return WindowMin.Minimized;
        }
        public void Dispose() { }
    }
}
