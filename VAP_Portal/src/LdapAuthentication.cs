/*
 * Checks a password by binding a DirectoryEntry with the user's own credentials, then reads the
 * display name and the group names into fields that GetFullName and GetGroups return. Callers use
 * IsAuthenticated for a directory path or IsLocalMachineAuthenticated for a WinNT path, read the
 * results, and then call Close to release the entry. Both checks write the same fields, so a
 * second check on one instance adds its groups after the first one's.
 */
using System;
using System.Text;
using System.DirectoryServices;
using Common.Logging;

namespace VAP_Portal
{
    /// <summary>
    /// Checks a user's password against the domain (LDAP path) or this computer (WinNT path) and
    /// reads the user's groups and full name for the authentication ticket.
    /// </summary>
    public class LdapAuthentication
    {
        private String _path;
        private String _fullName = "";
        private StringBuilder _groups = new StringBuilder();
        private DirectoryEntry _entry;
        private ILog log = LogManager.GetCurrentClassLogger();

        public LdapAuthentication(String path)
        {
            _path = path;
        }

        public bool IsAuthenticated(String domain, String username, String pwd)
        {
            _entry = new DirectoryEntry(_path, domain + @"\" + username, pwd);
            try
            {
                // Binding with NativeObject forces the password check.
                Object obj = _entry.NativeObject;

                DirectorySearcher search = new DirectorySearcher(_entry);
                search.Filter = "(SAMAccountName=" + LDAPUtils.EscapeLdapFilterValue(username) + ")";
                search.PropertiesToLoad.Add("displayName");
                search.PropertiesToLoad.Add("memberOf");
                SearchResult result = search.FindOne();
                // The bind worked, but no account with this SAMAccountName lies under the path.
                // This is the only case in which the method returns false.
                if (result == null)
                    return false;

                if (result.Properties["displayName"].Count > 0)
                    _fullName = (String)result.Properties["displayName"][0];
                foreach (Object member in result.Properties["memberOf"])
                {
                    // "CN=Domain Admins,CN=Users,DC=..." gives "Domain Admins"
                    String dn = (String)member;
                    // Both searches start at index 1. For CN=Domain Admins,CN=Users the '=' is at
                    // 2 and the ',' at 16, so Substring(3, 13) is taken.
                    int equalsIndex = dn.IndexOf("=", 1);
                    int commaIndex = dn.IndexOf(",", 1);
                    _groups.Append(dn.Substring(equalsIndex + 1, commaIndex - equalsIndex - 1)).Append("|");
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message);
                // Every failure, including a wrong password, reaches the caller as this exception
                // rather than as false.
                throw new Exception("Error authenticating user. " + ex.Message);
            }
            return true;
        }

        public bool IsLocalMachineAuthenticated(String username, String pwd)
        {
            _entry = new DirectoryEntry(_path + "/" + username + ",user", username, pwd);
            try
            {
                Object obj = _entry.NativeObject;

                Object fullName = _entry.InvokeGet("FullName");
                // A null FullName falls back to the user name.
                _fullName = fullName == null ? username : fullName.ToString();
                foreach (Object group in (System.Collections.IEnumerable)_entry.Invoke("groups"))
                {
                    _groups.Append(new DirectoryEntry(group).Name).Append("|");
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message);
                throw new Exception("Error authenticating user. " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// The group names, each followed by '|'.
        /// </summary>
        public String GetGroups()
        {
            return _groups.ToString();
        }

        public String GetFullName()
        {
            return _fullName;
        }

        public void Close()
        {
            // Does nothing when no check has run or when Close has already run.
            if (_entry != null)
            {
                _entry.Close();
                _entry = null;
            }
        }
    }
}
