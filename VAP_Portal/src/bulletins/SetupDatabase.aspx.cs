/*
 * Shows and changes the myBulletins connection string in the application's web.config. When dbType
 * is posted, Page_Load copies the form into the public fields and builds an OLE DB string with the
 * generator for that type. It then either saves the string to the configuration or tests it, and
 * the test also runs Bulletins.sql. Without a post, readDbSettings parses the stored string back
 * into the same fields so the form can show them. The key=value parts taken from the user and
 * server fields pass through formValue; the Oracle descriptor takes host, port and service name as
 * posted.
 */
using System;
using System.Configuration;
using System.Data.OleDb;
using System.Text;
using System.Web.Configuration;
using VAP_Portal;

namespace VAP_Portal.bulletins
{
    public partial class SetupDatabase : System.Web.UI.Page
    {
        /// <summary>
        /// The db fields hold either the posted values or values parsed from the stored string;
        /// strMesg holds the result text shown by the page.
        /// </summary>
        public string strMesg = "";
        public string dbType = "";
        public string dbServer = "";
        public string dbInstance = "";
        public string dbPort = "";
        public string dbUser = "";
        public string dbPasswd = "";
        public string dbName = "";
        protected void Page_Load(object sender, EventArgs e)
        {
            // connString stays empty for a dbType other than mssql, mysql or oracle, and the
            // length check below then skips both save and test.
            String connString = "";
            String testSQL = "";

            if (!String.IsNullOrEmpty(Request.Form["dbType"]))
            {
                dbType = Request.Form["dbType"];
                dbServer = Request.Form["dbServer"];
                dbInstance = Request.Form["dbInstance"];
                dbPort = Request.Form["dbPort"];
                dbUser = Request.Form["dbUser"];
                dbPasswd = Request.Form["dbPasswd"];
                if (Request.Form["dbType"].Equals("mssql"))
                {
                    connString = generateMSSQLStr();
                    // The test runs this query as a scalar and shows its result as the server
                    // time.
                    testSQL = "Select getdate() ";
                }
                else if (Request.Form["dbType"].Equals("mysql"))
                {
                    connString = generateMySQLStr();
                    testSQL = "Select CURRENT_TIMESTAMP() ";
                }
                else if (Request.Form["dbType"].Equals("oracle"))
                {
                    connString = generateOracleStr();
                    testSQL = "Select sysdate() from dual ";
                }

                // Every generated string is far longer than 10 characters, so in effect only an
                // unknown dbType is stopped here.
                if (connString.Length > 10)
                {
                    // An actionverb other than save or test does nothing and leaves strMesg empty.
                    if (Request.Form["actionverb"] == "save")
                    {
                        // OpenWebConfiguration("~") opens the root web.config. The myBulletins
                        // entry must already exist there, because the indexer returns null for a
                        // missing name.
                        System.Configuration.Configuration myConfig = WebConfigurationManager.OpenWebConfiguration("~");
                        ConnectionStringsSection cs = myConfig.ConnectionStrings;
                        cs.ConnectionStrings["myBulletins"].ConnectionString = connString;
                        myConfig.Save();
                        dbName = "vaportal";
                        strMesg = "Database settings for Bulletins have been saved.";
                    }
                    else if (Request.Form["actionverb"] == "test")
                    {
                        strMesg = testDBConnection(connString, testSQL);
                    }
                }
            }
            else
            {
                readDbSettings();
            }
        }

        /// <summary>
        /// Server is the host plus \instance unless the instance is MSSQLSERVER in any case. For
        /// example, db1 with SQLEXPRESS gives Server=db1\SQLEXPRESS. The test connects to master, a
        /// save uses the posted dbName, and with no dbName a fixed database and account are
        /// written. Port is added only when posted and not 1433. dbInstance must be present in the
        /// post, because ToUpper is called on it.
        /// </summary>
        private string generateMSSQLStr()
        {
            StringBuilder connStr = new StringBuilder("Provider=SQLOLEDB;Server=");
            connStr.Append(formValue("dbServer"));
            if (!Request.Form["dbInstance"].ToUpper().Equals("MSSQLSERVER"))
            {
                connStr.Append("\\").Append(formValue("dbInstance"));
            }
            if (Request.Form["actionverb"] == "test")
            {
                if (!String.IsNullOrEmpty(Request.Form["dbPort"]) && !Request.Form["dbPort"].Equals("1433"))
                {
                    connStr.Append(";Port=").Append(formValue("dbPort")).Append(";Database=master;UID=").Append(formValue("dbUser")).Append(";PWD=").Append(formValue("dbPasswd"));
                }
                else
                {
                    connStr.Append(";Database=master;UID=").Append(formValue("dbUser")).Append(";PWD=").Append(formValue("dbPasswd"));
                }
            }
            else if (!String.IsNullOrEmpty(Request.Form["dbName"]))
            {
                if (!String.IsNullOrEmpty(Request.Form["dbPort"]) && !Request.Form["dbPort"].Equals("1433"))
                {
                    connStr.Append(";Port=").Append(formValue("dbPort")).Append(";Database=").Append(formValue("dbName")).Append(";UID=").Append(formValue("dbUser")).Append(";PWD=").Append(formValue("dbPasswd"));
                }
                else
                {
                    connStr.Append(";Database=").Append(formValue("dbName")).Append(";UID=").Append(formValue("dbUser")).Append(";PWD=").Append(formValue("dbPasswd"));
                }
            }
            else
            {
                connStr.Append(";Database=vaportal;UID=vapuser;PWD=CHANGE_ME");
            }
            return connStr.ToString();
        }

