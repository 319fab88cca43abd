/*
 * Copies the RemoteApp entries listed under a Terminal Server registry key into an Access
 * database, then reads them back as a list of AppData objects. getTSWebApps calls transfer when
 * its cached list is empty. transfer works out a host name, inserts or updates that host's row in
 * hosts, then calls saveAppToDB once per subkey of Applications to insert or update rows in
 * programs. transfer opens the shared conn field, saveAppToDB uses it, and transfer closes and
 * clears it at the end, so saveAppToDB only works while transfer runs. getConfigValue pulls single
 * values out of the RDP settings text read from the registry.
 */
using System;
using System.Drawing.Imaging;
using System.Collections;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Net;
using Common.Logging;

namespace VAP_Portal {
    public class ReadTSAppToDB {
        private OleDbConnection conn;
        /// <summary>
        /// The default "localhost" is not used as is: transfer swaps it for the "full address"
        /// value from the registry settings.
        /// </summary>
        private string TS_Host = "localhost";
        /// <summary>
        /// Read from HKEY_LOCAL_MACHINE; the three-argument constructor replaces it only when given
        /// a non-empty path.
        /// </summary>
        private String regLocation =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TsAppAllowList";
        private string rootPhysicalPath = "";
        /// <summary>
        /// Both constructors overwrite this with the string built from the physical path.
        /// </summary>
        string connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=.\\App_Data\\vaportal.mdb;Jet OLEDB:Database Password=<password>;";
        /// <summary>
        /// Cache filled by getTSWebApps; while it is empty, each call re-runs the registry
        /// transfer.
        /// </summary>
        ArrayList myAppList = new ArrayList();
        ILog log = LogManager.GetCurrentClassLogger();
        public ReadTSAppToDB(string host, string physicalPath) {
            this.TS_Host = host;
            this.rootPhysicalPath = physicalPath;
            connStr = VAP_Utilities.getConnectionString(rootPhysicalPath);
            if (log.IsDebugEnabled) {
                // Logs only the text before "Jet OLEDB:", so the settings from that point on stay
                // out of the log.
                log.Debug( "Connection String: "+connStr.Substring(0,connStr.IndexOf("Jet OLEDB:")));
            }
        }

        /// <summary>
        /// Same as the two-argument constructor but with a chosen registry path, and it writes no
        /// debug log.
        /// </summary>
        public ReadTSAppToDB(string host, string physicalPath, string regLocation) {
            if (!String.IsNullOrEmpty(regLocation)) {
                this.regLocation = regLocation;
            }
            this.TS_Host = host;
            this.rootPhysicalPath = physicalPath;
            connStr = VAP_Utilities.getConnectionString(rootPhysicalPath);
        }

