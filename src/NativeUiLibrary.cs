/*
 * Extracts a native library embedded as a resource into a per-user cache directory named after its
 * expected SHA-256 hash, and loads it at most once per process. Load resolves the
 * LocalApplicationData root, and LoadFromCacheRoot requires a 64-bit process. EnsureCached
 * serialises extraction across processes with a named mutex, and EnsureCachedLocked writes to a
 * temporary file before moving it into place. The file is hashed both before and after extraction,
 * and again just before loading. _module is guarded by the Sync lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace MelveLin
{
    internal static class NativeUiLibrary
    {
        internal const string ResourceName = "MelveLin.Native.cimgui.dll";
        /// <summary>
        /// Uppercase hex digest that Matches compares against. It also names the cache directory
        /// and the mutex.
        /// </summary>
        internal const string Hash = "8A8464F3707D59ED5D63D3102EB81D1A60BF844745DD2D87F064940DFB87108C";
        internal const string FileName = "melvelin_cimgui_1_89_7_8a8464f3.dll";
        private static readonly object Sync = new object();
        /// <summary>
        /// Zero until a load succeeds. Every later Load or LoadFromCacheRoot then returns at once.
        /// </summary>
        private static IntPtr _module;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        internal static void Load()
        {
            lock (Sync)
            {
                if (_module != IntPtr.Zero) return;
                string local = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(local)) throw new IOException(
                    "Windows LocalApplicationData is unavailable for the Brivaria QoL UI cache.");
                LoadFromCacheRoot(Path.Combine(local, "MelveLin", "Native"));
            }
        }

        internal static void LoadFromCacheRoot(string cacheRoot)
        {
            // An 8-byte IntPtr means a 64-bit process.
            if (IntPtr.Size != 8)
                throw new PlatformNotSupportedException("The settings UI requires Windows x64.");
            lock (Sync)
            {
                if (_module != IntPtr.Zero) return;
                string path = EnsureCached(cacheRoot);
                // The file stays open with read-only sharing while it is hashed and loaded, so it
                // cannot be rewritten between the check and the load.
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read))
                {
                    if (!Matches(stream))
                        throw new InvalidDataException(
                            "The cached Brivaria QoL UI library failed its checksum.");
                    // LoadLibraryEx returns zero on failure. SetLastError = true on the import is
                    // what makes GetLastWin32Error meaningful in the message.
                    _module = LoadLibraryEx(path, IntPtr.Zero, 0x00000008);
                    if (_module == IntPtr.Zero)
                        throw new DllNotFoundException("The embedded Brivaria QoL UI could not load from " +
                            path + ". Windows error " + Marshal.GetLastWin32Error() + ".");
                }
            }
        }

        internal static string EnsureCached(string cacheRoot)
        {
            // A named mutex in the session-local namespace coordinates extraction between
            // processes that use the same hash.
            using (Mutex mutex = new Mutex(false, @"Local\MelveLin.Native." + Hash))
            {
                bool owns = false;
                // An abandoned mutex counts as acquired, so a crash in another holder does not
                // block extraction.
                try { owns = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns) throw new IOException(
                    "Timed out waiting for the Brivaria QoL UI cache.");
                // The mutex is released only when it was acquired, even if extraction throws.
                try { return EnsureCachedLocked(cacheRoot); }
                finally { if (owns) mutex.ReleaseMutex(); }
            }
        }

        private static string EnsureCachedLocked(string cacheRoot)
        {
            string directory = Path.Combine(Path.GetFullPath(cacheRoot), Hash);
            string target = Path.Combine(directory, FileName);
            // A matching file already in place is reused without writing anything.
            if (MatchesFile(target)) return target;
            Directory.CreateDirectory(directory);
            // A unique temporary name, together with CreateNew, prevents two writers from sharing
            // a partial file.
            string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (Stream resource = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ResourceName))
                {
                    if (resource == null)
                        throw new InvalidDataException(
                            "MelveLin.dll is missing its embedded UI library. Replace it with the complete release DLL.");
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew,
                        FileAccess.ReadWrite, FileShare.None))
                    {
                        resource.CopyTo(output);
                        // Rewinds so the copied bytes themselves are hashed before they can
                        // replace the target.
                        output.Position = 0;
                        if (!Matches(output))
                            throw new InvalidDataException(
                                "The embedded Brivaria QoL UI library failed its checksum.");
                    }
                }
                try
                {
                    // File.Replace overwrites an existing target, and File.Move is used when no
                    // target exists.
                    if (File.Exists(target)) File.Replace(temp, target, null);
                    else File.Move(temp, target);
                }
                catch (IOException)
                {
                    // An IOException is tolerated when the target already matches the hash, and
                    // rethrown otherwise.
                    if (!MatchesFile(target)) throw;
                }
                if (!MatchesFile(target)) throw new InvalidDataException(
                    "The extracted Brivaria QoL UI library failed its checksum.");
                return target;
            }
            finally
            {
                // Cleanup errors are swallowed. After a successful move or replace, the temporary
                // file no longer exists.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static bool MatchesFile(string path)
        {
            if (!File.Exists(path)) return false;
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read,
                FileShare.Read))
                return Matches(stream);
        }

        private static bool Matches(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "") == Hash;
        }
    }
}
