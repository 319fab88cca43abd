using System;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Security.Principal;
using Common.Logging;

namespace VAP_Portal
{
	public class Global : System.Web.HttpApplication
	{
		



		protected void Application_Start(Object sender, EventArgs e)
		{

		}

		protected void Session_Start(Object sender, EventArgs e)
		{
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
            Common.Logging.ILog log =
                 Common.Logging.LogManager.GetCurrentClassLogger();

            
            //Get the authentcate cookie
            String formsCookieName = FormsAuthentication.FormsCookieName;
            HttpCookie authCookie = Context.Request.Cookies[formsCookieName];

            //If the auth cookie is null get out because we are not authenticated yet
            if (authCookie == null)
            {
                return;
            }

            //Decrypt the Auth Ticket and if it is null just return
            FormsAuthenticationTicket authTicket = null;
            try
            {
                authTicket = FormsAuthentication.Decrypt(authCookie.Value);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                return;
            }
            if (authTicket == null)
            {
                if(log.IsDebugEnabled)
                    log.Debug("Failed to decrypt the authentication ticket.");
                return;
            }
            
            // When the ticket was created, the UserData property was assigned a
            // pipe delimited string of role names.
            String[] fields;
            fields = authTicket.UserData.Split(new char[] { '|' }); // split the delimited data
            String[] myGroups = new String[fields.Length - 3];
            Array.Copy(fields, 1, myGroups, 0, myGroups.Length); // ignore the first entry (role property)

            // Create an Identity object
            GenericIdentity id = new GenericIdentity(authTicket.Name, "LdapAuthentication");
            // This principal flows throughout the request.
            GenericPrincipal principal = new GenericPrincipal(id, myGroups);

            Context.User = principal;
            
		}

		protected void Application_Error(Object sender, EventArgs e)
		{

		}

		protected void Session_End(Object sender, EventArgs e)
		{

		}

		protected void Application_End(Object sender, EventArgs e)
		{
            Application.Clear();
		}
	}
}
