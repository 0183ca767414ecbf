using System.Text;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// SimHub finds this plugin's definition through link files in its registrations folder: a .simlink file named by the plugin's identifier, holding the definition's full path.
internal static class SimHubLink
{
    /// The bytes a link file to this definition contains: the full path of the file, on one line. No byte order mark.
    public static byte[] For(string defPath) =>
        new UTF8Encoding(false).GetBytes(Path.GetFullPath(defPath) + "\r\n");

    /// The path on the link's first non-empty line, resolved against the registrations folder; null when there is none or it is not a valid path.
    public static string PointsAt(byte[] link, string registrationsDir)
    {
        if (link == null) return null;
        // IniRead.Text drops a byte order mark the link may have been saved with, and the trim
        // below drops a trailing '\r'.
        foreach (string l in IniRead.Text(link).Split('\n'))
        {
            string v = l.Trim();
            if (v.Length == 0) continue;
            // Quotes are stripped after the trim. Only the first non-empty line counts: a bad path
            // there gives null without reading further lines.
            v = v.Trim('"');
            try { return Path.IsPathRooted(v) ? Path.GetFullPath(v) : Path.GetFullPath(Path.Combine(registrationsDir, v)); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        }
        return null;
    }

    /// Every .simlink file in a folder whose name is the plugin's identifier, sorted ignoring case.
    public static List<string> EntriesFor(IHost host, string registrationsDir)
    {
        var id = Guid.Parse(Bundle.SimHubGameId);
        // Names are matched by parsing them as Guids, so differences in case or in the Guid's
        // written form still match. Only this folder is searched, not its subfolders.
        return host.ListFiles(registrationsDir, "*.simlink", false)
            .Where(p => Guid.TryParse(Path.GetFileNameWithoutExtension(p), out Guid g) && g == id)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// Whether SimHub is pointed at this plugin: true when the last link points at an existing definition or a definition under ExternalSims names the plugin; false when neither; null when the files could not be read.
    public static bool? Listed(IHost host, Paths paths)
    {
        // IO and access errors give null; any other exception propagates to the caller.
        try
        {
            if (host.DirExists(paths.SimHubRegistrations))
            {
                List<string> entries = EntriesFor(host, paths.SimHubRegistrations);
                if (entries.Count > 0)
                {
                    // Only the last link in sorted order is read; an earlier link to an existing
                    // definition does not count.
                    string d = PointsAt(host.ReadAllBytes(entries[^1]), paths.SimHubRegistrations);
                    if (d != null && host.FileExists(d)) return true;
                }
            }
            string ext = Path.Combine(paths.SimHubData, "ExternalSims", "Definitions");
            // Searched recursively; the identifier may appear anywhere in a definition's text, in
            // any case.
            foreach (string f in host.ListFiles(ext, "*.simdef", true))
                if (IniRead.Text(host.ReadAllBytes(f)).IndexOf(Bundle.SimHubGameId, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
