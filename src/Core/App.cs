using System;
using System.IO;
using System.Linq;
using GalacticRacerVR.Host;
using System.Text.Json;

namespace GalacticRacerVR.Core;

/// <summary>
/// One run of the program. The constructor resolves the paths, loads the payload and opens the
/// log; Decide picks the job for this start; RunHeadless carries it out without a window,
/// printing one token a line and writing the log.
/// </summary>
internal sealed class App
{
    public readonly IHost Host;
    public readonly Options Opt;
    public readonly Paths Paths;
    public readonly Payload Payload;
    public readonly Log Log;

    public App(IHost host, Options opt, Action<string> echo)
    {
        Host = host;
        Opt = opt;
        Paths = Paths.From(host);
        // A payload directory is used only in the sandbox; any other start always uses the
        // embedded payload.
        Payload = opt.PayloadDir != null && host.IsSandbox
            ? Payload.FromDir(host, Path.GetFullPath(opt.PayloadDir))
            : Payload.Embedded();
        Log = new Log(host, echo) { ExtraFile = opt.LogFile };
        Log.Write($"Galactic Racer VR + Motion v{Payload.Version.ToString(3)}" + (host.IsSandbox ? $" [sandbox {host.Root}]" : ""));
    }

    public State LoadState() => State.Load(Host, Paths); // throws StateDamagedException

    // ------------------------------------------------------------------ recovery

    /// <summary>Whether an interrupted install left its steps behind.</summary>
    public bool HasPending => TxJournal.Exists(Host, Paths);

    public const string PendingExplained =
        "The last install, repair or update was stopped before it finished (the window was closed, "
        + "or the PC stopped). Nothing is lost: this puts back every file it had changed, exactly as "
        + "it was.";

    /// <summary>
    /// Undo what an unfinished run left, before anything else is decided. Everything a run changes
    /// is reached through this one journal, so there is only one way back.
    /// </summary>
    public RunResult Recover(IUi ui)
    {
        var facts = Locator.Gather(Host, Paths);
        TxJournal j;
        try { j = TxJournal.Load(Host, Paths, Log); }
        catch (InvalidDataException e)
        {
            // An unreadable journal is not rolled back; the message points to the backups so they
            // can be restored by hand.
            return new RunResult(6, e.Message + " Your saved copies are in " + Paths.Backups + ".");
        }

        // Whether any step reaches GameLink decides how strict the running check is. A non-null
        // answer explains what must be closed.
        var busy = Installer.Running(facts, j.Steps.Any(s => TouchesGameLink(s.Target, facts)));
        if (busy != null)
            return new RunResult(2, "An earlier install did not finish, and its changes must be put back first. " + busy + " Then run this again.");

        ui?.Status("Putting back what the unfinished run changed...");
        Log.Write($"recovering an unfinished {j.Header.Job} started {j.Header.StartedAt}: {j.Steps.Count} step(s) to undo");
        // when the steps touch Sim Racing Studio's link, an idle link of ours is ended before
        // its files are put back.
        if (j.Steps.Any(s => SrsLink.IsOurs(Paths, s.Target))) SrsLink.EndIdleOurs(Host, Paths, Log);
        var outcome = j.Rollback(Paths);
        // the message names the job that was stopped; anything other than repair or update
        // is reported as "install".
        if (outcome.Clean)
        {
            // A missing job name is reported as "install", like any job other than repair or
            // update.
            var job = (j.Header.Job ?? "").ToLowerInvariant();
            if (job is not ("repair" or "update")) job = "install";
            return new RunResult(0, $"An earlier {job} was stopped before it finished. Everything it had changed was put back.");
        }
        return new RunResult(6,
            "An earlier install was stopped before it finished. Most of it was put back, but "
            + $"{outcome.Failed.Count} item(s) could not be yet: " + string.Join("; ", outcome.Failed)
            + ". " + outcome.Advice(j.Header.BackupDir, j.FilePath));
    }

