/*
 * Cleans up GoogleDrive* folders under Settings.AppDataDir. It first takes away any drive letter
 * mapped onto such a folder, then for each folder unregisters its cloud-files sync root and
 * deletes the folder tree, logging each result. Each step's failure is caught on its own, so one
 * stuck letter or folder doesn't stop the rest.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ExplorerNative
{
    /// <summary>
    /// Removes what an older version left behind for Google Drive: its folders under the
    /// program's data folder, their sync-root registrations, and drive letters pointing at them.
    /// </summary>
    internal static class LegacyCloudFiles
    {
        [Flags]
        private enum DosDeviceFlags : uint { RAW_TARGET_PATH = 0x1, REMOVE_DEFINITION = 0x2, EXACT_MATCH_ON_REMOVE = 0x4 }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DefineDosDeviceW(DosDeviceFlags flags, string deviceName, string targetPath);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
        private static extern int CfUnregisterSyncRoot(string syncRootPath);

        private static string[] OldRoots()
        {
            // A missing or unreadable data folder yields an empty list, so Sweep deletes nothing.
            try { return Directory.GetDirectories(Settings.AppDataDir, "GoogleDrive*"); }
            catch { return Array.Empty<string>(); }
        }

        public static void Sweep(Action<string> log)
        {
            var roots = OldRoots();
            // Letters are taken away before the folders are deleted, so none is left pointing at a
            // removed folder.
            SweepLetters(log);
            foreach (var root in roots)
            {
                // The returned HRESULT is ignored. The catch also covers a system where cldapi.dll
                // or the export can't be loaded.
                try { CfUnregisterSyncRoot(root); } catch { }
                try
                {
                    Directory.Delete(root, true);
                    log($"removed the old Google Drive folder {Path.GetFileName(root)}");
                }
                catch (Exception ex) { log($"the old Google Drive folder {Path.GetFileName(root)} is still there: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Takes away every drive letter that still points at an old Google Drive folder
        /// under the program's data folder.
        /// </summary>
        private static void SweepLetters(Action<string> log)
        {
            string root;
            // Trimming the trailing backslash makes the prefix test below exact. "C:\Data\App\"
            // becomes "C:\Data\App", which matches "C:\Data\App\GoogleDrive1" but not
            // "C:\Data\AppOld\GoogleDrive1".
            try { root = Path.GetFullPath(Settings.AppDataDir).TrimEnd('\\'); } catch { return; }
            var target = new char[1024];
            for (var c = 'A'; c <= 'Z'; c++)
            {
                var name = $"{c}:";
                string configured;
                try
                {
                    // Zero means the letter has no mapping or the query failed. Otherwise the
                    // buffer holds null-separated targets, and the first one is the current
                    // mapping.
                    var n = DriveLetter.QueryDosDeviceW(name, target, (uint)target.Length);
                    if (n == 0) continue;
                    configured = new string(target, 0, (int)n).Split('\0')[0];
                }
                catch { continue; }
                // Only targets in the "\??\" form are considered, which is how a letter mapped to
                // a folder path appears. Device targets of real drives are skipped.
                if (!configured.StartsWith("\\??\\", StringComparison.Ordinal)) continue;
                var path = configured["\\??\\".Length..].TrimEnd('\\');
                if (!path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                // Only the last path segment is tested, so a letter mapped to a subfolder inside a
                // GoogleDrive folder is left alone.
                if (!Path.GetFileName(path).StartsWith("GoogleDrive", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // With the raw, exact-match flags and the queried target, only this mapping is
                    // removed, not some other definition of the same letter.
                    DefineDosDeviceW(DosDeviceFlags.RAW_TARGET_PATH | DosDeviceFlags.REMOVE_DEFINITION | DosDeviceFlags.EXACT_MATCH_ON_REMOVE, name, configured);
                    log($"took away {name}, left pointing at an old Google Drive folder");
                }
                catch { }
            }
        }
    }
}
