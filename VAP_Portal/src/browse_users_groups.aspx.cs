/*
 * Backs a picker that either checks typed account names or searches users and groups. When txtUser
 * is posted without btnFindNow, each name separated by a comma or semicolon loses any "DOMAIN\"
 * prefix and is checked in the posted domain, via WinNT for the local machine or LDAP otherwise.
 * Names that are found are rebuilt as "domain\name" into strUser, and misses are listed in
 * strMesg. When btnFindNow is posted, it searches users and groups by name and echoes txtUser
 * back.
 */
using System;
using System.Data.OleDb;
using System.Collections;
using System.DirectoryServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Security.Principal;


namespace VAP_Portal
{
    public partial class browse_users_groups : System.Web.UI.Page
    {
        public String strUser = @"";
        public String strMesg = @"";
        public ArrayList domains_found;
        public bool isUserExists;
        public ArrayList users_groups;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Uses the same "domain_in_LAN" application entry and fallback as browse_users, so
            // whichever page runs first fills it.
            domains_found = (ArrayList)Application.Get("domain_in_LAN");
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

            if (!String.IsNullOrEmpty(Request.Form["txtUser"]) && String.IsNullOrEmpty(Request.Form["btnFindNow"]))
            {
                String[] adusers = Request.Form["txtUser"].Replace(',', ';').Split(';');
                String notFound = "";
                foreach (String auser in adusers)
                {
                    String s = auser;
                    if (s.IndexOf('\\') >= 0 && s.IndexOf('\\') < s.Length)
                        s = s.Substring(s.IndexOf('\\') + 1);
                    if (Request.Form["txtDomain"] ==  Environment.MachineName) //Local
                    {
                        isUserExists = IsWinNTUserExists(Request.Form["txtDomain"], s);
                    }
                    else
                    {
                        isUserExists = IsLDAPUserExists(Request.Form["txtDomain"], s);
                    }

                    // isUserExists is overwritten for each name, so afterwards it holds only the
                    // last name's result.
                    if (isUserExists)
                        strUser += (strUser == "" ? "" : ";")
                                   + Request.Form["txtDomain"] + "\\" + s;
                    else
                        notFound = notFound == "" ? s : notFound + "," + s;
                }
                // Because the test is on length, a single one-character miss produces no message.
                if (notFound.Length > 1)
                {
                    strMesg = "The user(s) (" + notFound + ") not found in the domain " + Request.Form["txtDomain"];
                }
            }
            else if (!String.IsNullOrEmpty(Request.Form["btnFindNow"]))
            {
                users_groups = searchUsersAndGroups(Request.Form["txtDomain"], Request.Form["txtName"], Request.Form["comparator"]);
                strUser = Request.Form["txtUser"];
            }
        }

        /// <summary>
        /// Binds first, then looks for any object whose sAMAccountName equals the escaped name. The
        /// filter does not restrict objectClass, so any such object counts. Any exception returns
        /// false and leaves its message in strMesg.
        /// </summary>
        private bool IsLDAPUserExists(String domain, String user)
        {
            bool retValue = false;
            String ldapConnectString = VAP_Utilities.getLDAPConnectionString(domains_found, domain);

            System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry(ldapConnectString);
            try
            {
                Object obj = entry.NativeObject;
                DirectorySearcher search = new DirectorySearcher(entry);
                search.Filter = @"(SAMAccountName=" + LDAPUtils.EscapeLdapFilterValue(user) + ")";
                search.PropertiesToLoad.Add("cn");
                SearchResult searchResult = search.FindOne();
                if (searchResult != null) retValue = true;
            }
            catch (Exception ex)
            {
                strMesg = ex.Message;
            }
            finally
            {
                if(entry != null) entry.Dispose();
            }

            return retValue;
        }

