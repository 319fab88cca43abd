/*
 * Drives the directory-account page. A posted txtDomain lists contacts, through
 * getContactsFromLocal when it equals this machine's name and getContactsFromLDAP otherwise. A
 * posted myAction instead runs account operations through LDAPUtils: the single-target actions
 * read their own named fields, and the rest act on every posted field whose name contains user_.
 * In every case the page then sets myDomain and parentLdapPath for the markup, from the posted
 * domain or else from the session or the current user's data.
 */
using System;
using System.Collections;
using System.Web.UI;
using Common.Logging;

namespace VAP_Portal
{
    public partial class LdapResults : System.Web.UI.Page
    {
        public String strMesg;
        public ArrayList contacts;
        public String parentLdapPath;
        public String myDomain;
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // When neither txtDomain nor myAction is posted, no LDAPUtils is created and only the
            // domain lookup at the end runs.
            LDAPUtils utils = null;
            if (!String.IsNullOrEmpty(Request.Form["txtDomain"]))
            {
                utils = new LDAPUtils(this.Context);
                // The comparison with the machine name is exact and case-sensitive.
                if (Request.Form["txtDomain"] == System.Environment.MachineName)
                {
                    contacts = utils.getContactsFromLocal();
                }
                else
                {
                    contacts = utils.getContactsFromLDAP();
                }
                strMesg = utils.strMesg;
            }
            else if (!String.IsNullOrEmpty(Request.Form["myAction"]))
            {
                utils = new LDAPUtils(this.Context);
                if (Request.Form["myAction"].Equals("create user"))
                {
                    utils.CreateUserAccount(Request.Form["ldapPath"], Request.Form["sAMAccountName"], Request.Form["password"],
                        Request.Form["givenName"], Request.Form["sn"], Request.Form["displayName"], Request.Form["description"]);
                }
                else if (Request.Form["myAction"].Equals("add to group"))
                {
                    utils.AddToGroup(Request.Form["distinguishedName"], Request.Form["newGroup"]);
                }
                else if (Request.Form["myAction"].Equals("remove from group"))
                {
                    utils.RemoveUserFromGroup(Request.Form["distinguishedName_1"], Request.Form["groupToRemove"]);
                }
                else if (Request.Form["myAction"].Equals("move user"))
                {
                    utils.MoveLocation(Request.Form["distinguishedName_2"], Request.Form["newLocation"]);
                }
                else
                {
                    // Each form key containing user_ anywhere is a target, and its value is passed
                    // on, so user_1 and user_2 both get the action. An unmatched myAction calls
                    // nothing but still reports success below.
                    foreach (String eachReq in Request.Form)
                    {
                        if (eachReq.Contains("user_"))
                        {
                            if (Request.Form["myAction"].Equals("remove user"))
                            {
                                utils.RemoveUser(Request.Form[eachReq]);
                            }
                            else if (Request.Form["myAction"].Equals("change password"))
                            {
                                utils.ResetPassword(Request.Form[eachReq], Request.Form["newPassword"]);
                            }
                            else if (Request.Form["myAction"].Equals("enable user"))
                            {
                                utils.EnableUser(Request.Form[eachReq]);
                            }
                            else if (Request.Form["myAction"].Equals("disable user"))
                            {
                                utils.DisableUser(Request.Form[eachReq]);
                            }
                            else if (Request.Form["myAction"].Equals("unlock user"))
                            {
                                utils.UnlockUser(Request.Form[eachReq]);
                            }
                            else if (Request.Form["myAction"].Equals("lock user"))
                            {
                                utils.LockUser(Request.Form[eachReq]);
                            }
                            else if (Request.Form["myAction"].Equals("rename"))
                            {
                                utils.Rename(Request.Form[eachReq], Request.Form["cn_new"]);
                            }
                        }
                    }
                }
                // Success text appears only when LDAPUtils left strMesg empty, so a failure shows
                // only if the utility set a message.
                strMesg = utils.strMesg;
                if (String.IsNullOrEmpty(strMesg))
                {
                    strMesg = "The action (" + Request.Form["myAction"] + ") is successful!";
                }
            }
            if (String.IsNullOrEmpty(Request.Form["txtDomain"]))
            {
                UserData userData = null;
                // A domain cached in Session["MyDomain"] is preferred; otherwise it comes from
                // UserData for this request and is not stored back here.
                if (String.IsNullOrEmpty((String)Session["MyDomain"]))
                {
                    userData = new UserData(this.Context);
                    myDomain = userData.domain;
                }
                else
                {
                    myDomain = (String)Session["MyDomain"];
                }
                // Application["domain_in_LAN"] is expected to hold an ArrayList; the cast fails
                // for any other type.
                parentLdapPath = VAP_Utilities.getLdapBasePath((ArrayList)Application["domain_in_LAN"], myDomain);
            }
            else
            {
                // A posted domain is used directly for both the display value and the base path.
                myDomain = Request.Form["txtDomain"];
                parentLdapPath = VAP_Utilities.getLdapBasePath((ArrayList)Application["domain_in_LAN"], Request.Form["txtDomain"]);
            }
        }
    }
}
