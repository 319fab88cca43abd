using System;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using VAP_Portal.Shares;
using System.Web.Security;
using Common.Logging;
using Microsoft.Win32;

namespace VAP_Portal
{
    public class _Default_New : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Label lblMesg;
        public String _DomainAndUser, _Password;

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Write("Hello, "
            + Server.HtmlEncode(User.Identity.Name));

            Response.Write("<p/>Response Cookie count: " + Response.Cookies.Count + ", Request count:" + Request.Cookies.Count);

            // The forms cookie must be present and UserData must contain '|'; otherwise these
            // lookups throw before anything else is built.
            HttpCookie authCookie = Request.Cookies.Get(FormsAuthentication.FormsCookieName);
            String encryptStr = authCookie.Value;
            Response.Write("<p/>encryptStr: " + encryptStr);
            Response.Write("<p/>FormsAuthentication.FormsCookieName: " + FormsAuthentication.FormsCookieName);

            FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(encryptStr);
            Response.Write("<p/>TicketName: " + ticket.Name);
            Response.Write("<br/>Cookie Path: " + ticket.CookiePath);
            Response.Write("<br/>Ticket Expiration: " + ticket.Expiration.ToString());
            Response.Write("<br/>Expired: " + ticket.Expired.ToString());
            Response.Write("<br/>Persistent: " + ticket.IsPersistent.ToString());
            Response.Write("<br/>IssueDate: " + ticket.IssueDate.ToString());
            Response.Write("<br/>UserData: " + ticket.UserData);
            Response.Write("<br/>Version: " + ticket.Version.ToString());
            Response.Write("<br />You were authenticated using "
              + this.Context.User.Identity.AuthenticationType + ".");

            int ndx = ticket.UserData.IndexOf("|");
            _DomainAndUser = ticket.UserData.Substring(0, ndx) + "\\" + this.Context.User.Identity.Name;

            SymmetricAlgorithm param = VAP_Portal.Shares.DesCrypto.generate(_DomainAndUser);
            String IV = Convert.ToBase64String(param.IV);
            encryptStr = Convert.ToBase64String(VAP_Portal.Shares.DesCrypto.Encrypt("password", param));
            // The two Base64 parts are joined with no separator, so a reader has to split them by
            // the IV's encoded length.
            _Password = IV + encryptStr;
            Response.Write("<br />Encrypted password: " + _Password);
        }

        protected void btnConnect_Click(object sender, EventArgs e)
        {
            
        }

        protected void msRdp_OnConnected(object sender, EventArgs e)
        {
            
            // Sets the status text once the remote connection reports that it is connected.
            lblMesg.Text = "Launching remote app...";
           }
    }
}
