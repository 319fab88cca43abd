/*
 * Saves each posted file that has a name into the application's ~/tmp folder, creating the folder
 * when needed. It returns one HttpUploadFileInfo per saved file, holding the server path, the byte
 * length and the file name as the client sent it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace VAP_Portal
{
    /// <summary>
    /// Saves the files posted with a request into the site's tmp folder.
    /// </summary>
    public class HttpUploadMgmt
    {
        public static List<HttpUploadFileInfo> UploadFiles(HttpRequest request)
        {
            List<HttpUploadFileInfo> uploadFiles = new List<HttpUploadFileInfo>();
            string tmpFolder = request.MapPath("~/tmp");
            Directory.CreateDirectory(tmpFolder);

            for (int i = 0; i < request.Files.Count; i++)
            {
                HttpPostedFile postedFile = request.Files[i];
                if (postedFile == null || string.IsNullOrEmpty(postedFile.FileName))
                    continue;

                // Backslashes become slashes before GetFileName, so a client path such as
                // C:\docs\a.txt reduces to a.txt, and two uploads with the same name go to the
                // same path.
                string savedFile = Path.Combine(tmpFolder, Path.GetFileName(postedFile.FileName.Replace('\\', '/')));
                postedFile.SaveAs(savedFile);

                HttpUploadFileInfo fileInfo = new HttpUploadFileInfo();
                fileInfo.Name = savedFile;
                fileInfo.Length = postedFile.ContentLength;
                fileInfo.PostedFilePath = postedFile.FileName;
                uploadFiles.Add(fileInfo);
            }
            return uploadFiles;
        }
    }
}
