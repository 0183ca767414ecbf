/*
 * Runs the --play job on an installed Sandbox and follows the whole session. That covers the
 * launcher URLs, the injector's DLL loads and exports, the motion-compensation status, the merged
 * Engine.ini, and how the windows and processes Play started are closed. Simulate entries script
 * the injector and the attach step, Processes and Host add running programs and listeners, and
 * GameLaunches makes the game start. A failed session must end with a MESSAGE line giving the
 * reason and a set exit code.
 */
using System.Text.Json.Nodes;
using GalacticRacerVR.Core;
using Xunit;

namespace GalacticRacerVR.Tests;

public class PlayTests
{
    /// <summary>UEVR's mapping names the game (its pid), and motion compensation reports itself on.</summary>
    static void VrComesUp(Sandbox sb, int gamePid)
    {
        // The injector closes when asked. After one second its mapping holds the profile path and
        // the game's pid.
        sb.Simulate["injector"] = new JsonObject { ["closesOnRequest"] = true, ["mappings"] = new JsonArray(
            new JsonObject { ["name"] = Bundle.UevrMapping, ["afterSeconds"] = 1, ["uevr"] = new JsonObject { ["path"] = "{root}/fake/Roaming/UnrealVRMod", ["pid"] = gamePid } }) };
        // After two seconds the status mapping holds the activated bit, which reports motion
        // compensation as on.
        sb.Simulate["attach"] = new JsonObject { ["mappings"] = new JsonArray(new JsonObject { ["name"] = Bundle.OxrmcStatusMapping, ["afterSeconds"] = 2, ["int"] = Bundle.OxrmcActivatedBit }) };
    }

    [Fact]
    public void A_whole_session_with_GameLink()
    {
        using var sb = new Sandbox("gamelink");
        sb.Installed();
        sb.Launch("steam://rungameid/" + Bundle.GameLinkAppId, new JsonObject { ["name"] = Bundle.GameLinkProcess, ["delaySeconds"] = 1 });
        sb.GameLaunches();
        VrComesUp(sb, 5001);   // GameLink is 5000

        var (code, output) = sb.Run("--play", "--motion", "gamelink", "--yes");

        Assert.Equal(0, code);
        Assert.Contains("STATUS: VR is running. Race on.", output);
        Assert.Contains("LIGHTS: YawVR GameLink on, VR on, motion compensation on", output);
        Assert.Equal("MESSAGE: The game has closed. VR and motion are off.", output.Last());
        var acts = string.Join("\n", sb.Actions());
        // The action log must show both launcher URLs, the injector, the nullify export call, both
        // DLL loads and a close-window of pid 5002.
        foreach (var seen in new[] { "\"url\":\"steam://rungameid/3376270\"", "\"url\":\"steam://rungameid/4078430\"", "UEVRInjector.exe", "\"dll\":\"UEVRPluginNullifier.dll\",\"export\":\"nullify\"",
                                     "\"dll\":\"openxr_loader.dll\"", "\"dll\":\"UEVRBackend.dll\"", "\"action\":\"close-window\",\"pid\":5002" })
            Assert.Contains(seen, acts);
        // Play writes a yaw-type motion-compensation ini for the game's profile and merges the
        // engine lines into Engine.ini.
        Assert.Contains("type = yaw", sb.Read(Sandbox.Local + "/OpenXR-MotionCompensation/UEVR_SWGR-Win64-Shipping.ini"));
        Assert.Contains("r.MotionBlurQuality=0", sb.Read(Sandbox.Local + "/StarWarsGalacticRacer/Saved/Config/Windows/Engine.ini"));
    }

    [Fact]
    public void Sim_Racing_Studios_link_runs_out_of_sight_on_the_ports_in_use_and_ends_with_the_game()
    {
        using var sb = new Sandbox("srs");
        sb.Installed();
        // The saved port 33002 must appear on the bridge's command line.
        Assert.Equal(0, sb.Run("--ports", "srs=33002").Code);
        sb.GameLaunches();
        sb.Simulate["injector"] = new JsonObject { ["closesOnRequest"] = true };
        var (code, output) = sb.Run("--play", "--yes");
        Assert.Equal(0, code);
        // There must be exactly one start-hidden action, and it starts the bridge with
        // --exit-after-game. No kill follows, because the log says the bridge closed by itself.
        var start = sb.Actions().Single(a => a.Contains("\"action\":\"start-hidden\""));
        Assert.Contains("EVROVO-Telemetry-Bridge.exe", start);
        Assert.Contains("--exit-after-game --srs-port 33002", start);
        Assert.DoesNotContain(sb.Actions(), a => a.Contains("\"action\":\"kill\""));
        Assert.Contains("closed by itself with the rig at rest", string.Join("\n", Directory.GetFiles(sb.At(Sandbox.Install + "/logs")).Select(File.ReadAllText)));
    }

