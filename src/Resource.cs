/*
 * Fetches named resource files into a per-user cache folder and hands them to callers as loaded
 * objects through a callback. Load creates a Resource whose constructor either reads the cached
 * copy or first downloads it through the application's backend web client. LoadResource then turns
 * the file into an Icon, an XmlDocument or just its path, chosen by extension. Success, the
 * instance and the caller's userState are reported through ResourceLoadedHandler rather than
 * returned, and download progress goes to an optional progress handler.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using System.Drawing;

namespace CalmeFen
{
    class Resource
    {
        /// <summary>
        /// Cache folder shared by every instance; set once by the static constructor and combined
        /// with Filename to form FilePath.
        /// </summary>
        static private String ResourcePath;

        public delegate void ResourceDownloadingProgressHandler(long bytes, long totalBytes, Object userState);

        public delegate void ResourceLoadedHandler(Boolean bSuccess, Resource resource, Object userState);
        private ResourceLoadedHandler m_callback;
        private ResourceDownloadingProgressHandler m_progressCallback;

        /// <summary>
        /// Runs before the class is first used, so the folder exists before any file is checked,
        /// deleted or written there.
        /// </summary>
        static Resource()
        {
            ResourcePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Games\\Launcher\\resources");

            if (!Directory.Exists(ResourcePath))
            {
                Directory.CreateDirectory(ResourcePath);
            }
        }

        /// <summary>
        /// The new instance is not returned; callers get it only through the callback, which may
        /// run before Load returns when a cached file is loaded synchronously.
        /// </summary>
        public static void Load(String filename, ResourceLoadedHandler callback, Object userState = null, Boolean bForceDownload = false, ResourceDownloadingProgressHandler progressHandler = null)
        {
            new Resource(filename, callback, userState, bForceDownload, progressHandler);
        }

        public String Filename
        {
            get;
            private set;
        }

        public String FilePath
        {
            get
            {
                return Path.Combine(Resource.ResourcePath, Filename);
            }
        }
        
        public Object ResourceObject
        {
            get;
            private set;
        }

        public Object UserState
        {
            get;
            private set;
        }

        private Resource(String filename, ResourceLoadedHandler callback, Object userState = null, bool bForceDownload = false, ResourceDownloadingProgressHandler progressCallback = null)
        {
            this.Filename = filename;
            this.UserState = userState;
            m_callback = callback;
            m_progressCallback = progressCallback;

            // A forced refresh or a missing cached file goes to download; otherwise the cached
            // file is loaded directly.
            if (!bForceDownload && File.Exists(FilePath))
            {
                LoadResource();
            }
            else
            {
                DownloadResource();
            }
        }

        private void LoadResource()
        {
            // Load
            this.ResourceObject = FilePath;

            // Convert to object
            String fileExtension = null;
            // Captures the text after the last dot: "app.ico" gives "ico" and "a.tar.gz" gives
            // "gz", while "README" or ".ico" do not match because at least one character must
            // precede the dot.
            Match match = Regex.Match(Filename, ".+\\.([^\\.]+)$");

            if (match.Success)
            {
                fileExtension = match.Groups[1].Value;
            }

            if (fileExtension != null && fileExtension.Length > 0)
            {
                // The comparison is case-sensitive, so "APP.ICO" skips this branch and is reported
                // as a plain path.
                if (fileExtension.Equals("ico"))
                {
                    try
                    {
                        // 64x64 for Windows 7 taskbar
                        Icon icon = new Icon(this.FilePath, new System.Drawing.Size(64, 64));

                        this.ResourceObject = icon;

                        m_callback(true, this, this.UserState);
                    }
                    catch (Exception exception)
                    {
                        Utilities.LogError(new Exception("Failed to load icon from resource file \"" + this.Filename + "\"", exception));

                        m_callback(false, this, this.UserState);
                    }

                    // Returning here keeps the generic success callback at the end from firing a
                    // second time.
                    return;
                }
                else if (fileExtension.Equals("xml"))
                {
                    try
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        // With no resolver, Load does not fetch external DTDs or entities
                        // referenced by the file.
                        xmlDocument.XmlResolver = null;
                        xmlDocument.Load(this.FilePath);

                        this.ResourceObject = xmlDocument;

                        m_callback(true, this, this.UserState);
                    }
                    catch (Exception exception)
                    {
                        Utilities.LogError(new Exception("Failed to load icon from resource file \"" + this.Filename + "\"", exception));

                        m_callback(false, this, this.UserState);
                    }

                    return;
                }
            }

            // Other extensions, or none, succeed with ResourceObject left as the file path string.
            m_callback(true, this, this.UserState);
        }

        private void DownloadResource()
        {
            try
            {
                // Removes a stale cached copy first so a forced download starts from an empty
                // target.
                if (File.Exists(this.FilePath))
                {
                    File.Delete(this.FilePath);
                }

                App.Instance.BackendWebClient.DownloadResource(this.Filename, this.FilePath, delegate(String url, Exception error, Object us)
                {
                    if (error != null)
                    {
                        Utilities.LogError(new Exception("Failed to download resource file \"" + this.Filename + "\"", error));

                        // Deleting the partial file keeps a later Load from treating it as a valid
                        // cached copy.
                        File.Delete(this.FilePath);

                        m_callback(false, this, this.UserState);
                    }
                    else
                    {
                        // On success the downloaded file goes through the same conversion as a
                        // cached one, which then invokes the callback.
                        LoadResource();
                    }
                }, delegate(string url, long bytesRx, long bytesTotal, double averageSpeed, object us)
                {
                    // The progress handler is optional; the average speed from the client is
                    // dropped.
                    if (m_progressCallback != null)
                    {
                        m_progressCallback(bytesRx, bytesTotal, this.UserState);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                // Only failures while starting the download land here; transfer errors arrive
                // through the completion delegate above.
                Utilities.LogError(new Exception("Failed to start download of resource file \"" + this.Filename + "\"", exception));

                m_callback(false, this, this.UserState);
            }
        }
    }
}
