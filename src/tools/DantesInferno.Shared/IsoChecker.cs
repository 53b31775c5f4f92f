/*
 * Checks that a disc image is a complete Xbox 360 Dante's Inferno disc before extraction starts.
 * Check tries each candidate partition start for the file-system magic and reads the root
 * directory location from the volume descriptor. It then walks the directory tree into a flat file
 * list and confirms the image is long enough for every file. Last, it confirms the required files
 * are present and checks that default.xex parses and carries the right title ID. Each step appends
 * to Report, and any failure goes through Fail, so the report shows everything done up to the
 * problem. The file list from Check is reused by VerifyExtracted, while InstalledRelease repeats
 * the hash and title checks on an already-extracted default.xex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DantesInferno
{
    // Before a 7 GB extraction, check that the file really is Dante's Inferno: an Xbox 360 disc
    // image from a known release, in full. Nothing here extracts anything; only the disc's list
    // of files, default.xex and a few sector reads at the partition starts.
    public static class IsoChecker
    {
        /// <summary>
        /// One file from the disc listing: Path is relative to the root with '/' separators, Offset
        /// is an absolute byte position in the image (partition start plus sector times 0x800), and
        /// Size is in bytes.
        /// </summary>
        public sealed class IsoFileEntry
        {
            public string Path;
            public long Offset;
            public long Size;
        }

        /// <summary>
        /// CanExtract becomes true only at the very end of a full pass of Check; on failure Problem
        /// holds the user-facing message, and Files keeps whatever had been listed before the
        /// failure.
        /// </summary>
        public sealed class IsoCheckResult
        {
            public bool CanExtract;
            public bool KnownRelease;
            public string Release = "";
            public string Problem;
            public List<string> Report = new List<string>();
            public List<IsoFileEntry> Files = new List<IsoFileEntry>();
        }

        /// <summary>
        /// Compared with the title ID parsed from default.xex; the mismatch message spells it out
        /// as 454108CF.
        /// </summary>
        public const uint DantesInfernoTitleId = 0x454108CF;

        /// <summary>
        /// Directory and file sector numbers are multiplied by this 2048-byte size to get byte
        /// offsets.
        /// </summary>
        const int SectorSize = 0x800;
        static readonly byte[] XdvdfsMagic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
        /// <summary>
        /// Candidate partition starts, tried in this order; the first one whose magic matches
        /// 0x10000 bytes further in is used.
        /// </summary>
        static readonly long[] PartitionOffsets = { 0, 0x0FD90000L, 0x02080000L, 0x18300000L };

        /// <summary>
        /// Matched case-insensitively against full paths, so these must sit in the root directory.
        /// </summary>
        static readonly string[] RequiredFiles =
        {
            "default.xex",
            "bigfile0.viv",
            "bigfile1.viv",
        };

        // The release the port is built and tested with.
        static readonly Dictionary<string, string> KnownXex = new Dictionary<string, string>
        {
            { "213F84F062658B3EED34D211F9DF973FBF569FB2", "Europe (En, De, It)" },
        };

        public static IsoCheckResult Check(string isoPath)
        {
            var result = new IsoCheckResult();
            result.Report.Add("ISO: " + isoPath);
            if (!File.Exists(isoPath))
            {
                return Fail(result, "The file does not exist.");
            }

            // Kept to compare against the furthest file end and to show sizes in MB in messages.
            long isoSize = new FileInfo(isoPath).Length;
            result.Report.Add(string.Format(CultureInfo.InvariantCulture, "Size: {0:N0} bytes", isoSize));

            using (var stream = new FileStream(isoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long partition = -1;
                foreach (long offset in PartitionOffsets)
                {
                    // MatchAt returns false instead of throwing when the image is too short, so a
                    // tiny file falls through to the other format checks.
                    if (MatchAt(stream, offset + 0x10000, XdvdfsMagic))
                    {
                        partition = offset;
                        break;
                    }
                }
                if (partition < 0)
                {
                    // These signatures only choose a more helpful message: the PS3 text is checked
                    // at the second sector, the package tags at offset 0.
                    if (MatchAt(stream, SectorSize, Encoding.ASCII.GetBytes("PlayStation3")))
                    {
                        return Fail(result, "This is a PlayStation 3 disc image. The port needs the Xbox 360 version of Dante's Inferno.");
                    }
                    if (MatchAt(stream, 0, Encoding.ASCII.GetBytes("LIVE")) ||
                        MatchAt(stream, 0, Encoding.ASCII.GetBytes("CON ")))
                    {
                        return Fail(result, "This is an Xbox 360 package (Games on Demand / DLC), not a disc image. The port needs the Xbox 360 disc ISO.");
                    }
                    return Fail(result, "This is not an Xbox 360 disc image (no Xbox 360 file system found). The file may be damaged, incomplete or in another format.");
                }
                result.Report.Add("Xbox 360 file system at 0x" + partition.ToString("X"));

                // The root directory's sector and size are read at bytes 20 and 24 of the
                // descriptor, right after the 20-byte magic, in host byte order via BitConverter.
                byte[] volume = ReadAt(stream, partition + 0x10000, 32);
                uint rootSector = BitConverter.ToUInt32(volume, 20);
                uint rootSize = BitConverter.ToUInt32(volume, 24);

                try
                {
                    // ReadDirectory fills result.Files. An EndOfStreamException means a directory
                    // lies past the end of the file and is reported as a truncated image; other
                    // exceptions, such as InvalidDataException, are reported as damage.
                    ReadDirectory(stream, partition, rootSector, rootSize, "", result.Files, 0);
                }
                catch (EndOfStreamException)
                {
                    // Sizes are shown in whole MiB, e.g. 3,221,225,472 bytes becomes 3,072.
                    return Fail(result, string.Format(CultureInfo.InvariantCulture,
                        "The ISO is incomplete ({0:N0} MB). A full Dante's Inferno image is about 7,476 MB. Download or dump it again.", isoSize / (1024 * 1024)));
                }
                catch (Exception e)
                {
                    return Fail(result, "The disc file system could not be read (" + e.Message + "). The image is probably damaged.");
                }

                result.Report.Add("Files: " + result.Files.Count);
                // This is the furthest byte any file reaches: a file at 0x1000 with size 0x800
                // ends at 0x1800, so a shorter image is truncated. With no files it is 0, and the
                // required-file check below reports the problem instead.
                long highest = result.Files.Count > 0 ? result.Files.Max(f => f.Offset + f.Size) : 0;
                if (highest > isoSize)
                {
                    result.Report.Add(string.Format(CultureInfo.InvariantCulture, "Files end at {0:N0} bytes", highest));
                    return Fail(result, string.Format(CultureInfo.InvariantCulture,
                        "The ISO is incomplete: it is {0:N0} MB but its files need {1:N0} MB. Download or dump it again.",
                        isoSize / (1024 * 1024), highest / (1024 * 1024)));
                }

                foreach (string required in RequiredFiles)
                {
                    if (!result.Files.Any(f => string.Equals(f.Path, required, StringComparison.OrdinalIgnoreCase)))
                    {
                        return Fail(result, required + " is missing from the ISO. This is not a complete Dante's Inferno disc image.");
                    }
                }

                IsoFileEntry xex = result.Files.First(f => string.Equals(f.Path, "default.xex", StringComparison.OrdinalIgnoreCase));
                // Reads at most 64 MiB into memory; that one copy is both hashed and parsed, so
                // the disc is read once.
                byte[] xexData = ReadAt(stream, xex.Offset, (int)Math.Min(xex.Size, 64 * 1024 * 1024));
                string xexHash;
                using (SHA1 sha1 = SHA1.Create())
                {
                    // Produces 40 uppercase hex digits without dashes, the same form as the
                    // KnownXex keys.
                    xexHash = BitConverter.ToString(sha1.ComputeHash(xexData)).Replace("-", "");
                }
                XexParser.XexInfo xexInfo = XexParser.Parse(new MemoryStream(xexData));
                if (xexInfo == null)
                {
                    return Fail(result, "default.xex in the ISO is damaged (not an Xbox 360 executable).");
                }
                result.Report.Add("default.xex SHA-1: " + xexHash);
                result.Report.Add("Title ID: " + xexInfo.TitleId.ToString("X8") +
                    ", media ID: " + xexInfo.MediaId.ToString("X8") +
                    ", region flags: " + xexInfo.Region.ToString("X8"));
                // Runs after parsing, so a well-formed image of another game fails here.
                if (xexInfo.TitleId != DantesInfernoTitleId)
                {
                    return Fail(result, "This ISO is another game (title ID " + xexInfo.TitleId.ToString("X8") +
                        "). The port needs Dante's Inferno (title ID 454108CF).");
                }
                string release;
                // A known hash gives the release name; otherwise the name comes from the xex
                // region flags. Unknown releases still pass with CanExtract true.
                result.KnownRelease = KnownXex.TryGetValue(xexHash, out release);
                result.Release = result.KnownRelease ? release : RegionName(xexInfo.Region);
                result.Report.Add(result.KnownRelease
                    ? "Release: " + release + " (the release the port is built and tested with)"
                    : "Release: " + result.Release + " (not tested; should work with the bundled Title Update)");
                result.CanExtract = true;
                return result;
            }
        }

        // The release of an already-extracted game, for the install screen. Null when the files
        // are missing or unreadable.
        public static string InstalledRelease(string gameDir)
        {
            // Any failure, such as a missing directory or unreadable file, returns null through
            // the catch.
            try
            {
                string xex = Path.Combine(gameDir, "default.xex");
                string hash;
                using (var stream = File.OpenRead(xex))
                using (SHA1 sha1 = SHA1.Create())
                {
                    // Streams the whole file into the hash instead of loading it into memory.
                    hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
                }
                string release;
                if (KnownXex.TryGetValue(hash, out release))
                {
                    return release;
                }
                // Parsed only when the hash is unknown, reading the file a second time by path.
                XexParser.XexInfo info = XexParser.Parse(xex);
                if (info == null)
                {
                    // Returns text rather than null, so the install screen can still show what was
                    // found.
                    return "damaged default.xex";
                }
                if (info.TitleId != DantesInfernoTitleId)
                {
                    return "not Dante's Inferno: title " + info.TitleId.ToString("X8");
                }
                return RegionName(info.Region) + ", untested";
            }
            catch
            {
                return null;
            }
        }

        // After extraction: did it run all the way through?
        public static List<string> VerifyExtracted(IsoCheckResult check, string gameDir)
        {
            // Only presence and byte length are compared, not content; an empty list means the
            // extraction finished.
            var problems = new List<string>();
            foreach (var entry in check.Files)
            {
                // Disc paths use '/', so they are converted to the local separator before being
                // joined under gameDir.
                string path = Path.Combine(gameDir, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    problems.Add(entry.Path + ": missing");
                    continue;
                }
                long size = new FileInfo(path).Length;
                if (size != entry.Size)
                {
                    problems.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1:N0} bytes instead of {2:N0}",
                        entry.Path, size, entry.Size));
                }
            }
            return problems;
        }

        /// <summary>
        /// Each byte of the flags maps to one region, added in PAL, NTSC-U, NTSC-J order:
        /// 0x00FF00FF gives "PAL/NTSC-U release", and 0 gives "unknown region".
        /// </summary>
        static string RegionName(uint region)
        {
            var parts = new List<string>();
            if ((region & 0x00FF0000) != 0)
            {
                parts.Add("PAL");
            }
            if ((region & 0x000000FF) != 0)
            {
                parts.Add("NTSC-U");
            }
            if ((region & 0x0000FF00) != 0)
            {
                parts.Add("NTSC-J");
            }
            return parts.Count > 0 ? string.Join("/", parts) + " release" : "unknown region";
        }

        /// <summary>
        /// Returns the same object so callers can write return Fail(...) in one step.
        /// </summary>
        static IsoCheckResult Fail(IsoCheckResult result, string problem)
        {
            result.CanExtract = false;
            result.Problem = problem;
            result.Report.Add("Problem: " + problem);
            return result;
        }

        // XDVDFS directory listing: each directory is a binary tree of entries, ordered by name.
        static void ReadDirectory(Stream stream, long partition, uint sector, uint size, string prefix,
            List<IsoFileEntry> files, int depth)
        {
            // The depth limit of 32 stops runaway recursion when subdirectories point back at each
            // other; a size of 0 is an empty directory.
            if (depth > 32 || size == 0)
            {
                return;
            }
            // The size is capped before it is used to allocate the buffer below.
            if (size > 16 * 1024 * 1024)
            {
                throw new InvalidDataException("directory too large");
            }
            byte[] data = ReadAt(stream, partition + (long)sector * SectorSize, (int)size);
            // Entries are walked with an explicit stack rather than in name order; visited stops
            // entry offsets that loop back from being read twice.
            var visited = new HashSet<int>();
            var pending = new Stack<int>();
            pending.Push(0);
            while (pending.Count > 0)
            {
                int offset = pending.Pop();
                // Each entry needs a 14-byte header: left, right, sector, size, attributes and
                // name length. Offsets that run past the data or were already seen are skipped
                // silently.
                if (offset + 14 > data.Length || !visited.Add(offset))
                {
                    continue;
                }
                // Child offsets are stored in 4-byte units, so left = 3 points at byte 12 of this
                // directory's data.
                ushort left = BitConverter.ToUInt16(data, offset);
                ushort right = BitConverter.ToUInt16(data, offset + 2);
                // An entry with both children 0xFFFF is padding.
                if (left == 0xFFFF && right == 0xFFFF)
                {
                    continue; // empty sector
                }
                uint entrySector = BitConverter.ToUInt32(data, offset + 4);
                uint entrySize = BitConverter.ToUInt32(data, offset + 8);
                byte attributes = data[offset + 12];
                int nameLength = data[offset + 13];
                // A name that runs past the data throws, and Check reports it as a damaged image.
                if (offset + 14 + nameLength > data.Length)
                {
                    throw new InvalidDataException("bad directory entry");
                }
                string name = Encoding.ASCII.GetString(data, offset + 14, nameLength);
                string path = prefix.Length == 0 ? name : prefix + "/" + name;
                // Attribute bit 0x10 is treated as a directory; its sector and size locate the
                // subdirectory's own entry table.
                if ((attributes & 0x10) != 0)
                {
                    ReadDirectory(stream, partition, entrySector, entrySize, path, files, depth + 1);
                }
                else
                {
                    // The offset is absolute: sector 0x20 in the partition at 0 gives byte
                    // 0x10000.
                    files.Add(new IsoFileEntry { Path = path, Offset = partition + (long)entrySector * SectorSize, Size = entrySize });
                }
                if (left != 0)
                {
                    pending.Push(left * 4);
                }
                if (right != 0)
                {
                    pending.Push(right * 4);
                }
            }
        }

        static bool MatchAt(Stream stream, long offset, byte[] expected)
        {
            // Checking the length first means probing never throws, even on files smaller than the
            // probe offset.
            if (offset + expected.Length > stream.Length)
            {
                return false;
            }
            return ReadAt(stream, offset, expected.Length).SequenceEqual(expected);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. Out-of-range requests or an
        /// early end throw EndOfStreamException, which Check turns into the "incomplete" message.
        /// </summary>
        static byte[] ReadAt(Stream stream, long offset, int count)
        {
            if (offset < 0 || offset + count > stream.Length)
            {
                throw new EndOfStreamException("read past the end of the image");
            }
            stream.Position = offset;
            byte[] data = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(data, done, count - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException("read past the end of the image");
                }
                done += read;
            }
            return data;
        }
    }
}
