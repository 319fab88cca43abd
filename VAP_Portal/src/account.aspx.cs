/*
 * Shows or saves the signed-in user's account details. With no posted sAMAccountName it loads
 * them: from the local account when the connection string contains WinNT:, otherwise from the
 * directory. With a posted sAMAccountName it saves the form instead. The domain and the plain
 * password come from UserData built over the request context. The result and its message are left
 * in data and strMesg for the page.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web.Configuration;
using System.Web.UI;
using System.DirectoryServices;
using System.Management;
using Common.Logging;

namespace VAP_Portal
{
    public partial class account : System.Web.UI.Page
    {
        public String strMesg;
        public LDAPData data;
        public String _Domain;
        private ILog log = LogManager.GetCurrentClassLogger();
        protected void Page_Load(object sender, EventArgs e)
        {
            String _ConnectionString;
            ArrayList domainInfo = (ArrayList)Application.Get("domain_in_LAN");
            // Unlike the logon page, this page caches a null result from EnumerateDomains as it
            // is, with no fallback entry for the local computer.
            if (domainInfo == null || domainInfo.Count == 0)
            {
                domainInfo = VAP_Utilities.EnumerateDomains();
                this.Context.Application.Set("domain_in_LAN", domainInfo);
            }
            UserData userData = new UserData(this.Context);
            _Domain = userData.domain;
            _ConnectionString = VAP_Utilities.getLDAPConnectionString(domainInfo, _Domain);

            LDAPUtils utils = new LDAPUtils(this.Context);
            if (String.IsNullOrEmpty(Request.Form["sAMAccountName"]))
            {
                // Get account informaton
                if (_ConnectionString.Contains("WinNT:"))  // Get local user data
                {
                    data = utils.getLocalAccountData(User.Identity.Name, _ConnectionString);
                }
                else  // Get LDAP user data
                {
                    data = utils.getAccountData(_Domain, _Domain + "\\" + User.Identity.Name, userData.plainTextPassword, User.Identity.Name, _ConnectionString);
                }
            }
            else  // Save account informaton
            {
                // Saving always takes the directory route, whatever provider the connection string
                // names.
                data = utils.saveAccountData(_Domain, _Domain + "\\" + User.Identity.Name, userData.plainTextPassword, _ConnectionString);
            }
            strMesg = utils.strMesg;
        }
    }
}
