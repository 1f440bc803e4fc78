/*
 * Tests zip extraction and paths.ini writing inside TestGame's temporary folder, keyed by its
 * unique game id. Zip builds an archive in which each entry holds "contents of " plus its name.
 * Extract turns the callback of Utilities.ExtractZip into an awaitable task, keeping only the
 * success flag and error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace CalmeFen.Tests
{
    public class UtilitiesTests : TestGame
    {
        private string Zip(params string[] entryNames)
        {
            // A fresh name inside Folder lets several archives coexist, and Dispose removes them
            // all with the folder.
            string zipfile = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".zip");
            // Leaving the using block closes the archive, so the file is complete before its path
            // is returned.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipfile)))
            {
                foreach (string name in entryNames)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] data = Encoding.UTF8.GetBytes("contents of " + name);
                    zip.Write(data, 0, data.Length);
                }
            }
            return zipfile;
        }

        private static Task<Tuple<bool, string>> Extract(string zipfile, string outputDirectory, List<string> files)
        {
            TaskCompletionSource<Tuple<bool, string>> done = new TaskCompletionSource<Tuple<bool, string>>();
            // The task completes only when ExtractZip invokes this callback.
            Utilities.ExtractZip(zipfile, outputDirectory, files, (z, o, bSuccess, error, userState) => done.SetResult(Tuple.Create(bSuccess, error)));
            return done.Task;
        }

        [Fact]
        public async Task ExtractZipWritesOnlyTheListedEntries()
        {
            string output = Path.Combine(Folder, "out");

            // readme.txt is in the archive but not in the list, so it must not appear;
            // data/always.dat also needs its subfolder created.
            Tuple<bool, string> result = await Extract(Zip("game.exe", "data/always.dat", "readme.txt"), output, new List<string> { "data/always.dat", "game.exe" });

            // On failure the error text becomes the assertion message.
            Assert.True(result.Item1, result.Item2);
            Assert.Equal("contents of data/always.dat", File.ReadAllText(Path.Combine(output, "data", "always.dat")));
            Assert.True(File.Exists(Path.Combine(output, "game.exe")));
            Assert.False(File.Exists(Path.Combine(output, "readme.txt")));
        }

        [Fact]
        public async Task ExtractZipFailsOnAMissingListedFileOrAnEntryOutsideTheFolder()
        {
            string output = Path.Combine(Folder, "out");

            Tuple<bool, string> missing = await Extract(Zip("game.exe"), output, new List<string> { "game.exe", "data/always.dat" });
            // A null list is passed here, so only the "../" entry, which points one level above
            // output into Folder, can cause the failure.
            Tuple<bool, string> escaping = await Extract(Zip("game.exe", "../escaped.txt"), output, null);

            Assert.False(missing.Item1);
            Assert.False(escaping.Item1);
            Assert.False(File.Exists(Path.Combine(Folder, "escaped.txt")));
        }

        [Fact]
        public void WritePathsIniNamesTheVersionsClientAndServer()
        {
            // The test creates the data subfolder itself, because paths.ini is read back from
            // there.
            Directory.CreateDirectory(Path.Combine(Folder, "data"));
            GameVersion version = ReadGames("<Version version=\"2.1.2.0\"/>").FindGameVersion(Id, new Version(2, 1, 2, 0));

            Assert.True(GameVersionInstaller.WritePathsIni(Folder, version));

            string[] lines = File.ReadAllLines(Path.Combine(Folder, @"data\paths.ini"));
            Assert.Equal("[paths]", lines[0]);
            // The expected names match Register's key format: the id, an underscore and the
            // version, with _FDS added for the server.
            Assert.Contains("RegClient=" + Id + "_2.1.2.0", lines);
            Assert.Contains("RegFDS=" + Id + "_2.1.2.0_FDS", lines);
        }
    }
}
