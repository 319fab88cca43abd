/*
 * Loads a contact list for a posted domain: if the domain equals this machine's name it calls
 * LDAPUtils.getContactsFromLocal, otherwise getContactsFromLDAP, then copies the helper's message
 * into strMesg for display.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Web.Security;
using System.DirectoryServices;

namespace VAP_Portal
{
    public partial class ADResults : System.Web.UI.Page
    {
        public string strMesg;
        public ArrayList contacts;

        protected void Page_Load(System.Object sender, System.EventArgs e)
        {
           // With no domain posted, contacts and strMesg stay null.
           if(!string.IsNullOrEmpty(Request.Form["txtDomain"])){
            
             LDAPUtils ldapUtil = new LDAPUtils(this.Context); 

             if (Request.Form["txtDomain"] == System.Environment.MachineName)
                 contacts  = ldapUtil.getContactsFromLocal();
             else
                contacts = ldapUtil.getContactsFromLDAP();


            strMesg = ldapUtil.strMesg; 
             
           
        }

        }
    }
}