        /// <summary>
        /// Same shape as the mssql string, but there is no instance part, the default port is 3306,
        /// the test uses the mysql database, and the keys are User ID and Password. Unlike mssql,
        /// the fixed-account fallback still keeps a non-default port.
        /// </summary>
        private string generateMySQLStr()
        {
            StringBuilder connStr = new StringBuilder("Provider=SQLOLEDB;Server=");
            connStr.Append(formValue("dbServer"));
            if (Request.Form["actionverb"] == "test")
            {
                if (!String.IsNullOrEmpty(Request.Form["dbPort"]) && !Request.Form["dbPort"].Equals("3306"))
                {
                    connStr.Append(";Port=").Append(formValue("dbPort")).Append(";Database=mysql;User ID=").Append(formValue("dbUser")).Append(";Password=").Append(formValue("dbPasswd"));
                }
                else
                {
                    connStr.Append(";Database=mysql;User ID=").Append(formValue("dbUser")).Append(";Password=").Append(formValue("dbPasswd"));
                }
            }
            else if (!String.IsNullOrEmpty(Request.Form["dbName"]))
            {
                if (!String.IsNullOrEmpty(Request.Form["dbPort"]) && !Request.Form["dbPort"].Equals("3306"))
                {
                    connStr.Append(";Port=").Append(formValue("dbPort")).Append(";Database=").Append(formValue("dbName")).Append(";User ID=").Append(formValue("dbUser")).Append(";Password=").Append(formValue("dbPasswd"));
                }
                else
                {
                    connStr.Append(";Database=").Append(formValue("dbName")).Append(";User ID=").Append(formValue("dbUser")).Append(";Password=").Append(formValue("dbPasswd"));
                }
            }
            else if (!String.IsNullOrEmpty(Request.Form["dbPort"]) && !Request.Form["dbPort"].Equals("3306"))
            {
                connStr.Append(";Port=").Append(formValue("dbPort")).Append(";Database=vaportal;User ID=vapuser;Password=CHANGE_ME");
            }
            else
            {
                connStr.Append(";Database=vaportal;User ID=vapuser;Password=CHANGE_ME");
            }
            return connStr.ToString();
        }

        /// <summary>
        /// The spacing of this descriptor, such as "HOST= ", "(PORT = " and "SERVICE_NAME = ", must
        /// match the fixed offsets readDbSettings uses to parse it back. A save keeps the posted
        /// user unless it is empty or exactly "system", which gets the fixed account instead.
        /// </summary>
        private string generateOracleStr()
        {
            StringBuilder connStr = new StringBuilder("Provider=SQLOLEDB;Data Source = ");
            connStr.Append("(DESCRIPTION=(ADDRESS_LIST=(ADDRESS = (PROTOCOL = TCP)(HOST= ").Append(Request.Form["dbServer"]).Append(")(PORT = ").Append(Request.Form["dbPort"]).Append(")))");
            connStr.Append("(CONNECT_DATA =(SERVICE_NAME = ").Append(Request.Form["dbInstance"]).Append(")));");

            if (Request.Form["actionverb"] == "test")
            {
                connStr.Append("User ID=").Append(formValue("dbUser")).Append(";Password=").Append(formValue("dbPasswd")).Append(";");
            }
            else if (!String.IsNullOrEmpty(Request.Form["dbUser"]) && !Request.Form["dbUser"].Equals("system"))
            {
                connStr.Append("User ID=").Append(formValue("dbUser")).Append(";Password=").Append(formValue("dbPasswd")).Append(";");
            }
            else
            {
                connStr.Append("User ID=vapuser;Password=CHANGE_ME;");
            }
            return connStr.ToString();
        }

