using GalacticRacerVR.Core;
using GalacticRacerVR.Host;
using GalacticRacerVR.Ui;
using System.Runtime.InteropServices;

namespace GalacticRacerVR;

/// <summary>
/// Entry point. WinExe (no console window); the command-line modes attach to the parent
/// console. A root-guard violation exits 90.
/// </summary>
static class Program
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    [STAThread]
    static int Main(string[] args)
    {
        var opts = Options.Parse(args, out var err);
        // Checked on the raw arguments, so the console is attached even when parsing fails and the
        // parse error below still reaches the parent console.
        if (args.Any(a => a.Equals("--dry-run", StringComparison.OrdinalIgnoreCase) ||
                          a.Equals("--root", StringComparison.OrdinalIgnoreCase)))
            AttachConsole(-1);

        if (opts == null)
        {
            Console.Error.WriteLine(err);
            return 91;
        }

        IHost host;
        try
        {
            host = opts.Root != null
                ? new SandboxHost(opts.Root, opts.NetDir)
                : new RealHost();
        }
        catch (GuardViolation g)
        {
            Console.Error.WriteLine(g.Message);
            return 90;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 91;
        }

        try
        {
            // Snapshots need the same rendering settings as the window, set before any form is
            // created.
            if (opts.Root != null && opts.SnapshotDir != null)
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return Snapshots.Render(host, opts);
            }
            if (opts.Root != null || opts.DryRun)
            {
                var run = new Core.App(host, opts, null);
                return run.RunHeadless(new HeadlessUi(s => Print(s), opts.Yes), s => Print(s));
            }
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Routes UI-thread exceptions to the handler below instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
                MessageBox.Show("Something went wrong: " + e.Exception.GetBaseException().Message.TrimEnd('.') +
                    ". Close GameLink, any UEVR window and any program that has one of this package's files " +
                    "open, then run this again.", "Galactic Racer VR + Motion", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Local namespace limits the single-copy check to the current session. Taken only
            // after the headless branches, so dry runs and sandbox runs never block on it. Held
            // until Main returns.
#if !MONO
            using var single = new Mutex(true, @"Local\EVROVO.GalacticRacerVR", out var first);
#else
            using var single = SingleCopy.Take(out var first);
#endif
            if (!first)
            {
                MessageBox.Show("Galactic Racer VR + Motion is already open.", "Galactic Racer VR + Motion",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            // An elevated copy is allowed only when the shell is elevated too. Exits 9.
            if (host.SelfElevated() && !host.ShellElevated())
            {
                MessageBox.Show("Please start this normally (double-click it, not 'Run as administrator').",
                    "Galactic Racer VR + Motion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 9;
            }

            Core.App core;
            // Invalid package data exits 5 with a message.
            try { core = new Core.App(host, opts, null); }
            catch (InvalidDataException e)
            {
                MessageBox.Show(e.Message, "Galactic Racer VR + Motion", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 5;
            }

            var main = new MainForm(core);
            Application.Run(main);
            return main.ExitCode;
        }
        catch (GuardViolation g)
        {
            Console.Error.WriteLine("GUARD: " + g.Message);
            return 90;
        }

        // Flushed on every line so output shows at once in the attached console.
        void Print(string s) { Console.Out.WriteLine(s); Console.Out.Flush(); }
    }

#if MONO
    /// <summary>Mono's named mutexes do not reach other processes; a lock on a file does, and it goes with the process.</summary>
    sealed class SingleCopy : IDisposable
    {
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int flock(int fd, int operation);
        [DllImport("libc")] static extern int close(int fd);
        readonly int fd;
        SingleCopy(int fd) { this.fd = fd; }

        public static SingleCopy Take(out bool first)
        {
            int fd = open(Path.Combine(Path.GetTempPath(), "EVROVO.GalacticRacerVR.lock"), 0x42 /* O_RDWR | O_CREAT */, 0x180 /* 0600 */);
            first = fd < 0 || flock(fd, 6 /* LOCK_EX | LOCK_NB */) == 0;
            return new SingleCopy(fd);
        }

        public void Dispose() { if (fd >= 0) close(fd); }
    }
#endif
}
