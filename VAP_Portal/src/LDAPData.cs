/*
 * Holds one directory or local account as string properties that are filled by attribute name
 * through reflection. The constructor sets every property to "", so later ToLower or Contains
 * calls on attributes that were never set see an empty string rather than null. SetProperty maps
 * the WinNT names onto the domain ones. The status checks parse userAccountControl and
 * accountExpires and pass the numbers to VAP_Utilities.
 */
using System;
using System.Reflection;

namespace VAP_Portal
{
    /// <summary>
    /// One directory account (domain or local) as the search, account and user details pages show it.
    /// </summary>
    public class LDAPData
    {
        public String sAMAccountName { get; set; }
        public String cn { get; set; }
        public String distinguishedName { get; set; }
        public String displayName { get; set; }
        public String givenName { get; set; }
        public String sn { get; set; }
        public String title { get; set; }
        public String mail { get; set; }
        public String manager { get; set; }
        public String department { get; set; }
        public String l { get; set; }
        public String telephoneNumber { get; set; }
        public String homePhone { get; set; }
        public String mobile { get; set; }
        public String description { get; set; }
        public String memberOf { get; set; }
        public String userAccountControl { get; set; }
        public String accountExpires { get; set; }

        /// <summary>
        /// Only these attributes are written back by the domain save; identity, membership, manager
        /// and status fields are left out.
        /// </summary>
        private static readonly string[] changeableProperties = { "displayName", "givenName", "sn", "title", "mail",
            "department", "l", "telephoneNumber", "homePhone", "mobile", "description" };

        public LDAPData()
        {
            // Every public property here is a string, so assigning "" to each one is valid; a
            // property of another type would make this SetValue throw.
            foreach (PropertyInfo property in GetType().GetProperties())
                property.SetValue(this, "", null);
        }

        /// <summary>
        /// Sets the property whose name matches the attribute name in any letter case. A local
        /// account's UserFlags carries the same bits as userAccountControl, and its FullName is the display name.
        /// Names without a property are ignored.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            // Example: the WinNT attribute UserFlags is stored in userAccountControl, so the
            // status checks work the same way for local and domain accounts.
            if (name.Equals("UserFlags", StringComparison.OrdinalIgnoreCase))
                name = "userAccountControl";
            else if (name.Equals("FullName", StringComparison.OrdinalIgnoreCase))
                name = "displayName";

            PropertyInfo property = GetType().GetProperty(name,
                BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
                property.SetValue(this, value ?? "", null);
        }

        public bool IsPropertyChangeable(string name)
        {
            return Array.Exists(changeableProperties, p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsAccountActive()
        {
            return VAP_Utilities.IsAccountActive(GetFlags());
        }

        public bool IsAccountLockout()
        {
            return VAP_Utilities.IsAccountLockout(GetFlags());
        }

        public bool IsAccountPwdExpired()
        {
            return VAP_Utilities.IsAccountPwdExpired(GetFlags());
        }

        public bool IsAccountExpired()
        {
            long expires;
            // An empty or non-numeric accountExpires fails TryParse, so the account counts as not
            // expired and VAP_Utilities is never called.
            return long.TryParse(accountExpires, out expires) && VAP_Utilities.IsAccountExpired(expires);
        }

        private int GetFlags()
        {
            int flags;
            // A failed parse leaves flags at 0, so an empty userAccountControl is checked as if no
            // bits were set.
            int.TryParse(userAccountControl, out flags);
            return flags;
        }
    }
}