    [Theory]
    [InlineData("never starts", 6, "The game did not start within 2 minutes")]
    [InlineData("elevated", 2, "The game runs as administrator")]
    [InlineData("library", 6, "UEVR could not load UEVRBackend.dll (Windows error 5)")]
    [InlineData("export", 6, "UEVR could not run nullify in the game")]
    [InlineData("already running", 2, "The game is already running")]
    [InlineData("older bridge", 2, "An older telemetry bridge is running (FlatOut4-Telemetry-Bridge)")]
    [InlineData("uevr changed", 2, "UEVR's files are missing or changed")]
    public void A_session_that_cannot_go_on_says_why(string what, int code, string said)
    {
        using var sb = new Sandbox();
        sb.Installed();
        // Every case but "never starts" lets the game start, and "elevated" makes it run as
        // administrator.
        if (what != "never starts") sb.GameLaunches(elevated: what == "elevated");
        // The attach step fails to load the named library with error 5, or fails to find the
        // nullify export.
        if (what == "library") sb.Simulate["attach"] = new JsonObject { ["failLibrary"] = "UEVRBackend.dll", ["error"] = 5 };
        if (what == "export") sb.Simulate["attach"] = new JsonObject { ["failExport"] = "nullify" };
        if (what == "already running") sb.Processes.Add(new JsonObject { ["name"] = Bundle.GameExeStem, ["pid"] = 300 });
        if (what == "older bridge") sb.Processes.Add(new JsonObject { ["name"] = "FlatOut4-Telemetry-Bridge", ["pid"] = 300 });
        // Changing one installed injector file makes Play refuse before the session begins.
        if (what == "uevr changed") sb.Write(Sandbox.Install + "/uevr/" + Bundle.UevrTag + "/UEVRBackend.dll", "changed");

        var (exit, output) = sb.Run("--play", "--yes");

        Assert.Equal(code, exit);
        Assert.StartsWith("MESSAGE: ", output.Last());
        Assert.Contains(said, output.Last());
    }

    [Fact]
    public void What_happens_while_racing_is_met()
    {
        using var sb = new Sandbox("simhub", "srs");
        sb.Installed();
        sb.GameLaunches(runs: 30);
        // UEVR's window hangs at the end; Sim Racing Studio comes back while racing; Virtual Desktop streams.
        sb.Simulate["injector"] = new JsonObject { ["busyUntilSeconds"] = 1000 };
        // The other motion program starts 15 seconds in and closes when asked, so it is ended by a
        // close-window of pid 300 rather than a kill.
        sb.Processes.Add(new JsonObject { ["name"] = Bundle.SrsProcess, ["pid"] = 300, ["startsAfterSeconds"] = 15, ["closesOnRequest"] = true });
        sb.Processes.Add(new JsonObject { ["name"] = Bundle.VdStreamerProcess, ["pid"] = 301 });
        // The streamer, pid 301, also listens on UDP port 20777, the simhub port the warning
        // names.
        sb.Host["udpListeners"] = new JsonArray(new JsonObject { ["port"] = 20777, ["pid"] = 301 });

        var (code, output) = sb.Run("--play", "--motion", "simhub", "--yes", "--vd-warnings");

        Assert.Equal(0, code);
        Assert.Contains(output, l => l.StartsWith("TELL: Virtual Desktop's streamer is running"));
        Assert.Contains(output, l => l.StartsWith("TELL: Another program (process 301) listens on the SimHub port, 20777"));
        Assert.Contains("TELL: Sim Racing Studio was closed (it was started while you raced): only SimHub drives your rig.", output);
        Assert.Contains(sb.Actions(), a => a.Contains("\"action\":\"close-window\",\"pid\":300"));
        // The injector stays busy until 1000 seconds, so it is killed by its pid and name.
        Assert.Contains(sb.Actions(), a => a.Contains("\"action\":\"kill\",\"pid\":5001,\"name\":\"UEVRInjector\""));
    }

    [Fact]
    public void An_injector_gone_early_leaves_the_program_that_took_its_pid_alone()
    {
        using var sb = new Sandbox();
        sb.Installed();
        sb.GameLaunches();
        // The injector exits after 5 seconds and another process then holds its pid, so Play must
        // neither close nor kill anything.
        sb.Simulate["injector"] = new JsonObject { ["exitAfterSeconds"] = 5, ["pidReusedBy"] = new JsonObject { ["name"] = "notepad" } };
        Assert.Equal(0, sb.Run("--play", "--yes").Code);
        Assert.DoesNotContain(sb.Actions(), a => a.Contains("close-window") || a.Contains("\"action\":\"kill\""));
    }

    [Fact]
    public void The_person_can_cancel_at_the_chair_question()
    {
        using var sb = new Sandbox("gamelink");
        sb.Installed();
        // With TryAutoConnect false, Play asks for the chair to be clicked. Without --yes the
        // answer is Cancel, which gives exit code 3, and the game is never launched.
        sb.Write(Sandbox.Roaming + "/YawVR_GameLink/settings.dat", sb.Read(Sandbox.Roaming + "/YawVR_GameLink/settings.dat").Replace("\"TryAutoConnect\": true", "\"TryAutoConnect\": false"));
        sb.Launch("steam://rungameid/" + Bundle.GameLinkAppId, new JsonObject { ["name"] = Bundle.GameLinkProcess });
        sb.GameLaunches();
        var (code, output) = sb.Run("--play");
        Assert.Equal(3, code);
        Assert.Contains("ASK: Click your chair in GameLink, then press Continue. -> Cancel", output);
        Assert.DoesNotContain(sb.Actions(), a => a.Contains("rungameid/" + Bundle.GameAppId));
    }
}
