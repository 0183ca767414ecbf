using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// <summary>
/// One way of walking a profile tree, used everywhere it is walked: the files
/// on a level, then each folder with that same shape. The walk does not go
/// into a folder that is a link.
/// </summary>
internal static class ProfileTree
{
    /// <summary>
    /// Every entry, paired with whether it's a folder. Files on a level come
    /// before the folders beneath them.
    /// </summary>
    public static IEnumerable<(string Path, bool IsDir)> Walk(IHost host, string root)
    {
        // The stack holds folders still to list. Each folder's files come out before anything from
        // the folders beneath it.
        var dirs = new Stack<string>();
        dirs.Push(root);
        while (dirs.Count > 0)
        {
            string d = dirs.Pop();
            foreach (string f in host.ListFiles(d, "*", recursive: false)
                                     .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                yield return (f, false);
            // Folders are pushed in descending order so the stack pops them in ascending order.
            // Children of "b" and "a" are therefore walked "a" first.
            foreach (string sub in host.ListDirs(d, "*")
                                       .OrderByDescending(x => x,
                                                          StringComparer.OrdinalIgnoreCase))
            {
                yield return (sub, true);
                // A linked folder is still reported as an entry, but it is never pushed, so
                // nothing behind the link is listed.
                if (!host.IsLink(sub))
                    dirs.Push(sub);
            }
        }
    }

    /// <summary>The path relative to the root, ending in a backslash for a folder.</summary>
    public static string Rel(string root, string path, bool directory)
    {
        // The trailing backslash makes the match stop at a folder boundary. With root "C:\p", the
        // path "C:\p2\x" does not match and "C:\p\x" gives "x".
        string rootN = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string pathN = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        string rel = pathN.StartsWith(rootN, StringComparison.OrdinalIgnoreCase)
            ? pathN.Substring(rootN.Length)
            : Path.GetFileName(pathN);
        return directory ? rel + "\\" : rel;
    }
}