        /// <summary>
        /// Checks the WinNT path "&lt;connection&gt;/&lt;name&gt;,user". The lookup with the
        /// ",group" suffix runs only when the user lookup throws. A successful lookup also sets a
        /// "found" message in strMesg.
        /// </summary>
        private bool IsWinNTUserExists(String domain, String user)
        {
            DirectoryEntry entry = null;
            bool retValue = false;
            String ldapConnectString = VAP_Utilities.getLDAPConnectionString(domains_found, domain);

            try
            {

                if (DirectoryEntry.Exists(ldapConnectString + @"/" + user + @",user"))
                {
                    retValue = true;
                    strMesg = "The user (" + user + ") found in the domain " + domain;
                }
            }
            catch (Exception ex)
            {
                strMesg = ex.Message;
                if (DirectoryEntry.Exists(ldapConnectString + @"/" + user + @",group"))
                {
                    retValue = true;
                    strMesg = "The user (" + user + ") found in the domain " + domain;
                }
            }
            finally
            {
                if (entry != null) entry.Close();
            }
            return retValue;
        }

        /// <summary>
        /// An empty name returns all users and groups, "is" matches cn exactly, and any other
        /// comparator matches a cn prefix. The schema check drops objects such as computers, which
        /// also carry objectClass user. Name.Substring(3) removes the "CN=" prefix, giving for
        /// example "user|Sales Team|salesteam". An object without SAMAccountName throws, and the
        /// rows collected so far are returned.
        /// </summary>
        private ArrayList searchUsersAndGroups(String domain, String strName, String comparator)
        {
            ArrayList retValue = new ArrayList();
            if (domain == System.Environment.MachineName)
                return searchLocalUsersAndGroups(strName, comparator);

            String ldapConnectString = VAP_Utilities.getLDAPConnectionString(domains_found, domain);
            DirectoryEntry entry = new DirectoryEntry(ldapConnectString);
            try
            {
                Object obj = entry.NativeObject;

                DirectorySearcher search = new DirectorySearcher(entry);
                if (strName == "")
                    search.Filter = @"(|(objectClass=group)(objectClass=user))";
                else if (comparator.Equals("is"))
                    search.Filter = @"( &(|(objectClass=group)(objectClass=user))(cn=" + LDAPUtils.EscapeLdapFilterValue(strName) + @"))";
                else
                    search.Filter = @"( &(|(objectClass=group)(objectClass=user))(cn=" + LDAPUtils.EscapeLdapFilterValue(strName) + @"*))";
                search.PropertiesToLoad.Add("SAMAccountName");

                search.SearchScope = SearchScope.Subtree;
                SearchResultCollection results = search.FindAll();
                foreach (SearchResult result in results)
                {
                    DirectoryEntry de = result.GetDirectoryEntry();
                    if (de.SchemaClassName.Equals("user") ||  de.SchemaClassName == "group")
                    {
                        retValue.Add(de.SchemaClassName + "|" + de.Name.Substring(3) + @"|" + de.Properties["SAMAccountName"][0]);
                    }
                    de.Close();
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
        /// Users are matched on uppercased FullName and groups on uppercased name. Only "start" and
        /// "is" filter; any other comparator, including "contain", returns every entry. Rows take
        /// the class name as the WinNT provider reports it, which is why users are matched as
        /// "User" here.
        /// </summary>
        private ArrayList searchLocalUsersAndGroups(String strName, String comparator)
        {
            String s;
            ArrayList retValue = new ArrayList();
            DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",Computer");
            localMachine.Children.SchemaFilter.Add("user");
            localMachine.Children.SchemaFilter.Add("group");

            strName = strName.ToUpper();
            foreach (DirectoryEntry child in localMachine.Children)
            {
                if (child.SchemaClassName == "User")
                {
                    s = child.Properties["FullName"][0].ToString().ToUpper();
                    if (strName != "" &&
                        ((comparator.Equals("start") && !s.StartsWith(strName)) ||
                         (comparator.Equals("is") && !s.Equals(strName))))
                        continue;

                    retValue.Add(child.SchemaClassName + "|" + child.Properties["FullName"][0] + @"|" + child.Name);
                }
                else
                {
                    s = child.Name.ToUpper();
                    if (strName != "" && 
                        ((comparator.Equals("start") && !s.StartsWith(strName)) ||
                         (comparator.Equals("is") && !s.Equals(strName))))
                        continue;

                    retValue.Add(child.SchemaClassName + "|" + child.Properties["Description"][0] + @"|" + child.Name);
                }
            }

            return retValue;
        }

    }
}
