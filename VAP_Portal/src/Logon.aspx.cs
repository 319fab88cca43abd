/*
 * Handles the logon form. It fills the domain list, checks the posted user name and password
 * against the chosen domain or this computer, and on success issues a forms-authentication cookie.
 * The domain list is cached in application state under the key domain_in_LAN, which other pages
 * read as well. The ticket's user data packs the domain, the group names, the encrypted password
 * and the full name into one '|'-separated string. A failed check or an error only sets errorText
 * for the page to show.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using VAP_Portal;
using Common.Logging;

namespace VAP_Portal
{
	/// <summary>
	/// Summary description for Logon.
	/// </summary>
	public partial class Logon : Page
	{
		public string errorText = "";
		public ArrayList domains_in_LAN;
        private ILog log = LogManager.GetCurrentClassLogger();

		protected void Page_Load(object sender, EventArgs e)
		{
            // The list is shared across requests through application state and is rebuilt only
            // when it is missing or empty.
            domains_in_LAN = (ArrayList)Application.Get("domain_in_LAN");
            if (domains_in_LAN == null || domains_in_LAN.Count == 0)
            {
                domains_in_LAN = VAP_Utilities.EnumerateDomains();
                // When enumeration gives null, a single entry for this computer is used instead.
                // Its '|'-separated parts are a label, WinNT: and the machine name. From here on
                // the list is never null.
                if (domains_in_LAN == null){
                    domains_in_LAN = new ArrayList();
                    domains_in_LAN.Add("This Computer|WinNT:|" + Environment.MachineName);
                }
                this.Context.Application.Set("domain_in_LAN", domains_in_LAN);
            }

			// A check runs only when the post sets both the domain and the user name. The password
			// may be empty.
			if (!string.IsNullOrEmpty(Request.Form["txtDomain"]) && !string.IsNullOrEmpty(Request.Form["txtUsername"])){

				//create LDAP connection object						
                string connStr = VAP_Utilities.getLDAPConnectionString(domains_in_LAN, Request.Form["txtDomain"]);
                log.Debug("Domain count: " + domains_in_LAN.Count);
				LdapAuthentication adAuth = new LdapAuthentication(connStr);							
                if (log.IsDebugEnabled) log.Debug("LDAP Connection: " + connStr);
				try
				{
                    bool loggedon;
                    // The provider in the connection string picks the check: WinNT: goes to the
                    // local account, anything else to the directory.
                    if (connStr.Contains("WinNT:"))
                        loggedon = adAuth.IsLocalMachineAuthenticated(Request.Form["txtUsername"], Request.Form["txtPassword"]);
                    else
                        loggedon = adAuth.IsAuthenticated(Request.Form["txtDomain"], Request.Form["txtUsername"], Request.Form["txtPassword"]);

                    if (loggedon)
                    {
						String groups = adAuth.GetGroups();

                        //Create the ticket, and add the groups.
                        
						if (log.IsDebugEnabled) log.Debug("Login user: " + Request.Form["txtUsername"] + ", fullname: " + adAuth.GetFullName());

						// The password travels in the ticket, encrypted with a cipher built from
						// the domain and the user name.
						TripleDESImpl passwordCipher = UserData.PasswordCipher(Request.Form["txtDomain"], Request.Form["txtUsername"]);
                        // For domain CORP, groups Domain Admins|Users| and full name <name>, the
                        // user data becomes CORP|Domain Admins|Users|<cipher>|<name>. The groups
                        // already end in '|', so the cipher text follows them directly.
                        groups = Request.Form["txtDomain"] + "|" + groups; 			
						groups += passwordCipher.Encrypt(Request.Form["txtPassword"]);
                        groups = groups + "|" + adAuth.GetFullName();
						if (log.IsDebugEnabled) log.Debug("User Data for the cookie is prepared.");

                        // A ticked checkbox posts a value; an unticked one posts nothing.
                        bool isPersistent = !string.IsNullOrEmpty(Request.Form["chkPersist"]);
                        FormsAuthenticationTicket authTicket = new FormsAuthenticationTicket(1,
                                                                                            Request.Form["txtUsername"], 
                                                                                            DateTime.Now,
                                                                                            DateTime.Now.AddMinutes(60), 
                                                                                            isPersistent,  
                                                                                            groups);
                        //groups is added as the UserData property

						//encrypt the ticket and add it to a cookie
						String encryptedTicket = System.Web.Security.FormsAuthentication.Encrypt(authTicket);
						HttpCookie formCookie = new HttpCookie(System.Web.Security.FormsAuthentication.FormsCookieName, encryptedTicket);
                        // Without Expires the cookie lasts only for the browser session. A
                        // persistent cookie ends with the ticket, 60 minutes from now.
                        if(isPersistent) formCookie.Expires = authTicket.Expiration;												
						Response.Cookies.Add(formCookie);

                        //Add full name to session
                        Session["FullName"] = adAuth.GetFullName();
                        Session["MyDomain"] = Request.Form["txtDomain"];

                        if (log.IsDebugEnabled) log.Debug("The cookie is added successfully.");
						
						//Redirect to requested page
                        Response.Redirect(FormsAuthentication.GetRedirectUrl(Request.Form["txtUsername"], isPersistent), false);
					}
                    else
                    {
						errorText = "Authentication did not succeed. Check user name and password.";
                        log.Warn("Authentication did not succeed, check user name and password.");
					}														
				} 
				catch(Exception ex) {
					// The message from LdapAuthentication, such as a bind failure caused by a
					// wrong password, is shown on the page.
					errorText = "Authentication error: " + ex.Message;
                    log.Error("Authentication Error:" + ex.Message);
				}					
				//cleanup LDAP connection
                if (adAuth != null)
                {
                    adAuth.Close();
                    adAuth = null;
                }
			}
		}

		#region Web Form Designer generated code
        #endregion
    }
}