    // Undoing must not yank a game file out from under a running copy of the program - the same
    // rule placing and repairing already follow. Only the steps that reach GameLink's data, the
    // game's plugins or GameLink's own folder are held back.
    private bool TouchesGameLink(string path, Facts f)
    {
        // The separator is added after trimming so "C:\Games" does not match "C:\GamesOld", and a
        // root such as "C:\" does not end up with a doubled separator.
        bool Under(string? root) => root != null && path != null
            && Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        try { return Under(Paths.GameLinkData) || Under(f.GamePluginsDir) || Under(f.GameLinkDir); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
    }

    /// <summary>
    /// A file this program needs refused to open (another program has it open, or it is locked).
    /// Said once in every mode instead of leaving the raw framework message. Nothing was changed
    /// when this is returned.
    /// </summary>
    public static string FileInUse(Exception e) =>
        "A file this program needs to read is in use or could not be read (" + e.Message.TrimEnd('.')
        + "). Close GameLink, any UEVR window and any program that has that file open, then run this again. Nothing was changed.";

    /// <summary>Decides the job for this start.</summary>
    public Job Decide(State? st)
    {
        if (Opt.Uninstall) return Job.Uninstall;
        if (st is { UninstallIncomplete: true }) return Job.Uninstall; // finish leaving before any plan
        // This comes before Select, Ports and Play, so an older file never writes to a newer
        // install's record.
        if (st is not null && st.Version > Payload.Version) return Job.RefuseNewer; // before anything can change
        if (Opt.Select != null) return Job.Select; // changes the chosen motion program only
        if (Opt.Ports != null) return Job.Ports; // changes the ports only (the next Play applies them)
        if (Opt.Play) return Job.Play;
        // --repair and --install pick the same job. With record 1.2.0 and payload 1.3.0 either
        // gives Update; with equal versions either gives Repair; with no record, Install.
        if (Opt.Repair) return st == null ? Job.Install : st.Version < Payload.Version ? Job.Update : Job.Repair;
        if (Opt.Install) return st == null ? Job.Install : st.Version < Payload.Version ? Job.Update : Job.Repair;
        if (st == null) return Job.Install;
        if (st.Version < Payload.Version) return Job.Update;
        return Job.Play;
    }

    /// <summary>
    /// Only Update and Repair have their own modes; every other job plans as Install. It is called
    /// only after Uninstall, Select, Ports and Play have returned.
    /// </summary>
    public static Mode ModeOf(Job j) => j switch { Job.Update => Mode.Update, Job.Repair => Mode.Repair, _ => Mode.Install };

    // ------------------------------------------------------------------ the Play page's own choices

    /// <summary>
    /// Change which motion program the next Play uses, and save it - the Play page's choice, the
    /// same one `--select` makes. Nothing is copied, read or removed on either program.
    /// Refuses a program that is not installed rather than records a choice that could not apply.
    /// </summary>
    public RunResult Select(State st, Facts f, Motion m)
    {
        // Checked before the version and install checks, so a program outside
        // MotionChoice.Programs always gets code 91.
        if (Array.IndexOf(MotionChoice.Programs, m) < 0)
            return new RunResult(91, "Choose YawVR GameLink, SimHub or Sim Racing Studio.");
        if (st.Version < Payload.Version)
            return new RunResult(2, "Update first (run this program's new version once), then choose the motion program.");
        if (!MotionChoice.Installed(f, m))
            return new RunResult(2, $"{MotionChoice.Name(m)} is not installed on this PC, so it cannot be chosen.");
        var before = MotionChoice.Selected(f, st);
        // This compares the recorded id, not the program Selected falls back to, so a program that
        // is only chosen by fallback still gets written to the record.
        if (st.MotionProgram == MotionChoice.Id(m))
            return new RunResult(0, $"{MotionChoice.Name(m)} is chosen. Nothing was changed.");
        var was = st.MotionProgram;
        st.MotionProgram = MotionChoice.Id(m);
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Puts the in-memory value back so it matches the file that was really saved.
            st.MotionProgram = was; // saved is saved: keep what is really recorded
            return new RunResult(6, $"The choice could not be saved ({e.Message.TrimEnd('.')}). Nothing was changed.");
        }
        Log.Write($"motion program chosen on the Play page: {MotionChoice.Name(m)} (was {MotionChoice.Name(before)}); no file installed or removed");
        return new RunResult(0, $"{MotionChoice.Name(m)} is chosen. The next Play uses it.");
    }

