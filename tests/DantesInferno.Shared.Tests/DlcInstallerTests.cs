/*
 * Builds content package headers as byte arrays, places them in folders and a zip archive under
 * the test's own Root, and runs DlcInstaller.Install against a drive folder there. The tests check
 * which packages land in the package folder and under what file names. They also check which are
 * skipped, counted as unknown or reported as errors, and what ListInstalled reads back. The first
 * test installs twice to show that a second run finds everything already present.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace DantesInferno.Tests
{
    public class DlcInstallerTests : TestData
    {
        // A content package header; its content ID is 20 bytes of id.
        static byte[] Package(string magic, uint contentType, uint titleId, string name, byte id)
        {
            // Each field is written at a fixed offset, so 0x491 bytes end right after the name
            // area at 0x411. A name longer than 64 UTF-16 characters (0x80 bytes) would overflow
            // the array and throw.
            byte[] package = new byte[0x491];
            Encoding.ASCII.GetBytes(magic).CopyTo(package, 0);
            Enumerable.Repeat(id, 20).ToArray().CopyTo(package, 0x32C);
            PutUInt32BE(package, 0x344, contentType);
            PutUInt32BE(package, 0x360, titleId);
            Encoding.BigEndianUnicode.GetBytes(name).CopyTo(package, 0x411);
            return package;
        }

        string Drive
        {
            get { return Path.Combine(Root, "drive"); }
        }

        [Fact]
        public void InstallsTheGamesDlcFromAFolderOnce()
        {
            const uint Dante = DlcInstaller.DantesInfernoTitleId;
            string downloads = Path.Combine(Root, "downloads");
            Directory.CreateDirectory(Path.Combine(downloads, "more"));
            string named = "0123456789ABCDEF0123456789ABCDEF01234567";
            // The file name is already 40 hex characters, and the assertions below show such a
            // name is kept on install. ListInstalled still reports the content ID from the header
            // (forty '1's).
            File.WriteAllBytes(Path.Combine(downloads, named), Package("LIVE", DlcInstaller.MarketplaceContent, Dante, "Trials of St. Lucia", 0x11));
            // A "CON " package with a plain file name is installed under its content ID, with 0x22
            // becoming forty '2's.
            File.WriteAllBytes(Path.Combine(downloads, "second.bin"), Package("CON ", DlcInstaller.MarketplaceContent, Dante, "Dark Forest", 0x22));
            File.WriteAllBytes(Path.Combine(downloads, "tu.bin"), Package("LIVE", DlcInstaller.TitleUpdate, Dante, "Title Update 1", 0x33));
            File.WriteAllBytes(Path.Combine(downloads, "save.bin"), Package("CON ", DlcInstaller.SavedGame, Dante, "Save", 0x44));
            // Placed in a subfolder, so the skip reason for it also shows that folders are
            // searched below their top level.
            File.WriteAllBytes(Path.Combine(downloads, "more", "other.bin"), Package("LIVE", DlcInstaller.MarketplaceContent, OtherGame, "Other DLC", 0x55));
            // Not a package; it is the single file counted in UnknownFiles.
            File.WriteAllText(Path.Combine(downloads, "readme.txt"), "thanks for downloading");

            DlcInstallResult first = DlcInstaller.Install(new[] { downloads }, Drive);

            Assert.Equal(new[] { "Dark Forest", "Trials of St. Lucia" }, first.Installed.OrderBy(s => s));
            // The package folder holds exactly the two installed packages, one keeping its hex
            // name and one named from its content ID.
            Assert.Equal(new[] { named, new string('2', 40) }, Directory.GetFiles(DlcInstaller.PackageFolder(Drive)).Select(Path.GetFileName).OrderBy(s => s));
            Assert.Equal(new[]
            {
                "Other DLC: not a Dante's Inferno package (title 4D5307E6)",
                "Save: a save game, not DLC",
                "Title Update 1: title update, already included with the game",
            }, first.Skipped.OrderBy(s => s));
            Assert.Equal(1, first.UnknownFiles);
            Assert.Empty(first.Errors);

            // The same inputs a second time: nothing is copied again, and both packages are
            // reported as already installed.
            DlcInstallResult second = DlcInstaller.Install(new[] { downloads }, Drive);
            Assert.Empty(second.Installed);
            Assert.Equal(new[] { "Dark Forest", "Trials of St. Lucia" }, second.AlreadyInstalled.OrderBy(s => s));

            Assert.Equal(new[] { "CON Dark Forest " + new string('2', 40), "LIVE Trials of St. Lucia " + new string('1', 40) },
                DlcInstaller.ListInstalled(Drive).Select(p => p.Magic + " " + p.DisplayName + " " + p.ContentId).OrderBy(s => s));
        }

        // Archives are opened with tar.exe, the stand-in in stubs/ on PATH.
        [Fact]
        public void InstallsFromArchivesAndReportsADamagedOne()
        {
            string archive = Path.Combine(Root, "dlc.zip");
            using (var zip = new ZipArchive(File.Create(archive), ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry("dlc/pack.bin").Open())
            {
                byte[] package = Package("LIVE", DlcInstaller.MarketplaceContent, DlcInstaller.DantesInfernoTitleId, "Archive DLC", 0x66);
                entry.Write(package, 0, package.Length);
            }
            string damaged = Path.Combine(Root, "damaged.7z");
            File.WriteAllText(damaged, "not an archive");
            // Temporary extraction folders are recorded before the install, so the assertion at
            // the end shows the install leaves none of its own behind, even with a failing
            // archive.
            string[] temps = Directory.GetDirectories(Path.GetTempPath(), "dantes_inferno_dlc_*");

            DlcInstallResult result = DlcInstaller.Install(new[] { archive, damaged }, Drive);

            Assert.Equal(new[] { "Archive DLC" }, result.Installed);
            Assert.True(File.Exists(Path.Combine(DlcInstaller.PackageFolder(Drive), new string('6', 40))));
            // The error starts with the input's file name, and the failing archive does not stop
            // the good one from installing.
            Assert.StartsWith("damaged.7z: could not open the archive", Assert.Single(result.Errors));
            Assert.Equal(temps, Directory.GetDirectories(Path.GetTempPath(), "dantes_inferno_dlc_*"));
        }
    }
}
