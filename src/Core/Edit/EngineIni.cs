using System.Text;

namespace GalacticRacerVR.Core.Edit;

/// <summary>A file that cannot be read as an ini, so nothing in it is changed.</summary>
internal sealed class EngineIniTextException(string message) : Exception(message);

/// <summary>
/// The package's graphics lines (engine/engine-fix.ini) in the game's Engine.ini: set in it by
/// Play, taken out again by the uninstall. Every other line, and the file's line endings and
/// text encoding, stay as they are.
/// </summary>
internal static class EngineIni
{
    /// <summary>The game's file with each section's keys of <paramref name="lines"/> set in it.</summary>
    public static byte[] Merge(byte[]? original, byte[] lines)
    {
        var file = Read(original ?? Array.Empty<byte>());
        var text = file.Lines;
        foreach (var (section, keys) in Sections(Read(lines).Lines))
        {
            int head = text.FindIndex(l => IsSection(l, section));
            if (head < 0)
            {
                // A new section goes at the end, after a blank line.
                if (text.Count > 0 && text[^1].Trim().Length > 0) text.Add("");
                text.Add("[" + section + "]");
                text.AddRange(keys.Select(k => k.Line));
                continue;
            }
            foreach (var k in keys)
            {
                int end = SectionEnd(text, head);
                int at = Enumerable.Range(head + 1, end - head - 1).FirstOrDefault(i => KeyOf(text[i]) is { } n && n.Equals(k.Key, StringComparison.OrdinalIgnoreCase));
                if (at > 0) { text[at] = k.Line; continue; }
                // After the section's last key, before the blank lines that end it.
                int after = end;
                while (after > head + 1 && text[after - 1].Trim().Length == 0) after--;
                text.Insert(after, k.Line);
            }
        }
        return file.Bytes(text);
    }

    /// <summary>
    /// The file with the package's lines taken out again: null when none of them is there, empty
    /// when nothing else is left.
    /// </summary>
    public static byte[]? Remove(byte[] now, byte[] lines)
    {
        var file = Read(now);
        var text = file.Lines;
        bool any = false;
        foreach (var (section, keys) in Sections(Read(lines).Lines))
        {
            int head = text.FindIndex(l => IsSection(l, section));
            if (head < 0) continue;
            foreach (var k in keys)
            {
                int end = SectionEnd(text, head);
                int at = Enumerable.Range(head + 1, end - head - 1).FirstOrDefault(i => text[i].Trim().Equals(k.Line.Trim(), StringComparison.OrdinalIgnoreCase));
                if (at > 0) { text.RemoveAt(at); any = true; }
            }
            // A section left with no keys was the package's own: its header goes too, and at the
            // end of the file so does the blank line Merge put before it.
            int last = SectionEnd(text, head);
            if (Enumerable.Range(head + 1, last - head - 1).All(i => text[i].Trim().Length == 0))
            {
                text.RemoveRange(head, last - head);
                if (head > 0 && head == text.Count && text[head - 1].Trim().Length == 0) text.RemoveAt(head - 1);
            }
        }
        if (!any) return null;
        return text.All(l => l.Trim().Length == 0) ? Array.Empty<byte>() : file.Bytes(text);
    }

    /// <summary>Whether the file names any key of the package's lines, read as loosely as it can be.</summary>
    public static bool MentionsAnyKey(byte[] bytes, byte[]? lines)
    {
        if (lines == null) return false;
        var keys = Sections(Read(lines).Lines).SelectMany(s => s.Keys).Select(k => k.Key).ToList();
        return IniRead.Text(bytes).Split('\n').Select(KeyOf).Any(n => n != null && keys.Contains(n, StringComparer.OrdinalIgnoreCase));
    }

    // ---------------------------------------------------------------- reading and writing

    private sealed class Text
    {
        public List<string> Lines = new();
        public byte[] Preamble = Array.Empty<byte>();
        public Encoding Encoding = new UTF8Encoding(false);
        public string Eol = "\r\n";
        public bool EndsWithEol = true;

        public byte[] Bytes(List<string> lines)
        {
            var s = string.Join(Eol, lines) + (lines.Count > 0 && EndsWithEol ? Eol : "");
            return Preamble.Concat(Encoding.GetBytes(s)).ToArray();
        }
    }

    private static Text Read(byte[] b)
    {
        var t = new Text();
        int skip = 0;
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { t.Encoding = new UnicodeEncoding(false, false, true); skip = 2; }
        else if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { t.Encoding = new UTF8Encoding(false, true); skip = 3; }
        else t.Encoding = new UTF8Encoding(false, true);
        t.Preamble = b.Take(skip).ToArray();
        string s;
        try { s = t.Encoding.GetString(b, skip, b.Length - skip); }
        catch (DecoderFallbackException) { throw new EngineIniTextException("it is not text"); }
        if (s.IndexOf('\0') >= 0) throw new EngineIniTextException("it is not text");
        if (s.Length == 0) return t;
        t.Eol = s.Contains("\r\n") || !s.Contains("\n") ? "\r\n" : "\n";
        t.EndsWithEol = s.EndsWith("\n", StringComparison.Ordinal);
        if (t.EndsWithEol) s = s.Substring(0, s.Length - (s.EndsWith("\r\n", StringComparison.Ordinal) ? 2 : 1));
        t.Lines = s.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        for (int i = 0; i < t.Lines.Count; i++)
        {
            var l = t.Lines[i].Trim();
            if (l.Length == 0 || l[0] == ';' || l[0] == '#' || IsSection(l, null) || KeyOf(l) != null) continue;
            throw new EngineIniTextException($"line {i + 1} is not an ini line");
        }
        return t;
    }

    /// <summary>Each section of the package's lines with its key lines, in file order.</summary>
    private static List<(string Section, List<(string Key, string Line)> Keys)> Sections(List<string> lines)
    {
        var list = new List<(string Section, List<(string Key, string Line)> Keys)>();
        foreach (var raw in lines)
        {
            var l = raw.Trim();
            if (IsSection(l, null)) list.Add((l.Substring(1, l.Length - 2).Trim(), new()));
            else if (KeyOf(l) is { } key && list.Count > 0) list[^1].Keys.Add((key, l));
        }
        return list;
    }

    /// <summary>A section header; with a name, that section's (ignoring case).</summary>
    private static bool IsSection(string line, string? name)
    {
        var l = line.Trim();
        return l.Length >= 2 && l[0] == '[' && l[^1] == ']'
               && (name == null || l.Substring(1, l.Length - 2).Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static string? KeyOf(string line)
    {
        var l = line.Trim();
        int eq = l.IndexOf('=');
        return eq > 0 && l[0] != ';' && l[0] != '#' && l[0] != '[' ? l.Substring(0, eq).Trim() : null;
    }

    /// <summary>The index of the next section header after head, or the end.</summary>
    private static int SectionEnd(List<string> text, int head)
    {
        int i = head + 1;
        while (i < text.Count && !IsSection(text[i], null)) i++;
        return i;
    }
}
