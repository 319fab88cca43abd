/*
 * Serves the page that lists published programs. When the posted to_do field is "Delete", it
 * removes the program's rows from the programs and permissions tables, then deletes its registry
 * key under the RemoteApp allow list while impersonating the signed-in user. After that, every
 * request reloads the program list into myAppList and into application state. It loads the shared
 * permissions and the cached admin settings when they are missing, and records a data date when
 * none is stored yet.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.OleDb;
using Common.Logging;
using Microsoft.Win32; 


namespace VAP_Portal
{
    public partial class ReadTSWebApps : System.Web.UI.Page
    {
        /// <summary>
        /// Used by removeFromTsAppAllowList to record registry deletions and their failures.
        /// </summary>
        private Common.Logging.ILog log = LogManager.GetCurrentClassLogger();
        public ArrayList myAppList;
        protected void Page_Load(object sender, EventArgs e)
        {
            string ConnectionString = VAP_Utilities.getConnectionString(Request.PhysicalApplicationPath);
            // The SQL uses the posted Prog_id while the registry step uses prog_name, so both
            // fields must name the same program. The steps run as separate commands on one
            // connection, so an exception in a later step does not undo the earlier deletions.
            if (!String.IsNullOrEmpty(Request.Form["to_do"]) && Request.Form["to_do"] == "Delete")
            {
                using (OleDbConnection myConnection = new OleDbConnection(ConnectionString))
                {
                    myConnection.Open();
                    OleDbCommand Command = new OleDbCommand("Delete FROM programs WHERE Prog_id=@Prog_id", myConnection);

                    //Setting the parameters of Command object
                    Command.Parameters.AddWithValue("@Prog_id", Request.Form["Prog_id"]);

                    Command.ExecuteNonQuery();

                    Command = new OleDbCommand("Delete FROM permissions WHERE Prog_id=@Prog_id", myConnection);

                    //Setting the parameters of Command object
                    Command.Parameters.AddWithValue("@Prog_id", Request.Form["Prog_id"]);

                    Command.ExecuteNonQuery();

                    removeFromTsAppAllowList(Request.Form["prog_name"]);
                        }
            }
            // This runs after any delete, so the list stored under "appList" already reflects the
            // removal.
            ReadTSAppToDB appReader = new ReadTSAppToDB(Request.ServerVariables["SERVER_NAME"], Request.PhysicalApplicationPath);
            myAppList = appReader.getTSWebApps();
            Context.Application.Set("appList", myAppList);

            // Permissions are loaded once and shared through application state; an empty list is
            // treated like a missing one and reloaded.
            SortedList appPermissions = (SortedList)Application.Get("appPermissions");
            if (appPermissions == null || appPermissions.Count == 0)
            {
                DBUtils dbData = new DBUtils();
                appPermissions = dbData.getAllPermissions();
                Context.Application.Set("appPermissions", appPermissions);
            }

            // The settings live in the page cache under "adminSettings" and are reread from the
            // database when absent or empty.
            SortedList adminSettings = (SortedList)Cache.Get("adminSettings");
            if (adminSettings == null || adminSettings.Count == 0)
            {
                adminSettings = DBUtils.readAdminSettings(VAP_Utilities.getConnectionString(Request.PhysicalApplicationPath));
                Cache["adminSettings"] = adminSettings;
            }

            // A missing date or the value "||" makes DBUtils.saveDataDate produce one. The result
            // is written back into the cached settings, so later requests skip this step.
            string dataDateStr = (String)adminSettings["dataDateStr"];
            if (adminSettings != null && (dataDateStr == null || dataDateStr == @"||"))
            {
                dataDateStr = DBUtils.saveDataDate(ConnectionString);

                adminSettings["dataDateStr"] = dataDateStr;
                Cache["adminSettings"] = adminSettings;
            }

        }
        /// <summary>
        /// Works only when impersonateValidUser succeeds with the current user name, the UserData
        /// domain and its password; otherwise it just logs a debug line. The TsAppAllowList setting
        /// replaces the default Terminal Server path, and "\Applications" is appended to it. Errors
        /// are logged rather than thrown, both keys are closed in finally, and impersonation is
        /// undone afterwards.
        /// </summary>
        private void removeFromTsAppAllowList(String prog_name)
        {
            UserData ud = new UserData(Context);
            VAP_Utilities util = new VAP_Utilities();
            if (util.impersonateValidUser(Context.User.Identity.Name, ud.domain, ud.plainTextPassword))
            {

                String tsAppAllowList = System.Configuration.ConfigurationManager.AppSettings["TsAppAllowList"];

                if (string.IsNullOrEmpty(tsAppAllowList))
                {
                    tsAppAllowList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TsAppAllowList\Applications";
                }
                else
                {
                    tsAppAllowList += @"\Applications";
                }
                RegistryKey hkml = null;
                RegistryKey hkSub = null;
                try
                {
                    hkml = Registry.LocalMachine;
                    hkSub = hkml.OpenSubKey(tsAppAllowList, true);
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("Delete this program: " + prog_name + " from " + hkSub.Name);
                    }
                    hkSub.DeleteSubKeyTree(prog_name);
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("The " + prog_name + " has been removed from TsAppAllowList.");
                    }
                }
                catch (Exception ex)
                {
                    // If the key path does not exist, OpenSubKey returns null and the next use of
                    // hkSub throws, so that case also ends up here as a logged error.
                    log.Error("Deleting " + prog_name + " failed: " + ex.Message);
                }
                finally
                {
                    if (hkSub != null) hkSub.Close();
                    if (hkml != null) hkml.Close();
                }
                // Because the catch handles the exception, this is reached after a failed deletion
                // too.
                util.undoImpersonation();
            }else
                log.Debug("Impersonate user failed. user name is " + Context.User.Identity.Name + ", domain is "+ud.domain);
        }

    }
}
