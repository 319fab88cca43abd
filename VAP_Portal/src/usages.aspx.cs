/*
 * Lists the usage log: opens a connection, empties the logs table first when the form's txtToDo is
 * "Clear", and leaves a reader open over all rows for the page to render. The reader and
 * connection stay in fields until Page_Unload closes them, and any error message ends up in
 * strMesg.
 */
using System;
using System.Data.OleDb;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace VAP_Portal
{
	/// <summary>
	/// Summary description for usages.
	/// </summary>
    public partial class usages : System.Web.UI.Page
	{
		public string strMesg = "";
		/// <summary>
		/// Kept open past Page_Load so rows can be read while the page renders; Page_Unload
		/// releases it.
		/// </summary>
		public OleDbDataReader dbReader;
        public OleDbConnection conn;
        public OleDbCommand cmd;

		protected void Page_Load(object sender, EventArgs e)
		{				
            String connStr = VAP_Utilities.getConnectionString(Request.PhysicalApplicationPath);
			try 
			{	
				conn = new OleDbConnection(connStr);																
				conn.Open();
			    
                // "Clear" deletes every log row before the select, so the page then shows an empty
                // list.
                if(!string.IsNullOrEmpty(Request.Form["txtToDo"]) && Request.Form["txtToDo"] == "Clear")
				{
					cmd = new OleDbCommand("DELETE FROM logs WHERE 1=1 ", conn);
					cmd.ExecuteNonQuery();				
				}

				cmd = new OleDbCommand("SELECT StartTime,Username,Prog_name,Remarks,IPAddr FROM logs WHERE 1=1 ", conn);
				dbReader = cmd.ExecuteReader();
			}
			catch(Exception exc)
			{
				// On any failure dbReader stays null and the message is kept for display.
				strMesg = exc.Message;
			}
		}

        /// <summary>
        /// Runs after rendering, when the reader is no longer needed; either field may be null if
        /// Page_Load failed early.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            if (dbReader != null)
            {
                dbReader.Dispose();
            }
            if (conn != null)
            {
                conn.Close();
            }
        }

		#region Web Form Designer generated code
        #endregion
    }
}
