/*
 * Runs the program through its assembly's real entry point with console output captured. It checks
 * that an unknown option is refused with exit code 91, and that a dry run against empty temporary
 * app-data folders prints its checks and plan and leaves the folders empty.
 */
using GalacticRacerVR.Core;
using Xunit;

namespace GalacticRacerVR.Tests;

/// <summary>Starts through Program's own entry point.</summary>
public class ProgramTests
{
    /// <summary>
    /// Finds the entry point through the assembly that defines Options and swaps Console.Out and
    /// Console.Error for string writers during the call. The finally block restores them even if
    /// the entry point throws, so later tests never print into these buffers.
    /// </summary>
    static (int Code, string Out, string Err) Main(params string[] args)
    {
        var main = typeof(Options).Assembly.EntryPoint!;
        TextWriter o = Console.Out, e = Console.Error;
        var out_ = new StringWriter();
        var err = new StringWriter();
        Console.SetOut(out_);
        Console.SetError(err);
        try { return ((int)main.Invoke(null, new object[] { args })!, out_.ToString(), err.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    [Fact]
    public void A_bad_option_is_refused_with_91()
    {
        var (code, _, err) = Main("--bogus");
        Assert.Equal(91, code);
        Assert.Contains("Unknown option: --bogus", err);
    }

    [Fact]
    public void A_dry_run_on_this_machine_reports_its_checks_and_writes_nothing()
    {
        var pc = Path.Combine(Path.GetTempPath(), "grvr-pc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(pc, "Roaming"));
        Directory.CreateDirectory(Path.Combine(pc, "Local"));
        // These variables are set for the whole process, so the program reads its app-data paths
        // from the empty temporary tree.
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(pc, "Roaming"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(pc, "Local"));
        try
        {
            var (code, out_, _) = Main("--dry-run");
            Assert.Equal(2, code);   // no Steam here
            Assert.Contains("CHECK: Steam: Action needed", out_);
            Assert.Contains("PLANJSON: ", out_);
            Assert.Empty(Directory.GetFiles(pc, "*", SearchOption.AllDirectories));
        }
        finally { Directory.Delete(pc, true); }
    }
}
