/*
 * Holds an immutable record of one package of a game version: its name, the zip file name derived
 * from it, the files it requires and the version it patches from.
 */
using System.Collections.Generic;

namespace CalmeFen
{
    public class GamePackage
    {
        public string Name { get; private set; }
        /// <summary>
        /// Built on every read, so a Name of "base" yields "base.zip".
        /// </summary>
        public string Filename { get { return Name + ".zip"; } }
        public GameVersion GameVersion { get; private set; }
        public List<string> RequiredFiles { get; private set; }
        public GameVersion PatchesFrom { get; private set; }

        public GamePackage(string name, GameVersion gameVersion, List<string> requiredFiles, GameVersion patchesFrom)
        {
            Name = name;
            this.GameVersion = gameVersion;
            // The caller's list is stored by reference, so later changes to it show through
            // RequiredFiles.
            this.RequiredFiles = requiredFiles;
            this.PatchesFrom = patchesFrom;
        }
    }
}
