/*
 * Sends a PDF from the application's tmp folder to the client as a download, taking the file name
 * from the posted PdfFile form field. Page_Load builds the full path and writes the file only when
 * IsInsideFolder confirms the path resolves under tmp and the file exists; otherwise nothing is
 * written here.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.OleDb;
using System.IO;


namespace VAP_Portal
{
   public partial class PdfDownload : System.Web.UI.Page
   {
      protected void Page_Load(object sender, EventArgs e)
      {
         string sBasePath = Server.MapPath("~/tmp");
         // The form value is appended as posted, so it may hold ".." segments or a rooted path.
         // When the field is absent the path ends at the folder itself, and File.Exists is false
         // for a directory.
         string sFullPath = sBasePath + "\\" + Request.Form["PdfFile"];
         if (IsInsideFolder(sBasePath, sFullPath) && File.Exists(sFullPath))
         {
            System.IO.FileInfo file = new System.IO.FileInfo(sFullPath);
            Response.Clear();
            Response.Cache.SetExpires(DateTime.Now);
            Response.Cache.SetNoServerCaching();
            Response.ContentType = "application/pdf";
            Response.AddHeader("Content-disposition", string.Format("attachement;filename={0}", file.Name)); //force download
            Response.AddHeader("Content-length", file.Length.ToString());
            Response.WriteFile(sFullPath);
            Response.End();
            Response.Close();
        }
      }

      /// <summary>
      /// Both paths are normalised by GetFullPath, and the base gets exactly one trailing
      /// separator. That way "C:\site\tmp2\a.pdf" does not pass as being inside "C:\site\tmp", and
      /// the prefix test ignores case. Any exception from GetFullPath, such as for illegal
      /// characters, yields false.
      /// </summary>
      private static bool IsInsideFolder(string basePath, string fullPath)
      {
         try
         {
            string baseDir = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string resolved = Path.GetFullPath(fullPath);
            return resolved.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
         }
         catch (Exception)
         {
            return false;
         }
      }
   }
}
