/*
 * Drives the portal's directory features over HTTP: sign-in against the TEST domain and against
 * local accounts of this machine, account self-service, admin user details, search and browse
 * pages, and the directory actions. The domain's data lives in the file
 * portal.Data("directory.txt"), which one test edits directly to mark an account locked. Every
 * class in the collection shares one Portal, so the action test creates its own user and removes
 * it at the end. Most assertions flatten a result table with Cells and compare the joined text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace PortalTests
{
    [Collection("portal")]
    public class DirectoryTests
    {
        /// <summary>
        /// Local accounts are addressed by passing the machine name where a domain name goes.
        /// </summary>
        private static readonly string Host = Environment.MachineName;
        private readonly Portal portal;

        public DirectoryTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// Joins the text of each &lt;td&gt; that holds no markup with "|"; cells with nested tags
        /// are skipped, so "&lt;td&gt;a&lt;/td&gt;&lt;td&gt;b&lt;/td&gt;" gives "a|b" and a page
        /// without plain cells gives "".
        /// </summary>
        private static string Cells(string page) => string.Join("|", Regex.Matches(page, "<td>([^<]*)</td>").Select(m => m.Groups[1].Value));

        [Fact]
        public void DomainAndLocalUsersSignInWithTheirGroupsAsRoles()
        {
            string home = Browser.Text(portal.SignedIn("TEST", "root", "RootPw1").Get("Default.aspx"));
            // The home page prints UserData as domain|group|any value|display name, so the
            // account's group shows up as its role.
            Assert.Matches(@"UserData: TEST\|Domain Admins\|[^|]+\|Root Admin<", home);
            Assert.Equal(HttpStatusCode.OK, portal.SignedIn("TEST", "root", "RootPw1").Get("admin/userDetails.aspx?txtDomain=TEST&sAMAccountName=annaho").StatusCode);

            home = Browser.Text(portal.SignedIn(Host, "kidlinjr", "KidPw1").Get("Default.aspx"));
            Assert.Matches(Host + @"\|Users\|[^|]+\|Kid Lin<", home);
            // A local member of Users gets a redirect (302) instead of the admin page, while the
            // domain admin above gets 200.
            Assert.Equal(HttpStatusCode.Found, portal.SignedIn(Host, "kidlinjr", "KidPw1").Get("admin/userDetails.aspx").StatusCode);
        }

        [Fact]
        public void WrongPasswordDisabledAndUnknownAccountsAreRefused()
        {
            Browser browser = portal.NewBrowser();
            // A disabled account gets its own message, while a wrong password, an unknown name and
            // another account's password share one message.
            Assert.Contains("Logon failure: unknown user name or bad password.", Browser.Text(browser.SignIn("TEST", "annaho", "nope")));
            Assert.Contains("Logon failure: account currently disabled.", Browser.Text(browser.SignIn("TEST", "ben", "BenPw1")));
            Assert.Contains("Logon failure: unknown user name or bad password.", Browser.Text(browser.SignIn(Host, "ghost", "x")));
            Assert.Contains("Logon failure: unknown user name or bad password.", Browser.Text(browser.SignIn(Host, "kidlinjr", "AnnPw1")));
        }

        [Fact]
        public void MyAccountIsShownAndSaved()
        {
            Browser ann = portal.SignedIn("TEST", "annaho", "AnnPw1");
            string page = Browser.Text(ann.Get("account.aspx"));
            Assert.Contains("value=\"Buyer\"", page);
            Assert.Contains("Buyers", page);
            // cn is posted alongside title, yet the read-back keeps the original CN under
            // OU=Staff, so only the title is written.
            Assert.Contains("saved back to the domain [TEST]", Browser.Text(ann.Post("account.aspx", "sAMAccountName", "annaho", "title", "Chief Buyer", "cn", "Intruder")));
            page = Browser.Text(ann.Get("account.aspx"));
            Assert.Contains("value=\"Chief Buyer\"", page);
            Assert.Contains("CN=Ann Ho,OU=Staff", page);

            Browser kid = portal.SignedIn(Host, "kidlinjr", "KidPw1");
            Assert.Contains("value=\"Kid Lin\"", Browser.Text(kid.Get("account.aspx")));
            // Local accounts save displayName and description, and the reply text differs from the
            // domain case.
            Assert.Contains("Account infomation have been saved.", Browser.Text(kid.Post("account.aspx", "sAMAccountName", "kidlinjr", "displayName", "Kid Lin Jr", "description", "intern")));
            Assert.Contains("value=\"Kid Lin Jr\"", Browser.Text(kid.Get("account.aspx")));
        }

        [Fact]
        public void AdminSeesAndSavesAnotherUsersDetails()
        {
            Browser root = portal.SignedIn("TEST", "root", "RootPw1");
            Assert.Contains("value=\"Clerk\"", Browser.Text(root.Get("admin/userDetails.aspx?txtDomain=TEST&sAMAccountName=cidyu1")));
            root.Post("admin/userDetails.aspx?txtDomain=TEST&sAMAccountName=cidyu1", "sAMAccountName", "cidyu1", "title", "Head Clerk");
            Assert.Contains("value=\"Head Clerk\"", Browser.Text(root.Get("admin/userDetails.aspx?txtDomain=TEST&sAMAccountName=cidyu1")));
            // For an unknown account the domain and the local machine answer with different
            // messages.
            Assert.Contains("The user(nobody) may not exist in the domain[TEST].", Browser.Text(root.Get("admin/userDetails.aspx?txtDomain=TEST&sAMAccountName=nobody")));
            Assert.Contains("User not found.", Browser.Text(root.Get("admin/userDetails.aspx?txtDomain=" + Host + "&sAMAccountName=nobody")));
        }

        [Fact]
        public void SearchFiltersByNameTitleDepartmentGroupOuAndStatus()
        {
            Browser root = portal.SignedIn("TEST", "root", "RootPw1");
            // Local helper that posts the given name/value pairs and returns the flattened result
            // cells.
            string Search(params string[] fields) => Cells(Browser.Text(root.Post("ldapResults.aspx", fields)));

            Assert.StartsWith("annaho|Ann Ho", Search("txtDomain", "TEST", "txtName", "Ho"));
            // Matching works on parts of values and ignores case: "lerk" finds a title, "logis" a
            // department, "buyers" the Buyers group.
            Assert.StartsWith("cidyu1|", Search("txtDomain", "TEST", "txtTitle", "lerk"));
            Assert.StartsWith("ben|", Search("txtDomain", "TEST", "txtDept", "logis"));
            Assert.StartsWith("annaho|", Search("txtDomain", "TEST", "txtGroup", "buyers"));
            Assert.StartsWith("annaho|", Search("txtDomain", "TEST", "txtOU", "Staff"));
            // Title "r" alone matches several accounts; adding txtStatus=disable narrows it so the
            // disabled account comes first.
            Assert.StartsWith("ben|", Search("txtDomain", "TEST", "txtTitle", "r", "txtStatus", "disable"));
            // Filter syntax typed as a name must match nothing, so the text is searched as plain
            // characters and does not widen the filter.
            Assert.Equal("", Search("txtDomain", "TEST", "txtName", "*)(sn=*"));
            Assert.StartsWith("kidlinjr|", Search("txtDomain", Host, "txtName", "lin"));
            Assert.Contains("<td>annaho</td>", Browser.Text(root.Post("searchAD.aspx", "txtDomain", "TEST", "txtDept", "purch")));
            Assert.Contains("name=\"txtDomain\" value=\"TEST\"", Browser.Text(root.Get("ADSearch.aspx")));
            Assert.Contains("name=\"txtDomain\" value=\"TEST\"", Browser.Text(root.Get("LdapMgmt.aspx")));
        }

        [Fact]
        public void DirectoryActionsChangeTheDirectory()
        {
            Browser root = portal.SignedIn("TEST", "root", "RootPw1");
            // Each action reports its outcome in the first <p> of the page; Act returns that text.
            string Act(params string[] fields) => Regex.Match(Browser.Text(root.Post("ldapResults.aspx", fields)), "<p>([^<]*)</p>").Groups[1].Value;
            string Search(string name) => Cells(Browser.Text(root.Post("ldapResults.aspx", "txtDomain", "TEST", "txtName", name)));
            // The user is created under CN=Users, and after "move user" the same entry sits under
            // OU=Staff.
            string dn = "CN=Eva Ng,CN=Users,DC=test,DC=local", moved = "CN=Eva Ng,OU=Staff,DC=test,DC=local";
            // Only the server locks an account (after failed sign-ins): its lockoutTime is set in the file.
            void Lock() => File.WriteAllText(portal.Data("directory.txt"),
                File.ReadAllText(portal.Data("directory.txt")).Replace("dn: " + moved + "\n", "dn: " + moved + "\nlockoutTime: 1\n"));

            // The actions take differently named fields: create uses ldapPath, add to group uses
            // distinguishedName, move uses distinguishedName_2, remove from group uses
            // distinguishedName_1, and the rest use user_1.
            Assert.Equal("The action (create user) is successful!", Act("myAction", "create user", "ldapPath", "CN=Users,DC=test,DC=local",
                "sAMAccountName", "evang", "password", "EvaPw1", "givenName", "Eva", "sn", "Ng", "displayName", "Eva Ng", "description", "new"));
            // A successful sign-in answers with a redirect (302), which is how the new password is
            // shown to work.
            Assert.Equal(HttpStatusCode.Found, portal.NewBrowser().SignIn("TEST", "evang", "EvaPw1").StatusCode);
            Act("myAction", "add to group", "distinguishedName", dn, "newGroup", "Buyers");
            Assert.Equal("The group (Nobodies) does not exist.", Act("myAction", "add to group", "distinguishedName", dn, "newGroup", "Nobodies"));
            Act("myAction", "move user", "distinguishedName_2", dn, "newLocation", "Staff");
            // The search row ends with the group cell and then the DN, so after the move it ends
            // "Buyers|" plus the Staff DN.
            Assert.EndsWith("Buyers|" + moved, Search("evang"));
            Act("myAction", "remove from group", "distinguishedName_1", moved, "groupToRemove", "Buyers");
            Assert.Equal("The group (Nobodies) does not exist.", Act("myAction", "remove from group", "distinguishedName_1", moved, "groupToRemove", "Nobodies"));
            // After removal from the only group the group cell is empty, which leaves "||" before
            // the DN.
            Assert.EndsWith("||" + moved, Search("evang"));

            Act("myAction", "disable user", "user_1", moved);
            Assert.Contains("disabled", Browser.Text(portal.NewBrowser().SignIn("TEST", "evang", "EvaPw1")));
            Act("myAction", "enable user", "user_1", moved);
            Assert.NotEqual("The action (lock user) is successful!", Act("myAction", "lock user", "user_1", moved));
            Lock();
            // isLockout=on restricts the search to locked accounts, and the account shows up only
            // because Lock() wrote its lockoutTime.
            Assert.StartsWith("evang|", Cells(Browser.Text(root.Post("ldapResults.aspx", "txtDomain", "TEST", "txtName", "evang", "isLockout", "on"))));
            Assert.Contains("locked out", Browser.Text(portal.NewBrowser().SignIn("TEST", "evang", "EvaPw1")));
            Act("myAction", "unlock user", "user_1", moved);
            Assert.Equal(HttpStatusCode.Found, portal.NewBrowser().SignIn("TEST", "evang", "EvaPw1").StatusCode);
            // Locked again before the password change, so the following sign-in shows that a
            // locked account can sign in once its password has been changed.
            Lock();
            Act("myAction", "change password", "user_1", moved, "newPassword", "EvaPw2");
            Assert.Equal(HttpStatusCode.Found, portal.NewBrowser().SignIn("TEST", "evang", "EvaPw2").StatusCode);
            Act("myAction", "rename", "user_1", moved, "cn_new", "Eva Ng-Lee");
            // Rename replaces only the CN; the account keeps its OU=Staff location.
            Assert.EndsWith("CN=Eva Ng-Lee,OU=Staff,DC=test,DC=local", Search("evang"));
            Assert.Equal("The action (remove user) is successful!", Act("myAction", "remove user", "user_1", "CN=Eva Ng-Lee,OU=Staff,DC=test,DC=local"));
            Assert.Equal("", Search("evang"));
            // The second removal of the same DN fails, and the message arrives HTML-encoded with
            // &#39; for the apostrophe.
            Assert.Contains("doesn&#39;t exist", Act("myAction", "remove user", "user_1", "CN=Eva Ng-Lee,OU=Staff,DC=test,DC=local"));
        }

        [Fact]
        public void BrowseUsersInTheDomainAndOnThisComputer()
        {
            Browser root = portal.SignedIn("TEST", "root", "RootPw1");
            // Columns are account, display name, given name, surname, DN and status; the
            // comparator picks exact, prefix or substring matching.
            Assert.Equal("annaho|Ann Ho|Ann|Ho|CN=Ann Ho,OU=Staff,DC=test,DC=local|Active",
                Cells(Browser.Text(root.Post("browse_users.aspx", "txtDomain", "TEST", "txtName", "Ann", "comparator", "is"))));
            Assert.StartsWith("ben|Ben Ma|Ben|Ma|CN=Ben Ma,CN=Users,DC=test,DC=local|Disable",
                Cells(Browser.Text(root.Post("browse_users.aspx", "txtDomain", "TEST", "txtName", "Be", "comparator", "start"))));
            Assert.Equal("", Cells(Browser.Text(root.Post("browse_users.aspx", "txtDomain", "TEST", "txtName", "Zed", "comparator", "contain"))));
            // A name containing parentheses must not produce an error message, so the status
            // paragraph stays empty.
            Assert.Contains("<p></p>", Browser.Text(root.Post("browse_users.aspx", "txtDomain", "TEST", "txtName", "Ho (Staff)", "comparator", "contain")));
            // An account without given name or surname gives two empty cells, hence "|||" before
            // its DN.
            Assert.Equal("danko|Dan Ko|||CN=Dan Ko,CN=Users,DC=test,DC=local|Active",
                Cells(Browser.Text(root.Post("browse_users.aspx", "txtDomain", "TEST", "txtName", "Ko", "comparator", "contain"))));
            // Local accounts have no given name, surname or DN, and the DN column repeats the full
            // name.
            Assert.StartsWith("lclchief|Local Chief|||Local Chief|Active",
                Cells(Browser.Text(root.Post("browse_users.aspx", "txtDomain", Host, "txtName", "local", "comparator", "start"))));
            Assert.Equal("", Cells(Browser.Text(root.Post("browse_users.aspx", "txtDomain", Host, "txtName", "zed", "comparator", "start"))));
        }

        [Fact]
        public void BrowseUsersAndGroupsChecksNamesAndFinds()
        {
            Browser root = portal.SignedIn("TEST", "root", "RootPw1");
            // txtUser takes several names separated by semicolons, and only the ones not found are
            // listed in the message.
            Assert.Contains("The user(s) (nobody) not found in the domain TEST",
                Browser.Text(root.Post("browse_users_groups.aspx", "txtDomain", "TEST", "txtUser", "annaho;nobody")));
            // With btnFindNow the page lists matches by type, name and account, and each group row
            // starts with "group".
            Assert.Contains("group|Buyers|", Cells(Browser.Text(root.Post("browse_users_groups.aspx", "txtDomain", "TEST", "txtName", "Buy", "comparator", "start", "btnFindNow", "Find"))));
            Assert.Contains("<p></p>", Browser.Text(root.Post("browse_users_groups.aspx", "txtDomain", "TEST", "txtName", "Buyers (EU)", "comparator", "start", "btnFindNow", "Find")));
            Assert.Contains("The user(s) (ghost) not found in the domain " + Host,
                Browser.Text(root.Post("browse_users_groups.aspx", "txtDomain", Host, "txtUser", "kidlinjr;ghost")));
            Assert.Contains("User|Local Chief|lclchief", Cells(Browser.Text(root.Post("browse_users_groups.aspx", "txtDomain", Host, "txtName", "loc", "comparator", "start", "btnFindNow", "Find"))));
        }

        [Fact]
        public void PasswordChangeRenewsTheTicketAndTheNewPasswordSignsIn()
        {
            Browser cid = portal.SignedIn("TEST", "cidyu1", "CidPw1");
            Assert.Equal(HttpStatusCode.OK, cid.Get("account.aspx").StatusCode);
            // The first new password contains a non-ASCII letter; the second change succeeding in
            // the same browser shows the session still works after the first.
            Assert.Contains("has been changed", Browser.Text(cid.Post("changePassword.aspx", "newPassword", "CidPä2")));
            Assert.Contains("has been changed", Browser.Text(cid.Post("changePassword.aspx", "newPassword", "CidPw3")));
            // Posting only a domain to the results page reports the domain's users container.
            Assert.Contains("users container: CN=Users,DC=test,DC=local", Browser.Text(portal.SignedIn("TEST", "root", "RootPw1").Post("ldapResults.aspx", "txtDomain", "TEST")));
            Assert.Equal(HttpStatusCode.Found, portal.NewBrowser().SignIn("TEST", "cidyu1", "CidPw3").StatusCode);

            Browser lcl = portal.SignedIn(Host, "lclchief", "LclPw1");
            Assert.Contains("has been changed", Browser.Text(lcl.Post("changePassword.aspx", "newPassword", "LclPw2")));
            // After a local change the old password is refused and the new one signs in.
            Assert.Contains("bad password", Browser.Text(portal.NewBrowser().SignIn(Host, "lclchief", "LclPw1")));
            Assert.Equal(HttpStatusCode.Found, portal.NewBrowser().SignIn(Host, "lclchief", "LclPw2").StatusCode);
        }
    }
}
