/*
 * Checks that localised strings resolve, and that Resource.Load reads a games list from the
 * launcher's resource cache folder without the backend.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace CalmeFen.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void LocalisedStringsResolve()
        {
            Assert.Equal("Not logged in...", Localisation.LOGIN_STATUS_NOTLOGGEDIN);
            Assert.Equal("Logged in as {0}...", Localisation.LOGIN_STATUS_LOGGEDIN);
        }

        [Fact]
        public void ACachedGamesListLoadsWithoutTheBackend()
        {
            // The cache folder that Resource reads from
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Games\\Launcher\\resources");
            // A unique file name, so the test cannot clash with a games list already in the cache.
            string filename = "games_" + Guid.NewGuid().ToString("N") + ".xml";
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, filename), "<BELDEVIA_Games><Game id=\"apb\" name=\"APB\"><Version version=\"2.1.2.0\"/></Game></BELDEVIA_Games>");
            GameList games = null;

            // The assertion runs right after Load returns with no waiting, so the test expects the
            // callback to have run by then.
            Resource.Load(filename, (bSuccess, resource, userState) =>
            {
                if (bSuccess)
                    games = new GameList(resource.ResourceObject as XmlDocument);
            }, null, false, null);

            File.Delete(Path.Combine(cache, filename));
            // If the callback did not run or reported failure, games is still null and this line
            // throws instead of failing the assertion.
            Assert.NotNull(games.FindGameVersion("apb", new Version(2, 1, 2, 0)));
        }
    }
}
