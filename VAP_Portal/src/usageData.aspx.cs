/*
 * Opens a reader over every row of the logs table and leaves the connection, command and reader in
 * public fields so they remain open after Page_Load; a failure writes the exception message
 * straight into the response and leaves dbReader null.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;
using System.Data.OleDb;
using System.DirectoryServices;
using Cassia;

namespace VAP_Portal
{
    public partial class usageData : System.Web.UI.Page
    {
        #region Init_Session_Variables
      
		public OleDbDataReader dbReader;
        public OleDbConnection conn;
        public OleDbCommand cmd;	

		#endregion Init_Session_Variables

       protected void Page_Load(object sender, System.EventArgs e)
        {

            string connStr = VAP_Utilities.getConnectionString(Request.PhysicalApplicationPath);

			
            try
            {
                
                conn = new OleDbConnection(connStr);				
                conn.Open();
				
				// WHERE 1=1 matches every row.
				cmd = new OleDbCommand("SELECT StartTime,Username,Prog_name,Remarks,IPAddr FROM logs WHERE 1=1 ", conn);
				
		        dbReader = cmd.ExecuteReader();

            }
            catch (Exception ex)
            {
                Response.Write(ex.Message);
            }
      
        }
    }
}
