/*
 * Picks, checks and normalizes the install folder, reads the raf.json record that InstallJob
 * leaves there, and removes an install. A folder counts as installed when that record exists, and
 * the record's file list tells RunUninstall which files belong to SolviMex.
 */
using System.Text.Json;

namespace SolviMex.Updater
{
    /// <summary>
    /// Kurulum klasörü: varsayılanı, denetimi, mevcut kurulum ve kaldırma.
    /// </summary>
    public static class InstallTarget
    {
        internal const string Record = "raf.json";

        public static string DefaultDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolviMex");

        // Sondaki ayraçlar atılır; kök kök olarak kalır.
        public static string Normalize(string dir)
        {
            dir = dir.Trim();
            string trimmed = dir.TrimEnd('/', '\\');
            string root = Path.GetPathRoot(dir) ?? "";
            // " C:\Apps\\ " becomes "C:\Apps"; "/" trims to "", which is shorter than its root
            // "/", so "/" is kept.
            return trimmed.Length < root.Length ? root : trimmed;
        }

        /// <summary>
        /// Returns the error text, or null when valid. Empty and relative paths fail, and so does a
        /// path to an existing file; a folder that does not exist yet passes.
        /// </summary>
        public static string? Validate(string dir) =>
            !Path.IsPathFullyQualified(dir) || File.Exists(dir) ? Strings.T("setup.err.folder") : null;

        /// <summary>
        /// Checks existence only, so a corrupt record still counts as installed while
        /// ExistingVersion gives null.
        /// </summary>
        public static bool IsInstalled(string dir) => File.Exists(Path.Combine(dir, Record));

        public static string? ExistingVersion(string dir) => ReadRecord(dir)?.version;

        // Silinemeyen dosya (açık olan gibi) yerinde kalır.
        public static void RunUninstall(string dir, bool force)
        {
            // force skips the record, so only the shortcuts, the record and lang.txt are deleted
            // one by one before the whole folder goes.
            Shelf? record = force ? null : ReadRecord(dir);
            string?[] paths =
            [
                ShortcutPath(Environment.SpecialFolder.DesktopDirectory), ShortcutPath(Environment.SpecialFolder.Programs),
                .. record?.files.Select(f => Path.Combine(dir, f.path)) ?? [], Path.Combine(dir, Record), Path.Combine(dir, "lang.txt"),
            ];
            foreach (string? path in paths)
            {
                if (path != null)
                {
                    Quietly(() => File.Delete(path));
                }
            }
            Quietly(() =>
            {
                // Without force, the folder is removed only when no file remains in any subfolder;
                // empty subfolders do not block it.
                if (force || !Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
                {
                    Directory.Delete(dir, true);
                }
            });
        }

        /// <summary>
        /// Gives null when the special folder has no path on this system.
        /// </summary>
        internal static string? ShortcutPath(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            return path.Length > 0 ? Path.Combine(path, "SolviMex.url") : null;
        }

        private static Shelf? ReadRecord(string dir)
        {
            try
            {
                return JsonSerializer.Deserialize<Shelf>(File.ReadAllBytes(Path.Combine(dir, Record)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Quietly(Action delete)
        {
            try
            {
                delete();
            }
            catch (Exception)
            {
            }
        }
    }
}
