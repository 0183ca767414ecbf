/*
 * Describes the files shipped with the program, taken either from resources inside the assembly or
 * from a directory holding bundle.json, payload.lock and a payload folder. Both sources parse
 * payload.lock into a relative name, SHA-256 and size for each file, and attach a loader that
 * reads the bytes only when asked, so building a Payload reads no file contents. Verify then
 * reloads every file and compares its length and hash, Get looks one file up by name, and
 * Installable leaves out the files that TargetFor gives no destination.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

sealed class PayloadFile
{
    public string Rel, Sha256; public long Size;
    /// <summary>
    /// Set by Embedded or FromDir; Bytes calls it on every use, so each call reads the data afresh.
    /// </summary>
    internal Func<byte[]> Load;
    public byte[] Bytes() => Load();
}

sealed class Payload
{
    public Version Version { get; private set; }
    readonly List<PayloadFile> files = new();
    public IReadOnlyList<PayloadFile> Files => files;
    public string Source { get; private set; }

    public static Version ExeVersion
    {
        get
        {
            var v = typeof(Payload).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    // --- the embedded bundle ---

    public static Payload Embedded()
    {
        var asm = typeof(Payload).Assembly;
        var p = new Payload { Version = ExeVersion, Source = "embedded" };
        var lockBytes = ReadResource(asm, "payload.lock")
            ?? throw new InvalidDataException("This file is damaged (no payload.lock inside).");

        // Resources under payload/, keyed by their path relative to it.
        var embedded = asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("payload/", StringComparison.Ordinal))
            .ToDictionary(
                n => n["payload/".Length..].Replace('\\', '/'),
                n => n,
                StringComparer.Ordinal);

        // Resource names have their backslashes turned into slashes so they match the lock's
        // names; a lock entry without a matching resource aborts loading, and resources the lock
        // does not list are ignored.
        foreach (var (rel, sha, size) in ParseLock(Encoding.ASCII.GetString(lockBytes)))
        {
            if (!embedded.TryGetValue(rel, out var res))
                throw new InvalidDataException("This file is damaged (" + rel + " is missing inside).");
            p.files.Add(new PayloadFile { Rel = rel, Sha256 = sha, Size = size, Load = () => ReadResource(asm, res) });
        }
        return p;
    }

    // --- the same payload read from a directory ---

    public static Payload FromDir(IHost host, string dir)
    {
        var p = new Payload { Source = dir };
        var bundle = JsonNode.Parse(Encoding.UTF8.GetString(host.ReadAllBytes(Path.Combine(dir, "bundle.json"))))!;
        // Here the version comes from bundle.json rather than from the assembly, and a missing or
        // malformed value throws.
        p.Version = Version.Parse(bundle["version"]!.GetValue<string>());
        foreach (var (rel, sha, size) in ParseLock(Encoding.ASCII.GetString(host.ReadAllBytes(Path.Combine(dir, "payload.lock")))))
        {
            // Nothing is checked on disk at this point; each file is read only when Bytes runs.
            var full = Path.Combine(dir, "payload", rel.Replace('/', '\\'));
            p.files.Add(new PayloadFile { Rel = rel, Sha256 = sha, Size = size, Load = () => host.ReadAllBytes(full) });
        }
        return p;
    }

    static IEnumerable<(string, string, long)> ParseLock(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim('\r', ' ');
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Fields are separated by two spaces and split into at most three parts, so the name,
            // which comes last, keeps any further double spaces. A line of hex, two spaces, 1024,
            // two spaces, docs/a.txt yields (docs/a.txt, lowercased hex, 1024).
            var f = line.Split("  ", 3);
            if (f.Length != 3) throw new InvalidDataException("payload.lock line not understood: " + line);
            // Lowercasing matches the lowercase digests from Hash.Sha256, so Verify can compare
            // with ==; a non-numeric size throws.
            yield return (f[2], f[0].ToLowerInvariant(), long.Parse(f[1]));
        }
    }

    static byte[] ReadResource(Assembly asm, string name)
    {
        using var s = asm.GetManifestResourceStream(name);
        // Null marks an absent resource: Embedded turns it into an error for payload.lock, and
        // Verify counts it as a bad file.
        if (s is null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Returns the relative names of files whose bytes are null, differ from the locked size, or
    /// hash to a different digest; an empty list means every file matched. Each file is read in
    /// full.
    /// </summary>
    public List<string> Verify()
    {
        var bad = new List<string>();
        foreach (var f in files)
        {
            var b = f.Bytes();
            if (b is null || b.Length != f.Size || Hash.Sha256(b) != f.Sha256) bad.Add(f.Rel);
        }
        return bad;
    }

    /// <summary>
    /// Matches the relative name exactly and returns null when the lock has no such entry.
    /// </summary>
    public PayloadFile Get(string rel) => files.FirstOrDefault(f => f.Rel == rel);

    // Files a user may tune after install.
    public static bool IsTunable(string rel) => rel is "gamelink/Gameplugins/galactic-racer-tuning.cfg"
                                                    or "uevr-profile/plugins/x52.cfg"
                                                    or "uevr-profile/data/swgr-cockpit-options.json"
                                                    or "oxrmc/UEVR_SWGR-Win64-Shipping.ini"
                                                    or "uevr-profile/config.txt"
                                                    or Bundle.BridgeTuningRel
                                                    || rel.StartsWith("gamelink/Profiles/", StringComparison.Ordinal);

    // Everything but engine/ and simhub/ files and the three OXRMC forms.
    public IEnumerable<PayloadFile> Installable => files.Where(f =>
        !f.Rel.StartsWith("engine/",  StringComparison.Ordinal) && !f.Rel.StartsWith("simhub/", StringComparison.Ordinal) &&
        !Paths.IsOxrmcForm(f.Rel));
}
