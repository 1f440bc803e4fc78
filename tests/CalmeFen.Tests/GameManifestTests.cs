/*
 * Runs GameManifest on three inline manifests: a full 1.0 manifest, a 1.1 patch based on 1.0 and a
 * 1.2 patch based on 1.1. The tests check that patches apply in order, that a patch for the wrong
 * base version throws, and that ValidateFiles finds changed and missing files in a temporary
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace CalmeFen.Tests
{
    public class GameManifestTests
    {
        private const string Full =
            "<BELDEVIA_Game_Manifest version=\"1.0\">" +
            "<Dependency name=\"dx9\"/><Dependency name=\"vcredist\"/>" +
            "<File name=\"game.exe\" checksum=\"A1\" package=\"core\"/>" +
            "<File name=\"data/maps.mix\" checksum=\"B1\" package=\"maps\"/>" +
            "<File name=\"data/old.ini\" checksum=\"C1\" package=\"core\"/>" +
            "</BELDEVIA_Game_Manifest>";
        private const string Patch11 =
            "<BELDEVIA_Game_Manifest type=\"patch\" baseVersion=\"1.0\" version=\"1.1\">" +
            "<Dependency name=\"vcredist\" action=\"remove\"/><Dependency name=\"openal\"/>" +
            "<File name=\"GAME.EXE\" checksum=\"A2\" package=\"patch\"/>" +
            "<File name=\"data/old.ini\" action=\"remove\"/>" +
            "</BELDEVIA_Game_Manifest>";
        private const string Patch12 =
            "<BELDEVIA_Game_Manifest type=\"patch\" baseVersion=\"1.1\" version=\"1.2\">" +
            "<File name=\"game.exe\" checksum=\"A2\" package=\"core\" unchangedsince=\"1.1\"/>" +
            "<File name=\"data/maps.mix\" checksum=\"B3\" package=\"maps\"/>" +
            "<File name=\"data/new.ini\" checksum=\"D3\" package=\"core\"/>" +
            "</BELDEVIA_Game_Manifest>";

        private static XmlDocument Xml(string text)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(text);
            return xml;
        }

        [Fact]
        public void PatchesApplyInOrderOnTheFullManifest()
        {
            // The patches are listed in version order, and each patch's baseVersion is the version
            // the one before it produces.
            GameManifest manifest = new GameManifest("apb", Xml(Full), new List<XmlDocument> { Xml(Patch11), Xml(Patch12) });

            Assert.Equal(new Version(1, 2), manifest.GameVersion);
            // dx9 and vcredist come from 1.0; 1.1 removes vcredist and adds openal, so the result
            // is dx9 and openal.
            Assert.Equal(new[] { "dx9", "openal" }, manifest.Dependencies);
            // game.exe from 1.0 is replaced by GAME.EXE from 1.1, so names are expected to match
            // case-insensitively. The 1.2 entry marked unchangedsince 1.1 leaves it as "patch"
            // 1.1. 1.1 removes old.ini, 1.2 changes maps.mix to B3 and adds new.ini, which leaves
            // three files in manifest order.
            Assert.Equal(new[] { "GAME.EXE A2 patch 1.1", "data/maps.mix B3 maps 1.2", "data/new.ini D3 core 1.2" },
                manifest.Files.Select(f => f.Filename + " " + f.Checksum + " " + f.BasePackage + " " + f.BasePackageVersion));
        }

        [Fact]
        public void APatchForAnotherBaseVersionThrows()
        {
            // Patch12 is based on 1.1, but the full manifest is 1.0, so applying it straight on
            // top is expected to fail.
            Assert.Throws<InvalidOperationException>(() => new GameManifest("apb", Xml(Full), new List<XmlDocument> { Xml(Patch12) }));
        }

        [Fact]
        public async Task ValidateFilesReportsChangedAndMissingFiles()
        {
            // A unique folder ending in a separator, so the file names below can be appended
            // directly.
            string folder = Path.Combine(Path.GetTempPath(), "calmefen-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder + "data");
            File.WriteAllText(folder + "game.exe", "game");
            File.WriteAllText(folder + "data/maps.mix", "changed");
            string checksum = Utilities.ChecksumFile(folder + "game.exe");
            // Every checksum in the full manifest becomes the checksum of game.exe. That makes
            // game.exe valid, maps.mix (content "changed") invalid and data/old.ini missing.
            string manifestXml = Regex.Replace(Full, "checksum=\"\\w+\"", "checksum=\"" + checksum + "\"");
            GameManifest manifest = new GameManifest("apb", Xml(manifestXml));

            TaskCompletionSource<List<GameManifest.GameManifestFile>> done = new TaskCompletionSource<List<GameManifest.GameManifestFile>>();
            // ValidateFiles reports through a callback, and the TaskCompletionSource lets the test
            // await it.
            manifest.ValidateFiles(folder, (invalidFiles, error, userState) => done.SetResult(invalidFiles));
            List<GameManifest.GameManifestFile> invalid = await done.Task;

            // Deleted before the assertion, so the folder is removed even when the assertion
            // fails.
            Directory.Delete(folder, true);
            Assert.Equal(new[] { "data/maps.mix", "data/old.ini" }, invalid.Select(f => f.Filename));
        }
    }
}
