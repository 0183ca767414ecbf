using System.Text.Json;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// What an undo found wrong. "Missing" means the saved copy is gone.
internal sealed class UndoOutcome
{
    /// <summary>
    /// One entry per failed step, as "target (message)", in the order the steps were undone, newest
    /// first.
    /// </summary>
    public List<string> Failed = new();
    public bool SavedCopyMissing;

    /// <summary>
    /// A missing saved copy also adds an entry to Failed, so an outcome with SavedCopyMissing set
    /// is never Clean.
    /// </summary>
    public bool Clean => Failed.Count == 0;

    /// <summary>
    /// Without a missing copy, every failure is treated as one a later retry can finish, so the
    /// text asks for a restart rather than for the journal to be deleted.
    /// </summary>
    public string Advice(string backupDir, string journalFile) => SavedCopyMissing
        ? $"The saved copies of the items marked 'missing' are gone from {backupDir}. If that folder was deleted, put it back from the Recycle Bin, then start this program again. If the saved copies are gone for good, those files cannot be put back by this program: delete {journalFile} to let it go on, and it will treat what is there as its own."
        : $"Close any program that is using them, then start this program again: it finishes putting them back first. Nothing is lost: the saved copies are in {backupDir}.";
}

/// Raised when an undo step's saved copy is gone rather than unreadable.
internal sealed class SavedCopyMissingException : IOException
{
    /// <summary>
    /// Being an IOException, it is still caught by IOException handlers; the undo loops check its
    /// exact type to set SavedCopyMissing.
    /// </summary>
    public SavedCopyMissingException(string from) : base($"its saved copy {from} is missing") { }
}

/// Appends one JSON line per step and fsyncs after each append, so a crash mid-step leaves a tail the undo can use. The first line is a header. Lines that fail to parse as JSON are skipped only if nothing follows them: a torn final write is the normal crash shape, but a damaged line with good lines after it means the journal is no longer a record to undo from, and the caller is told rather than handed a truncated one.
internal sealed class TxJournal
{
    public const string FileName = "pending.jsonl";
    public readonly string FilePath;

    /// <summary>
    /// Default options match property names exactly as declared, so renaming a property of
    /// JournalHeader or UndoStep leaves that value null when an older journal is read.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new();

    private readonly IHost host;
    private readonly Log log;
    public JournalHeader Header { get; private set; }
    /// <summary>
    /// Kept in the order the steps were appended; every undo walks them from the end.
    /// </summary>
    public readonly List<UndoStep> Steps = new();

    private TxJournal(IHost host, Log log, string path) { this.host = host; this.log = log; FilePath = path; }

    public static string PathFor(Paths p) => Path.Combine(p.Install, FileName);
    public static bool Exists(IHost host, Paths p) => host.FileExists(PathFor(p));

    /// <summary>
    /// WriteAllBytesDurable replaces the whole file, so any journal already at this path is lost;
    /// the header is on disk before any step can be added.
    /// </summary>
    public static TxJournal Begin(IHost host, Paths p, Log log, JournalHeader header)
    {
        var j = new TxJournal(host, log, PathFor(p)) { Header = header };
        host.WriteAllBytesDurable(j.FilePath, Line(header));
        return j;
    }

    public static TxJournal Load(IHost host, Paths p, Log log)
    {
        var j = new TxJournal(host, log, PathFor(p));
        // Split on '\n' matches Line, which ends each record with "\n". The trailing '\r' is
        // trimmed so a journal saved with CRLF still reads, and the empty piece after the final
        // newline is skipped.
        string[] lines = System.Text.Encoding.UTF8.GetString(host.ReadAllBytes(j.FilePath)).Split('\n');
        // The last line may be torn; every other line must parse. A bad line with lines after it is refused, not skipped.
        for (int i = 0; i < lines.Length; i++)
        {
            string l = lines[i].Trim('\r', ' ');
            if (l.Length == 0) continue;
            try
            {
                // The first line that parses becomes the header, whatever its fields: JSON that
                // fits neither type still deserializes, with unknown fields ignored and missing
                // ones left null.
                if (j.Header == null) j.Header = JsonSerializer.Deserialize<JournalHeader>(l, Opts);
                else j.Steps.Add(JsonSerializer.Deserialize<UndoStep>(l, Opts));
            }
            catch (JsonException) when (!lines.Skip(i + 1).Any(x => x.Trim('\r', ' ').Length > 0))
            {
                // Reached only when every later line is blank. For example, "header, step,
                // garbage, blank" loads the two good lines, while "header, garbage, step" is
                // refused below.
                log.Write("journal: torn last line ignored");
            }
            catch (JsonException)
            {
                throw new InvalidDataException($"The undo journal {j.FilePath} is damaged at line {i + 1}.");
            }
        }
        // A file that is blank or has only a torn header still gets a header, so Rollback reads a
        // null BackupDir instead of failing on a null Header.
        j.Header ??= new JournalHeader { Job = "unknown" };
        return j;
    }

