/*
 * Turns command-line switches into an Options object and fetches pinned files into a download
 * cache. Parse walks the arguments once, stops at the first bad switch and returns null with an
 * error text, then checks how the switches combine. Downloader takes a DownloadItem and serves a
 * cached copy only if it still matches. Otherwise it streams to a .part file, hashes as it writes
 * and moves the file into place only after the size and digests agree. Adopt puts a file the
 * player supplies through the same test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

internal sealed class RunResult(int code, string message)
{
    public int Code = code;
    public string Message = message;
}

/// <summary>
/// Carries a numeric code alongside the message and optional inner exception, so the code travels
/// with the failure.
/// </summary>
internal sealed class ApplyError : Exception
{
    public int Code;
    public ApplyError(int code, string message, Exception? inner = null) : base(message, inner) { Code = code; }
}

internal sealed class Options
{
    public string? Root;
    public string? NetDir;
    public string? LogFile;
    public string? PayloadDir;
    public string? UevrZip;
    public string? OxrmcInstaller;
    public string? SnapshotDir;
    public string? GameLinkTicks = "default";        // default | none | all, for tests and snapshots only
    public string? Motion = "auto";               // auto | gamelink | simhub | srs, for tests only
    public bool DryRun;
    public bool Yes;
    public bool Install;
    public bool Play;
    public bool Repair;
    public bool Uninstall;
    public bool Recover;
    public bool ResetTuned;
    public bool SnapshotScreens;
    public string? Select;
    public string? Ports;
    public bool IgnoreVdWarnings = true;
    /// <summary>
    /// &amp;&amp; binds tighter than ||. So this is true whenever DryRun is set, and otherwise only
    /// when Root is set together with Yes; Root set without Yes or DryRun gives false.
    /// </summary>
    public bool Headless => Root != null && (Yes || DryRun) || DryRun;

    /// <summary>
    /// Returns the filled options with error set to null, or null with error describing the first
    /// problem; the defaults above stay for any switch that is not given.
    /// </summary>
    public static Options? Parse(string[] args, out string? error)
    {
        error = null;
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            // Next reads the value after the current switch and advances the loop index, so that
            // value is not parsed again as a switch. When the switch is the last argument it
            // throws ArgumentException, which is caught below; "--root" on its own gives "--root
            // needs a value".
            string a = args[i]; string? Next()
            {
                if (i + 1 >= args.Length) throw new ArgumentException(a + " needs a value");
                return args[++i];
            }
            try
            {
                // Only the switch itself is lowercased here, so values such as paths keep their
                // case. The values of --gamelink-settings, --motion and --select are lowercased
                // before the checks below compare them.
                switch (a.ToLowerInvariant())
                {
                    case "--install": o.Install = true; break;
                    case "--play": o.Play = true; break;
                    case "--repair": o.Repair = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--recover": o.Recover = true; break;
                    case "--reset-tuned": o.ResetTuned = true; break;
                    case "--dry-run": o.DryRun = true; break;
                    case "--yes": o.Yes = true; break;
                    case "--root": o.Root = Next(); break;
                    case "--net-dir": o.NetDir = Next(); break;
                    case "--log": o.LogFile = Next(); break;
                    case "--payload-dir": o.PayloadDir = Next(); break;
                    case "--uevr-zip": o.UevrZip = Next(); break;
                    case "--oxrmc-installer": o.OxrmcInstaller = Next(); break;
                    case "--gamelink-settings": o.GameLinkTicks = Next()!.ToLowerInvariant(); break;
                    case "--motion": o.Motion = Next()!.ToLowerInvariant(); break;
                    case "--select": o.Select = Next()!.ToLowerInvariant(); break;
                    case "--ports": o.Ports = Next(); break;
                    case "--vd-warnings": o.IgnoreVdWarnings = false; break;  // the default ignores
                    case "--snapshot": o.SnapshotDir = Next(); break;
                    case "--snapshot-screens": o.SnapshotScreens = true; break;
                    default: error = "Unknown option: " + a; return null;
                }
            }
            catch (ArgumentException ex) { error = ex.Message; return null; }
        }
        // Counts the mode switches, one each; --install with --play sums to 2 and is refused,
        // while giving none of them passes this check.
        if ((o.Install ? 1 : 0) + (o.Play ? 1 : 0) + (o.Repair ? 1 : 0) + (o.Uninstall ? 1 : 0) + (o.Recover ? 1 : 0) + (o.Select != null ? 1 : 0) + (o.Ports != null ? 1 : 0) > 1)
        { error = "Choose one of --install, --play, --repair, --uninstall, --recover, --select, --ports."; return null; }
        // Each of these needs --root, while --log, --uevr-zip, --oxrmc-installer, --motion and
        // --gamelink-settings are not in this list and work without it.
        if (o.Root == null && (o.Yes || o.NetDir != null || o.PayloadDir != null || o.SnapshotDir != null || o.SnapshotScreens || o.Ports != null))
        { error = "--yes, --net-dir, --payload-dir, --snapshot and --ports are test switches and need --root."; return null; }
        if (o.SnapshotScreens && o.SnapshotDir == null)
        { error = "--snapshot-screens needs --snapshot <folder>."; return null; }
        if (o.GameLinkTicks != "default" && o.GameLinkTicks != "none" && o.GameLinkTicks != "all")
        { error = "--gamelink-settings must be default, none or all."; return null; }
        // GetValueOrDefault turns a null result from MotionChoice.Parse into None. So both an
        // unknown name and one that parses to None are refused, while "auto" skips the check.
        if (o.Motion != "auto" && MotionChoice.Parse(o.Motion).GetValueOrDefault(GalacticRacerVR.Core.Motion.None) == GalacticRacerVR.Core.Motion.None)
        { error = "--motion must be auto, gamelink, simhub or srs."; return null; }
        if (o.Select != null && MotionChoice.Parse(o.Select).GetValueOrDefault(GalacticRacerVR.Core.Motion.None) == GalacticRacerVR.Core.Motion.None)
        { error = "--select must be gamelink, simhub or srs."; return null; }
        return o;
    }
}

internal sealed class DownloadItem
{
    public string Name = null!;
    public string Url = null!;
    public string FileName = null!;
    public string Sha256 = null!;
    public string? Sha512;    // installers only: the vendor's EXE checksum is SHA-512
    public long Size;
}

internal sealed class HashMismatchException(string what) : Exception("The " + what +
    " file we downloaded is not the one we tested; it may have been changed or replaced. " +
    "Nothing was installed. Please look for a newer version of this package.");

internal sealed class DownloadFailedException(string what, string why) : Exception(
    "Could not download " + what + ". " + why +
    " Check your internet connection and try again, or choose a file you already have.");

internal sealed class Downloader(IHost host, Paths paths, Log log)
{
    public string CachePath(DownloadItem item) => Path.Combine(paths.Downloads, item.FileName);

    /// <summary>
    /// The checks run in order and stop at the first failure: existence, exact size, SHA-256, then
    /// SHA-512 only when one is pinned. A wrong size therefore avoids hashing the file at all.
    /// </summary>
    public bool Matches(DownloadItem item, string path)
        => host.FileExists(path) && host.FileSize(path) == item.Size
           && Hash.Sha256File(host, path) == item.Sha256
           && (item.Sha512 == null || Hash.Sha512File(host, path) == item.Sha512);

    /// <summary>
    /// A cached file that fails Matches is deleted, so the next Fetch downloads it again instead of
    /// reusing it.
    /// </summary>
    public bool Cached(DownloadItem item)
    {
        string p = CachePath(item);
        if (!host.FileExists(p)) return false;
        if (Matches(item, p)) return true;
        log.Write("cache: " + item.FileName + " does not match its pin; removed");
        host.DeleteFile(p);
        return false;
    }

    public string Fetch(DownloadItem item, IUi? ui)
    {
        if (Cached(item)) { log.Write("download: " + item.Name + " already in the cache, checked"); return CachePath(item); }
        // Data goes to the .part file first, so the final name only ever holds a file that passed
        // every check.
        string final = CachePath(item), part = final + ".part";
        log.Write("download: " + item.Name + " from " + item.Url);
        ui?.Status("Downloading " + item.Name + "...");
        Stream body;
        long total;
        try { body = host.OpenDownload(item.Url, out total); }
        catch (OfflineException ex) { throw new DownloadFailedException(item.Name, ex.Message); }
        catch (NotFoundException)
        {
            // a missing file is never a reason to install something else in its place
            throw new HashMismatchException(item.Name);
        }

        bool ok = false;
        try
        {
            using (body)
            using (var output = host.CreateFile(part))
            using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                       System.Security.Cryptography.HashAlgorithmName.SHA256))
            using (var sha512 = System.Security.Cryptography.IncrementalHash.CreateHash(
                       System.Security.Cryptography.HashAlgorithmName.SHA512))
            {
                // Reads in 64 KiB chunks and feeds each chunk to the file and to both hash
                // objects.
                byte[] buf = new byte[65536];
                long got = 0;
                int n;
                while ((n = body.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked once per chunk; the exception leaves ok false, so the finally block
                    // deletes the partial file.
                    if (ui?.Cancelled == true) throw new DownloadFailedException(item.Name, "It was cancelled.");
                    got += n;
                    // The chunk that pushes the count past Size is not written, and the loop ends.
                    // With Size 100 and two 64-byte chunks, got reaches 128 and only 64 bytes are
                    // written; the check below then refuses the file because got is not 100.
                    if (got > item.Size) break;          // more than it should be; weigh it later
                    output.Write(buf, 0, n);
                    sha.AppendData(buf, 0, n);
                    sha512.AppendData(buf, 0, n);
                    // Computes an integer percentage and is skipped when Size is zero, which
                    // avoids dividing by zero; 5,401,280 of 10,802,561 bytes gives 49.
                    if (item.Size > 0) ui?.Progress((int)((got * 100) / item.Size));
                }
                string digest = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                string digest512 = Convert.ToHexString(sha512.GetHashAndReset()).ToLowerInvariant();
                output.Dispose();
                if (got != item.Size || digest != item.Sha256 || (item.Sha512 != null && digest512 != item.Sha512))
                {
                    log.Write("download: " + item.Name + " REFUSED: " + got + " bytes, sha256 " + digest
                              + (item.Sha512 != null ? ", sha512 " + digest512 : "")
                              + " (pinned " + item.Size + " bytes, " + item.Sha256
                              + (item.Sha512 != null ? ", " + item.Sha512 : "") + ")");
                    throw new HashMismatchException(item.Name);
                }
            }
            // Set only after every check has passed. Otherwise the finally block deletes the part
            // file and ignores a failed delete, except GuardViolation, so the first exception is
            // the one that surfaces.
            ok = true;
        }
        catch (IOException ex) { throw new DownloadFailedException(item.Name, "The download stopped (" + ex.Message + ")."); }
        finally { if (!ok) try { host.DeleteFile(part); } catch (Exception dl) when (dl is not GuardViolation) { } }
        // Reached only after all checks have passed and the streams are closed, since any
        // exception above skips it.
        host.MoveFile(part, final);
        log.Write("download: " + item.Name + " OK, sha256 " + item.Sha256);
        return final;
    }

    /// <summary>
    /// The player points at a copy they downloaded themselves: accepted only if it
    /// hashes to the TESTED copy; otherwise refused, never installed (a changed file
    /// could be anything).
    /// </summary>
    public string Adopt(DownloadItem item, string chosen)
    {
        // Uses the same Matches test as the cache, so a chosen file must have the exact size and
        // digests. On success it is copied over any cached copy, and the cache path is returned
        // rather than the chosen path.
        if (!Matches(item, chosen))
        {
            log.Write("chosen file for " + item.Name + " REFUSED (does not match the tested copy): " + chosen);
            throw new HashMismatchException(item.Name);
        }
        host.CopyFile(chosen, CachePath(item), overwrite: true);
        log.Write("chosen file for " + item.Name + " accepted: " + chosen);
        return CachePath(item);
    }
}
