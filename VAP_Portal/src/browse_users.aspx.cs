/*
 * Searches user accounts for a picker page, using a domain and name filter from the posted form or
 * query string. For the local machine it enumerates WinNT accounts; otherwise it runs an LDAP
 * subtree search against the connection string chosen from the domain list cached in application
 * state. Each hit becomes "account|display|given|surname|path segment|Active or Disable" in users.
 * Directory errors land in strMesg, and the other public fields echo posted values back to the
 * page.
 */
using System;
using System.DirectoryServices;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace VAP_Portal
{
    public partial class browse_users : System.Web.UI.Page
    {
        /// <summary>
        /// Numbers are checked after each row is added and the loop breaks once the count exceeds
        /// this, so an unfiltered search returns at most 51 rows.
        /// </summary>
        const Int32 MaxRows = 50;
        public ArrayList users;
        public String strUser = @"";
        public String strLDAPPath = @"";
        public String strMesg;
        public String strDomain;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(Request.QueryString["txtDomain"]) ||
                !String.IsNullOrEmpty(Request.Form["txtDomain"]))
            {
                // When both are present, the form value is used rather than the query string.
                strDomain = string.IsNullOrEmpty(Request.Form["txtDomain"]) ? Request.QueryString["txtDomain"] : Request.Form["txtDomain"];
                users = getUsers(strDomain, string.IsNullOrEmpty(Request.Form["txtName"]) ? "" : Request.Form["txtName"],
                    string.IsNullOrEmpty(Request.Form["comparator"]) ? "" : Request.Form["comparator"] );
                strUser = Request.Form["txtUser"];
                strLDAPPath = Request.Form["txtLDAPPath"];
            }
        }

        /// <summary>
        /// When domain enumeration returns null, the cached list falls back to a single "This
        /// Computer|WinNT:|&lt;machine&gt;" entry before the connection string is chosen.
        /// </summary>
        private ArrayList getUsers(String domain, String strName, String comparator)
        {
            ArrayList retValue = new ArrayList();
            Int32 numOfRow = 0;
            if (domain == System.Environment.MachineName) // local machine
                return getLocalUsers(strName, comparator);

            ArrayList domains_found = (ArrayList) Application.Get("domain_in_LAN");

            if (domains_found == null || domains_found.Count == 0)
            {
                domains_found = VAP_Utilities.EnumerateDomains();
                if (domains_found == null)
                {
                    domains_found = new ArrayList();
                    domains_found.Add("This Computer|WinNT:|" + Environment.MachineName);
                }
                Context.Application.Set("domain_in_LAN", domains_found);
            }

            String ldapConnectString = VAP_Utilities.getLDAPConnectionString(domains_found, domain);

            DirectoryEntry entry = new DirectoryEntry(ldapConnectString);
            try
            {
                // Reading NativeObject forces the bind, so connection or credential failures
                // surface here and go to the catch.
                Object obj = entry.NativeObject;
                DirectorySearcher search = new DirectorySearcher(entry);
                // The name is escaped before it is placed in the filter. An empty name matches
                // users that have display, given and surname set. "is" matches exactly on cn,
                // displayname, givenname or sn, "start" matches a prefix such as (cn=Ann*), and
                // any other comparator matches a substring.
                strName = LDAPUtils.EscapeLdapFilterValue(strName);

                if (strName == "")
                    search.Filter = @"(&(objectClass=user)(displayname=*)(givenname=*)(sn=*))";
                else if (comparator.Equals("is"))
                    search.Filter = @"(&(objectClass=user)(|(cn=" + strName + @")(displayname=" + strName + @")(givenname=" + strName + @")(sn=" + strName + @")))";
                else if (comparator.Equals("start"))
                    search.Filter = @"(&(objectClass=user)(|(cn=" + strName + @"*)(displayname=" + strName + @"*)(givenname=" + strName + @"*)(sn=" + strName + @"*)))";
                else
                    search.Filter = @"(&(objectClass=user)(|(cn=*" + strName + @"*)(displayname=*" + strName + @"*)(givenname=*" + strName + @"*)(sn=*" + strName + @"*)))";

                search.PropertiesToLoad.Add("sAMAccountName");
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("displayname");
                search.PropertiesToLoad.Add("givenname");
                search.PropertiesToLoad.Add("sn");
                search.PropertiesToLoad.Add("userAccountControl");

                search.SearchScope = SearchScope.Subtree;
                SearchResultCollection results = search.FindAll();
                String s;
                DirectoryEntry de;
                foreach (SearchResult result in results)
                {
                    de = result.GetDirectoryEntry();
                    // A result without userAccountControl throws here; the catch then returns the
                    // rows collected so far.
                    if (VAP_Utilities.IsAccountActive(Int32.Parse(de.Properties["userAccountControl"][0].ToString())))
                        s = @"Active";
                    else
                        s = @"Disable";

                    // A missing display, given or surname gives an empty field. The last field
                    // keeps the text after the final '/', for example
                    // "CN=User1,OU=Staff,DC=corp,DC=local".
                    retValue.Add(
                         de.Properties["sAMAccountName"][0] + "|" +
                         de.Properties["displayname"].Value + "|" +
                         de.Properties["givenname"].Value + "|" +
                         de.Properties["sn"].Value + "|" +
                         de.Path.Substring(de.Path.LastIndexOf('/') + 1) + "|" + s);

                    de.Close();
                    numOfRow++;
                    // The row cap applies only when no name filter was given.
                    if (strName == "" && numOfRow > MaxRows) break;
                }
                results.Dispose();
                search.Dispose();
            }
            catch (Exception ex)
            {
                strMesg = ex.Message;
            }
            finally
            {
                if (entry != null) entry.Dispose();
            }
            return retValue;
        }

        /// <summary>
        /// Compares the uppercased FullName with the uppercased filter for "start", "is" and
        /// "contain"; any other comparator keeps every account. An empty FullName is shown as the
        /// account name but can only match an empty filter. The output
        /// "name|display|||display|state" keeps the six-field layout, with empty given and surname
        /// fields.
        /// </summary>
        private ArrayList getLocalUsers(String strName, String comparator)
        {
            String s, accountState;
            ArrayList appUsers = new ArrayList();
            DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",Computer");
            localMachine.Children.SchemaFilter.Add("user");

            strName = strName.ToUpper();
            foreach (DirectoryEntry user in localMachine.Children)
            {
                s = user.Properties["FullName"][0].ToString().ToUpper();
                if (strName != "" && comparator.Equals("start") && !s.StartsWith(strName))
                    continue;
                else if (strName != "" && comparator.Equals("is") && !s.Equals(strName))
                    continue;
                else if (strName != "" && comparator.Equals("contain") && !s.Contains(strName))
                    continue;

                if (user.Properties["FullName"][0].ToString() == "")
                    s = user.Name;
                else
                    s = user.Properties["FullName"][0].ToString();

                if (VAP_Utilities.IsAccountActive(Int32.Parse(user.Properties["UserFlags"][0].ToString())))
                    accountState = @"Active";
                else
                    accountState = @"Disable";
                    
                appUsers.Add(user.Name + "|" + s + @"|||" + s + "|" + accountState);
            }

            return appUsers;
        }

    }
}
