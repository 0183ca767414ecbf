/*
 * Holds the fixed values for one game and its mod: display and license text, process and file
 * names, registry keys, and download locations with their pinned hashes and sizes. Pinned values
 * go through Pin, which asks the host for a test override by key and otherwise returns the
 * compiled value, so tests can swap a pin without changing the constants. Size pins travel as
 * strings through Pin and are parsed back with long.Parse. RealUevrHashes and
 * DotNet6InstallerSizeReal bypass Pin and give the compiled value.
 */
using System;
using System.Collections.Generic;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// <summary>
/// Everything specific to this game and this mod lives here, so the engine never
/// names an exe, a folder, a version or a URL itself.
/// </summary>
internal static class Bundle
{
    public const string Title = "Galactic Racer VR + Motion";

    // Own file name and start menu entry, so this build never overwrites another installation.
    public const string ExeName = "Galactic Racer VR Motion.exe";
    public const string ShortcutName = "Galactic Racer VR Motion";
    public const string Credit = "Galactic Racer VR + Motion by EVROVO Studios. With thanks to Jordan Vale (Flat2VR).";
    public const string Subtitle = "An unofficial fan mod for STAR WARS: Galactic Racer. With thanks to Jordan Vale (Flat2VR).";
    public const string Disclaimer =
        "Unofficial fan-made mod. Not affiliated with or endorsed by Lucasfilm, Disney, the game's publisher or developer, Valve, ShallXR, YawVR, praydog, joeyhodge or BuzzteeBear. " +
        "STAR WARS is a trademark of Lucasfilm Ltd.";

    public const string LicenseTitle = "EVROVO Studios License Agreement";
    public const string LicenseFile = "EVROVO-EULA.txt";
    public const string LicenseVersion = "1.0";
    public const string LicenseEffective = "October 9, 2026";
    /// <summary>
    /// A 64-character lowercase hex string, the same form Downloader builds with
    /// Convert.ToHexString followed by ToLowerInvariant.
    /// </summary>
    public const string LicenseSha256 = "978f8a20bbe06521b9ea2cbb973beb848dd1d5850b7d010960e96e2effffbe53";

    // When the agreement text changes, bump LicenseVersion and LicenseEffective too,
    // so a returning player is asked to accept it again.
    public const string LicenseTick1 = "I have read and agree to the EVROVO Studios License Agreement";
    public const string LicenseTick2 = "I accept the motion risks in Section 5 and the release in Section 7(b)";
    /// <summary>
    /// Lists the two tick texts in order: first the agreement, then the motion risks and the
    /// release. The array is built once, when the class is first used.
    /// </summary>
    public static readonly string[] LicenseTicks = new[]
    {
        LicenseTick1,
        LicenseTick2,
    };

    public const string LicenseStatement =
        "This is an unofficial fan mod, not affiliated with or endorsed by Lucasfilm/Disney, the game's developer or publisher, ShallXR/YawVR, the UEVR authors or the OpenXR-MotionCompensation author.";

    public const string GameAppId = "4078430";
    public const string GameLinkAppId = "3376270";

    // GameLink must run its "beta" Steam branch for our plugin; the tool checks the
    // branch and tells the player how to set it.
    public const string GameLinkBetaBranch = "beta";

    /// <summary>
    /// Builds the beta branch instructions and appends the caller's next step; passing "restart the
    /// tool" gives a sentence ending "choose 'beta', let it update, then restart the tool."
    /// </summary>
    public static string GameLinkBetaStepsThen(string then) =>
        "Our plugin needs GameLink's beta branch. In Steam, right-click YawVR GameLink > " +
        "Properties > Betas > choose '" + GameLinkBetaBranch + "', let it update, then " + then + ".";

