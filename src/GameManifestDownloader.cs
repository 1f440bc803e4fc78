using System;
using System.Xml;
using System.Collections.Generic;

namespace CalmeFen {
	/// <summary>
	/// Class for downloading game manifests.
	/// 
	/// Implementation notes: for patch games, there will be a manifest for the base game, one for the current patch version,
	/// and one for each inbetween. Server's provide us with a pruned manifest that does not contain file who's hash ID remains
	/// constant between versions. This class is responsible for downloading the full set of manifests and compiling them into one
	/// manifest that can be used by an installer.
	/// </summary>
	public static class GameManifestDownloader {
		/// <summary>
		/// Delegate called when we have gotten one or all manifests.
		/// </summary>
		public delegate void GotManifest(GameManifest manifest, Exception error, object userState);

		/// <summary>
		/// Retrieves the manifest for the specified game version.
		/// </summary>
		public static void GetManifest(GameVersion gameVersion, string stagingDirectory, GotManifest gotManifestHandler, object userState) {
			if (gameVersion == null) {
				throw new ArgumentNullException("gameVersion");
			}

			if (gotManifestHandler == null) {
				throw new ArgumentNullException("gotManifestHandler");
			}

			if (App.Instance.InOfflineMode) {
				throw new InvalidOperationException("Cannot get game manifests whilst in offline mode");
			}

			DownloadManifestData(new ManifestDownloadData {
				gameVersion = gameVersion,
				gotManifestHandler = gotManifestHandler,
				userState = userState,
				stagingDirectory = stagingDirectory,
			});
		}

		private class ManifestDownloadData {
			public ManifestDownloadData patchManifestData;
			public XmlDocument xmlManifest;
			public GameVersion gameVersion;
			public GotManifest gotManifestHandler;
			public string stagingDirectory;
			public object userState;
		}

		private static void DownloadManifestData(ManifestDownloadData mdd) {
			App.Instance.BackendWebClient.DownloadGamePackage(
				"manifest.xml",
				mdd.gameVersion,
				mdd.stagingDirectory + "manifest.xml", 
				new BackendWebClient.RequestReadComplete((string url, Exception error, object userState) => {
					if (error != null) {
						mdd.gotManifestHandler(null, error, mdd.userState);
						return;
					}

					// Exceptions from parsing or recursing are reported through the handler; a
					// patch manifest without a baseVersion attribute fails here instead of being
					// thrown to the caller.
					try {
						mdd.xmlManifest = new XmlDocument();
						mdd.xmlManifest.Load(mdd.stagingDirectory + "manifest.xml");

						XmlNode manifestNode = mdd.xmlManifest.SelectSingleNode("/BELDEVIA_Game_Manifest");
						if (manifestNode.Attributes["type"] != null && manifestNode.Attributes["type"].Value.Equals("patch", StringComparison.OrdinalIgnoreCase)) {
							// A patch manifest needs its base, so a new record is linked back to
							// this one and the base is fetched next; the chain ends at the first
							// manifest that is not a patch.
							ManifestDownloadData nmdd = new ManifestDownloadData();
							nmdd.gameVersion = mdd.gameVersion.Game.GetVersion(Version.Parse(manifestNode.Attributes["baseVersion"].Value));
							nmdd.patchManifestData = mdd;
							nmdd.gotManifestHandler = mdd.gotManifestHandler;
							nmdd.userState = mdd.userState;
							// Each base goes into a subfolder named after its version, so every
							// manifest.xml in the chain keeps its own file instead of overwriting
							// the patch's.
							nmdd.stagingDirectory = mdd.stagingDirectory + nmdd.gameVersion.ToString() + "/";

							DownloadManifestData(nmdd);
						} else {
							CompileManifest(mdd);
						}
					} catch (Exception ex) {
						mdd.gotManifestHandler(null, ex, mdd.userState);
					}
				}), null, null);
		}

		private static void CompileManifest(ManifestDownloadData mdd) {
			List<XmlDocument> patchManifests = new List<XmlDocument>();
			ManifestDownloadData p;
			ManifestDownloadData requested = mdd;
			// The walk starts at the newest patch the base was reached from, so the list runs from
			// the patch nearest the base out to the one first requested.
			for (p = mdd.patchManifestData; p != null; p = p.patchManifestData) {
				patchManifests.Add(p.xmlManifest);
				requested = p;
			}

			GameManifest manifest = null;
			try {
				manifest = new GameManifest(mdd.gameVersion.Game.ID, mdd.xmlManifest, patchManifests);
				// The merged result must describe the requested version, not the base this record
				// holds, so compare against the version first asked for.
				if (manifest.GameVersion != requested.gameVersion.Version) {
					throw new InvalidOperationException("Compiled manifest version " + manifest.GameVersion + " did not match expected version " + requested.gameVersion.Version);
				}
			} catch (Exception ex) {
				mdd.gotManifestHandler(null, ex, mdd.userState);
				return;
			}

			// The handler is called outside this try, but DownloadManifestData's catch still
			// reports an exception thrown by the handler back to it.
			mdd.gotManifestHandler(manifest, null, mdd.userState);
		}
	}
}
