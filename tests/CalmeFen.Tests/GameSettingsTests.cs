/*
 * Checks that GameSettings written for every installed version of a game load back unchanged. It
 * also checks what a registered version with no stored settings gives.
 */
using Xunit;

namespace CalmeFen.Tests
{
    public class GameSettingsTests : TestGame
    {
        [Fact]
        public void SavedSettingsLoadBackOnEveryInstalledVersion()
        {
            // Both versions are registered so that SaveSettings and LoadSettings act on two
            // installed versions.
            Register("1.0.0.0");
            Register("1.1.0.0");
            GameList games = ReadGames("<Version version=\"1.0.0.0\"/><Version version=\"1.1.0.0\"/>");
            // Every property is set away from the values a fresh load gives, so a field that is
            // dropped on save or load changes the comparison.
            GameSettings saved = new GameSettings
            {
                BackgroundDownloadingEnabled = true, EnableChatLog = true, HighQualityShadows = true, HintsEnabled = true,
                SceneShaderDetail = 3, ShaderDetail = 2, ShowFPS = true, CameraLockedToTurret = true, DefaultToFirstPerson = true,
                AudioCinematicEnabled = true, AudioCinematicVolume = 10, AudioDialogueEnabled = true, AudioDialogueVolume = 20,
                AudioMusicEnabled = true, AudioMusicVolume = 30, AudioEnabled = true, AudioVolume = 40,
                ShadowDetail = 4, TextureDetailReduction = 5,
            };
            saved.SaveSettings(games.Games);

            GameSettings loaded = new GameSettings();
            loaded.LoadSettings(games.Games);

            // Comparing the XML-serialized forms checks every serialized property in one
            // assertion.
            Assert.Equal(Xml(saved), Xml(loaded));
            Assert.Equal(40, Utilities.ReadRegDWord("HKEY_CURRENT_USER\\Software\\TorreLix\\" + Id + "_1.1.0.0\\Sound", "sound volume"));
        }

        [Fact]
        public void AVersionThatNeverRanReadsItsSettingsOffOrDefault()
        {
            Register("1.0.0.0");
            GameSettings settings = new GameSettings { AudioEnabled = true, ShowFPS = true };

            // The values set above are true, so passing this test means LoadSettings overwrites
            // them rather than keeping them.
            settings.LoadSettings(ReadGames("<Version version=\"1.0.0.0\"/>").Games);

            Assert.False(settings.AudioEnabled || settings.ShowFPS || settings.HintsEnabled);
            Assert.Equal(75, settings.AudioVolume);
            Assert.Equal(1, settings.ShadowDetail);
        }

        private static string Xml(GameSettings settings)
        {
            System.IO.StringWriter writer = new System.IO.StringWriter();
            new System.Xml.Serialization.XmlSerializer(typeof(GameSettings)).Serialize(writer, settings);
            return writer.ToString();
        }
    }
}
