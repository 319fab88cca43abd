/*
 * Chooses the domain this page works with and exposes it in the public myDomain field. Without a
 * MyDomain value in the session, the signed-in user's domain is used and any posted txtDomain is
 * ignored.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace VAP_Portal
{
    public class ADSearch : System.Web.UI.Page
    {
        public String myDomain;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty((String)Session["MyDomain"]))
            {
                UserData _UserData = new UserData(Context);
                myDomain = _UserData.domain;
            }
            else
            {
                // A non-empty posted txtDomain wins over the session: with session X and posted Y,
                // myDomain becomes Y; with an empty txtDomain it stays X.
                if (String.IsNullOrEmpty(Request.Form["txtDomain"]))
                    myDomain = (String)Session["MyDomain"];
                else
                    myDomain = Request.Form["txtDomain"];
            }
            
        }
        
    }
}
