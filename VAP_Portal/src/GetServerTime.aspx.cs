/*
 * Serves the web server's current local time as plain text on each page request, and exposes a
 * page method that logs the time at debug level and returns a fixed string.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Common.Logging;
using System.Web.Services;

namespace VAP_Portal
{
    public partial class GetServerTime : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
           
            // A negative Expires marks the response as already expired, so a browser refetches the
            // time instead of reusing a cached copy.
            Response.Expires = -1;
            Response.ContentType = "text/plain";
            Response.Write(System.DateTime.Now.ToString());
            // Ending the response here stops the rest of the page lifecycle, so the page's head
            // and form are never rendered.
            Response.End();

        }

        [WebMethod]
        public static string GetDate()
        {
            ILog log = LogManager.GetCurrentClassLogger();

            log.Debug(System.DateTime.Now.ToString());

            return "hello world!";
        }
    }
}
