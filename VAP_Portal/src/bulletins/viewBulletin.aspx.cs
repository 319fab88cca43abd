/*
 * Shows one bulletin topic with its replies, and on a reply post saves the reply first. Page_Load
 * reads the posted topicID; a reply action calls addReply, any other post calls updateViewNum, and
 * in both cases getBulletin opens a reader over the topic row and its child rows. The reader,
 * connection and command are left open in fields so they stay usable while the page renders, and
 * RenderControl releases them after the base render. Errors become text in strMesg instead of
 * propagating.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.OleDb;

namespace VAP_Portal.bulletins
{
    public partial class BulletinView : System.Web.UI.Page
    {

        /// <summary>
        /// Reader over the topic and its replies, set by getBulletin and disposed in RenderControl;
        /// it stays null when no topic was posted or the query threw before it was assigned.
        /// </summary>
        public OleDbDataReader dbReader;

        /// <summary>
        /// Shared by updateViewNum and getBulletin; getBulletin replaces the connection that
        /// updateViewNum has already closed.
        /// </summary>
        private OleDbConnection conn;

        private OleDbCommand cmd;

        public string topicID = "";

        public string strMesg = "";

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Without a posted topicID nothing is queried, dbReader stays null and strMesg stays
            // empty.
            if (!string.IsNullOrEmpty(Request.Form["topicID"]))
            {
               
                topicID = Request.Form["topicID"];

                // A reply post skips the view counter, and the reply message is placed ahead of
                // any error text from getBulletin.
                if (!string.IsNullOrEmpty(Request.Form["actionVerb"]) && Request.Form["actionVerb"] == "reply")
                    strMesg = addReply() + "<br />";
                else
                    updateViewNum(topicID);
                
                // Appends getBulletin's result, which is empty on success and an exception message
                // on failure.
                strMesg += getBulletin(topicID);

            }
        }
               
       /// <summary>
       /// Adds one to View_num for the topic. A topicID that is not an integer makes
       /// Convert.ToInt32 throw inside the try, and the empty catch leaves the count unchanged
       /// without any message.
       /// </summary>
       private void updateViewNum(string topicID)
       {
            string connStr = System.Configuration.ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;

            try
            {
                conn = new OleDbConnection(connStr);
                conn.Open();

                //build the command object.
                cmd = conn.CreateCommand();

                // OleDb binds ? placeholders by position, so only the order of added parameters
                // matters, not their names.
                cmd.CommandText = "UPDATE bulletins SET View_num=View_num+1" + " Where TopicID=?";
                cmd.Parameters.AddWithValue("@topicID", Convert.ToInt32(topicID));
                cmd.ExecuteNonQuery();
                cmd.Dispose();


            }
            catch (Exception)
            {
            }
            // The close runs outside the try so it happens whether or not the update succeeded.
            if (conn != null)
                conn.Close();
       }


        /// <summary>
        /// Runs the select and leaves the reader open in dbReader for rendering, so the connection
        /// is not closed here. Returns an empty string on success or the exception message on
        /// failure.
        /// </summary>
        private string getBulletin(string topicID)
        {
            string strMesg = "";
            string connStr = System.Configuration.ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;

            try
            {
                conn = new OleDbConnection(connStr);
                conn.Open();

                cmd = conn.CreateCommand();

                // One query fetches the topic itself and its replies; for id 5 it returns the row
                // with TopicID 5 plus every row whose ParentTopicID is 5, ordered by topicID.
                cmd.CommandText = "SELECT TopicID,Author,Editor,Subject,Description,PostedDate, EditedDate FROM bulletins Where TopicID=?" + " OR ParentTopicID=?" + " Order By topicID ";
                int id = Convert.ToInt32(topicID);
                // The same id is added twice because each ? is bound in order, the first to
                // TopicID and the second to ParentTopicID.
                cmd.Parameters.AddWithValue("@topicID", id);
                cmd.Parameters.AddWithValue("@parentTopicID", id);
                
                dbReader = cmd.ExecuteReader();            
                
            }
            catch (Exception ex)
            {
                strMesg = ex.Message;
            }

            return strMesg;

        }

        /// <summary>
        /// Saves the posted reply through the addBulletin stored procedure, then increments the
        /// parent's Reply_num on the same connection, returning a confirmation or the exception
        /// message. It uses a local connection, not the field, and disposes it in finally.
        /// </summary>
        private string addReply()
        {
            
            string strMesg = "";
            string connStr = System.Configuration.ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;

            OleDbConnection conn = null;
            try
            {
                conn = new OleDbConnection(connStr);
                conn.Open();

                OleDbCommand myCommand = conn.CreateCommand();

               myCommand.CommandText = "addBulletin";
                // Set the command type.
                myCommand.CommandType = CommandType.StoredProcedure;

                // Add the input parameters.
                myCommand.Parameters.AddWithValue("@parentTopicID", Request.Form["topicID"]);
                // The author comes from the session's FullName, not from the form.
                myCommand.Parameters.AddWithValue("@author", (string)Session["FullName"]);
                myCommand.Parameters.AddWithValue("@subject", Request.Form["subject"]);
                // The description is HTML-encoded before it is stored.
                myCommand.Parameters.AddWithValue("@description", Server.HtmlEncode(Request.Form["description"]));
                myCommand.Parameters.AddWithValue("@fromIP", Request.UserHostAddress);
                myCommand.Parameters.AddWithValue("@isPublished", "1");           

                // Output parameter for the new row's id; its value is not read after execution.
                myCommand.Parameters.Add("@topicID", OleDbType.Integer);
                myCommand.Parameters["@topicID"].Direction = ParameterDirection.Output;               

                //-executes the query
                myCommand.ExecuteNonQuery();

                // Runs only if the insert did not throw, so Reply_num is raised only after a reply
                // was saved.
                myCommand = new OleDbCommand("UPDATE bulletins SET Reply_num=Reply_num+1" + " Where TopicID=?", conn);
                myCommand.Parameters.AddWithValue("@topicID", Request.Form["topicID"]);
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();

                strMesg = "Your reply has been saved.";    
                
            }
            catch (Exception ex)
            {
                strMesg = ex.Message;
            }
            finally
            {
                //-client connection must be always closed.
                if (conn != null)
                    conn.Dispose();
            }                      

            return strMesg;
        }

        /// <summary>
        /// Releases the objects getBulletin left open, after the base render, so the reader stays
        /// usable throughout rendering.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            base.RenderControl(writer);

            if (conn != null)
                conn.Close();
            if (cmd != null)
                cmd.Dispose();
            if (dbReader != null)
                dbReader.Dispose();

        }

    }
}