        public void transfer() {
            RegistryKey hkml = Registry.LocalMachine;
            hkml = hkml.OpenSubKey(regLocation, false);
            if (hkml != null) {
                if (log.IsDebugEnabled) {
                    log.Debug("This registry entry is opened: " + hkml.ToString());
                }

                // Reuses conn if it is already open; it is set back to null at the end of
                // transfer.
                if (conn == null) {
                    conn = new OleDbConnection(connStr);
                    conn.Open();
                }
                if (log.IsDebugEnabled) {
                    log.Debug("Open connection to  " + conn.DataSource);
                }
                string myHostSetting = (string)hkml.GetValue("DeploymentRDPSettings");
                if(!String.IsNullOrEmpty(TS_Host)) {
                    // "localhost" is compared without regard to case, "::1" exactly.
                    if (TS_Host.ToLower().Equals("localhost") || TS_Host.Equals("::1")) {
                        TS_Host = getConfigValue("full address",myHostSetting);
                    }
                }
                // Also reached when the settings hold no "full address" line, since getConfigValue
                // then returns "".
                if (String.IsNullOrEmpty(TS_Host)) {
                    // With no host known, this takes the first IPv4 local address that is not a
                    // loopback one, and resolves it to a DNS name.
                    TS_Host= Array.Find(Dns.GetHostAddresses(""), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).ToString();
                    TS_Host= Dns.GetHostEntry(TS_Host).HostName;
                } else if (VAP_Utilities.IsIPAddress(TS_Host)) {
                    TS_Host= Dns.GetHostEntry(TS_Host).HostName;
                }
                OleDbCommand myCommand = new OleDbCommand("SELECT Host_id FROM hosts WHERE Host_name=@host", conn);
                myCommand.Parameters.AddWithValue("@host", TS_Host);
                object myHost_id = myCommand.ExecuteScalar();
                if (myHost_id == null) {
                    myCommand = new OleDbCommand("INSERT INTO hosts (Host_name,Port,Gateway,DeploymentRDPSettings,DeploymentRDPSettings2) VALUES(@host,@port,@gateway,@settings,@settings2)", conn);
                } 
                else {
                    myCommand = new OleDbCommand("UPDATE hosts SET Host_name=@host,Port=@port,Gateway=@gateway,DeploymentRDPSettings=@settings,DeploymentRDPSettings2=@settings2 WHERE Host_id=@id", conn);
                }
                // OleDb binds parameters by position, not name, so they are added in the order the
                // placeholders appear; for the UPDATE, @id comes last to match the WHERE clause.
                myCommand.Parameters.AddWithValue("@host", TS_Host);
                myCommand.Parameters.AddWithValue("@port", getConfigValue("server port", myHostSetting));
                myCommand.Parameters.AddWithValue("@gateway", getConfigValue("gatewayhostname", myHostSetting));
                // The settings text is split over two columns of up to 254 characters. For 300
                // characters, @settings gets characters 0–253 and @settings2 the other 46; for
                // 600, @settings2 gets characters 254–507 and the rest is not stored.
                if (!String.IsNullOrEmpty(myHostSetting)) {
                    if (myHostSetting.Length < 255) {
                        myCommand.Parameters.AddWithValue("@settings", myHostSetting);
                        myCommand.Parameters.AddWithValue("@settings2", "");
                    }
                    else {
                        myCommand.Parameters.AddWithValue("@settings", myHostSetting.Substring(0, 254));
                        if (myHostSetting.Length > 508) {
                            myCommand.Parameters.AddWithValue("@settings2", myHostSetting.Substring(254, 254));
                        }
                        else {
                            myCommand.Parameters.AddWithValue("@settings2", myHostSetting.Substring(254));
                        }
                    }
                }
                else {
                    myCommand.Parameters.AddWithValue("@settings", "");
                    myCommand.Parameters.AddWithValue("@settings2", "");
                }
                // Only the UPDATE has a WHERE placeholder, so @id is added just in that case.
                if (myHost_id != null) {
                    myCommand.Parameters.AddWithValue("@id", myHost_id);
                }
                myCommand.ExecuteNonQuery();
                // After an INSERT the new Host_id is read back by name, so the programs rows below
                // can point to it.
                if (myHost_id == null) {
                    myCommand = new OleDbCommand("SELECT Host_id FROM hosts where Host_name=@host", conn);
                    myCommand.Parameters.AddWithValue("@host", TS_Host);
                    myHost_id = myCommand.ExecuteScalar();
                    if (log.IsDebugEnabled) {
                        log.Debug("Add a new host named " + TS_Host + ", host id is " + myHost_id.ToString());
                    }
                }
                myCommand.Dispose();

                // Each subkey name under Applications is used as Prog_name in the programs table.
                RegistryKey hkApps = hkml.OpenSubKey("Applications", false);
                string[] hkAppSubKeys = hkApps.GetSubKeyNames();
                foreach (string myApp in hkAppSubKeys) {
                    if (log.IsDebugEnabled) {
                        log.Debug("Read application settings: " + myApp);
                    }
                    // If no host id could be found, the string "1" is passed instead.
                    saveAppToDB(myApp,myHost_id==null?"1":myHost_id.ToString());
                }
                hkApps.Close();
                hkml.Close();

                if (conn != null) {
                    conn.Close();
                    conn = null;
                }
            }
        }

