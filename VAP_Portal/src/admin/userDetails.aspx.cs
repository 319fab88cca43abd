/*
 * Admin page that shows or saves one directory account's details. Page_Load resolves the target
 * domain and turns it into a connection string using a cached domain list. It then loads the
 * account, or saves it when the form posts sAMAccountName, and copies the helper's status message
 * into strMesg.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace VAP_Portal.admin
{
    public class userDetails : System.Web.UI.Page
    {
        public String strMesg;
        public LDAPData data;
        public String _Domain;
        Common.Logging.ILog log =
        Common.Logging.LogManager.GetCurrentClassLogger();

        protected void Page_Load(object sender, EventArgs e)
        {
            /***********Get connectoin string***************/
            String _LDAPConnStr;
            String _sAMAccountName = "";
            // The enumerated domain list is shared by all requests through application state and
            // is rebuilt when it is absent or empty.
            ArrayList domainList = (ArrayList)Application.Get("domain_in_LAN");
            if (domainList == null || domainList.Count == 0)
            {
                domainList = VAP_Utilities.EnumerateDomains();
                Context.Application.Set("domain_in_LAN", domainList);
            }
            UserData _UserData = new UserData(Context);
            // A txtDomain query value chooses the domain; without one, the user's own domain is
            // used.
            if (String.IsNullOrEmpty(Request.QueryString["txtDomain"]))
                _Domain = _UserData.domain;
            else
                _Domain = Request.QueryString["txtDomain"];


            _LDAPConnStr = VAP_Utilities.getLDAPConnectionString(domainList, _Domain);
            /***********End of Get connectoin string********/

            LDAPUtils ldapUtils = new LDAPUtils(Context);
            if (String.IsNullOrEmpty(Request.Form["sAMAccountName"]))
            {
                if (String.IsNullOrEmpty(Request.QueryString["sAMAccountName"]))
                    _sAMAccountName = User.Identity.Name;
                else
                    _sAMAccountName = Request.QueryString["sAMAccountName"];
                //Show the user details in the admin page
                if (_LDAPConnStr.Contains("WinNT:"))
                    data = ldapUtils.getLocalAccountData(_sAMAccountName, _LDAPConnStr);
                else
                    data = ldapUtils.getAccountData(_Domain, _UserData.domain + "\\" + User.Identity.Name, _UserData.plainTextPassword, _sAMAccountName, _LDAPConnStr);
            }
            else
            {
                //Save the updated user details
                data = ldapUtils.saveAccountData(_Domain, _UserData.domain + "\\" + User.Identity.Name, _UserData.plainTextPassword, _LDAPConnStr);
            }
            strMesg = ldapUtils.strMesg;
        }
    }
}
