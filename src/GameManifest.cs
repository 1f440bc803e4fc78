/*
 * Builds an in-memory list of files and dependencies for one game version from an XML manifest,
 * optionally rolls it forward through patch manifests, and can check files on disk against their
 * recorded checksums. The XML constructor loads the base manifest first, which sets GameVersion,
 * and then applies each patch in list order. Each patch must start exactly at the current
 * GameVersion and moves GameVersion to its own version, so the patches must form an ordered chain.
 * Files and Dependencies are shared state that both loaders change in place. ValidateFiles reads
 * Files on a pool thread and reports back through an AsyncOperation captured when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading;
using System.ComponentModel;

namespace CalmeFen
{
    public class GameManifest
    {
        /// <summary>
        /// The XML constructor always sets Composite and the version-only constructor sets Full.
        /// </summary>
        public const string MANIFEST_TYPE_FULL = "Full";
        public const string MANIFEST_TYPE_PATCH = "Patch";
        public const string MANIFEST_TYPE_COMPOSITE = "Composite";

        public string GameID { get; private set; }

        public Version GameVersion { get; private set; }

        /// <summary>
        /// Readonly, so it is fixed by whichever constructor ran.
        /// </summary>
        public readonly string ManifestType;

        public List<string> Dependencies { get; private set; }

        /// <summary>
        /// Each entry records the package and version that last supplied the file.
        /// </summary>
        public List<GameManifestFile> Files { get; private set; }

        /// <summary>
        /// The order matters because LoadManifest sets GameVersion, and each patch is checked
        /// against it: with base 1.0, patches 1.0→1.1 then 1.1→1.2 succeed, but the reversed list
        /// throws on the first patch.
        /// </summary>
        public GameManifest(string gameID, XmlDocument xmlManifest, List<XmlDocument> xmlManifestPatches = null)
        {
            GameID = gameID;

            Dependencies = new List<string>();
            Files = new List<GameManifestFile>();
            ManifestType = MANIFEST_TYPE_COMPOSITE;
            LoadManifest(xmlManifest);

            if (xmlManifestPatches != null)
                foreach (XmlDocument xmlManifestPatch in xmlManifestPatches)
                    LoadManifestPatch(xmlManifestPatch);
        }

        /// <summary>
        /// Creates an empty manifest with no files or dependencies, for callers that fill Files
        /// themselves.
        /// </summary>
        public GameManifest(string gameID, Version gameVersion)
        {
            GameID = gameID;
            GameVersion = gameVersion;
            Dependencies = new List<string>();
            Files = new List<GameManifestFile>();
            ManifestType = MANIFEST_TYPE_FULL;
        }

        private void LoadManifest(XmlDocument xmlManifest)
        {
            // A root element with another name or a missing version attribute gives a null node
            // and a NullReferenceException, and a malformed value makes Version.Parse throw.
            GameVersion = Version.Parse(xmlManifest.SelectSingleNode("/BELDEVIA_Game_Manifest").Attributes["version"].Value);

            XmlNodeList xmlNodeListDependencies = xmlManifest.SelectNodes("/BELDEVIA_Game_Manifest/Dependency");
            foreach (XmlNode xmlNode in xmlNodeListDependencies)
            {
                // Unlike the patch loader, this does not skip duplicate names.
                Dependencies.Add(xmlNode.Attributes["name"].Value);
            }

            XmlNodeList xmlNodeListFiles = xmlManifest.SelectNodes("/BELDEVIA_Game_Manifest/File");
            foreach (XmlNode xmlNode in xmlNodeListFiles)
            {
                // Every base file is stamped with the manifest's own version, and all three
                // attributes must be present.
                GameManifestFile thisFile = new GameManifestFile(xmlNode.Attributes["name"].Value, xmlNode.Attributes["checksum"].Value, GameVersion, xmlNode.Attributes["package"].Value);
                Files.Add(thisFile);
            }
        }

        private void LoadManifestPatch(XmlDocument xmlManifestPatch)
        {
            // A patch root needs both baseVersion and version.
            Version baseVersion = Version.Parse(xmlManifestPatch.SelectSingleNode("/BELDEVIA_Game_Manifest").Attributes["baseVersion"].Value);
            Version newVersion = Version.Parse(xmlManifestPatch.SelectSingleNode("/BELDEVIA_Game_Manifest").Attributes["version"].Value);

            // System.Version compares every component, so a base of "1.0" does not match a
            // GameVersion of "1.0.0", and the patch is rejected.
            if (baseVersion != GameVersion)
                throw new InvalidOperationException("Cannot apply a patch for version " + baseVersion.ToString() + " to a manifest for version " + GameVersion.ToString());
            else if (newVersion <= baseVersion)
                throw new InvalidOperationException("Cannot apply a patch with a lower version number than the current manifest (" + newVersion + " < " + baseVersion + ")");

            XmlNodeList xmlNodeListDependencies = xmlManifestPatch.SelectNodes("/BELDEVIA_Game_Manifest/Dependency");
            foreach (XmlNode xmlNode in xmlNodeListDependencies)
            {
                // The remove action is matched case-insensitively. List.Remove drops only the
                // first equal name and does nothing if it is absent. Dependency names are compared
                // case-sensitively here, unlike file names below.
                if (xmlNode.Attributes["action"] != null && xmlNode.Attributes["action"].Value.Equals("remove", StringComparison.OrdinalIgnoreCase))
                    Dependencies.Remove(xmlNode.Attributes["name"].Value);
                else if (!Dependencies.Contains(xmlNode.Attributes["name"].Value))
                    Dependencies.Add(xmlNode.Attributes["name"].Value);
            }

            XmlNodeList xmlNodeListFiles = xmlManifestPatch.SelectNodes("/BELDEVIA_Game_Manifest/File");
            foreach (XmlNode xmlNode in xmlNodeListFiles)
            {
                // A linear, case-insensitive search that keeps the first file with the same name.
                GameManifestFile existingFile = null;
                foreach (GameManifestFile checkFile in Files)
                    if (checkFile.Filename.Equals(xmlNode.Attributes["name"].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        existingFile = checkFile;
                        break;
                    }

                // A remove entry for a file that is not in the list is ignored.
                if (xmlNode.Attributes["action"] != null && xmlNode.Attributes["action"].Value.Equals("remove", StringComparison.OrdinalIgnoreCase)) //this is a file that was removed.
                {
                    if (existingFile != null)
                        Files.Remove(existingFile);
                }
                else if (existingFile == null) //this is a new file.
                {
                    // A new file is attributed to the patch's version, not the base version.
                    existingFile = new GameManifestFile(xmlNode.Attributes["name"].Value, xmlNode.Attributes["checksum"].Value, newVersion, xmlNode.Attributes["package"].Value);
                    Files.Add(existingFile);
                }
                else
                {
                    if (xmlNode.Attributes["unchangedsince"] != null)
                    {
                        Version affectedByLastChange = null;
                        // An entry is skipped only when the value parses and is at or below the
                        // base: with base 1.2, unchangedsince 1.1 skips the entry, while 1.3 or an
                        // unparsable value falls through to the update below.
                        if (Version.TryParse(xmlNode.Attributes["unchangedsince"].Value, out affectedByLastChange) && affectedByLastChange <= baseVersion)
                            continue; //this file was changed before the base version so we can skip it
                    }

                    // When the entry has a package, the record is overwritten in place, and
                    // Filename takes the patch's casing. When it has none, the exception below
                    // leaves the constructor, so no manifest object is returned.
                    if (xmlNode.Attributes["package"] != null)
                    { //this is a file that needs updating.
                        existingFile.Filename = xmlNode.Attributes["name"].Value;
                        existingFile.Checksum = xmlNode.Attributes["checksum"].Value;
                        existingFile.BasePackage = xmlNode.Attributes["package"].Value;
                        existingFile.BasePackageVersion = newVersion;
                    }
                    else
                    { //this is a file that requires specific patch hunks from a previous or future version.
                        throw new NotSupportedException();
                    }
                }
            }

            // The version advances only after every entry is processed, and the next patch's
            // baseVersion must equal this value.
            GameVersion = newVersion;
        }

        public delegate void ValidateFilesComplete(List<GameManifestFile> invalidFiles, Exception error, Object userState);

        /// <summary>
        /// Paths are built by plain concatenation, so the directory must end with a separator.
        /// Files must not change while the check runs, because the pool thread enumerates it. In
        /// this code the handler always receives null as the error.
        /// </summary>
        public void ValidateFiles(string directory, ValidateFilesComplete handler, object userState = null)
        {
            // The operation captures the caller's synchronization context, so on a UI thread the
            // handler runs back on that thread. The caller's userState travels through the closure
            // instead of through the operation.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem((Object o) =>
            {
                List<GameManifestFile> invalidFiles = new List<GameManifestFile>();
                foreach (GameManifestFile file in Files)
                    if (file.Checksum != Utilities.ChecksumFile(directory + file.Filename))
                        invalidFiles.Add(file);

                // PostOperationCompleted also ends the operation, so it can only be posted once.
                asyncOp.PostOperationCompleted((Object a) =>
                {
                    handler(invalidFiles, null, userState);
                }, null);
            });
        }

        /// <summary>
        /// Mutable per-file record, which the patch loader updates in place.
        /// </summary>
        public class GameManifestFile
        {
            public string Filename { get; set; }
            public string Checksum { get; set; }
            public Version BasePackageVersion { get; set; }
            public string BasePackage { get; set; }

            /// <summary>
            /// Each entry pairs a (Version, Version) tuple with a string. The constructor starts
            /// both lists empty, and the loaders in this class do not add to them.
            /// </summary>
            public List<KeyValuePair<Tuple<Version, Version>, string>> postBasePackagePatches;
            public List<KeyValuePair<Tuple<Version, Version>, string>> preBaseVersionPatches;

            public GameManifestFile(string filename, string checksum, Version version, string package)
            {
                Filename = filename;
                Checksum = checksum;
                BasePackageVersion = version;
                BasePackage = package;

                postBasePackagePatches = new List<KeyValuePair<Tuple<Version, Version>, string>>();
                preBaseVersionPatches = new List<KeyValuePair<Tuple<Version, Version>, string>>();
            }
        }
    }
}
