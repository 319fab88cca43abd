/*
 * Holds the name, length and saved path of one uploaded file, as returned in lists by
 * HttpUploadMgmt.UploadFiles.
 */
using System.Web;
using System.Security.Principal;

namespace VAP_Portal
{
    public class HttpUploadFileInfo
    {
        public string Name { get; set; }
        public int Length { get; set; }
        public string PostedFilePath { get; set; }
    }
}
