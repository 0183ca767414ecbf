namespace GalacticRacerVR.Host;

/// <summary>The two registry hives the program reads.</summary>
internal enum Hive { LocalMachine, CurrentUser }

/// <summary>What asking a window to minimize without taking focus found.</summary>
internal enum WindowMin { NoWindow, AlreadyMinimized, Minimized }

/// <summary>
/// The machine the program works on: its files, registry, processes, installers, downloads,
/// mappings and shortcuts. SandboxHost plays one from host.json; RealHost is the PC itself.
/// </summary>
internal interface IHost
{
    bool IsSandbox { get; }
    string Root { get; }

    // ---- files (HostBase) ----
    bool FileExists(string path);
    bool DirExists(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllBytes(string path, byte[] data);
    void WriteAllBytesDurable(string path, byte[] data);
    void AppendDurable(string path, byte[] data);
    void MakeWritable(string path);
    bool IsReadOnly(string path);
    void MakeReadOnly(string path);
    void CopyFile(string from, string to, bool overwrite);
    void MoveFile(string from, string to);
    bool RenameOnSameVolume(string from, string to);
    int? GetAttributes(string path);
    void SetAttributes(string path, int attributes);
    void DeleteFile(string path);
    void CreateDir(string path);
    bool DeleteDirIfEmpty(string path);
    void DeleteDirTree(string path);
    void MoveDir(string from, string to);
    IEnumerable<string> ListFiles(string dir, string pattern, bool recursive = false);
    IEnumerable<string> ListDirs(string dir, string pattern);
    long FileSize(string path);
    DateTime? Created(string path);
    bool IsLink(string path);
    Stream OpenRead(string path);
    Stream CreateFile(string path);

    // ---- the machine around the program ----
    string Env(string name);
    string DesktopDir();
    string StartMenuProgramsDir();
    object RegRead(Hive hive, string key, string valueName, bool view32 = false);
    string[] RegValueNames(Hive hive, string key, bool view32 = false);

    // ---- processes ----
    List<ProcInfo> Processes(string name);
    bool IsRunning(int pid);
    bool? IsProcessElevated(int pid);
    string ProcessImagePath(int pid);
    bool SelfElevated();
    bool ShellElevated();
    void OpenUrl(string url);
    IChild StartChild(string exe, string args, string workDir, IDictionary<string, string> extraEnv, bool minimized);
    IChild StartHidden(string exe, string args, string workDir, IDictionary<string, string> extraEnv, Action<string> onLine);
    IChild Hold(ProcInfo p);
    int RunShellAndWait(string exe, string args);
    List<int> UdpListenerPids(int port);

    // ---- injection and mappings ----
    bool IsInjectableProcess(int pid);
    InjectResult InjectLibrary(int pid, string dllFullPath);
    InjectResult CallExport(int pid, string dllFullPath, long moduleBase, string export);
    byte[] ReadMapping(string name, int size);

    // ---- downloads, time, shortcuts, this program ----
    Stream OpenDownload(string url, out long length);
    DateTime Now { get; }
    void Sleep(int ms);
    void CreateShortcut(string lnkPath, string target, string args, string workDir, string description);
    string ShortcutTarget(string lnkPath);
    byte[] SelfExeBytes();
    string SelfExePath { get; }
    void DeleteAfterExit(string path, string folderTree = null, string parentIfEmpty = null);
    string TestPin(string key);
}

/// <summary>A process the program started or holds.</summary>
internal interface IChild : IDisposable
{
    int Pid { get; }
    /// <summary>What the host could not do for this process, or null.</summary>
    string Note { get; }
    bool HasExited { get; }
    int? ExitCode { get; }
    /// <summary>Whether its main window is not answering; null when it has none.</summary>
    bool? WindowBusy { get; }
    bool CloseMainWindow();
    void Kill();
    WindowMin MinimizeNoFocus();
}
