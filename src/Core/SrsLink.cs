using System.Globalization;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

/// <summary>
/// Keeping track of the Sim Racing Studio link while it runs: what it said
/// about itself and what its statistics line showed, so the reading can be
/// shown and its ending can be watched. It also finds and ends this
/// package's own link when it is left waiting with no game running.
/// </summary>
internal sealed class SrsLink : IDisposable
{
    public IChild? Child { get; private set; }
    readonly IHost host;
    readonly Log log;
    readonly object gate = new();
    string? lastEvent;
    DateTime? lastStatusAt;
    int lastPackets;
    bool session;
    bool sessionPackets;
    bool closedAfterPackets;
    bool sawClosed;

    public const int SelfEndWaitS = 6; // how long to give the link to end by itself before ending it

    SrsLink(IHost host, Log log) { this.host = host; this.log = log; }

    public static SrsLink Start(IHost host, Log log, string exe, string folder,
                                IDictionary<string, string> env, MotionPorts? ports = null)
    {
        var link = new SrsLink(host, log);
        link.Child = host.StartHidden(exe, MotionPorts.BridgeArgs(ports), folder, env,
                                      onLine: link.OnLine);
        return link;
    }

    void OnLine(string? line)
    {
        if (line == null) return;
        // Statistics lines start with two spaces and carry the rate in their second " | " field. "
        // t | 250 packets a second" gives 250.
        if (line.StartsWith("  ", StringComparison.Ordinal))
        {
            var parts = line.Trim().Split(" | ");
            int rate = -1;
            // The rate stays -1 when there is no such field and becomes 0 when the number won't
            // parse. Both are stored as 0 below.
            if (parts.Length >= 2 && parts[1].EndsWith(" packets a second", StringComparison.Ordinal))
                int.TryParse(parts[1][..^" packets a second".Length],
                             NumberStyles.Integer, CultureInfo.InvariantCulture, out rate);
            lock (gate)
            {
                // The time is stamped even when the rate can't be read, so a fresh line with no
                // rate counts as not flowing.
                lastStatusAt = host.Now;
                lastPackets = Math.Max(0, rate);
                if (rate > 0 && session) sessionPackets = true;
            }
            return;
        }
        // Blank lines are dropped so they never replace the last event.
        if (line.Trim().Length == 0) return;
        lock (gate)
        {
            lastEvent = line;
            // A "found." line opens a session and clears its packet flag. Only packets after it
            // count toward EasedToRest.
            if (line.EndsWith(" found.", StringComparison.Ordinal)) { session = true; sessionPackets = false; }
            // Closing records whether that session ever had packets and ends it.
            if (line == Bundle.BridgeGameClosedLine) { sawClosed = true; closedAfterPackets = sessionPackets; session = false; }
            if (line == Bundle.BridgeWaitingLine) session = false;
        }
        log.Write($"Sim Racing Studio link: {line}");
    }

    public string? LastEvent { get { lock (gate) return lastEvent; } }

    /// <summary>
    /// Statistics from the last seven seconds with packets a second above nothing.
    /// </summary>
    public bool PacketsFlowing(DateTime now)
    {
        // A statistics line older than 7 seconds counts as not flowing, whatever its rate.
        lock (gate)
            return lastStatusAt.HasValue && (now - lastStatusAt.Value).TotalSeconds <= 7
                   && lastPackets > 0;
    }

    /// <summary>
    /// The link is waiting for a game, or has seen none this run.
    /// </summary>
    public bool Idle { get { lock (gate) return lastEvent == Bundle.BridgeWaitingLine || (!session && !sawClosed); } }

    /// <summary>
    /// The link ended after saying the game had closed, following a session
    /// in which packets flowed.
    /// </summary>
    public bool EasedToRest { get { lock (gate) return sawClosed && closedAfterPackets && Child!.HasExited; } }

    public void Dispose() => Child?.Dispose();

    /// <summary>Whether an image file lies inside this package's own bridge folder.</summary>
    public static bool IsOurs(Paths paths, string? image)
    {
        if (image == null) return false;
        try
        {
            // The bridge folder gets one trailing backslash, so a sibling folder whose name starts
            // the same is not counted as ours.
            return Path.GetFullPath(image).StartsWith(Path.GetFullPath(paths.Bridge).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                                      StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public static List<ProcInfo> OursRunning(IHost host, Paths paths) =>
        host.Processes(Bundle.BridgeProcess).Where(p => IsOurs(paths, host.ProcessImagePath(p.Pid))).ToList();

    /// <summary>
    /// End this package's link when it runs with no game running: each one is
    /// given a few seconds to end by itself, then ended. Left as it is while
    /// the game runs.
    /// </summary>
    public static void EndIdleOurs(IHost host, Paths paths, Log log)
    {
        List<ProcInfo> ours = OursRunning(host, paths);
        if (ours.Count == 0) return;
        // With the game running, an idle-looking link may be about to get a session, so it is left
        // alone.
        if (host.Processes(Bundle.GameExeStem).Count > 0)
        {
            log.Write("this package's Sim Racing Studio link is running while the game runs; left as it is");
            return;
        }
        foreach (ProcInfo p in ours)
        {
            using IChild? child = host.Hold(p);
            // The process may have gone before it could be held; there is nothing to wait for
            // then.
            if (child == null) continue;
            DateTime until = host.Now.AddSeconds(SelfEndWaitS);
            while (!child.HasExited && host.Now < until) host.Sleep(250);
            if (child.HasExited)
            {
                log.Write($"this package's Sim Racing Studio link (pid {p.Pid}) ended by itself");
                continue;
            }
            child.Kill();
            // After Kill, it waits up to 8 × 250 ms = 2 s for the exit before reporting.
            for (int i = 0; i < 8 && !child.HasExited; i++) host.Sleep(250);
            log.Write($"this package's Sim Racing Studio link (pid {p.Pid}) was waiting for a game with none running (it sent nothing); " +
                      (child.HasExited ? "it was ended" : "it could not be ended"));
        }
    }
}
