/*
 * Builds a throwaway directory tree under the temp folder that SandboxHost treats as a whole PC.
 * It holds files under fake/, a host.json with environment variables, registry values, test pins,
 * running processes and simulated launches, and a zipped download in net/. Tests shape Host and
 * the tree, then call Run, which writes Host to host.json, runs App headless through SandboxHost,
 * and reloads host.json so changes made by the program show up. RunProgram does the same with the
 * built assembly in its own process, and Dispose deletes the tree.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using GalacticRacerVR.Core;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Tests;

/// <summary>
/// A sandbox PC for the program's own SandboxHost: Steam with the game, a VR runtime,
/// OpenXR-MotionCompensation and .NET 6 already there, the motion programs asked for, and a
/// UEVR download in net/ that the test pins name. Runs the program as Program joins it.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// These paths are relative to Root. The env block in Host maps APPDATA and LOCALAPPDATA to
    /// them, so files written with these prefixes sit where the program looks for app data.
    /// </summary>
    public const string Roaming = "fake/Roaming", Local = "fake/Local";
    public const string Install = Local + "/EVROVO/GalacticRacerVR";
    /// <summary>
    /// A new GUID per instance keeps sandboxes that run at the same time apart.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "grvr-" + Guid.NewGuid().ToString("N"));
    public JsonObject Host;
    /// <summary>
    /// Each name becomes a zip entry uevr/&lt;name&gt; and gets its own hash pin.
    /// </summary>
    static readonly string[] UevrFiles = { "LuaVR.dll", "UEVRBackend.dll", "UEVRInjector.dll.config", "UEVRInjector.exe", "UEVRPluginNullifier.dll", "openvr_api.dll", "openxr_loader.dll" };

    /// <param name="programs">any of "gamelink", "simhub", "srs"</param>
    public Sandbox(params string[] programs)
    {
        // The last entry is the only one that puts a path in the name and the number 0 in the
        // value.
        var reg = new JsonArray
        {
            Reg("HKCU", @"Software\Valve\Steam", "SteamPath", "{root}/fake/Steam"),
            Reg("HKLM", @"SOFTWARE\Khronos\OpenXR\1", "ActiveRuntime", @"C:\Steam\steamxr_win64.json"),
            Reg("HKLM", Bundle.OxrmcUninstallKey, "DisplayVersion", "0.3.10.0"),
            Reg("HKLM", Bundle.OxrmcUninstallKey, "InstallLocation", "{root}/fake/OXRMC"),
            Reg("HKLM", Bundle.ImplicitLayersKey, "{root}/fake/OXRMC/" + Bundle.OxrmcLayerJson, 0),
        };
        // The manifest names SWGR as the install folder, which the next line creates empty.
        Write("fake/Steam/steamapps/appmanifest_4078430.acf", "\"AppState\"\n{\n \"StateFlags\" \"4\"\n \"installdir\" \"SWGR\"\n \"buildid\" \"25801363\"\n}\n");
        Directory.CreateDirectory(At("fake/Steam/steamapps/common/SWGR"));
        Write(Local + "/OpenXR-MotionCompensation/OpenXR-MotionCompensation.ini", "[startup]\nenabled = 1\n");
        Directory.CreateDirectory(At("fake/ProgramFiles/dotnet/shared/Microsoft.WindowsDesktop.App/6.0.36"));
        Directory.CreateDirectory(At("fake/ProgramFiles/dotnet/shared/Microsoft.NETCore.App/6.0.36"));
        // Each program asked for adds its own files, and simhub and srs also add a registry value.
        // A name not listed here is ignored.
        if (programs.Contains("gamelink"))
        {
            Write("fake/Steam/steamapps/appmanifest_3376270.acf", "\"AppState\"\n{\n \"StateFlags\" \"4\"\n \"installdir\" \"YawVR GameLink\"\n \"UserConfig\"\n {\n  \"BetaKey\" \"beta\"\n }\n}\n");
            Directory.CreateDirectory(At("fake/Steam/steamapps/common/YawVR GameLink/Gameplugins"));
            Write(Roaming + "/YawVR_GameLink/settings.dat", "{\n  \"EnabledYawLimit\": false,\n  \"MaxYawVelocity\": 50,\n  \"LimitSmooth\": false,\n  \"K\": 5,\n  \"TryAutoConnect\": true,\n  \"MotionComp\": {\n    \"TrackerMemoryFile\": false\n  }\n}\n");
        }
        if (programs.Contains("simhub"))
        {
            reg.Add(Reg("HKCU", Bundle.SimHubUserKey, "InstallDirectory", "{root}/fake/SimHub"));
            Write("fake/SimHub/SimHubWPF.exe", "SimHub");
            Directory.CreateDirectory(At(Local + "/SimHub/ExternalSims/Registrations"));
        }
        if (programs.Contains("srs"))
        {
            reg.Add(Reg("HKLM", Bundle.SrsUninstallKey, "InstallLocation", "{root}/fake/SRS"));
            Write("fake/SRS/simracingstudio.exe", "SRS");
        }
        // The UEVR download, pinned by the test.
        var pins = new JsonObject();
        Directory.CreateDirectory(At("net"));
        // The using closes the archive before its bytes are read back. ZipArchive writes its
        // central directory on dispose, so hashing earlier would hash an incomplete file.
        using (var zip = new ZipArchive(File.Create(At("net/uevr.zip")), ZipArchiveMode.Create))
            foreach (var name in UevrFiles)
            {
                // Each entry's content is its own label, so every file hashes differently. The pin
                // is the hash of the uncompressed bytes.
                var bytes = Encoding.ASCII.GetBytes("UEVR's " + name);
                using (var s = zip.CreateEntry("uevr/" + name).Open()) s.Write(bytes, 0, bytes.Length);
                pins["uevr.file." + name] = Hash.Sha256(bytes);
            }
        var zipBytes = File.ReadAllBytes(At("net/uevr.zip"));
        pins["uevr.zip.sha256"] = Hash.Sha256(zipBytes);
        // The size is stored as text, like the other pins.
        pins["uevr.zip.size"] = zipBytes.Length.ToString();
        // TEMP and ProgramFiles also point into the tree. The processes and simulate entries start
        // empty for tests and Launch to fill.
        Host = new JsonObject
        {
            ["env"] = new JsonObject { ["APPDATA"] = Roaming, ["LOCALAPPDATA"] = Local, ["ProgramFiles"] = "fake/ProgramFiles", ["TEMP"] = "fake/Temp" },
            ["registry"] = reg,
            ["testPins"] = pins,
            ["processes"] = new JsonArray(),
            ["simulate"] = new JsonObject(),
        };
    }

    static JsonObject Reg(string hive, string key, string name, JsonNode value) =>
        new() { ["hive"] = hive, ["key"] = key, ["name"] = name, ["value"] = value };

    /// <summary>
    /// These getters read through the current Host. After Run or RunProgram replaces Host, a
    /// reference taken earlier no longer belongs to the live object.
    /// </summary>
    public JsonObject Simulate => (JsonObject)Host["simulate"]!;
    public JsonArray Processes => (JsonArray)Host["processes"]!;
    public JsonArray Registry => (JsonArray)Host["registry"]!;

    /// <summary>The game as Steam starts it: after two seconds, with its window a second later, for a while.</summary>
    public void GameLaunches(double runs = 30, bool elevated = false) =>
        Launch("steam://rungameid/" + Bundle.GameAppId, new JsonObject { ["name"] = Bundle.GameExeStem, ["delaySeconds"] = 2, ["runsSeconds"] = runs, ["windowAfterSeconds"] = 1, ["elevated"] = elevated });

    public void Launch(string url, JsonObject process)
    {
        // Creates the launch table, and the list for each URL, on first use. A second launch of
        // the same URL is appended after the first.
        var launch = (JsonObject)(Simulate["launch"] ??= new JsonObject());
        ((JsonArray)(launch[url] ??= new JsonArray())).Add(process);
    }

    public string At(string rel) => Path.Combine(Root, rel);
    public bool Exists(string rel) => File.Exists(At(rel));
    public string Read(string rel) => File.ReadAllText(At(rel));
    public void Write(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(rel))!);
        File.WriteAllText(At(rel), text);
    }

    /// <summary>Every file of the pretend PC with its hash.</summary>
    public Dictionary<string, string> Listing() =>
        Directory.GetFiles(At("fake"), "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Substring(Root.Length), f => Hash.Sha256(File.ReadAllBytes(f)));

    /// <summary>
    /// If the run logged no actions file, this returns an empty list rather than failing.
    /// </summary>
    public List<string> Actions() => Exists("actions.jsonl") ? File.ReadAllLines(At("actions.jsonl")).ToList() : new();

    /// <summary>A run of the program in this sandbox: its exit code and every line it printed.</summary>
    public (int Code, List<string> Out) Run(params string[] args)
    {
        // Host is written first so that edits the test made since the last run reach the host.
        File.WriteAllText(At("host.json"), Host.ToJsonString());
        // The caller's arguments come before --root and --net-dir. A parse failure throws with the
        // parser's message instead of returning an exit code.
        var opts = Options.Parse(args.Concat(new[] { "--root", Root, "--net-dir", "net" }).ToArray(), out var error)
                   ?? throw new ArgumentException(error);
        var lines = new List<string>();
        // UI lines and output lines go into the same list, so they stay in the order they were
        // printed.
        var code = new App(new SandboxHost(opts.Root!, opts.NetDir), opts, null).RunHeadless(new HeadlessUi(lines.Add, opts.Yes), lines.Add);
        // An installer may have written its registry entries into host.json.
        Host = (JsonObject)JsonNode.Parse(File.ReadAllText(At("host.json")))!;
        return (code, lines);
    }

    /// <summary>The built program itself run in this sandbox, for what ends its own process or draws windows.</summary>
    public int RunProgram(params string[] args)
    {
        File.WriteAllText(At("host.json"), Host.ToJsonString());
        // Each argument is wrapped in double quotes so that paths with spaces stay whole. Unlike
        // Run, this adds no --net-dir.
        var line = string.Join(" ", new[] { typeof(Options).Assembly.Location, "--root", Root }.Concat(args).Select(a => "\"" + a + "\""));
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", line) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit so that the child never blocks on
        // a full pipe.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Host = (JsonObject)JsonNode.Parse(File.ReadAllText(At("host.json")))!;
        return p.ExitCode;
    }

    /// <summary>Installed with GameLink's default settings ticks.</summary>
    public void Installed()
    {
        // Any non-zero exit throws with the printed lines as the message, so a failed setup shows
        // its cause.
        var (code, output) = Run("--install", "--yes");
        if (code != 0) throw new InvalidOperationException(string.Join("\n", output));
    }

    /// <summary>
    /// An IOException during deletion is swallowed so that cleanup cannot fail a test. Other
    /// exceptions still surface.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
