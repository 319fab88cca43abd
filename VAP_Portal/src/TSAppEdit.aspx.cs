/*
 * Saves or loads one remote application entry for an edit page. When the post has no "to_do" field
 * but has a "Prog_id", saveAppData writes the host and program rows and fills appData from the
 * form. Then FILE-type apps are added to the registry allow list under the user's own identity,
 * the change is logged, permissions are saved, and the app list and permission map cached in
 * Application state are refreshed. When "to_do" is set, the entry is taken from the cached list
 * instead, read-only for "View". appData, host_id and isSave carry results from one step to the
 * next.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using Microsoft.Win32;
using Common.Logging;

namespace VAP_Portal
{
	/// <summary>
	/// Summary description for TSAppEdit.
	/// </summary>
	public partial class TSAppEdit : System.Web.UI.Page
	{
        /// <summary>
        /// One logger per page class; every debug call is guarded by IsDebugEnabled, except the one
        /// inside the registry-key checks.
        /// </summary>
        private ILog log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The entry being edited or shown; saveAppData fills it from the form, and the registry
        /// step and cache update read it afterwards.
        /// </summary>
        public AppData appData;
        /// <summary>
        /// Set only when "to_do" is "View"; any other non-empty "to_do" loads the entry as
        /// editable.
        /// </summary>
        public bool isReadOnly;
        public int host_id;
        /// <summary>
        /// 0 until a save; saveAppData sets 1, and addToTsAppAllowList sets 2 if impersonation or a
        /// registry write fails. Non-FILE apps keep 1.
        /// </summary>
        public short isSave;
        /// <summary>
        /// Pipe-free raw permissions string: taken from the form after a save, or read from the
        /// database when viewing.
        /// </summary>
        public string permissions;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Gives saveAppData an object to fill, and the view branch a fallback when no cached
			// entry matches.
			if (appData == null)
				appData = new AppData();

			string connStr = VAP_Utilities.getConnectionString(Request.PhysicalApplicationPath);
            // Both caches live in Application state, so they are shared by every user and request.
            ArrayList appList = (ArrayList)Application.Get("appList");
            SortedList appPermission = (SortedList)Application.Get("appPermissions");

            // Rebuilds both caches from the database when the list is missing or empty; the
            // permission map is only reloaded together with the list here.
            if (appList == null || appList.Count == 0)
            {
                DBUtils dbUtils = new DBUtils();
                appList = dbUtils.getAppList("", "Administrators|Domain Admins", Request.PhysicalApplicationPath);
                this.Context.Application.Set("appList", appList);
                appPermission = dbUtils.getAllPermissions();
                this.Context.Application.Set("appPermissions", appPermission);
            }

            // No "to_do" means either a submitted save (Prog_id present) or a plain request, which
            // changes nothing.
            if (string.IsNullOrEmpty(Request.Form["to_do"]))
            {
                if (!string.IsNullOrEmpty(Request.Form["Prog_id"]))
                {
                    // Must run first: it sets appData.Prog_id and Prog_type, which the registry,
                    // log, permission and cache steps all use.
                    saveAppData(connStr);

                    if (appData.Prog_type.Equals("FILE"))
                    {
                        // Only FILE-type apps get an allow-list registry entry.
                        addToTsAppAllowList();
                    }

                    addToUsageLogs();

                    DBUtils dbPermissions = new DBUtils();
                    permissions = Request.Form["Permissions"] ?? "";
                    // Passes the new permissions together with those currently stored for this
                    // Prog_id, so DBUtils gets both sets to work with.
                    dbPermissions.savePermissions(appData.Prog_id.ToString(), permissions, dbPermissions.getPermissions(appData.Prog_id.ToString()));
                    this.Context.Application.Set("appPermissions", dbPermissions.getAllPermissions());

                    // Works on a shallow copy so the ArrayList held in Application state is not
                    // changed in place while other requests may be reading it; the copy replaces
                    // it below.
                    appList = new ArrayList(appList);
                    bool exist = false;
                    // No break: every cached entry with this Prog_id is replaced, not just the
                    // first.
                    for (int i = 0; i < appList.Count; i++)
                    {
                        AppData data = (AppData)appList[i];
                        if (data.Prog_id == appData.Prog_id)
                        {
                            exist = true;
                            appList[i] = appData;
                        }
                    }

                    // A newly inserted program is not in the cache yet, so it is appended.
                    if (!exist)
                    {
                        appList.Add(appData);
                    }

                    this.Context.Application.Set("appList", appList);
                }
            }
            else
            {
                if (Request.Form["to_do"] == "View")
                    isReadOnly = true;

                // The last match wins; with no match appData stays the empty instance created
                // above, and its Prog_id is used for the permission lookup.
                foreach (AppData data in appList)
                {
                    if (data.Prog_id == Int32.Parse(Request.Form["prog_id"]))
                    {
                        appData = data;
                    }
                }
                permissions = new DBUtils().getPermissions(appData.Prog_id.ToString());
            }
		}

		/// <summary>
		/// Writes the host and program rows in this order: find or create the host, decide between
		/// insert and update, copy the icon, write the program row, then copy the form values into
		/// appData and set isSave to 1.
		/// </summary>
		private void saveAppData(string connStr)
		{
            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(connStr))
            {
                connection.Open();

                // Page_Load only calls this with a non-empty Prog_id; "0" marks a new program.
                appData.Prog_id = Convert.ToInt32(Request.Form["Prog_id"]);

                //Get host id
                StringBuilder selHostBuilder = new StringBuilder("SELECT Host_id FROM hosts WHERE Host_name=@Host_name");
                System.Data.OleDb.OleDbCommand hostCmd = new System.Data.OleDb.OleDbCommand(selHostBuilder.ToString(), connection);
                hostCmd.Parameters.AddWithValue("@Host_name", Request.Form["Host_name"]);
                // ExecuteScalar returns null when no host has this name, and Convert.ToInt32(null)
                // gives 0, which selects the insert branch below.
                host_id = Convert.ToInt32(hostCmd.ExecuteScalar());

                StringBuilder hostBuilder;
                // A new host is inserted and then selected again by name to learn the id it got.
                if (host_id <= 0)
                {
                    hostBuilder = new StringBuilder("INSERT INTO hosts (Host_name,Port, Gateway) VALUES(@Host,@Port, @Gateway)");
                    hostCmd = new System.Data.OleDb.OleDbCommand(hostBuilder.ToString(), connection);
                    hostCmd.Parameters.AddWithValue("@Host", Request.Form["Host_name"]);
                    hostCmd.Parameters.AddWithValue("@Port", Request.Form["Port"]);
                    hostCmd.Parameters.AddWithValue("@Gateway", Request.Form["Gateway"]);
                    hostCmd.ExecuteNonQuery();

                    hostCmd = new System.Data.OleDb.OleDbCommand(selHostBuilder.ToString(), connection);
                    hostCmd.Parameters.AddWithValue("@Host_name", Request.Form["Host_name"]);
                    host_id = Convert.ToInt32(hostCmd.ExecuteScalar());

                    if (log.IsDebugEnabled) log.Debug("Add new host, id is " + host_id);
                    // If the re-select still yields 0, host id 1 is used for the program row.
                    if (host_id == 0) host_id = 1;
                }
                else
                {
                    // An existing host keeps its id; only its Port and Gateway are overwritten
                    // from the form.
                    hostBuilder = new StringBuilder("Update hosts set Port=@Port, Gateway=@Gateway WHERE Host_id=0" + host_id);
                    hostCmd = new System.Data.OleDb.OleDbCommand(hostBuilder.ToString(), connection);
                    hostCmd.Parameters.AddWithValue("@Port", Request.Form["Port"]);
                    hostCmd.Parameters.AddWithValue("@Gateway", Request.Form["Gateway"]);
                    hostCmd.ExecuteNonQuery();

                    if (log.IsDebugEnabled) log.Debug("The host already existed, id is " + host_id);
                }

                // Reached here only for Prog_id "0": a program with the same name on the same host
                // is looked up, so resubmitting a new app updates that row instead of inserting
                // another. No row gives 0.
                if (string.IsNullOrEmpty(Request.Form["Prog_id"]) || Request.Form["Prog_id"] == "0")
                {
                    hostCmd = new System.Data.OleDb.OleDbCommand(
                        "Select Prog_id FROM programs WHERE Prog_name=@Prog_name AND Host_id=@Host_id", connection);
                    hostCmd.Parameters.AddWithValue("@Prog_name", Request.Form["Prog_name"]);
                    hostCmd.Parameters.AddWithValue("@Host_id", host_id);

                    appData.Prog_id = Convert.ToInt32(hostCmd.ExecuteScalar());
                    if (log.IsDebugEnabled) log.Debug("The TS APP exists already, Prog_id is " + Request.Form["Prog_id"]);
                }
                // Prog_id 0 means INSERT; any other value means UPDATE of that row.
                if (appData.Prog_id == 0)
                {
                    hostBuilder = new StringBuilder("INSERT INTO programs (Prog_name,Name,Path,ShortPath,IconPath,ShowInTSWA, Host_id,Parent_id,Prog_type)")
                        .Append("Values(@Prog_name,@Name,@Path,@ShortPath,@IconPath,@ShowInTSWA, @Host_id,@Parent_id,@Prog_type) ");
                }
                else
                {
                    hostBuilder = new StringBuilder("UPDATE programs SET Prog_name=@Prog_name,Name=@Name,Path=@Path,ShortPath=@ShortPath,IconPath=@IconPath,")
                        .Append("ShowInTSWA=@ShowInTSWA,Host_id=@Host_id,Parent_id=@Parent_id,Prog_type=@Prog_type WHERE Prog_id=@Prog_id");
                }

                //Save the icon file first
                string iconFile = handleIconFile();

                // OleDb binds parameters by position, not by name, so the AddWithValue calls below
                // must stay in the same order as the placeholders in either SQL text.
                hostCmd = new System.Data.OleDb.OleDbCommand(hostBuilder.ToString(), connection);
                hostCmd.Parameters.AddWithValue("@Prog_name", Request.Form["Prog_name"]);
                hostCmd.Parameters.AddWithValue("@Name", Request.Form["Name"]);
                hostCmd.Parameters.AddWithValue("@Path", Request.Form["Path"]);
                hostCmd.Parameters.AddWithValue("@ShortPath", Request.Form["ShortPath"]);
                // A freshly copied icon file takes precedence over the submitted IconPath.
                hostCmd.Parameters.AddWithValue("@IconPath", (iconFile == null) ? Request.Form["IconPath"] : iconFile);
                // A checkbox field is only posted when ticked, so presence maps to 1 and absence
                // to 0.
                hostCmd.Parameters.AddWithValue("@ShowInTSWA", string.IsNullOrEmpty(Request.Form["ShowInTSWA"]) ? 0 : 1);
                hostCmd.Parameters.AddWithValue("@Host_id", host_id);
                hostCmd.Parameters.AddWithValue("@Parent_id", Request.Form["Parent_id"]);
                hostCmd.Parameters.AddWithValue("@Prog_type", Request.Form["Prog_type"]);
                // Only the UPDATE text has @Prog_id, and it is its last placeholder, so this must
                // stay the last parameter added.
                if (appData.Prog_id != 0)
                    hostCmd.Parameters.AddWithValue("@Prog_id", appData.Prog_id);
                hostCmd.ExecuteNonQuery();
                if (log.IsDebugEnabled) log.Debug("The SQL is " + hostBuilder.ToString());

                // After an insert the new Prog_id is read back by name and host id.
                if (appData.Prog_id == 0)
                {
                    hostCmd = new System.Data.OleDb.OleDbCommand(
                        "Select Prog_id FROM programs WHERE Prog_name=@Prog_name AND Host_id=@Host", connection);
                    hostCmd.Parameters.AddWithValue("@Prog_name", Request.Form["Prog_name"]);
                    hostCmd.Parameters.AddWithValue("@Host", host_id);
                    appData.Prog_id = Convert.ToInt32(hostCmd.ExecuteScalar());
                    if (log.IsDebugEnabled) log.Debug("New TS APP was added, Prog_id is " + Request.Form["Prog_id"]);
                }

                // appData mirrors what was written, so the registry step and the cached list use
                // the same values as the database.
                appData.Prog_name = Request.Form["Prog_name"];
                appData.Name = Request.Form["Name"];
                appData.Path = Request.Form["Path"];
                appData.ShortPath = Request.Form["ShortPath"];
                appData.IconPath = (iconFile == null) ? Request.Form["IconPath"] : iconFile;
                appData.ShowInTSWA = !string.IsNullOrEmpty(Request.Form["ShowInTSWA"]);
                appData.Host = Request.Form["Host_name"];
                appData.Gateway = Request.Form["Gateway"];
                // Parent_id must be numeric here; Int32.Parse throws otherwise, and by then the
                // rows are already written.
                appData.Parent_id = Int32.Parse(Request.Form["Parent_id"]);
                appData.Prog_type = Request.Form["Prog_type"];

                isSave = 1;
            }
		}

        /// <summary>
        /// Registers the app in the allow list by logging on with LogonUser and impersonating the
        /// token. Unlike addToTsAppAllowList, it reads values straight from the form, has no
        /// try/catch, and on logon failure writes a message to the response.
        /// </summary>
        private void addToTsAppAllowList_new()
        {
            IntPtr token;
            HttpCookie authCookie = Request.Cookies.Get(System.Web.Security.FormsAuthentication.FormsCookieName);
            // The forms ticket's UserData is split on '|': the first field is passed as the
            // domain, and the second-to-last holds the encrypted password.
            FormsAuthenticationTicket authCookieData = System.Web.Security.FormsAuthentication.Decrypt(authCookie.Value);
            string[] userData = authCookieData.UserData.Split('|');

            // The cipher is built from the domain field and the signed-in user name, and decrypts
            // that password field.
            TripleDESImpl passwordCipher = UserData.PasswordCipher(userData[0], this.Context.User.Identity.Name);
            int logOn = VAP_Utilities.LogonUser(HttpContext.Current.User.Identity.Name, userData[0], passwordCipher.Decrypt(userData[userData.Length - 2]), VAP_Utilities.LOGON32_LOGON_NETWORK, VAP_Utilities.LOGON32_PROVIDER_DEFAULT, out token);
            // LogonUser returns non-zero on success; only then is the registry touched.
            if (logOn > 0)
            {
                VAP_Utilities.ImpersonateLoggedOnUser(token);

                string registryName = System.Configuration.ConfigurationManager.AppSettings["TsAppAllowList"];
                if (string.IsNullOrEmpty(registryName))
                {
                    // Without a configured key, the standard Terminal Server allow-list path is
                    // used; a configured key gets "\Applications" appended.
                    registryName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TsAppAllowList\Applications";
                }
                else
                {
                    registryName += @"\Applications";
                }
                if (log.IsDebugEnabled) log.Debug("Environment.UserName: " + Environment.UserName);

                RegistryKey _hklm = Registry.LocalMachine;
                RegistryKey _App = _hklm.OpenSubKey(registryName, true);
                if (log.IsDebugEnabled) log.Debug("appKey name: " + _App.Name + ", string: " + _App.ToString());
                ArrayList appSbKeys = new ArrayList(_App.GetValueNames());
                // A new subkey is created only when Prog_name is not among the names returned by
                // GetValueNames on the Applications key.
                if (!appSbKeys.Contains(Request.Form["Prog_name"]))
                {
                    log.Debug("registry name:" + _App.ToString());
                    RegistryKey _hkApp = _App.CreateSubKey(Request.Form["Prog_name"], RegistryKeyPermissionCheck.ReadWriteSubTree);
                    _hkApp.SetValue("CommandLineSetting", 0, RegistryValueKind.DWord);
                    _hkApp.SetValue("RequiredCommandLine", "", RegistryValueKind.String);
                    _hkApp.SetValue("IconIndex", 0, RegistryValueKind.DWord);
                    _hkApp.SetValue("IconPath", appData.IconPath, RegistryValueKind.String);
                    _hkApp.SetValue("Name", Request.Form["Name"], RegistryValueKind.String);
                    _hkApp.SetValue("Path", Request.Form["Path"], RegistryValueKind.String);
                    if (!string.IsNullOrEmpty(Request.Form["ShortPath"]))
                    {
                        _hkApp.SetValue("ShortPath", Request.Form["ShortPath"], RegistryValueKind.String);
                    }
                    _hkApp.SetValue("ShowInTSWA", string.IsNullOrEmpty(Request.Form["ShowInTSWA"]) ? 0 : 1, RegistryValueKind.DWord);
                    // IndexOf > 0 swaps the drive for %SYSTEMDRIVE%: "C:\Apps\calc.exe" becomes
                    // "%SYSTEMDRIVE%\Apps\calc.exe"; a path with no colon is prefixed as it
                    // stands.
                    if (Request.Form["Path"].IndexOf(":") > 0)
                    {
                        _hkApp.SetValue("VPath", @"%SYSTEMDRIVE%" + Request.Form["Path"].Substring(Request.Form["Path"].IndexOf(":") + 1), RegistryValueKind.String);
                    }
                    else
                    {
                        _hkApp.SetValue("VPath", @"%SYSTEMDRIVE%" + Request.Form["Path"], RegistryValueKind.String);
                    }
                    _hkApp.Close();
                }
                isSave = 1;
                _hklm.Close();

                // Ends impersonation so the rest of the request runs under the process identity
                // again.
                VAP_Utilities.RevertToSelf();
            }
            else
            {
                Response.Write("Not logged on: " + Environment.UserName);
            }
        }

        /// <summary>
        /// Adds the saved app to the allow list while impersonating the signed-in user, whose
        /// credentials come from the forms ticket. Registry values come from appData, which
        /// saveAppData has already filled. Any failure sets isSave to 2.
        /// </summary>
        private void addToTsAppAllowList()
        {
            HttpCookie authCookie = Request.Cookies.Get(System.Web.Security.FormsAuthentication.FormsCookieName);
            FormsAuthenticationTicket authCookieData = System.Web.Security.FormsAuthentication.Decrypt(authCookie.Value);
            string[] userData = authCookieData.UserData.Split('|');

            TripleDESImpl passwordCipher = UserData.PasswordCipher(userData[0], this.Context.User.Identity.Name);
            VAP_Utilities util = new VAP_Utilities();

            // Impersonates with the same domain field and decrypted password that
            // addToTsAppAllowList_new uses.
            if (util.impersonateValidUser(this.Context.User.Identity.Name, userData[0], passwordCipher.Decrypt(userData[userData.Length - 2])))
            {
                string registryName = System.Configuration.ConfigurationManager.AppSettings["TsAppAllowList"];
                if (string.IsNullOrEmpty(registryName))
                {
                    registryName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TsAppAllowList\Applications";
                }
                else
                {
                    registryName += @"\Applications";
                }
                if (log.IsDebugEnabled) log.Debug("Environment.UserName: " + Environment.UserName);

                RegistryKey _hklm = Registry.LocalMachine;
                // Any exception here, such as OpenSubKey returning null for a missing key or
                // access being denied, is caught and turned into isSave = 2, so the page still
                // finishes.
                try
                {
                    RegistryKey _App = _hklm.OpenSubKey(registryName, true);
                    if (log.IsDebugEnabled) log.Debug("appKey name: " + _App.Name + ", string: " + _App.ToString());
                    ArrayList appSbKeys = new ArrayList(_App.GetValueNames());
                    if (!appSbKeys.Contains(Request.Form["Prog_name"]))
                    {
                        log.Debug("registry name:" + _App.ToString());
                        // The subkey is named after appData.Prog_name, while the existence check
                        // above reads the form value.
                        RegistryKey _hkApp = _App.CreateSubKey(appData.Prog_name, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        _hkApp.SetValue("CommandLineSetting", 0, RegistryValueKind.DWord);
                        _hkApp.SetValue("RequiredCommandLine", "", RegistryValueKind.String);
                        _hkApp.SetValue("IconIndex", 0, RegistryValueKind.DWord);
                        _hkApp.SetValue("IconPath", appData.IconPath, RegistryValueKind.String);
                        _hkApp.SetValue("Name", appData.Name, RegistryValueKind.String);
                        _hkApp.SetValue("Path", appData.Path, RegistryValueKind.String);
                        if (!string.IsNullOrEmpty(appData.ShortPath))
                        {
                            _hkApp.SetValue("ShortPath", appData.ShortPath, RegistryValueKind.String);
                        }
                        _hkApp.SetValue("ShowInTSWA", appData.ShowInTSWA ? 1 : 0, RegistryValueKind.DWord);
                        // Same drive-letter swap as in addToTsAppAllowList_new; a colon at
                        // position 0 is not treated as a drive.
                        if (appData.Path.IndexOf(":") > 0)
                        {
                            _hkApp.SetValue("VPath", @"%SYSTEMDRIVE%" + appData.Path.Substring(appData.Path.IndexOf(":") + 1), RegistryValueKind.String);
                        }
                        else
                        {
                            _hkApp.SetValue("VPath", @"%SYSTEMDRIVE%" + appData.Path, RegistryValueKind.String);
                        }
                        _hkApp.Close();
                    }
                    _App.Close();
                    isSave = 1;
                }
                catch (Exception e)
                {
                    if (log.IsDebugEnabled) log.Debug(e.Message);
                    isSave = 2;
                }
                _hklm.Close();

                // Runs on success and after a caught exception alike, so impersonation is always
                // undone once it has succeeded.
                util.undoImpersonation();
            }
            else
            {
                // On failure nothing is written to the registry; only the user and domain are
                // logged.
                log.Debug("Impersonate user failed. user name is " + this.Context.User.Identity.Name + ", domain is " + userData[0]);
                isSave = 2;
            }
        }

        /// <summary>
        /// Records a "Modified" usage entry for the saved app, with the user name and client
        /// address; the page directory is passed as the base path.
        /// </summary>
        private void addToUsageLogs() 
        {
            DBUtils dbUtils = new DBUtils();
            dbUtils.SaveUsageLogs(Server.MapPath("./"), User.Identity.Name, appData.Prog_name, "Modified", Request.UserHostAddress);
            dbUtils = null;
        }

        /// <summary>
        /// Copies an uploaded icon to a file named after the program's executable and returns the
        /// new full path, or returns null so the caller keeps the submitted IconPath. Example:
        /// IconPath "D:\site\tmp\icon_7.ico" with Path "C:\Apps\calc.exe" copies to
        /// "D:\site\tmp\calc.ico".
        /// </summary>
        private string handleIconFile()
        {
            // IndexOf > 0 requires "icon_" somewhere after the first character of the path.
            if (!string.IsNullOrEmpty(Request.Form["IconPath"]) && Request.Form["IconPath"].IndexOf("icon_") > 0)
            {
                string iconName = Request.Form["IconPath"].Substring(Request.Form["IconPath"].LastIndexOf('\\') + 1);           
                string iconNameNew;
                // GetFullPath normalises the folder so it can be compared with the MapPath results
                // below.
                string iconPath = Path.GetDirectoryName(Path.GetFullPath(Request.Form["IconPath"].Replace('\\', Path.DirectorySeparatorChar)));
                // Keeps the text after the last '\', '/' or ':', so "C:\Apps\calc.exe" gives
                // "calc.exe".
                iconNameNew = Request.Form["Path"].Substring(Request.Form["Path"].LastIndexOfAny(new char[] { '\\', '/', ':' }) + 1);
                // LastIndexOf > 0 strips the extension but leaves a name that only starts with a
                // dot unchanged.
                if (iconNameNew.LastIndexOf('.') > 0)
                {
                    iconNameNew = iconNameNew.Substring(0, iconNameNew.LastIndexOf('.'));
                }
                iconNameNew += ".ico";

                // Copies only when the icon is not already named this way (case-insensitive) and
                // lives in the site's icons or tmp folder.
                if (!string.IsNullOrEmpty(iconName) && !iconName.ToUpper().Equals(iconNameNew.ToUpper())
                    && (iconPath.Equals(Server.MapPath("~/icons"), StringComparison.OrdinalIgnoreCase) || iconPath.Equals(Server.MapPath("~/tmp"), StringComparison.OrdinalIgnoreCase)))
                {
                    iconNameNew = Path.Combine(iconPath, iconNameNew);
                    // Overwrites any existing icon of the same name, and writes it into the folder
                    // the uploaded icon came from.
                    File.Copy(Request.Form["IconPath"], iconNameNew, true);
                    return iconNameNew;
                }
            }
            return null;
        }
	}
}
