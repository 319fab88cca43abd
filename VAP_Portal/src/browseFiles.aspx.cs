/*
 * Picks the folder the browse page starts from: a posted current_path wins over one in the query
 * string, and when both are empty the fixed C:\Program Files path is used.
 */
using System;
using System.Web.UI;
using Common.Logging;

namespace VAP_Portal
{
    public partial class browseFiles : System.Web.UI.Page
    {
        public String current_path;
        protected void Page_Load(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(Request.Form["current_path"]))
            {
                current_path = Request.QueryString["current_path"];
            }
            else
            {
                current_path = Request.Form["current_path"];
            }
            if (String.IsNullOrEmpty(current_path))
            {
                current_path = "C:\\Program Files";
            }
        }
    }
}
