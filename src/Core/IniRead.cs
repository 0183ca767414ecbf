using System.Text;

namespace GalacticRacerVR.Core;

internal static class IniRead
{
    /// The text of a file by its byte order mark: UTF-16 LE, UTF-8 with a mark, or UTF-8 without one.
    public static string Text(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        return Encoding.UTF8.GetString(b);
    }

    /// The value of key in section, the section matched ignoring case and the key exactly; null when it is not there.
    public static string Get(string text, string section, string key)
    {
        string current = "";
        foreach (string raw in text.Split('\n'))
        {
            string l = raw.Trim('\r', ' ', '\t');
            if (l.Length == 0 || l[0] == ';' || l[0] == '#') continue;
            // The section name is trimmed. A line that starts with [ but does not end with ] is
            // read as a key line.
            if (l[0] == '[' && l.EndsWith("]")) { current = l.Substring(1, l.Length - 2).Trim(); continue; }
            int eq = l.IndexOf('=');
            // eq > 0 skips lines that begin with '='. Keys before any section header fall under
            // the section "". The first match wins.
            if (eq > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase) && l.Substring(0, eq).Trim().Equals(key, StringComparison.Ordinal))
                return l.Substring(eq + 1).Trim();
        }
        return null;
    }
}
