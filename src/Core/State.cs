using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// <summary>
/// The install record is there but can't be read as one this program wrote,
/// so nothing is changed.
/// </summary>
internal sealed class StateDamagedException : Exception
{
    public StateDamagedException(string file, string why)
        : base("This program's install record (" + file + ") is damaged (" + why + "), " +
               "so it cannot tell what it changed on this PC. Nothing was changed. " +
               "Your original files are kept in the backups folder next to it; each backup " +
               "folder has a manifest.json that lists where every file came from. " +
               "Please contact EVROVO Studios where you got this file before installing again.")
    {
    }
}

/// <summary>
/// Everything the installer knows about what it changed: which files it
/// installed (or restored to their original form), what the mod settings and
/// the engine ini had before it, and what it asked Windows to hold. Written
/// before each step, so the state shows what was being changed even when
/// something stops the work short.
/// </summary>
internal sealed class State
{
    public string BundleVersion { get; set; }
    public string? InstalledAt { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UevrTag { get; set; }
    public string? InjectorPath { get; set; }
    public string? UserConfigDir { get; set; }
    public bool UserConfigDirCreated { get; set; }
    public bool OxrmcInstalledByUs { get; set; }
    public bool DotNet6InstalledByUs { get; set; }
    public bool UninstallIncomplete { get; set; }

    /// <summary>
    /// The user chose to restore at uninstall.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UninstallRestored { get; set; }

    /// <summary>The license the user accepted to install; null only on older records.</summary>
    public LicenseRecord? License { get; set; }

    /// <summary>Which motion program this package set up for.</summary>
    public string MotionProgram { get; set; }

    /// <summary>
    /// Only written when set. FormInPlace reads it to tell the old "srs" and "off" forms apart on
    /// records without OxrmcForm.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SrsCompensation { get; set; }

    /// <summary>
    /// Which form of the ini is in place; null on records written before it
    /// was kept, where it follows from the rest of the record.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OxrmcForm { get; set; }

    /// <summary>What the package's own link is asked to listen on.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MotionPorts? Ports { get; set; }

    /// <summary>
    /// How the profile looked before this install changed it, so the
    /// uninstall can put it back.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProfileSnapshot? ProfileBefore { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SimHubLinkExistedBefore { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TempEvrovoExistedBefore { get; set; }

    /// <summary>
    /// Set once the record notes which files were found in place, so older
    /// records can be told apart.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FoundFilesNoted { get; set; }

    /// <summary>
    /// An older list of records; on loading, its entries are moved into
    /// Files and the list is dropped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FileRecord>? SimHubFiles { get; set; }

    public string? SettingsDatOriginalBackup { get; set; }

    public List<FileRecord> Files { get; set; } = new();
    public List<ParkRecord> Parked { get; set; } = new();
    public List<KeyRecord> SettingsKeys { get; set; } = new();
    public EngineRecord EngineIni { get; set; } = new();
    public List<string> Shortcuts { get; set; } = new();
    public Dictionary<string, string> ShortcutOriginals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> CreatedDirs { get; set; } = new();
    public List<string> Backups { get; set; } = new();

    /// <summary>
    /// One set of options serves Load, ToBytes and Clone, so a record reads back the same way it
    /// was written.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public sealed class FileRecord
    {
        public string Payload { get; set; }
        public string Target { get; set; }
        public string Sha256 { get; set; }
        public bool Tunable { get; set; }
        public bool ExistedBefore { get; set; }
        public string? OriginalBackup { get; set; }
        public string? OriginalSha256 { get; set; }

        /// <summary>
        /// The file's attributes before this program changed it. Null on
        /// records made before this was kept.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? OriginalAttributes { get; set; }
    }
    public sealed class ParkRecord
    {
        public string Original { get; set; }
        public string? Stored { get; set; }
        public string? Sha256 { get; set; }
    }
    public sealed class KeyRecord { public string Key { get; set; } public string? Old { get; set; } public string New { get; set; } }
    public sealed class EngineRecord { public bool ExistedBefore { get; set; } public string? OriginalBackup { get; set; } }
    public sealed class ProfileSnapshot
    {
        public bool Existed { get; set; }
        /// <summary>
        /// No record of the profile existed before this program changed it, so
        /// what is kept here was inferred rather than recorded.
        /// </summary>
        public bool Inferred { get; set; }
        /// <summary>The profile was a link rather than a folder.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool WasLink { get; set; }
        public List<ProfileEntry> Entries { get; set; } = new();
    }
    public sealed class ProfileEntry
    {
        public string Rel { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Sha256 { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Saved { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Attributes { get; set; }
    }

    /// <summary>
    /// Which licence text was agreed to, and when.
    /// </summary>
    public sealed class LicenseRecord
    {
        public string Version { get; set; }
        public string EffectiveDate { get; set; }
        public string Sha256 { get; set; }
        public string AcceptedAtUtc { get; set; }

        /// <summary>The program's own file's version at the time.</summary>
        public string ExeVersion { get; set; }
    }

    /// <summary>
    /// The forms the package's ini can take.
    /// </summary>
    public const string FormGameLink = "gamelink";
    public const string FormOwn = "own";
    public const string FormOldSrs = "srs";
    public const string FormOldOff = "off";

    /// <summary>
    /// Where the package keeps the ini for a form.
    /// </summary>
    public static string FormRel(string form) => form switch
    {
        FormGameLink => "oxrmc/UEVR_SWGR-Win64-Shipping.ini",
        FormOldSrs => Bundle.OxrmcSrsSensorRel,
        FormOldOff => Bundle.OxrmcOffRel,
        _ => Bundle.OxrmcOwnTrackerRel
    };

    /// <summary>
    /// Only the official Sim Racing Studio choice uses the game-link form. Every other choice,
    /// including none, uses the own-tracker form.
    /// </summary>
    public static string FormFor(Motion m) => m switch { Motion.SrsOfficial => FormGameLink, _ => FormOwn };

    [JsonIgnore]
    public string FormInPlace
    {
        // Without a recorded form, it follows from the motion program on record.
        get => OxrmcForm ?? (MotionChoice.OnRecord(this).GetValueOrDefault() switch
        {
            Motion.SrsOfficial => FormGameLink,
            Motion.Srs when SrsCompensation == FormOldSrs => FormOldSrs,
            Motion.Srs when SrsCompensation == FormOldOff => FormOldOff,
            _ => FormOwn
        });
    }

    /// <summary>
    /// The record for a payload, if there is one.
    /// </summary>
    public FileRecord? FileFor(string payloadRel) =>
        Files.FirstOrDefault(f => f.Payload == payloadRel);

    /// <summary>
    /// On a record that didn't note what it found, whether a target the
    /// record lists as new was in fact there before the install: it was
    /// created before the install time.
    /// </summary>
    public bool FoundByOlderRecord(IHost host, FileRecord? r)
    {
        // This only applies to older records. Files already noted as found, SimHub and bridge
        // entries, and targets that are now missing all count as new.
        if (FoundFilesNoted || r == null || r.ExistedBefore || IsSimHub(r) || IsBridge(r) || r.Target == null || !host.FileExists(r.Target)) return false;
        // A missing or unreadable install time gives false. A stamp with no zone is read as local
        // time.
        if (!DateTime.TryParse(InstalledAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime installed)) return false;
        DateTime? made = host.Created(r.Target);
        // An unknown creation time counts as new. The test is strict, so a file created at the
        // exact install instant also counts as new.
        return made is { } at && at < installed;
    }

    public static bool IsSimHub(FileRecord? r) => r?.Payload != null && r.Payload.StartsWith("simhub/", StringComparison.Ordinal);

    /// <summary>Whether an entry belongs to the bridge.</summary>
    public static bool IsBridge(FileRecord? r) => r?.Payload != null && r.Payload.StartsWith("bridge/", StringComparison.Ordinal);

    [JsonIgnore]
    public IEnumerable<FileRecord> SimHubRecords => Files.Where(IsSimHub);

    /// <summary>Whether the install put any game-link file in place or changed any setting.</summary>
    [JsonIgnore]
    public bool TouchesGameLink => Files.Any(f => f.Payload.StartsWith("gamelink/", StringComparison.Ordinal)) || SettingsKeys.Count > 0;

    /// <summary>
    /// A missing or unparsable version reads as 0.0, which is below any real version.
    /// </summary>
    public Version Version { get => Version.TryParse(BundleVersion, out var v) ? v : new Version(0, 0); }

    /// <summary>The record, or null when there isn't one yet. A file that is there but doesn't read as a record with a version and a file list throws.</summary>
    public static State? Load(IHost host, Paths p)
    {
        // No file means no install yet. A file that is there but unusable throws instead, so
        // nothing is changed on a guess.
        if (!host.FileExists(p.StateFile)) return null;
        byte[] bytes;
        try { bytes = host.ReadAllBytes(p.StateFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new StateDamagedException(p.StateFile, e.Message);
        }
        // An empty file is treated as damaged, not as missing, so it never passes for a fresh
        // install.
        if (bytes.Length == 0) throw new StateDamagedException(p.StateFile, "it is empty");
        State? s;
        try
        {
            s = JsonSerializer.Deserialize<State>(Encoding.UTF8.GetString(bytes), Opts);
        }
        catch (JsonException e)
        {
            // Only the first sentence of the parser's message goes into the user-facing text.
            throw new StateDamagedException(p.StateFile, "it is not readable: " + e.Message.Split('.')[0]);
        }
        // An explicit "Files": null in the JSON replaces the initializer, so it is checked here.
        if (s == null || string.IsNullOrEmpty(s.BundleVersion) || s.Files == null)
            throw new StateDamagedException(p.StateFile, "it is incomplete");
        // Older SimHub entries are merged into Files. Null entries and payloads already listed are
        // skipped. The list is then nulled so the next save omits it.
        if (s.SimHubFiles != null)
        {
            foreach (FileRecord f in s.SimHubFiles)
                if (f?.Payload != null && s.FileFor(f.Payload) == null) s.Files.Add(f);
            s.SimHubFiles = null;
        }
        return s;
    }

    /// <summary>The record as the bytes written to the state file.</summary>
    public byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Opts));

    /// <summary>
    /// The JSON round trip gives a deep copy. Properties marked JsonIgnore are not copied, and
    /// those shown here are computed.
    /// </summary>
    public State Clone() => JsonSerializer.Deserialize<State>(JsonSerializer.Serialize(this, Opts), Opts)!;

    public void Save(IHost host, Paths p)
    {
        // The record is written whole to a side file and only then moved over the state file. A
        // write that stops short leaves the side file, not a half-written record.
        string fresh = p.StateFile + ".evrovo-tmp";
        try
        {
            // A side file left by an earlier save is made writable before deleting, since a
            // read-only file would block the delete.
            if (host.FileExists(fresh))
            {
                host.MakeWritable(fresh);
                host.DeleteFile(fresh);
            }
            host.WriteAllBytesDurable(fresh, ToBytes());
            host.MoveFile(fresh, p.StateFile);
        }
        catch (Exception e) when (e is not GuardViolation)
        {
            try { if (host.FileExists(fresh)) host.DeleteFile(fresh); } catch (Exception x) when (x is not GuardViolation) { }
            throw;
        }
    }
}
