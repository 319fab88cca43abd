using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.OleDb;

namespace VAP_Portal
{
	/// <summary>
	/// Summary description for saveUsageLogs.
	/// </summary>
	public partial class saveUsageLogs : System.Web.UI.Page
	{
		protected void Page_Load(object sender, System.EventArgs e)
		{
            if (!string.IsNullOrEmpty(Request.Form["prog_name"]))
            {
                DBUtils dbUtils = new DBUtils();
                // The user name comes from the posted form rather than the signed-in identity.
                dbUtils.SaveUsageLogs(Server.MapPath("./"), Request.Form["domain"] + @"\" + Request.Form["username"], Request.Form["prog_name"], "Launch", Request.UserHostAddress);
                dbUtils = null;
            }
		}
		#region Web Form Designer generated code
        #endregion
	}
}
