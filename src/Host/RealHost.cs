using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace GalacticRacerVR.Host;

/// <summary>
/// The real PC: its environment and shell folders, both registry views, its processes and their
/// windows, elevation, installers run with the shield, downloads over HTTPS, named mappings,
/// injection, shortcuts and UDP listeners. What only Windows has answers as missing elsewhere.
/// </summary>
internal sealed class RealHost : HostBase, IHost
{
    public bool IsSandbox => false;
    public string Root => null;

    /// <summary>The whole PC is the program's to work on; there is no root to keep inside.</summary>
    protected override void CheckPath(string path) { }

    // ---- the machine around the program ----

    public string Env(string name) => Environment.GetEnvironmentVariable(name);
    public string DesktopDir() => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public string StartMenuProgramsDir() => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    static RegistryKey Open(Hive hive, string key, bool view32) =>
        RegistryKey.OpenBaseKey(hive == Hive.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                                view32 ? RegistryView.Registry32 : RegistryView.Registry64).OpenSubKey(key);

    public object RegRead(Hive hive, string key, string valueName, bool view32 = false)
    {
        using var k = Open(hive, key, view32);
        return k?.GetValue(valueName);
    }

    public string[] RegValueNames(Hive hive, string key, bool view32 = false)
    {
        using var k = Open(hive, key, view32);
        return k?.GetValueNames() ?? Array.Empty<string>();
    }

    // ---- processes ----

    static Process Find(int pid)
    {
        try { var p = Process.GetProcessById(pid); return p.HasExited ? null : p; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { return null; }
    }

    static DateTime? StartOf(Process p)
    {
        try { return p.StartTime; } catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { return null; }
    }

    public List<ProcInfo> Processes(string name) =>
        Process.GetProcessesByName(name).Select(p => new ProcInfo { Pid = p.Id, Name = p.ProcessName, StartTime = StartOf(p) }).ToList();

    public bool IsRunning(int pid) => Find(pid) != null;

    bool? HasMainWindow(int pid)
    {
        var p = Find(pid);
        try { return p == null ? false : p.MainWindowHandle != IntPtr.Zero; }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException) { return null; }
    }

