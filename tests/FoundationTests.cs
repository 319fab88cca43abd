/*
 * Exercises the running portal over HTTP through the shared Portal fixture: sign-in and the
 * redirect of anonymous users, the contents of the demo ticket, role-gated admin pages, the
 * server-time page and its page method, and the remote session admin page. Each test takes a new
 * Browser, so no cookie carries over from one test to another. The sessions.txt file in the site's
 * App_Data is shared state, and each test that reads it writes it first.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace PortalTests
{
    /// <summary>
    /// Joining the "portal" collection makes xUnit inject the one Portal instance and run these
    /// tests one after another, which matters because they rewrite the same sessions.txt.
    /// </summary>
    [Collection("portal")]
    public class FoundationTests
    {
        private readonly Portal portal;

        public FoundationTests(Portal portal)
        {
            this.portal = portal;
        }

        [Fact]
        public void SignInPageListsThisComputerAndAnonymousUsersAreSentThere()
        {
            Browser browser = portal.NewBrowser();
            // The sign-in form must offer this machine's name as an option value. StartsWith on
            // the redirect tolerates anything appended after the page name, such as a query
            // string.
            Assert.Contains("value=\"" + Environment.MachineName + "\"", Browser.Text(browser.Get("Logon.aspx")));
            HttpResponseMessage response = browser.Get("Default.aspx");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.StartsWith("/Logon.aspx", response.Headers.Location.OriginalString);
        }

        [Fact]
        public void DemoSignInGivesTheTicketAndTheHomePageShowsIt()
        {
            Browser browser = portal.NewBrowser();
            // The demo page takes only a domain and a user name, with no password, and answers
            // with a redirect to the home page.
            HttpResponseMessage response = browser.Post("demo/logon.aspx", "txtDomain", Environment.MachineName, "txtUsername", "visitor");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("/Default.aspx", response.Headers.Location.OriginalString);

            string home = Browser.Text(browser.Get("Default.aspx"));
            Assert.Contains("Hello, visitor", home);
            // The pattern fixes the first three pipe-separated fields and the last one, and
            // accepts any non-empty value without a pipe in the fourth.
            Assert.Matches(@"UserData: RALNEDOR\|Domain Admins\|Administrators\|[^|]+\|VAPortal Demo User", home);
            Assert.Contains("You were authenticated using LdapAuthentication.", home);
            Assert.Contains(@"RALNEDOR\visitor", home);
            // Twelve base64 characters followed by at least one more, so the shown value has at
            // least 13 characters.
            Assert.Matches("Encrypted password: [A-Za-z0-9+/=]{12}[A-Za-z0-9+/=]+", home);
        }

        [Fact]
        public void TicketGroupsBecomeRolesThatOpenTheAdminPages()
        {
            // With an empty session list the page has nothing to render, so only the access check
            // decides the status: 302 for an anonymous browser and 200 after the demo sign-in.
            File.WriteAllText(portal.Data("sessions.txt"), "");
            Assert.Equal(HttpStatusCode.Found, portal.NewBrowser().Get("admin/Sessions.aspx").StatusCode);
            Assert.Equal(HttpStatusCode.OK, portal.NewBrowser().DemoSignIn("admin1").Get("admin/Sessions.aspx").StatusCode);
        }

        [Fact]
        public void ServerTimeAndItsPageMethod()
        {
            Browser browser = portal.NewBrowser();
            Assert.True(DateTime.TryParse(Browser.Text(browser.Get("GetServerTime.aspx")), out _));

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Portal.Url("GetServerTime.aspx/GetDate"));
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            // The page method is called by posting JSON to the page path plus the method name, and
            // the reply wraps the return value in a "d" property.
            Assert.Equal("{\"d\":\"hello world!\"}", Browser.Text(browser.Send(request)));
        }

        [Fact]
        public void SessionsAreListedDisconnectedLoggedOffAndMessaged()
        {
            string host = Environment.MachineName;
            // Two of the sessions belong to this machine and one belongs to "OTHER". The page must
            // list only the sessions for the server it shows, so eve never appears.
            File.WriteAllLines(portal.Data("sessions.txt"), new[] {
                host + "|2|alice|PC-ALICE|127.0.0.2|2026-12-01 08:00:00|Active|RDP-Tcp#1",
                host + "|3|bob|PC-BOB|127.0.0.3|2026-12-01 09:00:00|Active|RDP-Tcp#2",
                "OTHER|5|eve|PC-EVE|127.0.0.5|2026-12-01 09:00:00|Active|RDP-Tcp#1" });
            Browser browser = portal.NewBrowser().DemoSignIn("admin2");

            string page = Browser.Text(browser.Get("admin/Sessions.aspx"));
            // Each listed session gets a checkbox named id_ plus its session number, and the
            // actions below post that name with the value 1 to select it.
            Assert.Contains("name=\"id_2\"", page);
            Assert.Contains("<td>bob</td>", page);
            Assert.DoesNotContain("eve", page);

            page = Browser.Text(browser.Post("admin/Sessions.aspx", "serverName", host, "id_2", "1", "verb", "disconnect"));
            // Disconnecting alice keeps her row but changes its state, and the stored timestamp
            // comes back in a different date format.
            Assert.Contains("<td>alice</td><td>PC-ALICE</td><td>127.0.0.2</td><td>12/01/2026 08:00:00</td><td>Disconnected</td>", page);
            page = Browser.Text(browser.Post("admin/Sessions.aspx", "serverName", host, "id_3", "1", "verb", "log off"));
            Assert.DoesNotContain("bob", page);
            browser.Post("admin/Sessions.aspx", "serverName", host, "id_2", "1", "verb", "send message", "message", "Back at noon");
            // The message is appended as a new last field of the first line, which is alice's
            // session, with the signed-in user's display name as the sender.
            Assert.EndsWith("|Notice from VAPortal Demo User: Back at noon", File.ReadAllLines(portal.Data("sessions.txt"))[0]);
        }
    }
}
