/*
 * Backs the administration settings page: a request without a posted user name loads the stored
 * impersonation account, allowed domain list and data date, and a post either saves license
 * details into web.config or saves the admin settings into the preferences table, then echoes the
 * posted values back. The impersonation password is kept Triple DES encrypted after the user name
 * as user|cipher. A SortedList of settings is shared across requests through the ASP.NET Cache
 * under adminSettings, and each path updates it after writing so later reads skip the database.
 * The trial warning is computed last from whatever productCode and dataDateStr ended up set.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Configuration;
using System.Web.Configuration;
using System.Data.OleDb;
using Common.Logging;

namespace VAP_Portal
{
    public partial class settings : System.Web.UI.Page
    {
        #region Variables

        /* Client variables*/
        public string domainAllowedList = "";

        public string strMesg = "";

        public string userName = "";

        public string password = "";
        
        public string productCode = "";

        public string licenseTo = "";

        /// <summary>
        /// Defaults to ||, the value getPostedValues treats as no date yet and replaces with a
        /// freshly saved one.
        /// </summary>
        public string dataDateStr = "||";

        public string trialWarning = "";

        private string connStr; 

        /// <summary>
        /// Cipher for the impersonation password, created on each load before any read or save uses
        /// it.
        /// </summary>
        TripleDESImpl des;

        ILog log = LogManager.GetCurrentClassLogger();

        #endregion Variables
        #region Events

        protected void Page_Load(object sender, System.EventArgs e)
        {   

            des = new TripleDESImpl("YOUR_DES_KEY", "YOUR_DES_IV");

            connStr = VAP_Utilities.getConnectionString(Request.PhysicalApplicationPath);

            // A request without a user name only reads settings, so even the license action needs
            // txtUsername posted to reach its save.
            if (string.IsNullOrEmpty(Request.Form["txtUsername"]))
                readAdminSettings();
            else
            {
              
                if(!string.IsNullOrEmpty(Request.Form["actionVerb"]) && Request.Form["actionVerb"].Equals("save license"))
                {

                    // Both save paths end with getPostedValues, so the form shows what was posted
                    // rather than what is now stored.
                    saveLicenseInfo();

                    getPostedValues();

                }
                else
                {
                    saveAdminSettings();

                    getPostedValues();
                }
            }           

            // On a read-only request productCode is still empty here, since readAdminSettings does
            // not set it.
            trialWarning = LicenseUtil.getTrialWarning(productCode, dataDateStr);
                        
        }

        #endregion Events

        #region Methods

        /// <summary>
        /// Fills the page fields from stored settings. The impersonation value is split at its last
        /// |, so for a|b|C userName becomes a|b and C is decrypted; an empty part after the last |
        /// leaves password empty without decrypting.
        /// </summary>
        void readAdminSettings()
        {
            SortedList adminSettings = DBUtils.readAdminSettings(connStr);

            if (adminSettings["impersonation"] != null && !string.IsNullOrEmpty((string)adminSettings["impersonation"]))
            {
                userName = (string)adminSettings["impersonation"];
                password = userName.Substring(userName.LastIndexOf('|') + 1);
                if (!string.IsNullOrEmpty(password))
                    password = des.Decrypt(password);

                userName = userName.Substring(0, userName.LastIndexOf('|'));
            }

            if (adminSettings["domainAllowedList"] != null)
            {
                // The list is stored with | separators and shown with commas; saveAdminSettings
                // converts the other way.
                if (!string.IsNullOrEmpty((string)adminSettings["domainAllowedList"]))
                    domainAllowedList = ((string)adminSettings["domainAllowedList"]).Replace('|', ',');
            }

            if (adminSettings["dataDateStr"] != null)
            {
                if (!string.IsNullOrEmpty((string)adminSettings["dataDateStr"]))
                    dataDateStr = (string)adminSettings["dataDateStr"];
            }

            // Caches the whole list so saveAdminSettings and getPostedValues can reuse it instead
            // of rereading the database.
            Cache["adminSettings"] = adminSettings;
          
        }

        /// <summary>
        /// Writes the posted impersonation account and, when given, the domain list, using UPDATE
        /// only when the stored value differs and INSERT when the key is absent, then refreshes the
        /// cache. On an error the message is shown and logged, and the cache still receives
        /// whatever changes were made before the failure.
        /// </summary>
        void saveAdminSettings()
        {

            SortedList adminSettings = (SortedList)Cache.Get("adminSettings") ?? DBUtils.readAdminSettings(connStr);
           
            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                conn.Open();

                try
                {
                    OleDbCommand cmd = null;
                    string encPswdData = des.Encrypt(Request.Form["txtPassword"]);
                    // Builds the same user|ciphertext layout that readAdminSettings splits at the
                    // last |.
                    string data = Request.Form["txtUsername"] + "|" + encPswdData;

                    if (adminSettings.ContainsKey("impersonation"))
                    {
                        if (((string)adminSettings["impersonation"]) != data)
                            cmd = new OleDbCommand("Update preferences SET data=@value WHERE name='impersonation'", conn);
                    }
                    else
                        cmd = new OleDbCommand("INSERT INTO preferences(name,data) VALUES('impersonation',@value)", conn);

                    if (cmd != null)
                    {
                        cmd.Parameters.AddWithValue("@value", data);
                        cmd.ExecuteNonQuery();
                        // The cached copy changes only after the database write succeeded.
                        adminSettings["impersonation"] = data;
                    }

                    // An empty domain list leaves the stored list unchanged rather than clearing
                    // it.
                    if (!string.IsNullOrEmpty(Request.Form["txtDomainList"]))
                    {
                        data = Request.Form["txtDomainList"].Replace(',', '|');

                        if (adminSettings.ContainsKey("domainAllowedList"))
                        {
                            if (((string)adminSettings["domainAllowedList"]) != data)
                            {
                                cmd = new OleDbCommand("Update preferences SET data=@value WHERE name='domainAllowedList'", conn);
                                cmd.Parameters.AddWithValue("@value", data);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            cmd = new OleDbCommand("INSERT INTO preferences (name,data) VALUES('domainAllowedList',@value)", conn);
                            cmd.Parameters.AddWithValue("@value", data);
                            cmd.ExecuteNonQuery();
                        }

                        // The field keeps the comma form for display while the database and cache
                        // hold the | form.
                        domainAllowedList = Request.Form["txtDomainList"];
                        adminSettings["domainAllowedList"] = data;
                                                                 
                    }
                                    
                    strMesg = "Your administration configuration settings have been save.";
                }
                catch (Exception exp)
                {
                    strMesg = exp.Message;
                    log.Error(exp.Message);
                }

                Cache["adminSettings"] = adminSettings;

            }

          
        }
               
        /// <summary>
        /// Writes the encrypted product code, licensee and expiry into appSettings of the site's
        /// web.config, using a Triple DES key and IV both taken from this machine's serial number,
        /// then saves the file. A valid code gets a fixed far-future expiry; otherwise a trial
        /// expiry is kept or started. Any failure, including a missing appSettings key, ends with
        /// the exception message in strMesg.
        /// </summary>
        void saveLicenseInfo()
        {
            try
            {
                System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");            
                string serialNumber = LicenseUtil.GetComputerSerialNumber();
                // This local des hides the page field, so license values use the serial-number
                // key, not the one used for the password.
                TripleDESImpl des = new TripleDESImpl(serialNumber, serialNumber);
                               
                AppSettingsSection appSection = (AppSettingsSection)config.GetSection("appSettings");
                appSection.Settings["product_code"].Value = des.Encrypt(Request.Form["txtProductCode"]);
                appSection.Settings["license_line1"].Value = des.Encrypt(Request.Form["txtLicenseTo"]);
                                                              
                string dateStr;

                if (LicenseUtil.ValidateLicense(Request.Form["txtProductCode"]))
                {
                    DateTime maxDate = new DateTime(2050, 12, 31);
                    // Dates are stored as Windows file time ticks in decimal text, the same form
                    // parsed back with FromFileTime below.
                    dateStr = maxDate.ToFileTime().ToString();
                    strMesg = "License info have been saved.";
                }
                else
                {
                    // Reads the previously stored trial expiry through ConfigurationManager, which
                    // does not see the unsaved edits made to config above.
                    string lic2 = System.Configuration.ConfigurationManager.AppSettings["license_line2"];
                    if (string.IsNullOrEmpty(lic2))
                    {
                        // With no stored expiry the trial starts now and ends 30 days from now.
                        DateTime _installDate = System.DateTime.Now.AddDays(30);
                        dateStr = _installDate.ToFileTime().ToString();
                    }
                    else
                    {
                        dateStr = des.Decrypt(lic2);
                        
                        // A decrypted value that is not a valid file time sets the expiry to the
                        // current time; a failure in Decrypt itself happens before this try and
                        // ends the whole save in the outer catch.
                        try
                        {
                            DateTime _installDate = DateTime.FromFileTime(Int64.Parse(dateStr));
                        }
                        catch (Exception)
                        {
                            DateTime _installDate = System.DateTime.Now;
                            dateStr = _installDate.ToFileTime().ToString();
                        }
                    }

                    strMesg = "Invalid product code, 30 days trial version applied.";
                }
                                               
                appSection.Settings["license_line2"].Value = des.Encrypt(dateStr);
                // license_line3 gets the current time in the same file time form.
                appSection.Settings["license_line3"].Value = des.Encrypt(DateTime.Now.ToFileTime().ToString());

                // Saving web.config makes ASP.NET restart the application, which also empties the
                // Cache.
                config.Save();

                              
             }
            catch (Exception exp)
            {
                strMesg = exp.Message;
             }
        }

        /// <summary>
        /// Copies the posted values back into the page fields and stores the posted data date in
        /// the cached settings, replacing a posted || with the result of DBUtils.saveDataDate.
        /// </summary>
        void getPostedValues()
        {
            domainAllowedList =  Request.Form["txtDomainList"];
            userName = Request.Form["txtUsername"];
            password = Request.Form["txtPassword"];
            productCode = Request.Form["txtProductCode"];
            licenseTo = Request.Form["txtLicenseTo"];         
            dataDateStr = Request.Form["txtDataDateStr"];

            if (dataDateStr.Equals("||"))
            {
                dataDateStr = DBUtils.saveDataDate(connStr);                
            }
                
            

            // Falls back to a database read when the cache entry is gone, for example after the
            // application restarted.
            SortedList adminSettings = (SortedList)Cache.Get("adminSettings") ?? DBUtils.readAdminSettings(connStr);
            adminSettings["dataDateStr"] = dataDateStr;
            Cache["adminSettings"] = adminSettings;
        }

        #endregion Methods        
    }
}
