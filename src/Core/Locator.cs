/*
 * Gathers a Facts snapshot of the Steam install and its library folders, the game and its link
 * app, the OpenXR runtime, OXR-MC, SimHub, Sim Racing Studio, the shared .NET runtimes, running
 * processes and elevation. Every read goes through IHost, so the registry, files and processes
 * seen are whatever that host supplies. Libraries are collected first because FindApp walks that
 * list in order to find the game and link manifests. Failures to parse the VDF files and IO
 * failures on the INI reads are caught, leaving the related fields unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core
{
    // Answers "where is everything". Reads the registry and the Steam library
    // folders file; writes nothing, starts nothing, changes no setting.
    internal static class Locator
    {
        public static Facts Gather(IHost host, Paths paths)
        {
            var f = new Facts();
            // The per-user SteamPath is tried first; the machine-wide InstallPath, read with the
            // registry view flag set, is used only when that gives no string.
            var steam = host.RegRead(Hive.CurrentUser, @"Software\Valve\Steam", "SteamPath") as string
                     ?? host.RegRead(Hive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath", true) as string;
            if (!string.IsNullOrWhiteSpace(steam))
            {
                // Steam writes its path with / separators; it is normalised to the form
                // the OS uses before any comparison.
                try { f.SteamPath = Path.GetFullPath(steam.Replace('/', '\\')); } catch { }
            }
            // The Steam folder itself goes in first, so FindApp checks it before any folder listed
            // in libraryfolders.vdf.
            if (f.SteamPath != null && host.DirExists(f.SteamPath))
            {
                f.Libraries.Add(f.SteamPath);
                var vdf = Path.Combine(f.SteamPath, "steamapps", "libraryfolders.vdf");
                if (host.FileExists(vdf))
                {
                    try
                    {
                        var lib = Vdf.Parse(Encoding.UTF8.GetString(host.ReadAllBytes(vdf))).Child("libraryfolders");
                        // A null result leaves the Steam folder as the only library.
                        if (lib != null)
                        {
                            foreach (var kv in lib)
                            {
                                var node = kv.Value as Vdf.Node;
                                // New format: entries keyed "0","1",… with a "path" field.
                                // Old format: the same keys directly holding the path.
                                string p = node != null ? node.Str("path")
                                         : (int.TryParse(kv.Key, out _) ? kv.Value as string : null);
                                // A scalar value under a non-numeric key yields null here and is
                                // skipped, as is a node with no usable path.
                                if (string.IsNullOrWhiteSpace(p)) continue;
                                // Steam writes these with / separators; normalised before the
                                // case-insensitive duplicate check.
                                try { p = Path.GetFullPath(p.Replace('/', '\\')); }
                                catch { continue; }
                                // Once normalised, "D:\SteamLibrary" and "d:\steamlibrary" count
                                // as one library, and the first one seen keeps its place.
                                if (!f.Libraries.Any(x => x.Equals(p, StringComparison.OrdinalIgnoreCase)))
                                    f.Libraries.Add(p);
                            }
                        }
                    }
                    catch (FormatException) { /* keep what we have */ }
                }
            }

            // The beta key FindApp returns for the game is not stored; only the folder and build
            // id are.
            var game = FindApp(host, f.Libraries, Bundle.GameAppId);
            if (game != null)
            {
                f.GameInstalled = true;
                f.GameDir = game.Value.dir;
                f.GameBuildId = game.Value.buildid;
            }
            var link = FindApp(host, f.Libraries, Bundle.GameLinkAppId);
            if (link != null)
            {
                f.GameLinkDir = link.Value.dir;
                f.GameLinkBetaKey = link.Value.beta;
                // Folder and beta key are recorded for any found link app, but it counts as
                // installed only when its Gameplugins subfolder exists; otherwise
                // GameLinkInstalled stays false and GamePluginsDir unset.
                var pluginsDir = Path.Combine(link.Value.dir, "Gameplugins");
                if (host.DirExists(pluginsDir))
                {
                    f.GameLinkInstalled = true;
                    f.GamePluginsDir = pluginsDir;
                }
            }

            f.SettingsDatExists = host.FileExists(paths.SettingsDat);

            f.OpenXrRuntime = host.RegRead(Hive.LocalMachine, Bundle.OpenXrKey, "ActiveRuntime") as string;

            // OXR-MC may be registered in either registry view, so check both instead of
            // reporting the install tool as missing.
            foreach (var wow in new[] { false, true })
            {
                // The view without the flag is tried first and the first string DisplayVersion
                // wins; InstallLocation is read from that same view and may still be null.
                if (host.RegRead(Hive.LocalMachine, Bundle.OxrmcUninstallKey, "DisplayVersion", wow) is string oxrmcVer)
                {
                    f.OxrmcVersion = oxrmcVer;
                    f.OxrmcInstallDir = host.RegRead(Hive.LocalMachine, Bundle.OxrmcUninstallKey, "InstallLocation", wow) as string;
                    break;
                }
            }

            // OXR-MC's implicit API layer entry: the value naming the manifest in its install
            // folder, or any value ending in that manifest's name; 0 means enabled.
            {
                // With a known install folder the match is exact on the full manifest path;
                // without one, any value whose name ends in the manifest file name is taken.
                var oxrmcLayerValue = f.OxrmcInstallDir == null ? null
                    : Path.Combine(f.OxrmcInstallDir, Bundle.OxrmcLayerJson);
                foreach (var vn in host.RegValueNames(Hive.LocalMachine, Bundle.ImplicitLayersKey, false))
                {
                    bool isOxrmc = oxrmcLayerValue != null ? vn.Equals(oxrmcLayerValue, StringComparison.OrdinalIgnoreCase)
                        : vn.EndsWith(@"\XR_APILAYER_NOVENDOR_motion_compensation.json", StringComparison.OrdinalIgnoreCase);
                    // A value that is not an int gives null (unknown) rather than false; if
                    // several names match, the last one read decides.
                    if (isOxrmc)
                        f.OxrmcLayerEnabled = host.RegRead(Hive.LocalMachine, Bundle.ImplicitLayersKey, vn, false) is int layerVal
                            ? layerVal == 0 : (bool?)null;
                }
                // Any non-empty value of the environment variable counts as disabled.
                f.OxrmcDisabledByEnv = !string.IsNullOrEmpty(host.Env(Bundle.OxrmcDisableEnv));
                f.OxrmcGlobalIniExists = host.FileExists(paths.OxrmcGlobalIni);
                if (f.OxrmcGlobalIniExists)
                {
                    // Only IOException is caught here; the value is stored exactly as IniRead.Get
                    // returns it.
                    try { f.OxrmcGlobalEnabled = IniRead.Get(IniRead.Text(host.ReadAllBytes(paths.OxrmcGlobalIni)), "startup", "enabled"); }
                    catch (IOException) { }
                }
            }

            if (host.FileExists(paths.GameUserSettings))
            {
                try
                {
                    var u = IniRead.Text(host.ReadAllBytes(paths.GameUserSettings));
                    // A setting absent from the section counts as off, as does one equal to its
                    // off word, ignoring case.
                    bool Off(string key, string offValue)
                    {
                        var v = IniRead.Get(u, "/Script/Griffin.GfnUserSettingsPC", key);
                        return v == null || v.Equals(offValue, StringComparison.OrdinalIgnoreCase);
                    }
                    // Frame generation is on when any of the four settings is present and not off,
                    // e.g. DLSSFrameGenerationMode=On with the other three Off gives true.
                    f.FrameGenerationOn = !(Off("CurrentFrameGenerationProvider", "Off") && Off("DLSSFrameGenerationMode", "Off")
                             && Off("FSRFrameInterpolationEnabled", "False") && Off("XeSSFGMode", "Off"));
                }
                catch (IOException) { }
            }
            // Probe order is per-user first, then the uninstall key without and with the view
            // flag; the first hit wins, so order decides which version and folder are kept.
            var simhubProbes = new List<(string dir, string ver)>
            {
                (host.RegRead(Hive.CurrentUser, Bundle.SimHubUserKey, "InstallDirectory") as string,
                 host.RegRead(Hive.CurrentUser, Bundle.SimHubUserKey, "LastInstalledVersion") as string),
            };
            foreach (var simhubWow in new[] { false, true })
                simhubProbes.Add((
                    host.RegRead(Hive.LocalMachine, Bundle.SimHubUninstallKey, "InstallLocation", simhubWow) as string,
                    host.RegRead(Hive.LocalMachine, Bundle.SimHubUninstallKey, "DisplayVersion", simhubWow) as string));
            foreach (var (dir, ver) in simhubProbes)
            {
                // Version and folder are chosen separately: the version from the first probe that
                // has one, the folder from the first whose folder holds the SimHub exe, so they
                // can come from different probes.
                if (f.SimHubVersion == null && !string.IsNullOrWhiteSpace(ver))
                    f.SimHubVersion = ver.Trim();
                if (f.SimHubDir != null || string.IsNullOrWhiteSpace(dir)) continue;
                string candidate;
                // Surrounding whitespace and quotes are stripped, so "\"C:\Program Files\SimHub\""
                // becomes C:\Program Files\SimHub.
                try { candidate = Path.GetFullPath(dir.Trim().Trim('"')); }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
                if (host.FileExists(Path.Combine(candidate, Bundle.SimHubExe)))
                    f.SimHubDir = candidate;
            }
            // Either a located exe or an existing SimHub data folder is enough to count as
            // installed.
            f.SimHubInstalled = f.SimHubDir != null || host.DirExists(paths.SimHubData);
            f.SimHubRegistrationsExist = host.DirExists(paths.SimHubRegistrations);
            // SimHubLink.Listed is consulted only when SimHub counts as installed; otherwise the
            // answer is false.
            f.SimHubListed = f.SimHubInstalled ? SimHubLink.Listed(host, paths) : (bool?)false;
            // Sim Racing Studio — machine-wide entries in both registry views, then the per-user one.
            {
                // The first of the three probes whose folder holds the Sim Racing Studio exe wins,
                // and its version is read from the same hive and view; if none passes, SrsDir and
                // SrsVersion stay unset.
                foreach (var (hive, wow) in new[] { (Hive.LocalMachine, false), (Hive.LocalMachine, true), (Hive.CurrentUser, false) })
                {
                    var dir = host.RegRead(hive, Bundle.SrsUninstallKey, "InstallLocation", wow) as string;
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    string ok;
                    try { ok = Path.GetFullPath(dir.Trim().Trim('"')); }
                    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
                    if (host.FileExists(Path.Combine(ok, Bundle.SrsExe)))
                    {
                        f.SrsDir = ok;
                        f.SrsVersion = (host.RegRead(hive, Bundle.SrsUninstallKey, "DisplayVersion", wow) as string)?.Trim();
                        break;
                    }
                }
            }

            // Without a shared runtime folder both .NET flags keep their defaults.
            if (paths.DotNetShared != null)
            {
                // Both a 6.x WindowsDesktop.App and a 6.x NETCore.App folder are required;
                // WindowsDesktop 6.x with only NETCore 8.x gives false.
                f.DotNet6Desktop = host.ListDirs(Path.Combine(paths.DotNetShared, "Microsoft.WindowsDesktop.App"), "6.*").Any()
                                && host.ListDirs(Path.Combine(paths.DotNetShared, "Microsoft.NETCore.App"), "6.*").Any();
                f.NetCore8 = host.ListDirs(Path.Combine(paths.DotNetShared, "Microsoft.NETCore.App"), "8.*").Any();
            }

            f.Game = host.Processes(Bundle.GameExeStem);
            f.GameLink = host.Processes(Bundle.GameLinkProcess);
            f.Injectors = host.Processes(Bundle.InjectorProcess);
            f.VdStreamer = host.Processes(Bundle.VdStreamerProcess);
            f.SimHub = host.Processes(Bundle.SimHubProcess);
            f.Srs = host.Processes(Bundle.SrsProcess);
            f.Bridges = host.Processes("VRGD-Telemetry-Bridge");
            // Only bridge names with at least one running process are listed, in the order
            // Bundle.OlderBridges gives them.
            f.OlderBridgesRunning = Bundle.OlderBridges.Where(n => host.Processes(n).Count > 0).ToList();
            // True only when this process is elevated while the shell is not.
            f.LauncherElevatedAlone = host.SelfElevated() && !host.ShellElevated();
            // Only file names are kept, not full paths.
            f.GlobalUevrPlugins = host.ListFiles(paths.GlobalUevrPlugins, "*.dll", false).Select(Path.GetFileName).ToList();
            return f;
        }

        // Looks for appmanifest_<app>.acf in each library in turn: StateFlags bit 2, a
        // non-empty installdir and its folder are all required. The first library that
        // passes wins; none passing gives null.
        private static (string dir, string buildid, string beta)? FindApp(IHost host, List<string> libraries, string appId)
        {
            foreach (var lib in libraries)
            {
                // For app id 1234 the file looked for is steamapps\appmanifest_1234.acf in the
                // library.
                var manifest = Path.Combine(lib, "steamapps", "appmanifest_" + appId + ".acf");
                if (!host.FileExists(manifest)) continue;
                try
                {
                    var state = Vdf.Parse(Encoding.UTF8.GetString(host.ReadAllBytes(manifest))).Child("AppState");
                    if (state == null) continue;
                    // Bit 2 = FullyInstalled. A library holding only a bare manifest must not mask
                    // another library.
                    if (!int.TryParse(state.Str("StateFlags"), out var flags) || (flags & 4) == 0) continue;
                    var installDir = state.Str("installdir");
                    if (string.IsNullOrEmpty(installDir)) continue;
                    var dir = Path.Combine(lib, "steamapps", "common", installDir);
                    // A manifest pointing at a missing folder skips this library and the search
                    // goes on to the next.
                    if (!host.DirExists(dir)) continue;
                    // buildid is whatever the manifest holds and may be null; the beta key comes
                    // from BetaKey on the same AppState node.
                    return (dir, state.Str("buildid"), BetaKey(state));
                }
                catch (FormatException) { /* treat the library as unreadable */ }
            }
            return null;
        }

        // A beta is recorded under MountedConfig, or under UserConfig when there is no
        // MountedConfig.
        public static string BetaKey(Vdf.Node appState)
        {
            if (appState == null) return null;
            var mounted = appState.Child("MountedConfig");
            // When MountedConfig exists its BetaKey decides even if blank, and UserConfig is not
            // consulted.
            var key = mounted != null ? mounted.Str("BetaKey") : appState.Child("UserConfig")?.Str("BetaKey");
            // A blank key becomes null; any other key is trimmed.
            return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        }
    }
}
