/*
 * Plans and then carries out the setup of the VR and motion package. MakePlan compares freshly
 * gathered Facts with the earlier install record and the payload, and produces a Plan of check
 * rows, notes, per-file actions, a SimHub list entry, mods to park, GameLink setting changes and
 * download needs. Describe turns that Plan into readable lines. Apply gathers facts again and
 * refuses to start while writing processes are open or an unfinished journal exists. It then
 * downloads and runs installers and writes every file through helpers that back up first and add
 * an undo step. It writes the install record last, then commits the journal, and on any exception
 * rolls it back and maps the error to an exit code. The fields backupDir, journal and state are
 * set by Apply and read by every helper, so helpers only work inside an Apply run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalacticRacerVR.Core.Edit;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// <summary>
/// Planning and applying. Every write to disk goes through here.
/// </summary>
internal sealed class Installer
{
    /// <summary>
    /// All numbers and timestamps are formatted with the invariant culture, so text and folder
    /// names come out the same on every Windows locale; for example, DotNet6Mb never switches to a
    /// comma.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>What the wording says when GameLink's plugin is waiting for its beta branch.</summary>
    public static readonly string GameLinkBetaNote =
        "GameLink's motion plugin is built for its beta branch, so it is added once GameLink is on it "
        + "(everything else is installed now). In Steam, right-click YawVR GameLink > Properties > Betas > "
        + "choose 'beta', let it update, then press Repair on this program's Play page.";

    /// <summary>
    /// Exit codes of the motion-compensation installer, mapped to sentence endings.
    /// RunOxrmcInstaller puts them after "was not installed: ", so code 5 reads "...was not
    /// installed: it was cancelled while installing." A code not listed here falls back to "its
    /// installer stopped with code N".
    /// </summary>
    private static readonly Dictionary<int, string> InnoCodes = new()
    {
        [1] = "its installer could not start",
        [2] = "it was cancelled before it started",
        [3] = "its installer hit an error while preparing",
        [4] = "its installer hit an error while installing",
        [5] = "it was cancelled while installing",
        [6] = "its installer was stopped",
        [7] = "its installer says it cannot install on this PC right now",
        [8] = "its installer says Windows needs a restart first; restart, then run this again",
    };

    /// <summary>
    /// Exit codes of the .NET 6 runtime installer. RunDotNetInstaller reads 3010 and 1641 with the
    /// indexer rather than TryGetValue, so those two keys must stay in this table or that path
    /// throws KeyNotFoundException; other codes are looked up with TryGetValue.
    /// </summary>
    private static readonly Dictionary<int, string> DotNetCodes = new()
    {
        [1602] = "it was cancelled",
        [1603] = "its installer hit an error while installing",
        [1618] = "another installation is already running; let it finish, then run this again",
        [1641] = "Windows is restarting to finish it; after the restart, run this again",
        [3010] = "Windows needs a restart before it can be used; restart, then run this again",
        [5100] = "its installer says this PC does not meet its requirements",
        [1] = "its installer could not start",
    };

    /// <summary>
    /// The injected dependencies; host is the single route to the disk, processes, clock and
    /// shortcuts, so every read and write below goes through it.
    /// </summary>
    private readonly IHost host;
    private readonly Paths paths;
    private readonly Payload payload;
    private readonly Log log;
    private readonly Options opt;

    /// <summary>
    /// Used both by Running (before Apply starts) and as a MakePlan check row, so both places show
    /// the same wording.
    /// </summary>
    public const string CloseGameLink =
        "Please close GameLink: right-click its icon by the clock, then Exit. This parks your chair safely.";

    /// <summary>The card for "no motion program found": VR and the cockpit still work.</summary>
    public const string NoMotionProgram =
        "No motion program was found (YawVR GameLink, SimHub or Sim Racing Studio). VR and the cockpit work without one. "
        + "To add motion later, install one of them, then press Repair on this program's Play page.";

    /// <summary>The card for when frame generation is on in the game's own graphics settings: the setup was tested without it.</summary>
    public const string FrameGenerationNote =
        "Frame generation is switched on in the game's own graphics settings. The tested setup had it off; "
        + "switch it off in the game's graphics settings to play it the tested way.";

    /// <summary>
    /// Appended to Plan.SettingsProblem when the GameLink settings file cannot be parsed safely;
    /// the values it names match the ones MakePlan passes to AddGl (180, and K 9), so the two must
    /// change together.
    /// </summary>
    private const string SettingsByHand =
        "Please set these in GameLink yourself: Max. Yaw velocity 180, and Convergent Limit on with K 9.";

    /// <summary>
    /// Appended after "; " in Describe's .NET line; it finishes that sentence, which is why it
    /// starts in lower case.
    /// </summary>
    public const string DotNet6InstallerSteps = "its own installer opens - click Install.";

    /// <summary>
    /// Used both in Describe and in the status line while the motion-compensation installer runs,
    /// so the plan and the live status say the same thing.
    /// </summary>
    public const string OxrmcInstallerSteps =
        "Windows will ask for permission. Then its own installer opens: read and accept its licence, keep its suggested choices and click Install. "
        + "It also asks whether to open its readme.";

    public const string SimHubListLine = "Add Galactic Racer to SimHub's game list";

    /// <summary>
    /// Describe adds this on a first install or an update, and later compares lines[0] against this
    /// exact string to spot a plan with nothing else to say, so both uses depend on the same
    /// constant.
    /// </summary>
    public const string MotionLine =
        "Set up the motion links at once: YawVR GameLink's when GameLink is on this PC, SimHub's when SimHub is, and Sim Racing Studio's link. "
        + "On the Play page you choose which program drives your rig, and you can change it any time; choosing never installs or removes anything.";

    /// <summary>
    /// Added by Describe whenever any oxrmc/ payload file is written; Describe appends the backup
    /// sentence when one of them replaces a file.
    /// </summary>
    public const string OxrmcLine =
        "Set motion compensation for this game only. Play writes it for the program chosen on the Play page: with GameLink, the chair's centre of "
        + "rotation is set 14 cm in front of and 30 cm below your headset (measured on one YAW2 rider; the manual shows how to fit your seat); "
        + "with SimHub or Sim Racing Studio, the tracker you set up in OpenXR-MotionCompensation itself is used. Your other games are not changed.";

    /// <summary>
    /// Status text shown while RunDotNetInstaller waits for the runtime installer.
    /// </summary>
    public const string DotNetInstallerWords =
        "Windows will ask for permission, then Microsoft's own installer opens. Click Install, then Close.";

    /// <summary>
    /// Attempts per SimHub file in ApplySimHub: up to 5 writes with 500 ms between them, so a file
    /// held open briefly gets about two seconds before the last ApplyError is let through.
    /// </summary>
    private const int SimHubWriteTries = 5;

    /// <summary>
    /// Set by Apply before any helper runs; the null-forgiving initial values mean a helper called
    /// outside Apply fails at once on these fields.
    /// </summary>
    private string backupDir = null!;
    private TxJournal journal = null!;
    private State state = null!;
    /// <summary>
    /// GameLink's plugin folder for this run, taken from fresh facts or, failing that, from the
    /// plan's facts; BackupRel uses it to label backups taken from that folder.
    /// </summary>
    private string? gamePlugins;
    /// <summary>
    /// Set once an installer has finished; Apply's failure path reads these three flags to say
    /// which programs stay installed even after the journal has undone the rest.
    /// </summary>
    private bool oxrmcRan;
    private bool dotnetRan;
    private bool dotnetNeedsRestart;

    /// <summary>
    /// One anonymous entry per backup copy or parked file (original, stored, hash, reason), written
    /// as manifest.json into the backup folder just before the record is saved.
    /// </summary>
    private readonly List<object> manifest = new();
    /// <summary>
    /// Folders deleted only after the journal commits (the old UEVR folder), so a rollback before
    /// then can still swap them back.
    /// </summary>
    private readonly List<string> postCommitDelete = new();
    /// <summary>
    /// Non-fatal outcomes (SimHub entry skipped, GameLink settings skipped) that Apply appends to
    /// its success message instead of failing the run.
    /// </summary>
    private readonly List<string> applyNotes = new();

    /// <summary>
    /// Only stores the dependencies; nothing is read or written until MakePlan or Apply is called.
    /// </summary>
    public Installer(IHost host, Paths paths, Payload payload, Log log, Options opt)
    {
        this.host = host;
        this.paths = paths;
        this.payload = payload;
        this.log = log;
        this.opt = opt;
    }

    /// <summary>
    /// Built anew on each access; the expected hash and size come from Bundle through host.
    /// MakePlan checks the cache with it and Apply downloads with it, so both use the same pin.
    /// </summary>
    public DownloadItem UevrItem => new()
    {
        Name = "UEVR",
        Url = Bundle.UevrUrl,
        FileName = Bundle.UevrZipName,
        Sha256 = Bundle.UevrZipHash(host),
        Size = Bundle.UevrSize(host),
    };

    /// <summary>
    /// The pinned download for the motion-compensation installer; StillThePinnedFile checks the
    /// saved file against this item again right before it is run.
    /// </summary>
    public DownloadItem OxrmcItem => new()
    {
        Name = "OpenXR-MotionCompensation",
        Url = Bundle.OxrmcUrl,
        FileName = Bundle.OxrmcFileName,
        Sha256 = Bundle.OxrmcHash(host),
        Size = Bundle.OxrmcInstallerSize(host),
    };

    /// <summary>
    /// Unlike the other two items, this one also carries a SHA-512 pin next to the SHA-256.
    /// </summary>
    public DownloadItem DotNet6Item => new()
    {
        Name = ".NET 6 Desktop Runtime",
        Url = Bundle.DotNet6Url,
        FileName = Bundle.DotNet6FileName,
        Sha256 = Bundle.DotNet6Hash(host),
        Sha512 = Bundle.DotNet6Hash512(host),
        Size = Bundle.DotNet6InstallerSize(host),
    };

    /// <summary>
    /// The license-agreement record to keep: this program's own version, and the hash of the text the person was shown.
    /// </summary>
    public State.LicenseRecord LicenseRecordNow(string shownSha256) => new()
    {
        Version = "1.0",
        EffectiveDate = "October 9, 2026",
        Sha256 = shownSha256,
        AcceptedAtUtc = host.Now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
        ExeVersion = payload.Version.ToString(3),
    };

    /// <summary>
    /// null when it is safe to start: nothing the installer writes (file-writing processes) is open.
    /// </summary>
    public static string? Running(Facts f, bool gameLink)
    {
        // The checks run in this order and the first hit wins, so with the game and the injector
        // both open only the game is named. A running GameLink only counts when gameLink is true,
        // that is, when the plan touches GameLink.
        if (f.GameRunning) return "Please close the game.";
        if (gameLink && f.GameLinkRunning) return CloseGameLink;
        if (f.InjectorRunning) return "Please close the open UEVR window.";
        return null;
    }

    // ---------------------------------------------------------------- planning

    public Plan MakePlan(Facts f, State? st, Mode mode)
    {
        // LicenseRequired is true for Install and Update and false for Repair; Apply returns code
        // 3 when it is required and Plan.LicenseAccepted is still null.
        var plan = new Plan
        {
            Mode = mode,
            From = st?.Version,
            To = payload.Version,
            LicenseRequired = mode != Mode.Repair,
        };
        // Rows are appended to this list in the order the person sees them, so the order of the
        // checks below is the display order.
        var checks = plan.Checks;

        // The program chosen on the Play page.
        plan.Motion = MotionChoice.Resolve(f, st, opt.Motion);
        // Null on a first install; Describe uses HasValue to decide whether to show MotionLine,
        // and NeedState compares it with the new choice.
        plan.MotionBefore = MotionChoice.OnRecord(st);
        plan.GameLinkFound = f.GameLinkFound;
        plan.SimHubFound = f.SimHubInstalled;
        plan.SimHubProgramFound = f.SimHubProgramFound;
        plan.SrsFound = f.SrsInstalled;

        // All three must hold: the plugin folder exists, GameLink's settings file exists, and
        // GameLink is on its beta branch. This single flag gates both the gamelink/ payload files
        // and the GameLink settings edits.
        bool gameLinkReady = (f.GameLinkInstalled && f.SettingsDatExists && f.GameLinkOnBeta);
        plan.GameLinkPieces = gameLinkReady;

        // The same condition is checked again in Apply, where it stops the run before anything
        // changes.
        if (f.LauncherElevatedAlone)
            checks.Add(new CheckRow("This program", "Action needed",
                "Please start this normally (double-click it, not 'Run as administrator')."));

        // Verify returns the names of damaged payload entries; an empty list means the payload
        // matches its own hashes.
        var damaged = payload.Verify();
        if (damaged.Count > 0)
            checks.Add(new CheckRow("This file", "Action needed",
                $"It is damaged ({string.Join(", ", damaged)}). Please download it again."));

        // Steam's path is shown as the row's detail when found.
        checks.Add(f.SteamPath != null
            ? new CheckRow("Steam", "OK", f.SteamPath)
            : new CheckRow("Steam", "Action needed", "Steam was not found. Install Steam and sign in, then run this again."));

        // GameDir is asserted non-null only on the GameInstalled branch.
        checks.Add(f.GameInstalled
            ? new CheckRow("STAR WARS: Galactic Racer", "OK", f.GameDir!)
            : new CheckRow("STAR WARS: Galactic Racer", "Action needed",
                "Not installed. Install it from Steam and let it finish downloading."));

        // Each motion program is checked on its own, and all of them are always looked for.

        // GameLink
        checks.Add(GameLinkRow(f));
        // The beta-branch row appears only when GameLink is installed; a found but not installed
        // GameLink gets just its own row.
        if (f.GameLinkInstalled)
            checks.Add(f.GameLinkOnBeta
                ? new CheckRow("GameLink beta branch", "OK", "on the 'beta' branch")
                : new CheckRow("GameLink beta branch", "Note", GameLinkBetaNote));

        // SimHub
        checks.Add(SimHubRow(f));

        // Sim Racing Studio
        checks.Add(SrsRow(f));

        // Shown when none of the three motion programs is detected, alongside their own rows, so
        // the person sees that VR still works.
        if (MotionChoice.Detect(f) == Motion.None)
            checks.Add(new CheckRow("Motion program", "Note", NoMotionProgram));

        // The active OpenXR runtime is named from its JSON file name by RuntimeName; an empty or
        // null value asks for a runtime to be installed.
        checks.Add(!string.IsNullOrEmpty(f.OpenXrRuntime)
            ? new CheckRow("VR runtime", "OK", RuntimeName(f.OpenXrRuntime!))
            : new CheckRow("VR runtime", "Action needed", "Install SteamVR (or your headset's PC app) and run it once."));

        // OXRMC
        bool oxrmcTested = f.OxrmcVersion != null && Version.TryParse(f.OxrmcVersion, out var v)
                           && v == Version.Parse(Bundle.OxrmcVersion);
        if (f.OxrmcDisabledByEnv)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is switched off by the Windows setting DISABLE_XR_APILAYER_NOVENDOR_motion_compensation. Remove that setting, then run this again."));
        else if (f.OxrmcNeedsInstall)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Needed",
                "will be installed (version 0.3.10.0)" + (f.OxrmcVersion != null ? $"; you have {f.OxrmcVersion}" : "")));
        else if (f.OxrmcLayerEnabled == false)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is installed but switched off. Switch it on in its Dashboard (or reinstall it), then run this again."));
        else if (!f.OxrmcLayerEnabled.HasValue)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is installed but not registered with OpenXR. Reinstall it, then run this again."));
        else if (!f.OxrmcGlobalIniExists && oxrmcTested)
        {
            // Makes NeedOxrmc true below even though the right version is already installed, so
            // the pinned installer runs again.
            plan.OxrmcReinstallForIni = true;
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Needed",
                "its own settings file is missing, so it would not start; its installer (version 0.3.10.0) will run again to put it back"));
        }
        else if (!f.OxrmcGlobalIniExists)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                $"Its own settings file ({paths.OxrmcGlobalIni}) is missing, so it would not start. Reinstall OpenXR-MotionCompensation from its GitHub page, then run this again."));
        else
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "OK",
                "version " + f.OxrmcVersion));

        // OXRMC's own settings file is the person's: a global enabled value other than 1 switches it off
        // for every game, so it is only reported, never edited here.
        if (!f.OxrmcDisabledByEnv && f.OxrmcGlobalIniExists && f.OxrmcGlobalEnabled != null && f.OxrmcGlobalEnabled != "1")
            checks.Add(new CheckRow("Motion compensation settings", "Action needed",
                $"It is switched off for every game in its own settings file ({paths.OxrmcGlobalIni}, [startup] enabled = {f.OxrmcGlobalEnabled}), "
                + $"so it would be off in this game too. Open that file in Notepad, set the line to enabled = 1, save it, then run this again."));

        // The size shown comes from DotNet6Mb, the same figure Describe uses.
        if (f.DotNet6Desktop)
            checks.Add(new CheckRow(".NET 6 Desktop Runtime", "OK", "found"));
        else
            checks.Add(new CheckRow(".NET 6 Desktop Runtime", "Needed",
                $"will be downloaded from Microsoft ({DotNet6Mb} MB) and installed; UEVR's window runs on it"));

        // Also stops Apply later through Running; the rows only tell the person before they start.
        if (f.GameRunning) checks.Add(new CheckRow("The game", "Action needed", "Please close the game."));
        if (f.InjectorRunning) checks.Add(new CheckRow("UEVR", "Action needed", "Please close the open UEVR window."));

        // Global UEVR plugins are only noted; parking below looks only inside this game's profile
        // folder.
        if (f.GlobalUevrPlugins.Count > 0)
            plan.Notes.Add($"These UEVR plugins in {paths.GlobalUevrPlugins} also load into this game: {string.Join(", ", f.GlobalUevrPlugins)}.");

        // A null build id adds no note; any build id other than the tested one does.
        if (f.GameBuildId != null && f.GameBuildId != Bundle.TestedGameBuildId)
            plan.Notes.Add("The game has updated since this package was tested. If VR or motion stops working, look for a newer version of this package.");

        // Frame generation was only tested off.
        if (f.FrameGenerationOn)
            plan.Notes.Add(FrameGenerationNote);

        // --- files to lay down ---
        bool firstTime = st == null;
        // The Play-page choice counts only if that program is installed; otherwise the detected
        // program decides which form of the motion-compensation file is used.
        Motion chosenMotion = MotionChoice.Installed(f, plan.Motion) ? plan.Motion : MotionChoice.Detect(f);
        // A recorded form of "gamelink" or "own" is kept as it is; any other recorded value, and
        // every first install, takes the form that State.FormFor gives for chosenMotion.
        string? priorForm = firstTime ? null : st!.FormInPlace;
        plan.OxrmcForm = priorForm is "gamelink" or "own" ? priorForm : State.FormFor(chosenMotion);
        // Never true on a first install; it lets the motion-compensation file be replaced below
        // even when the person has changed it.
        bool formChanging = !firstTime && priorForm != plan.OxrmcForm;
        // Each installable payload file gets one FileStep unless it is GameLink's and GameLink is
        // not ready, or TargetFor has no place for it on this PC.
        foreach (var pf in payload.Installable)
        {
            // GameLink's pieces go in only when GameLink is ready for them.
            if (pf.Rel.StartsWith("gamelink/", StringComparison.Ordinal) && !gameLinkReady) continue;
            var target = paths.TargetFor(pf.Rel, f.GamePluginsDir);
            if (target is null) continue;            // no place for this file on this PC
            // The content may differ from pf itself: ContentFor swaps in the chosen form of the
            // motion-compensation file and carries the ports in use into the cockpit's motion
            // file.
            var content = ContentFor(pf, plan.OxrmcForm, MotionPorts.InUse(st));
            // CurrentSha is null when nothing is at the target yet, which the action chain below
            // reads as Create.
            var step = new FileStep
            {
                File = pf,
                Content = content,
                Target = target,
                CurrentSha = Hash.Sha256File(host, target),
                Tunable = Payload.IsTunable(pf.Rel),
            };
            // The file's entry in the earlier install record; null on a first install or for a
            // payload file added since.
            var record = st?.FileFor(pf.Rel);

            // Order matters: identical bytes are Same, no file is Create, and a file with no
            // record is Replace, since its original is backed up when written. A non-tunable file
            // that differs is always Replaced.
            if (step.CurrentSha == content.Sha256) step.Action = FileAction.Same;
            else if (step.CurrentSha == null) step.Action = FileAction.Create;
            else if (firstTime || record == null) step.Action = FileAction.Replace;   // never written by us
            else if (step.Tunable)
            {
                // A tunable file whose current bytes are not what this package wrote holds someone's own changes.
                bool hasOwnChanges = record.Sha256 != step.CurrentSha;
                // Compares what this package wrote last time with what it would write now.
                // Example: recorded A, on disk B, new content A gives own changes and no package
                // change, so KeepTuned unless ResetTuned; with new content C in an Update the
                // package's C wins, and PutFile backs up B first.
                bool packageChanged = record.Sha256 != content.Sha256;
                if (mode == Mode.Update && packageChanged)
                    step.Action = FileAction.Replace;                    // in an update, this package's settings win
                else if (packageChanged && formChanging && pf.Rel == "oxrmc/UEVR_SWGR-Win64-Shipping.ini")
                    step.Action = FileAction.Replace;                    // switching form
                else if (hasOwnChanges && !opt.ResetTuned)
                    step.Action = FileAction.KeepTuned;
                else
                    step.Action = FileAction.Replace;
            }
            else step.Action = FileAction.Replace;

            // Same and KeepTuned steps stay in plan.Files too, so Describe can list kept files and
            // Apply can note Same files that have no record.
            plan.Files.Add(step);

            // The file's place moved since the install.
            if (record?.Target != null && !SamePath(record.Target, target))
                plan.MovedTargets.Add(pf.Rel);
        }

        // --- SimHub's game list, only where SimHub's own Registrations folder exists ---
        if (f.SimHubInstalled && f.SimHubRegistrationsExist)
            PlanSimHub(plan, f);

        // --- found mods to move away ---
        var ours = new HashSet<string>(plan.Files.Select(s => s.Target), StringComparer.OrdinalIgnoreCase);
        // Only the top level of the profile's plugins (*.dll) and scripts (*.lua) folders is
        // searched; any file there that this plan does not target is parked. The HashSet compares
        // paths case-insensitively, as Windows does.
        foreach (var (dir, pattern) in new[]
        {
            (Path.Combine(paths.Profile, "plugins"), "*.dll"),
            (Path.Combine(paths.Profile, "scripts"), "*.lua"),
        })
            foreach (var e in host.ListFiles(dir, pattern, recursive: false))
                if (!ours.Contains(e)) plan.Park.Add(e);

        // --- GameLink config, only when the GameLink pieces are going in ---
        bool gameLinkPiecesNew = !firstTime
            && !st!.Files.Any(r => r.Payload.StartsWith("gamelink/", StringComparison.Ordinal));
        // GameLink settings are offered only when its pieces go in and it is a first install, a
        // Reset, or an earlier record with no gamelink/ file at all, so a plain repair does not
        // undo the person's own GameLink settings.
        if (gameLinkReady && (firstTime || opt.ResetTuned || gameLinkPiecesNew))
        {
            // Parsed from the bytes on disk now; Usable false means the file's layout could not be
            // read safely, and then no change is offered, only the by-hand text.
            var settings = new SettingsDat(host.ReadAllBytes(paths.SettingsDat));
            if (!settings.Usable)
                plan.SettingsProblem = $"GameLink's settings file could not be changed safely ({settings.WhyNotUsable}). " +
                                       SettingsByHand;
            else
            {
                // Each AddGl call offers one change only if at least one of its keys differs; the
                // label lambda gets the current raw values, with "(none)" for a missing key.
                AddGl(plan, settings, "yaw", true, new()
                {
                    ["EnabledYawLimit"] = "true",
                    ["MaxYawVelocity"] = "180",
                }, cur => $"Max. Yaw velocity: {(cur["EnabledYawLimit"] == "true" ? cur["MaxYawVelocity"] : "off")} to 180. GameLink's default is 50.");

                // The label shows the current K only when LimitSmooth is "true"; otherwise it says
                // "off".
                AddGl(plan, settings, "convergent", true, new()
                {
                    ["LimitSmooth"] = "true",
                    ["K"] = "9",
                }, cur => $"Convergent Limit: {(cur["LimitSmooth"] == "true" ? "on, K " + cur["K"] : "off")} to on, K 9. " +
                          "This also smooths pitch and roll in your other games.");

                // Offered unticked by default, unlike the other three.
                AddGl(plan, settings, "autoconnect", false, new() { ["TryAutoConnect"] = "true" },
                    _ => "Connect to my chair automatically when GameLink starts.");

                // After the four candidates, GameLinkTicks sets the ticks: "all" ticks every
                // change, "default" keeps the defaults given here, and any other value unticks
                // them all.
                AddGl(plan, settings, "mmf", true, new()
                {
                    ["MotionComp.TrackerMemoryFile"] = "true",
                    ["MotionComp.MMFType"] = "0",
                }, _ => "Motion-compensation data file: on (OpenXR-MotionCompensation needs it).");

                // A saved unattended answer ("all"/"none") overrides the defaults.
                foreach (var ch in plan.GameLink)
                    ch.Ticked = opt.GameLinkTicks == "all" ||
                                (opt.GameLinkTicks == "default" && ch.Ticked);
            }
        }

        // GameLink closed? Settings cannot be changed while it is running.
        if (plan.TouchesGameLink && f.GameLinkRunning)
            checks.Add(new CheckRow("GameLink", "Action needed", CloseGameLink));

        // --- downloads and shortcuts ---
        plan.NeedOxrmc = (f.OxrmcNeedsInstall || plan.OxrmcReinstallForIni) && !f.OxrmcDisabledByEnv;
        // Each cached flag checks the file in the downloads folder against its pin, so Describe
        // can say "from the copy already downloaded".
        plan.OxrmcCached = CachedValid(OxrmcItem);
        // Depends only on whether the runtime was found; there is no version check here.
        plan.NeedDotNet6 = !f.DotNet6Desktop;
        plan.DotNet6Cached = CachedValid(DotNet6Item);
        // UEVR is needed as soon as any pinned file in the tag's folder is missing or differs.
        plan.NeedUevr = !UevrCopyOk(Bundle.UevrTag);
        plan.UevrCached = CachedValid(UevrItem);

        // Only existence is checked; a shortcut that exists but points elsewhere does not count as
        // missing.
        plan.NeedShortcuts = !host.FileExists(paths.DesktopLink)
                          || !host.FileExists(paths.StartMenuLink)
                          || !host.FileExists(paths.StartMenuUninstallLink);
        // The launcher copies itself only when it runs from somewhere other than the installed
        // path and that copy is missing or differs byte for byte.
        plan.NeedSelfCopy = !SamePath(host.SelfExePath, paths.InstalledExe)
                         && (!host.FileExists(paths.InstalledExe)
                             || Hash.Sha256File(host, paths.InstalledExe) != Hash.Sha256(host.SelfExeBytes()));

        // The record is rewritten when any recorded value would change. A non-null SrsCompensation
        // also forces it, because Apply always sets that field to null.
        plan.NeedState = firstTime || st!.BundleVersion != payload.Version.ToString(3)
                      || st.UevrTag != Bundle.UevrTag
                      || MotionChoice.Id(plan.Motion) != MotionChoice.Id(plan.MotionBefore.GetValueOrDefault())
                      || st.OxrmcForm != plan.OxrmcForm
                      || st.SrsCompensation is not null;
        // The game's Engine.ini is backed up only on the first install, so the original is the one
        // from before this package.
        plan.EngineOriginalToRecord = firstTime && host.FileExists(paths.EngineIni);

        // Reset to the standard settings also lets go of the person's kept forms of the motion-compensation file.
        if (!firstTime && opt.ResetTuned)
            plan.KeptFormsOut.AddRange(new[] { "gamelink", "own" }
                .Select(fm => Player.KeptForm(paths, fm!)).Where(host.FileExists));

        // The plan is complete; nothing on disk was changed while it was built.
        return plan;
    }

    /// <summary>
    /// What this package ships for <paramref name="pf"/>'s place, given the person's motion program.
    /// Only the motion-compensation settings file differs between the forms; the cockpit's motion file
    /// additionally carries the port selection in use.
    /// </summary>
    private PayloadFile ContentFor(PayloadFile pf, string form, MotionPorts ports)
    {
        // The motion-compensation file is taken from the payload entry for the chosen form; if the
        // payload has no such entry, the default file is used.
        if (pf.Rel == "oxrmc/UEVR_SWGR-Win64-Shipping.ini")
            return payload.Get(State.FormRel(form)) ?? pf;
        // Every other file except the cockpit's motion file is shipped as is.
        if (pf.Rel != Bundle.MotionCfgRel)
            return pf;
        byte[] own = pf.Bytes();
        byte[] ported = ports.ApplyToCfg(own);
        // == on arrays compares references, so this relies on ApplyToCfg returning the very array
        // it was given when there is nothing to change.
        if (ported == own) return pf;          // nothing to carry: the cockpit's own file
        // A new PayloadFile with the hash of the changed bytes, so MakePlan's comparison with the
        // file on disk and the record both use what will really be written.
        return new PayloadFile
        {
            Rel = pf.Rel,
            Sha256 = Hash.Sha256(ported),
            Size = ported.Length,
            Load = () => ported,
        };
    }

    /// <summary>
    /// The first failing condition picks the row: not found, plugin folder missing, never opened on
    /// this account, else OK with GameLink's folder. Every case but the last is a Note, since
    /// GameLink is optional.
    /// </summary>
    private static CheckRow GameLinkRow(Facts f) =>
        !f.GameLinkFound
            ? new CheckRow("YawVR GameLink", "Note", "not found on this PC (needed only if GameLink drives your rig).")
            : !f.GameLinkInstalled
                ? new CheckRow("YawVR GameLink", "Note",
                    "found, but its plugin folder is missing. Open GameLink once, then press Repair on this program's Play page to add its motion plugin.")
                : !f.SettingsDatExists
                    ? new CheckRow("YawVR GameLink", "Note", "found, but it has not been opened yet on this Windows account. " +
                                                             "Open GameLink once and connect your chair, then press Repair on this program's Play page to add its motion plugin.")
                    : new CheckRow("YawVR GameLink", "OK", f.GameLinkDir!);

    /// <summary>
    /// Sim Racing Studio is optional; its link is set up whether or not the program is found.
    /// </summary>
    private static CheckRow SrsRow(Facts f) =>
        !f.SrsInstalled
            ? new CheckRow("Sim Racing Studio", "Note", "not found on this PC (needed only if Sim Racing Studio drives your rig). Its link is set up anyway and waits for it.")
            : new CheckRow("Sim Racing Studio", "OK", "found" + (f.SrsVersion != null ? $" (version {f.SrsVersion})" : ""));

    /// <summary>
    /// Builds SimHub's row: too old, program missing but folder present, and Registrations folder
    /// missing each give a Note with its own advice; only an installed program with a Registrations
    /// folder is OK.
    /// </summary>
    private static CheckRow SimHubRow(Facts f)
    {
        // Empty when no version was read, so the text ends in "found" with no brackets.
        string vs = f.SimHubVersion != null ? $" (version {f.SimHubVersion})" : "";
        if (!f.SimHubInstalled)
            return new CheckRow("SimHub", "Note", "not found on this PC (needed only if SimHub drives your rig).");
        string note = f.SimHubProgramFound
            ? "found" + vs
            : "its program was not found, only its folder for this Windows account" + vs;

        // Checked before the Registrations folder, so an old SimHub always gets the update advice.
        if (f.SimHubTooOld)
            return new CheckRow("SimHub", "Note",
                note + ". Galactic Racer can join SimHub's game list from SimHub 9.11.5 on: " +
                       "update SimHub, open it once, then press Repair on this program's Play page.");

        // Registrations existing decides whether SimHub was opened; the program being found
        // decides whether the entry would do anything.
        return f.SimHubRegistrationsExist
            ? new CheckRow("SimHub", f.SimHubProgramFound ? "OK" : "Note",
                f.SimHubProgramFound
                    ? "found" + vs
                    : note + " (SimHub may have been removed). Without SimHub, an entry for Galactic Racer in that folder does nothing.")
            : new CheckRow("SimHub", "Note",
                f.SimHubProgramFound
                    ? note + ", but it has not been opened yet on this Windows account (or it is older than 9.11.5). " +
                      "Open SimHub once, then press Repair on this program's Play page to add Galactic Racer to its game list."
                    : note + ". If SimHub is installed, open it once, then press Repair on this program's Play page to add Galactic Racer to its game list.");
    }

    /// <summary>
    /// The two files that let SimHub list Galactic Racer: the entry itself and its link in SimHub's Registrations folder.
    /// </summary>
    private void PlanSimHub(Plan plan, Facts f)
    {
        // No SimHub step is planned when the payload lacks the entry file.
        var entry = payload.Get(Bundle.SimHubDefRel);
        if (entry is null) return;

        // The link's bytes are built to point at the entry's target path, so the two files are
        // planned as a pair.
        var sh = new SimHubStep
        {
            DefTarget = paths.SimHubDef,
            LinkTarget = paths.SimHubLink,
            DefBytes = entry.Bytes(),
            LinkBytes = SimHubLink.For(paths.SimHubDef),
            ProgramFound = f.SimHubProgramFound,
        };

        List<string> ours, others;
        byte[]? linkNow;
        bool alreadyListed;
        try
        {
            // EntriesFor lists the entries in SimHub's Registrations folder; others is every one
            // except this package's own link path.
            ours = SimHubLink.EntriesFor(host, paths.SimHubRegistrations);
            others = ours.Where(e => !SamePath(e, sh.LinkTarget)).ToList();   // another program's, or a second one of this game's

            // Entry file: Same when byte-identical, Create when absent, else Replace.
            string? entryNow = Hash.Sha256File(host, sh.DefTarget);
            sh.DefAction = entryNow == entry.Sha256 ? FileAction.Same
                         : entryNow == null ? FileAction.Create : FileAction.Replace;

            // The link is Same only when it exists and points at this package's entry path;
            // anything else there is Replaced.
            linkNow = host.FileExists(sh.LinkTarget) ? host.ReadAllBytes(sh.LinkTarget) : null;
            string? points = SimHubLink.PointsAt(linkNow, paths.SimHubRegistrations);
            if (linkNow is null) sh.LinkAction = FileAction.Create;
            else if (points != null && SamePath(points, sh.DefTarget)) sh.LinkAction = FileAction.Same;
            else sh.LinkAction = FileAction.Replace;
            // Already listed when another link points at a file byte-identical to this entry, or
            // when both of this package's files are already in place.
            alreadyListed = (linkNow != null && points != null && !SamePath(points, sh.DefTarget)
                             && Hash.Sha256File(host, points) == entry.Sha256)
                         || (sh.LinkAction == FileAction.Same && sh.DefAction == FileAction.Same);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read error leaves SimHub untouched and turns into a note; MakePlan goes on without
            // a SimHub step.
            plan.Notes.Add("SimHub's game list entry for Galactic Racer could not be read (" + ex.Message.TrimEnd('.') + "), so it was left as it is. " +
                           "To add Galactic Racer to SimHub's game list later, close the program that has that file open, then press Repair on this program's Play page.");
            return;
        }

        var current = ours.Count > 0 ? ours[^1] : null;              // the one SimHub reads now
        // When another entry exists and this package's link is missing or is not the last one
        // listed, the other entry wins and nothing is planned, so SimHub never gets two competing
        // entries.
        if (others.Count > 0 && (linkNow == null || !SamePath(current, sh.LinkTarget)))
        {
            plan.SimHubOtherEntry = Path.GetFileName(current);
            plan.Notes.Add($"SimHub's game list already has an entry for Galactic Racer ({current}); SimHub reads that one, so it was left as it is and nothing was added.");
            return;
        }
        if (alreadyListed)
        {
            plan.SimHubAlreadyListed = true;
            return;
        }

        // A file set to read-only is left alone.
        var locked = new[] { (sh.DefTarget, sh.DefAction), (sh.LinkTarget, sh.LinkAction) }
            .Where(t => t.Item2 == FileAction.Replace && host.IsReadOnly(t.Item1)).Select(t => t.Item1).ToList();
        // Only files that would be Replaced are checked for read-only; a file to be created cannot
        // be locked.
        if (locked.Count > 0)
        {
            plan.Notes.Add($"SimHub's game list entry for Galactic Racer is set to read-only ({string.Join(", ", locked)}), so it was left as it is.");
            return;
        }

        // Only when every check passed does the plan carry a SimHub step.
        plan.SimHub = sh;
    }

    /// <summary>
    /// Adds a settings line only when it is not already set as told (<paramref name="label"/> says how to describe what changes).
    /// </summary>
    private static void AddGl(Plan plan, SettingsDat sd, string id, bool defaultTick,
                              Dictionary<string, string> want, Func<Dictionary<string, string>, string> label)
    {
        // Reads each wanted key's current raw value, using "(none)" for a missing one; the same
        // dictionary feeds the comparison and the label.
        var cur = want.Keys.ToDictionary(k => k, k => sd.Raw(k) ?? "(none)");
        // Example: with EnabledYawLimit "true" and MaxYawVelocity "50", one key differs, so a
        // change is added labelled "Max. Yaw velocity: 50 to 180. ..."; with both as wanted,
        // nothing is added.
        if (want.All(kv => cur[kv.Key] == kv.Value)) return;     // already as told
        // Keys holds every wanted key; ApplyGameLink later writes only the ones that still differ.
        plan.GameLink.Add(new GlChange { Id = id, Label = label(cur), Ticked = defaultTick, Keys = want });
    }

    /// <summary>
    /// Lower-cases the runtime's file name and tests it against known names; the first match wins,
    /// and an unknown runtime is shown by its own file name.
    /// </summary>
    private static string RuntimeName(string json)
    {
        string name = Path.GetFileName(json).ToLowerInvariant();
        if (name.StartsWith("steamxr")) return "SteamVR";
        if (name.Contains("oculus")) return "Meta Quest Link";
        if (name.Contains("virtualdesktop")) return "Virtual Desktop";
        if (name.Contains("pimax")) return "Pimax";
        if (name.Contains("wmr") || name.Contains("mixedreality")) return "Windows Mixed Reality";
        return Path.GetFileName(json);
    }

    /// <summary>
    /// False when either path is null, even when both are; a path that GetFullPath cannot resolve
    /// also compares as different instead of throwing.
    /// </summary>
    private static bool SamePath(string? a, string? b)
    {
        if (a == null || b == null) return false;
        try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// A shortcut counts as this package's when it exists and its target resolves to the installed
    /// launcher.
    /// </summary>
    private bool IsOurShortcut(string lnk) =>
        host.FileExists(lnk) && SamePath(host.ShortcutTarget(lnk), paths.InstalledExe);

    /// <summary>
    /// A new Downloader is built for each check; the file is looked for only in the downloads
    /// folder under its pinned name.
    /// </summary>
    private bool CachedValid(DownloadItem item) =>
        new Downloader(host, paths, log).Matches(item, Path.Combine(paths.Downloads, item.FileName));

    /// <summary>
    /// Bytes in decimal megabytes, rounded to a whole number; 55,000,000 bytes gives "55".
    /// </summary>
    private static string DotNet6Mb => (Bundle.DotNet6InstallerSizeReal / 1e6).ToString("0", Inv);

    /// <summary>
    /// True only when every pinned file in the tag's folder hashes to its pin; a missing file
    /// hashes to null and fails.
    /// </summary>
    public bool UevrCopyOk(string tag) =>
        Bundle.UevrFiles(host).All(kv => Hash.Sha256File(host, Path.Combine(paths.UevrDir(tag), kv.Key)) == kv.Value);

    // ---------------------------------------------------------------- describing

    public List<string> Describe(Plan plan)
    {
        // One line per thing that will happen, in the order shown; a final line tells either that
        // nothing changes or where backups go.
        var lines = new List<string>();
        // From is asserted non-null here, since an update always has an earlier record.
        if (plan.Mode == Mode.Update)
            lines.Add($"Update from v{plan.From!.ToString(3)} to v{plan.To.ToString(3)}.");
        // Shown on a first install (no motion on record) and on every update.
        if (!plan.MotionBefore.HasValue || plan.Mode == Mode.Update)
            lines.Add(MotionLine);

        // The size in the download line is given with one decimal, in decimal megabytes.
        if (plan.NeedUevr)
            lines.Add(plan.UevrCached
                ? "Set up UEVR (the VR mod by praydog, joeyhodge build 100826steamframep2) from the copy already downloaded."
                : "Download UEVR (the VR mod by praydog, joeyhodge build 100826steamframep2) from github.com/joeyhodge/UEVR: "
                  + (UevrItem.Size / 1e6).ToString("0.0", Inv) + " MB, checked against the copy we tested.");

        // The wording depends on whether the pinned installer is already in the cache.
        if (plan.NeedDotNet6)
            lines.Add(plan.DotNet6Cached
                ? "Install the .NET 6 Desktop Runtime (by Microsoft; UEVR's window runs on it) from the copy already downloaded; " + DotNet6InstallerSteps
                : $"Download the .NET 6 Desktop Runtime from Microsoft ({DotNet6Mb} MB), checked against the copy we tested; " + DotNet6InstallerSteps);

        // A re-run for the missing settings file and a first install get different wording but the
        // same installer steps.
        if (plan.NeedOxrmc)
            lines.Add((plan.OxrmcReinstallForIni
                          ? "Run the installer of OpenXR-MotionCompensation 0.3.10.0 again, to put back its missing settings file. "
                          : "Install OpenXR-MotionCompensation 0.3.10.0 (by BuzzteeBear, licence: GNU LGPL 2.1) from its official GitHub page. ")
                      + OxrmcInstallerSteps);

        // Counts only files actually written under uevr-profile/; the backup sentence is added
        // when any of them replaces a file.
        var profile = plan.Writes.Where(s => s.File.Rel.StartsWith("uevr-profile/")).ToList();
        if (profile.Count > 0)
            lines.Add($"Set up the VR cockpit (with thanks to Robin Vale (CockpitWorks)) in your Galactic Racer UEVR folder: {profile.Count} file(s)."
                      + (profile.Any(s => s.Action == FileAction.Replace) ? " Your current files there are backed up first." : ""));

        // Shows only the file names of the mods to be parked.
        if (plan.Park.Count > 0)
            lines.Add("These other mods were found: " + string.Join(", ", plan.Park.Select(Path.GetFileName)) +
                      ". They will be moved to the backup so the game runs exactly like the tested setup. Uninstall puts them back.");

        // Lines for GameLink's plugin and profile appear only when such files are written, which
        // needs gameLinkReady.
        var plugin = plan.Writes.Where(s => s.File.Rel.StartsWith("gamelink/Gameplugins/")).ToList();
        if (plugin.Count > 0)
            lines.Add("Add the Galactic Racer motion plugin to GameLink."
                      + (plugin.Any(s => s.Action == FileAction.Replace) ? " The one already there is backed up and replaced." : ""));

        if (plan.Writes.Any(s => s.File.Rel.StartsWith("gamelink/Profiles/")))
            lines.Add("Add the Galactic Racer motion profile to GameLink."
                      + (plan.Writes.Any(s => s.File.Rel.StartsWith("gamelink/Profiles/") && s.Action == FileAction.Replace)
                          ? " Your current one is backed up first." : ""));

        // Two separate lines: one for the bridge program itself and one for its settings file,
        // each shown only when that file is written.
        var bridge = plan.Writes.Where(s => s.File.Rel.StartsWith("bridge/", StringComparison.Ordinal)).ToList();
        if (bridge.Any(s => s.File.Rel == Bundle.BridgeExeRel))
            lines.Add("Put Sim Racing Studio's link (the EVROVO Telemetry Bridge, which sends the game's motion to Sim Racing Studio) in " + paths.Bridge +
                      ". With Sim Racing Studio chosen on the Play page, Play starts it out of sight when the game starts, and it closes by itself when the game closes.");
        if (bridge.Any(s => s.File.Rel == Bundle.BridgeTuningRel))
            lines.Add("Put its motion settings file (" + Path.GetFileName(Bundle.BridgeTuningRel) +
                      ": the strength and direction of each movement) there too."
                      + (bridge.Any(s => s.File.Rel == Bundle.BridgeTuningRel && s.Action == FileAction.Replace)
                          ? " Your current one is backed up first." : ""));

        // Any oxrmc/ write adds OxrmcLine; the backup sentence is added when one replaces a file.
        if (plan.Writes.Any(s => s.File.Rel.StartsWith("oxrmc/")))
            lines.Add(OxrmcLine
                      + (plan.Writes.Any(s => s.File.Rel.StartsWith("oxrmc/") && s.Action == FileAction.Replace)
                          ? " Your current file for this game is backed up first." : ""));

        // SimHubReplaceNote adds the backup sentence only when one of the two files is replaced.
        if (plan.SimHub != null)
            lines.Add("Add Galactic Racer to SimHub's game list." + SimHubReplaceNote(plan.SimHub));

        // One line per kept tunable file, pointing at the Reset option that would replace it.
        foreach (var kept in plan.Files.Where(s => s.Action == FileAction.KeepTuned))
            lines.Add("Keep your own changes to " + Path.GetFileName(kept.Target) + " (tick 'Reset to the standard settings' to replace it).");

        // Only non-empty when Reset was chosen and kept forms exist on disk.
        if (plan.KeptFormsOut.Count > 0)
            lines.Add("Let go of your own changes to this game's motion-compensation file for the motion program that is not chosen now (a copy is kept in the backups).");

        // Lists every offered change with its tick box, marked x when ticked.
        if (plan.GameLink.Count > 0)
        {
            lines.Add("Change these GameLink settings. They apply to EVERY game you use with GameLink:");
            foreach (var ch in plan.GameLink)
                lines.Add("  [" + (ch.Ticked ? "x" : " ") + "] " + ch.Label);
        }
        // The settings problem is shown instead of changes when the file could not be read safely.
        if (plan.SettingsProblem != null)
            lines.Add(plan.SettingsProblem);

        // Only the count of moved files is shown, not their names.
        if (plan.MovedTargets.Count > 0)
            lines.Add($"Note the new place of {plan.MovedTargets.Count} file(s) in the install record (they are no longer where they were installed; " +
                      "for example, GameLink was moved to another Steam library), so Play and Uninstall look there.");

        // Shown when any one of the three shortcuts is missing.
        if (plan.NeedShortcuts)
            lines.Add("Put \"Galactic Racer VR Motion\" on your desktop and in the Start menu.");

        // The install folder line appears when documentation or the licence file is written, or
        // the launcher copies itself.
        if (plan.Writes.Any(s => s.File.Rel.StartsWith("docs/") || s.File.Rel == "EVROVO-EULA.txt") || plan.NeedSelfCopy)
            lines.Add("Copy this program, its manual and the license agreement to " + paths.Install + ".");

        // A plan whose only line is MotionLine and that has nothing else to do is reported as
        // "already in place" rather than as a change.
        bool onlyMotionLine = lines.Count == 1 && lines[0] == MotionLine && plan.NothingToDo;
        // Exactly one closing line is added either way.
        if (lines.Count == 0 || onlyMotionLine)
            lines.Add("Everything is already in place. Nothing needs to change.");
        else
            lines.Add("Everything that is changed is backed up to " + paths.Backups + ". 'Uninstall' puts it all back and removes everything this package added.");
        return lines;
    }

    /// <summary>
    /// Empty when neither SimHub file is replaced; otherwise one sentence about the backup.
    /// </summary>
    public static string SimHubReplaceNote(SimHubStep sh) =>
        sh.DefAction != FileAction.Replace && sh.LinkAction != FileAction.Replace
            ? ""
            : " The entry already there is backed up and replaced.";

    /// <summary>
    /// Used in Apply's failure message when the downloads folder still holds files.
    /// </summary>
    internal static string KeptDownloads(string installFolder) =>
        "The files already downloaded are kept in " + installFolder + " for the next try, with a log of this run.";

    // ---------------------------------------------------------------- file helpers

    private string BackupDirNow()
    {
        // The backup folder is created only when the first backup is taken, so a run that backs up
        // nothing leaves no empty folder.
        EnsureDir(backupDir);
        return backupDir;
    }

    /// <summary>
    /// Gives a backup-relative path for an absolute one. Paths under AppData, LocalAppData or
    /// GameLink's plugin folder get a label in place of their root: AppData\UEVR\a.txt becomes
    /// APPDATA\UEVR\a.txt. Any other path keeps its full form with the drive colon removed, so
    /// C:\Games\x.dll becomes C\Games\x.dll.
    /// </summary>
    private string BackupRel(string path)
    {
        string full = Path.GetFullPath(path);
        string? Under(string? root, string label)
        {
            if (root == null) return null;
            // The root is compared with a trailing separator, so a sibling folder whose name only
            // starts the same is not treated as inside it.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (!full.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(label, full.Substring(prefix.Length + 1));
        }
        return Under(paths.AppData, "APPDATA")
            ?? Under(paths.LocalAppData, "LOCALAPPDATA")
            ?? Under(gamePlugins, "GameLink-Gameplugins")
            ?? full.Replace(":", "").TrimStart(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Copies a file into this run's backup folder, re-hashes the stored copy, and throws
    /// ApplyError 6 if it does not read back. Returns the stored path and the hash of the original
    /// bytes, which callers put in their undo steps.
    /// </summary>
    private (string Backup, string Sha256) BackupCopy(string path, string why)
    {
        string stored = Path.Combine(BackupDirNow(), "files", BackupRel(path));
        byte[] bytes = host.ReadAllBytes(path);
        host.WriteAllBytesDurable(stored, bytes);
        string sha = Hash.Sha256(bytes);
        if (Hash.Sha256File(host, stored) != sha)
            throw new ApplyError(6, "The backup copy of " + path + " did not read back correctly.");
        manifest.Add(new { original = path, stored, sha256 = sha, why });
        return (stored, sha);
    }

    /// <summary>
    /// Creates a folder and any missing parents, outermost first. Each folder gets its undo step
    /// before it is created, so a rollback removes it if empty, and is added once,
    /// case-insensitively, to state.CreatedDirs. It needs journal to be set.
    /// </summary>
    private void EnsureDir(string dir)
    {
        var missing = new List<string>();
        // Walks up from dir until an existing folder is met; the list is then reversed so parents
        // are created before children.
        for (string? d = dir; d != null && !host.DirExists(d); d = Path.GetDirectoryName(d))
            missing.Add(d);
        missing.Reverse();
        foreach (var d in missing)
        {
            journal.Add(new UndoStep { Kind = "remove-empty-dir", Target = d });
            host.CreateDir(d);
            if (state != null && !state.CreatedDirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                state.CreatedDirs.Add(d);
        }
    }

    /// <summary>
    /// Writes to a temporary file next to the target and then moves it over the target, then
    /// re-hashes what landed. Any IO or access error becomes ApplyError 6 with advice; a mismatch
    /// on read-back also throws.
    /// </summary>
    private void WriteVerified(string target, byte[] data)
    {
        EnsureDir(Path.GetDirectoryName(target)!);
        string temp = target + ".evrovo-tmp";
        try
        {
            host.WriteAllBytesDurable(temp, data);
            host.MoveFile(temp, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Clean-up errors are swallowed so the first error is the one reported; GuardViolation
            // is never swallowed.
            try { host.MakeWritable(temp); host.DeleteFile(temp); } catch (Exception ex2) when (ex2 is not GuardViolation) { }
            throw new ApplyError(6, "Windows would not let this program change " + target + " (" + ex.Message.TrimEnd('.') + "). If another program " +
                                    "has it open, close that program; if the file is set to read-only, clear that. Then run this again.", ex);
        }
        // The read-back hash catches a write that a filter or another program changed after the
        // move.
        string wrote = Hash.Sha256(data);
        string? readBack = Hash.Sha256File(host, target);
        if (wrote != readBack)
            throw new ApplyError(6, $"Writing {target} did not stick (read back {Hash.Short(readBack)}, wrote {Hash.Short(wrote)}).");
    }

    /// <summary>
    /// Writes one file with undo. An existing file has its attributes noted, is backed up, and gets
    /// a restore-file step; a new file gets a delete-file step. The step is journaled before the
    /// write, so even a half-done write is undone.
    /// </summary>
    private (string? Backup, string? Sha256, int? Attributes) PutFile(string target, byte[] data, string why)
    {
        string? backup = null, sha = null;
        int? marks = null;
        if (host.FileExists(target))
        {
            marks = Undo.MarksToKeep(host, target);
            (backup, sha) = BackupCopy(target, why);
            journal.Add(new UndoStep { Kind = "restore-file", Target = target, From = backup, Sha256 = sha, Attributes = marks });
        }
        else journal.Add(new UndoStep { Kind = "delete-file", Target = target });
        WriteVerified(target, data);
        log.Write("wrote " + target + " sha256 " + Hash.Sha256(data));
        return (backup, sha, marks);
    }

    /// <summary>
    /// Looks at the live process list; GameLink only counts when gameLink is true. Throws
    /// ApplyError 6 naming the first program found, in the order GameLink, game, injector.
    /// </summary>
    private void EnsureStillClosed(bool gameLink)
    {
        string? started = gameLink && host.Processes(Bundle.GameLinkProcess).Count > 0 ? "GameLink was started"
                        : host.Processes(Bundle.GameExeStem).Count > 0 ? "The game was started"
                        : host.Processes(Bundle.InjectorProcess).Count > 0 ? "A UEVR window was opened"
                        : null;
        if (started != null)
            throw new ApplyError(6, started + " while this was installing, so it stopped. Close it, then run this again.");
    }

    /// <summary>
    /// Backs up and journals a restore before deleting; MakeWritable lets a read-only file be
    /// deleted.
    /// </summary>
    private void RemoveFile(string target, string why)
    {
        int? marks = Undo.MarksToKeep(host, target);
        var (backup, sha) = BackupCopy(target, why);
        journal.Add(new UndoStep { Kind = "restore-file", Target = target, From = backup, Sha256 = sha, Attributes = marks });
        host.MakeWritable(target);
        host.DeleteFile(target);
        log.Write("took out " + target);
    }

    /// <summary>
    /// Records this game's UEVR folder as it was before the first install: whether it existed,
    /// whether it is a link, and every folder and file with a saved copy. A link is recorded but
    /// not walked, and its contents are never saved.
    /// </summary>
    private State.ProfileSnapshot TakeProfileSnapshot()
    {
        var snap = new State.ProfileSnapshot { Existed = host.DirExists(paths.Profile) };
        if (!snap.Existed) return snap;
        if (host.IsLink(paths.Profile))
        {
            snap.Inferred = true;
            snap.WasLink = true;
            log.Write("this game's UEVR folder is a link; its contents are left to the user");
            return snap;
        }
        foreach (var (path, isDir) in ProfileTree.Walk(host, paths.Profile))
        {
            string rel = ProfileTree.Rel(paths.Profile, path, isDir);
            if (isDir)
            {
                snap.Entries.Add(new State.ProfileEntry { Rel = rel });
                continue;
            }
            // Each file is copied under uevr-folder-before with its relative path and checked by
            // hash, so the uninstall can rebuild the folder exactly.
            byte[] bytes = host.ReadAllBytes(path);
            string sha = Hash.Sha256(bytes);
            string saved = Path.Combine(BackupDirNow(), "uevr-folder-before", rel);
            host.WriteAllBytesDurable(saved, bytes);
            if (Hash.Sha256File(host, saved) != sha)
                throw new ApplyError(6, "The backup copy of " + path + " did not read back correctly.");
            snap.Entries.Add(new State.ProfileEntry { Rel = rel, Sha256 = sha, Saved = saved, Attributes = Undo.MarksToKeep(host, path) });
            manifest.Add(new { original = path, stored = saved, sha256 = sha, why = "this game's UEVR folder before the install" });
        }
        log.Write($"this game's UEVR folder before the install: {snap.Entries.Count} file(s) and folder(s) noted and saved");
        return snap;
    }

    /// <summary>
    /// For records an older version claimed but that FoundByOlderRecord says were there before, the
    /// current file is backed up and the record is changed to ExistedBefore, so the uninstall puts
    /// it back instead of deleting it.
    /// </summary>
    private void NoteFoundByOlderRecord()
    {
        foreach (var record in state.Files.Where(r => state.FoundByOlderRecord(host, r)).ToList())
        {
            int? marks = Undo.MarksToKeep(host, record.Target);
            var (backup, sha) = BackupCopy(record.Target, "there before the install; an older version noted it as this package's");
            record.ExistedBefore = true;
            record.OriginalBackup = backup;
            record.OriginalSha256 = sha;
            record.OriginalAttributes = marks;
            NoteInProfileBefore(record.Target, backup, sha, marks);
            log.Write("there before the install (an older version noted it as this package's); now noted as there before: " + record.Target);
        }
    }

    /// <summary>
    /// Adds a file that was there before to the profile snapshot, and any of its parent folders
    /// below the profile root, unless they are already listed. It does nothing when the snapshot is
    /// missing, inferred, for an absent folder or for a link, or when the target is outside the
    /// profile.
    /// </summary>
    private void NoteInProfileBefore(string target, string saved, string sha, int? marks)
    {
        var snap = state.ProfileBefore;
        if (snap == null || snap.Inferred || !snap.Existed || snap.WasLink) return;
        // The root gets a trailing separator so only paths inside it match.
        string root = Path.GetFullPath(paths.Profile).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;

        string rel = ProfileTree.Rel(paths.Profile, target, false);
        if (!snap.Entries.Any(e => e.Rel.Equals(rel, StringComparison.OrdinalIgnoreCase)))
            snap.Entries.Add(new State.ProfileEntry { Rel = rel, Sha256 = sha, Saved = saved, Attributes = marks });

        // Walks up from the file's folder, stopping at the profile root itself or at anything
        // outside it.
        for (string? dir = Path.GetDirectoryName(Path.GetFullPath(target)); dir != null; dir = Path.GetDirectoryName(dir))
        {
            string withSlash = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!withSlash.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || withSlash.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
            string dirRel = ProfileTree.Rel(paths.Profile, dir, true);
            if (!snap.Entries.Any(e => e.Rel.Equals(dirRel, StringComparison.OrdinalIgnoreCase)))
                snap.Entries.Add(new State.ProfileEntry { Rel = dirRel });
        }
    }

    // ---------------------------------------------------------------- SimHub

    private void ApplySimHub(SimHubStep sh)
    {
        // The entry file is written before the link that points at it.
        foreach (var (rel, target, bytes, action) in new[]
        {
            (Bundle.SimHubDefRel, sh.DefTarget, sh.DefBytes, sh.DefAction),
            (Bundle.SimHubLinkRel, sh.LinkTarget, sh.LinkBytes, sh.LinkAction),
        })
        {
            // A file already in place is skipped and keeps its record as it is.
            if (action == FileAction.Same) continue;

            string? backup = null, sha = null;
            int? marks = null;
            // As in PutFile: an existing file is backed up and journaled for restore, and a new
            // one is journaled for deletion, before any write.
            if (host.FileExists(target))
            {
                marks = Undo.MarksToKeep(host, target);
                (backup, sha) = BackupCopy(target, "replaced by SimHub's game list entry");
                journal.Add(new UndoStep { Kind = "restore-file", Target = target, From = backup, Sha256 = sha, Attributes = marks });
            }
            else journal.Add(new UndoStep { Kind = "delete-file", Target = target });

            // Retries WriteVerified while attempt is below SimHubWriteTries; the last failure is
            // not caught, and TrySimHub handles it.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    WriteVerified(target, bytes);
                    break;
                }
                catch (ApplyError) when (attempt < SimHubWriteTries)
                {
                    log.Write($"could not write {target} (try {attempt}); trying again");
                    host.Sleep(500);
                }
            }
            log.Write("wrote " + target + " sha256 " + Hash.Sha256(bytes));

            // A first write makes a record noting what was there before; later runs keep the
            // original data.
            var record = state.FileFor(rel);
            if (record == null)
            {
                record = new State.FileRecord
                {
                    Payload = rel,
                    Target = target,
                    ExistedBefore = backup != null,
                    OriginalBackup = backup,
                    OriginalSha256 = sha,
                    OriginalAttributes = backup == null ? null : marks,
                };
                state.Files.Add(record);
            }
            else if (rel == Bundle.SimHubLinkRel && backup != null && sha != record.Sha256)
            {
                // The link on disk no longer matches what this package wrote, so someone else
                // changed it; the file just replaced becomes the one the uninstall restores.
                log.Write("SimHub's game list entry was changed since this package wrote it; the one it replaced now is the one the uninstall puts back: " + backup);
                record.ExistedBefore = true;
                record.OriginalBackup = backup;
                record.OriginalSha256 = sha;
                record.OriginalAttributes = marks;
            }
            // Target and hash always follow this run's write.
            record.Target = target;
            record.Sha256 = Hash.Sha256(bytes);
        }
    }

    /// <summary>
    /// Writes the SimHub entry without letting its failure end the whole run. It remembers the
    /// journal length, JSON copies of the SimHub records and the created folders; on failure it
    /// undoes only the steps since then and puts those back. If that partial undo is not clean the
    /// error is rethrown, so the full rollback in Apply runs instead.
    /// </summary>
    private void TrySimHub(SimHubStep sh)
    {
        int stepsBefore = journal.Steps.Count;
        var recordsBefore = state.Files.Where(State.IsSimHub).Select(r => JsonSerializer.Serialize(r)).ToList();
        var dirsBefore = state.CreatedDirs.ToList();
        try
        {
            ApplySimHub(sh);
        }
        catch (Exception ex) when (ex is ApplyError or IOException or UnauthorizedAccessException)
        {
            log.Write("SimHub's game list entry could not be written (" + ex.Message + "); undoing only its own changes");
            if (!journal.UndoSince(stepsBefore).Clean) throw;
            state.Files.RemoveAll(State.IsSimHub);
            state.Files.AddRange(recordsBefore.Select(j => JsonSerializer.Deserialize<State.FileRecord>(j)!));
            // A created folder is kept in the list if it was listed before or still exists after
            // the partial undo.
            state.CreatedDirs = state.CreatedDirs
                .Where(d => dirsBefore.Contains(d, StringComparer.OrdinalIgnoreCase) || host.DirExists(d)).ToList();
            // The inner exception's message is used when there is one, since WriteVerified wraps
            // the Windows error in ApplyError.
            string why = (ex.InnerException ?? ex).Message.TrimEnd('.');
            applyNotes.Add("Galactic Racer was not added to SimHub's game list, because Windows would not let this program write the entry (" + why +
                           "); everything else is set up. To add it later, close any program that has that file open, then press Repair on the Play page.");
        }
    }

    // ---------------------------------------------------------------- applying

    public RunResult Apply(Plan plan, Facts? planFacts, State? st, IUi? ui)
    {
        // Facts are gathered again here because the plan may be old; the checks below use them,
        // not planFacts.
        var f = Locator.Gather(host, paths);   // fresh, right before anything is changed

        // Exit code 2 means "stopped before changing anything"; the person is asked to close what
        // is open.
        var stopped = Running(f, plan.TouchesGameLink)
                      ?? (f.LauncherElevatedAlone ? "Please start this normally (double-click it, not 'Run as administrator')." : null);
        if (stopped != null)
            return new RunResult(2, stopped + " Then run this again. Nothing was changed.");

        // An unfinished journal from an earlier run must be undone first by a fresh start, so this
        // run touches nothing.
        if (TxJournal.Exists(host, paths))
            return new RunResult(2, "An earlier run did not finish. Start this program again: it first puts back what that run changed. Nothing was changed.");

        if (plan.LicenseRequired && plan.LicenseAccepted is null)
            return new RunResult(3, "The EVROVO Studios License Agreement was not accepted. Nothing was changed.");

        // All per-run fields are reset, so the same Installer can Apply more than once.
        manifest.Clear();
        postCommitDelete.Clear();
        applyNotes.Clear();
        oxrmcRan = false;
        dotnetRan = false;
        dotnetNeedsRestart = false;
        gamePlugins = f.GamePluginsDir ?? planFacts?.GamePluginsDir;

        bool firstTime = st == null;
        // Works on a clone of the earlier record, so the caller's st is left as it was if this run
        // fails.
        state = firstTime
            ? new State { InstalledAt = host.Now.ToString("s", Inv) }
            : st!.Clone();

        var mode = plan.Mode;
        bool installedAlready = host.DirExists(paths.Install);
        // The folders that do not exist yet, outermost first.
        var missingDirs = new List<string>();
        // Missing folders up to the install folder, outermost first; Insert(0) keeps that order as
        // it walks up.
        for (string? d = paths.Install; d != null && !host.DirExists(d); d = Path.GetDirectoryName(d))
            missingDirs.Insert(0, d);
        // The backup folder is named from the time and mode; if that name exists, -2, -3 and so on
        // are tried until a free one is found.
        string stamp = host.Now.ToString("yyyyMMdd-HHmmss", Inv) + "-" + mode.ToString().ToLowerInvariant();
        backupDir = Path.Combine(paths.Backups, stamp);
        int suffix = 2;
        while (host.DirExists(backupDir)) backupDir = Path.Combine(paths.Backups, stamp + "-" + suffix++);

        try
        {
            // The install folder is created before the journal begins, and the outermost missing
            // folder is passed in the header as CreatedTop.
            if (!installedAlready) host.CreateDir(paths.Install);
            journal = TxJournal.Begin(host, paths, log, new JournalHeader
            {
                Job = mode.ToString(),
                StartedAt = host.Now.ToString("s", Inv),
                BackupDir = backupDir,
                CreatedTop = missingDirs.FirstOrDefault(),
            });
        }
        catch (Exception ex) when (ex is not GuardViolation)
        {
            // Nothing on disk changed yet, but a folder that was being created may exist; take back an empty one only.
            if (missingDirs.Count > 0) try { Undo.CleanEmpty(host, missingDirs[0]); } catch (Exception ex2) when (ex2 is not GuardViolation) { }
            // Code 6 with "Nothing was changed", since no journaled step has run yet.
            return new RunResult(6, "Could not start: " + ex.Message.TrimEnd('.') + ". Nothing was changed.");
        }
        // The folders made before the journal existed are added to the record so the uninstall can
        // remove them.
        foreach (var dir in missingDirs)
            if (!state.CreatedDirs.Contains(dir, StringComparer.OrdinalIgnoreCase)) state.CreatedDirs.Add(dir);

        try
        {
            // On a first install, the state of the profile folder, the SimHub link and the temp
            // folder is noted before anything is written.
            if (firstTime)
            {
                state.ProfileBefore = TakeProfileSnapshot();
                state.SimHubLinkExistedBefore = host.FileExists(paths.SimHubLink);
                state.TempEvrovoExistedBefore = host.DirExists(Path.GetDirectoryName(paths.PluginCacheTemp)!);
            }
            else if (!state.FoundFilesNoted) NoteFoundByOlderRecord();
            // Set after either branch, so NoteFoundByOlderRecord runs at most once per record.
            state.FoundFilesNoted = true;

            // The downloads folder is made only when something must be fetched or adopted.
            if (plan.NeedUevr || plan.NeedOxrmc || plan.NeedDotNet6)
                EnsureDir(paths.Downloads);

            var dl = new Downloader(host, paths, log);
            string? uevrZip = null, oxrmcExe = null, dotnetExe = null;
            // All three downloads finish before any installer runs, so a failed download stops the
            // run before any installer has changed the PC.
            if (plan.NeedUevr) uevrZip = Obtain(dl, UevrItem, opt.UevrZip, ui);
            if (plan.NeedDotNet6) dotnetExe = Obtain(dl, DotNet6Item, null, ui);
            if (plan.NeedOxrmc) oxrmcExe = Obtain(dl, OxrmcItem, opt.OxrmcInstaller, ui);

            // .NET 6 first: UEVR's window cannot run without it.
            if (plan.NeedDotNet6)
            {
                // The runtime goes in before UEVR is set up, since UEVR's window needs it.
                RunDotNetInstaller(dl, dotnetExe!, ui);
                state.DotNet6InstalledByUs = true;
            }
            if (plan.NeedOxrmc)
            {
                RunOxrmcInstaller(dl, oxrmcExe!, ui);
                // Becomes true only when no version was installed before this run, and once true
                // stays true across runs.
                state.OxrmcInstalledByUs = state.OxrmcInstalledByUs || f.OxrmcVersion == null;
            }
            if (plan.NeedUevr) ExtractUevr(uevrZip!, Bundle.UevrTag, ui);

            // Nothing that writes is running any more? Everything below writes files.
            ui?.Status("Setting up the files...");
            // Checked again here because installers can take minutes, during which the game or
            // GameLink may have been started.
            EnsureStillClosed(plan.TouchesGameLink);

            if (plan.TouchesBridge) SrsLink.EndIdleOurs(host, paths, log);

            // Each write goes through PutFile with a backup and an undo step. A record is made
            // only the first time this package writes a file; later runs keep its original data
            // and update only target and hash.
            foreach (var w in plan.Writes)
            {
                var record = state.FileFor(w.File.Rel);
                var (backup, sha, attrs) = PutFile(w.Target, w.Content.Bytes(),
                    w.Action == FileAction.Replace ? "replaced by " + w.Content.Rel : "new");

                if (record == null)
                {
                    // First written by this package: what was there before is noted for the uninstall.
                    record = new State.FileRecord
                    {
                        Payload = w.File.Rel,
                        Target = w.Target,
                        Tunable = w.Tunable,
                        ExistedBefore = backup != null,
                        OriginalBackup = backup,
                        OriginalSha256 = sha,
                        OriginalAttributes = backup == null ? null : attrs,
                    };
                    state.Files.Add(record);
                }
                record.Target = w.Target;
                record.Sha256 = w.Content.Sha256;
            }
            // A file already in place byte for byte with no record of ours: noted as there before, so the uninstall leaves it.
            foreach (var s in plan.Files.Where(s => s.Action == FileAction.Same && state.FileFor(s.File.Rel) == null))
            {
                // A file already byte-identical but never recorded is backed up and recorded as
                // there before, so the uninstall leaves it.
                int? marks = Undo.MarksToKeep(host, s.Target);
                var (backup, sha) = BackupCopy(s.Target, "there before this package, byte for byte its own file");
                log.Write("already in place, found there (noted as there before; the uninstall leaves it): " + s.Target);
                state.Files.Add(new State.FileRecord
                {
                    Payload = s.File.Rel, Target = s.Target, Sha256 = s.Content.Sha256, Tunable = s.Tunable,
                    ExistedBefore = true, OriginalBackup = backup, OriginalSha256 = sha, OriginalAttributes = marks,
                });
                NoteInProfileBefore(s.Target, backup, sha, marks);
            }
            foreach (string kept in plan.KeptFormsOut)
                if (host.FileExists(kept))
                    RemoveFile(kept, "your own changes to a form of this game's motion-compensation file (Reset to the standard settings)");

            // SimHub's game list: the entry and its link in SimHub's Registrations folder.
            if (plan.SimHub is { AnyWrite: true } sh)
            {
                // SimHub's Registrations folder can vanish between planning and applying; then
                // nothing of SimHub's is written and a note is added.
                if (host.DirExists(paths.SimHubRegistrations))
                    TrySimHub(sh);
                else
                {
                    log.Write("SimHub's Registrations folder is gone since the plan; nothing of SimHub's written");
                    applyNotes.Add("SimHub's own folder for its game list is gone, so Galactic Racer was not added to SimHub's game list. " +
                                   "Open SimHub once, then press Repair on the Play page.");
                }
            }

            // Files whose place moved since the install: the record follows them.
            foreach (var step in plan.Files.Where(s => plan.MovedTargets.Contains(s.File.Rel)))
            {
                // The record's target follows the file to its new place, so Play and Uninstall
                // look there.
                var record = state.FileFor(step.File.Rel);
                if (record != null && !SamePath(record.Target, step.Target))
                {
                    log.Write($"moved since the install: {record.Target} -> {step.Target} (record updated)");
                    record.Target = step.Target;
                }
            }

            // Checked once more just before mods are moved, since a running game may hold them.
            if (plan.Park.Count > 0) EnsureStillClosed(plan.TouchesGameLink);
            foreach (var p in plan.Park)
            {
                // A mod that has vanished since planning is skipped.
                if (!host.FileExists(p)) continue;
                string to = Path.Combine(BackupDirNow(), "parked", BackupRel(p));
                string sha = Hash.Sha256File(host, p)!;
                // The unpark step is journaled before the move, so a rollback brings the mod back.
                journal.Add(new UndoStep { Kind = "unpark", Target = p, From = to, Sha256 = sha });
                host.MoveFile(p, to);
                state.Parked.Add(new State.ParkRecord { Original = p, Stored = to, Sha256 = sha });
                manifest.Add(new { original = p, stored = to, sha256 = sha, why = "parked (another mod)" });
                log.Write("parked " + p);
            }

            // GameLink settings are changed after all files are in place; ApplyGameLink returns at
            // once when nothing is ticked.
            ApplyGameLink(plan);

            // The backup is noted in the record only if Engine.ini still exists now.
            if (plan.EngineOriginalToRecord && host.FileExists(paths.EngineIni))
            {
                var (backup, _) = BackupCopy(paths.EngineIni, "the game's Engine.ini before install");
                state.EngineIni = new State.EngineRecord { ExistedBefore = true, OriginalBackup = backup };
            }

            if (plan.NeedSelfCopy)
            {
                // The launcher's own bytes are written through PutFile, so an older installed copy
                // is backed up first.
                PutFile(paths.InstalledExe, host.SelfExeBytes(), "launcher");
            }

            // Missing shortcuts are put back; one already there is backed up first.
            if (plan.NeedShortcuts)
                foreach (var (lnk, args, desc) in new[]
                {
                    (paths.DesktopLink, "", "Play STAR WARS: Galactic Racer in VR with motion"),
                    (paths.StartMenuLink, "", "Play STAR WARS: Galactic Racer in VR with motion"),
                    (paths.StartMenuUninstallLink, "--uninstall", "Uninstall Galactic Racer VR + Motion"),
                })
                {
                    // An existing shortcut is backed up and journaled before it is overwritten.
                    if (host.FileExists(lnk))
                    {
                        int? marks = Undo.MarksToKeep(host, lnk);
                        var (backup, sha) = BackupCopy(lnk, "shortcut");
                        journal.Add(new UndoStep { Kind = "restore-file", Target = lnk, From = backup, Sha256 = sha, Attributes = marks });
                        // The backup is remembered as the person's own original only when this
                        // package did not make the shortcut, none was noted before, and it does
                        // not already point at the installed launcher.
                        if (!state.Shortcuts.Contains(lnk, StringComparer.OrdinalIgnoreCase)
                            && !state.ShortcutOriginals.ContainsKey(lnk) && !IsOurShortcut(lnk))
                            state.ShortcutOriginals[lnk] = backup;
                    }
                    else journal.Add(new UndoStep { Kind = "delete-file", Target = lnk });

                    // The shortcut's folder is made if missing, with its own undo step.
                    EnsureDir(Path.GetDirectoryName(lnk)!);
                    // Errors from the shortcut API, including COM errors, become ApplyError 6 with
                    // advice, so the run rolls back.
                    try { host.CreateShortcut(lnk, paths.InstalledExe, args, paths.Install, desc); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
                    { throw new ApplyError(6, "Windows would not let this program change " + lnk + " (" + ex.Message.TrimEnd('.') + "). If another program " +
                                              "has it open, close that program; if the file is set to read-only, clear that. Then run this again."); }
                    // Listed once, case-insensitively, for the uninstall.
                    if (!state.Shortcuts.Contains(lnk, StringComparer.OrdinalIgnoreCase)) state.Shortcuts.Add(lnk);
                }

            // The record now reflects this run's versions and choices.
            state.BundleVersion = payload.Version.ToString(3);
            state.MotionProgram = MotionChoice.Id(plan.Motion);
            state.OxrmcForm = plan.OxrmcForm;
            // Cleared on every run; MakePlan's NeedState relies on this.
            state.SrsCompensation = null;
            if (plan.LicenseAccepted != null) state.License = plan.LicenseAccepted;
            state.UevrTag = Bundle.UevrTag;
            state.InjectorPath = paths.Injector(Bundle.UevrTag);
            // A successful run clears any earlier unfinished uninstall mark.
            state.UninstallIncomplete = false;
            if (!firstTime) state.UpdatedAt = host.Now.ToString("s", Inv);

            // The backup folder exists only if some backup was taken; the manifest is written into
            // it and the folder is added to the record once.
            if (host.DirExists(backupDir))
            {
                host.WriteAllBytesDurable(Path.Combine(backupDir, "manifest.json"),
                    Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })));
                if (!state.Backups.Contains(backupDir)) state.Backups.Add(backupDir);
            }

            // The record is written last through PutFile, so the earlier record is backed up and
            // restored on rollback; only after this does the journal commit.
            PutFile(paths.StateFile, state.ToBytes(), "install record before this run");
            // After Commit the run is final and nothing is rolled back.
            journal.Commit();
            log.Write("committed");

            // Failures here are only logged; the run has already succeeded.
            foreach (var gone in postCommitDelete)
                try { host.DeleteDirTree(gone); } catch (Exception ex) when (ex is not GuardViolation) { log.Write($"could not remove {gone}: {ex.Message}"); }

            // Code 0 with a mode-specific message, followed by any notes gathered during the run.
            string msg = mode == Mode.Update ? $"Updated to v{payload.Version.ToString(3)}."
                       : mode == Mode.Install ? "Done. Use the 'Galactic Racer VR Motion' icon to play."
                       : "Repaired.";
            if (applyNotes.Count > 0) msg += " " + string.Join(" ", applyNotes);
            return new RunResult(0, msg);
        }
        catch (Exception ex)
        {
            // The journal is undone before the message is built, so the message can tell whether
            // the undo was clean.
            log.Write("FAILED: " + ex.Message + " - undoing this run");
            var outcome = journal.Rollback(paths);
            // GuardViolation is rethrown after the rollback instead of being turned into a code.
            if (ex is GuardViolation) throw;

            // ApplyError carries its own code; a hash mismatch is 5, a failed download is 4,
            // anything else is 6.
            int code = ex switch
            {
                ApplyError ae => ae.Code,
                HashMismatchException => 5,
                DownloadFailedException => 4,
                _ => 6,
            };

            // Messages of known errors are shown as they are; others are wrapped in "Something
            // went wrong".
            string msg = ex is ApplyError or HashMismatchException or DownloadFailedException
                ? ex.Message
                : "Something went wrong: " + ex.Message.TrimEnd('.') + ".";

            // The downloaded installers are only cache; the program already installed stays installed.
            bool cachePresent = host.DirExists(paths.Downloads) && host.ListFiles(paths.Downloads, "*", recursive: false).Any();
            // Installers that ran are not part of the journal, so the message says what stays
            // installed after the rollback.
            var kept = new List<string>();
            // A runtime that needs a restart is left out here, because its own message already
            // says it is installed.
            if (oxrmcRan && dotnetRan && !dotnetNeedsRestart) kept.Add("OpenXR-MotionCompensation and the .NET 6 Desktop Runtime stay installed.");
            else if (oxrmcRan) kept.Add("OpenXR-MotionCompensation stays installed.");
            else if (dotnetRan && !dotnetNeedsRestart) kept.Add("The .NET 6 Desktop Runtime stays installed.");
            if (cachePresent) kept.Add(KeptDownloads(paths.Install));
            // The restart case counts as something kept even with no sentence of its own, so the
            // ending becomes "Nothing else was changed."
            bool anyKept = kept.Count > 0 || dotnetNeedsRestart;
            string keptSentence = anyKept ? (kept.Count > 0 ? " " + string.Join(" ", kept) : "") + " Nothing else was changed." : " Nothing was changed.";

            // On a clean undo, any "Nothing was changed/installed." ending in the error message is
            // removed when something was kept and the right ending added. Example: "X. Nothing was
            // changed." after the motion-compensation installer ran becomes "X.
            // OpenXR-MotionCompensation stays installed. Nothing else was changed."
            if (outcome.Clean)
            {
                if (!Regex.IsMatch(msg, @"\s*Nothing (else )?was (changed|installed)\."))
                    msg += keptSentence;
                else if (anyKept)
                    msg = Regex.Replace(msg, @"\s*Nothing (else )?was (changed|installed)\.", "") + keptSentence;
                return new RunResult(code, msg);
            }

            // The run was not fully undone, so nothing may claim that nothing was changed.
            string prior = Regex.Replace(msg, @"\s*Nothing (else )?was (changed|installed)\.", "");
            // An unclean undo forces code 6 and lists the items that could not be put back, with
            // advice naming the backup folder and journal file.
            string notUndone = " Most of this run was undone, but " + outcome.Failed.Count + " item(s) could not be put back yet: "
                             + string.Join("; ", outcome.Failed) + ". "
                             + outcome.Advice(journal.Header.BackupDir, journal.FilePath);
            return new RunResult(6, prior + notUndone);
        }
    }

    /// <summary>
    /// A file the person chose beforehand is adopted without downloading; otherwise it is fetched,
    /// and on a download failure the UI may offer a file to pick. No UI, or a cancelled pick, ends
    /// the run with code 4 and the download's own message.
    /// </summary>
    string? Obtain(Downloader dl, DownloadItem item, string? chosenFile, IUi? ui)
    {
        if (chosenFile != null) return dl.Adopt(item, chosenFile);
        try { return dl.Fetch(item, ui); }
        catch (DownloadFailedException fail)
        {
            // Unattended: no fallback, the run ends with the reason.
            string? picked = ui?.ChooseFile($"Choose {item.FileName}", item.Name);
            if (picked == null) throw new ApplyError(4, fail.Message, fail);
            return dl.Adopt(item, picked);
        }
    }

    /// <summary>
    /// Stops unless the saved installer for <paramref name="item"/> is still the pinned file at the moment of starting it.
    /// </summary>
    void StillThePinnedFile(Downloader dl, DownloadItem item, string exe)
    {
        // Checked right before the installer starts, so a file changed after download is never
        // run; the file is deleted and HashMismatchException gives exit code 5.
        if (dl.Matches(item, exe)) return;
        log.Write($"{item.Name} installer at {exe} no longer matches its pin at the moment of starting it; REFUSED");
        try { host.DeleteFile(exe); } catch (Exception ex) when (ex is not GuardViolation) { }
        throw new HashMismatchException(item.Name);
    }

    void RunOxrmcInstaller(Downloader dl, string exe, IUi? ui)
    {
        ui?.Status("Installing OpenXR-MotionCompensation: " + OxrmcInstallerSteps);

        // The installer's own log is written under the logs folder with a time-stamped name, next
        // to this program's log.
        string logFile = Path.Combine(paths.Logs, "oxrmc-install-" + host.Now.ToString("yyyyMMdd-HHmmss", Inv) + ".log");
        EnsureDir(paths.Logs);
        StillThePinnedFile(dl, OxrmcItem, exe);
        // Runs the installer with elevation through the shell and waits for its exit code.
        int code = host.RunShellAndWait(exe, "/SP- /NORESTART /LOG=\"" + logFile + "\"");
        log.Write("OpenXR-MotionCompensation installer exit code " + code);

        // The code treats -1223 as Windows' permission prompt being refused, and stops with its
        // own message.
        if (code == -1223)
            throw new ApplyError(6, "Motion compensation is required, and Windows was not given permission to install it.");
        if (code != 0)
            throw new ApplyError(6, "OpenXR-MotionCompensation was not installed: " +
                                    (InnoCodes.TryGetValue(code, out var why) ? why : $"its installer stopped with code {code}") + ".");
        // Set before the checks below, so even if a check then fails, Apply's message says the
        // program stays installed.
        oxrmcRan = true;

        // After a zero exit, facts are gathered again to prove the layer is registered and
        // enabled, its settings file exists and it is switched on for every game.
        var f = Locator.Gather(host, paths);
        if (f.OxrmcNeedsInstall || f.OxrmcLayerEnabled != true)
            throw new ApplyError(6, "OpenXR-MotionCompensation's installer finished, but it is not switched on in OpenXR. Please reinstall it from its GitHub page.");
        if (!f.OxrmcGlobalIniExists)
            throw new ApplyError(6, $"OpenXR-MotionCompensation's installer finished, but its own settings file ({paths.OxrmcGlobalIni}) is still missing, "
                                    + "so it would not start. Please reinstall it from its GitHub page.");
        if (f.OxrmcGlobalEnabled != null && f.OxrmcGlobalEnabled != "1")
            throw new ApplyError(6, $"OpenXR-MotionCompensation is installed, but switched off for every game in its own settings file ({paths.OxrmcGlobalIni}). " +
                                    "Set [startup] enabled = 1 there, then run this again.");
        log.Write("OpenXR-MotionCompensation " + f.OxrmcVersion + " installed and switched on");
    }

    void RunDotNetInstaller(Downloader dl, string exe, IUi? ui)
    {
        ui?.Status("Installing the .NET 6 Desktop Runtime: " + DotNetInstallerWords);

        // The pin is checked again right before running, as for the other installer.
        StillThePinnedFile(dl, DotNet6Item, exe);
        int code = host.RunShellAndWait(exe, "/norestart");
        log.Write(".NET 6 Desktop Runtime installer exit code " + code);

        if (code == -1223)
            throw new ApplyError(6, "The .NET 6 Desktop Runtime is required for UEVR's window, and Windows was not given permission to install it.");
        // These two codes mean installed but usable only after a restart; both flags are set and
        // the run still stops, so everything else is rolled back and the person is told to
        // restart.
        if (code is 3010 or 1641)
        {
            // Installed, but not usable until Windows restarts.
            dotnetRan = true;
            dotnetNeedsRestart = true;
            throw new ApplyError(6, "The .NET 6 Desktop Runtime is installed, but " + DotNetCodes[code] + ".");
        }
        if (code != 0)
            throw new ApplyError(6, "The .NET 6 Desktop Runtime was not installed: " +
                                    (DotNetCodes.TryGetValue(code, out var why) ? why : $"its installer stopped with code {code}") + ".");
        // Marked as installed before the check below, so a failed check still reports the runtime
        // as kept.
        dotnetRan = true;

        // A zero exit is not trusted alone; the runtime must now be found on disk.
        var f = Locator.Gather(host, paths);
        if (!f.DotNet6Desktop)
            throw new ApplyError(6, "The .NET 6 Desktop Runtime's installer finished, but the runtime was not found under " +
                                    paths.DotNetShared + ". Please install the .NET 6 Desktop Runtime (x64) from Microsoft's .NET download page, then run this again.");
        log.Write(".NET 6 Desktop Runtime installed and found");
    }

    void ExtractUevr(string zipPath, string tag, IUi? ui)
    {
        ui?.Status("Setting up UEVR...");

        // Files are first written into a .partial folder next to the final one, and a leftover
        // .partial from an earlier run is removed first.
        string final = paths.UevrDir(tag);
        string part = final + ".partial";
        if (host.DirExists(part)) Tries($"remove {part}", () => host.DeleteDirTree(part));
        // Only the pinned files are taken from the archive; anything else in it is ignored.
        var pinned = Bundle.UevrFiles(host);   // file name -> SHA-256 of the tested copy

        // The delete-tree step is journaled before the partial folder is made, so a rollback
        // removes it.
        journal.Add(new UndoStep { Kind = "delete-tree", Target = part });
        Tries($"make {part}", () => EnsureDir(part));
        using (var src = host.OpenRead(zipPath))
        using (var zip = new System.IO.Compression.ZipArchive(src, System.IO.Compression.ZipArchiveMode.Read))
        {
            foreach (var kv in pinned)
            {
                // Entries are matched by file name alone, case-insensitively, whatever folder they
                // sit in inside the archive; the first match is used, and a missing one is
                // ApplyError 5.
                var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                            ?? throw new ApplyError(5, "The UEVR download does not contain " + kv.Key + ".");
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                byte[] data = buffer.ToArray();
                // Each file is hashed in memory before it is written, so a wrong file never
                // reaches the disk.
                if (Hash.Sha256(data) != kv.Value)
                    throw new ApplyError(5, "UEVR's " + kv.Key + " is not the tested file.");
                host.WriteAllBytes(Path.Combine(part, kv.Key), data);
            }
        }

        // An existing folder for this tag is swapped out rather than overwritten, so a rollback
        // can bring it back whole.
        if (host.DirExists(final))
        {
            // The folder already there is moved aside (undo puts it back), then the ready folder takes its place.
            string old = final + ".old";
            if (host.DirExists(old)) Tries($"remove {old}", () => host.DeleteDirTree(old));
            // The swap step is journaled before either move; the old folder is deleted only after
            // commit.
            journal.Add(new UndoStep { Kind = "swap-dir", Target = final, From = old });
            Tries($"move {final}", () => host.MoveDir(final, old));
            Tries($"move {part}", () => host.MoveDir(part, final));
            postCommitDelete.Add(old);
        }
        else
        {
            // With no earlier folder, a rollback deletes the new one.
            journal.Add(new UndoStep { Kind = "delete-tree", Target = final });
            Tries($"move {part}", () => host.MoveDir(part, final));
        }

        // Checked again in their final place: an antivirus may have taken a file away in the meantime.
        foreach (var kv in pinned)
        {
            // Files are hashed once more in their final place; one missing or changed now is
            // reported as taken away by antivirus.
            if (Hash.Sha256File(host, Path.Combine(final, kv.Key)) != kv.Value)
                throw new ApplyError(6, "Your antivirus removed part of UEVR (" + kv.Key + "). Allow the folder " +
                                        paths.Install + " in your antivirus, then run this again.");
        }
        log.Write($"UEVR {tag} set up in {final}, {pinned.Count} files checked");
    }

    /// <summary>
    /// Runs an action up to 5 times, 500 ms apart, retrying only IO and access errors; the fifth
    /// failure and any other exception type are thrown straight away.
    /// </summary>
    void Tries(string what, Action a)
    {
        for (int i = 1; ; i++)
        {
            try { a(); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < 5)
            { log.Write($"could not {what} (try {i}: {ex.Message}); trying again"); host.Sleep(500); }
        }
    }

    void ApplyGameLink(Plan plan)
    {
        // Only ticked changes are applied; with none ticked, nothing is read or written.
        var ticked = plan.GameLink.Where(g => g.Ticked).ToList();
        if (ticked.Count == 0) return;
        EnsureStillClosed(true);

        // The file is read again now rather than taken from the plan, so changes made since
        // planning are kept and checked.
        byte[] bytes = host.ReadAllBytes(paths.SettingsDat);
        var settings = new SettingsDat(bytes);
        if (!settings.Usable) throw new ApplyError(6, "GameLink's settings file changed while this was installing, so it stopped.");

        var set = new Dictionary<string, string>();
        var skipped = new List<string>();
        // Each ticked change is first tried alone on the current bytes; one that cannot be applied
        // safely is skipped with a note, and the others are merged into one set.
        foreach (var g in ticked)
        {
            var toChange = new Dictionary<string, string>();
            foreach (var kv in g.Keys)
                if (settings.Raw(kv.Key) != kv.Value) toChange[kv.Key] = kv.Value;
            if (toChange.Count == 0) continue;
            if (settings.With(toChange, out var err) == null)
            {
                // A setting that cannot be changed safely is skipped, not made to fail the whole run.
                log.Write($"GameLink setting '{g.Label}' skipped: {err}");
                // The label text before its first colon names the skipped setting, so "Max. Yaw
                // velocity: 50 to 180..." becomes "Max. Yaw velocity".
                skipped.Add(g.Label.Split(':')[0] + $" ({err})");
                continue;
            }
            foreach (var kv in toChange) set[kv.Key] = kv.Value;
        }
        if (skipped.Count > 0)
            applyNotes.Add("These GameLink settings could not be changed and were left as they are: " + string.Join("; ", skipped) +
                           ". Please set them in GameLink yourself.");
        if (set.Count == 0) return;

        // The merged set is applied in one go, and the new bytes are checked against the old ones
        // before anything is written.
        byte[]? changed = settings.With(set, out var why);
        if (changed == null) throw new ApplyError(6, $"GameLink's settings could not be changed safely ({why}).");

        // A last check of the new bytes themselves.
        string? verify = SettingsDat.VerifyOnly(bytes, changed, set);
        if (verify != null) throw new ApplyError(6, $"GameLink's settings could not be changed safely ({verify}).");

        // The current file is backed up and journaled before the write.
        int? marks = Undo.MarksToKeep(host, paths.SettingsDat);
        var (backup, sha) = BackupCopy(paths.SettingsDat, "GameLink settings before key edits");
        // Only the first backup ever taken is kept as the original, so repeated runs still restore
        // the settings from before this package.
        state.SettingsDatOriginalBackup ??= backup;
        journal.Add(new UndoStep { Kind = "restore-file", Target = paths.SettingsDat, From = backup, Sha256 = sha, Attributes = marks });
        WriteVerified(paths.SettingsDat, changed);
        // The file on disk is checked again after writing, in case something else changed it in
        // between.
        string? landed = SettingsDat.VerifyOnly(bytes, host.ReadAllBytes(paths.SettingsDat), set);
        if (landed != null) throw new ApplyError(6, $"GameLink's settings did not read back correctly ({landed}).");

        // Recorded only after the file is in its final place.
        foreach (var kv in set)
        {
            // A key's Old value is noted only the first time it is changed; later runs update only
            // New. Old and the log come from the bytes read before this write.
            var existing = state.SettingsKeys.FirstOrDefault(k => k.Key == kv.Key);
            if (existing == null)
                state.SettingsKeys.Add(new State.KeyRecord { Key = kv.Key, Old = settings.Raw(kv.Key), New = kv.Value });
            else existing.New = kv.Value;
            log.Write($"GameLink setting {kv.Key}: {settings.Raw(kv.Key) ?? "(none)"} -> {kv.Value}");
        }
    }
}
