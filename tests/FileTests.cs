/*
 * Tests the portal's file features: uploads served back from the site's tmp folder, icon
 * extraction from icon files and compiled programs, a folder and icon browser, a JSON file-listing
 * page method and PDF download. Upload sends a multipart form the way a browser would, and Program
 * compiles an empty C# program with mcs to embed test icons in it. IconFile maps an icon link on a
 * result page to its file in the site's icons folder so the bytes can be checked. Inputs come from
 * tests/data, and several tests read or write site files directly alongside their HTTP requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PortalTests
{
    [Collection("portal")]
    public class FileTests
    {
        /// <summary>
        /// The repository's tests/data folder, which holds multi.ico and icons.res.
        /// </summary>
        private static readonly string Data = Path.Combine(Portal.Top, "tests", "data");
        private readonly Portal portal;

        public FileTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// The file goes in a part named "file" with its own file name; fields are name/value
        /// pairs, so an odd count would index past the end at fields[i + 1].
        /// </summary>
        private static string Upload(Browser browser, string page, string file, params string[] fields)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(File.ReadAllBytes(file)), "file", Path.GetFileName(file));
            for (int i = 0; i < fields.Length; i += 2) form.Add(new StringContent(fields[i + 1]), fields[i]);
            return Browser.Text(browser.Send(new HttpRequestMessage(HttpMethod.Post, Portal.Url(page)) { Content = form }));
        }

        // A program whose icons are the given Win32 icon (-win32icon) or resource file (-win32res).
        private static string Program(string option, string resource)
        {
            // A new temp folder per call keeps outputs apart; the program takes the resource's
            // name, so multi.ico gives multi.exe, the name a later request posts as filePath.
            string dir = Directory.CreateTempSubdirectory("vap-pe").FullName;
            File.WriteAllText(Path.Combine(dir, "hello.cs"), "class Hello { static void Main() { } }");
            string exe = Path.Combine(dir, Path.GetFileNameWithoutExtension(resource) + ".exe");
            Portal.Run("mcs", $"-{option}:\"{Path.Combine(Data, resource)}\" -out:\"{exe}\" \"{Path.Combine(dir, "hello.cs")}\"");
            return exe;
        }

        // The file in the site's icons folder of the page's icon n.
        private string IconFile(string page, int n) => Path.Combine(portal.Site, "icons", Regex.Match(page, "/icons/(icon_(?:\\w+_)?" + n + "\\.ico)\"").Groups[1].Value);

        [Fact]
        public void UploadedFilesAreServedFromTheirUrls()
        {
            Browser browser = portal.SignedIn("TEST", "annaho", "AnnPw1");
            Assert.Contains("at most 20 MB", Browser.Text(browser.Get("fileUpload.aspx")));
            string dir = Directory.CreateTempSubdirectory("vap-up").FullName;
            foreach (string name in new[] { "notes.txt", "minutes.pdf" })
            {
                File.WriteAllText(Path.Combine(dir, name), "content of " + name);
                string page = Upload(browser, "fileUpload.aspx", Path.Combine(dir, name), "filePath", name, "btnUpload", "upload");
                // The page gives the download URL after a <br>; it must be the site URL of tmp/
                // plus the uploaded name.
                string url = Regex.Match(page, "The download URL is <br>(\\S+)</p>").Groups[1].Value;
                Assert.Equal(Portal.Url("tmp/" + name), url);
                Assert.Equal("content of " + name, Browser.Text(browser.Send(new HttpRequestMessage(HttpMethod.Get, url))));
            }
        }

        [Fact]
        public void IconsAreExtractedFromIconFilesAndProgramsAndOldUploadsAreCleared()
        {
            Browser browser = portal.SignedIn("TEST", "annaho", "AnnPw1");
            // An empty filePath makes the page use the uploaded file; iconIndex 0 starts at the
            // first icon.
            string page = Upload(browser, "iconProcessor.aspx", Path.Combine(Data, "multi.ico"), "filePath", "", "iconSize", "32", "iconNum", "", "iconIndex", "0", "myAction", "NewFile");
            Assert.Contains("Icons was created successfully.", page);
            Assert.Contains("3 icons, from 0", page);
            // An ICO file starts with the bytes 0,0,1,0: a reserved zero word, then type 1 for
            // icon.
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, File.ReadAllBytes(IconFile(page, 2)).Take(4));
            // Without an upload, filePath names the copy of multi.ico already left in tmp.
            Assert.Contains("3 icons, from 0", Browser.Text(browser.Post("iconProcessor.aspx", "filePath", "multi.ico", "iconSize", "16", "iconNum", "", "iconIndex", "0", "myAction", "NewFile")));

            page = Upload(browser, "iconProcessor.aspx", Program("win32icon", "multi.ico"), "filePath", "", "iconSize", "48", "iconNum", "", "iconIndex", "0", "myAction", "NewFile");
            Assert.Contains("1 icons, from 0", page);
            // Byte 6 is the width field of the first directory entry after the 6-byte ICO header,
            // so 48 shows the requested size was written.
            Assert.Equal(48, File.ReadAllBytes(IconFile(page, 0))[6]);
            // Another user's icons, made meanwhile, leave this user's files as they were.
            Browser other = portal.SignedIn("TEST", "cidyu1", "CidPw1");
            Assert.Contains("1 icons, from 0", Browser.Text(other.Post("iconProcessor.aspx", "filePath", "multi.exe", "iconSize", "16", "iconNum", "", "iconIndex", "0", "myAction", "NewFile")));
            // The other user asked for size 16, yet this user's file still reads 48.
            Assert.Equal(48, File.ReadAllBytes(IconFile(page, 0))[6]);

            string text = Path.Combine(Directory.CreateTempSubdirectory("vap-txt").FullName, "readme.txt");
            File.WriteAllText(text, "no icons here");
            Assert.Contains("No Icon was created.", Upload(browser, "iconProcessor.aspx", text, "filePath", "", "iconSize", "32", "iconNum", "", "iconIndex", "0", "myAction", "NewFile"));

            string old = Path.Combine(portal.Site, "tmp", "readme.txt"), recent = Path.Combine(portal.Site, "tmp", "multi.ico");
            // Set 30 minutes into the past; the next GET of the page clears that file but keeps
            // multi.ico, which was written during this test.
            File.SetLastWriteTime(old, DateTime.Now.AddMinutes(-30));
            browser.Get("iconProcessor.aspx");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void IconBrowserWalksFoldersAndPagesThroughAProgramsIcons()
        {
            Browser browser = portal.SignedIn("TEST", "annaho", "AnnPw1");
            string folder = Path.GetDirectoryName(Program("win32res", "icons.res"));
            // SearchFolder takes the parent path and the subfolder name to open the folder holding
            // icons.exe.
            string page = Browser.Text(browser.Post("browseIcons.aspx", "file_path", Path.GetDirectoryName(folder), "myAction", "SearchFolder", "dir_list", Path.GetFileName(folder)));
            // The pages' own paths, with the Windows separator the page puts in.
            static string Shown(string page, string pattern) => WebUtility.HtmlDecode(Regex.Match(page, pattern).Groups[1].Value);
            page = Browser.Text(browser.Post("browseIcons.aspx", "file_path", Shown(page, "name=\"file_path\" value=\"([^\"]*)\""), "myAction", "NewFile",
                "file_list", Shown(page, "<option value=\"([^\"]*)\">icons.exe</option>")));
            // The first page shows icons 0 to 19, 20 per page, so the icon numbered 19 must be
            // linked.
            Assert.Contains("25 icons, from 0", page);
            Assert.Matches("/icons/icon_(\\w+_)?19\\.ico\"", page);
            string many = Shown(page, "name=\"file_path\" value=\"([^\"]*)\"");
            page = Browser.Text(browser.Post("browseIcons.aspx", "file_path", many, "myAction", "Next", "iconNum", "25", "iconIndex", "0"));
            // Next from index 0 shows icons 20 to 24, linked as 0 to 4, so 4 is present and 5
            // absent.
            Assert.Contains("25 icons, from 20", page);
            Assert.Matches("/icons/icon_(\\w+_)?4\\.ico\"", page);
            Assert.DoesNotMatch("/icons/icon_(\\w+_)?5\\.ico\"", page);
            // Previous from index 20 goes back to the first page.
            Assert.Contains("25 icons, from 0", Browser.Text(browser.Post("browseIcons.aspx", "file_path", many, "myAction", "Previous", "iconNum", "25", "iconIndex", "20")));
        }

        [Fact]
        public void FileBrowserListsFoldersAndFiles()
        {
            Browser browser = portal.SignedIn("TEST", "annaho", "AnnPw1");
            Assert.Contains("value=\"" + Data + "\"", Browser.Text(browser.Get("browseFiles.aspx?current_path=" + Data)));
            // The page method answers with entries of the form path|flag, where 1 marks a folder
            // and 0 a file, as the assertions below show.
            string Files(string folder) => Browser.Text(browser.Send(new HttpRequestMessage(HttpMethod.Post, Portal.Url("GetFilesAndFolders.aspx/GetFiles"))
                { Content = new StringContent("{\"currentFolder\":\"" + folder + "\"}", Encoding.UTF8, "application/json") }));
            // The folder the browser keeps to is the setting BrowseFilesFolder; the application restarts when web.config changes.
            string config = Path.Combine(portal.Site, "web.config"), tests = Path.Combine(Portal.Top, "tests"), entries = "";
            // The setting is added only when missing, so a rerun does not write it twice.
            if (!File.ReadAllText(config).Contains("BrowseFilesFolder"))
                File.WriteAllText(config, File.ReadAllText(config).Replace("<appSettings>", "<appSettings><add key=\"BrowseFilesFolder\" value=\"" + tests + "\" />"));
            // Tries at most 60 times; the Thread.Sleep in the iterator waits 500 ms after each
            // listing that lacks the data folder.
            for (int i = 0; i < 60 && !entries.Contains(Data + "|1"); i++, Thread.Sleep(500)) entries = Files(tests);
            Assert.Contains(Data + "|1", entries);
            Assert.Contains(Path.Combine(tests, "FileTests.cs") + "|0", entries);
            Assert.Contains(Path.Combine(Data, "multi.ico") + "|0", Files(Data));
            // Listing the folder above the configured one must not return tests as a folder.
            Assert.DoesNotContain(tests + "|1", Files(Portal.Top));
        }

        [Fact]
        public void PdfIsDownloadedOnlyFromTmp()
        {
            Browser browser = portal.SignedIn("TEST", "annaho", "AnnPw1");
            File.WriteAllText(Path.Combine(portal.Site, "tmp", "report.pdf"), "%PDF-1.4 report");
            HttpResponseMessage response = browser.Post("PdfDownload.aspx", "PdfFile", "report.pdf");
            // A PDF in tmp comes back unchanged with the application/pdf content type.
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("%PDF-1.4 report", Browser.Text(response));

            File.WriteAllText(Path.Combine(portal.Site, "secret.pdf"), "%PDF-1.4 secret");
            // secret.pdf sits one level above tmp, and neither the / nor the \ form of the name
            // may return its content.
            Assert.DoesNotContain("secret", Browser.Text(browser.Post("PdfDownload.aspx", "PdfFile", "../secret.pdf")));
            Assert.DoesNotContain("secret", Browser.Text(browser.Post("PdfDownload.aspx", "PdfFile", @"..\secret.pdf")));
        }
    }
}
