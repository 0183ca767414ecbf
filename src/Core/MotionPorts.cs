using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core
{
    // The five ports the Sim Racing Studio link and the game's motion plugin use.
    // Standard is the default set.
    internal sealed class MotionPorts
    {
        public const int DefaultSrs = Bundle.SrsApiPort;
        public const int DefaultLinkSimHub = 20779;
        public const int DefaultSimHub = 20777;
        public const int DefaultSimHubExternal = 20778;
        public const int DefaultSimTools = 4123;
        public const int Lowest = 1024;
        public const int Highest = 65535;
        public const string SrsName = "Sim Racing Studio port";
        public const string LinkSimHubName = "SimHub \"DiRT Rally\" port";
        public const string SimHubName = "SimHub port";
        public const string SimHubExternalName = "SimHub External port";
        public const string SimToolsName = "SimTools port";

        /// <summary>
        /// Each read builds a new instance, so changing the result never alters the defaults.
        /// </summary>
        public static MotionPorts Standard { get { return new MotionPorts(); } }

        public int SimRacingStudio { get; set; } = DefaultSrs;
        public int LinkSimHub { get; set; } = DefaultLinkSimHub;
        public int SimHub { get; set; } = DefaultSimHub;
        public int SimHubExternal { get; set; } = DefaultSimHubExternal;
        public int SimTools { get; set; } = DefaultSimTools;

        /// <summary>
        /// These are the defaults of the three game-side ports. The refusal text in Refusal names
        /// them literally and must change with them.
        /// </summary>
        public static readonly int[] LinkNever = { DefaultSimHub, DefaultSimHubExternal, DefaultSimTools };

        // One row per port, with its settings.cfg key where such a key exists.
        internal sealed class Field
        {
            /// <summary>
            /// Link ports carry no CfgKey, so ApplyToCfg never writes them; they reach the bridge
            /// only through BridgeArgs.
            /// </summary>
            public string Id, Name, CfgKey; public bool Link; public int Default;
            public Func<MotionPorts, int> Get; public Action<MotionPorts, int> Set;
        }
        public static readonly Field[] Fields =
        {
            new Field { Id = "srs",     Name = SrsName,           Link = true,  Default = DefaultSrs,       Get = p => p.SimRacingStudio, Set = (p, v) => p.SimRacingStudio = v },
            new Field { Id = "link",    Name = LinkSimHubName,    Link = true,  Default = DefaultLinkSimHub, Get = p => p.LinkSimHub,      Set = (p, v) => p.LinkSimHub = v },
            new Field { Id = "simhub",  Name = SimHubName,        CfgKey = "SimHubPort",         Default = DefaultSimHub,     Get = p => p.SimHub,         Set = (p, v) => p.SimHub = v },
            new Field { Id = "external",Name = SimHubExternalName,CfgKey = "SimHubExternalPort", Default = DefaultSimHubExternal, Get = p => p.SimHubExternal, Set = (p, v) => p.SimHubExternal = v },
            new Field { Id = "simtools",Name = SimToolsName,      CfgKey = "SimToolsPort",       Default = DefaultSimTools,   Get = p => p.SimTools,       Set = (p, v) => p.SimTools = v },
        };

        /// <summary>
        /// Computed from the ports, so it is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsStandard
        {
            get { return Fields.All(f => f.Get(this) == f.Default); }
        }

        public MotionPorts Copy()
        {
            // A new port must be added here as well as to Fields and as a property.
            return new MotionPorts { SimRacingStudio = SimRacingStudio, LinkSimHub = LinkSimHub, SimHub = SimHub, SimHubExternal = SimHubExternal, SimTools = SimTools };
        }

        public string Describe()
        {
            return string.Join(", ", Fields.Select(f => f.Id + " " + Num(f.Get(this))));
        }

        private static string Num(int n) { return n.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        public static string RangeMessage(string name) { return name + ": type a whole number from " + Lowest + " to " + Highest + "."; }

        // Digits only, at most five: no sign, decimal point or hexadecimal.
        public static int? ParseNumber(string text)
        {
            var s = (text ?? "").Trim();
            // The five-digit cap keeps int.Parse from overflowing: 99999 passes here and is then
            // refused by the range check. Leading zeros are accepted, so "01024" gives 1024.
            if (s.Length == 0 || s.Length > 5 || !s.All(c => c >= '0' && c <= '9')) return null;
            // NumberStyles.None, not the default AllowLeadingWhite: ^[0-9]+$ is the whole
            // rule, with nothing else allowed through any other route.
            int n = int.Parse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
            return n < Lowest || n > Highest ? (int?)null : n;
        }

        // One sentence only when refusing: the refusal is the thing to fix right now.
        public string Refusal()
        {
            foreach (var f in Fields)
            {
                var v = f.Get(this);
                // Checks run in a fixed order and the first failure is reported. For example,
                // srs=20777 gets the refusal about the three reserved ports, not the duplicate
                // message.
                if (v < Lowest || v > Highest) return RangeMessage(f.Name);
            }
            foreach (var l in Fields.Where(x => x.Link))
                if (LinkNever.Contains(l.Get(this))) return l.Name + " cannot be 20777, 20778 or 4123: the Sim Racing Studio link never sends to those ports, because other programs' motion data uses them.";
            foreach (var l in Fields.Where(x => x.Link))
                foreach (var g in Fields.Where(x => !x.Link))
                    if (l.Get(this) == g.Get(this))
                        return l.Name + " and " + g.Name + " are both " + Num(l.Get(this)) + ": the Sim Racing Studio link and the game's motion plugin must never send to the same port.";
            // What can still clash here is two link ports with each other, or two game ports with
            // each other.
            for (int i = 0; i < Fields.Length; i++)
                for (int j = i + 1; j < Fields.Length; j++)
                    if (Fields[i].Get(this) == Fields[j].Get(this))
                        return Fields[i].Name + " and " + Fields[j].Name + " are both " + Num(Fields[i].Get(this)) + ": each port must be different.";
            return null;
        }

        // A missing state or port set, or one that Refusal rejects, means the standard ports.
        public static MotionPorts InUse(State st)
        {
            // The stored instance itself is returned, not a copy.
            return st?.Ports == null || st.Ports.Refusal() != null ? Standard : st.Ports;
        }

        public static string BridgeArgs(MotionPorts p)
        {
            // Bad or missing ports give only the base arguments, so the bridge falls back to its
            // defaults. Only ports that differ from the default are added, e.g. srs 33002 adds "
            // --srs-port 33002".
            if (p == null || p.Refusal() != null) return Bundle.BridgeArgs;
            return Bundle.BridgeArgs
                 + (p.SimRacingStudio != DefaultSrs ? " --srs-port " + Num(p.SimRacingStudio) : "")
                 + (p.LinkSimHub != DefaultLinkSimHub ? " --out 127.0.0.1:" + Num(p.LinkSimHub) : "");
        }

        // Edits only the named numbers and only their own lines; every comment, blank line,
        // section header, every other value and the file's own end-of-line style survive.
        public byte[] ApplyToCfg(byte[] cfg)
        {
            if (cfg == null) return null;
            var enc = Encoding.Latin1; // lossless on any byte index 0..255
            var text = enc.GetString(cfg);
            var wanted = Fields.Where(f => f.CfgKey != null).ToDictionary(f => f.CfgKey, f => Num(f.Get(this)), StringComparer.Ordinal);
            var missing = new HashSet<string>(wanted.Keys, StringComparer.Ordinal);
            // Splitting on '\n' and joining again restores the file exactly, whatever ends its
            // lines; a CR stays at the end of its own line and is written back unchanged.
            var lines = text.Split('\n');
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i]; var cr = line.EndsWith("\r", StringComparison.Ordinal); if (cr) line = line.Substring(0, line.Length - 1);
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                // Keys match case-sensitively after trimming. Only the first line for a key is
                // rewritten; later lines with the same key stay as they are.
                if (!wanted.TryGetValue(key, out var num) || !missing.Contains(key)) continue;
                missing.Remove(key);
                // The key, the '=' and any spaces or tabs after it are kept, and the rest of the
                // line becomes the number, e.g. "SimHubPort =\t20777" becomes "SimHubPort
                // =\t20800".
                int v = eq + 1; while (v < line.Length && (line[v] == ' ' || line[v] == '\t')) v++;
                var rewritten = line.Substring(0, v) + num;
                if (rewritten != line) { lines[i] = rewritten + (cr ? "\r" : ""); changed = true; }
            }
            var result = string.Join("\n", lines);
            // A key missing from the file is appended (still a whole line of its own), never
            // assumed present.
            if (missing.Count > 0)
            {
                // Appended lines use CRLF when the file has any CRLF, and LF otherwise, including
                // for an empty file.
                var eol = text.Contains("\r\n") ? "\r\n" : "\n";
                foreach (var f in Fields.Where(x => x.CfgKey != null && missing.Contains(x.CfgKey)))
                {
                    // Keeps the new key off the end of a last line that had no line ending.
                    if (result.Length > 0 && !result.EndsWith("\n", StringComparison.Ordinal)) result += eol;
                    result += f.CfgKey + " = " + wanted[f.CfgKey] + eol;
                }
                changed = true;
            }
            // With nothing changed, the very same array comes back, so an unchanged file can be
            // detected by reference.
            return changed ? enc.GetBytes(result) : cfg;
        }

        // "default", or "srs=…,link=…,simhub=…,external=…,simtools=…", missing names keeping
        // from's value (default when from is null); an unknown name is refused, and a value
        // that is not a whole number in range gets RangeMessage.
        public static MotionPorts Parse(string spec, MotionPorts from, out string error)
        {
            error = null;
            // "default" is only recognised as the whole spec; mixed with names, it is refused as
            // an unknown part.
            if (string.Equals((spec ?? "").Trim(), "default", StringComparison.OrdinalIgnoreCase)) return Standard;
            var p = (from ?? Standard).Copy();
            // An empty spec yields one empty part and is refused. A name given twice keeps its
            // last value.
            foreach (var part in (spec ?? "").Split(','))
            {
                var kv = part.Split('=');
                var f = kv.Length == 2 ? Fields.FirstOrDefault(x => x.Id.Equals(kv[0].Trim(), StringComparison.OrdinalIgnoreCase)) : null;
                if (f == null) { error = "--ports must be default, or srs=, link=, simhub=, external=, simtools= with a number each, joined by commas."; return null; }
                int? v = ParseNumber(kv[1]);
                if (v == null) { error = RangeMessage(f.Name); return null; }
                f.Set(p, v.Value);
            }
            // Only the range is checked here. Clashes between ports are left to Refusal.
            return p;
        }
    }
}
