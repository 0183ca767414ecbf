using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// The inputs to the decision, gathered in one place so the decision never sees raw bytes.
internal sealed class Facts
{
    public string SteamPath;
    public bool GameInstalled;
    public string GameDir;
    public string GameBuildId;
    public bool GameLinkInstalled;
    public string GameLinkDir;
    public string GamePluginsDir;
    /// "beta" or nothing.
    public string GameLinkBetaKey;
    public bool SettingsDatExists;
    public string OpenXrRuntime;
    public string OxrmcVersion;
    public string OxrmcInstallDir;
    /// null when the layer file is missing, unparseable, or enabled with no value.
    public bool? OxrmcLayerEnabled;
    public bool OxrmcDisabledByEnv;
    public bool OxrmcGlobalIniExists;
    public string OxrmcGlobalEnabled;
    public bool DotNet6Desktop;
    public bool LauncherElevatedAlone;
    public bool FrameGenerationOn;
    public bool SimHubInstalled;
    public string SimHubDir;
    public string SimHubVersion;
    public bool SimHubRegistrationsExist;
    /// SimHub's own account of the definition: true, it points at the plugin right now; false, its registrations contain no link for it and it is not defined under ExternalSims; null, neither question could be asked.
    public bool? SimHubListed;
    public string SrsDir;
    public string SrsVersion;
    public bool NetCore8;

    /// <summary>
    /// Going by the folder alone, it can be true even when GameLinkInstalled is false.
    /// </summary>
    public bool GameLinkFound { get => GameLinkDir != null; }
    /// <summary>
    /// Matched ignoring case; any other key counts as not on beta.
    /// </summary>
    public bool GameLinkOnBeta { get => GameLinkBetaKey != null && GameLinkBetaKey.Equals(Bundle.GameLinkBetaBranch, StringComparison.OrdinalIgnoreCase); }
    public bool SimHubProgramFound => SimHubDir != null;
    public List<string> Libraries = new();
    public List<ProcInfo> Game = new();
    public List<ProcInfo> GameLink = new();
    public List<ProcInfo> Injectors = new();
    public List<ProcInfo> VdStreamer = new();
    public List<ProcInfo> SimHub = new();
    public List<string> GlobalUevrPlugins = new();
    public List<ProcInfo> Srs = new();
    public List<ProcInfo> Bridges = new();
    /// A running copy's version, when its file could be read and it predates what this program installs.
    public List<string> OlderBridgesRunning = new();
    public bool SrsInstalled => SrsDir != null;
    public bool SrsRunning => Srs.Count > 0;
    public bool OxrmcNeedsInstall { get => OxrmcVersion == null || !Version.TryParse(OxrmcVersion, out Version v) || v < Version.Parse(Bundle.OxrmcVersion); }
    public bool GameRunning => Game.Count > 0;
    public bool GameLinkRunning => GameLink.Count > 0;
    public bool InjectorRunning => Injectors.Count > 0;
    public bool SimHubRunning => SimHub.Count > 0;
    /// <summary>
    /// Unlike OxrmcNeedsInstall, an unknown or unreadable version counts as not too old.
    /// </summary>
    public bool SimHubTooOld { get => SimHubVersion != null && Version.TryParse(SimHubVersion, out Version v) && v < Version.Parse(Bundle.SimHubMinVersion); }
}
