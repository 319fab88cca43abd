/*
 * Lists top-level bulletins from the "myBulletins" OLE DB database, optionally deleting one first.
 * A posted actionVerb of "delete" removes the row with the posted topicID and its direct replies
 * (rows whose ParentTopicID is that id). A reader over the rows with ParentTopicID 0, newest id
 * first, is then left open in dbReader for the markup. RenderControl disposes the reader, command
 * and connection once rendering is done.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.OleDb;
using Common.Logging;

namespace VAP_Portal.bulletins
{
    public partial class Bulletins : System.Web.UI.Page
    {
        OleDbConnection conn;
        OleDbCommand cmd;
        public OleDbDataReader dbReader;
        public String strMesg = @"";

        protected void Page_Load(object sender, EventArgs e)
        {
            // The redirect covers an entry whose string is empty. If the entry is absent, the
            // indexer returns null and reading ConnectionString throws.
            string ConnectionString = ConfigurationManager.ConnectionStrings["myBulletins"].ConnectionString;

            if (String.IsNullOrEmpty(ConnectionString))
            {
                Response.Redirect("SetupDatabase.aspx", true);
                Response.End();
            }
            try
            {
                conn = new System.Data.OleDb.OleDbConnection(ConnectionString);
                conn.Open();
                if (!String.IsNullOrEmpty(Request.Form["actionVerb"]) &&
                    Request.Form["actionVerb"] == "delete")
                {
                    String topicIDStr = Request.Form["topicID"];
                    // A non-numeric topicID throws FormatException, which the catch below turns
                    // into text in strMesg.
                    Int32 topicID = String.IsNullOrEmpty(topicIDStr) ? 0 : Int32.Parse(topicIDStr);
                    // OLE DB parameters are positional, so the AddWithValue calls must stay in the
                    // order their markers appear in the SQL.
                    cmd = new OleDbCommand("DELETE FROM bulletins Where TopicID=@TopicID OR ParentTopicID=@ParentTopicID", conn);
                    cmd.Parameters.AddWithValue("@TopicID", topicID);
                    cmd.Parameters.AddWithValue("@ParentTopicID", topicID);
                    cmd.ExecuteNonQuery();
                    strMesg = "The Bulletin with ID (" + Request.Form["topicID"] + ") has been removed.<br>";
                }

                // Create an instance of the Command Object
                cmd =
                    new OleDbCommand(
                        "SELECT TopicID,Author,Subject,Description,PostedDate,View_num,Reply_num,IsPublished FROM bulletins Where ParentTopicID=0 Order By topicID desc ",
                        conn);

                // Create a Data Reader
                dbReader = cmd.ExecuteReader();

            }
            catch (Exception ex)
            {
                // The error is appended after any delete notice. If opening the connection or
                // running the query failed, dbReader stays null.
                strMesg += ex.Message;
            }
        }


        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
        }

        protected virtual void Page_LoadComplete(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Disposal must follow base.RenderControl because the markup reads dbReader while
        /// rendering. Disposing earlier would close the reader before its rows are written.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            // Close the DataReader object
            base.RenderControl(writer);

            if (dbReader != null)
            {
                dbReader.Dispose();
            }
            if (cmd != null)
            {
                cmd.Dispose();
            }
            if (conn != null)
            {
                conn.Dispose();
            }
        }
    }
}
