/*
 * Builds every install, game, mod and tool location once from the host's environment variables and
 * special folders, and derives shortcut, bridge and injector paths from those fields when asked.
 * Paths.From must fill an instance first, since the properties and TargetFor only read the fields
 * it sets. TargetFor maps a payload-relative name such as bridge/x or oxrmc/y onto one of these
 * folders, or returns null when the installer gives that file no direct destination.
 */
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/* The single answer to "where do files live".
 *
 * AppData and LocalAppData come from the host's environment, so
 * Paths.From takes an IHost.
 */
sealed class Paths
{
    /// <summary>
    /// The three roots read from the environment; most fields below are built under AppData,
    /// LocalAppData or the install folder.
    /// </summary>
    public string AppData, LocalAppData, ProgramFiles;

    public string Profile, GlobalUevrPlugins;
    public string GameLinkData, SettingsDat, GameLinkProfiles;
    public string OxrmcDir, OxrmcGameIni, OxrmcGlobalIni;
    public string EngineIni, GameUserSettings, ProfileConfigTxt;
    public string PraydogDir, Install, PluginCache, PluginCacheTemp, SimHubData, SimHubRegistrations;
    public string InstalledExe, StateFile, Downloads, Backups, Logs, License;
    public string Desktop, StartMenu, DotNetShared;

    public static Paths From(IHost host)
    {
        string? appdata    = host.Env("APPDATA");
        string? localAppdata = host.Env("LOCALAPPDATA");
        // Both roots are required because nearly every path below hangs off them, and an empty
        // value counts the same as a missing one.
        if (string.IsNullOrEmpty(appdata) || string.IsNullOrEmpty(localAppdata))
            throw new InvalidOperationException("Windows did not give this program its AppData folders.");

        var p = new Paths
        {
            AppData      = Path.GetFullPath(appdata),
            LocalAppData = Path.GetFullPath(localAppdata),
            ProgramFiles = host.Env("ProgramFiles") ?? host.Env("ProgramW6432"),
        };
        p.Profile          = Path.Combine(p.AppData, "UnrealVRMod", Bundle.GameExeStem);
        p.GlobalUevrPlugins = Path.Combine(p.AppData, "UnrealVRMod", "UEVR", "plugins");
        p.GameLinkData     = Path.Combine(p.AppData, "YawVR_GameLink");
        p.SettingsDat      = Path.Combine(p.GameLinkData, "settings.dat");
        p.GameLinkProfiles = Path.Combine(p.GameLinkData, "Profiles");
        p.OxrmcDir         = Path.Combine(p.LocalAppData, "OpenXR-MotionCompensation");
        p.OxrmcGameIni     = Path.Combine(p.OxrmcDir, Bundle.OxrmcGameIniName);
        p.OxrmcGlobalIni   = Path.Combine(p.OxrmcDir, "OpenXR-MotionCompensation.ini");
        p.EngineIni        = Path.Combine(p.LocalAppData, "StarWarsGalacticRacer", "Saved", "Config", "Windows", "Engine.ini");
        p.GameUserSettings = Path.Combine(p.LocalAppData, "StarWarsGalacticRacer", "Saved", "Config", "Windows", "GameUserSettings.ini");
        p.ProfileConfigTxt = Path.Combine(p.Profile, "config.txt");
        p.PraydogDir       = Path.Combine(p.LocalAppData, "praydog");
        p.SimHubData       = Path.Combine(p.LocalAppData, "SimHub");
        p.SimHubRegistrations = Path.Combine(p.SimHubData, "ExternalSims", "Registrations");

        // Install holds the program, its state, downloads, backups and logs, while PluginCache is
        // a separate sibling folder under the same EVROVO parent.
        p.Install          = Path.Combine(p.LocalAppData, "EVROVO", "GalacticRacerVR");
        p.PluginCache      = Path.Combine(p.LocalAppData, "EVROVO", "GalacticRacer");

        // The first set variable among TMP, TEMP, USERPROFILE and SystemRoot is used, and
        // LocalAppData\Temp is used only when all four are unset; the result is made absolute
        // before EVROVO\GalacticRacer is appended.
        p.PluginCacheTemp  = Path.Combine(
            Path.GetFullPath(host.Env("TMP") ?? host.Env("TEMP") ?? host.Env("USERPROFILE") ??
                             host.Env("SystemRoot") ?? Path.Combine(p.LocalAppData, "Temp")),
            "EVROVO", "GalacticRacer");
        p.InstalledExe     = Path.Combine(p.Install, Bundle.ExeName);
        p.StateFile        = Path.Combine(p.Install, "state.json");
        p.License          = Path.Combine(p.Install, "EVROVO-EULA.txt");
        p.Downloads        = Path.Combine(p.Install, "downloads");
        p.Backups          = Path.Combine(p.Install, "backups");
        p.Logs             = Path.Combine(p.Install, "logs");

        p.Desktop          = host.DesktopDir();
        p.StartMenu        = host.StartMenuProgramsDir();
        // A null or empty ProgramFiles leaves DotNetShared null, so callers must check it before
        // combining paths with it.
        p.DotNetShared     = string.IsNullOrEmpty(p.ProgramFiles)
            ? null
            : Path.Combine(p.ProgramFiles, "dotnet", "shared");

        return p;
    }

