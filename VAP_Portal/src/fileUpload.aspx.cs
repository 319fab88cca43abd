/*
 * Handles a posted upload: it reads the configured maximum request length for display, and when
 * the upload button was posted and no file of the posted name exists in ~/tmp, saves the files
 * through HttpUploadMgmt.UploadFiles and builds a message with a download URL under tmp/.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Web.Configuration;
using System.Collections.Generic;


namespace VAP_Portal
{
    public partial class MyFileUpload : System.Web.UI.Page
    {
        public List<HttpUploadFileInfo> uploadFiles;

        public int maxUploadSize;

        public string txtMesg = "";

        public string filePath = "";

        private string srcFile = "";

        protected void Page_Load(System.Object sender, System.EventArgs e)
        {   

            System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
            HttpRuntimeSection runtimeSection = (HttpRuntimeSection)config.GetSection("system.web/httpRuntime");
            // MaxRequestLength is in kilobytes, so integer division by 1024 gives whole megabytes;
            // 4096 becomes 4 and 1500 becomes 1.
            maxUploadSize = runtimeSection.MaxRequestLength / 1024;

            if (!string.IsNullOrEmpty(Request.Form["btnUpload"]))
            {
                
                filePath = Request.Form["filePath"];
                // Path.GetFileName keeps only the last segment of the posted path, so a client
                // path ending in a.txt maps to a.txt inside ~/tmp.
                srcFile = Request.MapPath("~/tmp") + "\\" + Path.GetFileName(filePath);

                if (!(File.Exists(srcFile)))
                {
                    uploadFiles = HttpUploadMgmt.UploadFiles(Request);

                    // Only the last file's name survives this loop, so the URL points at the last
                    // uploaded file; with no files, srcFile keeps the full ~/tmp path built above.
                    foreach (HttpUploadFileInfo fInfo in uploadFiles)
                    {
                        srcFile = Path.GetFileName(fInfo.Name);
                    }

                    txtMesg = "Your file has already been uploaded to the server. The download URL is <br>";
                    txtMesg += VAP_Utilities.getRootURL(Request) + "tmp/" + srcFile;

                }
         
             }
            
        }
    }
}
