/*
 * Changes the signed-in user's password when a newPassword field is posted. Page_Load reads the
 * domain and the encrypted old password from the forms ticket and decrypts the password with
 * UserData.PasswordCipher. It then chooses by the directory path from
 * VAP_Utilities.getLDAPConnectionString: a WinNT path changes a local account under impersonation,
 * and any other path uses LDAP ChangePassword. Once the helper returns without throwing, the
 * ticket is reissued with the new password encrypted in place of the old one, so later pages that
 * decrypt it get the new value. Errors from either helper arrive as exceptions whose message goes
 * to strMesg.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.DirectoryServices;

namespace VAP_Portal
{
    public class changePassword : System.Web.UI.Page
    {
        Common.Logging.ILog log = Common.Logging.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Status text for the page: the helpers set it on success and Page_Load sets it on
        /// failure.
        /// </summary>
        public String strMesg;

        protected void Page_Load(object sender, EventArgs e)
        {
            strMesg = "";
            if ( !String.IsNullOrEmpty(Request.Form["newPassword"] ) ) {
                HttpCookie authCookie = Request.Cookies.Get(FormsAuthentication.FormsCookieName);
                String encryptStr = authCookie.Value;
                FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(encryptStr);

                int ndx = ticket.UserData.IndexOf("|");
                String target_domain = ticket.UserData.Substring(0, ndx);

                //
                // get all domains in LAN
                // this will add some time to login process.

                ArrayList domainCollection = (ArrayList)Application.Get("domain_in_LAN");
                // Same application-state cache that UserData fills, so whichever runs first pays
                // for the enumeration.
                if (domainCollection == null || domainCollection.Count == 0)
                {
                    domainCollection = VAP_Utilities.EnumerateDomains();
                    this.Context.Application.Set("domain_in_LAN", domainCollection);
                }
                String adPath = VAP_Utilities.getLDAPConnectionString(domainCollection, target_domain);
                String plainTextOldPassword = ticket.UserData;
                // Dropping the last field (full name) leaves the encrypted password as the last
                // field.
                plainTextOldPassword = plainTextOldPassword.Substring(0, plainTextOldPassword.LastIndexOf('|'));

                TripleDESImpl des = UserData.PasswordCipher(target_domain, this.Context.User.Identity.Name);

                try
                {
                    // Decrypt sits inside the try, so a ticket password that cannot be decrypted
                    // ends up in strMesg and the cookie is left unchanged.
                    plainTextOldPassword = des.Decrypt(plainTextOldPassword.Substring(plainTextOldPassword.LastIndexOf('|') + 1));
                    String domainAndUsername = target_domain + "\\" + this.Context.User.Identity.Name;

                    if (adPath.Contains("WinNT:"))
                    {
                        changeWinNTPassword(this.Context.User.Identity.Name, plainTextOldPassword, adPath);
                    }
                    else
                    {
                        changeLDAPPassword(domainAndUsername, plainTextOldPassword, adPath);
                    }//end of calling password change

                    // Rebuilds UserData around the new password, keeping domain, roles and full
                    // name, e.g. "CORP|Users|xyz|Admin User" becomes "CORP|Users|" + encrypted new
                    // password + "|Admin User".
                    String newData = ticket.UserData.Substring(0, ticket.UserData.LastIndexOf('|'));
                    newData = newData.Substring(0, newData.LastIndexOf('|') + 1);
                    newData = newData + des.Encrypt(Request.Form["newPassword"]) + ticket.UserData.Substring(ticket.UserData.LastIndexOf('|'));
                    // The new ticket starts a fresh 60-minute lifetime from now and keeps only the
                    // persistence flag of the old one.
                    ticket = new FormsAuthenticationTicket(1, this.Context.User.Identity.Name, DateTime.Now, DateTime.Now.AddMinutes(60),
                        ticket.IsPersistent, newData );
                    authCookie.Value = FormsAuthentication.Encrypt(ticket);
                    Response.Cookies.Set(authCookie);

                    log.Debug("UserData updated after password change for user: " + ticket.Name);
                }
                catch (Exception ex)
                {
                    strMesg = ex.Message;
                    log.Error(ex.Message);
                }
                finally
                {
                    ticket = null;
                    domainCollection = null;
                }

            }//enf of new password is not empty
        }//end of Page_Load

        /// <summary>
        /// Binds as the user with the old password, so a wrong old password fails at the bind,
        /// before any search or change.
        /// </summary>
        private void changeLDAPPassword(String domainAndUsername, String old_pwd, String adPath)
        {
            DirectoryEntry directoryEntry = null;
            try
            {
                directoryEntry = new DirectoryEntry(adPath, domainAndUsername, old_pwd);
                Object nativeObj = directoryEntry.NativeObject; // forces a bind with the given credentials

                DirectorySearcher search = new DirectorySearcher(directoryEntry);
                search.Filter = "(SAMAccountName=" + LDAPUtils.EscapeLdapFilterValue(User.Identity.Name) + ")";
                search.PropertiesToLoad.Add("cn");
                SearchResult result = search.FindOne();
                if (result == null)
                {
                    strMesg = "Failed to change your password, user(" + User.Identity.Name + ") may not exist.";
                }
                else
                {
                    // Repoints the bound entry at the found user object while keeping the same
                    // credentials, so ChangePassword runs on that account.
                    directoryEntry.Path = result.Path;
                    object[] parameters = new object[2];
                    parameters[0] = old_pwd;
                    parameters[1] = Request.Form["newPassword"];
                    // ChangePassword takes the old and the new password in that order.
                    directoryEntry.Invoke("ChangePassword", parameters);
                    directoryEntry.CommitChanges();
                    strMesg = "Your password for the account (" + User.Identity.Name + " )has been changed.";
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, which Page_Load shows in strMesg.
                throw new Exception(ex.Message);
            }
            finally
            {
                if (directoryEntry != null)
                {
                    directoryEntry.Close();
                }
            }
        }

        /// <summary>
        /// Impersonates the user on this machine with the old password, then sets the new password
        /// on the WinNT user object at localPath/user. The impersonation is undone in finally
        /// whether or not the change succeeds.
        /// </summary>
        private void changeWinNTPassword(String user, String old_pwd, String localPath)
        {
            VAP_Utilities vu = new VAP_Utilities();
            if (vu.impersonateValidUser(user, System.Environment.MachineName, old_pwd) )
            {
                DirectoryEntry directoryEntry = null;
                try
                {
                    // The ",user" suffix in the WinNT path names the object's class.
                    directoryEntry = new DirectoryEntry(localPath + "/" + user + ",user");
                    directoryEntry.Invoke("SetPassword", new object[] { Request.Form["newPassword"] });
                    directoryEntry.CommitChanges();
                    directoryEntry.RefreshCache();
                    strMesg = "Your password for the account (" + user + " )has been changed.";
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                finally
                {
                    if (directoryEntry != null)
                        directoryEntry.Close();
                    vu.undoImpersonation();
                }
            }
            else
            {
                // A failed impersonation becomes an exception, so Page_Load reports it and leaves
                // the ticket unchanged.
                throw new Exception("Failed to get permisions to change your password.");
            }
        }//end of changeWinNTPassword
    }//end of class changePassword
}