    /// <summary>
    /// Serializes by runtime type, so a value passed as object keeps all its fields. Each record is
    /// one line ending in "\n".
    /// </summary>
    private static byte[] Line(object o) => System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o, o.GetType(), Opts) + "\n");

    /// <summary>
    /// Each step is its own durable append, so the file holds every step whose append returned.
    /// </summary>
    public void Add(UndoStep s) { Steps.Add(s); host.AppendDurable(FilePath, Line(s)); }
    /// <summary>
    /// Deleting the file is what ends the job: Exists reports false from then on.
    /// </summary>
    public void Commit() => host.DeleteFile(FilePath);

    /// Undo steps from mark onward, newest first.
    public UndoOutcome UndoSince(int mark)
    {
        var o = new UndoOutcome();
        // Newest first, so a step is undone before the ones it was made on top of. A mark equal to
        // Steps.Count undoes nothing, and one failed step does not stop the rest.
        for (int i = Steps.Count - 1; i >= mark; i--)
        {
            // A GuardViolation ends the undo at once and leaves the older steps as they are; any
            // other exception only records that step.
            try { Undo.Run(host, Steps[i]); }
            catch (GuardViolation) { throw; }
            catch (Exception e) { if (e is SavedCopyMissingException) o.SavedCopyMissing = true; o.Failed.Add($"{Steps[i].Target} ({e.Message})"); log.Write($"undo step failed: {Steps[i].Kind} {Steps[i].Target}: {e.Message}"); }
        }
        // The remove-empty-dir steps already ran in the loop above, but older steps undone after
        // them may have emptied their folders since. This second pass runs only when every step
        // came back.
        if (o.Clean)
            foreach (UndoStep u in Steps.Skip(mark).Where(s => s.Kind == "remove-empty-dir").Reverse())
                try { Undo.CleanEmpty(host, u.Target); }
                catch (GuardViolation) { throw; }
                catch (Exception e) { o.Failed.Add($"{u.Target} ({e.Message})"); log.Write($"undo: could not remove the empty folder {u.Target}: {e.Message}"); }
        return o;
    }

    /// Roll everything back and delete the backup only when everything came back. A failed step leaves the backup, the journal, and the file to retry from.
    public UndoOutcome Rollback(Paths p)
    {
        var o = new UndoOutcome();
        for (int i = Steps.Count - 1; i >= 0; i--)
        {
            try { Undo.Run(host, Steps[i]); }
            catch (GuardViolation) { throw; }
            catch (Exception e) { if (e is SavedCopyMissingException) o.SavedCopyMissing = true; o.Failed.Add($"{Steps[i].Target} ({e.Message})"); log.Write($"undo step failed: {Steps[i].Kind} {Steps[i].Target}: {e.Message}"); }
        }
        // Returning here leaves the backup and the journal on disk, so the next start can run the
        // same rollback again.
        if (!o.Clean) { log.Write($"undo incomplete: {o.Failed.Count} step(s) left; backup and journal kept"); return o; }

        // Every step is already undone, so a failure from here is only logged and the outcome
        // stays clean.
        try
        {
            // The journal goes before the saved copies it names: a journal kept without them
            // could never be undone again.
            Commit();
            if (Header.BackupDir != null) host.DeleteDirTree(Header.BackupDir);
            foreach (UndoStep u in Steps.Where(s => s.Kind == "remove-empty-dir").Reverse())
                Undo.CleanEmpty(host, u.Target);
            // The folder tree this run created goes too, deepest first, as far as it is empty.
            if (Header.CreatedTop != null) Undo.CleanEmpty(host, Header.CreatedTop);
        }
        catch (GuardViolation) { throw; }
        catch (Exception e) { log.Write($"undo tidy-up: {e.Message}"); }
        return o;
    }
}