        /// <summary>
        /// Inserts a program row for an app not yet in programs; for an existing row only
        /// ShowInTSWA is updated, leaving its other columns and Host_id as they were. Matching is
        /// by Prog_name alone, not by host.
        /// </summary>
        private void saveAppToDB(string myApp,string host_id) {
            RegistryKey myApp_hkml = null;
            OleDbCommand myCommand = null;
            try {
                myApp_hkml = Registry.LocalMachine.OpenSubKey(regLocation + @"\Applications\" + myApp);
                myCommand = new OleDbCommand("Select Prog_id FROM programs WHERE Prog_name=@Prog_name", conn);
                myCommand.Parameters.AddWithValue("@Prog_name", myApp);
                object myProg_id = myCommand.ExecuteScalar();
                if (myProg_id != null) {
                    myCommand = new OleDbCommand("UPDATE programs SET ShowInTSWA=@ShowInTSWA WHERE Prog_id=@Prog_id", conn);
                    // Convert.ToInt16 turns a missing (null) value into 0.
                    myCommand.Parameters.AddWithValue("@ShowInTSWA", Convert.ToInt16(myApp_hkml.GetValue("ShowInTSWA")));
                    myCommand.Parameters.AddWithValue("@Prog_id", myProg_id);
                    if (log.IsDebugEnabled) {
                        log.Debug(myApp + " aready exists, path: " + myApp_hkml.GetValue("Path") + ",prog_id:" + myProg_id);
                    }
                }
                else {
                    myCommand = new OleDbCommand("INSERT INTO programs (Prog_name,Name,Path,ShortPath,IconPath,ShowInTSWA, Host_id) Values(@Prog_name,@Name,@Path,@ShortPath,@IconPath,@ShowInTSWA, @Host) ", conn);
                    myCommand.Parameters.AddWithValue("@Prog_name", myApp);
                    myCommand.Parameters.AddWithValue("@Name", myApp_hkml.GetValue("Name"));
                    myCommand.Parameters.AddWithValue("@Path", myApp_hkml.GetValue("Path"));
                    // A missing ShortPath is stored as an empty string rather than null.
                    myCommand.Parameters.AddWithValue("@ShortPath", myApp_hkml.GetValue("ShortPath")==null?string.Empty:(string)myApp_hkml.GetValue("ShortPath")  );
                    myCommand.Parameters.AddWithValue("@IconPath", myApp_hkml.GetValue("IconPath"));
                    myCommand.Parameters.AddWithValue("@ShowInTSWA", Convert.ToInt16(myApp_hkml.GetValue("ShowInTSWA")));
                    myCommand.Parameters.AddWithValue("@Host", host_id);

                    if (log.IsDebugEnabled) {
                        log.Debug("Add " + myApp + " from TSWebApp to database, path:  " + myApp_hkml.GetValue("Path") + ",prog_id:" + myProg_id);
                    }
                }
                myCommand.ExecuteNonQuery();
            }
            catch (Exception e) {
                log.Error("Exception: " + e.Message);
            }
            finally {
                if (myCommand != null) {
                    myCommand.Dispose();
                }
                if (myApp_hkml != null) {
                    myApp_hkml.Close();
                }
            }
            
        }

        /// <summary>
        /// Returns the text after the last colon of the first line that starts with key, or "" if
        /// settings is empty or no line matches. With the line "full address:s:host1" and key "full
        /// address" it returns "host1"; with "server port:i:3389" it returns "3389".
        /// </summary>
        private string getConfigValue(string key, string settings) {
            string ret = "";
            if (!String.IsNullOrEmpty(settings)) {
                // Splitting on both '\r' and '\n' leaves empty entries between CRLF pairs; the
                // IsNullOrEmpty check skips them.
                string[] mySettings = settings.Split('\r', '\n');
                foreach (string setting in mySettings) {
                    if (!String.IsNullOrEmpty(setting) && setting.StartsWith(key)) {
                        ret = setting.Substring(setting.LastIndexOf(':') + 1);
                        break;
                    }
                }
            }
            return ret;
        }

        public ArrayList getTSWebApps() {
            // The registry is read into the database only while the list is empty. Every call then
            // reads all database rows into the list afresh.
            if(myAppList==null || myAppList.Count==0) {
                transfer();
            }
            myAppList.Clear();
            AppData appData;
            // Uses its own connection because transfer has already closed and cleared conn.
            using (OleDbConnection conn2 = new OleDbConnection(connStr)) {
                conn2.Open();
                System.Text.StringBuilder sbSql = new System.Text.StringBuilder(
                        "select p.Prog_id,p.Prog_name,p.Name,p.Path,p.IconPath,p.ShortPath,p.ShowInTSWA,p.Parent_id,p.Prog_type,h.Host_name,h.Port,h.Gateway")
                    .Append(" FROM programs p LEFT JOIN hosts h ON (p.Host_id=h.Host_id) WHERE 1=1");
                OleDbCommand myCmd = new OleDbCommand(sbSql.ToString(), conn2);
                OleDbDataReader dr = myCmd.ExecuteReader();
                while (dr.Read()) {
                    appData = new AppData();
                    // Ordinals follow the SELECT list: 0 Prog_id, 6 ShowInTSWA, 7 Parent_id, 8
                    // Prog_type.
                    appData.Prog_id = dr.GetInt32(0);
                    appData.Prog_name = dr["Prog_name"] as string;
                    appData.Name = dr["Name"] as string;
                    appData.Path = dr["Path"] as string;
                    appData.IconPath = dr["IconPath"] as string;
                    appData.ShortPath = dr["ShortPath"] as string;
                    // True only when the column is not null and above 0.
                    appData.ShowInTSWA = !dr.IsDBNull(6) && dr.GetInt16(6)>0;
                    // A null Parent_id becomes 0.
                    appData.Parent_id = dr.IsDBNull(7) ? 0 : dr.GetInt32(7);
                    // A null Prog_type leaves whatever value AppData already holds.
                    appData.Prog_type = (dr.IsDBNull(8) ? appData.Prog_type : dr.GetString(8));
                    appData.Host = dr["Host_name"] as string;
                    appData.Port = dr["Port"] as string;
                    appData.Gateway = dr["Gateway"] as string;
                    myAppList.Add(appData);
                }
            }

            return myAppList;
        }
    }
}
