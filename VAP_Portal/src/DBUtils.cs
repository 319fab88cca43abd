/*
 * Reads and writes, through OleDb, the portal's database: the list of programs a user may launch,
 * per-program domain\role permissions, usage logs, admin preferences and a dated marker in the
 * preferences table. It also runs GO-separated SQL script files. Instance methods share root_path,
 * which getAppList and SaveUsageLogs overwrite. getPermissions, savePermissions and
 * getAllPermissions then pass root_path to VAP_Utilities.getConnectionString, so they use the
 * folder from the last such call, or the application base directory set by the constructors.
 * Permission sets travel as "Domain\Role" entries joined by ';'. The static methods take a
 * connection string instead and use no instance state.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Configuration;
using System.Text;
using System.Collections;
using System.IO;

namespace VAP_Portal
{
    public class DBUtils
    {
        /// <summary>
        /// Compared case-insensitively with "Access" in getAppList; any other value takes the MSSQL
        /// branch.
        /// </summary>
        private String db_type;
        /// <summary>
        /// Base folder handed to VAP_Utilities.getConnectionString and put in front of the default
        /// folder icon path. It is joined by plain concatenation, so it has to end with a path
        /// separator.
        /// </summary>
        private String root_path = null;
        Common.Logging.ILog log = Common.Logging.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Defaults to the Access branch, with the application base directory as root_path until
        /// getAppList or SaveUsageLogs replaces it.
        /// </summary>
        public DBUtils()
        {
            db_type = "ACCESS";
            this.root_path = AppDomain.CurrentDomain.BaseDirectory;
        }
        public DBUtils(String db_type)
        {
            this.db_type = db_type;
            this.root_path = AppDomain.CurrentDomain.BaseDirectory;
        }
        public ArrayList getAppList(String domain, String roles, String root_path)
        {
            // Stored before the lookup so that the connection string, the folder icon path and
            // later permission calls on this instance all use the caller's folder.
            this.root_path = root_path;
            // The roles text arrives '|'-separated, e.g. Users|Sales, and transferRoles turns it
            // into the quoted list "Users","Sales" before the branch picks a reader.
            if (db_type.Equals("Access", StringComparison.OrdinalIgnoreCase))
                return this.getAppListFromAccess(domain, transferRoles(roles));
            else
                return this.getAppListFromMSSQL(domain, transferRoles(roles));
        }

        /// <summary>
        /// Returns one AppData per program row with ShowInTSWA=1 that the roles may see, in reader
        /// order. Host fields come from the LEFT JOIN and are null when a program has no host row.
        /// </summary>
        private ArrayList getAppListFromAccess(String domain, String roles)
        {
            ArrayList apps = new ArrayList();
            String connectionString = VAP_Utilities.getConnectionString(this.root_path);
            StringBuilder ans_sql = null;

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                oleDBConn.Open();

                OleDbCommand oleDbCmd;

                // Undoes transferRoles: trimming the outer quotes and splitting on the
                // quote-comma-quote separator gives back [Users, Sales]. An empty roles string
                // yields one empty role, so the IN list is never empty.
                String[] roleList = roles.Trim('"').Split(new String[] { "\",\"" }, StringSplitOptions.None);
                // Membership in Administrators or Domain Admins skips the permissions filter and
                // returns every shown program, whatever the domain.
                if (Array.IndexOf(roleList, "Administrators") >= 0 || Array.IndexOf(roleList, "Domain Admins") >= 0)
                {
                    ans_sql = new StringBuilder("select p.Prog_name,p.Name,p.Path,p.IconPath,p.ShortPath,p.Parent_id,p.Prog_type,p.Prog_id,h.Host_name,h.Port,h.Gateway")
                        .Append(" FROM programs p LEFT JOIN hosts h ON (p.Host_id=h.Host_id) WHERE p.ShowInTSWA=1");
                    oleDbCmd = new OleDbCommand(ans_sql.ToString(), oleDBConn);
                }
                else
                {
                    // One placeholder per role, e.g. three roles give "@role0,@role1,@role2", so
                    // role names never enter the SQL text.
                    StringBuilder rolePlaceholders = new StringBuilder();
                    for (int n = 0; n < roleList.Length; n++)
                        rolePlaceholders.Append(n == 0 ? "" : ",").Append("@role" + n);

                    ans_sql = new StringBuilder("select p.Prog_name,p.Name,p.Path,p.IconPath,p.ShortPath,p.Parent_id,p.Prog_type,p.Prog_id,h.Host_name,h.Port,h.Gateway")
                        .Append(" FROM programs p LEFT JOIN hosts h ON (p.Host_id=h.Host_id) WHERE p.ShowInTSWA=1 and ")
                        .Append(" p.Prog_id in (SELECT Prog_id FROM permissions WHERE [domain]=@domain AND [role] in ( " + rolePlaceholders.ToString() + " ))");
                    oleDbCmd = new OleDbCommand(ans_sql.ToString(), oleDBConn);
                    // OleDb binds by position, not by name, so @domain must be added before the
                    // role parameters to match their order in the SQL. A null domain is sent as an
                    // empty string.
                    oleDbCmd.Parameters.AddWithValue("@domain", domain ?? "");
                    for (int n = 0; n < roleList.Length; n++)
                        oleDbCmd.Parameters.AddWithValue("@role" + n, roleList[n]);
                }
                
                // Logs the SQL text with its placeholders only, not the bound domain or roles.
                if (log.IsDebugEnabled) log.Debug("SQL string: " + ans_sql.ToString());

                OleDbDataReader dr = oleDbCmd.ExecuteReader();

                while (dr.Read()){

                    // The as String casts give null for DBNull and for any column whose value is
                    // not a string.
                    AppData app = new AppData(dr["Prog_name"] as String, dr["Name"] as String, dr["Path"] as String, dr["IconPath"] as String, dr["ShortPath"] as String,
                        dr["Host_name"] as String, dr["Port"] as String, dr["Gateway"] as String);

                    // Read by ordinal: 5, 6 and 7 are Parent_id, Prog_type and Prog_id in the
                    // select list, so reordering its columns breaks these lines. Null ids become 0
                    // and a null type keeps the AppData default.
                    app.Parent_id = dr.IsDBNull(5) ? 0 : dr.GetInt32(5);
                    app.Prog_type = dr.IsDBNull(6) ? app.Prog_type : dr.GetString(6);
                    app.Prog_id = dr.IsDBNull(7) ? 0 : dr.GetInt32(7);

                    // A folder without its own icon gets root_path + "icons\folder.ico", e.g.
                    // "C:\site\icons\folder.ico" for root_path "C:\site\".
                    if ( app.Prog_type == "FOLDER" && String.IsNullOrEmpty(app.IconPath) ) {
                        app.IconPath = this.root_path + "icons\\folder.ico";
                    }
                    app.ShowInTSWA = true;
                    apps.Add(app);
                }
            }
            return apps;
        }

        /// <summary>
        /// Inserts one row into logs stamped with the current local time. Any failure, including
        /// opening the connection, is logged and swallowed, so the caller never sees an exception.
        /// </summary>
        public void SaveUsageLogs(String rootPhysicalPath, 
            String username, String prog_name, String remarks, String IPAddr)
        {
            String connectionString = VAP_Utilities.getConnectionString(rootPhysicalPath);
            // Also replaces root_path for later permission calls on this instance.
            this.root_path = rootPhysicalPath;

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                try
                {
                    oleDBConn.Open();
                    StringBuilder ans_sql = new StringBuilder("INSERT INTO logs (StartTime,Username,Prog_name,Remarks,IPAddr) ");
                    ans_sql.Append("VALUES(@startTime,@username,@prog_name,@remarks,@IPAddr)");
                    
                    OleDbCommand oleDbCmd = new OleDbCommand(ans_sql.ToString(), oleDBConn);

                    // Values are added in the column order of the VALUES list because OleDb binds
                    // them by position.
                    oleDbCmd.Parameters.AddWithValue("@startTime", DateTime.Now.ToLocalTime());
                    oleDbCmd.Parameters.AddWithValue("@username", username);
                    oleDbCmd.Parameters.AddWithValue("@prog_name", prog_name);
                    oleDbCmd.Parameters.AddWithValue("@remarks", remarks);
                    oleDbCmd.Parameters.AddWithValue("@IPAddr", IPAddr);

                    oleDbCmd.ExecuteNonQuery();
                    oleDbCmd.Dispose();
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
            }
        }

        private ArrayList getAppListFromMSSQL(String domain, String roles)
        {
            return null;
        }

        /*
         * if input string is "Administrators|Domain Admins",
         * then transfer it to  "\"Administrators\",\"Domain Admins\""
         */
        private String transferRoles(String roleStr)
        {
            // The test is > 0, so a string that starts with '|' is wrapped whole with no
            // replacement, and a single role such as Users just gains surrounding quotes.
            if (roleStr.IndexOf("|") > 0)
                roleStr = "\"" + roleStr.Replace("|", "\",\"") + "\"";
            else
                roleStr = "\"" + roleStr + "\"";
            return roleStr;
        }

        /// <summary>
        /// Returns the program's permissions as "Domain\Role" entries joined by ';', e.g. rows
        /// (Users, CORP) and (Sales, CORP) give "CORP\Users;CORP\Sales". With no rows, or after a
        /// logged error, it returns what was built so far, possibly "".
        /// </summary>
        public String getPermissions(String prog_id)
        {
            String connectionString = VAP_Utilities.getConnectionString(this.root_path);
            String sql = "";
            StringBuilder permissions = new StringBuilder();

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                try
                {
                    oleDBConn.Open();

                    sql= "Select [Role],[Domain] FROM Permissions WHERE Prog_id=@Prog_id";
                    OleDbCommand cmd = new OleDbCommand(sql, oleDBConn);
                    // prog_id goes in as text, and a null id is sent as an empty string.
                    cmd.Parameters.AddWithValue("@Prog_id", prog_id ?? "");
                    OleDbDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // GetString throws on a null Role or Domain; the catch logs it and the
                        // entries appended before that are kept.
                        if (permissions.Length <= 0)
                            permissions.Append(dr.GetString(1)).Append('\\').Append(dr.GetString(0));
                        else
                            permissions.Append(";").Append(dr.GetString(1)).Append('\\').Append(dr.GetString(0));
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
            }
            return permissions.ToString();
        }

        /// <summary>
        /// Applies the difference between two ';'-separated permission strings for one program.
        /// Entries only in permissions_new are inserted and entries only in permissions_old are
        /// deleted, e.g. old "CORP\A;CORP\B" and new "CORP\B;CORP\C" insert CORP\C and delete
        /// CORP\A. Returns a success text or the message of the exception that stopped the run.
        /// </summary>
        public String savePermissions(String prog_id, String permissions_new, String permissions_old)
        {
            String connectionString = VAP_Utilities.getConnectionString(this.root_path);
            String sql = "";
            String domain_roles;
            String[] roles;
            String msg = "The application permissions have been saved.";

            // Split before the try, so a null permissions_new throws to the caller instead of
            // being reported in the returned message.
            roles = permissions_new.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                try
                {
                    oleDBConn.Open();

                    foreach(String role in roles)
                    {
                        // Matching is exact string equality, so "corp\a" and "CORP\A" count as
                        // different entries.
                        if (Array.IndexOf(permissions_old.Split(';'), role) < 0)
                        {
                            String domain;
                            String roleName;
                            // "CORP\A" splits at the first backslash into domain CORP and role A.
                            // An entry with no backslash, or one starting with it, is stored under
                            // the domain of the account running the process.
                            if (role.IndexOf('\\') > 0)
                            {
                                domain = role.Substring(0, role.IndexOf('\\'));
                                roleName = role.Substring(role.IndexOf('\\') + 1);
                            }
                            else
                            {
                                domain = System.Environment.UserDomainName;
                                roleName = role;
                            }
                            
                            // Each statement commits on its own with no transaction, so if one
                            // fails, the inserts and deletes already run stay in the table.
                            sql= "INSERT INTO [Permissions] ([Prog_id],[Role],[Domain]) VALUES(@Prog_id,@Role,@Domain)";
                            OleDbCommand cmd = new OleDbCommand(sql, oleDBConn);
                            cmd.Parameters.AddWithValue("@Prog_id", prog_id);
                            cmd.Parameters.AddWithValue("@Role", roleName);
                            cmd.Parameters.AddWithValue("@Domain", domain);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    domain_roles = permissions_old;
                    roles = domain_roles.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);

                    foreach(String role in roles)
                    {
                        // The delete uses the same domain rule as the insert, so an entry saved
                        // without a domain is removed under the same process domain.
                        if (Array.IndexOf(permissions_new.Split(';'), role) < 0)
                        {
                            String domain;
                            String roleName;
                            if (role.IndexOf('\\') > 0)
                            {
                                domain = role.Substring(0, role.IndexOf('\\'));
                                roleName = role.Substring(role.IndexOf('\\') + 1);
                            }
                            else
                            {
                                domain = System.Environment.UserDomainName;
                                roleName = role;
                            }
                            sql= "DELETE FROM [Permissions] WHERE [Prog_id]=@Prog_id AND [Role]=@Role AND [Domain]=@Domain ";

                            OleDbCommand cmd = new OleDbCommand(sql, oleDBConn);
                            cmd.Parameters.AddWithValue("@Prog_id", prog_id);
                            cmd.Parameters.AddWithValue("@Role", roleName);
                            cmd.Parameters.AddWithValue("@Domain", domain);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                    msg = e.Message;
                }
            }
            return msg;
        }

        /// <summary>
        /// Loads every permission row into a SortedList keyed by the integer Prog_id, each value in
        /// the getPermissions format, e.g. rows (5, A, CORP) and (5, B, CORP) give key 5 with
        /// "CORP\A;CORP\B". A failure is logged and keeps the rows read so far.
        /// </summary>
        public SortedList getAllPermissions()
        {
            SortedList sortedList = new SortedList();
            String connectionString = VAP_Utilities.getConnectionString(this.root_path);
            int prog_id;

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                try
                {
                    oleDBConn.Open();

                    OleDbCommand cmd = new OleDbCommand("SELECT [Prog_id],[Role],[Domain] FROM [Permissions] WHERE 1=1", oleDBConn);
                    OleDbDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        prog_id = dr.GetInt32(0);

                        // Appends to an existing key's value in place; SetByIndex leaves the key
                        // at its sorted position.
                        if ( sortedList.ContainsKey(prog_id) )
                            sortedList.SetByIndex(sortedList.IndexOfKey(prog_id), sortedList[prog_id] + ";"
                                + dr.GetString(2) + "\\" + dr.GetString(1) );
                        else
                            sortedList.Add(prog_id, dr.GetString(2) + "\\" + dr.GetString(1));
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
            }
            return sortedList;
        }

        /// <summary>
        /// Returns the preferences name/data pairs plus "product_code" and "licenseTo". Opening the
        /// connection sits outside the try, so a connection failure reaches the caller, while a
        /// failed query or a duplicate name is swallowed and keeps the pairs read so far.
        /// </summary>
        static public SortedList readAdminSettings(String connStr)
        {
            SortedList sortedList = new SortedList();

            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                conn.Open();
                try
                {
                    OleDbCommand cmd = new OleDbCommand("SELECT name,data FROM preferences WHERE 1=1", conn);
                    OleDbDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        sortedList.Add(dr.GetString(0), dr.GetString(1));
                    }
                }
                catch (Exception) { }

                // The value from LicenseUtil.GetComputerSerialNumber is given as both
                // TripleDESImpl arguments, and that cipher decrypts the two app settings below.
                String key = LicenseUtil.GetComputerSerialNumber();
                TripleDESImpl des = new TripleDESImpl(key, key);
                String product_code = "1234567890";
                String licenseTo = "Unknown company";

                // An empty or missing setting keeps the literal default. A Decrypt failure here is
                // outside the try and reaches the caller.
                if ( !String.IsNullOrEmpty(ConfigurationManager.AppSettings["product_code"]) )
                        product_code = des.Decrypt(ConfigurationManager.AppSettings["product_code"]);

                if ( !String.IsNullOrEmpty(ConfigurationManager.AppSettings["license_line1"]) )
                        licenseTo = des.Decrypt(ConfigurationManager.AppSettings["license_line1"]);

                // SortedList.Add throws on a duplicate key, so the preferences table must not
                // already hold rows named product_code or licenseTo.
                sortedList.Add("product_code",  product_code);
                sortedList.Add("licenseTo", licenseTo);
            }
            return sortedList;
        }//end of readAdminSettings

        /// <summary>
        /// Returns the preferences value named dataDateStr. On first use it creates it as
        /// "start|end|0", with the file time of now and of 30 days later.
        /// </summary>
        static public String saveDataDate(String connStrToAccess)
        {
            String dataStr = "||";
            using (OleDbConnection conn = new OleDbConnection(connStrToAccess))
            {
                conn.Open();
                try
                {
                    OleDbCommand cmd = null;
                    cmd = new OleDbCommand("Select data From preferences Where name='dataDateStr' ", conn);
                    // ExecuteScalar gives null when no row exists, which the next test treats like
                    // an empty value. If anything throws before this assignment, the "||" default
                    // is returned.
                    dataStr = (String)cmd.ExecuteScalar();

                    if (String.IsNullOrEmpty(dataStr))
                    {
                        long time1 = DateTime.Now.ToFileTime();
                        // The two values differ by about 30 × 864,000,000,000 = 25,920,000,000,000
                        // file-time units of 100 ns.
                        long time2 = DateTime.Now.AddDays(30).ToFileTime();
                        // The last field starts as 0; setExpiredSign later rewrites it to 1.
                        dataStr = time1.ToString() + "|" + time2.ToString() + "|0";
                        cmd = new OleDbCommand("INSERT INTO preferences (name,data) VALUES('dataDateStr',@value)", conn);
                        cmd.Parameters.AddWithValue("@value", dataStr);
                        cmd.ExecuteNonQuery();
                    }

                }
                catch (Exception) { }
            }
            return dataStr;
        }

        /// <summary>
        /// Sets the last '|'-separated field of dataDateStr to 1, e.g. "111|222|0" becomes
        /// "111|222|1". A value without any '|' becomes "1", a missing or empty value is left
        /// alone, and errors after the open are swallowed.
        /// </summary>
        static public void setExpiredSign(String connStrToAccess)
        {
            String dataStr = "||";
            using (OleDbConnection conn = new OleDbConnection(connStrToAccess))
            {
                conn.Open();
                try
                {
                    OleDbCommand cmd = null;
                    cmd = new OleDbCommand("Select data From preferences Where name='dataDateStr' ", conn);
                    dataStr = (String)cmd.ExecuteScalar();
                    if (!String.IsNullOrEmpty(dataStr))
                    {
                        dataStr = dataStr.Substring(0, dataStr.LastIndexOf('|') + 1);
                        dataStr = dataStr + "1";
                        cmd = new OleDbCommand("UPDATE preferences SET data=@value WHERE name='dataDateStr' ", conn);
                        cmd.Parameters.AddWithValue("@value", dataStr);
                        cmd.ExecuteNonQuery();
                    }

                }
                catch (Exception) { }
            }
        }//end of setExpiredSign

        /// <summary>
        /// Runs a script file as batches separated by lines that read GO, each with the given
        /// CommandTimeout. It returns a success or error text instead of throwing.
        /// </summary>
        public static String runSqlScriptFile(String pathToScriptFile, String connStr, int timeout)
        {
            String ans = "";
            OleDbConnection oleDBConn = null;
            try
            {
                using (StreamReader sr = new StreamReader(pathToScriptFile))
                {
                    oleDBConn = new OleDbConnection(connStr);
                    oleDBConn.Open();
                    while (!sr.EndOfStream)
                    {
                        StringBuilder sqlCmd = new StringBuilder();
                        OleDbCommand dbCmd = oleDBConn.CreateCommand();
                        while (!sr.EndOfStream)
                        {
                            String line = sr.ReadLine();
                            // Case and surrounding spaces are ignored, so " go " ends a batch but
                            // "GO;" is kept as SQL. The GO line itself is never sent.
                            if (line != null && line.ToUpper().Trim().Equals("GO"))
                            {
                                break; // Reached end of statement
                            }
                            sqlCmd.AppendLine(line);
                        }

                        dbCmd.CommandText = sqlCmd.ToString();
                        dbCmd.CommandTimeout = timeout;
                        // Batches run in file order with no transaction, so those before a failing
                        // batch stay applied.
                        dbCmd.ExecuteNonQuery();
                    }
                }
                ans = "The vaportal database has been created and initalized successfully.";
            }
            catch (Exception dbe)
            {
                ans = "An error occured: " + dbe.Message;
            }
            finally
            {
                // Close the connection
                if (oleDBConn != null)
                {
                    try
                    {
                        oleDBConn.Close();
                        oleDBConn.Dispose();
                    }
                    catch (Exception ce)
                    {
                        // A close failure is appended to whatever message was already set.
                        ans += string.Format("Could not close the connection.  Error was {0}", ce.ToString());
                    }
                }
            }
            return ans;
        }//end of runSqlScriptFile

    }
}
