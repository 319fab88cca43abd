/*
 * Recovers the current user's domain, roles, display name and ticket-held password from the forms
 * authentication ticket, whose UserData is laid out as domain|roles|encrypted password|full name.
 * It also caches the LAN domain list in application state under "domain_in_LAN", the same key
 * changePassword reads.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Collections;

namespace VAP_Portal
{
    public class UserData
    {
        public String domain;
        public String fullName;
        public String encryptedPassword;
        public String plainTextPassword;
        public String roles;

        public UserData()
        {
            domain = "";
            fullName = "";
            roles = "";
            plainTextPassword = "";
            encryptedPassword = "";
        }

        public UserData(HttpContext context)
        {
            ExtractUserData(context);

            // Enumerated only when the cache is missing or empty; application state is shared by
            // all requests.
            ArrayList domainCollection = (ArrayList)context.Application.Get("domain_in_LAN");
            if (domainCollection == null || domainCollection.Count == 0)
            {
                domainCollection = VAP_Utilities.EnumerateDomains();
                context.Application.Set("domain_in_LAN", domainCollection);
            }
        }

        /// <summary>
        /// The cipher of the password kept in the ticket: its IV is "domain*user", its key the machine
        /// key's hash of that text, which only this server can make.
        /// </summary>
        public static TripleDESImpl PasswordCipher(String domain, String user)
        {
            String ivStr = domain + "*" + user;
            // The last 24 characters of the encoded text become the key string, so one domain and
            // user always give the same cipher under one machine key.
            String signed = MachineKey.Encode(Encoding.UTF8.GetBytes(ivStr), MachineKeyProtection.Validation);
            return new TripleDESImpl(signed.Substring(signed.Length - 24), ivStr);
        }

        private void ExtractUserData(HttpContext context)
        {
            HttpCookie authCookie = context.Request.Cookies.Get(FormsAuthentication.FormsCookieName);
            String encryptStr = authCookie.Value;
            FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(encryptStr);

            int ndx = ticket.UserData.IndexOf("|");
            // Requires at least one '|'; with none, Substring gets -1 and throws.
            domain = ticket.UserData.Substring(0, ndx);

            String data = ticket.UserData;
            fullName = data.Substring(data.LastIndexOf('|') + 1);

            // Session values are written only while FullName is empty, so the first request of a
            // session sets them.
            if (String.IsNullOrEmpty((String)context.Session["FullName"]))
            {
                context.Session["FullName"] = fullName;
                context.Session["MyDomain"] = domain;
            }

            data = data.Substring(0, data.LastIndexOf('|'));
            encryptedPassword = data.Substring(data.LastIndexOf('|') + 1);

            TripleDESImpl des = PasswordCipher(domain, context.User.Identity.Name);
            try
            {
                // A password that fails to decrypt becomes "", so callers see an empty string
                // rather than an exception.
                plainTextPassword = des.Decrypt(encryptedPassword);
            }
            catch (Exception)
            {
                plainTextPassword = "";
            }

            // E.g. "CORP|Users|Sales|xyz|Admin User" gives fullName "Admin User",
            // encryptedPassword "xyz" and roles "Users|Sales". With no roles, "CORP|xyz|Admin
            // User" yields a length of -1, which Math.Max clamps to 0 for an empty roles string.
            roles = data.Substring(ndx + 1, Math.Max(data.LastIndexOf('|') - ndx - 1, 0));
        }
    }
}