    public string UevrDir(string tag) => Path.Combine(Install, "uevr", tag);

    // Always absolute, so the injector path does not depend on the current directory.
    public string Injector(string tag) => Path.GetFullPath(Path.Combine(UevrDir(tag), "UEVRInjector.exe"));

    public string DesktopLink     => Path.Combine(Desktop,    "Galactic Racer VR Motion.lnk");
    public string StartMenuLink   => Path.Combine(StartMenu,  "Galactic Racer VR Motion.lnk");
    public string StartMenuUninstallLink => Path.Combine(StartMenu, "Galactic Racer VR Motion - Uninstall.lnk");
    public string SimHubDef       => Path.Combine(Profile, "simhub", Bundle.SimHubDefFile);
    /// <summary>
    /// The registration file name is fixed, so every install addresses the same file in SimHub's
    /// registrations folder.
    /// </summary>
    public string SimHubLink      => Path.Combine(SimHubRegistrations, "84171ddf-ddac-4be5-9da9-5a7ffbd77b40.simlink");
    public string Bridge          => Path.Combine(Install, "bridge");
    /// <summary>
    /// The same path TargetFor gives the payload file BridgeExeRel.
    /// </summary>
    public string BridgeExe       => Path.Combine(Bridge, Path.GetFileName(Bundle.BridgeExeRel));

    // Which payload/ files the installer puts where.
    public static bool IsOxrmcForm(string rel) => rel is Bundle.OxrmcOwnTrackerRel
                                                      or Bundle.OxrmcSrsSensorRel
                                                      or Bundle.OxrmcOffRel;

    /// <summary>
    /// Returns the destination for a payload-relative name, or null for OXRMC forms, simhub/ files,
    /// gamelink plugins when no game plugins folder is given, and any name no rule matches, such as
    /// engine/ files. For example bridge/tools/run.exe becomes Bridge\tools\run.exe, and
    /// docs/readme.txt lands directly in Install.
    /// </summary>
    public string TargetFor(string rel, string gamePluginsDir)
    {
        // Strips the matched prefix and turns forward slashes into the platform separator, so
        // nested payload folders are kept below the target folder.
        string Sub(string prefix) => rel[prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
        // Tested before the prefix rules, so these names return null even if they also start with
        // a prefix handled below.
        if (IsOxrmcForm(rel) || rel.StartsWith("simhub/", StringComparison.Ordinal)) return null;
        if (rel.StartsWith("bridge/", StringComparison.Ordinal)) return Path.Combine(Bridge, Sub("bridge/"));
        if (rel.StartsWith("uevr-profile/", StringComparison.Ordinal)) return Path.Combine(Profile, Sub("uevr-profile/"));
        if (rel.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal))
            return gamePluginsDir == null ? null : Path.Combine(gamePluginsDir, Sub("gamelink/Gameplugins/"));
        if (rel.StartsWith("gamelink/Profiles/", StringComparison.Ordinal)) return Path.Combine(GameLinkProfiles, Sub("gamelink/Profiles/"));
        if (rel.StartsWith("oxrmc/", StringComparison.Ordinal)) return Path.Combine(OxrmcDir, Sub("oxrmc/"));
        if (rel.StartsWith("docs/", StringComparison.Ordinal)) return Path.Combine(Install, Sub("docs/"));
        // Matched exactly, so only a top-level EULA maps to License.
        if (rel == "EVROVO-EULA.txt") return License;
        return null;
    }
}
