/*
 * Pages through the icons in a file and saves one page of them as .ico files under the
 * application's icons folder, named per session. Page_Load first resolves filePath from the form,
 * the query string or Shell32.dll. It then applies folder navigation or a newly chosen file, and
 * gets the icon count from VAP_Utilities.getIconNumber or from a posted iconNum. Finally it moves
 * the page window and extracts, saves and releases each handle. The public fields carry the path,
 * count, window start and saved icon URLs to the page markup.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Drawing;
using Common.Logging;

namespace VAP_Portal
{
    public partial class browseIcons : System.Web.UI.Page
    {
        public String[] icons;
        public String filePath;
        public int iconNum;
        public int iconIndex;
        public int MaxIcons_Per_Call = 20;
        private ILog log = LogManager.GetCurrentClassLogger();
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (String.IsNullOrEmpty(Request.Form["file_path"]))
            {
                if (String.IsNullOrEmpty(Request.QueryString["file_path"]))
                {
                    filePath = Environment.SystemDirectory + "\\Shell32.dll";
                }
                else
                {
                    filePath = Request.QueryString["file_path"];
                    // IndexOf > 0 needs the token after the first character, so a path that begins
                    // with it is kept as posted; otherwise the path becomes the application's own
                    // icons folder.
                    if (filePath.IndexOf("SYSTEMDRIVE") > 0)
                    {
                        filePath = Server.MapPath("./") + "\\icons";
                    }
                }
            }
            else
            {
                filePath = Request.Form["file_path"];
            }
            if (!String.IsNullOrEmpty(Request.Form["myAction"]))
            {
                if (Request.Form["myAction"] == "SearchFolder")
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        // A path naming an existing file is cut back to its folder before
                        // navigating, so C:\Windows\System32\Shell32.dll becomes
                        // C:\Windows\System32.
                        filePath = filePath.Substring(0, filePath.LastIndexOf('\\'));
                    }
                    if (Request.Form["dir_list"] == "..")
                    {
                        // With two or more backslashes, ".." drops the last segment:
                        // C:\Windows\System32 becomes C:\Windows. With exactly one, the cut keeps
                        // the backslash, so C:\Windows becomes C:\ and C:\ stays C:\.
                        if (filePath.IndexOf('\\') > 0 && filePath.IndexOf('\\') < filePath.LastIndexOf('\\'))
                        {
                            filePath = filePath.Substring(0, filePath.LastIndexOf('\\'));
                        }
                        else if (filePath.IndexOf('\\') > 0 && filePath.IndexOf('\\') == filePath.LastIndexOf('\\'))
                        {
                            filePath = filePath.Substring(0, filePath.LastIndexOf('\\') + 1);
                        }
                    }
                    else
                    {
                        // Any other choice is a subfolder name, joined with exactly one backslash
                        // whether or not the path already ends in one.
                        filePath = filePath.EndsWith("\\") ? filePath + Request.Form["dir_list"] : filePath + "\\" + Request.Form["dir_list"];
                    }
                }
                else if (Request.Form["myAction"] == "NewFile")
                {
                    filePath = Request.Form["file_list"];
                }
            }
            // The count is recomputed on first load, on NewFile, or when no iconNum was posted;
            // any other post that carries iconNum reuses it instead of rescanning the file.
            if (String.IsNullOrEmpty(Request.Form["iconNum"]) || String.IsNullOrEmpty(Request.Form["myAction"]) || Request.Form["myAction"].Equals("NewFile"))
            {
                if (filePath.ToLower().EndsWith(".exe") || filePath.ToLower().EndsWith(".dll"))
                {
                    iconNum = VAP_Utilities.getIconNumber(filePath);
                }
                else
                {
                    // Files not ending in .exe or .dll get a count of 0, so nothing below is
                    // extracted for them.
                    iconNum = 0;
                }
            }
            else
            {
                iconNum = Convert.ToInt32(Request.Form["iconNum"]);
            }
            log.Debug("IconFilePath:" + filePath);
            log.Debug("Icon number return: " + iconNum);
            if (iconNum >= 1)
            {
                // Next adds MaxIcons_Per_Call to the posted iconIndex and any other action
                // subtracts it, then the result is clamped: iconNum 45, posted 40, Next gives 60,
                // which is at or past 45, so it becomes 25. Without myAction iconIndex stays 0.
                if (!String.IsNullOrEmpty(Request.Form["myAction"]))
                {
                    if (Request.Form["myAction"] == "Next")
                    {
                        iconIndex = Convert.ToInt32(Request.Form["iconIndex"]) + MaxIcons_Per_Call;
                    }
                    else
                    {
                        iconIndex = Convert.ToInt32(Request.Form["iconIndex"]) - MaxIcons_Per_Call;
                    }
                    if (iconIndex < 0)
                    {
                        iconIndex = 0;
                    }
                    else if (iconIndex >= iconNum)
                    {
                        iconIndex = Math.Max(0, iconNum - MaxIcons_Per_Call);
                    }
                }
                IntPtr[] hIcons;
                // A file with fewer icons than a page asks for exactly iconNum; otherwise a full
                // page is requested, which near the end can reach past the last icon, and the loop
                // below stops at the first zero handle.
                if (iconNum < MaxIcons_Per_Call)
                {
                    hIcons = VAP_Utilities.getIcons(filePath, iconIndex, iconNum, 32);
                }
                else
                {
                    hIcons = VAP_Utilities.getIcons(filePath, iconIndex, MaxIcons_Per_Call, 32);
                }
                log.Debug("hIcons count: " + (hIcons == null ? 0 : hIcons.Length));
                if (hIcons != null && hIcons.Length >= 1)
                {
                    // Files are named icon_<session>_<i>.ico with i counted within the page, so
                    // each page overwrites the previous page's files for the same session.
                    String rootPhysicalPath = Request.PhysicalApplicationPath;
                    icons = new String[hIcons.Length];
                    String rootUrl = VAP_Utilities.getRootURL(Request);
                    for (int i = 0; i < hIcons.Length; i++)
                    {
                        log.Debug("current idx:" + iconIndex + ", i:" + i + ",hIcon:" + hIcons[i].ToString());
                        // On a zero handle the loop ends and the remaining icons entries stay
                        // null.
                        if (hIcons[i] == IntPtr.Zero)
                        {
                            break;
                        }
                        // Icon.FromHandle does not take ownership of the handle, so disposing
                        // currentIcon leaves it open; DestroyIcon below releases it.
                        using (Icon currentIcon = Icon.FromHandle(hIcons[i]))
                        {
                            icons[i] = rootUrl + "icons/icon_" + Session.SessionID + "_" + i + ".ico";
                            // FileMode.Create replaces any existing file with the same name.
                            using (FileStream fs = new FileStream(rootPhysicalPath + "icons\\icon_" + Session.SessionID + "_" + i + ".ico", FileMode.Create))
                            {
                                currentIcon.Save(fs);
                            }
                        }
                        VAP_Utilities.DestroyIcon(hIcons[i]);
                    }
                }
            }
        }

    }
}