    /// <summary>
    /// Computed once at type initialisation with the wording for running the tool again, while the
    /// method above builds a new string on every call.
    /// </summary>
    public static readonly string GameLinkBetaSteps = GameLinkBetaStepsThen("run this again");
    public const string GameExeStem = "SWGR-Win64-Shipping";
    public const string GameLinkProcess = "YawVR GameLink";
    public const string InjectorProcess = "UEVRInjector";
    public const string UevrMapping = "UnrealVRMod";
    public const int UevrMappingPidAt = 520;
    public const string VdStreamerProcess = "VirtualDesktop.Streamer";
    public const string TestedGameBuildId = "25801363";

    /// <summary>
    /// Returns the host's test value for the key when TestPin gives a non-null string, and the
    /// compiled value otherwise; with no override for "uevr.zip.sha256", UevrZipHash returns
    /// UevrZipSha256 unchanged.
    /// </summary>
    public static string Pin(IHost host, string key, string real) =>
        host.TestPin(key) ?? real;

    /// <summary>
    /// The same tag appears in the path of UevrUrl and in UevrZipName, so moving to another release
    /// means changing all three together.
    /// </summary>
    public const string UevrTag = "100826steamframep2";
    public const string UevrUrl = "https://github.com/joeyhodge/UEVR/releases/download/100826steamframep2/uevr.zip";
    public const string UevrZipName = "uevr-100826steamframep2.zip";
    private const string UevrZipSha256 = "b8d53907015914464de450c54b833f04168b1ec0a1b99835c09556fa6840c0b3";
    private const long UevrZipSize = 10_802_561;
    public static string UevrZipHash(IHost h) => Pin(h, "uevr.zip.sha256", UevrZipSha256);
    /// <summary>
    /// Turns the compiled size into decimal text, passes it through Pin and parses it back; with no
    /// override the result is 10802561. An override that is not a whole number makes long.Parse
    /// throw FormatException.
    /// </summary>
    public static long UevrSize(IHost h) => long.Parse(Pin(h, "uevr.zip.size", UevrZipSize.ToString()));
    // The per-file pins are compiled in on purpose, so a file swapped in the bundled
    // copy cannot pass unnoticed; the zip hash stays the first wall.
    private static readonly Dictionary<string, string> UevrFileHashes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["LuaVR.dll"] = "37fad59557ff27a31b348d468aaf8f0f6f4003586efb6a5d6aecb3ceb140cccf",
            ["UEVRBackend.dll"] = "e978577cf6478df6c773c1fbd27b94fe66fb44fbf6a15c1a1279e681a72c0302",
            ["UEVRInjector.dll.config"] = "b115cf3bc35c222b952386a332bb3b827c6dcb48fa0a12bb3a8ac4e9b334c5f4",
            ["UEVRInjector.exe"] = "e3de623d9e01bef5d813919c2516584b9678cfbd0df08ea0fe181b6b4931bbb0",
            ["UEVRPluginNullifier.dll"] = "11a84c63a5f31f865ef8227bfda5d8e6600ba96037c6be8ec1adf7c42fcffa08",
            ["openvr_api.dll"] = "845d4b947cb5dd2de2964f6c71536d03366939e4798e574fdd20838d318b540d",
            ["openxr_loader.dll"] = "3bb4eb190024f92eecf4a0bf33669b5d0b27571ddf4c36a33c58de199ee536c1",
        };
    /// <summary>
    /// Builds a new case-insensitive dictionary on every call. It copies each compiled file hash
    /// and lets the host override it under "uevr.file." plus the file name, for example
    /// "uevr.file.LuaVR.dll". Because the result is a fresh copy, callers cannot change
    /// UevrFileHashes through it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> UevrFiles(IHost h)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in UevrFileHashes) d[kv.Key] = Pin(h, "uevr.file." + kv.Key, kv.Value);
        return d;
    }
    /// <summary>
    /// Gives the compiled per-file hashes with no test overrides applied, in contrast to UevrFiles.
    /// </summary>
    public static IEnumerable<string> RealUevrHashes => UevrFileHashes.Values;
    public const string InjectorConfigVersion = "1.0.0.0";
    public const string UevrNullifierDll = "UEVRPluginNullifier.dll";
    public const string UevrRuntimeDll = "openxr_loader.dll";
    public const string UevrBackendDll = "UEVRBackend.dll";
    public const string UevrNullifyExport = "nullify";

    public const string ConfigRuntimeKey = "Frontend_RequestedRuntime";
    public const string ConfigRuntimeValue = "openxr_loader.dll";
    public const string ConfigMenuOpenKey = "FrameworkConfig_MenuOpen";
    public const string ConfigRememberMenuKey = "FrameworkConfig_RememberMenuState";

    public const string MotionCfgRel = "uevr-profile/galactic_racer_motion.cfg";

    // Upstream tag names follow "v<version>-beta".
    public const string OxrmcVersion = "0.3.10.0";
    public const string OxrmcUrl = "https://github.com/BuzzteeBear/OpenXR-MotionCompensation/releases/download/v0.3.10.0-beta/Install_OpenXR-MotionCompensation_0.3.10.0.exe";
    public const string OxrmcFileName = "Install_OpenXR-MotionCompensation_0.3.10.0.exe";
    private const string OxrmcSha256 = "05a936b9a00aebf3914e89f3deb725a37698d066030a33ecf642b8016fc80a98";
    public static string OxrmcHash(IHost h) => Pin(h, "oxrmc.sha256", OxrmcSha256);
    private const long OxrmcSize = 3_534_376;
    /// <summary>
    /// Takes the same string round trip as UevrSize; with no "oxrmc.size" override the result is
    /// 3534376.
    /// </summary>
    public static long OxrmcInstallerSize(IHost h) => long.Parse(Pin(h, "oxrmc.size", OxrmcSize.ToString()));
    public const string OxrmcUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A6E4E3AB-454E-4B79-BDCD-A11B4E1AAF4D}_is1";

    /// <summary>
    /// Reads the compiled .NET 6 installer size directly and skips the "dotnet6.size" pin that
    /// DotNet6InstallerSize honours. The constants used here and by the next three members are
    /// declared at the end of the class, which C# allows for constants.
    /// </summary>
    public static long DotNet6InstallerSizeReal => DotNet6Size;
    public static string DotNet6Hash(IHost h) => Pin(h, "dotnet6.sha256", DotNet6Sha256);
    public static string DotNet6Hash512(IHost h) => Pin(h, "dotnet6.sha512", DotNet6Sha512);
    public static long DotNet6InstallerSize(IHost h) => long.Parse(Pin(h, "dotnet6.size", DotNet6Size.ToString()));

    public const string OxrmcLayerJson = "XR_APILAYER_NOVENDOR_motion_compensation.json";
    /// <summary>
    /// Named after the layer manifest with a DISABLE_ prefix. In OpenXR, an implicit layer's
    /// manifest names an environment variable; when that variable is set, the loader does not load
    /// the layer.
    /// </summary>
    public const string OxrmcDisableEnv = "DISABLE_XR_APILAYER_NOVENDOR_motion_compensation";

    public const string OpenXrKey = @"SOFTWARE\Khronos\OpenXR\1";
    /// <summary>
    /// A subkey of OpenXrKey. Implicit API layers are registered as values under it, and the OpenXR
    /// loader reads them when it starts.
    /// </summary>
    public const string ImplicitLayersKey = @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";

    // The motion compensation settings file sits next to the game's binaries.
    public const string OxrmcGameIniName = "UEVR_SWGR-Win64-Shipping.ini";
    /// <summary>
    /// Concatenated at compile time. The own-tracker, SRS sensor and off variants all end in the
    /// same ini name and differ only in their folder.
    /// </summary>
    public const string OxrmcOwnTrackerRel = "oxrmc/own-tracker/" + OxrmcGameIniName;

    // SimHub checks a .simdef against its game id rather than against its file name.
    public const string SimHubProcess = "SimHubWPF";
    public const string SimHubExe = "SimHubWPF.exe";
    public const string SimHubUserKey = @"SOFTWARE\SimHub";
    public const string SimHubUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{019253FE-5A17-42BE-A6B8-D71A729FA5DE}_is1";
    public const string SimHubMinVersion = "9.11.5";
    public const string SimHubGameId = "84171ddf-ddac-4be5-9da9-5a7ffbd77b40";
    public const string SimHubDefFile = "GalacticRacer.simdef";
    public const string SimHubDefRel = "simhub/GalacticRacer.simdef";
    public const string SimHubLinkRel = "simhub/registration";
    public const string SimHubGameName = "STAR WARS Galactic Racer (UEVR)";

    // Sim Racing Studio. Port 33001 is the default of their API plugin.
    public const string SrsName = "Sim Racing Studio";
    public const string SrsProcess = "simracingstudio";
    public const string SrsExe = "simracingstudio.exe";
    public const string SrsUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Studio Simulateur de Course Inc. Sim Racing Studio";
    public const int SrsApiPort = 33001;

    // The telemetry bridge: its process name, the lines it prints and the arguments it is started with.
    public const string BridgeProcess = "EVROVO-Telemetry-Bridge";
    /// <summary>
    /// Built from BridgeProcess plus ".exe", so the executable's stem and the process name stay
    /// identical.
    /// </summary>
    public const string BridgeExeRel = "bridge/" + BridgeProcess + ".exe";
    public const string BridgeTuningRel = "bridge/galactic-racer-srs-tuning.cfg";
    public const string BridgeArgs = "--no-auto --dirt off --exit-after-game";

    public const string BridgeWaitingLine = "Waiting for a game...";
    public const string BridgeGameClosedLine = "STAR WARS Galactic Racer closed.";
    public const string BridgeExitLine = "The game has closed, so the bridge closes too (--exit-after-game).";

    public static readonly string[] OlderBridges = { "GalacticRacer-Telemetry-Bridge", "FlatOut4-Telemetry-Bridge" };

    public const string OxrmcSrsSensorRel = "oxrmc/srs-sensor/" + OxrmcGameIniName;
    public const string OxrmcOffRel = "oxrmc/off/" + OxrmcGameIniName;

    /// <summary>
    /// The Local\ prefix puts the named mapping in the current Windows session's namespace, so only
    /// processes in the same session can open it by this name.
    /// </summary>
    public const string TelemetryMapping = @"Local\GalacticRacerTelemetryV1";
    public const string OxrmcStatusMapping = @"Local\OXRMC_Status";
    /// <summary>
    /// 1 &lt;&lt; 2 equals 4, so a signal word w has the flag when (w &amp; 4) is non-zero; for
    /// example, 5 has it and 3 does not.
    /// </summary>
    public const int OxrmcActivatedBit = 1 << 2;  // the Activated bit of the signal word

    public const string DotNet6Version = "6.0.36";
    /// <summary>
    /// The version 6.0.36 appears in DotNet6Version, twice in this URL and in DotNet6FileName, so
    /// all of them must change together.
    /// </summary>
    public const string DotNet6Url = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/6.0.36/windowsdesktop-runtime-6.0.36-win-x64.exe";
    public const string DotNet6FileName = "windowsdesktop-runtime-6.0.36-win-x64.exe";
    private const string DotNet6Sha256 = "0d20debb26fc8b2bc84f25fbd9d4596a6364af8517ebf012e8b871127b798941";
    private const string DotNet6Sha512 = "86fa63997e7e0dc6f3bf609e00880388dcf8d985c8f6417d07ebbbb1ecc957bf90214c8ff93f559a0e762b5626ba8c56c581f4d506aa4de7555f9792c2da254d";
    private const long DotNet6Size = 57_380_656;
}
