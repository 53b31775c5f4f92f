/*
 * Builds XEX2 headers and small XDVDFS disc images in memory, saves them as game.iso under the
 * test's Root, and runs IsoChecker's check, release naming and extraction verification on them.
 * Image lays out a volume descriptor and a root directory, and PutDirectory writes the directory
 * entries and file data sector by sector. The shared counter "next" hands out the next free
 * 0x800-byte sector. The tests then cut, damage or leave out parts of a good image and check the
 * problem text that comes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DantesInferno.Tests
{
    public class IsoCheckerTests : TestData
    {
        /// <summary>
        /// Region flags that the test at the first fact expects to be named "PAL release".
        /// </summary>
        const uint Pal = 0x00FE0000;

        // An XEX2 header: a first optional header that is not the execution info, then the
        // execution info block at 0x60 and the security info at 0x100.
        static byte[] Xex(uint titleId, uint region)
        {
            // 0x300 bytes cover the furthest field, the region at 0x100 + 0x178 = 0x278 through
            // 0x27B.
            byte[] xex = new byte[0x300];
            Encoding.ASCII.GetBytes("XEX2").CopyTo(xex, 0);
            // Security info offset at 0x10, then the optional header count at 0x14; the pairs
            // start at 0x18.
            PutUInt32BE(xex, 0x10, 0x100);
            PutUInt32BE(xex, 0x14, 2);
            // The first pair's key is not ExecutionInfoKey, so the parser has to step 8 bytes to
            // the second pair at 0x20.
            PutUInt32BE(xex, 0x18, 0x000103FF);
            PutUInt32BE(xex, 0x20, 0x00040006);
            // The pair's value is the block offset 0x60, so the media ID is read at 0x60 and the
            // title ID at 0x60 + 0xC = 0x6C.
            PutUInt32BE(xex, 0x24, 0x60);
            PutUInt32BE(xex, 0x60, 0x1234ABCD);
            PutUInt32BE(xex, 0x6C, titleId);
            PutUInt32BE(xex, 0x100 + 0x178, region);
            return xex;
        }

        // An XDVDFS image with its partition at 0: the volume descriptor in sector 32, the root
        // directory in sector 33, then the subfolders and the files' data. A path with a '/' puts
        // the file in that subfolder.
        static byte[] Image(params Tuple<string, byte[]>[] files)
        {
            var image = new MemoryStream();
            // Sector 32 is at 32 * 0x800 = 0x10000; the magic is followed by the root directory's
            // sector and size.
            Put(image, 0x10000, Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"));
            // BitConverter writes in the host's byte order, little-endian on x86, unlike the
            // big-endian XEX fields.
            Put(image, 0x10014, BitConverter.GetBytes(33u));
            Put(image, 0x10018, BitConverter.GetBytes(0x800u));
            // Sectors 32 and 33 are taken by the descriptor and the root directory, so allocation
            // starts at 34.
            uint next = 34;
            PutDirectory(image, 33, files, ref next);
            // Writing past the MemoryStream's end grows it and fills the gaps with zeros, so the
            // image ends at the last byte of file data written.
            return image.ToArray();
        }

        // One directory at the sector, each entry the right child of the one before; what the
        // entries hold goes in the sectors from next on.
        static void PutDirectory(Stream image, uint sector, IEnumerable<Tuple<string, byte[]>> files, ref uint next)
        {
            // The entry position in bytes; entries are packed one after another in this one
            // sector.
            long offset = sector * 0x800L;
            // Grouping by the first path segment keeps first-appearance order and puts
            // "media/intro.bik" under a single "media" entry.
            var entries = files.GroupBy(f => f.Item1.Split('/')[0]).ToList();
            for (int i = 0; i < entries.Count; i++)
            {
                string name = entries[i].Key;
                bool folder = entries[i].First().Item1.Contains('/');
                // Every entry gets its own starting sector; a subfolder uses it for its directory.
                uint start = next++;
                uint size = 0x800;
                if (folder)
                {
                    // The folder prefix and its '/' are stripped, so "media/intro.bik" becomes
                    // "intro.bik", and the recursion advances the shared next.
                    PutDirectory(image, start, entries[i].Select(f => Tuple.Create(f.Item1.Substring(name.Length + 1), f.Item2)), ref next);
                }
                else
                {
                    byte[] data = entries[i].First().Item2;
                    size = (uint)data.Length;
                    // A file takes its start sector plus size / 0x800 more, so 13 bytes take one
                    // sector and exactly 0x800 bytes take two.
                    next += size / 0x800;
                    Put(image, start * 0x800L, data);
                }
                // A 14-byte fixed part plus the name, rounded up to a multiple of 4: "default.xex"
                // gives 14 + 11 = 25, rounded to 28.
                int length = (14 + name.Length + 3) & ~3;
                // The right-child link in 4-byte units within the sector, with 0 on the last
                // entry; the first entry of 28 bytes links to 28 / 4 = 7.
                Put(image, offset + 2, BitConverter.GetBytes((ushort)(i + 1 < entries.Count ? (offset + length) % 0x800 / 4 : 0)));
                Put(image, offset + 4, BitConverter.GetBytes(start));
                Put(image, offset + 8, BitConverter.GetBytes(size));
                // Attribute 0x10 marks a directory, and the next byte is the name length.
                Put(image, offset + 12, new[] { (byte)(folder ? 0x10 : 0), (byte)name.Length });
                Put(image, offset + 14, Encoding.ASCII.GetBytes(name));
                offset += length;
            }
        }

        static void Put(Stream stream, long offset, byte[] data)
        {
            stream.Position = offset;
            stream.Write(data, 0, data.Length);
        }

        // Dante's Inferno's required files and one in a subfolder, with the given default.xex.
        static Tuple<string, byte[]>[] GameFiles(byte[] xex)
        {
            // bigfile1.viv comes after the folder, so its data lands last, at sector 38, after the
            // media directory and intro.bik.
            return new[]
            {
                Tuple.Create("default.xex", xex),
                Tuple.Create("bigfile0.viv", Encoding.ASCII.GetBytes("viv 0")),
                Tuple.Create("media/intro.bik", Encoding.ASCII.GetBytes("bink")),
                Tuple.Create("bigfile1.viv", Encoding.ASCII.GetBytes("viv 1, longer")),
            };
        }

        static byte[] GameImage(byte[] xex)
        {
            return Image(GameFiles(xex));
        }

        string Save(byte[] image)
        {
            // Every call writes the same path, so each later save replaces the image before the
            // next Check.
            string path = Path.Combine(Root, "game.iso");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void CheckListsTheFilesOfAGoodImageAndNamesItsRelease()
        {
            var files = GameFiles(Xex(IsoChecker.DantesInfernoTitleId, Pal));
            byte[] image = Image(files);

            IsoChecker.IsoCheckResult result = IsoChecker.Check(Save(image));

            // The problem text is the failure message if the image is refused.
            Assert.True(result.CanExtract, result.Problem);
            Assert.False(result.KnownRelease);
            Assert.Equal("PAL release", result.Release);
            // The report shows each ID as eight uppercase hex digits.
            Assert.Contains("Title ID: 454108CF, media ID: 1234ABCD, region flags: 00FE0000", result.Report);
            Assert.Equal(files.Length, result.Files.Count);
            foreach (var file in files)
            {
                IsoChecker.IsoFileEntry entry = result.Files.Single(f => f.Path == file.Item1);
                // Each entry's Offset and Size select exactly that file's bytes from the image,
                // since the partition starts at 0.
                Assert.Equal(file.Item2, image.Skip((int)entry.Offset).Take((int)entry.Size));
            }
        }

        [Fact]
        public void CheckRefusesWhatCannotBeExtracted()
        {
            // Asserts the refusal and hands back the problem text for the Contains checks below.
            Func<byte[], string> problem = image =>
            {
                IsoChecker.IsoCheckResult result = IsoChecker.Check(Save(image));
                Assert.False(result.CanExtract);
                return result.Problem;
            };
            byte[] good = GameImage(Xex(IsoChecker.DantesInfernoTitleId, Pal));

            Assert.Contains("does not exist", IsoChecker.Check(Path.Combine(Root, "none.iso")).Problem);
            // All zeros, so there is no magic at 0x10000.
            Assert.Contains("not an Xbox 360 disc image", problem(new byte[0x20000]));
            // 0x10800 bytes hold the descriptor sector but are under 1 MB, which the message shows
            // as 0 MB.
            Assert.Contains("incomplete (0 MB)", problem(good.Take(0x10800).ToArray()));
            // One byte short cuts the last file, the 13 bytes of bigfile1.viv in sector 38.
            Assert.Contains("its files need", problem(good.Take(good.Length - 1).ToArray()));
            Assert.Contains("bigfile1.viv is missing", problem(Image(GameFiles(Xex(IsoChecker.DantesInfernoTitleId, Pal)).Where(f => f.Item1 != "bigfile1.viv").ToArray())));
            // Data that does not start with "XEX2" makes XexParser return null, which the check
            // reports as damaged.
            Assert.Contains("default.xex in the ISO is damaged", problem(GameImage(Encoding.ASCII.GetBytes("XEX1 not an executable"))));
            Assert.Contains("another game (title ID 4D5307E6)", problem(GameImage(Xex(OtherGame, Pal))));
        }

        [Fact]
        public void InstalledReleaseReadsTheExtractedExecutable()
        {
            // The game folder is Root itself, holding only default.xex; region flags 0x000000FF
            // are expected to read as an untested NTSC-U release.
            File.WriteAllBytes(Path.Combine(Root, "default.xex"), Xex(IsoChecker.DantesInfernoTitleId, 0x000000FF));
            Assert.Equal("NTSC-U release, untested", IsoChecker.InstalledRelease(Root));

            File.WriteAllBytes(Path.Combine(Root, "default.xex"), Xex(OtherGame, Pal));
            Assert.Equal("not Dante's Inferno: title 4D5307E6", IsoChecker.InstalledRelease(Root));

            // A folder that does not exist gives null.
            Assert.Null(IsoChecker.InstalledRelease(Path.Combine(Root, "empty")));
        }

        [Fact]
        public void VerifyExtractedFindsCutShortAndMissingFiles()
        {
            byte[] image = GameImage(Xex(IsoChecker.DantesInfernoTitleId, Pal));
            IsoChecker.IsoCheckResult check = IsoChecker.Check(Save(image));
            string game = Path.Combine(Root, "game");
            // Copies each listed file's bytes out of the image, making an extraction that matches
            // exactly.
            foreach (var entry in check.Files)
            {
                string path = Path.Combine(game, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, image.Skip((int)entry.Offset).Take((int)entry.Size).ToArray());
            }
            Assert.Empty(IsoChecker.VerifyExtracted(check, game));

            // "viv 1, longer" is 13 bytes, so 5 bytes is reported as cut short, and the deleted
            // file as missing.
            File.WriteAllBytes(Path.Combine(game, "bigfile1.viv"), new byte[5]);
            File.Delete(Path.Combine(game, "media", "intro.bik"));
            // Paths are reported with '/' separators, as in the image.
            Assert.Equal(new[] { "bigfile1.viv: 5 bytes instead of 13", "media/intro.bik: missing" },
                IsoChecker.VerifyExtracted(check, game).OrderBy(p => p));
        }
    }
}
