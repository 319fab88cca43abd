/*
 * Lists and controls Remote Desktop sessions through the Cassia terminal-services API. Page_Load
 * first applies any posted verb (disconnect, log off or send message) to each session named by a
 * form key of the form "id_<n>". It then lists the sessions that have a user name, on the posted
 * server or else on the local machine name. Each listed session becomes one pipe-separated string
 * in userSessions for the page to render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using Cassia;

namespace VAP_Portal.admin
{
    public partial class Sessions : System.Web.UI.Page
    {
        public List<string> userSessions;
        /// <summary>
        /// GetServerFromName maps "local", in any case, to GetLocalServer and treats every other
        /// value as a remote host name.
        /// </summary>
        private ITerminalServicesManager tsManager = new TerminalServicesManager();

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(Request.Form["verb"]))
                TSAction();
            // Environment.MachineName is not "local", so this default goes through GetRemoteServer
            // with the machine's own name.
            if (String.IsNullOrEmpty(Request.Form["serverName"]))
                userSessions = GetUserSessions(Environment.MachineName);
            else
                userSessions = GetUserSessions(Request.Form["serverName"]);
        }


        /// <summary>
        /// Fields are in this order: session id, user, client name, client IP, login time,
        /// connection state, window station. Sessions without a user name are left out, and null
        /// values such as a missing client address concatenate as empty text.
        /// </summary>
        private List<string> GetUserSessions(String serverName)
        {
            List<string> userSessions = new List<string>();

            using (ITerminalServer server = GetServerFromName(serverName))
            {
                server.Open();
                IList<ITerminalServicesSession> sessions = server.GetSessions() ;

                foreach (ITerminalServicesSession session in sessions)
                {
                    if (!String.IsNullOrEmpty(session.UserName))
                    {
                        userSessions.Add(
                            session.SessionId + "|" + session.UserName + "|" + session.ClientName + "|" +
                            session.ClientIPAddress + "|" + session.LoginTime + "|" + session.ConnectionState + "|" + 
                            session.WindowStationName        
                             );
                    }
                }
                server.Close();
            }
            return userSessions;
        }

        /// <summary>
        /// TSAction passes the raw form value, so a posted verb needs a serverName field, because
        /// Equals on null throws.
        /// </summary>
        private ITerminalServer GetServerFromName(String serverName)
        {
            if (serverName.Equals("local", StringComparison.InvariantCultureIgnoreCase))
            {
                return tsManager.GetLocalServer();
            }
            else
            {
                return tsManager.GetRemoteServer(serverName);
            }
        }

        /// <summary>
        /// Scans every form key; for example, key "id_3" selects session 3, and a non-numeric
        /// suffix throws FormatException. Verbs match case-sensitively, and an unrecognised verb
        /// does nothing. The message title uses the session's "FullName" entry.
        /// </summary>
        private void TSAction()
        {
            Int32 sessionId = 0;
            ITerminalServicesSession session;
            
            using (ITerminalServer server = GetServerFromName(Request.Form["serverName"]))
            {
                server.Open();
                foreach (String key in Request.Form)
                {
                    if (key.StartsWith("id_"))
                    {
                        sessionId = Int32.Parse(key.Substring(3));
                        session = server.GetSession(sessionId);
                        if (session != null)
                        {
                            if (Request.Form["verb"].Equals("disconnect"))
                                session.Disconnect();
                            else if (Request.Form["verb"].Equals("log off"))
                                session.Logoff();
                            else if (Request.Form["verb"].Equals("send message"))
                                session.MessageBox(Request.Form["message"], @"Notice from " + Session["FullName"]);
                        }
                    }
                }
                server.Close();
            }
        }
    }
}
