using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text.Json;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

internal sealed class CheckRow(string label, string status, string detail)
{
    public string Label = label;
    public string Status = status;
    public string Detail = detail;
    /// <summary>
    /// Only the exact status "Action needed" blocks; any other text is informational.
    /// </summary>
    public bool Blocks => Status == "Action needed";
}

internal sealed class FileStep
{
    public PayloadFile File = null!, Content = null!;
    public string Target = null!;
    public FileAction Action;
    public string? CurrentSha;
    public bool Tunable;
}

internal sealed class SimHubStep
{
    public string DefTarget = null!, LinkTarget = null!;
    public byte[] DefBytes = null!, LinkBytes = null!;
    public FileAction DefAction, LinkAction;
    public bool AnyWrite => DefAction != FileAction.Keep || LinkAction != FileAction.Keep;
    /// <summary>SimHub itself is missing. The files are still copied, because SimHub
    /// may have been installed since.</summary>
    public bool ProgramFound = true;
}

/// <summary>
/// One tick of our own GameLink settings, with all of its keys.
/// </summary>
internal sealed class GlChange
{
    public string Id = null!, Label = null!;
    public bool Ticked;
    public Dictionary<string, string> Keys = new();
}

internal sealed class Plan
{
    public Mode Mode;
    public Version? From, To;
    public string? SettingsProblem;
    public List<CheckRow> Checks = new();
    public List<string> Notes = new();
    public bool NeedOxrmc, OxrmcReinstallForIni, NeedUevr, UevrCached, OxrmcCached, NeedShortcuts, NeedSelfCopy, NeedState;
    public bool NeedDotNet6, DotNet6Cached;
    public bool EngineOriginalToRecord;
    public bool LicenseRequired;
    public State.LicenseRecord? LicenseAccepted;
    public List<FileStep> Files = new();
    public List<string> Park = new();
    public List<GlChange> GameLink = new();
    /// <summary>
    /// Relative paths use forward slashes and are compared ordinally.
    /// </summary>
    public bool TouchesGameLink => Writes.Any(s => s.File.Rel.StartsWith("gamelink/", StringComparison.Ordinal))
                                   || GameLink.Any(g => g.Ticked);

    public Motion Motion;
    /// <summary>Which backend powered the install before this run; null means the player had none.</summary>
    public Motion? MotionBefore;
    public bool GameLinkFound, SimHubFound, SimHubProgramFound, SrsFound, GameLinkPieces;
    public string? OxrmcForm;              // gamelink / simhub / srs / null, for the record
    public SimHubStep? SimHub;
    public bool SimHubWrites => SimHub != null && SimHub.AnyWrite;
    public bool SimHubAlreadyListed;
    public string? SimHubOtherEntry;       // third-party game (+ its on/off), already registered
    /// <summary>
    /// Each line is formatted as "Label: Detail".
    /// </summary>
    public IEnumerable<string> Blockers => Checks.Where(c => c.Blocks).Select(c => c.Label + ": " + c.Detail);
    public bool Blocked => Checks.Any(c => c.Blocks);
    public List<string> MovedTargets = new();   // saved targets of files whose source is missing; the record must keep the DATA
    public List<string> KeptFormsOut = new();   // OTHER backends' own OXRMC files to delete; only from a record of this install
    /// <summary>
    /// Only Create and Replace count as writes; Keep and any other action do not.
    /// </summary>
    public IEnumerable<FileStep> Writes => Files.Where(f => f.Action is FileAction.Create or FileAction.Replace);
    /// <summary>
    /// Every kind of work in the plan must be listed here. Otherwise a plan holding only that work
    /// reads as nothing to do.
    /// </summary>
    public bool NothingToDo => !NeedOxrmc && !NeedUevr && !NeedDotNet6 && !NeedShortcuts && !NeedSelfCopy
                               && !NeedState && !Writes.Any() && Park.Count == 0
                               && !GameLink.Any(g => g.Ticked) && !EngineOriginalToRecord && MovedTargets.Count == 0
                               && !SimHubWrites && KeptFormsOut.Count == 0;
    /// <summary>This install will update the bridge (or put it in for the first time).</summary>
    public bool TouchesBridge => Writes.Any(s => s.File.Rel.StartsWith("bridge/", StringComparison.Ordinal));
}
