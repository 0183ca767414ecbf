using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core
{
    internal sealed class Log
    {
        private readonly IHost host;
        private readonly Action<string> echo;

        // A --log path; when set, Flush also writes the whole log there.
        public string ExtraFile;
        // When set, Flush writes no file into the Logs folder.
        public bool Suppressed;

        private readonly List<string> lines = new List<string>();

        public Log(IHost host, Action<string> echo)
        {
            this.host = host;
            this.echo = echo;
        }

        // Every line is kept time-stamped for Flush and also passed on to echo as it is.
        public void Write(string line)
        {
            // Echo gets the line without its time stamp.
            var stamped = host.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  " + line;
            lock (lines) lines.Add(stamped);
            echo?.Invoke(line);
        }

        // Writes the buffered lines as one file named after the time and mode; only the 20
        // newest log files are kept.
        public void Flush(Paths p, string mode)
        {
            string[] snapshot;
            // The buffer is not cleared, so each Flush writes every line since the Log was
            // created.
            lock (lines) snapshot = lines.ToArray();
            var bytes = Encoding.UTF8.GetBytes(string.Join("\r\n", snapshot) + "\r\n");
            // The --log file is written even when Suppressed is set or the install folder is
            // missing.
            if (ExtraFile != null) host.WriteAllBytes(ExtraFile, bytes);
            // Nothing goes to Logs when the install folder does not exist yet.
            if (Suppressed || !host.DirExists(p.Install)) return;
            var stamp = host.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var file = System.IO.Path.Combine(p.Logs, stamp + "-" + mode + ".txt");
            for (int n = 2; host.FileExists(file); n++)
                file = System.IO.Path.Combine(p.Logs, System.IO.Path.GetFileNameWithoutExtension(stamp + "-" + mode + ".txt") + "-" + n + ".txt");
            host.WriteAllBytes(file, bytes);
            // Names begin with yyyyMMdd-HHmmss, so an ordinal descending sort puts the newest
            // first. Every .txt in Logs counts towards the 20 kept.
            var old = host.ListFiles(p.Logs, "*.txt", false).OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal).Skip(20);
            foreach (var f in old.ToList()) host.DeleteFile(f);
        }
    }
}