internal sealed class JournalHeader
{
    public string Job { get; set; }
    public string StartedAt { get; set; }
    public string BackupDir { get; set; }
    public string CreatedTop { get; set; }
}

internal sealed class UndoStep
{
    public string Kind { get; set; }      // restore-file | delete-file | remove-empty-dir | unpark | swap-dir | delete-tree
    public string Target { get; set; }
    /// <summary>
    /// For restore-file, the saved copy; for unpark and swap-dir, the place the original was moved
    /// aside to.
    /// </summary>
    public string From { get; set; }
    /// <summary>
    /// restore-file checks the saved copy against this when it is set; unpark compares the file now
    /// at Target with it.
    /// </summary>
    public string Sha256 { get; set; }
    /// The file attributes a restore-file puts back on the file it restores; left out of the journal when null.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? Attributes { get; set; }
}

internal static class Undo
{
    /// A path of every file this program puts somewhere whole carries this on the end until the move after it has finished.
    public const string StageSuffix = ".vrgd-stage";

    /// Hidden, system, archive and not-content-indexed.
    public const int KeptMarks = 0x2026;

    /// <summary>
    /// restore-file, unpark and swap-dir first check what is already in place, so running them
    /// again after a crash finds their work done and changes nothing.
    /// </summary>
    public static void Run(IHost host, UndoStep s)
    {
        switch (s.Kind)
        {
            case "restore-file":
                Tidy(host, s.Target);   // a leftover of this program's own write in the folder being put back, not anything to keep
                if (!host.FileExists(s.From)) throw new SavedCopyMissingException(s.From);   // the saved copy is gone, so say that rather than reporting a generic failure
                // Hashed once, and used both to check the saved copy and to test whether the
                // target already matches it.
                string h = Hash.Sha256File(host, s.From);
                if (s.Sha256 != null && h != s.Sha256) throw new IOException($"its saved copy {s.From} does not match what was saved");
                // When the target already matches, nothing is written and the attributes are not
                // set again.
                if (host.FileExists(s.Target) && Hash.Sha256File(host, s.Target) == h) break;
                PutWhole(host, s.From, s.Target, s.Attributes);
                break;

            case "delete-file":
                Tidy(host, s.Target);
                // The file being taken back out may be the read-only one this program stood in the game's folder with; clearing that first is the same preparation an ordinary delete gets, and costs nothing on a file that was never read-only.
                host.MakeWritable(s.Target);
                host.DeleteFile(s.Target);
                break;

            case "unpark":
                if (!host.FileExists(s.From)) break;   // nothing was put aside, so there is nothing to put back
                // Something may have been put where the plugin belongs in the meantime, so the parked copy is not put back over it: if the file there is the recorded one or the same as the parked copy, the parked copy is a duplicate of it.
                if (host.FileExists(s.Target))
                {
                    string there = Hash.Sha256File(host, s.Target);
                    // Either match means the parked copy adds nothing, so it is deleted rather
                    // than left beside the plugin.
                    if (there == s.Sha256 || there == Hash.Sha256File(host, s.From)) { host.DeleteFile(s.From); break; }
                    // The parked file stays at From, so the mod is not lost; the step is reported
                    // as failed.
                    throw new IOException($"another file is now at that place; the mod is kept in {s.From}");
                }
                host.MoveFile(s.From, s.Target);
                break;

            case "swap-dir":
                if (!host.DirExists(s.From)) break;   // nothing was moved aside there
                // When the move fails after this delete, From still holds the original, and a
                // retry moves it because From still exists.
                if (host.DirExists(s.Target)) host.DeleteDirTree(s.Target);   // this program's copy of the mod's folder goes first
                host.MoveDir(s.From, s.Target);
                break;

            case "delete-tree":
                host.DeleteDirTree(s.Target);
                break;

            case "remove-empty-dir":
                CleanEmpty(host, s.Target);
                break;

            default:
                throw new InvalidDataException($"unknown undo step {s.Kind}");
        }
    }