        // A posted value as a connection string must hold it: in quotes where it has a separator or a quote.
        private string formValue(string name)
        {
            string value = Request.Form[name];
            // A null value is returned as is, and StringBuilder.Append adds nothing for a null
            // string.
            if (value == null || value.IndexOfAny(new char[] { ';', '"', '\'' }) < 0)
                return value;
            // Inner double quotes are doubled, so ab"c becomes "ab""c" and a;b becomes "a;b".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Opens the connection, runs the scalar query, then passes the same connection string to
        /// DBUtils.runSqlScriptFile with Bulletins.sql. For the test action that string names
        /// master or mysql as the database.
        /// </summary>
        private string testDBConnection(String connStr, string strSql)
        {
            String strResults = "";
            OleDbConnection dbCon = null;
            try
            {
                dbCon = new OleDbConnection(connStr);
                dbCon.Open();

                OleDbCommand cmd = new OleDbCommand(strSql, dbCon);
                Object results = cmd.ExecuteScalar();
                cmd.Dispose();
                strResults = "The connection is successful. The test time is " + results.ToString() + ".<br>";
                strResults += DBUtils.runSqlScriptFile(Server.MapPath("Bulletins.sql"), connStr, 800);
            }
            catch (Exception ex)
            {
                // Any failure, whether opening, querying or running the script, is returned as the
                // exception's message instead of the success text.
                strResults = ex.Message;
            }
            finally
            {
                // The connection is closed whether or not Open or the script succeeded.
                if (dbCon != null)
                {
                    dbCon.Close();
                }
            }
            return strResults;
        }

        /// <summary>
        /// The type is chosen by key names. UID means mssql. User ID without PROTOCOL means mysql,
        /// and the PROTOCOL test is needed because the Oracle string also holds User ID. PROTOCOL
        /// in any case means oracle. A string matching none of these leaves dbType empty and no
        /// field is filled.
        /// </summary>
        private void readDbSettings()
        {
            String strTemp;
            int pos;
            String strConn = System.Configuration.ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;
            if (strConn.Contains("UID"))
            {
                dbType = "mssql";
            }
            else if (strConn.Contains("User ID") && !strConn.Contains("PROTOCOL"))
            {
                dbType = "mysql";
            }
            else if (strConn.ToUpper().Contains("PROTOCOL"))
            {
                dbType = "oracle";
                // The offsets skip "HOST=" (5), ")(PORT =" (8), "SERVICE_NAME =" (14), "USER ID="
                // (8) and "PASSWORD=" (9), and Trim removes the spaces the generator writes.
                // Length - 1 drops the final ';', so "...User ID=u1;Password=p1;" gives u1 and p1.
                pos = strConn.ToUpper().IndexOf("HOST=") + 5;
                dbServer = strConn.Substring(pos, strConn.IndexOf(")(PORT") - pos).Trim();
                pos = strConn.ToUpper().IndexOf(")(PORT") + 8;
                dbPort = strConn.Substring(pos, strConn.IndexOf(")))(CONNECT_DATA") - pos).Trim();
                pos = strConn.IndexOf("SERVICE_NAME =") + 14;
                dbInstance = strConn.Substring(pos, strConn.IndexOf(")));") - pos).Trim();
                pos = strConn.ToUpper().IndexOf("USER ID=") + 8;
                dbUser = strConn.Substring(pos, strConn.IndexOf(";Password") - pos).Trim();
                dbName = dbUser;
                pos = strConn.ToUpper().IndexOf("PASSWORD=") + 9;
                dbPasswd = strConn.Substring(pos, strConn.Length - 1 - pos).Trim();
            }
            // The host part runs from Data Source= or Server= to the next ';' and is split at a
            // backslash: db1\SQLEXPRESS gives db1 and SQLEXPRESS. Without one, mssql gets
            // MSSQLSERVER and mysql an empty instance.
            if (dbType == "mssql" || dbType == "mysql")
            {
                if (strConn.ToUpper().Contains("DATA SOURCE="))
                {
                    pos = strConn.ToUpper().IndexOf("DATA SOURCE=") + 12;
                }
                else
                {
                    pos = strConn.ToUpper().IndexOf("SERVER=") + 7;
                }
                strTemp = strConn.Substring(pos);
                strTemp = strTemp.Substring(0, strTemp.IndexOf(";"));
                if (strTemp.IndexOf('\\') > 0)
                {
                    dbServer = strTemp.Substring(0, strTemp.IndexOf('\\'));
                    dbInstance = strTemp.Substring(strTemp.IndexOf('\\') + 1);
                }
                else
                {
                    dbServer = strTemp;
                    dbInstance = (dbType == "mssql") ? "MSSQLSERVER" : "";
                }

                // After Database= the next two fields are read by position, not by key, as user
                // and password, matching the generators' Database;UID;PWD order.
                // "Database=vaportal;UID=u1;PWD=p1" gives vaportal, u1, p1, and the password takes
                // everything to the end.
                pos = strConn.ToUpper().IndexOf("DATABASE=") + 9;
                strTemp = strConn.Substring(pos);
                dbName = strTemp.Substring(0, strTemp.IndexOf(';'));
                strTemp = strTemp.Substring(strTemp.IndexOf(';') + 1);
                dbUser = strTemp.Substring(strTemp.IndexOf('=') + 1, strTemp.IndexOf(';') - strTemp.IndexOf('=') - 1);
                strTemp = strTemp.Substring(strTemp.IndexOf(';') + 1);
                dbPasswd = strTemp.Substring(strTemp.IndexOf('=') + 1);

                // Port is read only when "PORT=" appears past index 1; otherwise dbPort keeps its
                // empty default.
                pos = strConn.ToUpper().IndexOf("PORT=");
                if (pos > 1)
                {
                    strTemp = strConn.Substring(pos + 5);
                    dbPort = strTemp.Substring(0, strTemp.IndexOf(';'));
                }
            }
        }
    }
}
