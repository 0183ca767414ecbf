/*
 * Runs the program's jobs from the command line through Sandbox.Run and checks the exit code, the
 * last output line, the install record state.json and the sandbox's file listing. Each test makes
 * a fresh Sandbox, usually brings it to the installed state with Installed(), and then changes
 * files, registry entries, processes or Simulate switches before the run. A listing taken before a
 * refused, reversed or dry run must match the one taken after, which shows what the run left in
 * place. Each refusal is expected to give its own non-zero exit code and the start of its message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GalacticRacerVR.Core;
using Xunit;

namespace GalacticRacerVR.Tests;

/// <summary>Each job of shared/JOBS.md from its start, in a sandbox PC.</summary>
public class JobTests
{
    /// <summary>
    /// These paths are relative to the sandbox root, and sb.At, sb.Read and sb.Write resolve them
    /// against it.
    /// </summary>
    const string Settings = Sandbox.Roaming + "/YawVR_GameLink/settings.dat";
    const string Tuning = "fake/Steam/steamapps/common/YawVR GameLink/Gameplugins/galactic-racer-tuning.cfg";
    const string EngineIni = Sandbox.Local + "/StarWarsGalacticRacer/Saved/Config/Windows/Engine.ini";
    const string State = Sandbox.Install + "/state.json";

    /// <summary>OpenXR-MotionCompensation and .NET 6 are missing: their installers are downloaded and played.</summary>
    static void NeedsInstallers(Sandbox sb)
    {
        // The registry is rebuilt with only these two values, so no entry shows the
        // motion-compensation layer as installed.
        sb.Registry.Clear();
        sb.Registry.Add(new JsonObject { ["hive"] = "HKCU", ["key"] = @"Software\Valve\Steam", ["name"] = "SteamPath", ["value"] = "{root}/fake/Steam" });
        sb.Registry.Add(new JsonObject { ["hive"] = "HKLM", ["key"] = Bundle.OpenXrKey, ["name"] = "ActiveRuntime", ["value"] = @"C:\Steam\steamxr_win64.json" });
        // The layer's ini and the whole fake/ProgramFiles tree are deleted too, so no other trace
        // of the layer or of the .NET 6 runtime is left to find.
        File.Delete(sb.At(Sandbox.Local + "/OpenXR-MotionCompensation/OpenXR-MotionCompensation.ini"));
        Directory.Delete(sb.At("fake/ProgramFiles"), true);
        var pins = (JsonObject)sb.Host["testPins"]!;
        // Each installer is a small file in net/ whose SHA-256 and byte count are written to the
        // host's testPins, so the downloaded bytes match the pins.
        foreach (var (file, key) in new[] { (Bundle.OxrmcFileName, "oxrmc"), (Bundle.DotNet6FileName, "dotnet6") })
        {
            var bytes = Encoding.ASCII.GetBytes("the installer " + file);
            File.WriteAllBytes(sb.At("net/" + file), bytes);
            pins[key + ".sha256"] = Hash.Sha256(bytes);
            pins[key + ".size"] = bytes.Length.ToString();
        }
        // The .NET 6 installer is also pinned by SHA-512, hashed from the file stream and written
        // as lower-case hex.
        using (var installer = File.OpenRead(sb.At("net/" + Bundle.DotNet6FileName)))
            pins["dotnet6.sha512"] = Convert.ToHexString(SHA512.HashData(installer)).ToLowerInvariant();
        // When the layer's installer runs, it writes these registry values and this ini file, and
        // {root} in a value marks a path under the sandbox root.
        sb.Simulate["oxrmcInstaller"] = new JsonObject
        {
            ["registry"] = new JsonArray(
                new JsonObject { ["hive"] = "HKLM", ["key"] = Bundle.OxrmcUninstallKey, ["name"] = "DisplayVersion", ["value"] = "0.3.10.0" },
                new JsonObject { ["hive"] = "HKLM", ["key"] = Bundle.OxrmcUninstallKey, ["name"] = "InstallLocation", ["value"] = "{root}/fake/OXRMC" },
                new JsonObject { ["hive"] = "HKLM", ["key"] = Bundle.ImplicitLayersKey, ["name"] = "{root}/fake/OXRMC/" + Bundle.OxrmcLayerJson, ["value"] = 0 },
                new JsonObject { ["hive"] = "HKLM", ["key"] = Bundle.OxrmcUninstallKey, ["value"] = "the key's default value" }),
            ["files"] = new JsonObject { [Sandbox.Local + "/OpenXR-MotionCompensation/OpenXR-MotionCompensation.ini"] = "[startup]\nenabled = 1\n" },
        };
        // The runtime installer only creates these two shared-framework folders.
        sb.Simulate["dotnetInstaller"] = new JsonObject { ["dirs"] = new JsonArray("fake/ProgramFiles/dotnet/shared/Microsoft.WindowsDesktop.App/6.0.36", "fake/ProgramFiles/dotnet/shared/Microsoft.NETCore.App/6.0.36") };
    }

    [Fact]
    public void Install_on_a_fresh_PC()
    {
        // The sandbox gets the gamelink, simhub and srs setups, and the installed files below
        // depend on all three.
        using var sb = new Sandbox("gamelink", "simhub", "srs");
        NeedsInstallers(sb);

        var (code, output) = sb.Run("--install", "--yes");

        Assert.Equal(0, code);
        Assert.Equal("MESSAGE: Done. Use the 'Galactic Racer VR Motion' icon to play.", output.Last());
        // Exactly two run-shell-and-wait actions are expected, one for each installer that
        // NeedsInstallers took away.
        Assert.Equal(2, sb.Actions().Count(a => a.Contains("run-shell-and-wait")));
        var st = JsonNode.Parse(sb.Read(State))!;
        Assert.Equal("1.0", st["License"]!["Version"]!.GetValue<string>());
        // The record notes that the layer was put on by this install.
        Assert.True(st["OxrmcInstalledByUs"]!.GetValue<bool>());
        foreach (var file in new[] { Sandbox.Install + "/Galactic Racer VR Motion.exe", Sandbox.Install + "/EVROVO-EULA.txt", Sandbox.Install + "/uevr/" + Bundle.UevrTag + "/UEVRInjector.exe",
                                     Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/config.txt", "fake/Steam/steamapps/common/YawVR GameLink/Gameplugins/galactic-racer-tuning.cfg",
                                     Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/simhub/GalacticRacer.simdef", "fake/Desktop/Galactic Racer VR Motion.lnk" })
            Assert.True(sb.Exists(file), file);
        // Exactly one install log is written, its name ending in -install.txt.
        Assert.Single(Directory.GetFiles(sb.At(Sandbox.Install + "/logs"), "*-install.txt"));
    }

    [Theory]
    [InlineData("no consent", 3, "MESSAGE: consent needed")]
    [InlineData("changed download", 5, "MESSAGE: The UEVR file we downloaded is not the one we tested")]
    [InlineData("game running", 2, "BLOCKER: The game: Please close the game.")]
    [InlineData("installer declined", 6, "MESSAGE: The .NET 6 Desktop Runtime is required for UEVR's window, and Windows was not given permission")]
    public void An_install_that_cannot_go_on_changes_nothing(string what, int code, string said)
    {
        using var sb = new Sandbox("gamelink");
        // The runtime installer's elevation prompt is refused after the usual installer setup.
        if (what == "installer declined") { NeedsInstallers(sb); sb.Simulate["dotnetInstaller"] = new JsonObject { ["uacRefused"] = true }; }
        // Appending one byte makes the downloaded zip differ from the file the program expects.
        if (what == "changed download") File.AppendAllText(sb.At("net/uevr.zip"), "x");
        // A process with the game's executable stem and pid 300 makes the game count as running.
        if (what == "game running") sb.Processes.Add(new JsonObject { ["name"] = Bundle.GameExeStem, ["pid"] = 300 });
        var before = sb.Listing();

        // Without --yes the job stops at the consent question.
        var (exit, output) = sb.Run(what == "no consent" ? new[] { "--install" } : new[] { "--install", "--yes" });

        Assert.Equal(code, exit);
        Assert.StartsWith(said, output.Last());
        Assert.False(sb.Exists(State));
        // Downloads and logs may appear, but every other path must be in the same set as before.
        // Only names are compared here, not contents.
        Assert.Equal(before.Keys.OrderBy(k => k), sb.Listing().Keys.Where(k => !k.Contains("downloads") && !k.Contains("logs")).OrderBy(k => k));
    }

    [Fact]
    public void A_dry_run_prints_the_plan_and_writes_nothing()
    {
        using var sb = new Sandbox("gamelink");
        var before = sb.Listing();
        var (code, output) = sb.Run("--dry-run");
        Assert.Equal(0, code);
        // The plan is printed as JSON after the PLANJSON: prefix and names the Install mode.
        Assert.StartsWith("PLANJSON: {\"mode\":\"Install\"", output.Last());
        // Names and contents must both be the same, so the dry run wrote nothing.
        Assert.Equal(before, sb.Listing());
    }

    [Fact]
    public void GameLinks_ticked_settings_are_changed_and_put_back_byte_for_byte()
    {
        using var sb = new Sandbox("gamelink");
        // The raw bytes are kept so the restore after uninstall is compared exactly, not as
        // decoded text.
        var mine = File.ReadAllBytes(sb.At(Settings));
        sb.Installed();
        var now = sb.Read(Settings);
        Assert.Contains("\"MaxYawVelocity\": 180", now);
        Assert.Contains("\"MMFType\": 0", now);
        Assert.Contains("\"TryAutoConnect\": true", now);
        // Six keys are recorded in SettingsKeys, among them the three checked above.
        Assert.Equal(6, JsonNode.Parse(sb.Read(State))!["SettingsKeys"]!.AsArray().Count);

        Assert.Equal(0, sb.Run("--uninstall", "--yes").Code);
        // Uninstall puts settings.dat back to the very bytes it had before install.
        Assert.Equal(mine, File.ReadAllBytes(sb.At(Settings)));
    }

    [Fact]
    public void No_GameLink_settings_are_changed_when_none_are_ticked()
    {
        using var sb = new Sandbox("gamelink");
        var mine = sb.Read(Settings);
        // --gamelink-settings none leaves the file as it was, and the record lists no keys.
        Assert.Equal(0, sb.Run("--install", "--yes", "--gamelink-settings", "none").Code);
        Assert.Equal(mine, sb.Read(Settings));
        Assert.Empty(JsonNode.Parse(sb.Read(State))!["SettingsKeys"]!.AsArray());
    }

    [Fact]
    public void Update_from_an_older_record_lets_the_packages_settings_win()
    {
        using var sb = new Sandbox("gamelink");
        sb.Installed();
        var st = JsonNode.Parse(sb.Read(State))!;
        // An older BundleVersion makes a run with no job flag choose the update job.
        st["BundleVersion"] = "1.0.0";
        // This file as an older package wrote it, since tuned by the person.
        sb.Write(Tuning, "yaw_gain = 2.0\n");
        // A stored hash that the file on disk cannot match marks the file as changed since
        // install. The update still replaces it with the payload's copy.
        st["Files"]!.AsArray().Single(f => f!["Payload"]!.GetValue<string>() == "gamelink/Gameplugins/galactic-racer-tuning.cfg")!["Sha256"] = "0000";
        sb.Write(State, st.ToJsonString());

        var (code, output) = sb.Run("--yes");

        Assert.Equal(0, code);
        Assert.Contains("job: update", output);
        Assert.Equal("MESSAGE: Updated to v1.1.0.", output.Last());
        // The tuning file now holds exactly the embedded payload's bytes.
        Assert.Equal(Payload.Embedded().Get("gamelink/Gameplugins/galactic-racer-tuning.cfg")!.Bytes(), File.ReadAllBytes(sb.At(Tuning)));
        Assert.Equal("1.1.0", JsonNode.Parse(sb.Read(State))!["BundleVersion"]!.GetValue<string>());
    }

    [Fact]
    public void Repair_puts_back_what_is_missing_and_keeps_tuned_files_unless_reset()
    {
        using var sb = new Sandbox("gamelink");
        sb.Installed();
        const string x52 = Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/plugins/x52.cfg";
        // One installed file is deleted and one is changed, so repair must put back the first and
        // keep the second.
        File.Delete(sb.At(x52));
        sb.Write(Tuning, "yaw_gain = 2.0\n");

        var (code, output) = sb.Run("--repair", "--yes");
        Assert.Equal(0, code);
        // The plan names the kept file and tells how to replace it.
        Assert.Contains("PLAN: Keep your own changes to galactic-racer-tuning.cfg (tick 'Reset to the standard settings' to replace it).", output);
        Assert.True(sb.Exists(x52));
        Assert.Equal("yaw_gain = 2.0\n", sb.Read(Tuning));

        // --reset-tuned replaces the changed file with the standard one.
        Assert.Equal(0, sb.Run("--repair", "--yes", "--reset-tuned").Code);
        Assert.NotEqual("yaw_gain = 2.0\n", sb.Read(Tuning));
        // After the reset, a third repair finds nothing to do.
        Assert.Equal("MESSAGE: Everything is already in place. Nothing was changed.", sb.Run("--repair", "--yes").Out.Last());
    }

    [Fact]
    public void Select_saves_the_choice_and_refuses_a_program_that_is_not_installed()
    {
        using var sb = new Sandbox("gamelink", "srs");
        sb.Installed();
        // A program can be chosen only when its setup is in the sandbox. srs is there and simhub
        // is not, and the refusal leaves the saved choice as it was.
        Assert.Equal((0, "MESSAGE: Sim Racing Studio is chosen. The next Play uses it."), Last(sb.Run("--select", "srs")));
        Assert.Equal("srs", JsonNode.Parse(sb.Read(State))!["MotionProgram"]!.GetValue<string>());
        Assert.Equal((2, "MESSAGE: SimHub is not installed on this PC, so it cannot be chosen."), Last(sb.Run("--select", "simhub")));
        Assert.Equal("srs", JsonNode.Parse(sb.Read(State))!["MotionProgram"]!.GetValue<string>());
    }

    /// <summary>
    /// Pairs the exit code with the last output line so one Assert.Equal checks both.
    /// </summary>
    static (int, string) Last((int Code, List<string> Out) r) => (r.Code, r.Out.Last());

    [Fact]
    public void Ports_are_saved_for_the_next_Play_and_a_clash_is_refused()
    {
        using var sb = new Sandbox();
        sb.Installed();
        Assert.Equal((0, "MESSAGE: " + App.PortsSavedMessage), Last(sb.Run("--ports", "simtools=4200")));
        // 4200 is already given to simtools, so giving it to srs clashes. 99999 is above 65535,
        // the highest port number. Both runs exit with 2.
        Assert.Equal(2, sb.Run("--ports", "srs=4200").Code);
        Assert.Equal(2, sb.Run("--ports", "simhub=99999").Code);
        // Neither refused run changed the saved port.
        Assert.Equal(4200, JsonNode.Parse(sb.Read(State))!["Ports"]!["SimTools"]!.GetValue<int>());

        // GameLaunches lets the game start so Play can run, and Play then writes the saved port
        // into the motion cfg.
        sb.GameLaunches(runs: 5);
        Assert.Equal(0, sb.Run("--play", "--yes").Code);
        Assert.Contains("SimToolsPort = 4200", sb.Read(Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/galactic_racer_motion.cfg"));
    }

    [Fact]
    public void Install_play_and_uninstall_leave_the_PC_as_it_was()
    {
        using var sb = new Sandbox("gamelink", "simhub", "srs");
        // Another mod's file and a shortcut of the person's own are there before install. Install
        // takes the mod's file out of plugins, and uninstall must bring both back.
        sb.Write(Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/plugins/other-mod.dll", "another mod");
        sb.Write("fake/Desktop/Galactic Racer VR Motion.lnk", "the person's own shortcut");
        var before = sb.Listing();
        sb.Installed();
        Assert.False(sb.Exists(Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/plugins/other-mod.dll"));
        // The launcher URL starts the motion program's process, which runs for 60 seconds.
        sb.Launch("steam://rungameid/" + Bundle.GameLinkAppId, new JsonObject { ["name"] = Bundle.GameLinkProcess, ["runsSeconds"] = 60 });
        sb.GameLaunches(runs: 5);
        Assert.Equal(0, sb.Run("--play", "--yes", "--motion", "gamelink").Code);

        var (code, output) = sb.Run("--uninstall", "--yes");

        Assert.Equal(0, code);
        Assert.Equal("MESSAGE: Uninstalled. Everything was put back, and nothing of this package is left on this PC.", output.Last());
        // Every name and content is the same as before install, and the install folder itself is
        // gone.
        Assert.Equal(before, sb.Listing());
        Assert.False(Directory.Exists(sb.At(Sandbox.Install)));
    }

    [Fact]
    public void Uninstall_takes_the_packages_lines_out_of_Engine_ini_and_leaves_the_persons()
    {
        using var sb = new Sandbox();
        sb.Installed();
        sb.GameLaunches(runs: 5);
        Assert.Equal(0, sb.Run("--play", "--yes").Code);
        var merged = sb.Read(EngineIni);
        Assert.Contains("r.MotionBlurQuality=0", merged);
        // The person adds a section of their own after Play has merged the package's lines.
        sb.Write(EngineIni, merged + "\r\n[Core.Log]\r\nLogOnline=off\r\n");

        Assert.Equal(0, sb.Run("--uninstall", "--yes").Code);
        // Only the person's section must remain, and the comparison ignores leading line breaks.
        Assert.Equal("[Core.Log]\r\nLogOnline=off\r\n", sb.Read(EngineIni).TrimStart('\r', '\n'));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // every step is in the journal, GameLink's settings.dat restored from its saved copy among them
    public void A_run_stopped_part_way_is_put_back_by_Recover(bool stoppedAtCommit)
    {
        using var sb = new Sandbox("gamelink");
        var before = sb.Listing();
        // The run stops either just before it commits or after its eighth journal write.
        if (stoppedAtCommit) sb.Simulate["stopBeforeCommit"] = true;
        else sb.Simulate["stopAfterJournalWrites"] = 8;
        // The sandbox ends its own process at the stop, so the stopped run is a program of its own.
        sb.RunProgram("--net-dir", "net", "--install", "--yes");
        Assert.Contains(sb.Actions(), a => a.Contains("\"action\":\"stopped\""));
        // The stopped run leaves the journal pending.jsonl behind.
        Assert.True(sb.Exists(Sandbox.Install + "/pending.jsonl"));
        sb.Simulate.Remove("stopAfterJournalWrites");
        // A recover stopped too, just before it lets go of the journal, is finished by the next one.
        sb.Simulate["stopBeforeCommit"] = true;
        sb.RunProgram("--recover");
        Assert.True(sb.Exists(Sandbox.Install + "/pending.jsonl"));
        sb.Simulate.Remove("stopBeforeCommit");

        // The next recover puts everything back and lets go of the journal, so a second recover
        // finds nothing to do.
        Assert.Equal((0, "MESSAGE: An earlier install was stopped before it finished. Everything it had changed was put back."), Last(sb.Run("--recover")));
        Assert.Equal((0, "MESSAGE: Nothing to put back: no unfinished run was found."), Last(sb.Run("--recover")));
        // What stays is only this program's own cache and log.
        Assert.Equal(before, sb.Listing().Where(kv => !kv.Key.Contains("GalacticRacerVR")).ToDictionary(kv => kv.Key, kv => kv.Value));
    }

    [Theory]
    [InlineData("9.0.0", 8, "MESSAGE: A newer version (v9.0.0) is already installed.")]
    [InlineData("{\"BundleVersion\":", 10, "MESSAGE: This program's install record")]
    public void A_record_the_program_cannot_use_stops_it(string record, int code, string said)
    {
        using var sb = new Sandbox();
        sb.Installed();
        // The record is either the installed one with 1.1.0 replaced by a newer version, or JSON
        // cut short that cannot be parsed.
        sb.Write(State, record.StartsWith("{") ? record : sb.Read(State).Replace("\"1.1.0\"", "\"" + record + "\""));
        // Log folders are left out, because the refused run may still write its log.
        Dictionary<string, string> Files() => sb.Listing().Where(kv => !kv.Key.Contains("/logs/")).ToDictionary(kv => kv.Key, kv => kv.Value);
        var before = Files();
        var (exit, output) = sb.Run("--repair", "--yes");
        Assert.Equal(code, exit);
        Assert.StartsWith(said, output.Last());
        Assert.Equal(before, Files());
    }
}

/// <summary>
/// Runs the program with --snapshot to draw each of the window's 17 pages to a PNG and write
/// layout.txt. The layout must list the play button and must not contain scrolls=CUT.
/// </summary>
public class SnapshotTests
{
    [Fact]
    public void Every_page_of_the_window_is_drawn_to_a_picture()
    {
        using var sb = new Sandbox("gamelink");
        sb.Installed();
        Assert.Equal(0, sb.RunProgram("--snapshot", sb.At("shots")));
        var pages = Directory.GetFiles(sb.At("shots"), "*.png").Select(Path.GetFileNameWithoutExtension).ToList();
        Assert.Contains("1-check", pages);
        Assert.Contains("11-uninstall", pages);
        Assert.Equal(17, pages.Count);
        var layout = File.ReadAllText(sb.At("shots/layout.txt"));
        Assert.Contains("play-button Button", layout);
        Assert.DoesNotContain("scrolls=CUT", layout);
        // The picture holds the page, not only the window's background.
        using var check = new System.Drawing.Bitmap(sb.At("shots/1-check.png"));
        var colours = new HashSet<int>();
        // Every third pixel is sampled in both directions, and more than 20 distinct colours shows
        // that more than a plain background was drawn.
        for (int x = 0; x < check.Width; x += 3) for (int y = 0; y < check.Height; y += 3) colours.Add(check.GetPixel(x, y).ToArgb());
        Assert.True(colours.Count > 20, colours.Count + " colours");
    }
}
