/*
 * Drives the portal's RemoteApp administration over HTTP, with each test signing in through the
 * shared Portal fixture and most of them reading pages back through Rows. Programs published into
 * the registry are imported, listed and deleted, then viewed, edited and added through
 * TSAppEdit.aspx, and the Mono registry directory is checked to see each change reach the
 * TsAppAllowList keys. Folder permissions are checked per user, launches are posted and cleared,
 * and settings and licence saves are checked against the page and web.config. The tests share one
 * site, database and registry, so what one adds can show up in another's listings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PortalTests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, and they receive the
    /// one Portal instance the collection shares, whose database, files and registry these tests
    /// change.
    /// </summary>
    [Collection("portal")]
    public class ApplicationTests
    {
        /// <summary>
        /// Mono keeps the LocalMachine Applications key here on disk, as one directory per subkey
        /// with its values in values.xml. The path is in lower case, and the tests look keys up by
        /// the lower-case Prog_name, e.g. beta.
        /// </summary>
        private const string Registry = "/etc/mono/registry/LocalMachine/software/microsoft/windows nt/currentversion/terminal server/tsappallowlist/applications/";
        private readonly Portal portal;

        public ApplicationTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// Joins the text of each td that holds no tag with '|', so adjacent cells can be matched
        /// as one string. For example,
        /// &lt;td&gt;a&lt;/td&gt;&lt;td&gt;&lt;b&gt;x&lt;/b&gt;&lt;/td&gt;&lt;td&gt;c&lt;/td&gt;
        /// gives a|c, because a cell holding markup is left out, and a page with no plain cells
        /// gives "".
        /// </summary>
        private static string Rows(string page) => string.Join("|", Regex.Matches(page, "<td>([^<]*)</td>").Select(m => m.Groups[1].Value));

        // Saves an application through the edit page and returns its Prog_id.
        private static string Save(Browser admin, string id, string name, string path, string type, string permissions, string iconPath = "")
        {
            string page = Browser.Text(admin.Post("TSAppEdit.aspx", "Prog_id", id, "Prog_name", name, "Name", name + " app", "Path", path,
                "ShortPath", "", "IconPath", iconPath, "ShowInTSWA", "1", "Host_name", "ts.test.local", "Port", "3389", "Gateway", "",
                "Parent_id", "0", "Prog_type", type, "Permissions", permissions));
            Assert.Contains("The application has been saved.", page);
            // The id is read from the hidden Prog_id input of the returned page; if that input is
            // missing, the failed match gives "" rather than throwing.
            return Regex.Match(page, "name=\"Prog_id\" value=\"(\\d+)\"").Groups[1].Value;
        }

        [Fact]
        public void RegistryApplicationsAreImportedListedAndDeleted()
        {
            // Both programs show up in the list without being added through the portal: each row
            // begins with the lower-case Prog_name, then Name and Path as published.
            Portal.Publish(@"Alpha=C:\Apps\alpha.exe", @"Beta=C:\Apps\beta.exe");
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            string list = Rows(Browser.Text(admin.Get("ReadTSWebApps.aspx")));
            Assert.Contains(@"alpha|Alpha|C:\Apps\alpha.exe", list);
            // Unlike the alpha check, this also pins the cells after the path: whatever the next
            // two cells hold, even nothing, the row must go on with yes, localhost and 3391 in
            // that order.
            Assert.Matches(@"beta\|Beta\|C:\\Apps\\beta.exe\|[^|]*\|[^|]*\|yes\|localhost\|3391\|", list);

            // The id comes from the hidden Prog_id input directly before beta's prog_name input,
            // so the delete below targets beta's row and not alpha's.
            string id = Regex.Match(Browser.Text(admin.Get("ReadTSWebApps.aspx")), "name=\"Prog_id\" value=\"(\\d+)\" />\\s*<input type=\"hidden\" name=\"prog_name\" value=\"beta\"").Groups[1].Value;
            list = Rows(Browser.Text(admin.Post("ReadTSWebApps.aspx", "to_do", "Delete", "Prog_id", id, "prog_name", "beta")));
            Assert.DoesNotContain("beta", list);
            Assert.Contains("alpha", list);
            // Deleting also removes beta's registry key, which shows as its directory being gone.
            Assert.False(Directory.Exists(Registry + "beta"));
        }

        [Fact]
        public void ApplicationIsViewedEditedAndAddedWithItsPermissions()
        {
            Portal.Publish(@"Gamma=C:\Apps\gamma.exe");
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            string id = Regex.Match(Browser.Text(admin.Get("ReadTSWebApps.aspx")), "<td>(\\d+)</td><td>gamma</td>").Groups[1].Value;
            Assert.Contains("value=\"C:\\Apps\\gamma.exe\" disabled", Browser.Text(admin.Post("TSAppEdit.aspx", "to_do", "View", "prog_id", id)));
            string host = Regex.Match(Browser.Text(admin.Get("TSAppEdit.aspx")), "name=\"Host_name\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.False(IPAddress.IsLoopback(IPAddress.Parse(host)), host);

            Directory.CreateDirectory(Path.Combine(portal.Site, "icons"));
            File.WriteAllText(Path.Combine(portal.Site, "icons", "icon_3.ico"), "icon");
            // The icon path mixes '/' and '\' after the site directory. Saving leaves an icon at
            // icons/gamma2.ico, named after the new executable gamma2.exe rather than the program
            // name gamma.
            Save(admin, id, "gamma", @"C:\Apps\gamma2.exe", "FILE", @"TEST\Buyers;TEST\Domain Admins", portal.Site + @"/icons\icon_3.ico");
            Assert.True(File.Exists(Path.Combine(portal.Site, "icons", "gamma2.ico")));
            string edit = Browser.Text(admin.Post("TSAppEdit.aspx", "to_do", "Edit", "prog_id", id));
            Assert.Contains("value=\"TEST\\Buyers;TEST\\Domain Admins\"", edit);
            Assert.Contains("value=\"C:\\Apps\\gamma2.exe\"", edit);
            // The registry key keeps the name gamma while its values take the new path.
            Assert.Contains("gamma2.exe", File.ReadAllText(Registry + "gamma/values.xml"));

            // Saving with only Domain Admins drops Buyers, so the posted list replaces the stored
            // one rather than adding to it.
            Save(admin, id, "gamma", @"C:\Apps\gamma2.exe", "FILE", @"TEST\Domain Admins");
            Assert.Contains("value=\"TEST\\Domain Admins\"", Browser.Text(admin.Post("TSAppEdit.aspx", "to_do", "View", "prog_id", id)));

            // An icon outside the icon folders is kept where it is; group names are compared whole.
            File.WriteAllText(Path.Combine(portal.Site, "images", "icon_4.ico"), "icon");
            Save(admin, id, "gamma", @"C:\Apps\gamma3.exe", "FILE", @"TEST\Buyers Leads", portal.Site + @"/images\icon_4.ico");
            Assert.False(File.Exists(Path.Combine(portal.Site, "images", "gamma3.ico")));
            Save(admin, id, "gamma", @"C:\Apps\gamma3.exe", "FILE", @"TEST\Buyers Leads;TEST\Buyers");
            Assert.Contains("value=\"TEST\\Buyers Leads;TEST\\Buyers\"", Browser.Text(admin.Post("TSAppEdit.aspx", "to_do", "View", "prog_id", id)));
            // With both Buyers Leads and Buyers stored, dropping TEST\Buyers must leave
            // TEST\Buyers Leads in place, although that name also contains TEST\Buyers.
            Save(admin, id, "gamma", @"C:\Apps\gamma3.exe", "FILE", @"TEST\Buyers Leads");
            Assert.Contains("value=\"TEST\\Buyers Leads\"", Browser.Text(admin.Post("TSAppEdit.aspx", "to_do", "View", "prog_id", id)));

            // Prog_id 0 adds a program and gets a new id. Saving 0 again with the same name
            // returns that same id, so a name already stored updates its row instead of adding a
            // second one.
            string newId = Save(admin, "0", "delta", @"C:\Apps\delta.exe", "FILE", "");
            Assert.NotEqual(id, newId);
            Assert.Equal(newId, Save(admin, "0", "delta", @"C:\Apps\delta.exe", "FILE", ""));
            Assert.Contains(@"delta|delta app|C:\Apps\delta.exe", Rows(Browser.Text(admin.Get("ReadTSWebApps.aspx"))));
            Assert.True(File.Exists(Registry + "delta/values.xml"));
            Assert.Contains("root|delta|Modified", Rows(Browser.Text(admin.Get("usageData.aspx"))));
        }

        [Fact]
        public void UsersInDifferentGroupsSeeDifferentFolders()
        {
            // Appends an LDIF-style group entry with one member to the portal's directory data.
            // The leading newline keeps it apart from the last entry, and the group's name holds a
            // hyphen and a space.
            File.AppendAllText(portal.Data("directory.txt"), "\ndn: CN=Hyper-V Administrators,CN=Users,DC=test,DC=local\nobjectClass: group\n" +
                "sAMAccountName: Hyper-V Administrators\nmember: CN=Dan Ko,CN=Users,DC=test,DC=local\n");
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            Save(admin, "0", "BuyersFolder", "", "FOLDER", @"TEST\Buyers");
            Save(admin, "0", "ClerkFolder", "", "FOLDER", @"TEST\Clerks");
            Save(admin, "0", "LeadsFolder", "", "FOLDER", @"TEST\Buyers Leads");
            // A folder row with no host and no icon path, open to everyone.
            Portal.Run("sqlite3", $"\"{portal.Data("vaportal.mdb")}\" \"INSERT INTO programs (Prog_name,Name,ShowInTSWA,Prog_type) VALUES ('OpenFolder','Open',1,'FOLDER')\"");
            Assert.Contains("OpenFolder", Rows(Browser.Text(admin.Get("ReadTSWebApps.aspx"))));
            Browser ann = portal.NewBrowser();
            ann.SignIn("TEST", "annaho", "AnnPw1");
            Browser dan = portal.NewBrowser();
            dan.SignIn("TEST", "danko", "DanPw1");

            // The asserts require annaho to reach TEST\Buyers but not TEST\Buyers Leads, and danko
            // to reach TEST\Clerks but not TEST\Buyers.
            string annSees = Rows(Browser.Text(ann.Get("browse_apps.aspx"))), danSees = Rows(Browser.Text(dan.Get("browse_apps.aspx")));
            Assert.Contains("BuyersFolder", annSees);
            Assert.DoesNotContain("ClerkFolder", annSees);
            Assert.DoesNotContain("LeadsFolder", annSees);
            Assert.Contains("OpenFolder", annSees);
            Assert.Contains("ClerkFolder", danSees);
            Assert.DoesNotContain("BuyersFolder", danSees);
            Assert.Contains("ClerkFolder", Rows(Browser.Text(admin.Get("browse_apps.aspx"))));
        }

        [Fact]
        public void LaunchesAreLoggedListedAndCleared()
        {
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            admin.Post("saveUsageLogs.aspx", "domain", "TEST", "username", "annaho", "prog_name", "alpha");
            admin.Post("saveUsageLogs.aspx", "domain", "TEST", "username", "cidyu1", "prog_name", "beta");
            string list = Rows(Browser.Text(admin.Get("usages.aspx")));
            Assert.Contains(@"TEST\annaho|alpha|Launch|127.0.0.1", list);
            Assert.Contains(@"TEST\cidyu1|beta|Launch|127.0.0.1", list);
            // After Clear the usage page has no plain cells at all, so Rows gives "".
            // usageData.aspx must be empty too, so no Modified rows remain there either.
            Assert.Equal("", Rows(Browser.Text(admin.Post("usages.aspx", "txtToDo", "Clear"))));
            Assert.Equal("", Rows(Browser.Text(admin.Get("usageData.aspx"))));
        }

        [Fact]
        public void SettingsAreSavedAndAnInvalidLicenceGetsTheTrial()
        {
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            admin.Get("settings.aspx");
            // The date string ||, three empty fields, is filled in by the save, and the page
            // returns two numbers followed by 0.
            string page = Browser.Text(admin.Post("settings.aspx", "txtUsername", @"TEST\svc", "txtPassword", "SvcPw1", "txtDomainList", "TEST,OTHER", "txtDataDateStr", "||",
                "txtProductCode", "", "txtLicenseTo", ""));
            Assert.Contains("Your administration configuration settings have been save.", page);
            string dates = Regex.Match(page, "name=\"txtDataDateStr\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.Matches(@"^\d+\|\d+\|0$", dates);
            // The second number is read as a Windows file time, and the expiry shown is its local
            // date as MM/dd/yyyy.
            Assert.Contains("This proudct will expire on " + DateTime.FromFileTime(long.Parse(dates.Split('|')[1])).ToString("MM/dd/yyyy"), page);

            page = Browser.Text(admin.Get("settings.aspx"));
            Assert.Contains(@"value=""TEST\svc""", page);
            Assert.Contains(@"value=""TEST,OTHER""", page);

            // The dates from the first save are posted back with a product code the portal
            // rejects. It falls back to the trial, yet product_code is still written into
            // web.config.
            page = Browser.Text(admin.Post("settings.aspx", "txtUsername", @"TEST\svc", "txtPassword", "SvcPw1", "txtDomainList", "TEST", "txtDataDateStr", dates,
                "txtProductCode", "1111-2222-3333-4444-5555-66666", "txtLicenseTo", "Example Co", "actionVerb", "save license"));
            Assert.Contains("Invalid product code, 30 days trial version applied.", page);
            Assert.Contains("This proudct will expire on", page);
            string config = Path.Combine(portal.Site, "web.config"), asax = Path.Combine(portal.Site, "Global.asax");
            Assert.Matches("key=\"product_code\" value=\"[^\"]+\"", File.ReadAllText(config));
            // The save restarts the application (serve.sh touches Global.asax): the next save reaches a fresh one.
            for (int i = 0; i < 40 && File.GetLastWriteTimeUtc(asax) < File.GetLastWriteTimeUtc(config); i++) Thread.Sleep(250);

            // The wait above lasts at most 40 × 250 ms = 10 s, and the test goes on even if
            // Global.asax is still older. This time an empty date string brings the
            // corrupted-licence notice on top of the trial one.
            page = Browser.Text(admin.Post("settings.aspx", "txtUsername", @"TEST\svc", "txtPassword", "SvcPw1", "txtDomainList", "TEST", "txtDataDateStr", "",
                "txtProductCode", "", "txtLicenseTo", "Example Co", "actionVerb", "save license"));
            Assert.Contains("Invalid product code, 30 days trial version applied.", page);
            Assert.Contains("Your license data may be corrupted.", page);
        }
    }
}