    /// The attributes of path worth putting back on a restored copy; null when they cannot be read or only the archive mark is set.
    public static int? MarksToKeep(IHost host, string path)
    {
        int? a = host.GetAttributes(path); if (a == null) return null;
        int keep = a.Value & KeptMarks;
        // Read-only is not among the kept marks. Hidden plus archive (0x22) is kept as 0x22,
        // archive alone (0x20) gives null, and none of the marks gives 0, which Mark turns into
        // Normal.
        return keep == 0x20 ? null : keep;
    }

    /// Sets the kept attributes on file, or Normal when none of them is set; null leaves the file as it is.
    private static void Mark(IHost host, string file, int? marks)
    {
        if (marks == null) return;
        // Masked again, so a value read back from the journal can only set the kept marks;
        // read-only is never set here.
        int keep = marks.Value & KeptMarks;
        host.SetAttributes(file, keep == 0 ? 0x80 : keep);   // Normal is 0x80, so clearing each kept bit leaves that rather than nothing at all
    }

    /// DeleteFile refuses on a read-only file, so clear that first; a file that is not there already needs nothing.
    private static void Clear(IHost host, string file)
    {
        if (host.FileExists(file)) { host.MakeWritable(file); host.DeleteFile(file); }
    }

    /// Put a copy of from at target whole: it is written under a stage name beside from and renamed into place; when the rename cannot be done on one volume, it is written beside target and moved instead. `marks` are set on the copy before it takes the target's name.
    public static void PutWhole(IHost host, string from, string target, int? marks = null)
    {
        Tidy(host, target);                             // a leftover of an earlier attempt goes first
        byte[] data = host.ReadAllBytes(from);
        // The stage sits beside from, so the rename works only when from and target share a
        // volume; otherwise RenameOnSameVolume returns false.
        string work = from + StageSuffix;
        Clear(host, work);                              // so is one left there
        // The stage copy is on disk, with its marks set, before it takes the target's name, so the
        // target is never left holding part of a copy.
        host.WriteAllBytesDurable(work, data);
        Mark(host, work, marks);
        host.MakeWritable(target);                      // a read-only target cannot be replaced by the move
        // When the rename throws, the stage copy is removed as far as possible; an error from that
        // removal is dropped, so the rename's own error is the one rethrown.
        bool moved; try { moved = host.RenameOnSameVolume(work, target); }
        catch (Exception e) when (e is not GuardViolation) { try { Clear(host, work); } catch (Exception d) when (d is not GuardViolation) { } throw; }
        if (moved) return;
        Clear(host, work);                              // across volumes the stage copy is not used; the file is written beside the target instead
        // This is the name Tidy removes, so a copy left here by a crash is cleared by the next
        // write or undo for this target.
        string tmp = target + ".vrgd-tmp";
        host.WriteAllBytesDurable(tmp, data);
        Mark(host, tmp, marks);
        try { host.MoveFile(tmp, target); }
        catch (Exception e) when (e is not GuardViolation) { try { Tidy(host, target); } catch (Exception d) when (d is not GuardViolation) { } throw; }
    }

    /// Remove what an earlier attempt left of writing a file at target: its .vrgd-tmp copy.
    internal static void Tidy(IHost host, string target)
    {
        string l = target + ".vrgd-tmp";
        if (host.FileExists(l)) { host.MakeWritable(l); host.DeleteFile(l); }
    }

    /// Remove a folder and the folders under it, as far as nothing is left inside them.
    public static void CleanEmpty(IHost host, string dir)
    {
        if (!host.DirExists(dir)) return;
        // Children go first, so a folder holding only empty folders is empty by the time its own
        // delete runs. For example, empty a\b\c removes c, then b, then a.
        foreach (string child in host.ListDirs(dir, "*"))
            CleanEmpty(host, child);
        host.DeleteDirIfEmpty(dir);
    }
}