    public bool? IsProcessElevated(int pid)
    {
        try
        {
            var h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                if (!OpenProcessToken(h, TokenQuery, out var token)) return null;
                try { return GetTokenInformation(token, TokenElevation, out int elevated, 4, out _) ? elevated != 0 : null; }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(h); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    public string ProcessImagePath(int pid)
    {
        try { return Find(pid)?.MainModule?.FileName; }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }

    public bool SelfElevated()
    {
        using var me = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The desktop shell's elevation; where there is no Windows shell, the shell that started this program has its rights.</summary>
    public bool ShellElevated()
    {
        try
        {
            GetWindowThreadProcessId(GetShellWindow(), out int pid);
            return pid != 0 && IsProcessElevated(pid) == true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return SelfElevated(); }
    }

    public void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    static ProcessStartInfo Info(string exe, string args, string workDir, IDictionary<string, string> extraEnv)
    {
        var si = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = false, WorkingDirectory = workDir ?? "" };
        if (extraEnv != null) foreach (var kv in extraEnv) si.EnvironmentVariables[kv.Key] = kv.Value;
        return si;
    }

    public IChild StartChild(string exe, string args, string workDir, IDictionary<string, string> extraEnv, bool minimized)
    {
        var p = Process.Start(Info(exe, args, workDir, extraEnv));
        // The window is minimized once it shows (MinimizeNoFocus): a started process takes no window state.
        return new RealChild(p);
    }

    public IChild StartHidden(string exe, string args, string workDir, IDictionary<string, string> extraEnv, Action<string> onLine)
    {
        var si = Info(exe, args, workDir, extraEnv);
        si.CreateNoWindow = true;
        si.RedirectStandardInput = si.RedirectStandardOutput = si.RedirectStandardError = true;
        var p = new Process { StartInfo = si };
        p.OutputDataReceived += (_, e) => onLine?.Invoke(e.Data);
        p.ErrorDataReceived += (_, e) => onLine?.Invoke(e.Data);
        p.Start();
        p.StandardInput.Close();   // nothing to read: as if from NUL
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return new RealChild(p);
    }

    public IChild Hold(ProcInfo info)
    {
        var p = Find(info.Pid);
        if (p == null || !p.ProcessName.Equals(info.Name, StringComparison.OrdinalIgnoreCase)) return null;
        // The same run of it: a process that has taken the id since started at another time.
        if (info.StartTime != null && StartOf(p) != info.StartTime) return null;
        return new RealChild(p);
    }

    /// <summary>Runs an installer with the shield and waits; -1223 when the person declines it.</summary>
    public int RunShellAndWait(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args ?? "") { UseShellExecute = true, Verb = "runas" });
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return -1223; }
    }

    public List<int> UdpListenerPids(int port)
    {
        var pids = new List<int>();
        try
        {
            int size = 0;
            GetExtendedUdpTable(IntPtr.Zero, ref size, false, 2 /* AF_INET */, 1 /* UDP_TABLE_OWNER_PID */, 0);
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedUdpTable(buf, ref size, false, 2, 1, 0) != 0) return pids;
                int rows = Marshal.ReadInt32(buf);
                for (int i = 0; i < rows; i++)
                {
                    var row = buf + 4 + i * 12;   // local address, local port, owning pid
                    int p = (Marshal.ReadByte(row, 4) << 8) | Marshal.ReadByte(row, 5);
                    if (p == port) pids.Add(Marshal.ReadInt32(row, 8));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return pids;
    }

    // ---- injection and mappings ----

    /// <summary>A process can take a library once its window is up.</summary>
    public bool IsInjectableProcess(int pid) => HasMainWindow(pid) == true;

    public InjectResult InjectLibrary(int pid, string dllFullPath)
    {
        string name = Path.GetFileName(dllFullPath);
        try
        {
            var h = OpenProcess(ProcessAllAccess, false, pid);
            if (h == IntPtr.Zero) return InjectResult.Fail("open the game", Marshal.GetLastWin32Error());
            try
            {
                var path = System.Text.Encoding.Unicode.GetBytes(dllFullPath + "\0");
                var at = VirtualAllocEx(h, IntPtr.Zero, (IntPtr)path.Length, 0x3000, 0x04);
                if (at == IntPtr.Zero) return InjectResult.Fail("load " + name, Marshal.GetLastWin32Error());
                try
                {
                    if (!WriteProcessMemory(h, at, path, (IntPtr)path.Length, out _)) return InjectResult.Fail("load " + name, Marshal.GetLastWin32Error());
                    var load = GetProcAddress(GetModuleHandle("kernel32.dll"), "LoadLibraryW");
                    int err = RunRemote(h, load, at);
                    if (err != 0) return InjectResult.Fail("load " + name, err);
                }
                finally { VirtualFreeEx(h, at, IntPtr.Zero, 0x8000); }
            }
            finally { CloseHandle(h); }
            // Where the library landed in the game, for calling its exports.
            using var p = Process.GetProcessById(pid);
            var m = p.Modules.Cast<ProcessModule>().FirstOrDefault(x => x.FileName.Equals(dllFullPath, StringComparison.OrdinalIgnoreCase));
            return m == null ? InjectResult.Fail("load " + name, 126) : InjectResult.Good(m.BaseAddress.ToInt64());
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return InjectResult.Fail("open the game", 50); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or ArgumentException) { return InjectResult.Fail("load " + name, 5); }
    }

    public InjectResult CallExport(int pid, string dllFullPath, long moduleBase, string export)
    {
        try
        {
            // The export lies at the same offset from the library's base here as in the game.
            var local = LoadLibraryEx(dllFullPath, IntPtr.Zero, 0x1 /* DONT_RESOLVE_DLL_REFERENCES */);
            if (local == IntPtr.Zero) return InjectResult.Fail("run " + export + " in the game", Marshal.GetLastWin32Error());
            long offset;
            try
            {
                var fn = GetProcAddress(local, export);
                if (fn == IntPtr.Zero) return InjectResult.Fail("run " + export + " in the game", Marshal.GetLastWin32Error());
                offset = fn.ToInt64() - local.ToInt64();
            }
            finally { FreeLibrary(local); }
            var h = OpenProcess(ProcessAllAccess, false, pid);
            if (h == IntPtr.Zero) return InjectResult.Fail("open the game", Marshal.GetLastWin32Error());
            try
            {
                int err = RunRemote(h, new IntPtr(moduleBase + offset), IntPtr.Zero);
                return err == 0 ? InjectResult.Good(0) : InjectResult.Fail("run " + export + " in the game", err);
            }
            finally { CloseHandle(h); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return InjectResult.Fail("open the game", 50); }
    }

    /// <summary>Runs start(arg) on a thread in the process and waits for it; 0 or the Win32 error.</summary>
    static int RunRemote(IntPtr process, IntPtr start, IntPtr arg)
    {
        var t = CreateRemoteThread(process, IntPtr.Zero, IntPtr.Zero, start, arg, 0, out _);
        if (t == IntPtr.Zero) return Marshal.GetLastWin32Error();
        try
        {
            if (WaitForSingleObject(t, 10_000) != 0) return 1460;   // ERROR_TIMEOUT
            return GetExitCodeThread(t, out _) ? 0 : Marshal.GetLastWin32Error();
        }
        finally { CloseHandle(t); }
    }

    public byte[] ReadMapping(string name, int size)
    {
        try
        {
            var map = OpenFileMapping(0x0004 /* FILE_MAP_READ */, false, name);
            if (map == IntPtr.Zero) return null;
            try
            {
                var view = MapViewOfFile(map, 0x0004, 0, 0, (IntPtr)size);
                if (view == IntPtr.Zero) return null;
                try { var b = new byte[size]; Marshal.Copy(view, b, 0, size); return b; }
                finally { UnmapViewOfFile(view); }
            }
            finally { CloseHandle(map); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    // ---- downloads, time, shortcuts, this program ----

    static readonly HttpClient Http = NewHttp();
    static HttpClient NewHttp()
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        return new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    public Stream OpenDownload(string url, out long length)
    {
        HttpResponseMessage r;
        try { r = Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { throw new OfflineException("No connection (" + e.GetBaseException().Message.TrimEnd('.') + ").", e); }
        if (r.StatusCode == HttpStatusCode.NotFound || r.StatusCode == HttpStatusCode.Gone)
            throw new NotFoundException("The file is no longer at " + url + ".");
        if (!r.IsSuccessStatusCode) throw new OfflineException("The server answered " + (int)r.StatusCode + ".");
        length = r.Content.Headers.ContentLength ?? -1;
        return r.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
    }

    public DateTime Now => DateTime.Now;
    public void Sleep(int ms) => Thread.Sleep(ms);

    /// <summary>The shell's own shortcut object; a COMException where there is none.</summary>
    static object Shortcut(string lnkPath)
    {
        Type shell;
        try { shell = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { shell = null; } // Mono: "Unmanaged activation is not supported"
        if (shell == null) throw new COMException("Windows' shortcut maker (WScript.Shell) is not there.");
        object sh = Activator.CreateInstance(shell);
        return shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnkPath });
    }

    public void CreateShortcut(string lnkPath, string target, string args, string workDir, string description)
    {
        MakeWritable(lnkPath);
        var lnk = Shortcut(lnkPath);
        var t = lnk.GetType();
        foreach (var (name, value) in new[] { ("TargetPath", target), ("Arguments", args ?? ""), ("WorkingDirectory", workDir ?? ""), ("Description", description ?? "") })
            t.InvokeMember(name, BindingFlags.SetProperty, null, lnk, new object[] { value });
        t.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
    }

    public string ShortcutTarget(string lnkPath)
    {
        if (!FileExists(lnkPath)) return null;
        try { var lnk = Shortcut(lnkPath); return lnk.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, lnk, null) as string; }
        catch (Exception e) when (e is COMException or TargetInvocationException) { return null; }
    }

    public string SelfExePath => typeof(RealHost).Assembly.Location;
    public byte[] SelfExeBytes() => File.ReadAllBytes(SelfExePath);

    /// <summary>A hidden PowerShell waits for this process to end, then deletes what it could not.</summary>
    public void DeleteAfterExit(string path, string folderTree = null, string parentIfEmpty = null)
    {
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var script = $"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; "
                   + $"Remove-Item -LiteralPath {Q(path)} -Force -ErrorAction SilentlyContinue"
                   + (folderTree != null ? $"; Remove-Item -LiteralPath {Q(folderTree)} -Recurse -Force -ErrorAction SilentlyContinue" : "")
                   + (parentIfEmpty != null ? $"; if (-not (Get-ChildItem -LiteralPath {Q(parentIfEmpty)} -Force)) {{ Remove-Item -LiteralPath {Q(parentIfEmpty)} -Force }}" : "");
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script.Replace("\"", "\\\"") + "\"")
        { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
    }

    public string TestPin(string key) => null;

    // ---- a process it started or holds ----

    sealed class RealChild(Process p) : IChild
    {
        public int Pid => p.Id;
        public string Note => null;
        public bool HasExited { get { try { return p.HasExited; } catch (InvalidOperationException) { return true; } } }
        public int? ExitCode => HasExited ? p.ExitCode : null;

        IntPtr Window { get { try { p.Refresh(); return HasExited ? IntPtr.Zero : p.MainWindowHandle; } catch (InvalidOperationException) { return IntPtr.Zero; } } }
        public bool? WindowBusy => Window == IntPtr.Zero ? null : !p.Responding;
        public bool CloseMainWindow() => Window != IntPtr.Zero && p.Responding && p.CloseMainWindow();
        public void Kill() { try { if (!p.HasExited) p.Kill(); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { } }

        public WindowMin MinimizeNoFocus()
        {
            var w = Window;
            if (w == IntPtr.Zero) return WindowMin.NoWindow;
            try
            {
                if (IsIconic(w)) return WindowMin.AlreadyMinimized;
                ShowWindow(w, 7 /* SW_SHOWMINNOACTIVE */);
                return WindowMin.Minimized;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return WindowMin.NoWindow; }
        }

        public void Dispose() => p.Dispose();
    }

    // ---- Windows ----

    const int ProcessQueryLimitedInformation = 0x1000, ProcessAllAccess = 0x1F0FFF, TokenQuery = 0x0008, TokenElevation = 20;

    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr VirtualAllocEx(IntPtr h, IntPtr at, IntPtr size, int type, int protect);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool VirtualFreeEx(IntPtr h, IntPtr at, IntPtr size, int type);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool WriteProcessMemory(IntPtr h, IntPtr at, byte[] data, IntPtr size, out IntPtr written);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateRemoteThread(IntPtr h, IntPtr attrs, IntPtr stack, IntPtr start, IntPtr arg, int flags, out int id);
    [DllImport("kernel32.dll", SetLastError = true)] static extern int WaitForSingleObject(IntPtr h, int ms);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeThread(IntPtr h, out int code);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)] static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, int flags);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeLibrary(IntPtr module);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr OpenFileMapping(int access, bool inherit, string name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr MapViewOfFile(IntPtr map, int access, int high, int low, IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool UnmapViewOfFile(IntPtr view);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr h, int access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int cls, out int value, int size, out int returned);
    [DllImport("iphlpapi.dll", SetLastError = true)] static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int cls, int reserved);
    [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr w, out int pid);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr w);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr w, int show);
}
