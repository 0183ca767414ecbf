/*
 * Wraps the host's file and directory operations so that each public method first passes every
 * path it is given to the abstract CheckPath. When a write or move has to create a missing parent
 * directory, that parent is checked too. Subclasses supply the check and can hook into appends,
 * deletes and moves. The durable writes flush to the device before returning. RenameOnSameVolume
 * calls MoveFileExW directly so that a cross-volume rename returns false instead of throwing.
 * Small data holders and exception types for the host follow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalacticRacerVR.Host
{
    /// <summary>
    /// The file operations of the host, expressed as paths.
    ///
    /// Every path goes through <see cref="CheckPath"/> at its boundary, so nothing
    /// here can be pointed outside its sandbox root by passing a different string.
    /// </summary>
    internal abstract class HostBase
    {
        // ---- the root guard ----------------------------------------------
        protected abstract void CheckPath(string path);

        /// <summary>
        /// These hooks do nothing unless a subclass overrides them. AfterAppend runs only once the
        /// append stream is disposed. BeforeDelete runs even when the file is absent. BeforeMove
        /// runs after both paths are checked and the destination parent exists.
        /// </summary>
        protected virtual void AfterAppend(string path) { }
        protected virtual void BeforeDelete(string path) { }
        protected virtual void BeforeMove(string from, string to) { }

        private void EnsureParent(string path)
        {
            // GetDirectoryName gives null for a root and empty for a bare file name, so nothing is
            // created then; CreateDirectory does nothing if the parent already exists.
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent))
            {
                CheckPath(parent);
                Directory.CreateDirectory(parent);
            }
        }

        // ---- reading ------------------------------------------------------
        public bool FileExists(string path) { CheckPath(path); return File.Exists(path); }
        public bool DirExists(string path) { CheckPath(path); return Directory.Exists(path); }
        public byte[] ReadAllBytes(string path) { CheckPath(path); return File.ReadAllBytes(path); }

        // ---- writing ------------------------------------------------------
        public void WriteAllBytes(string path, byte[] data)
        {
            CheckPath(path);
            EnsureParent(path);
            File.WriteAllBytes(path, data);
        }

        /// <summary>Create-or-truncate and flush to disk before returning.</summary>
        public void WriteAllBytesDurable(string path, byte[] data)
        {
            CheckPath(path);
            EnsureParent(path);
            // FileMode.Create truncates an existing file, and FileShare.None keeps other openers
            // out until the stream is disposed at method end.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            fs.Write(data, 0, data.Length);
            // flushToDisk pushes the operating system's buffers to the device, not only the
            // stream's own buffer.
            fs.Flush(flushToDisk: true);
        }

        public void AppendDurable(string path, byte[] data)
        {
            CheckPath(path);
            EnsureParent(path);
            // Append creates a missing file and writes at its end; FileShare.Read still lets
            // readers open it meanwhile.
            using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                fs.Write(data, 0, data.Length);
                fs.Flush(flushToDisk: true);
            }
            AfterAppend(path);
        }

        // ---- the read-only flag -------------------------------------------
        public void MakeWritable(string path)
        {
            CheckPath(path);
            // A missing file is a silent no-op, not an error.
            if (!File.Exists(path)) return;
            var a = File.GetAttributes(path);
            // The attributes are rewritten only when the flag is set, and every other attribute
            // bit is kept.
            if ((a & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
        }
        public bool IsReadOnly(string path)
        { CheckPath(path); return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0; }
        public void MakeReadOnly(string path)
        {
            CheckPath(path);
            if (!File.Exists(path)) return;
            var a = File.GetAttributes(path);
            // Setting the flag is skipped when it is already present, and the other bits stay as
            // they were.
            if ((a & FileAttributes.ReadOnly) == 0)
                File.SetAttributes(path, a | FileAttributes.ReadOnly);
        }

        // ---- copy / move --------------------------------------------------
        public void CopyFile(string from, string to, bool overwrite)
        {
            CheckPath(from); CheckPath(to); EnsureParent(to);
            // With overwrite false, an existing destination makes File.Copy throw.
            File.Copy(from, to, overwrite);
        }

        public void MoveFile(string from, string to)
        {
            CheckPath(from); CheckPath(to); EnsureParent(to);
            BeforeMove(from, to);
            // overwrite: true replaces any existing destination file.
            File.Move(from, to, overwrite: true);
        }

        /// <summary>
        /// Defaults to true, so the base class always attempts the native move; an override
        /// returning false makes RenameOnSameVolume return false without touching either file.
        /// </summary>
        protected virtual bool SameVolumeHint(string from, string to) => true;

        // ---- the native move ----------------------------------------------

        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW",
                   CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string from, string to, int flags);

        /// <summary>
        /// The two flags combine to 0x0009 in the call below.
        /// </summary>
        private const int MOVEFILE_REPLACE_EXISTING = 0x0001;
        private const int MOVEFILE_WRITE_THROUGH = 0x0008;

        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_NOT_SAME_DEVICE = 17;

        private static string Native(string p)
        {
            p = Path.GetFullPath(p);
            // Paths 248 characters or longer get the \\?\ prefix unless they already begin with
            // \\; for example C:\a\b stays as it is.
            return p.Length < 248 || p.StartsWith(@"\\", StringComparison.Ordinal) ? p : @"\\?\" + p;
        }

        /// <summary>Rename in one step, replacing the destination and writing the
        /// new link through to disk before returning. False when the two names are
        /// not on the same volume - the caller must then copy across volumes.</summary>
        public bool RenameOnSameVolume(string from, string to)
        {
            CheckPath(from); CheckPath(to); EnsureParent(to);
            if (!SameVolumeHint(from, to)) return false;
            BeforeMove(from, to);
            if (MoveFileEx(Native(from), Native(to),
                MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                return true;
            // The last error is only meaningful here because the import declares SetLastError =
            // true.
            int err = Marshal.GetLastWin32Error();
            // Returning false here instead of throwing lets the caller fall back to copying.
            if (err == ERROR_NOT_SAME_DEVICE) return false;
            // Denied access keeps its usual exception type.
            if (err == ERROR_ACCESS_DENIED)
                throw new UnauthorizedAccessException($"Access to the path '{to}' is denied.");
            // HResult encodes Win32(err).
            throw new IOException(
                $"{new Win32Exception(err).Message} : '{to}'",
                unchecked((int)(0x80070000 | err)));
        }

        // ---- sizes / attributes / deletion / directories ------------------
        public int? GetAttributes(string path)
        { CheckPath(path); return File.Exists(path) ? (int?)File.GetAttributes(path) : null; }

        /// <summary>
        /// The int is cast to FileAttributes unvalidated; GetAttributes above gives null for
        /// directories because File.Exists is false for them.
        /// </summary>
        public void SetAttributes(string path, int attributes)
        { CheckPath(path); File.SetAttributes(path, (FileAttributes)attributes); }

        /// <summary>
        /// The existence check makes deleting a missing path a no-op.
        /// </summary>
        public void DeleteFile(string path) { CheckPath(path); BeforeDelete(path); if (File.Exists(path)) File.Delete(path); }

        public void CreateDir(string path) { CheckPath(path); Directory.CreateDirectory(path); }

        /// <summary>Refuses a non-empty directory rather than deleting it.</summary>
        public bool DeleteDirIfEmpty(string path)
        {
            CheckPath(path);
            if (!Directory.Exists(path)) return false;
            // Any entry, file or subdirectory, counts; a missing directory also returns false.
            if (Directory.EnumerateFileSystemEntries(path).Any()) return false;
            Directory.Delete(path);
            return true;
        }

        /// <summary>
        /// Remove a whole subtree, clearing read-only flags on its files first.
        /// </summary>
        public void DeleteDirTree(string path)
        {
            CheckPath(path);
            if (!Directory.Exists(path)) return;
            // Reparse points and inaccessible entries are skipped when clearing read-only flags,
            // and only files have their flag cleared.
            var opts = new EnumerationOptions { RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };
            foreach (var f in Directory.EnumerateFiles(path, "*", opts))
            {
                var a = File.GetAttributes(f);
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(path, recursive: true);
        }

        public void MoveDir(string from, string to) { CheckPath(from); CheckPath(to); EnsureParent(to); Directory.Move(from, to); }
        /// <summary>
        /// A missing directory gives an empty array instead of an exception; the results are full
        /// arrays, not lazy enumerations.
        /// </summary>
        public IEnumerable<string> ListFiles(string dir, string pattern, bool recursive)
        { CheckPath(dir); return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern,
            recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : Array.Empty<string>(); }
        public IEnumerable<string> ListDirs(string dir, string pattern)
        { CheckPath(dir); return Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern, SearchOption.TopDirectoryOnly) : Array.Empty<string>(); }

        // ---- size / time / link -------------------------------------------
        public long FileSize(string path) { CheckPath(path); return new FileInfo(path).Length; }
        /// <summary>
        /// A file is tried first, then a directory, and null means neither exists.
        /// </summary>
        public DateTime? Created(string path)
        { CheckPath(path); return File.Exists(path) ? File.GetCreationTime(path)
            : Directory.Exists(path) ? Directory.GetCreationTime(path) : (DateTime?)null; }
        /// <summary>
        /// Because &amp;&amp; short-circuits, GetAttributes is only reached for a path that exists.
        /// </summary>
        public bool IsLink(string path)
        { CheckPath(path); return (File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }

        /// <summary>Seekable read stream.</summary>
        public Stream OpenRead(string path)
        { CheckPath(path); return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }

        /// <summary>Write stream - caller owns flush/disposal.</summary>
        public Stream CreateFile(string path)
        { CheckPath(path); EnsureParent(path);
          // FileShare.None locks the file until the caller disposes the returned stream.
          return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None); }
    }

    /// <summary>
    /// A mutable holder; ToString gives, for example, "name (1234)" for Name "name" and Pid 1234.
    /// </summary>
    internal sealed class ProcInfo
    {
        public int Pid;
        public string Name;
        public DateTime? StartTime;
        public override string ToString() => $"{Name} ({Pid})";
    }

    /// <summary>
    /// Good sets Ok and ModuleBase, which defaults to 0; Fail records the step name and an error
    /// code, which defaults to 0; any field not set keeps its default.
    /// </summary>
    internal struct InjectResult
    {
        public bool Ok;
        public long ModuleBase;
        public string FailedStep;
        public int Win32Error;
        public static InjectResult Good(long moduleBase = 0) => new InjectResult { Ok = true, ModuleBase = moduleBase };
        public static InjectResult Fail(string step, int err = 0) => new InjectResult { Ok = false, FailedStep = step, Win32Error = err };
    }

    /// <summary>
    /// The message names both the refused path and the root.
    /// </summary>
    internal sealed class GuardViolation : Exception { public GuardViolation(string path, string root) : base($"Refused: '{path}' is outside the sandbox root '{root}'.") { } }

    internal sealed class OfflineException : Exception
    {
        /// <summary>
        /// The inner exception is optional and stays null when it is not given.
        /// </summary>
        public OfflineException(string message, Exception inner = null) : base(message, inner) { }
    }
    internal sealed class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message) { }
    }
}
