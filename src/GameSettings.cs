/*
 * Holds the launcher's copy of the game client's settings and moves them between these properties
 * and registry DWORD values under each installed version's per-user client key, through the
 * Utilities read and write helpers. Loading reads only from the first installed version of the
 * first game, while saving writes the same values to every installed version of every game, so all
 * of them end up sharing one set. The values are grouped under the Networking\Debug, Options,
 * Sound and System Settings subkeys. Without an explicit game list, both directions fall back to
 * the application's game list.
 */
using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace CalmeFen
{
    public class GameSettings
    {
        /// <summary>
        /// Each boolean is stored in the registry as a DWORD.
        /// </summary>
        public bool BackgroundDownloadingEnabled { get; set; }
        public bool EnableChatLog { get; set; }
        public bool HighQualityShadows { get; set; }
        public bool HintsEnabled { get; set; }
        public int SceneShaderDetail { get; set; }
        public int ShaderDetail { get; set; }
        
        public bool ShowFPS { get; set; }

        public bool CameraLockedToTurret { get; set; }
        public bool DefaultToFirstPerson { get; set; }

        public bool AudioCinematicEnabled { get; set; }
        public int AudioCinematicVolume { get; set; }
        public bool AudioDialogueEnabled { get; set; }
        public int AudioDialogueVolume { get; set; }
        public bool AudioMusicEnabled { get; set; }
        public int AudioMusicVolume { get; set; }
        public bool AudioEnabled { get; set; }
        public int AudioVolume { get; set; }

        public int ShadowDetail { get; set; }
        public int TextureDetailReduction { get; set; }

        /// <summary>
        /// Only the first game is examined: if it has no installed versions, the outer break still
        /// ends the loop. In that case, or with an empty list, nothing is read and the properties
        /// keep their current values.
        /// </summary>
        public void LoadSettings(ObservableCollection<Game> games = null)
        {
            //Maybe in the future we'll support different settings for different versions.  Right now it's global
            if (games == null)
                games = AppGames();

            foreach (Game game in games)
            {
                foreach (GameVersion version in game.InstalledVersions)
                {
                    LoadSettings(version.ClientUserRegistryKey);
                    // Stops after the first installed version.
                    break;
                }
                // Runs even when the inner loop found nothing, so later games are never consulted.
                break;
            }
        }

        /// <summary>
        /// With no installed versions anywhere, nothing is written.
        /// </summary>
        public void SaveSettings(ObservableCollection<Game> games = null)
        {
            //Maybe in the future we'll support different settings for different versions.  Right now it's global
            if (games == null)
                games = AppGames();

            foreach (Game game in games)
                foreach (GameVersion version in game.InstalledVersions)
                    SaveSettings(version.ClientUserRegistryKey);
        }


        /// <summary>
        /// Apart from the methods above, so that they load App, and with it WPF, only when called
        /// without games.
        /// </summary>
        private static ObservableCollection<Game> AppGames()
        {
            // Requires App.Instance to exist, so it fails if called before the application has set
            // it.
            return App.Instance.GamesList.Games;
        }

        /// <summary>
        /// Several property names differ from their registry names: EnableChatLog is ClientChatLog,
        /// ShadowDetail is Shadow_Mode, TextureDetailReduction is Texture_Resolution, and the audio
        /// values use lowercase names with spaces. The third argument is false for toggles, 1 for
        /// detail levels and 75 for volumes. Any renamed key must be changed in SaveSettings too.
        /// </summary>
        private void LoadSettings(string basePath)
        {
            // GENERAL SETTINGS
            BackgroundDownloadingEnabled = Utilities.ReadRegDWordAsBool(basePath, "BackgroundDownloadingEnabled", false).Value;
            EnableChatLog = Utilities.ReadRegDWordAsBool(basePath, "ClientChatLog", false).Value;
            HighQualityShadows = Utilities.ReadRegDWordAsBool(basePath, "HighQualityShadows", false).Value;
            HintsEnabled = Utilities.ReadRegDWordAsBool(basePath, "HintsEnabled", false).Value;
            SceneShaderDetail = Utilities.ReadRegDWord(basePath, "SceneShaderDetail", 1).Value;
            ShaderDetail = Utilities.ReadRegDWord(basePath, "ShaderDetail", 1).Value;

            // NETWORKING SETTINGS
            ShowFPS = Utilities.ReadRegDWordAsBool(basePath + "\\Networking\\Debug", "ShowFps", false).Value;

            // OPTIONS SETTINGS
            CameraLockedToTurret = Utilities.ReadRegDWordAsBool(basePath + "\\Options", "CameraLockedToTurret", false).Value;
            DefaultToFirstPerson = Utilities.ReadRegDWordAsBool(basePath + "\\Options", "DefaultToFirstPerson", false).Value;
          
            // AUDIO SETTINGS
            AudioCinematicEnabled = Utilities.ReadRegDWordAsBool(basePath + "\\Sound", "cinematic enabled", false).Value;
            AudioCinematicVolume = Utilities.ReadRegDWord(basePath + "\\Sound", "cinematic volume", 75).Value;
            AudioDialogueEnabled = Utilities.ReadRegDWordAsBool(basePath + "\\Sound", "dialog enabled", false).Value;
            AudioDialogueVolume = Utilities.ReadRegDWord(basePath + "\\Sound", "dialog volume", 75).Value;
            AudioMusicEnabled = Utilities.ReadRegDWordAsBool(basePath + "\\Sound", "music enabled", false).Value;
            AudioMusicVolume = Utilities.ReadRegDWord(basePath + "\\Sound", "music volume", 75).Value;
            AudioEnabled = Utilities.ReadRegDWordAsBool(basePath + "\\Sound", "sound enabled", false).Value;
            AudioVolume = Utilities.ReadRegDWord(basePath + "\\Sound", "sound volume", 75).Value;

            // VIDEO OPTIONS
            ShadowDetail = Utilities.ReadRegDWord(basePath + "\\System Settings", "Shadow_Mode", 1).Value;
            TextureDetailReduction = Utilities.ReadRegDWord(basePath + "\\System Settings", "Texture_Resolution", 1).Value;
        }

        /// <summary>
        /// Mirrors LoadSettings key for key, and the helper overload is chosen by each property's
        /// type: bool or int.
        /// </summary>
        private void SaveSettings(string basePath)
        {
            // GENERAL OPTIONS
            Utilities.WriteRegDWord(basePath, "BackgroundDownloadingEnabled", BackgroundDownloadingEnabled);
            Utilities.WriteRegDWord(basePath, "ClientChatLog", EnableChatLog);
            Utilities.WriteRegDWord(basePath, "HighQualityShadows", HighQualityShadows);
            Utilities.WriteRegDWord(basePath, "HintsEnabled", HintsEnabled);
            Utilities.WriteRegDWord(basePath, "SceneShaderDetail", SceneShaderDetail);
            Utilities.WriteRegDWord(basePath, "ShaderDetail", ShaderDetail);

            // NETWORKING SETTINGS
            Utilities.WriteRegDWord(basePath + "\\Networking\\Debug", "ShowFps", ShowFPS);

            // OPTIONS SETTINGS
            Utilities.WriteRegDWord(basePath + "\\Options", "CameraLockedToTurret", CameraLockedToTurret);
            Utilities.WriteRegDWord(basePath + "\\Options", "DefaultToFirstPerson", DefaultToFirstPerson);

            // AUDIO SETTINGS
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "cinematic enabled", AudioCinematicEnabled);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "cinematic volume", AudioCinematicVolume);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "dialog enabled", AudioDialogueEnabled);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "dialog volume", AudioDialogueVolume);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "music enabled", AudioMusicEnabled);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "music volume", AudioMusicVolume);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "sound enabled", AudioEnabled);
            Utilities.WriteRegDWord(basePath + "\\" + "Sound", "sound volume", AudioVolume);

            // VIDEO OPTIONS
            Utilities.WriteRegDWord(basePath + "\\" + "System Settings", "Shadow_Mode", ShadowDetail);
            Utilities.WriteRegDWord(basePath + "\\" + "System Settings", "Texture_Resolution", TextureDetailReduction);
        }
    }
}
