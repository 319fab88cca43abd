/*
 * Searches, reads, edits and manages accounts for the portal's pages, either in a domain over LDAP
 * or on the local machine through the WinNT provider. The public methods read request form fields
 * or take distinguished names, open DirectoryEntry objects, and either build LDAPData results or
 * write changes back. Most failures are caught, and their message is stored in the public strMesg
 * field instead of being thrown. The contact search caches the domain list in application state
 * under domain_in_LAN. The group and move methods read that list to find the domain they search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.DirectoryServices;
using VAP_Portal;
using Cassia;

namespace VAP_Portal
{
    public class LDAPUtils
    {
        private HttpContext context;
        /// <summary>
        /// Most methods set this only on failure, and none reset it to empty, so a message can
        /// remain from an earlier call on the same instance.
        /// </summary>
        public string strMesg = "";
        
        private Common.Logging.ILog log = Common.Logging.LogManager.GetCurrentClassLogger();

        public LDAPUtils(HttpContext context)
        {
            this.context = context;
        }

        #region Search Contacts

        /// <summary>
        /// Runs the domain contact search for the current request. The name, title, city,
        /// department and manager fields shape the LDAP filter. The group, OU, manager, status and
        /// expiry fields are then checked against each loaded entry. On an error, the returned list
        /// holds the matches gathered so far, and strMesg holds the message.
        /// </summary>
        public System.Collections.ArrayList getContactsFromLDAP()
        {
            System.Collections.ArrayList arQryResults = new System.Collections.ArrayList();
            LDAPData oneData;

            // An empty or missing cached list triggers a fresh EnumerateDomains, and the result is
            // stored for later requests and for the group and move methods.
            System.Collections.ArrayList arDomains = (System.Collections.ArrayList)context.Application.Get("domain_in_LAN");
            if (arDomains == null || arDomains.Count == 0)
            {
                arDomains = VAP_Utilities.EnumerateDomains();
                context.Application.Set("domain_in_LAN", arDomains);
            }

            UserData userdata = new UserData(context);
            string ConnectionString = VAP_Utilities.getLDAPConnectionString(arDomains, context.Request.Form["txtDomain"]);

            DirectoryEntry entry = null;
            DirectoryEntry objSearchResult = null;
            try
            {
                // The search runs under the signed-in user's own name, prefixed with the domain
                // from UserData, and the password that UserData holds.
                entry = new DirectoryEntry(ConnectionString, userdata.domain + "\\" + context.User.Identity.Name, userdata.plainTextPassword, AuthenticationTypes.Secure);

                DirectorySearcher search = new DirectorySearcher(entry);
                search.SearchScope = SearchScope.Subtree;
                search.Filter = generateFilter(context.Request);
                search.PropertiesToLoad.Add("sAMAccountName");
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("userAccountControl");
                search.PropertiesToLoad.Add("displayname");
                search.PropertiesToLoad.Add("givenname");
                search.PropertiesToLoad.Add("sn");
                search.PropertiesToLoad.Add("title");
                search.PropertiesToLoad.Add("mail");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("department");
                search.PropertiesToLoad.Add("l");
                search.PropertiesToLoad.Add("telephoneNumber");
                search.PropertiesToLoad.Add("homePhone");
                search.PropertiesToLoad.Add("mobile");
                search.PropertiesToLoad.Add("accountExpires");
                search.PropertiesToLoad.Add("member");

                SearchResultCollection results = search.FindAll();
                foreach (SearchResult sr in results)
                {
                    // Only one result entry is open at a time: the previous one is closed before
                    // the next one is fetched, and the finally block closes the last.
                    if (objSearchResult != null) objSearchResult.Close();
                    objSearchResult = sr.GetDirectoryEntry();
                    oneData = new LDAPData();
                    foreach (string propertyname in objSearchResult.Properties.PropertyNames)
                        oneData.SetProperty(propertyname, objSearchResult.Properties[propertyname][0].ToString());
                    oneData.SetProperty("memberof", getMemberOf(objSearchResult));

                    // The nested ifs act as a single AND, and each test applies only when its form
                    // field is non-empty. Group and manager match by case-insensitive substring.
                    // OU matches ",ou=<value>" in the DN, or the default Users container when the
                    // value is "users". For txtStatus, "active" keeps enabled accounts, "disable"
                    // keeps disabled ones, and any other value keeps all accounts.
                    if (String.IsNullOrEmpty(context.Request.Form["txtGroup"]) ||
                        oneData.memberOf.ToLower().Contains(context.Request.Form["txtGroup"].ToLower()))
                        if (String.IsNullOrEmpty(context.Request.Form["txtOU"]) ||
                            oneData.distinguishedName.ToLower().Contains(",ou=" + context.Request.Form["txtOU"].ToLower()) ||
                            context.Request.Form["txtOU"].ToLower() == "users" && oneData.distinguishedName.ToLower().Contains(",cn=users,"))
                            if (String.IsNullOrEmpty(context.Request.Form["txtManager"]) ||
                                oneData.manager.ToLower().Contains(context.Request.Form["txtManager"].ToLower()))
                                if (String.IsNullOrEmpty(context.Request.Form["txtStatus"]) ||
                                    (!context.Request.Form["txtStatus"].Equals("active") || oneData.IsAccountActive()) &&
                                    (!context.Request.Form["txtStatus"].Equals("disable") || !oneData.IsAccountActive()))
                                    if (String.IsNullOrEmpty(context.Request.Form["isLockout"]) ||
                                        oneData.IsAccountLockout())
                                        if (String.IsNullOrEmpty(context.Request.Form["isPwdExpired"]) ||
                                            oneData.IsAccountPwdExpired())
                                            if (String.IsNullOrEmpty(context.Request.Form["isAcctExpired"]) ||
                                                oneData.IsAccountExpired())
                                            {
                                                // Shortens a manager DN to its first RDN value by
                                                // dropping the first three characters up to the
                                                // first comma; for example, CN=Sales
                                                // Lead,OU=Staff,DC=corp,DC=local becomes Sales Lead.
                                                if (oneData.manager.Length > 3 && oneData.manager.Contains(","))
                                                    oneData.manager = oneData.manager.Substring(3, oneData.manager.IndexOf(",") - 3);
                                                arQryResults.Add(oneData);
                                            }
                }
                results.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                strMesg = ex.Message;
            }
            finally
            {
                if (entry != null) entry.Close();
                if (objSearchResult != null) objSearchResult.Close();
            }
            return arQryResults;
        }

        /// <summary>
        /// Lists this machine's users and groups through WinNT, filtered by the txtName, txtStatus
        /// and lockout and expiry fields. Users match on full name or account name. Groups match on
        /// name only and skip the status and expiry tests.
        /// </summary>
        public System.Collections.ArrayList getContactsFromLocal()
        {
            System.Collections.ArrayList arResults = new System.Collections.ArrayList();
            try
            {
                DirectoryEntry de = new DirectoryEntry("WinNT://" + Environment.MachineName + ",Computer");
                // Restricts the enumeration to the user and group schema classes, so the else
                // branch below only ever sees groups.
                de.Children.SchemaFilter.Add("user");
                de.Children.SchemaFilter.Add("group");

                string cn;
                // Upper-cased once so that each Contains compares without regard to case; a
                // missing txtName field makes ToUpper throw, and the catch puts that message into
                // strMesg.
                string strName = context.Request.Form["txtName"].ToUpper();
                LDAPData oneData;
                foreach (DirectoryEntry child in de.Children)
                {
                    if (child.SchemaClassName == "User")
                    {
                        cn = child.Properties["FullName"][0].ToString().ToUpper();
                        // UserFlags is parsed directly here. "disable" drops active accounts,
                        // "active" drops inactive ones, and any other status keeps both; an empty
                        // name matches every user.
                        if ((string.IsNullOrEmpty(strName) || cn.Contains(strName) || child.Name.ToUpper().Contains(strName)) &&
                            !(context.Request.Form["txtStatus"] == "disable" && VAP_Utilities.IsAccountActive(int.Parse(child.Properties["UserFlags"][0].ToString()))) &&
                            !(context.Request.Form["txtStatus"] == "active" && !VAP_Utilities.IsAccountActive(int.Parse(child.Properties["UserFlags"][0].ToString()))))
                        {
                            oneData = new LDAPData();
                            foreach (string propertyname in child.Properties.PropertyNames)
                            {
                                // WinNT exposes the account name as Name, so it is stored as
                                // sAMAccountName to line up with the domain records.
                                if (propertyname.ToLower().Equals("name"))
                                    oneData.SetProperty("samaccountname", child.Properties[propertyname][0].ToString());
                                else
                                    oneData.SetProperty(propertyname, child.Properties[propertyname][0].ToString());
                            }
                            oneData.SetProperty("memberof", getMemberOf(child));

                            if ((string.IsNullOrEmpty(context.Request.Form["isLockout"]) || oneData.IsAccountLockout())
                                && (string.IsNullOrEmpty(context.Request.Form["isPwdExpired"]) || oneData.IsAccountPwdExpired())
                                && (string.IsNullOrEmpty(context.Request.Form["isAcctExpired"]) || oneData.IsAccountExpired())
                                )
                            {
                                // FullName has already been mapped onto displayName, so this falls
                                // back to the account name only when the full name was empty.
                                if (String.IsNullOrEmpty(oneData.displayName))
                                    oneData.displayName = child.Name;
                                arResults.Add(oneData);
                            }
                        }
                    }
                    else
                    {
                        cn = child.Name.ToUpper();
                        if (strName == "" || cn.Contains(strName))
                        {
                            oneData = new LDAPData();
                            foreach (string propertyname in child.Properties.PropertyNames)
                                oneData.SetProperty(propertyname, child.Properties[propertyname][0].ToString());
                            arResults.Add(oneData);
                        }
                    }
                    child.Close();
                }
                de.Close();
            }
            catch (Exception ex)
            {
                strMesg = ex.Message;
                log.Error(strMesg);
            }
            return arResults;
        }

        /// <summary>
        /// Builds the search filter by ANDing objectClass=user with one clause for each non-empty
        /// known field. Example: txtName=ann and txtDept=IT give
        /// (&amp;(objectClass=user)(|(displayName=*ann*)(sAMAccountName=*ann*)(givenName=*ann*)(sn=*ann*))(department=*IT*)).
        /// When no known field is filled, the default asks for users that have display, given and
        /// surname values.
        /// </summary>
        private string generateFilter(HttpRequest request)
        {
            System.Text.StringBuilder ldapFilter = new System.Text.StringBuilder("");
            String fieldValue;
            foreach (string fieldName in request.Form)
            {
                if (!String.IsNullOrEmpty(request.Form[fieldName]))
                {
                    // Escaped before it is placed between the * wildcards, so a typed asterisk or
                    // parenthesis is searched for literally instead of changing the filter.
                    fieldValue = EscapeLdapFilterValue(request.Form[fieldName]);
                    switch (fieldName)
                    {
                        case "txtName":
                            ldapFilter.Append("(|(displayName=*" + fieldValue + "*)(sAMAccountName=*" + fieldValue + "*)(givenName=*" + fieldValue + "*)(sn=*" + fieldValue + "*))");
                            break;
                        case "txtTitle":
                            ldapFilter.Append("(title=*" + fieldValue + "*)");
                            break;
                        case "txtCity":
                            ldapFilter.Append("(l=*" + fieldValue + "*)");
                            break;
                        case "txtDept":
                            ldapFilter.Append("(department=*" + fieldValue + "*)");
                            break;
                        case "txtManager":
                            // Only requires a manager to be set; the manager's name is compared
                            // afterwards in getContactsFromLDAP against the loaded value.
                            ldapFilter.Append("(manager=*)");
                            break;
                    }
                }
            }
            // Any appended clause is longer than one character, so this is true exactly when at
            // least one field added a clause.
            if (ldapFilter.Length > 1)
                fieldValue = "(&(objectClass=user)" + ldapFilter.ToString() + ")";
            else
                fieldValue = "(&(objectClass=user)(displayname=*)(givenname=*)(sn=*))";

            return fieldValue;
        }

        /// <summary>
        /// Replaces each character that has meaning in an LDAP filter with a backslash and its
        /// two-digit hex code. For example, a*(b) becomes a\2a\28b\29. Null or empty input is
        /// returned unchanged.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            System.Text.StringBuilder escaped = new System.Text.StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    // The backslash is escaped too, because a bare one would start an escape
                    // sequence of its own.
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Calls the ADSI Groups method and joins the returned group names with semicolons,
        /// dropping a leading CN= from each. For example, CN=Staff and Sales give Staff;Sales, and
        /// no groups give "". Both LDAP entries and WinNT children are passed in here.
        /// </summary>
        private string getMemberOf(DirectoryEntry entry)
        {
            String groups = "";

            object memberOf = entry.Invoke("groups");
            string name;
            DirectoryEntry groupEntry;
            foreach (object member in (System.Collections.IEnumerable)memberOf)
            {
                // Each item is a native ADSI object; wrapping it in a DirectoryEntry gives access
                // to its Name.
                groupEntry = new DirectoryEntry(member);
                name = groupEntry.Name;
                if (name.ToUpper().StartsWith("CN="))
                    name = name.Substring(3);

                if (string.IsNullOrEmpty(groups))
                    groups = name;
                else
                    groups += ";" + name;
            }
            return groups;
        }

        #endregion

        #region Add User, have Group , enalbe/disable, Lockout/Unlock, reset pasword, rename, remove user, move location

        public string CreateUserAccount(string ldapPath, string userName, string userPassword, string firstName, string lastName, string fullName, string description)
        {
            string objectGUID = string.Empty;
            try
            {
                string connectionPrefix = "LDAP://" + ldapPath;
                DirectoryEntry dirEntry = new DirectoryEntry(connectionPrefix);
                DirectoryEntry newUser = dirEntry.Children.Add("CN=" + fullName, "user");

               newUser.Properties["sAMAccountName"].Value = userName;
               newUser.Properties["givenName"].Value = firstName;
               newUser.Properties["sn"].Value = lastName;
               newUser.Properties["displayName"].Value = fullName;
               newUser.Properties["description"].Value = description;
               // This first commit creates the object in the directory, and SetPassword can only
               // be invoked on an object that already exists.
               newUser.CommitChanges();

               // Read after the first commit, because only then has the directory assigned the
               // object its GUID.
               objectGUID = newUser.Guid.ToString();

               newUser.Invoke("SetPassword", new object[] { userPassword });

               newUser.CommitChanges();

               // The DN is rebuilt from the CN and the container path; any error from EnableUser
               // goes to strMesg and does not reach this catch.
               EnableUser("CN=" + fullName + "," + ldapPath);

               dirEntry.Close();
               newUser.Close();
            }
            catch (DirectoryServicesCOMException E)
            {
                strMesg = E.Message;
            }
            return objectGUID;
        }

        public void EnableUser(string userDn)
        {
          try
          {
             DirectoryEntry oDE = new DirectoryEntry("LDAP://" + userDn);
             // Only DirectoryServicesCOMException is caught here, so a missing attribute, which
             // cannot be cast to int, throws to the caller.
             int val = (int)oDE.Properties["userAccountControl"].Value;
             // AND with the inverted flag clears only the disable bit and keeps every other bit of
             // userAccountControl as it was.
             oDE.Properties["userAccountControl"].Value = val & ~(int)FlagEnum.ADS_UF_ACCOUNTDISABLE;  
             //ADS_UF_NORMAL_ACCOUNT = 0x200;  ADS_UF_ACCOUNTDISABLE = 0x00000002; 
             oDE.CommitChanges();
             oDE.Close();
          }
          catch (DirectoryServicesCOMException E)
          {
             strMesg = E.Message;
          }
        }

        public void DisableUser(string userDn)
        {
            try
            {
                DirectoryEntry oDE = new DirectoryEntry("LDAP://" + userDn);
                int val = (int)oDE.Properties["userAccountControl"].Value;
                // OR sets the disable bit and leaves the others unchanged, so calling this on an
                // already disabled account changes nothing.
                oDE.Properties["userAccountControl"].Value = val | (int)FlagEnum.ADS_UF_ACCOUNTDISABLE;  
                //ADS_UF_NORMAL_ACCOUNT = 0x200;  ADS_UF_ACCOUNTDISABLE = 0x00000002; 
                oDE.CommitChanges();
                oDE.Close();
            }
            catch (DirectoryServicesCOMException E)
            {
                strMesg = E.Message;
            }
        }

        /// <summary>
        /// Any exception, not only directory errors, ends up in strMesg.
        /// </summary>
        public void UnlockUser(string userDn)
        {
          try
          {
             DirectoryEntry oDE = new DirectoryEntry("LDAP://" + userDn);
             oDE.Properties["LockOutTime"].Value = 0; // 解鎖帳號 

             oDE.CommitChanges();
             oDE.Close();
          }
          catch (Exception E)
          {
             strMesg = E.Message;
          }
        }

        public void LockUser(string userDn)
        {
            try
            {
                DirectoryEntry oDE = new DirectoryEntry("LDAP://" + userDn);
                // Sets the ADSI IsAccountLocked property through InvokeSet, then commits it like
                // the other edits.
                oDE.InvokeSet("IsAccountLocked", new object[] { true });

                oDE.CommitChanges();
                oDE.Close();
            }
            catch (Exception E)
            {
                strMesg = E.Message;
            }
        }

        public void Rename(string objectDn, string newName)
        {
          try
          {
            DirectoryEntry oDE = new DirectoryEntry("LDAP://" + objectDn);
            // Only the CN changes, so the object stays in the same container under a new relative
            // DN.
            oDE.Rename("CN=" + newName);
                oDE.Close();
            
          }
          catch (Exception E)
          {
            strMesg = E.Message;
          }
        }

        public void ResetPassword(string userDn, string password)
        {
            // The existence check turns a missing user into a message; errors from SetPassword or
            // the commit are not caught here and reach the caller.
            if (DirectoryEntry.Exists("LDAP://" + userDn))
            {
                DirectoryEntry oDE = new DirectoryEntry("LDAP://" + userDn);
                oDE.Invoke("SetPassword", new object[] { password });
                oDE.Properties["LockOutTime"].Value = 0; //Unlock 
                oDE.CommitChanges();
                oDE.Close();
            }
            else
                strMesg = "The user (" + userDn + ") not exists.";
        }

        public void RemoveUser(string userDn)
        {
            if (DirectoryEntry.Exists("LDAP://" + userDn))
            {
                try
                {
                    // The parent is everything after the first comma; for example,
                    // CN=u1,OU=Staff,DC=corp,DC=local gives OU=Staff,DC=corp,DC=local.
                    string parentDn = userDn.Substring(userDn.IndexOf(',') + 1);

                    DirectoryEntry ouEntry = new DirectoryEntry("LDAP://" + parentDn);
                    DirectoryEntry child = new DirectoryEntry("LDAP://" + userDn);
                    ouEntry.Children.Remove(child);
                    child.CommitChanges();
                }
                catch (Exception E)
                {
                    strMesg = E.Message;
                }
            }
            else
                strMesg = "The user for (" + userDn + ") doesn't exist";
        }

        public void AddToGroup(string userDn, string groupName)
        {
            string domainSuffix = userDn.Substring(userDn.IndexOf("DC=") + 3);
            domainSuffix = domainSuffix.Replace(",DC=", ".");
            domainSuffix = VAP_Utilities.getDomainController((System.Collections.ArrayList)context.Application.Get("domain_in_LAN"), domainSuffix);
            try
            {
                // When no group matches, GetObjectDistinguishedName throws NullReferenceException,
                // and the catch below reports it as a missing group.
                DirectoryEntry groupEntry = (DirectoryEntry)GetObjectDistinguishedName(objectClass.group, returnType.DirectoryEntry, groupName, domainSuffix);

                if (groupEntry != null)
                {
                    // Membership is written on the group: the user's DN goes into the group's
                    // member attribute.
                    groupEntry.Properties["member"].Add(userDn);
                    groupEntry.CommitChanges();
                    groupEntry.Close();
                }
                else
                    strMesg = "The group (" + groupName + ") does not exist.";
            }
            catch (NullReferenceException)
            {
                strMesg = "The group (" + groupName + ") does not exist.";
            }
            catch (System.DirectoryServices.DirectoryServicesCOMException ex)
            {
                strMesg = ex.Message;
            }
        }

        /// <summary>
        /// Mirrors AddToGroup: it finds the group the same way and removes userDn from the group's
        /// member list.
        /// </summary>
        public void RemoveUserFromGroup(string userDn, string groupName)
        {
            string domainSuffix = userDn.Substring(userDn.IndexOf("DC=") + 3);
            domainSuffix = domainSuffix.Replace(",DC=", ".");
            domainSuffix = VAP_Utilities.getDomainController((System.Collections.ArrayList)context.Application.Get("domain_in_LAN"), domainSuffix);

            try
            {
                DirectoryEntry groupEntry = (DirectoryEntry)GetObjectDistinguishedName(objectClass.group, returnType.DirectoryEntry, groupName, domainSuffix);

                if (groupEntry != null)
                {
                    groupEntry.Properties["member"].Remove(userDn);
                    groupEntry.CommitChanges();
                    groupEntry.Close();
                }
                else
                    strMesg = "The group (" + groupName + ") does not exist.";
            }
            catch (NullReferenceException)
            {
                strMesg = "The group (" + groupName + ") does not exist.";
            }
            catch (System.DirectoryServices.DirectoryServicesCOMException ex)
            {
                strMesg = ex.Message;
            }
        }

        /// <summary>
        /// Moves an object to the default Users container when newLocation is "users" in any case.
        /// Otherwise it moves the object to the first organizational unit in its domain whose ou
        /// matches newLocation. The object keeps its name.
        /// </summary>
        public void MoveLocation(string objectLocation, string newLocation)
        {
            DirectoryEntry newParent = null, objectEntry = null;
            try
            {
                objectEntry = new DirectoryEntry("LDAP://" + objectLocation);
                // Here domainSuffix keeps the DC= form, such as DC=corp,DC=local, which the Users
                // branch appends directly; the OU branch converts it to corp.local.
                string domainSuffix = objectLocation.Substring(objectLocation.IndexOf("DC="));

                if (newLocation.ToLower().Equals("users"))
                    newParent = new DirectoryEntry("LDAP://CN=Users," + domainSuffix);
                else
                {
                    domainSuffix = domainSuffix.Substring(3).Replace(",DC=", ".");
                    domainSuffix = VAP_Utilities.getDomainController((System.Collections.ArrayList)context.Application.Get("domain_in_LAN"), domainSuffix);

                    // No matching OU throws NullReferenceException, which the catch turns into
                    // strMesg.
                    newParent = (DirectoryEntry)GetObjectDistinguishedName(objectClass.organizationalUnit, returnType.DirectoryEntry, newLocation, domainSuffix);
                }
                //move the Object to the new parent
                objectEntry.MoveTo(newParent, objectEntry.Name);
            }
            catch(Exception ex)
            {
                strMesg = ex.Message;
            }
            finally
            {
                if (newParent != null)
                    newParent.Close();                
                if (objectEntry != null)
                    objectEntry.Close();
            }
        }

        #endregion

        #region get/save one object's data

        /// <summary>
        /// Reads one local account from the WinNT path adPath/userName,user. The values of each
        /// property are joined with ";", Name is stored as sAMAccountName, and memberOf lists every
        /// group name.
        /// </summary>
        public LDAPData getLocalAccountData(string userName, string adPath)
        {
            LDAPData accountdata = new LDAPData();

            DirectoryEntry de = new DirectoryEntry(adPath + "/" + userName + ",user", "", "", AuthenticationTypes.Secure);
            // A null FullName is reported as not found, and the returned LDAPData then keeps only
            // empty strings.
            object fname = de.InvokeGet("FullName");
            if (fname == null)
            {
                strMesg = "User not found.";
            }
            else
            {
                accountdata.displayName = fname.ToString();

                foreach (string propertyName in de.Properties.PropertyNames)
                {
                    string propertyList = string.Empty;
                    foreach (object child in de.Properties[propertyName])
                    {
                        propertyList += System.Convert.ToString(child) + ";";
                    }
                    propertyList = propertyList.Substring(0, propertyList.Length - 1);
                    // An exact-case match on "Name", whereas getContactsFromLocal lower-cases the
                    // name before comparing.
                    if (propertyName.Equals("Name"))
                        accountdata.SetProperty("samaccountname", propertyList);
                    else
                        accountdata.SetProperty(propertyName, propertyList);
                }
                {
                    // Unlike getMemberOf, the names keep any CN= prefix, and each one is followed
                    // by ";", including the last.
                    String groups = "";
                    object memberOf = de.Invoke("groups");
                    foreach (object member in (System.Collections.IEnumerable)memberOf)
                    {
                        DirectoryEntry groupEntry = new DirectoryEntry(member);
                        groups += groupEntry.Name + ";";
                    }
                    accountdata.SetProperty("memberOf", groups);
                }
            }
            de.Close();

            return accountdata;
        }

        /// <summary>
        /// Finds one domain account by sAMAccountName under adPath, binding with the given
        /// credentials. It copies the first value of each returned attribute into LDAPData, while
        /// memberOf is reduced to group names joined by ";". A missing user or an error is reported
        /// through strMesg, and the data is returned as filled so far.
        /// </summary>
        public LDAPData getAccountData(string domain, string username, string pwd, string sAMAccountName, string adPath)
        {
            LDAPData accountdata = new LDAPData();

            DirectoryEntry entry = null;
            try
            {
                entry = new DirectoryEntry(adPath, username, pwd, AuthenticationTypes.Secure);

                // Reading NativeObject forces the bind, so a wrong path or wrong credentials fail
                // here, before the search runs.
                Object nativeObject = entry.NativeObject;
                DirectorySearcher search = new DirectorySearcher(entry);
                search.Filter = "(SAMAccountName=" + EscapeLdapFilterValue(sAMAccountName) + ")";
                SearchResult searchResults = search.FindOne();
                if (searchResults == null)
                    strMesg = "The user(" + sAMAccountName + ") may not exist in the domain[" + domain + "].";
                else
                {
                    // Points the entry at the found object, but the values below are read from the
                    // search result itself.
                    entry.Path = searchResults.Path;

                    String resultString;
                    foreach(System.Collections.DictionaryEntry myresult in searchResults.Properties)
                    {
                        if (myresult.Key.ToString().ToLower().Equals("memberof"))
                        {
                            resultString = "";
                            for (int i = 0; i < searchResults.Properties[myresult.Key.ToString()].Count; i++)
                            {
                                string name = searchResults.Properties[myresult.Key.ToString()][i].ToString();

                                // Keeps the first RDN value of each group DN; for example,
                                // CN=Staff,OU=Groups,DC=corp gives Staff. The final ";" is trimmed
                                // after the loop.
                                resultString += name.Substring(3, name.IndexOf(',') - 3) + ";";
                            }
                            resultString = resultString.Substring(0, resultString.Length - 1);
                        }
                        else
                            resultString = searchResults.Properties[myresult.Key.ToString()][0].ToString();

                        // SetProperty matches the attribute name regardless of case and drops
                        // names that have no matching property.
                        accountdata.SetProperty(myresult.Key.ToString(), resultString);
                    }
                }
            }
            catch (Exception ex)
            {
                strMesg = "LDAP Error:" + ex.Message;
                log.Error(ex.Message);
            }
            finally
            {
                if (entry != null) entry.Close();
            }
            
            return accountdata;
        }

        /// <summary>
        /// Copies every posted form field into an LDAPData by name. It writes the data to the local
        /// machine when adPath is a WinNT path, or to the domain otherwise. The outcome message
        /// goes to strMesg, and the form-filled data is returned.
        /// </summary>
        public LDAPData saveAccountData(string myDomain, string username, string pwd, string adPath)
        {
            LDAPData accountdata = new LDAPData();
            foreach (string fieldName in context.Request.Form)
                accountdata.SetProperty(fieldName, context.Request.Form[fieldName]);

            if (adPath.Contains("WinNT:"))
                strMesg = saveDataToLocal(myDomain, pwd, adPath, accountdata);
            else
                strMesg = saveDataToLDAP(myDomain, username, pwd, adPath, accountdata);

            return accountdata;
        }

        /// <summary>
        /// For a local account only FullName and Description are written, taken from displayName
        /// and description; the other posted values are ignored.
        /// </summary>
        private string saveDataToLocal(string myDomain, string pwd, string adPath, LDAPData myData)
        {
            string message = "";
            DirectoryEntry entry = null;
            try
            {
                entry = new DirectoryEntry(adPath + "/" + myData.sAMAccountName + ",user", "", "", AuthenticationTypes.Secure);

                entry.InvokeSet("FullName", new object[] { myData.displayName });
                entry.InvokeSet("Description", new object[] { myData.description });
                entry.CommitChanges();
                message = "Account infomation have been saved.";
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                message = ex.Message;
            }
            finally
            {
                if (entry != null) entry.Close();
            }
            return message;
        }

        /// <summary>
        /// Finds the account by sAMAccountName and writes each non-empty changeable property,
        /// replacing an existing value or adding one when the attribute is absent. It commits once,
        /// and only if something was set, so empty fields never clear an attribute.
        /// </summary>
        private string saveDataToLDAP(string myDomain, string username, string pwd, string adPath, LDAPData myData)
        {
            string message = "";

            DirectoryEntry entry = null;
            try
            {
                entry = new DirectoryEntry(adPath, username, pwd, AuthenticationTypes.Secure);

                DirectorySearcher search = new DirectorySearcher(entry);
                search.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(myData.sAMAccountName) + ")";
                SearchResult searchResults = search.FindOne();

                // FindOne returns null when no account matches; the exception that follows is
                // caught below and returned as the message.
                DirectoryEntry de = searchResults.GetDirectoryEntry();

                System.Reflection.PropertyInfo[] propertiesInfo = myData.GetType().GetProperties();
                object dataValue;
                bool isDataSaved = false;

                foreach (System.Reflection.PropertyInfo oProperty in propertiesInfo)
                {
                    if (!oProperty.CanWrite)
                        continue;

                    dataValue = oProperty.GetValue(myData, null);
                    // A value is written only when it is non-empty and its name is on LDAPData's
                    // changeable list, so posted values for sAMAccountName, memberOf or
                    // userAccountControl are never written.
                    if (dataValue != null && dataValue.ToString().Length > 0 && myData.IsPropertyChangeable(oProperty.Name))
                    {
                        // An attribute that has no value is absent from the entry's properties, so
                        // Add creates it instead of assigning Value.
                        if (de.Properties.Contains(oProperty.Name))
                        {
                            de.Properties[oProperty.Name].Value = dataValue;
                        }
                        else
                        {
                            de.Properties[oProperty.Name].Add(dataValue);
                        }
                        isDataSaved = true;
                    }
                }
                if (isDataSaved)
                    de.CommitChanges();

                // The success message is set even when nothing changed and no commit ran.
                message = "Account infomation have been saved back to the domain [" + myDomain + "] data store.";
                de.Close();
                search.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                message = ex.Message;
            }
            finally
            {
                if (entry != null) entry.Close();
            }
            return message;
        }

        #endregion

        #region Get a Object's distinguishedName's Directory entry

        public object GetObjectDistinguishedName(objectClass objectCls, returnType returnValue, string objectName, string LdapDomain)
        {
            object ret = null;

            string strDomainContainerPath = "LDAP://" + LdapDomain;
            DirectoryEntry obEntryOfDomain = new DirectoryEntry(strDomainContainerPath);
            DirectorySearcher obSearcher = new DirectorySearcher(obEntryOfDomain);
            // Escaped once and used in every branch, so the name is matched exactly, with no
            // wildcards.
            string filterName = EscapeLdapFilterValue(objectName);
            //以下的代码是利用DirectorySearcher对象查找指定OU的dn
            //定义过滤器，将过滤条件满足“指定的对象类”，“cn='指定名称' 或者 name='指定名称'”的所有条目
            switch (objectCls)
            {
                case objectClass.user:
                    obSearcher.Filter = "(&(objectClass=user)(|(cn=" + filterName + ")(sAMAccountName=" + filterName + ")))";
                    break;
                case objectClass.group:
                    obSearcher.Filter = "(&(objectClass=group)(|(cn=" + filterName + ")(dn=" + filterName + ")))";
                    break;
                case objectClass.computer:
                    obSearcher.Filter = "(&(objectClass=computer)(|(cn=" + filterName + ")(dn=" + filterName + ")))";
                    break;
                case objectClass.organizationalUnit:
                    obSearcher.Filter = "(&(objectClass=organizationalUnit)(|(ou=" + filterName + ")(dn=" + filterName + ")))";
                    break;
            }
            SearchResult obSearchResult = obSearcher.FindOne();
            if (obSearchResult == null)
            {
                obEntryOfDomain.Dispose();
                obSearcher.Dispose();
                throw new NullReferenceException("Unable to find an object to match the name (" + objectName + ") in the " + LdapDomain + " domain");
            }
            DirectoryEntry obSearchEntry = obSearchResult.GetDirectoryEntry();
            if (returnValue.Equals(returnType.DirectoryEntry))
                ret = obSearchEntry;
            else if (returnValue.Equals(returnType.distinguishedName))
                ret = obSearchEntry.Properties["distinguishedName"].Value;
            else if (returnValue.Equals(returnType.ObjectGUID))
                ret = obSearchEntry.Guid.ToString();
            else
                ret = obSearchEntry.Path;

            // Only the domain entry and the searcher are released here; a DirectoryEntry that is
            // returned stays open for the caller to close.
            obEntryOfDomain.Close();
            obEntryOfDomain.Dispose();
            obSearcher.Dispose();

            return ret;
        }

        #endregion

    }

    /// <summary>
    /// Chooses which search filter GetObjectDistinguishedName uses.
    /// </summary>
    public enum objectClass
    {
        user, group, computer, organizationalUnit
    }

    /// <summary>
    /// Chooses what GetObjectDistinguishedName returns for the object it finds.
    /// </summary>
    public enum returnType
    {
        DirectoryEntry, distinguishedName, ObjectGUID
    }
}
