/*
 * Sets up the test portal: Portal copies the site into a temporary folder, builds its SQLite
 * database from the SQL script, starts serve.sh and polls until the site answers. Browser wraps an
 * HttpClient with its own cookie jar and no automatic redirects, and each call blocks on .Result.
 * PortalCollection binds Portal to the "portal" collection, so one server serves every test in it.
 * Dispose stops that server and deletes the copied site.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace PortalTests
{
    /// <summary>
    /// Starts the portal (serve.sh: nginx and fastcgi-mono-server4) on a loopback port over a copy
    /// of the site, so that the tests' data stays out of the working tree.
    /// </summary>
    public class Portal : IDisposable
    {
        /// <summary>
        /// The port is fixed, so only one Portal can run at a time on a machine.
        /// </summary>
        public const int Port = 18080;
        /// <summary>
        /// The repository root, found by walking up from the test binaries to the folder that holds
        /// serve.sh.
        /// </summary>
        public static readonly string Top = FindTop();
        public readonly string Site;
        private readonly Process server;

        public Portal()
        {
            // A GUID in the folder name gives each run its own site copy.
            Site = Path.Combine(Path.GetTempPath(), "vap-site-" + Guid.NewGuid().ToString("N"));
            // The copy leaves out obj folders.
            Copy(Path.Combine(Top, "VAP_Portal", "src"), Site);
            Directory.CreateDirectory(Path.Combine(Site, "App_Data"));
            // The directory file is copied from the test data, overwriting any copy already there.
            File.Copy(Path.Combine(Top, "tests", "data", "directory.txt"), Data("directory.txt"), true);
            Directory.CreateDirectory(Path.Combine(Site, "tmp"));
            // Deleting first makes sqlite3 build the database from the script alone, rather than
            // run it against old tables. The command goes through sh -c because the script reaches
            // sqlite3 by input redirection.
            File.Delete(Data("vaportal.mdb"));
            Run("sh", "-c \"sqlite3 '" + Data("vaportal.mdb") + "' < '" + Path.Combine(Top, "VAP_Portal", "vaportal.sql") + "'\"");
            server = Process.Start(new ProcessStartInfo("bash", $"\"{Top}/serve.sh\" {Port} \"{Site}\"")
                { RedirectStandardOutput = true, RedirectStandardError = true });
            using HttpClient client = new HttpClient();
            // Polls for up to 120 × 500 ms = 60 s. Connection errors arrive as AggregateException
            // from .Result and count as not ready, like any status other than 200.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (client.GetAsync(Url("GetServerTime.aspx")).Result.StatusCode == HttpStatusCode.OK) return;
                }
                catch (AggregateException) { }
                Thread.Sleep(500);
            }
            throw new Exception("The portal did not start.");
        }

        /// <summary>Runs a program to its end and returns what it printed.</summary>
        public static string Run(string program, string arguments)
        {
            using Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit fails the calling test at this point.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// Publishes RemoteApp programs into the registry, as RemoteApp Manager does, always with the
        /// same RDP settings: the portal's process keeps the registry values it has read.
        /// </summary>
        public static void Publish(params string[] programs) =>
            Run("mono", $"\"{Top}/stubs/RemoteAppManager/bin/RemoteAppManager.exe\" 127.0.0.1 3391 \"\" " + string.Join(" ", programs.Select(p => "\"" + p + "\"")));

        public static string Url(string page) => $"http://127.0.0.1:{Port}/{page}";

        public string Data(string name) => Path.Combine(Site, "App_Data", name);

        /// <summary>A browser of its own: cookies kept, redirects not followed.</summary>
        public Browser NewBrowser() => new Browser();

        /// <summary>
        /// The sign-in must answer with a redirect, otherwise the test fails here.
        /// </summary>
        public Browser SignedIn(string domain, string user, string password)
        {
            Browser browser = new Browser();
            Assert.Equal(HttpStatusCode.Found, browser.SignIn(domain, user, password).StatusCode);
            return browser;
        }

        public void Dispose()
        {
            // The signal goes to the process that runs serve.sh. The fixture waits up to 10 s for
            // it to exit, then deletes the site copy.
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(10000);
            Directory.Delete(Site, true);
        }

        private static string FindTop()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "serve.sh"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Copies files level by level and recurses into each subfolder except those named obj.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) != "obj") Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    public class Browser
    {
        /// <summary>
        /// With redirects off, tests see the 302 and its Location header. The cookie container
        /// keeps the sign-in cookie across requests made by this browser.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });

        public HttpResponseMessage Get(string page) => client.GetAsync(Portal.Url(page)).Result;

        public HttpResponseMessage Post(string page, params string[] fields)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            // The fields alternate between name and value, so Post(page, "a", "1", "b", "2") sends
            // a=1&b=2.
            for (int i = 0; i < fields.Length; i += 2) form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return client.PostAsync(Portal.Url(page), new FormUrlEncodedContent(form)).Result;
        }

        public HttpResponseMessage Send(HttpRequestMessage request) => client.SendAsync(request).Result;

        public static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        public HttpResponseMessage SignIn(string domain, string user, string password) =>
            Post("Logon.aspx", "txtDomain", domain, "txtUsername", user, "txtPassword", password);

        /// <summary>Signs in through the demo page, which gives the groups Domain Admins and Administrators.</summary>
        public Browser DemoSignIn(string user)
        {
            // Returns the same browser, so a call can be chained as in
            // NewBrowser().DemoSignIn("admin1").Get(...).
            Assert.Equal(HttpStatusCode.Found, Post("demo/logon.aspx", "txtDomain", Environment.MachineName, "txtUsername", user).StatusCode);
            return this;
        }
    }

    /// <summary>
    /// Declares the collection that the test classes join by name, with Portal as its shared
    /// fixture.
    /// </summary>
    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<Portal> { }
}
