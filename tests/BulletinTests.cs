/*
 * Exercises the bulletin pages over HTTP against a local MySQL server, which the tests also query
 * directly through the mysql command-line client. Each test signs in as the domain admin.
 * Bulletins() makes sure web.config holds the saved connection and that the vaportal database
 * exists before any bulletin is created. Saving settings rewrites web.config, so SetupPageOnce
 * polls the setup page until the new value appears. Create returns the new bulletin's topic ID
 * scraped from the reply page, and Row uses that ID to find the bulletin's line in the list.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PortalTests
{
    /// <summary>
    /// xUnit runs every class in the "portal" collection one at a time and passes them one shared
    /// Portal instance through the constructor, so tests see each other's database rows and files.
    /// </summary>
    [Collection("portal")]
    public class BulletinTests
    {
        private readonly Portal portal;

        public BulletinTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// Form fields as alternating name/value pairs, 7 pairs in 14 entries; dbInstance stays
        /// empty because MySQL has no named instance.
        /// </summary>
        private static readonly string[] MySql = { "dbType", "mysql", "dbServer", "127.0.0.1", "dbInstance", "", "dbPort", "3306",
            "dbUser", "vapadmin", "dbPasswd", "vapadmin-pw", "dbName", "vaportal" };

        /// <summary>
        /// Builds a new array so the shared static MySql array is never altered; With(MySql,
        /// "actionverb", "test") gives 16 entries with the action as the last pair.
        /// </summary>
        private static string[] With(string[] fields, params string[] more)
        {
            string[] all = new string[fields.Length + more.Length];
            fields.CopyTo(all, 0);
            more.CopyTo(all, fields.Length);
            return all;
        }

        // The application restarts after web.config changes: wait until the setup page shows the value.
        private string SetupPageOnce(Browser browser, string expected)
        {
            string page = "";
            // Tries at most 60 times, 500 ms apart, so about 30 seconds; it returns the last page
            // even without a match, and the caller's assertion reports the failure.
            for (int i = 0; i < 60 && !page.Contains(expected); i++)
            {
                Thread.Sleep(500);
                page = Browser.Text(browser.Get("bulletins/SetupDatabase.aspx"));
            }
            return page;
        }

        private Browser Bulletins()
        {
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            // Compares raw text of web.config, so a connection string written in another form
            // counts as not saved.
            bool saved = File.ReadAllText(Path.Combine(portal.Site, "web.config")).Contains("Database=vaportal;User ID=vapadmin");
            // The shipped web.config names the database already; a new MariaDB lacks it until a test creates it.
            if (!saved || Portal.Run("mysql", "-u root -N -e \"SHOW DATABASES LIKE 'vaportal'\"").Trim() == "")
                admin.Post("bulletins/SetupDatabase.aspx", With(MySql, "actionverb", "test"));
            // When the settings were not saved yet, save them and wait until the setup page shows
            // the user, so later requests run against the restarted application.
            if (!saved)
            {
                admin.Post("bulletins/SetupDatabase.aspx", With(MySql, "actionverb", "save"));
                Assert.Contains("value=\"vapadmin\"", SetupPageOnce(admin, "value=\"vapadmin\""));
            }
            return admin;
        }

        private static string Create(Browser browser, string subject)
        {
            // The date is fixed; callers add a Guid to the subject so rows from repeated runs on
            // the shared database stay apart.
            string page = Browser.Text(browser.Post("bulletins/BulletinEntry.aspx", "postedDate", "12/01/2026 09:00:00", "subject", subject,
                "description", "About " + subject, "isPublished", "1"));
            Assert.Contains("A new bulletin has been created.", page);
            // Reads the hidden topicID field of the result page; a page without it yields an empty
            // string.
            return Regex.Match(page, "name=\"topicID\" value=\"(\\d+)\"").Groups[1].Value;
        }

        /// <summary>
        /// -N drops the column header so the client prints only the number that int.Parse needs.
        /// </summary>
        private static int Connections() =>
            int.Parse(Portal.Run("mysql", "-u root -N -e \"SELECT COUNT(*) FROM information_schema.processlist WHERE user='vapadmin'\""));

        /// <summary>
        /// The lazy .*? stops at the bulletin's own &lt;/tr&gt;, and Singleline lets it cross line
        /// breaks; the ID is all digits (from Create), so it needs no regex escaping, and a missing
        /// row gives "".
        /// </summary>
        private static string Row(Browser browser, string id) =>
            Regex.Match(Browser.Text(browser.Get("bulletins/Bulletins.aspx")), "<tr><td>" + id + "</td>.*?</tr>", RegexOptions.Singleline).Value;

        [Fact]
        public void DatabaseSetupTestsSavesAndReadsBack()
        {
            string config = Path.Combine(portal.Site, "web.config");
            // Writes an SQL Server style string so the setup page has to split it back into its
            // form fields.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "name=\"myBulletins\" connectionString=\"[^\"]*\"",
                "name=\"myBulletins\" connectionString=\"Provider=SQLOLEDB;Server=db1\\SQLEXPRESS;Port=1500;Database=vap;UID=sa;PWD=pw1\""));
            // serve.sh restarts the application once web.config has changed: sign in to the new one.
            string asax = Path.Combine(portal.Site, "Global.asax");
            // Waits at most 40 × 250 ms, 10 seconds, for Global.asax to become newer than
            // web.config.
            for (int i = 0; i < 40 && File.GetLastWriteTimeUtc(asax) < File.GetLastWriteTimeUtc(config); i++) Thread.Sleep(250);
            Browser admin = portal.SignedIn("TEST", "root", "RootPw1");
            // Server=db1\SQLEXPRESS must come back as dbServer db1 plus dbInstance SQLEXPRESS, and
            // Provider=SQLOLEDB must select mssql.
            string page = SetupPageOnce(admin, "value=\"db1\"");
            Assert.Contains("<option value=\"mssql\" selected=\"selected\">", page);
            Assert.Contains("name=\"dbInstance\" value=\"SQLEXPRESS\"", page);
            Assert.Contains("name=\"dbPort\" value=\"1500\"", page);
            Assert.Contains("name=\"dbName\" value=\"vap\"", page);
            Assert.Contains("name=\"dbPasswd\" value=\"pw1\"", page);

            // A wrong password must surface the MySQL server's own denial text.
            Assert.Contains("Access denied for user 'vapadmin'", Browser.Text(admin.Post("bulletins/SetupDatabase.aspx",
                "dbType", "mysql", "dbServer", "127.0.0.1", "dbInstance", "", "dbPort", "3306", "dbUser", "vapadmin", "dbPasswd", "wrong", "dbName", "vaportal", "actionverb", "test")));
            // The new user's password contains a semicolon, the connection string separator, so
            // the next connection only succeeds if the page keeps the value whole.
            Portal.Run("mysql", "-u root -e \"CREATE USER IF NOT EXISTS 'semi'@'localhost' IDENTIFIED BY 'pw;1'; GRANT ALL PRIVILEGES ON *.* TO 'semi'@'localhost'\"");
            Assert.Contains("The connection is successful.", Browser.Text(admin.Post("bulletins/SetupDatabase.aspx",
                "dbType", "mysql", "dbServer", "127.0.0.1", "dbInstance", "", "dbPort", "3306", "dbUser", "semi", "dbPasswd", "pw;1", "dbName", "vaportal", "actionverb", "test")));
            // The test action with the standard credentials also creates and initialises the
            // database when it is missing.
            page = Browser.Text(admin.Post("bulletins/SetupDatabase.aspx", With(MySql, "actionverb", "test")));
            Assert.Contains("The connection is successful. The test time is ", page);
            Assert.Contains("The vaportal database has been created and initalized successfully.", page);
            Assert.Contains("Database settings for Bulletins have been saved.", Browser.Text(admin.Post("bulletins/SetupDatabase.aspx", With(MySql, "actionverb", "save"))));
            page = SetupPageOnce(admin, "value=\"vapadmin\"");
            Assert.Contains("<option value=\"mysql\" selected=\"selected\">", page);
            Assert.Contains("name=\"dbServer\" value=\"127.0.0.1\"", page);
            Assert.Contains("name=\"dbName\" value=\"vaportal\"", page);
        }

        [Fact]
        public void BulletinsAreListedAndDeletedWithTheirReplies()
        {
            Browser admin = Bulletins();
            string first = Create(admin, "List one " + Guid.NewGuid()), second = Create(admin, "List two " + Guid.NewGuid());
            // A reply hangs off the first bulletin, so the delete below must take the reply with
            // it.
            admin.Post("bulletins/viewBulletin.aspx", "topicID", first, "actionVerb", "reply", "subject", "A reply", "description", "Reply text");
            Assert.NotEqual("", Row(admin, first));
            Assert.NotEqual("", Row(admin, second));

            Assert.Contains("The Bulletin with ID (" + first + ") has been removed.", Browser.Text(admin.Post("bulletins/Bulletins.aspx", "actionVerb", "delete", "topicID", first)));
            Assert.Equal("", Row(admin, first));
            Assert.NotEqual("", Row(admin, second));
            // With the topic and its reply gone, the view page renders no table cell at all.
            Assert.DoesNotContain("<td>", Browser.Text(admin.Post("bulletins/viewBulletin.aspx", "topicID", first)));
        }

        [Fact]
        public void BulletinIsCreatedLoadedAndEdited()
        {
            Browser admin = Bulletins();
            string subject = "Entry " + Guid.NewGuid();
            string id = Create(admin, subject);
            string page = Browser.Text(admin.Post("bulletins/BulletinEntry.aspx", "topicID", id, "parentTopicID", "0", "actionVerb", "edit"));
            Assert.Contains("value=\"" + subject + "\"", page);
            Assert.Contains("About " + subject + "</textarea>", page);

            // Without an actionVerb the post saves the form; editor is sent empty.
            page = Browser.Text(admin.Post("bulletins/BulletinEntry.aspx", "topicID", id, "parentTopicID", "0", "postedDate", "12/01/2026 09:00:00",
                "author", "Root Admin", "editor", "", "subject", subject + " (moved)", "description", "Now on Friday"));
            Assert.Contains("The bulletin has been modified.", page);
            // The page reports the edit time as a date and a time separated by a space; it must
            // parse and fall within 5 minutes of local now, not the posted date.
            string edited = Regex.Match(page, "edited ([^ ]+ [^ ]+) by").Groups[1].Value;
            Assert.True(DateTime.TryParse(edited, out DateTime editedDate), edited);
            Assert.True(Math.Abs((editedDate - DateTime.Now).TotalMinutes) < 5, edited);
            Assert.Contains(subject + " (moved)", Row(admin, id));
        }

        [Fact]
        public void ViewingCountsAndRepliesAreShownAndCounted()
        {
            Browser admin = Bulletins();
            string id = Create(admin, "View " + Guid.NewGuid());
            // The first cell counts views and the second counts replies; the third stays 1 through
            // every step of this test.
            Assert.Contains("<td>0</td><td>0</td><td>1</td>", Row(admin, id));
            // Taken before the two views; afterwards at most one more vapadmin session may exist,
            // so each view must not keep its own connection.
            int connections = Connections();
            admin.Post("bulletins/viewBulletin.aspx", "topicID", id);
            admin.Post("bulletins/viewBulletin.aspx", "topicID", id);
            Assert.Contains("<td>2</td><td>0</td><td>1</td>", Row(admin, id));
            Assert.True(Connections() <= connections + 1, "a view leaves its database connection open");

            // Posting a reply from the view page raises the reply count from 0 to 1, while the
            // view count stays at 2.
            string page = Browser.Text(admin.Post("bulletins/viewBulletin.aspx", "topicID", id, "actionVerb", "reply", "subject", "Seen it", "description", "Thanks"));
            Assert.Contains("Your reply has been saved.", page);
            Assert.Contains("<td>Seen it</td>", page);
            Assert.Contains("<td>2</td><td>1</td><td>1</td>", Row(admin, id));
        }
    }
}
