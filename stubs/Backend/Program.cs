// Stand-in for the launcher's backend server, so the launcher can be tried on one machine. It
// answers what BackendWebClient sends, from the data folder beside this file:
//   POST authenticate.php   act=login checks data/accounts.txt and starts a session cookie;
//                           act=cookies answers for the account of that cookie.
//   POST packageBroker.php  hands out a download key for a resource (data/resources/), a game
//                           package (data/games/ID/VERSION/), a launcher update (data/launcher/VERSION/)
//                           or a dependency (data/dependencies/).
//   GET  download.php       the bytes behind a download key.
// A game version's manifest.xml and its package zips (one per folder) are built from its folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace CalmeFen.Stubs.Backend
{
    public static class Program
    {
        private static string s_data;
        private static string s_self;
        private static readonly ConcurrentDictionary<string, string[]> s_sessions = new ConcurrentDictionary<string, string[]>();
        private static readonly ConcurrentDictionary<string, byte[]> s_downloads = new ConcurrentDictionary<string, byte[]>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            s_self = "http://localhost:" + port + "/";
            s_data = Path.Combine(SourceFolder(), "data");

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(s_self);
            listener.Start();
            Console.WriteLine("Stand-in backend on " + s_self + ", data in " + s_data);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static string SourceFolder([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(path);
        }

        private static void Handle(HttpListenerContext context)
        {
            string page = context.Request.Url.AbsolutePath.TrimStart('/');
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);

            if (page == "download.php")
            {
                byte[] bytes;
                if (s_downloads.TryGetValue(context.Request.QueryString["downloadkey"] ?? "", out bytes))
                    Send(context.Response, bytes);
                else
                    context.Response.StatusCode = 404;
                return;
            }

            Dictionary<string, string> form = ReadForm(context.Request);
            if (page == "authenticate.php")
                Send(context.Response, Json(Authenticate(form, context)));
            else if (page == "packageBroker.php")
                Send(context.Response, Json(Broker(form)));
            else
                context.Response.StatusCode = 404;
        }

        /// <summary>
        /// The client joins its fields without URL encoding, so they are split as they are.
        /// </summary>
        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                    form[pair.Substring(0, equals)] = pair.Substring(equals + 1);
            }
            return form;
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>
        /// Each line of accounts.txt: name, password MD5, id, display name, email, tester, staff,
        /// separated by tabs.
        /// </summary>
        private static object Authenticate(Dictionary<string, string> form, HttpListenerContext context)
        {
            string[] account = null;
            string act = Field(form, "act");
            if (act == "login")
            {
                account = File.ReadAllLines(Path.Combine(s_data, "accounts.txt"))
                    .Where(line => !line.StartsWith("#"))
                    .Select(line => line.Split('\t'))
                    .FirstOrDefault(a => a.Length >= 7 && a[0].Equals(Field(form, "id"), StringComparison.OrdinalIgnoreCase)
                                         && a[1].Equals(Field(form, "password"), StringComparison.OrdinalIgnoreCase));
                if (account != null)
                {
                    string session = Guid.NewGuid().ToString("N");
                    s_sessions[session] = account;
                    context.Response.AppendHeader("Set-Cookie", "session=" + session + "; Path=/");
                }
            }
            else if (act == "cookies")
            {
                Cookie session = context.Request.Cookies["session"];
                if (session != null)
                    s_sessions.TryGetValue(session.Value, out account);
            }

            if (account == null)
                return new Dictionary<string, object> { { "connect_status", act == "login" ? "WRONG_AUTH" : "NO_SESSION" } };

            return new Dictionary<string, object>
            {
                { "connect_status", "SUCCESS" },
                { "connect_id", int.Parse(account[2]) },
                { "connect_username", account[0] },
                { "connect_displayname", account[3] },
                { "connect_email", account[4] },
                { "beldevia_isTester", bool.Parse(account[5]) },
                { "beldevia_isStaff", bool.Parse(account[6]) },
            };
        }

        private static object Broker(Dictionary<string, string> form)
        {
            string package = Field(form, "package");
            byte[] bytes = null;
            switch (Field(form, "type"))
            {
                case "resource":
                    bytes = ReadFile(Path.Combine(s_data, "resources", package));
                    break;
                case "dependency":
                    bytes = ReadFile(Path.Combine(s_data, "dependencies", package));
                    break;
                case "launcher":
                    bytes = ZipFolder(Path.Combine(s_data, "launcher", Field(form, "launcher_version")));
                    break;
                case "game":
                    string version = Path.Combine(s_data, "games", Field(form, "game_id"), Field(form, "game_version"));
                    if (package == "manifest.xml")
                        bytes = Manifest(version, Field(form, "game_version"));
                    else if (package.EndsWith(".zip"))
                        bytes = ZipFolder(Path.Combine(version, Path.GetFileNameWithoutExtension(package)));
                    break;
            }

            if (bytes == null)
                return new Dictionary<string, object> { { "success", 0 } };

            string key = Guid.NewGuid().ToString("N");
            s_downloads[key] = bytes;
            return new Dictionary<string, object> { { "success", 1 }, { "downloadkey", key }, { "mirror", s_self } };
        }

        private static byte[] ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// The files of a folder by the names they have in its zip: relative, with forward slashes.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> EntryNames(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => new KeyValuePair<string, string>(Path.GetRelativePath(folder, path).Replace('\\', '/'), path));
        }

        private static byte[] ZipFolder(string folder)
        {
            if (!Directory.Exists(folder))
                return null;

            MemoryStream stream = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (KeyValuePair<string, string> file in EntryNames(folder))
                    zip.CreateEntryFromFile(file.Value, file.Key);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A full manifest: each file of each package folder with its SHA-256 in upper-case hex,
        /// as Utilities.ChecksumFile gives it.
        /// </summary>
        private static byte[] Manifest(string versionFolder, string version)
        {
            if (!Directory.Exists(versionFolder))
                return null;

            XElement manifest = new XElement("BELDEVIA_Game_Manifest", new XAttribute("version", version));
            foreach (string package in Directory.GetDirectories(versionFolder).OrderBy(path => path, StringComparer.Ordinal))
            {
                foreach (KeyValuePair<string, string> file in EntryNames(package))
                {
                    manifest.Add(new XElement("File",
                        new XAttribute("name", file.Key),
                        new XAttribute("checksum", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.Value)))),
                        new XAttribute("package", Path.GetFileName(package))));
                }
            }
            return Encoding.UTF8.GetBytes(manifest.ToString());
        }

        private static byte[] Json(object answer)
        {
            return JsonSerializer.SerializeToUtf8Bytes(answer);
        }

        private static void Send(HttpListenerResponse response, byte[] bytes)
        {
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
