/*
 * Turns KeyValues text into a tree of Nodes whose keys match ignoring case, each value either a
 * string or a nested Node. Parse starts ParseInto at the top level with one shared index;
 * ParseInto takes tokens from Token in key-then-value pairs and recurses at each opening brace. A
 * repeated key keeps only its last value. Broken structure raises FormatException instead of
 * returning a partial tree.
 */
using System.Text;

namespace GalacticRacerVR.Core;

/// Reader for Valve's KeyValues text format.
internal static class Vdf
{
    public sealed class Node : Dictionary<string, object>
    {
        public Node() : base(StringComparer.OrdinalIgnoreCase) { }

        /// <summary>
        /// Null both when the key is absent and when it holds a child Node; Child mirrors this for
        /// the opposite case.
        /// </summary>
        public string Str(string k) => TryGetValue(k, out object v) ? v as string : null;

        public Node Child(string k) => TryGetValue(k, out object v) ? v as Node : null;
    }

    public static Node Parse(string text)
    {
        int i = 0;
        var root = new Node();
        ParseInto(text, ref i, root, true);
        return root;
    }

    /// <summary>
    /// The top flag decides which ending is allowed: end of text only at the top, a closing brace
    /// only inside a child.
    /// </summary>
    private static void ParseInto(string t, ref int i, Node node, bool top)
    {
        while (true)
        {
            string key = Token(t, ref i, out bool keyBrace);
            if (key == null)
            {
                if (!top) throw new FormatException("unexpected end");
                return;
            }
            if (keyBrace && key == "}")
            {
                if (top) throw new FormatException("unexpected }");
                return;
            }
            // The brace flag is set only for bare braces, so a quoted "{" or "}" arrives as an
            // ordinary key.
            if (keyBrace) throw new FormatException("unexpected {");

            string value = Token(t, ref i, out bool valueBrace);
            if (value == null) throw new FormatException("missing value for " + key);
            if (valueBrace && value == "{")
            {
                var child = new Node();
                ParseInto(t, ref i, child, false);
                node[key] = child;
            }
            else if (valueBrace) throw new FormatException("unexpected }");
            else node[key] = value;
        }
    }

    /// The next token: a brace (with brace set), a quoted string with \t and \n unescaped, or a bare word; null at the end of the text. Line comments starting with // are skipped.
    private static string Token(string t, ref int i, out bool brace)
    {
        brace = false;
        while (i < t.Length)
        {
            char ch = t[i];
            if (char.IsWhiteSpace(ch)) { i++; continue; }
            if (ch == '/' && i + 1 < t.Length && t[i + 1] == '/')
            {
                while (i < t.Length && t[i] != '\n') i++;
                continue;
            }
            if (ch == '{' || ch == '}') { i++; brace = true; return ch.ToString(); }
            if (ch == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < t.Length && t[i] != '"')
                {
                    // Any other escaped character stands for itself, so \" gives a quote and \\ a
                    // backslash.
                    if (t[i] == '\\' && i + 1 < t.Length)
                    {
                        char e = t[i + 1];
                        sb.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e);
                        i += 2;
                    }
                    else sb.Append(t[i++]);
                }
                i++;
                return sb.ToString();
            }
            // A bare word ends at whitespace, a brace or a quote, so a{ reads as a, then {.
            int start = i;
            while (i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] != '{' && t[i] != '}' && t[i] != '"') i++;
            return t.Substring(start, i - start);
        }
        return null;
    }
}
