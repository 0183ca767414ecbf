namespace GalacticRacerVR.Core;

/// <summary>What a job tells the person and asks them: the window (MainForm) or the console (HeadlessUi).</summary>
internal interface IUi
{
    void Status(string line);
    void Progress(int percent);
    bool Ask(string message, string yes, string no);
    void Tell(string message);
    string? ChooseFile(string title, string what);
    void Lights(string? program, bool? running, bool? vr, bool? mc);
    bool Cancelled { get; }
}

/// <summary>The job a start carries out.</summary>
internal enum Job { Install, Update, Repair, Play, Select, Ports, Uninstall, RefuseNewer }

/// <summary>How a plan is made: Update and Repair have their own, every other job plans as Install.</summary>
internal enum Mode { Install, Update, Repair }

/// <summary>The motion program that drives the rig.</summary>
internal enum Motion { None, GameLink, SimHub, Srs, SrsOfficial }

/// <summary>What a plan does with one file.</summary>
internal enum FileAction { Same, Create, Replace, Keep, KeepTuned }