    /// <summary>
    /// The ports Play starts SimHub on - where `--ports` is the same choice without a window.
    /// Changes the saved choice only: no file is written until the next Play, which applies it,
    /// so nothing here starts or ends anything.
    /// </summary>
    public RunResult SetPorts(State st, MotionPorts? ports)
    {
        if (st.Version < Payload.Version)
            return new RunResult(2, "Update first (run this program's new version once), then choose the ports.");
        var refusal = ports?.Refusal();
        if (ports == null || refusal != null) return new RunResult(2, refusal ?? "Choose the ports.");
        // Storing null for the standard ports keeps the record empty until non-standard ports are
        // chosen.
        var chosen = ports.IsStandard ? null : ports.Copy();
        var was = st.Ports;
        // The standard ports are stored as null. Two choices count as equal when both are null or
        // both describe the same text, so re-saving the standard ports over null is reported as
        // unchanged.
        if ((was == null && chosen == null) || (was != null && chosen != null && was.Describe() == chosen.Describe()))
            return new RunResult(0, PortsUnchangedMessage);
        st.Ports = chosen;
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Same rule as in Select: the in-memory ports must match the saved record.
            st.Ports = was; // saved is saved: keep what is really recorded
            return new RunResult(6, $"The ports could not be saved ({e.Message.TrimEnd('.')}). Nothing was changed.");
        }
        Log.Write($"ports chosen on the Ports page: {ports.Describe()}" + (chosen == null ? " (the standard ports)" : "") + "; no file written (the next Play applies them)");
        return new RunResult(0, chosen == null ? PortsStandardSavedMessage : PortsSavedMessage);
    }

    public const string PortsSavedMessage = "Ports saved. The next Play uses them.";
    public const string PortsStandardSavedMessage = "The standard ports are saved. The next Play uses them.";
    public const string PortsUnchangedMessage = "These ports are already the ones in use. Nothing was changed.";

    // ------------------------------------------------------------------ an Installer for a caller that supplies its own facts

    /// <summary>An Installer wired to this App's own paths, payload and log - for a caller that has gathered its own facts.</summary>
    public Installer NewInstaller() => new Installer(Host, Paths, Payload, Log, Opt);

    // ------------------------------------------------------------------ headless run

    public int RunHeadless(IUi ui, Action<string> print)
    {
        var code = RunHeadlessInner(ui, print: s =>
        {
            print(s);
            // everything but PLANJSON goes to the log as well
            if (!s.StartsWith("PLANJSON:", StringComparison.Ordinal)) Log.Write(s);
        }, out var mode);
        Log.Write($"exit code {code}");
        // Lines are still written to the in-memory log during a dry-run, but they are never
        // flushed to disk.
        if (!Opt.DryRun) Log.Flush(Paths, mode); // dry-run never writes
        return code;
    }

    private int RunHeadlessInner(IUi ui, Action<string> print, out string mode)
    {
        // Stays "check" when the run ends before recovery or a job is chosen; this name is passed
        // to the log flush.
        mode = "check";

        // recover FIRST: undo a job the last start left unfinished, so the decision below sees
        // the real state. --dry-run reports instead of acting.
        if (HasPending)
        {
            // Returns before the state is loaded, because the state read now would still hold the
            // unfinished run's changes and could lead to the wrong job.
            if (Opt.DryRun)
            {
                print("PLAN: " + PendingExplained);
                print("MESSAGE: Run this without --dry-run to put those files back first.");
                return 0;
            }
            mode = "recover";
            var rec = Recover(ui);
            print("MESSAGE: " + rec.Message);
            // After a clean recovery the run goes on to decide the job as usual; only a failure or
            // --recover alone stops here.
            if (rec.Code != 0 || Opt.Recover) return rec.Code;
        }
        else if (Opt.Recover)
        {
            print("MESSAGE: Nothing to put back: no unfinished run was found.");
            return 0;
        }

        State? st;
        try { st = LoadState(); }
        catch (StateDamagedException e)
        {
            print("MESSAGE: " + e.Message);
            // Code 10 is kept for a damaged install record, so it can be told apart from a blocked
            // run (2).
            return 10;
        }

        var job = Decide(st);
        mode = job.ToString().ToLowerInvariant();
        print("job: " + mode);
        if (job == Job.RefuseNewer)
        {
            // st is not null here, because Decide returns RefuseNewer only for a loaded state.
            print($"MESSAGE: A newer version (v{st!.BundleVersion}) is already installed. This file is older; it was not used.");
            return 8;
        }

        Facts facts;
        try { facts = Locator.Gather(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            print("MESSAGE: " + FileInUse(e));
            return 2;
        }
        // The dry-run skips this check, so a plan can still be shown from an elevated start.
        if (facts.LauncherElevatedAlone && !Opt.DryRun)
        { print("MESSAGE: Please start this normally (double-click it, not 'Run as administrator')."); return 9; }

        if (job == Job.Uninstall)
        {
            if (st == null) { print("MESSAGE: Galactic Racer VR + Motion is not installed."); return 7; }
            var un = new Uninstaller(Host, Paths, Log, Payload);
            var bl = un.Blockers(facts, st);
            foreach (var b in bl) print("BLOCKER: " + b);
            foreach (var line in un.Describe(st)) print("PLAN: " + line);
            // Blockers and the plan are printed before the dry-run exit, so a dry-run shows the
            // same lines as a real run up to consent.
            if (Opt.DryRun) return bl.Count > 0 ? 2 : 0;
            if (bl.Count > 0) return 2;
            // Code 3 means only consent is missing; blockers have already been ruled out.
            if (!Opt.Yes) { print("MESSAGE: consent needed"); return 3; }
            var ur = un.Run(st, facts, ui);
            print("MESSAGE: " + ur.Message);
            // Files that cannot be removed while this program runs are handed to the host after
            // the uninstall has run.
            if (un.DeleteAtExit != null) Host.DeleteAfterExit(un.DeleteAtExit, un.DeleteAtExitFolder, un.DeleteAtExitParent);
            return ur.Code;
        }

        if (job == Job.Select)
        {
            if (st == null) { print("MESSAGE: Galactic Racer VR + Motion is not installed. Run it once to install."); return 7; }
            var m = MotionChoice.Parse(Opt.Select) ?? Motion.None;
            if (Opt.DryRun)
            {
                print($"PLAN: choose {MotionChoice.Name(m)} for the next Play (only the install record changes; no file is installed or removed).");
                return MotionChoice.Installed(facts, m) ? 0 : 2;
            }
            var sel = Select(st, facts, m);
            print("MESSAGE: " + sel.Message);
            return sel.Code;
        }

        if (job == Job.Ports)
        {
            if (st == null) { print("MESSAGE: Galactic Racer VR + Motion is not installed. Run it once to install."); return 7; }
            // The ports now in use are passed in, so the parse can check the new choice against
            // them.
            var parsed = MotionPorts.Parse(Opt.Ports!, MotionPorts.InUse(st), out var problem);
            if (parsed == null) { print("MESSAGE: " + problem); return 2; }
            if (Opt.DryRun)
            {
                print($"PLAN: ports {parsed.Describe()} for the next Play (only the install record changes; no file is written).");
                // A dry-run still reports a refusal through code 2, even though nothing is saved.
                return parsed.Refusal() == null ? 0 : 2;
            }
            var pr = SetPorts(st, parsed);
            print("MESSAGE: " + pr.Message);
            return pr.Code;
        }

        if (job == Job.Play)
        {
            if (st == null) { print("MESSAGE: Galactic Racer VR + Motion is not installed. Run it once to install."); return 7; }
            // the Play page's motion choice rides on --motion: the same choice the window offers,
            // written before the start - not this run's choice alone.
            var asked = MotionChoice.Parse(Opt.Motion);
            // An absent --motion, an unreadable one or None saves nothing. A dry-run saves nothing
            // either and only reports below.
            if (asked is { } pick and not Motion.None && !Opt.DryRun)
            {
                var sel = Select(st, facts, pick);
                print("MESSAGE: " + sel.Message);
                if (sel.Code != 0) return sel.Code;
            }
            // --dry-run runs nothing: it reports what this start would do instead.
            if (Opt.DryRun)
            {
                // The dry-run reports the --motion program when one was given, otherwise the saved
                // choice.
                var motion = (MotionChoice.Parse(Opt.Motion) is { } pk && pk != Motion.None) ? pk : MotionChoice.Selected(facts, st);
                print(motion switch
                {
                    Motion.Srs => "PLAN: write the graphics settings, start the game through Steam, attach UEVR, start Sim Racing Studio's link out of sight, watch until the game exits (Sim Racing Studio, GameLink and SimHub are never started or closed).",
                    Motion.GameLink => "PLAN: start GameLink if needed, write the graphics settings, start the game through Steam, attach UEVR, watch until the game exits.",
                    _ => "PLAN: write the graphics settings, start the game through Steam, attach UEVR, watch until the game exits (GameLink and SimHub are never started or closed).",
                });
                return 0;
            }
            var pl = new Player(Host, Paths, Payload, Log, Opt).Play(st, ui);
            print("MESSAGE: " + pl.Message);
            return pl.Code;
        }

        var inst = new Installer(Host, Paths, Payload, Log, Opt);
        Plan plan;
        try { plan = inst.MakePlan(facts, st, ModeOf(job)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // file reads can fail mid-plan (settings, GameLink's JSON): say it once instead of a raw message
            print("MESSAGE: " + FileInUse(e));
            return 2;
        }
        foreach (var ck in plan.Checks) print($"CHECK: {ck.Label}: {ck.Status}" + (string.IsNullOrEmpty(ck.Detail) ? "" : " - " + ck.Detail));
        foreach (var n in plan.Notes) print("NOTE: " + n);
        foreach (var line in inst.Describe(plan)) print("PLAN: " + line);
        if (plan.LicenseRequired)
        {
            var eula = Payload.Get("EVROVO-EULA.txt");
            var eulaHash = eula == null ? "(missing)" : Hash.Sha256(eula.Bytes());
            // --dry-run never records anything - what is SHOWN must match: the
            // text and its hash, exactly what a window user would get if they went on.
            print("LICENSE: EVROVO Studios License Agreement v1.0 (effective October 9, 2026), sha256 " + eulaHash + (Opt.DryRun ? " - shown before the install (not recorded by --dry-run)" : (Opt.Yes ? " - accepted (--yes)" : " - acceptance needed")));
            // Acceptance is recorded only on a real run with --yes and the agreement present in
            // the payload. With no agreement the hash prints as "(missing)" and nothing is
            // recorded.
            if (!Opt.DryRun && Opt.Yes && eula != null) plan.LicenseAccepted = inst.LicenseRecordNow(eulaHash);
        }

        if (Opt.DryRun)
        {
            // a comparison aid only: the whole plan as one line
            print("PLANJSON: " + JsonSerializer.Serialize(PlanJson(plan)));
            // A dry-run returns before the BLOCKER lines; its blockers appear only in PLANJSON.
            return plan.Blocked ? 2 : 0;
        }
        if (plan.Blocked)
        {
            foreach (var id in plan.Blockers) print("BLOCKER: " + id);
            return 2;
        }
        // Blockers are checked first, then whether there is nothing to do, and consent last. A run
        // that would change nothing therefore ends with 0 even without --yes.
        if (plan.NothingToDo) { print("MESSAGE: Everything is already in place. Nothing was changed."); return 0; }
        if (!Opt.Yes) { print("MESSAGE: consent needed"); return 3; }

        var result = inst.Apply(plan, facts, st, ui);
        print("MESSAGE: " + result.Message);
        return result.Code;
    }

    /// <summary>Every field of the plan, for comparing dry-runs.</summary>
    public static object PlanJson(Plan p) => new
    {
        mode = p.Mode.ToString(),
        blocked = p.Blocked,
        blockers = p.Blockers.ToList(),
        checks = p.Checks.Select(c => new { c.Label, c.Status, c.Detail }).ToList(),
        notes = p.Notes,
        files = p.Files.Select(f => new { rel = f.File.Rel, target = f.Target, action = f.Action.ToString() }).ToList(),
        park = p.Park,
        gameLink = p.GameLink.Select(g => new { g.Id, g.Label, g.Ticked, keys = g.Keys }).ToList(),
        motion = MotionChoice.Id(p.Motion),
        motionBefore = p.MotionBefore is null ? null : MotionChoice.Id(p.MotionBefore.Value),
        gameLinkFound = p.GameLinkFound,
        simHubFound = p.SimHubFound,
        srsFound = p.SrsFound,
        gameLinkPieces = p.GameLinkPieces,
        oxrmcForm = p.OxrmcForm,
        keptFormsOut = p.KeptFormsOut,
        simHub = p.SimHub == null ? null : new { def = p.SimHub.DefAction.ToString(), link = p.SimHub.LinkAction.ToString(), p.SimHub.DefTarget, p.SimHub.LinkTarget },
        simHubAlreadyListed = p.SimHubAlreadyListed,
        settingsProblem = p.SettingsProblem,
        p.NeedOxrmc,
        p.NeedUevr,
        p.UevrCached,
        p.NeedDotNet6,
        p.DotNet6Cached,
        p.NeedShortcuts,
        p.NeedSelfCopy,
        p.NeedState,
        licenseRequired = p.LicenseRequired,
        nothingToDo = p.NothingToDo,
    };
}

/// <summary>
/// Headless UI adapter: prints one token a line, answers Yes only with --yes, and answers
/// 'CHOOSE-FILE:' like a dismissed dialog (no file).
/// </summary>
internal sealed class HeadlessUi : IUi
{
    private readonly Action<string> print;
    private readonly bool yes;

    public HeadlessUi(Action<string> print, bool yes) { this.print = print; this.yes = yes; }

    public void Status(string line) => print("STATUS: " + line);
    /// <summary>
    /// Progress is not printed; only STATUS lines mark a step.
    /// </summary>
    public void Progress(int percent) { }
    /// <summary>
    /// Every question gets the same answer: Yes only with --yes, No otherwise. The answer is
    /// printed so the decision can be seen in the output.
    /// </summary>
    public bool Ask(string message, string y, string n) { print($"ASK: {message} -> {(yes ? y : n)}"); return yes; }
    public void Tell(string message) => print("TELL: " + message);
    public string? ChooseFile(string title, string what) { print($"CHOOSE-FILE: {what} -> (none)"); return null; }
    private string? lastLights;
    public void Lights(string? program, bool? running, bool? vr, bool? mc)
    {
        var s = (program != null ? $"{program} {On(running)}, " : "") + $"VR {On(vr)}, motion compensation {On(mc)}";
        // A LIGHTS line is printed only when the text changes, and the first call always prints
        // because nothing has been printed yet.
        if (s != lastLights) { print("LIGHTS: " + s); lastLights = s; }
    }
    /// <summary>
    /// An unknown state prints as "?", not as off.
    /// </summary>
    private static string On(bool? b) => b == true ? "on" : b == false ? "off" : "?";
    public bool Cancelled => false;
}
