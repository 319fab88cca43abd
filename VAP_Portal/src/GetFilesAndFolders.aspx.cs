/*
 * Web method that lists the subfolders of one folder and then its files, one per line, each ending
 * in |1 for a folder or |0 for a file. Folders outside the configured BrowseFilesFolder root are
 * refused with an UnauthorizedAccessException.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

namespace VAP_Portal
{
    public class GetFilesAndFolders : System.Web.UI.Page
    {
        Common.Logging.ILog log =
        Common.Logging.LogManager.GetCurrentClassLogger();


        protected void Page_Load(object sender, EventArgs e)
        {

        }

        [WebMethod]
        public static String GetFiles(String currentFolder)
        {
            StringBuilder sBuilder = new StringBuilder();
            // The root is normalized to end in exactly one separator, so the prefix test below
            // matches whole folder names. With root C:\Program Files\, the folder C:\Program Files
            // (x86) becomes C:\Program Files (x86)\ and is rejected.
            String rootFolder = Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["BrowseFilesFolder"] ?? "C:\\Program Files").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // An empty or null argument falls back to a fixed default path, which still has to
            // pass the root check.
            if(String.IsNullOrEmpty(currentFolder))
                currentFolder="C:\\Program Files\\WinRar";
            if (!(Path.GetFullPath(currentFolder) + Path.DirectorySeparatorChar).StartsWith(rootFolder, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Only the folders in " + rootFolder + " are listed.");
            
            String[] entries = Directory.GetDirectories(currentFolder);
            foreach (string dirName in entries)
            {
                sBuilder.Append(dirName).Append("|1").Append(Environment.NewLine);
            }
            entries = Directory.GetFiles(currentFolder);
            foreach (string fileName in entries)
            {
                sBuilder.Append(fileName).Append("|0").Append(Environment.NewLine);
            }
            return sBuilder.ToString();
        }

    }
}
