/*
 * Reads Xbox 360 content package headers and copies Dante's Inferno marketplace packages into a
 * dashboard's DLC folder; it also declares small data types for installer options and disc image
 * checks. Install first expands its inputs through Collect and CollectFile, which recurse into
 * folders and unpack archives into temporary folders with the system tar. It then indexes the
 * packages already on the drive by content ID through ListInstalled. Each collected file is read
 * with ReadPackage and sorted into the installed, already installed, skipped or error lists of a
 * DlcInstallResult. The temporary folders are shared through one list and deleted in a finally
 * block once copying ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DantesInferno
{
    /// <summary>One choice in the installer's frame rate drop down.</summary>
    public class FrameRateOption
    {
        public string Label { get; set; }
        public int Value { get; set; }
    }

    /// <summary>A pack of extra downloadable content.</summary>
    public class DlcPackage
    {
        public string Path { get; set; }
        public string Magic { get; set; }
        public uint ContentType { get; set; }
        public uint TitleId { get; set; }
        public string DisplayName { get; set; }
        public string ContentId { get; set; }
    }

    /// <summary>What running the DLC installer did.</summary>
    public class DlcInstallResult
    {
        /// <summary>
        /// Each entry is the package's display name, or its file name when that is empty; Skipped
        /// and Errors entries also carry the reason after a colon.
        /// </summary>
        public List<string> Installed = new List<string>();
        public List<string> AlreadyInstalled = new List<string>();
        public List<string> Skipped = new List<string>();
        public List<string> Errors = new List<string>();
        /// <summary>
        /// Counts collected files that ReadPackage rejected, including files that could not be
        /// opened at all.
        /// </summary>
        public int UnknownFiles;
    }
    /// <summary>
    /// Reads the package header on an Xbox 360 content package and installs
    /// Dante's Inferno's downloadable content onto Aurora/HUD style dashboards.
    /// </summary>
    public static class DlcInstaller
    {
        public const uint DantesInfernoTitleId = 0x454108CF;

        // Content types in the package header.
        public const uint SavedGame = 0x00000001;
        public const uint MarketplaceContent = 0x00000002;
        public const uint TitleUpdate = 0x000B0000;

        /// <summary>
        /// A file with one of these extensions is extracted only when it does not itself parse as a
        /// content package.
        /// </summary>
        private static readonly string[] ArchiveExtensions = { ".zip", ".7z", ".rar", ".tar", ".gz", ".xz" };

        /// <summary>Where DLC is put on a dashboard build, relative to the drive root.</summary>
        public static string PackageFolder(string dlcRoot)
        {
            // For example, a root of E:\Content\0000000000000000 gives
            // E:\Content\0000000000000000\454108CF\00000002, with both IDs written as eight
            // uppercase hex digits.
            return Path.Combine(dlcRoot, DantesInfernoTitleId.ToString("X8"), MarketplaceContent.ToString("X8"));
        }

        /// <summary>Reads one package. Null when the file is not a content package.</summary>
        public static DlcPackage ReadPackage(string path)
        {
            try
            {
                // The buffer runs exactly to the end of the display name field: 0x411 + 128 =
                // 0x491.
                byte[] header = new byte[0x491];
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (stream.Length < header.Length) return null;
                    int total = 0;
                    // Stream.Read may return fewer bytes than asked, so it loops until the header
                    // is full; a zero read means the file ended early.
                    while (total < header.Length)
                    {
                        int read = stream.Read(header, total, header.Length - total);
                        if (read <= 0) return null;
                        total += read;
                    }
                }

                string magic = Encoding.ASCII.GetString(header, 0, 4);
                // The magic is four ASCII bytes; "CON " carries a trailing space, which the Trim
                // below removes from the stored value.
                if (magic != "LIVE" && magic != "PIRS" && magic != "CON ") return null;

                // The display name is UTF-16 big endian: 128 bytes, so 64 characters, cut at the
                // first NUL.
                string name = Encoding.BigEndianUnicode.GetString(header, 0x411, 128);
                int end = name.IndexOf('\0');
                if (end >= 0) name = name.Substring(0, end);

                // The content type and title ID are big-endian words at 0x344 and 0x360, and the
                // content ID is the 20 bytes at 0x32C written as 40 uppercase hex digits with the
                // dashes removed.
                return new DlcPackage
                {
                    Path = path,
                    Magic = magic.Trim(),
                    ContentType = ReadUInt32BE(header, 0x344),
                    TitleId = ReadUInt32BE(header, 0x360),
                    DisplayName = name.Trim(),
                    ContentId = BitConverter.ToString(header, 0x32C, 20).Replace("-", "")
                };
            }
            catch
            {
                // Any failure to open or read the file, such as a locked or missing file, is
                // reported the same way as a file that is not a package.
                return null;
            }
        }

        /// <summary>The DLC Dante's Inferno already has on a drive.</summary>
        public static List<DlcPackage> ListInstalled(string dlcRoot)
        {
            var found = new List<DlcPackage>();
            // A missing root gives an empty list, so Install then treats nothing as installed.
            if (!Directory.Exists(dlcRoot)) return found;

            // Every file under the root is scanned, not only PackageFolder, so matching packages
            // stored in other subfolders also count as installed.
            foreach (string file in Directory.GetFiles(dlcRoot, "*", SearchOption.AllDirectories))
            {
                DlcPackage package = ReadPackage(file);
                if (package != null && package.TitleId == DantesInfernoTitleId && package.ContentType == MarketplaceContent)
                    found.Add(package);
            }
            return found;
        }

        /// <summary>
        /// Copies downloaded DLC onto a drive. Accepts content packages, folders
        /// of them, and archives (unpacked with the tar that ships with Windows).
        /// Files already on the drive are left alone.
        /// </summary>
        public static DlcInstallResult Install(IEnumerable<string> inputs, string dlcRoot)
        {
            var result = new DlcInstallResult();
            var temps = new List<string>();
            try
            {
                var files = new List<string>();
                foreach (string input in inputs)
                    Collect(input, files, temps, result);

                string destination = PackageFolder(dlcRoot);
                // Grouping first keeps one package per content ID, so ToDictionary does not throw
                // when the drive holds duplicates.
                var installed = ListInstalled(dlcRoot).GroupBy(p => p.ContentId).ToDictionary(g => g.Key, g => g.First());

                foreach (string file in files)
                {
                    DlcPackage package = ReadPackage(file);
                    if (package == null)
                    {
                        result.UnknownFiles++;
                        continue;
                    }

                    string label = string.IsNullOrEmpty(package.DisplayName) ? Path.GetFileName(file) : package.DisplayName;

                    // Checks run in this order, so a foreign title is reported as such whatever
                    // its content type.
                    if (package.TitleId != DantesInfernoTitleId)
                    {
                        result.Skipped.Add(label + ": not a Dante's Inferno package (title " + package.TitleId.ToString("X8") + ")");
                        continue;
                    }
                    if (package.ContentType == TitleUpdate)
                    {
                        result.Skipped.Add(label + ": title update, already included with the game");
                        continue;
                    }
                    if (package.ContentType == SavedGame)
                    {
                        result.Skipped.Add(label + ": a save game, not DLC");
                        continue;
                    }
                    if (package.ContentType != MarketplaceContent)
                    {
                        result.Skipped.Add(label + ": not DLC (content type " + package.ContentType.ToString("X8") + ")");
                        continue;
                    }
                    // Matching is by content ID, not file name. Because a successful copy adds to
                    // this dictionary, the same package given twice in one run is installed once
                    // and then reported as already installed.
                    if (installed.ContainsKey(package.ContentId))
                    {
                        result.AlreadyInstalled.Add(label);
                        continue;
                    }

                    try
                    {
                        Directory.CreateDirectory(destination);
                        string fileName = Path.GetFileName(file);
                        // A file name that is not 40 to 42 hex digits is replaced by the 40-digit
                        // content ID; names that already match are kept.
                        if (!IsPackageName(fileName)) fileName = package.ContentId; // tidy the names
                        File.Copy(file, Path.Combine(destination, fileName), true);
                        installed[package.ContentId] = package;
                        result.Installed.Add(label);
                    }
                    catch (Exception e)
                    {
                        // A failed copy is recorded and the loop goes on with the next file.
                        result.Errors.Add(label + ": " + e.Message);
                    }
                }
            }
            finally
            {
                foreach (string temp in temps)
                {
                    // Cleanup failures are ignored so they cannot replace the result or an
                    // exception already thrown.
                    try { Directory.Delete(temp, true); } catch { }
                }
            }
            return result;
        }

        private static void Collect(string input, List<string> files, List<string> temps, DlcInstallResult result)
        {
            // An input that is neither an existing folder nor an existing file is dropped without
            // any message.
            if (Directory.Exists(input))
            {
                foreach (string file in Directory.GetFiles(input, "*", SearchOption.AllDirectories))
                    CollectFile(file, files, temps, result);
            }
            else if (File.Exists(input))
            {
                CollectFile(input, files, temps, result);
            }
        }

        private static void CollectFile(string file, List<string> files, List<string> temps, DlcInstallResult result)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            // Files without an archive extension are passed through unread; ReadPackage checks
            // them later in Install.
            if (!ArchiveExtensions.Contains(extension) || ReadPackage(file) != null)
            {
                files.Add(file);
                return;
            }

            // Each archive gets its own uniquely named temp folder. It is added to temps before
            // being created, so the finally block in Install deletes it even when extraction
            // fails.
            string temp = Path.Combine(Path.GetTempPath(), "dantes_inferno_dlc_" + Guid.NewGuid().ToString("N"));
            temps.Add(temp);
            Directory.CreateDirectory(temp);
            string error;
            if (!Extract(file, temp, out error))
            {
                result.Errors.Add(Path.GetFileName(file) + ": could not open the archive (" + error + "). Extract it yourself and add the files inside.");
                return;
            }

            // CollectFile recurses, so archives nested inside archives are unpacked too, each into
            // a new temp folder.
            foreach (string extracted in Directory.GetFiles(temp, "*", SearchOption.AllDirectories))
                CollectFile(extracted, files, temps, result);
        }

        // tar has shipped with Windows since 10 1803 and opens zip, 7z, rar and the rest.
        private static bool Extract(string archive, string destination, out string error)
        {
            error = null;
            try
            {
                // tar.exe is taken by full path from the Windows system folder rather than
                // searched for on PATH.
                var start = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe"),
                    Arguments = "-x -f " + QuoteArgument(archive) + " -C " + QuoteArgument(destination),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(start))
                {
                    // Standard error is read to the end before WaitForExit, so tar cannot block on
                    // a full pipe while this waits for it to exit.
                    string output = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode == 0) return true;
                    // tar's own message is preferred; with none, the exit code is given, for
                    // example "exit code 1".
                    error = string.IsNullOrWhiteSpace(output) ? "exit code " + process.ExitCode : output.Trim();
                    return false;
                }
            }
            catch (Exception e)
            {
                // Reached when Process.Start itself fails, for example when tar.exe is not in the
                // system folder.
                error = e.Message;
                return false;
            }
        }

        // Quotes one command line argument so it reaches the program as a single, literal value.
        private static string QuoteArgument(string value)
        {
            // Follows the usual Windows argument parsing rules, where backslashes are literal
            // unless they come before a quote. For example, C:\a b\ becomes "C:\a b\\" and a"b
            // becomes "a\"b".
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    // Backslashes are only counted here; how many to write depends on the
                    // character that follows them.
                    backslashes++;
                    continue;
                }
                // Before a quote, each pending backslash is doubled and one more is added, so the
                // quote is read as a literal character.
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                builder.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote is not read as escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private static bool IsPackageName(string name)
        {
            // Forty hex digits is the length of a content ID written by ReadPackage; up to 42 are
            // accepted.
            return name.Length >= 40 && name.Length <= 42 && name.All(Uri.IsHexDigit);
        }

        private static uint ReadUInt32BE(byte[] data, int offset)
        {
            // For example, the bytes 45 41 08 CF give 0x454108CF.
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }
    }

    /// <summary>A file inside the image's file system.</summary>
    public class IsoFileEntry
    {
        public string Path;
        public long Offset;
        public long Size;
    }

    /// <summary>The result of reading a disc image.</summary>
    public class IsoCheckResult
    {
        /// <summary>Whether the image's files can be extracted.</summary>
        public bool CanExtract;

        /// <summary>Why CanExtract is false, or null.</summary>
        public string Problem;

        public string Release;
        public bool KnownRelease;
        public List<IsoFileEntry> Files = new List<IsoFileEntry>();
        public List<string> Report = new List<string>();
    }
}
