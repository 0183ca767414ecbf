/*
 * Runs file operations under Mono. Undo.PutWhole must restore a saved copy over a changed file
 * without leaving a staged file, and install must back up a file under APPDATA into the run's
 * backups folder. ProfileTree.Rel must give relative paths, and RealHost must find no shortcut
 * target where there is no shortcut maker.
 */
using GalacticRacerVR.Core;
using GalacticRacerVR.Host;
using Xunit;

namespace GalacticRacerVR.Tests;

/// <summary>The folder tests, the native move and the shell's shortcuts, as they run here under Mono.</summary>
public class MonoPathTests
{
    [Fact]
    public void PutWhole_puts_the_saved_copy_back_over_a_changed_file()
    {
        using var sb = new Sandbox();
        sb.Write("saved/a.ini", "before");
        sb.Write("game/a.ini", "changed");
        // host.json is written to the sandbox root before a SandboxHost is made on that root.
        System.IO.File.WriteAllText(sb.At("host.json"), sb.Host.ToJsonString());
        Undo.PutWhole(new SandboxHost(sb.Root, null), sb.At("saved/a.ini"), sb.At("game/a.ini"));
        Assert.Equal("before", sb.Read("game/a.ini"));
        Assert.Equal("before", sb.Read("saved/a.ini"));
        // The saved copy is kept, and no file with StageSuffix is left next to it.
        Assert.False(sb.Exists("saved/a.ini" + Undo.StageSuffix));
    }

    [Fact]
    public void A_file_under_APPDATA_is_backed_up_under_the_runs_backup_folder()
    {
        using var sb = new Sandbox();
        const string config = Sandbox.Roaming + "/UnrealVRMod/SWGR-Win64-Shipping/config.txt";
        sb.Write(config, "the person's own");
        sb.Installed();
        var backup = Directory.GetFiles(sb.At(Sandbox.Install + "/backups"), "config.txt", SearchOption.AllDirectories)
            .Single(f => f.Contains(Path.Combine("files", "APPDATA", "UnrealVRMod", "SWGR-Win64-Shipping", "config.txt")));
        Assert.Equal("the person's own", File.ReadAllText(backup));
        Assert.NotEqual("the person's own", sb.Read(config));
    }

    [Fact]
    public void ProfileTree_Rel_gives_nested_files_and_folders_below_the_root()
    {
        var root = Path.Combine(Path.GetTempPath(), "profile");
        var sep = Path.DirectorySeparatorChar;
        Assert.Equal("plugins" + sep + "x.cfg", ProfileTree.Rel(root, Path.Combine(root, "plugins", "x.cfg"), false));
        // A folder comes back with a trailing backslash whatever the platform's separator, and a
        // root given with a trailing separator gives the same result.
        Assert.Equal("plugins" + sep + "sub\\", ProfileTree.Rel(root + sep, Path.Combine(root, "plugins", "sub"), true));
        // A sibling that only starts with the root's name is not below it.
        Assert.Equal("x.cfg", ProfileTree.Rel(root, Path.Combine(root + "2", "x.cfg"), false));
    }

    [Fact]
    public void RealHost_reads_no_shortcut_target_where_there_is_no_shortcut_maker()
    {
        // A plain temp file that is not a shortcut is deleted afterwards, even when the assertion
        // fails.
        var lnk = Path.GetTempFileName();
        try { Assert.Null(new RealHost().ShortcutTarget(lnk)); }
        finally { File.Delete(lnk); }
    }
}
