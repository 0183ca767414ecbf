// What net48 lacks of the newer framework APIs the files call, as C# 14 extension members over the
// same types, so the calls stay as they are written.
using System.Security.Cryptography;
using System.Text;

namespace GalacticRacerVR;

internal static class Compat
{
    extension(Convert)
    {
        public static string ToHexString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] data) { using var h = SHA256.Create(); return h.ComputeHash(data); }
        public static byte[] HashData(Stream s) { using var h = SHA256.Create(); return h.ComputeHash(s); }
    }

    extension(Encoding)
    {
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(string s)
    {
        public string[] Split(string separator) => s.Split(new[] { separator }, StringSplitOptions.None);
        public string[] Split(string separator, int count) => s.Split(new[] { separator }, count, StringSplitOptions.None);
        public string[] Split(char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);
    }

    extension(File)
    {
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite && File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
    }

    extension(Directory)
    {
        public static IEnumerable<string> EnumerateFiles(string path, string pattern, EnumerationOptions options)
        {
            var pending = new Stack<string>();
            pending.Push(path);
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                string[] files, dirs;
                try { files = Directory.GetFiles(dir, pattern); dirs = Directory.GetDirectories(dir); }
                catch (Exception e) when (options.IgnoreInaccessible && e is UnauthorizedAccessException or IOException) { continue; }
                foreach (var f in files)
                    if ((File.GetAttributes(f) & options.AttributesToSkip) == 0) yield return f;
                if (!options.RecurseSubdirectories) continue;
                foreach (var d in dirs)
                    if ((File.GetAttributes(d) & options.AttributesToSkip) == 0) pending.Push(d);
            }
        }
    }

    extension(Application)
    {
        /// <summary>On net48 the DPI mode comes from App.config's DpiAwareness key.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }
}

/// <summary>Kept apart from Compat: its HashData(Stream) would clash with SHA256's there.</summary>
internal static class Compat512
{
    extension(SHA512)
    {
        public static byte[] HashData(Stream s) { using var h = SHA512.Create(); return h.ComputeHash(s); }
    }
}

internal sealed class EnumerationOptions
{
    public bool RecurseSubdirectories { get; set; }
    public FileAttributes AttributesToSkip { get; set; }
    public bool IgnoreInaccessible { get; set; }
}

internal enum HighDpiMode { PerMonitorV2 }
