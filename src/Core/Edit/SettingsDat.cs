using System.Text;
using System.Text.Json;

namespace GalacticRacerVR.Core.Edit;

/// <summary>
/// GameLink's settings file (settings.dat), which is JSON. A dotted key ("MotionComp.MMFType")
/// names a value inside a nested object. Changes are made in the text itself, so every byte
/// outside the values that change stays as it was.
/// </summary>
internal sealed class SettingsDat
{
    private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };
    private readonly bool bom;
    private readonly string text = "";

    public string? WhyNotUsable { get; }
    public bool Usable => WhyNotUsable == null;

    public SettingsDat(byte[] bytes)
    {
        bom = bytes.Length >= 3 && bytes[0] == Bom[0] && bytes[1] == Bom[1] && bytes[2] == Bom[2];
        try { text = new UTF8Encoding(false, true).GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0)); }
        catch (DecoderFallbackException) { WhyNotUsable = "it is not text"; return; }
        WhyNotUsable = Unreadable(text) ?? (Scan(text) == null ? "it does not hold a set of settings" : null);
    }

    /// <summary>The value's JSON text, or null when the key is not there.</summary>
    public string? Raw(string key)
    {
        if (!Usable) return null;
        var obj = Scan(text)!;
        var path = key.Split('.');
        for (int i = 0; i < path.Length; i++)
        {
            var m = obj.Members.FirstOrDefault(x => x.Name == path[i]);
            if (m == null) return null;
            if (i == path.Length - 1) return text.Substring(m.ValueStart, m.ValueEnd - m.ValueStart);
            if (m.Child == null) return null;
            obj = m.Child;
        }
        return null;
    }

    /// <summary>
    /// The file with those values set (a missing key added, a null value taking the key out), or
    /// null with the reason when that cannot be done safely.
    /// </summary>
    public byte[]? With(Dictionary<string, string?> changes, out string? why)
    {
        why = WhyNotUsable;
        if (why != null) return null;
        string t = text;
        foreach (var kv in changes)
        {
            if (kv.Value != null && Unreadable(kv.Value) != null) { why = $"{kv.Value} is not a value GameLink can read for {kv.Key}"; return null; }
            t = Change(t, kv.Key.Split('.'), kv.Value, out why);
            if (t == null) return null;
        }
        if (Unreadable(t) != null) { why = "the changed file would not read as GameLink's settings"; return null; }
        var body = Encoding.UTF8.GetBytes(t);
        return bom ? Bom.Concat(body).ToArray() : body;
    }

    /// <summary>Null when after differs from before in those keys alone, holding those values; else the reason.</summary>
    public static string? VerifyOnly(byte[] before, byte[] after, Dictionary<string, string?> changes)
    {
        var a = new SettingsDat(after);
        if (!a.Usable) return "the new file is not readable (" + a.WhyNotUsable + ")";
        foreach (var kv in changes)
            if (a.Raw(kv.Key) != kv.Value) return $"{kv.Key} reads {a.Raw(kv.Key) ?? "(none)"}, not {kv.Value ?? "(none)"}";
        var b = new SettingsDat(before);
        if (!b.Usable) return "the old file is not readable (" + b.WhyNotUsable + ")";
        // A parent object that holds only changed keys may have been added, or emptied, with them.
        bool Ours(string path) => changes.Keys.Any(k => k == path || k.StartsWith(path + ".", StringComparison.Ordinal)
                                                       || path.StartsWith(k + ".", StringComparison.Ordinal));
        Dictionary<string, string> Rest(string json)
        {
            var d = new Dictionary<string, string>();
            foreach (var kv in Flat(json)) if (!Ours(kv.Key)) d[kv.Key] = kv.Value;
            return d;
        }
        var was = Rest(b.text);
        var now = Rest(a.text);
        foreach (var kv in was)
            if (!now.TryGetValue(kv.Key, out var v) || v != kv.Value) return kv.Key + " changed too";
        return now.Count == was.Count ? null : "settings were added beside those keys";
    }

    // ---------------------------------------------------------------- the text

    private static string? Unreadable(string json)
    {
        try { using var _ = JsonDocument.Parse(json); return null; }
        catch (JsonException e) { return "it is not readable JSON: " + e.Message.Split('.')[0]; }
    }

    /// <summary>Every value that is not an object, and every empty object, by its dotted path.</summary>
    private static IEnumerable<KeyValuePair<string, string>> Flat(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<KeyValuePair<string, string>>();
        void Walk(JsonElement e, string path)
        {
            if (e.ValueKind == JsonValueKind.Object && e.EnumerateObject().Any())
                foreach (var p in e.EnumerateObject()) Walk(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name);
            else list.Add(new(path, e.GetRawText()));
        }
        Walk(doc.RootElement, "");
        return list;
    }

    private static string? Change(string t, string[] path, string? value, out string? why)
    {
        why = null;
        var obj = Scan(t)!;
        for (int i = 0; i < path.Length; i++)
        {
            var found = obj.Members.Where(x => x.Name == path[i]).ToList();
            if (found.Count > 1) { why = $"{string.Join(".", path.Take(i + 1))} is in the file more than once"; return null; }
            bool last = i == path.Length - 1;
            if (found.Count == 0)
            {
                if (value == null) return t;   // already not there
                // The missing part of the path is added, holding the rest of it.
                string inner = value;
                for (int j = path.Length - 1; j > i; j--) inner = "{" + Quote(path[j]) + ": " + inner + "}";
                return Insert(t, obj, Quote(path[i]), inner);
            }
            var m = found[0];
            if (last)
            {
                if (value != null) return t.Substring(0, m.ValueStart) + value + t.Substring(m.ValueEnd);
                return Remove(t, obj, m);
            }
            if (m.Child == null) { why = $"{string.Join(".", path.Take(i + 1))} is not a group of settings"; return null; }
            obj = m.Child;
        }
        return t;
    }

    private static string Quote(string name) => JsonSerializer.Serialize(name);

    private static string Insert(string t, Obj obj, string name, string value)
    {
        if (obj.Members.Count == 0) return t.Substring(0, obj.Open + 1) + name + ": " + value + t.Substring(obj.Open + 1);
        // Laid out like the members already there: the same indent and the same colon.
        var first = obj.Members[0];
        var last = obj.Members[^1];
        string indent = t.Substring(obj.Open + 1, first.Start - obj.Open - 1);
        string colon = t.Substring(last.NameEnd, last.ValueStart - last.NameEnd);
        return t.Substring(0, last.ValueEnd) + "," + indent + name + colon + value + t.Substring(last.ValueEnd);
    }

    private static string Remove(string t, Obj obj, Member m)
    {
        int at = obj.Members.IndexOf(m);
        if (at < obj.Members.Count - 1) return t.Substring(0, m.Start) + t.Substring(obj.Members[at + 1].Start);
        if (at > 0) return t.Substring(0, obj.Members[at - 1].ValueEnd) + t.Substring(m.ValueEnd);
        return t.Substring(0, m.Start) + t.Substring(m.ValueEnd);
    }

    private sealed class Obj { public int Open; public List<Member> Members = new(); }
    private sealed class Member { public string Name = ""; public int Start, NameEnd, ValueStart, ValueEnd; public Obj? Child; }

    /// <summary>Where each member of each object lies in text already known to be JSON; null when the top is not an object.</summary>
    private static Obj? Scan(string t)
    {
        int i = 0;
        Skip(t, ref i);
        if (i >= t.Length || t[i] != '{') return null;
        return Value(t, ref i);
    }

    private static Obj? Value(string t, ref int i)
    {
        Skip(t, ref i);
        char c = t[i];
        if (c == '{')
        {
            var o = new Obj { Open = i };
            i++;
            Skip(t, ref i);
            while (t[i] != '}')
            {
                if (t[i] == ',') { i++; Skip(t, ref i); }
                var m = new Member { Start = i };
                StringEnd(t, ref i);
                m.Name = JsonSerializer.Deserialize<string>(t.Substring(m.Start, i - m.Start))!;
                m.NameEnd = i;
                Skip(t, ref i);
                i++;   // ':'
                Skip(t, ref i);
                m.ValueStart = i;
                m.Child = Value(t, ref i);
                m.ValueEnd = i;
                o.Members.Add(m);
                Skip(t, ref i);
            }
            i++;
            return o;
        }
        if (c == '[')
        {
            i++;
            Skip(t, ref i);
            while (t[i] != ']')
            {
                if (t[i] == ',') i++;
                Value(t, ref i);
                Skip(t, ref i);
            }
            i++;
            return null;
        }
        if (c == '"') { StringEnd(t, ref i); return null; }
        while (i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] is not (',' or '}' or ']')) i++;
        return null;
    }

    private static void StringEnd(string t, ref int i)
    {
        i++;
        while (t[i] != '"') i += t[i] == '\\' ? 2 : 1;
        i++;
    }

    private static void Skip(string t, ref int i)
    {
        while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
    }
}
