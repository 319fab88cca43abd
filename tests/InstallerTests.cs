/*
 * Runs the setup custom actions by starting an example executable under mono. The executable reads
 * and writes a metabase held as a text file, whose path it gets from DIRECTORY_FILE. Each test
 * gets its own temporary folder, holding the metabase, the site folder and the program-menu
 * folder. Backups go to one fixed folder under common application data, so the constructor clears
 * them first. An uninstall leaves backups in that folder, and a later install restores them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PortalTests
{
    /// <summary>The custom actions, run as the setup runner runs them, through the example.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// The folder is shared by every test and every run, so stale backup files from an earlier
        /// run would make the backup assertions pass on their own.
        /// </summary>
        private static readonly string Backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh temporary folder.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("vap-setup").FullName;
        private string Metabase => Path.Combine(work, "metabase.txt");
        /// <summary>
        /// The trailing slash means /targetdir is always passed with a separator at its end.
        /// </summary>
        private string Site => Path.Combine(work, "site") + "/";
        private string Link => Path.Combine(work, "menu", "VAPortal", "Go to VAPortal HomePage.url");

        public InstallerTests()
        {
            // Each metabase record starts with a dn line and holds one attribute per line, and a
            // blank line separates records. Site 1 binds port 8080 and already has a VAPortal
            // virtual directory.
            File.WriteAllText(Metabase, "dn: IIS://localhost/W3SVC/1\nServerBindings: :8080:\n\ndn: IIS://localhost/W3SVC/1/ROOT\nPath: /srv/www\n\n" +
                "dn: IIS://localhost/W3SVC/1/ROOT/VAPortal\nPath: /srv/www/VAPortal\n");
            Directory.CreateDirectory(Path.Combine(Site, "App_Data"));
            Directory.CreateDirectory(Path.GetDirectoryName(Link));
            Directory.CreateDirectory(Backups);
            File.Delete(Path.Combine(Backups, "vaportal_bak.mdb"));
            File.Delete(Path.Combine(Backups, "web_bak.config"));
        }

        /// <summary>
        /// Returns standard output without checking the exit code, unlike Portal.Run, so that tests
        /// can assert on the error text of a failing action.
        /// </summary>
        private string Setup(string action, params string[] parameters)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Portal.Top + "/InstallerCustomActions/example/bin/SetupExample.exe");
            start.ArgumentList.Add(action);
            foreach (string parameter in parameters) start.ArgumentList.Add(parameter);
            // MONO_IOMAP=all makes mono ignore case and accept backslashes in file paths.
            start.Environment["MONO_IOMAP"] = "all";
            // The registration step is looked up under SystemRoot, and the ScriptMaps assertion
            // below expects paths under this stub folder.
            start.Environment["SystemRoot"] = Path.Combine(Portal.Top, "stubs", "aspnet_regiis", "bin");
            start.Environment["DIRECTORY_FILE"] = Metabase;
            using Process process = Process.Start(start);
            // Output is read to the end before waiting for exit, so the child cannot block on a
            // full output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// With the default site the target is /LM/W3SVC/1, the site created by the constructor.
        /// </summary>
        private string Install(string site = "1") => Setup("install", new[] { "/targetsite=/LM/W3SVC/" + site, "/targetvdir=VAPortal", "/targetdir=" + Site,
            "/targetapppool=VAPortalPool", "/programMenuFolder=" + Path.Combine(work, "menu"), "/originalDatabase=" + Path.Combine(work, "cd", "vaportal.mdb") });

        [Fact]
        public void InstallRegistersScriptMapsAndTheApplicationPool()
        {
            Install();
            string metabase = "";
            // The test polls for up to 40 × 250 ms = 10 s, because the ScriptMaps line may be
            // written after the setup process has returned.
            for (int i = 0; i < 40 && !metabase.Contains("ScriptMaps: .aspx,"); i++)
            {
                Thread.Sleep(250);
                metabase = File.ReadAllText(Metabase);
            }
            // Cutting the text at the virtual directory's dn line keeps attributes of the site and
            // root records out of the assertions.
            string vdir = metabase.Substring(metabase.IndexOf("dn: IIS://localhost/W3SVC/1/ROOT/VAPortal"));
            Assert.Contains("AppPoolId: VAPortalPool", vdir);
            Assert.Contains("DefaultDoc: Default.aspx", vdir);
            Assert.Contains("ScriptMaps: .aspx," + Path.Combine(Portal.Top, "stubs", "aspnet_regiis", "bin") + @"\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll", vdir);

            // Without /targetsite the install writes this error to its output, and no later step
            // is asserted.
            Assert.Contains("IIS Site Name Not Specified!", Setup("install", "/targetvdir=VAPortal", "/targetdir=" + Site));
        }

        [Fact]
        public void InstallSetsTheApplicationPoolOnTheTargetSite()
        {
            // Adds a second site bound to port 8081, with its own root and VAPortal virtual
            // directory.
            File.AppendAllText(Metabase, "\ndn: IIS://localhost/W3SVC/2\nServerBindings: :8081:\n\ndn: IIS://localhost/W3SVC/2/ROOT\nPath: /srv/www2\n\n" +
                "dn: IIS://localhost/W3SVC/2/ROOT/VAPortal\nPath: /srv/www2/VAPortal\n");
            Install("2");
            string metabase = File.ReadAllText(Metabase);
            int site2 = metabase.IndexOf("dn: IIS://localhost/W3SVC/2\n");
            // Every record before site 2 belongs to site 1 and must not get an AppPoolId, so the
            // pool is set only on the targeted site.
            Assert.DoesNotContain("AppPoolId", metabase.Substring(0, site2));
            Assert.Contains("AppPoolId: VAPortalPool", metabase.Substring(metabase.IndexOf("dn: IIS://localhost/W3SVC/2/ROOT/VAPortal")));
        }

        [Fact]
        public void UninstallBacksUpTheDatabaseAndConfigAndRemovesTheLink()
        {
            File.WriteAllText(Path.Combine(Site, "App_Data", "vaportal.mdb"), "database");
            File.WriteAllText(Path.Combine(Site, "web.config"), "<configuration />");
            File.WriteAllText(Link, "[InternetShortcut]");

            // Uninstall copies the database and web.config into the backup folder, deletes
            // web.config and the menu link, and reports "uninstall done".
            Assert.Contains("uninstall done", Setup("uninstall", "/targetdir=" + Site, "/programMenuFolder=" + Path.Combine(work, "menu")));
            Assert.Equal("database", File.ReadAllText(Path.Combine(Backups, "vaportal_bak.mdb")));
            Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(Backups, "web_bak.config")));
            Assert.False(File.Exists(Path.Combine(Site, "web.config")));
            Assert.False(File.Exists(Link));
        }

        [Fact]
        public void CommitRestoresTheBackupsThenStopsAtWindowsPermissions()
        {
            // First an uninstall backs up the kept data. Then the site receives a fresh database,
            // as a reinstall would give it.
            File.WriteAllText(Path.Combine(Site, "App_Data", "vaportal.mdb"), "kept data");
            File.WriteAllText(Path.Combine(Site, "web.config"), "<configuration>kept</configuration>");
            Setup("uninstall", "/targetdir=" + Site, "/programMenuFolder=" + Path.Combine(work, "menu"));
            File.WriteAllText(Path.Combine(Site, "App_Data", "vaportal.mdb"), "new empty database");

            // Install copies both backups over the site files and removes the database backup. It
            // then fails at setting Windows permissions and reports PlatformNotSupportedException
            // in its output.
            Assert.Contains("PlatformNotSupportedException", Install());
            Assert.Equal("kept data", File.ReadAllText(Path.Combine(Site, "App_Data", "vaportal.mdb")));
            Assert.Equal("<configuration>kept</configuration>", File.ReadAllText(Path.Combine(Site, "web.config")));
            Assert.False(File.Exists(Path.Combine(Backups, "vaportal_bak.mdb")));
        }
    }
}
