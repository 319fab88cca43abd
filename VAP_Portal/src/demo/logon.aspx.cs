/*
 * A demo version of the logon form. It fills and caches the domain list the same way the main
 * logon page does. Once a domain and a user name are posted, it checks no password and signs the
 * user in with fixed data. It always issues a persistent 60-minute forms ticket, sets the same
 * session values as the main page and redirects.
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

namespace VAP_Portal.demo
{
	/// <summary>
	/// Summary description for logon.
	/// </summary>
	public partial class logon : Page
	{
		public string errorText = "";
		public ArrayList domains_in_LAN;
        private ILog log = LogManager.GetCurrentClassLogger();

		protected void Page_Load(object sender, EventArgs e)
		{
            domains_in_LAN = (ArrayList)Application.Get("domain_in_LAN");
            if (domains_in_LAN == null || domains_in_LAN.Count == 0)
            {
                domains_in_LAN = VAP_Utilities.EnumerateDomains();
                if (domains_in_LAN == null){
                    domains_in_LAN = new ArrayList();
                    domains_in_LAN.Add("This Computer|WinNT:|" + Environment.MachineName);
                }
                this.Context.Application.Set("domain_in_LAN", domains_in_LAN);
            }

			if (!string.IsNullOrEmpty(Request.Form["txtDomain"]) && !string.IsNullOrEmpty(Request.Form["txtUsername"])){

				//create LDAP connection object						
                string connStr = VAP_Utilities.getLDAPConnectionString(domains_in_LAN, Request.Form["txtDomain"]);
                log.Debug("Domain count: " + domains_in_LAN.Count);
				// This object is only created and closed; no check runs on it.
				LdapAuthentication adAuth = new LdapAuthentication(connStr);							
                if (log.IsDebugEnabled) log.Debug("LDAP Connection: " + connStr);
                try
                {
                    // Fixed to true, so the else branch below never runs and any posted password
                    // is ignored.
                    bool loggedon = true;
                    if (loggedon)
                    {
						String groups = "";

                        //Create the ticket, and add the groups.
						TripleDESImpl passwordCipher = UserData.PasswordCipher("RALNEDOR", Request.Form["txtUsername"]);
						// This yields RALNEDOR|Domain Admins|Administrators|<cipher>|VAPortal Demo
						// User, the same layout the main logon page builds.
						groups = "RALNEDOR" + "|" + "Domain Admins|Administrators|"; 			
                        groups += passwordCipher.Encrypt("<DEMO_PASSWORD>");

                        groups += "|" + "VAPortal Demo User";

                        // Always persistent, so the cookie below gets the ticket's expiry and
                        // outlasts the browser session for up to 60 minutes.
                        bool isPersistent = true;
                        FormsAuthenticationTicket authTicket = new FormsAuthenticationTicket(1,
                                                                                            Request.Form["txtUsername"], 
                                                                                            DateTime.Now,
                                                                                            DateTime.Now.AddMinutes(60), 
                                                                                            isPersistent,  
                                                                                            groups);
                        //groups is added as the UserData property

						//encrypt the ticket and add it to a cookie
						string encryptedTicket = System.Web.Security.FormsAuthentication.Encrypt(authTicket);
						HttpCookie formCookie = new HttpCookie(System.Web.Security.FormsAuthentication.FormsCookieName, encryptedTicket);
                        formCookie.Expires = authTicket.Expiration;												
						Response.Cookies.Add(formCookie);

                        //Add full name to session
                        Session["FullName"] = "VAPortal Demo User";
                        Session["MyDomain"] = "RALNEDOR";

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
					errorText = "Authentication error: " + ex.Message;
                    log.Error("Authentication Error:" + ex.Message);
				}					
				//cleanup LDAP connection
                if (adAuth != null)
                {
                    // No check opened an entry, so Close finds none to release.
                    adAuth.Close();
                    adAuth = null;
                }
			}
		}

		#region Web Form Designer generated code
        #endregion
    }
}
