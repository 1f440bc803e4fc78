/*
 * Builds one game from three Version nodes (two releases and one test version) and checks the
 * per-channel latest flags. It also covers the installed state read from the registry and install
 * folder, and launching the stub game.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CalmeFen.Tests
{
    public class GameTests : TestGame
    {
        private const string Versions = "<Version version=\"2.1.2.0\"/><Version version=\"2.1.3.0\"/><Version version=\"2.1.0.0\" test=\"true\"/>";

        [Fact]
        public void GamesXmlGivesEachVersionAndTheLatestOfEachChannel()
        {
            GameList games = ReadGames(Versions);

            GameVersion release212 = games.FindGameVersion(Id, new Version(2, 1, 2, 0));
            GameVersion release213 = games.FindGameVersion(Id, new Version(2, 1, 3, 0));
            GameVersion test210 = games.FindGameVersion(Id, new Version(2, 1, 0, 0));

            Assert.False(release212.IsTestVersion || release213.IsTestVersion);
            Assert.True(test210.IsTestVersion);
            Assert.False(release212.IsLatest);
            Assert.True(release213.IsLatest);
            Assert.True(test210.IsLatest);
            Assert.Null(games.FindGameVersion(Id, new Version(9, 0)));
            Assert.Null(games.FindGameVersion("nosuchgame", new Version(2, 1, 2, 0)));
            // Nothing is registered in this test, so no release counts as installed.
            Assert.Null(games.FindGame(Id).InstalledRelease);
        }

        [Fact]
        public void RegisteredVersionsAreInstalledUntilSetNotInstalled()
        {
            Register("2.1.2.0");
            Register("2.1.3.0");
            // The test version stays registered, but its folder is gone, so
            // EvaluateInstallationState fails its Directory.Exists check and treats it as not
            // installed.
            Directory.Delete(Register("2.1.0.0"));
            Game game = ReadGames(Versions).FindGame(Id);
            GameVersion release213 = game.GetVersion(new Version(2, 1, 3, 0));

            Assert.Equal(new[] { "2.1.2.0", "2.1.3.0" }, game.InstalledVersions.Select(v => v.ToString()));
            Assert.Same(release213, game.InstalledRelease);
            Assert.True(release213.IsLatestInstalled);
            Assert.False(game.GetVersion(new Version(2, 1, 2, 0)).IsLatestInstalled);
            Assert.Null(game.InstalledTest);
            // InstallDirectory gets a trailing separator appended to the registered folder.
            Assert.Equal(Path.Combine(Folder, "2.1.3.0") + Path.DirectorySeparatorChar, release213.InstallDirectory);
            Assert.Equal(GameVersion.State.STATE_INSTALLED, release213.CurrentState);

            release213.CurrentState = GameVersion.State.STATE_NOTINSTALLED;

            game = ReadGames(Versions).FindGame(Id);
            Assert.False(game.GetVersion(new Version(2, 1, 3, 0)).IsInstalled);
            Assert.Equal(new Version(2, 1, 2, 0), game.InstalledRelease.Version);
        }

        [Fact]
        public void InstalledStateReadsBackWhatTheInstallerRegistered()
        {
            GameVersion test210 = ReadGames(Versions).FindGameVersion(Id, new Version(2, 1, 0, 0));
            // STATE_INSTALLING is stored as given because it is neither STATE_INSTALLED nor
            // STATE_NOTINSTALLED.
            test210.CurrentState = GameVersion.State.STATE_INSTALLING;

            Register("2.1.0.0");
            // Because the version is not yet installed, this assignment re-runs
            // EvaluateInstallationState instead of storing the value. That picks up the
            // registration made just above.
            test210.CurrentState = GameVersion.State.STATE_INSTALLED;

            Assert.True(test210.IsInstalled);
            // StartsWith is used because InstallDirectory has a trailing separator.
            Assert.StartsWith(Path.Combine(Folder, "2.1.0.0"), test210.InstallDirectory);
        }

        [Fact]
        public void LaunchStartsTheInstalledGameWithItsArguments()
        {
            string installDir = Register("2.1.2.0");
            // The stub game from the test output writes the arguments it gets into args.txt beside
            // itself.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game.exe"), Path.Combine(installDir, "game.exe"));
            GameList games = ReadGames(Versions);

            games.FindGameVersion(Id, new Version(2, 1, 3, 0)).Launch();
            games.FindGameVersion(Id, new Version(2, 1, 2, 0)).Launch("+connect localhost:4848 +netplayername bob");

            string argsFile = Path.Combine(installDir, "args.txt");
            // Launch does not wait for the process, so the test polls up to 300 times every 100
            // ms, about 30 seconds. It waits for a non-empty file so it does not read args.txt
            // before the stub has written it.
            for (int i = 0; i < 300 && !(File.Exists(argsFile) && new FileInfo(argsFile).Length > 0); ++i)
                Thread.Sleep(100);
            // The stub joins its arguments with single spaces, so the split arguments come back as
            // the original string.
            Assert.Equal("+connect localhost:4848 +netplayername bob", File.ReadAllText(argsFile));
        }
    }
}
