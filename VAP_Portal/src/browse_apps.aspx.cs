/*
 * Builds the list of folders the signed-in user may browse. The application list and permission
 * table are cached in application state and are reloaded together through DBUtils when either one
 * is missing or empty. The list is then filtered by the user's roles, name and domain down to
 * FOLDER entries, and the result is stored in myFolderList.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Common.Logging;

namespace VAP_Portal
{
    public class browse_apps : System.Web.UI.Page
    {
        public ArrayList myFolderList;
        Common.Logging.ILog log =
        Common.Logging.LogManager.GetCurrentClassLogger();

        protected void Page_Load(object sender, EventArgs e)
        {
            ArrayList myAppList = (ArrayList)Context.Application.Get("appList");
            SortedList myPermissionList = (SortedList)Context.Application.Get("appPermissions");
            if (myAppList == null || myAppList.Count == 0 || myPermissionList == null || myPermissionList.Count == 0)
            {
                DBUtils dbUtils = new DBUtils();
                myAppList = dbUtils.getAppList("", "Administrators|Domain Admins", Request.PhysicalApplicationPath);
                myPermissionList = dbUtils.getAllPermissions();
                Application.Set("appList", myAppList);
                Context.Application.Set("appPermissions", myPermissionList);
            }
            UserData myUserData = new UserData(Context);

            // Roles and user name are passed as one pipe-separated string; for example, roles
            // Staff and user u1 give Staff|u1.
            myFolderList = VAP_Utilities.GetAppListForUser(myAppList, myPermissionList, myUserData.roles + "|" + User.Identity.Name, myUserData.domain, "FOLDER", false);

        }
    }
}
