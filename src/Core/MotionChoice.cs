namespace GalacticRacerVR.Core;

/// Which motion program the bridge feeds, and the ids and names the menu lists them by.
internal static class MotionChoice
{
    /// The three programs this program can feed, in the order Detect looks for them.
    public static readonly Motion[] Programs = { Motion.GameLink, Motion.SimHub, Motion.Srs };

    /// The id the menu's list is keyed on; "none" for anything else.
    public static string Id(Motion m)
    {
        switch (m)
        {
            case Motion.Srs: return "srs";
            case Motion.SimHub: return "simhub";
            case Motion.GameLink: return "gamelink";
        }
        // None and any value not listed give "none", which Parse turns back into None.
        return "none";
    }

    public static Motion? Parse(string s)
    {
        if (s == null) return null;
        if (s.Equals("gamelink", StringComparison.OrdinalIgnoreCase)) return Motion.GameLink;
        if (s.Equals("simhub", StringComparison.OrdinalIgnoreCase)) return Motion.SimHub;
        if (s.Equals("srs", StringComparison.OrdinalIgnoreCase)) return Motion.Srs;
        if (s.Equals("none", StringComparison.OrdinalIgnoreCase)) return Motion.None;
        // Unrecognised text gives null rather than None, so "none" picked on purpose can be told
        // apart from something unknown.
        return null;
    }

    public static string Name(Motion m)
    {
        switch (m)
        {
            case Motion.Srs: return "Sim Racing Studio";
            case Motion.SimHub: return "SimHub";
            case Motion.GameLink: return "YawVR GameLink";
        }
        return "none";
    }

    /// Whether the program was found on this computer.
    public static bool Installed(Facts f, Motion m)
    {
        switch (m)
        {
            case Motion.SimHub: return f.SimHubProgramFound;
            case Motion.GameLink: return f.GameLinkFound;
        }
        // None and values not listed are never installed.
        return m == Motion.Srs && f.SrsInstalled;
    }

    /// The program on record, or null when there is no record.
    public static Motion? OnRecord(State st) => st == null ? null : Parse(st.MotionProgram).GetValueOrDefault();

    /// The first installed program in the order Programs gives them in, or None when there is none.
    public static Motion Detect(Facts f)
    {
        foreach (Motion m in Programs)
            if (Installed(f, m)) return m;
        return Motion.None;
    }

    /// The program on record when it is installed on this computer; otherwise the first installed one, or None.
    public static Motion Selected(Facts f, State st) =>
        OnRecord(st) is Motion m and not Motion.None && Installed(f, m) ? m : Detect(f);

    /// The program the pick names; when it names none, the one on record, or else the first installed one.
    public static Motion Resolve(Facts f, State st, string picked)
    {
        // A named program is taken even when it is not installed, unlike in Selected.
        if (Parse(picked) is Motion m and not Motion.None) return m;
        // Here the record is used without checking that the program is installed.
        return OnRecord(st) is Motion r and not Motion.None ? r : Detect(f);
    }
}
