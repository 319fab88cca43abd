/*
 * Creates, loads and edits bulletin entries in the myBulletins OleDb database and exposes each
 * entry's fields as public fields for the page markup. Page_Load fills those fields from the
 * posted form, falling back to the current time and the session's FullName, then picks an action.
 * A posted topicID means edit mode: actionVerb "edit" reloads the stored entry, and anything else
 * saves the posted values through the editBulletin stored procedure. With no topicID but a
 * postedDate, it creates an entry through addBulletin and switches to edit mode; otherwise a blank
 * "New" form remains. Each action leaves a status or exception message in strMesg.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace VAP_Portal.bulletins
{
    public class BulletinEntry : System.Web.UI.Page
    {
        public String author, editor;
        public String postedDate, editedDate;
        public String subject;
        public String description;
        /// <summary>
        /// '1' or '0', passed as a char to both stored procedures.
        /// </summary>
        public char isPublished;

        public String strMesg = "";
        public String actionVerb = "New";
        public String topicID = "";
        /// <summary>
        /// "0" marks a top-level entry.
        /// </summary>
        public String parentTopicID = "0";

        protected void Page_Load(object sender, EventArgs e)
        {
            postedDate = String.IsNullOrEmpty(Request.Form["postedDate"])
                ? DateTime.Now.ToString()
                : Request.Form["postedDate"];
            // A starting value only; editBulletin and getBulletin replace it with the stored edit
            // date.
            editedDate = postedDate;

            author = String.IsNullOrEmpty(Request.Form["author"]) 
                ? (String)Session["FullName"]
                : Request.Form["author"];
            editor = String.IsNullOrEmpty(Request.Form["editor"])
                ? (String)Session["FullName"]
                : Request.Form["editor"];

            // Checkbox style: any non-empty value, not just "1", means published.
            isPublished = String.IsNullOrEmpty(Request.Form["isPublished"])
                ? '0'
                : '1';
            
            subject = String.IsNullOrEmpty(Request.Form["subject"])
                ? ""
                : Request.Form["subject"];
            description = String.IsNullOrEmpty(Request.Form["description"])
                ? ""
                : Server.HtmlEncode( Request.Form["description"]);

            if (!String.IsNullOrEmpty(Request.Form["topicID"]))
            {
                actionVerb = "Edit";
                // With a replyID, the reply is the entry being handled and the posted topicID
                // becomes its parent, e.g. topicID 7 and replyID 12 give topicID "12" and
                // parentTopicID "7".
                if ( String.IsNullOrEmpty( Request.Form["replyID"] ) )
                {
                    topicID = Request.Form["topicID"];
                    parentTopicID = Request.Form["parentTopicID"];
                }
                else
                {
                    topicID = Request.Form["replyID"];
                    parentTopicID = Request.Form["topicID"];
                }
                // actionVerb "edit" only loads the stored entry for display; any other value saves
                // the posted fields over it.
                if (!String.IsNullOrEmpty(Request.Form["actionVerb"]) && Request.Form["actionVerb"] == "edit")
                {
                    this.strMesg = getBulletin(topicID);
                }
                else
                {
                    this.strMesg = editBulletin();
                }

                // Also replaces an editor of "unknown", including one just loaded by getBulletin.
                if (String.IsNullOrEmpty(editor) || editor=="unknown")
                    editor = (String)Session["FullName"];
            }
            else if (!String.IsNullOrEmpty(Request.Form["postedDate"]))
            { // it's creating a new entry.
                this.strMesg = addNewBulletin();
                actionVerb = "Edit";
            }

        }//end of Page_Load

        /// <summary>
        /// Inserts a top-level entry (parentTopicID is always 0) through addBulletin and keeps the
        /// new id from its output parameter in topicID, so the next post edits that entry.
        /// </summary>
        private String addNewBulletin()
        {
            String msg = "";
            String connectionString =  ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                try
                {
                    oleDBConn.Open();
                    OleDbCommand cmd = oleDBConn.CreateCommand();
                    cmd.CommandText = "addBulletin";
                    cmd.CommandType = CommandType.StoredProcedure;

                    // OleDb binds stored procedure parameters by position, so this order must
                    // match the procedure's parameter list; the same holds in editBulletin.
                    cmd.Parameters.AddWithValue("@parentTopicID", 0);
                    cmd.Parameters.AddWithValue("@author", author);
                    cmd.Parameters.AddWithValue("@subject", subject);
                    cmd.Parameters.AddWithValue("@description", description);
                    cmd.Parameters.AddWithValue("@fromIP", Request.UserHostAddress);
                    cmd.Parameters.AddWithValue("@isPublished", isPublished);
                    cmd.Parameters.Add("@topicID", OleDbType.Integer);
                    cmd.Parameters["@topicID"].Direction = ParameterDirection.Output;

                    cmd.ExecuteNonQuery();
                    // Read after ExecuteNonQuery, once the output parameter has been filled.
                    topicID = cmd.Parameters["@topicID"].Value.ToString();

                    cmd.Dispose();

                    msg = "A new bulletin has been created.";
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }
            }
            return msg;
        }

        /// <summary>
        /// Saves the posted fields for topicID through editBulletin and takes the stored edit date
        /// back from its DBDate output parameter.
        /// </summary>
        private String editBulletin()
        {
            String msg = "";
            String connectionString = ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;

            using (OleDbConnection oleDBConn = new OleDbConnection(connectionString))
            {
                try
                {
                    oleDBConn.Open();
                    OleDbCommand cmd = oleDBConn.CreateCommand();
                    cmd.CommandText = "editBulletin";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@topicID", topicID);
                    cmd.Parameters.AddWithValue("@parentTopicID", parentTopicID);
                    cmd.Parameters.AddWithValue("@editor", editor);
                    cmd.Parameters.AddWithValue("@subject", subject);
                    cmd.Parameters.AddWithValue("@description", description);
                    cmd.Parameters.AddWithValue("@fromIP", Request.UserHostAddress);
                    cmd.Parameters.AddWithValue("@isPublished", isPublished);
                    cmd.Parameters.Add("@editedDate", OleDbType.DBDate);
                    cmd.Parameters["@editedDate"].Direction = ParameterDirection.Output;

                    cmd.ExecuteNonQuery();
                    editedDate = cmd.Parameters["@editedDate"].Value.ToString();

                    cmd.Dispose();

                    msg = "The bulletin has been modified.";
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }
            }
            return msg;
        }
        private String getBulletin(String topicID)
        {
            String connectionString = ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;
            String sql = "SELECT ParentTopicID,Author,Editor,Subject,Description,PostedDate,EditedDate,IsPublished " +
                         "FROM bulletins Where TopicID=@topicID";
            String msg = "";
            OleDbConnection oleDBConn = null;
            OleDbCommand cmd=null;
            int topicNumber;
            // A non-numeric id leaves topicNumber at 0.
            int.TryParse(topicID, out topicNumber);

            try
            {
                oleDBConn = new OleDbConnection(connectionString);
                oleDBConn.Open();
                
                cmd = new OleDbCommand(sql, oleDBConn);
                cmd.Parameters.AddWithValue("@topicID", topicNumber);
                OleDbDataReader dr = cmd.ExecuteReader();

                // Only the first matching row is read. With none, the fields keep their posted or
                // default values and the message stays empty.
                if (dr.Read())
                {
                    parentTopicID = dr["ParentTopicID"].ToString();
                    postedDate = dr["PostedDate"].ToString();
                    editedDate = dr["EditedDate"].ToString();
                    author = dr["Author"].ToString();
                    editor = dr["Editor"].ToString();
                    // Any stored value other than "1" reads as unpublished.
                    isPublished = dr["IsPublished"].ToString() == "1" ? '1' : '0';
                    subject = dr["subject"].ToString();
                    // Descriptions were HTML-encoded when saved, so this value is already encoded.
                    description = dr["description"].ToString();
                }

                dr.Close();
                dr.Dispose();
            }
            catch (Exception e)
            {
                msg = e.Message;
            }
            finally
            {
                // Cleanup runs whether or not the read failed.
                if (cmd != null)
                    cmd.Dispose();

                if ( oleDBConn != null)
                    oleDBConn.Close();
            }
            return msg;
        }
    }// end of class BulletinEntry
}
