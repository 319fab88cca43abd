/*
 * Extracts icons from an uploaded or already present file and saves them as .ico files whose URLs
 * the page lists, and on requests without an iconSize deletes files in ~/tmp older than 20
 * minutes. Page_Load resolves the source file, then generateIcon determines the icon count, picks
 * which page of at most MaxIcons_Per_Call icons to show from the posted paging action, fetches
 * their handles through VAP_Utilities, writes each one under icons/ with the session id in its
 * name, and fills icons with the URLs. iconNum and iconIndex are public and read back from the
 * form, so a paging post can reuse them.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Common.Logging;

namespace VAP_Portal
{
    public partial class IconProcessor : System.Web.UI.Page
    {

        public string filePath = ""; 
        
        /// <summary>
        /// Page size: the largest number of icons extracted and written per request, and the step
        /// used when paging forward or back.
        /// </summary>
        public int MaxIcons_Per_Call = 20;
               
        public string txtMesg = "";

        private string IconFile;

        public string[] icons;

        /// <summary>
        /// iconNum is the total icon count of the file; iconIndex is the first icon of the current
        /// page.
        /// </summary>
        public int iconNum, iconIndex;

        ILog log = LogManager.GetCurrentClassLogger();

        protected void Page_Load(System.Object sender, System.EventArgs e)
        {
            List<HttpUploadFileInfo> uploadFiles = null;
                                    
            string srcFile = "";
            
              
            if (!string.IsNullOrEmpty(Request.Form["iconSize"]))
            {
                filePath = Request.Form["filePath"];
                srcFile = Request.MapPath("~/tmp") +"\\" + Path.GetFileName(filePath);
                              
                 
                // When the file is not already in ~/tmp the request is treated as a new upload,
                // and srcFile becomes the Name of the last uploaded file, used as-is as a path
                // below.
                if (!(File.Exists(srcFile)))
                {   
                    uploadFiles = HttpUploadMgmt.UploadFiles(Request);
                    
                    foreach (HttpUploadFileInfo fInfo in uploadFiles)
                    {
                        srcFile = fInfo.Name;
                    }
                }
                

                if (!(string.IsNullOrEmpty(srcFile)) && File.Exists(srcFile))
                {
                                                                                        
                   try{                       
                       // The .ico name sits beside the source with the same base name; for app.exe
                       // in ~/tmp it is app.ico in ~/tmp.
                       IconFile = Path.Combine(Path.GetDirectoryName(srcFile), Path.GetFileNameWithoutExtension(srcFile) + ".ico");

                       // int.Parse throws on a non-numeric size, and the catch turns that into the
                       // message text.
                       generateIcon(srcFile, int.Parse(Request.Form["iconSize"]));
                                                                       
                       if (iconNum > 0)
                           txtMesg += "Icons was created successfully.";
                       else
                           txtMesg += "No Icon was created.";
                    
                   }
                   catch (Exception exp)
                   {
                       txtMesg += exp.Message;
                   }
            
                         
                   // The request is held for ten seconds after generation, whatever the outcome.
                   System.Threading.Thread.Sleep(10000); 
                   
                  
                 }
                else
                {
                    // Reached when no file could be found or uploaded; this assignment replaces
                    // the message instead of appending.
                    txtMesg = "No icon file was created.";
                }
                
                
                
             }
            else
            {
                //read and delete files which were created more than 20 minutes ago
                string strPathFileFolder = Request.MapPath("~/tmp");

                // Any file in ~/tmp created more than 20 minutes before now is deleted; the cutoff
                // is recomputed for each file.
                foreach (string currFile in Directory.GetFiles(strPathFileFolder))
                {

                    System.DateTime objExpirationTime = System.DateTime.Now.AddMinutes(-20);

                    if (File.GetCreationTime(currFile) < objExpirationTime)
                    {
                        File.Delete(currFile);
                    }

                }
                
             }
                
            
        }

        /// <summary>
        /// Sets iconNum, iconIndex and icons for the requested size. The icon count is recomputed
        /// only for a new file or when iconNum or myAction was not posted; otherwise the posted
        /// iconNum is reused.
        /// </summary>
        private void generateIcon(string filePath,int iconSize)
        {    

            /*number of icons may contain dll, exe file.*/
            if (string.IsNullOrEmpty(Request.Form["iconNum"]) || string.IsNullOrEmpty(Request.Form["myAction"]) || Request.Form["myAction"] == "NewFile")
            {
                // Only these extensions are counted; any other file gives iconNum 0, so nothing is
                // extracted.
                if (filePath.ToLower().EndsWith(".exe") || filePath.ToLower().EndsWith(".dll") 
                    || filePath.ToLower().EndsWith(".ico") || filePath.ToLower().EndsWith(".bmp")
                    || filePath.ToLower().EndsWith(".jpg") || filePath.ToLower().EndsWith(".png") || filePath.ToLower().EndsWith(".gif"))
                    
                    iconNum = VAP_Utilities.getIconNumber(filePath);
                else
                    iconNum = 0;
                
            }
            else
                iconNum = System.Convert.ToInt32(Request.Form["iconNum"]);
            
            log.Debug("IconFilePath:" + filePath);
            log.Debug("Icon number return: " + iconNum);
                        
        
            if (iconNum >= 1)
            {
                // Next moves one page forward and any other action, NewFile included, moves one
                // page back, then the index is clamped. With iconNum 45 and page size 20, Next
                // from 40 gives 60, which is at least 45, so it becomes 25; a move back from 0
                // gives -20, clamped to 0.
                if (!string.IsNullOrEmpty(Request.Form["myAction"]))
                {
                    if (Request.Form["myAction"] == "Next")
                        iconIndex = System.Convert.ToInt32(Request.Form["iconIndex"]) + MaxIcons_Per_Call;
                    else
                        iconIndex = System.Convert.ToInt32(Request.Form["iconIndex"]) - MaxIcons_Per_Call;
                    
                    if (iconIndex < 0)
                        iconIndex = 0;

                    if (iconIndex >= iconNum)
                        iconIndex = Math.Max(0, iconNum - MaxIcons_Per_Call);
                }


                IntPtr[] hIcons;
                
                // Fewer icons than a page are fetched all at once from iconIndex; for example
                // iconNum 7 requests 7. Otherwise one page of 20 is requested from iconIndex.
                if (iconNum < MaxIcons_Per_Call)
                {
                    hIcons = VAP_Utilities.getIcons(filePath, iconIndex, iconNum, iconSize);
                }
                else
                {
                    hIcons = VAP_Utilities.getIcons(filePath, iconIndex, MaxIcons_Per_Call,iconSize);
                }



                log.Debug("hIcons count: " + (hIcons == null ? 0 : hIcons.Length) + ", index: " + iconIndex);

                
                if (hIcons != null && hIcons.Length >= 1)
                {
                    string rootPath = Request.PhysicalApplicationPath;
                    icons = new string[hIcons.Length];

                    string rootURL = VAP_Utilities.getRootURL(Request);
                    
                   for (int i = 0; i < hIcons.Length; i++)
                    {
                        // A zero handle ends the loop and the method, so icons keeps null entries
                        // from that slot onward.
                        if (hIcons[i] == IntPtr.Zero)
                            return;

                        using (Icon icon = Icon.FromHandle(hIcons[i]))
                        {
                            // File names combine the session id and the slot number, so each
                            // session overwrites its own set on every page and different sessions
                            // write different files.
                            icons[i] = rootURL + "icons/icon_" + Session.SessionID + "_" + i + ".ico";

                            using (FileStream fs = new FileStream(rootPath + "icons\\icon_" + Session.SessionID + "_" + i + ".ico", FileMode.Create))
                                icon.Save(fs);
                        }
                        // The handle is destroyed separately because an Icon created with
                        // Icon.FromHandle does not own the handle and does not free it on dispose.
                        VAP_Utilities.DestroyIcon(hIcons[i]);

                    }
                }
                                        

            }
        }
    }    
}
