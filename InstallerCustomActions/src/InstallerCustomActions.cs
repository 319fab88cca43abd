/*
 * Adds custom install steps for a web application hosted in IIS. Install registers ASP.NET script
 * maps for the site's virtual directory through aspnet_regiis, then sets the application pool and
 * default document through the IIS metabase. Commit puts back a database and web.config that an
 * earlier uninstall moved aside, grants directory permissions, writes a Start Menu internet
 * shortcut and copies and launches a PDF writer setup script. Uninstall moves the database and
 * config aside and deletes the shortcut, so the next install's Commit can restore them. All inputs
 * come from Context.Parameters.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.DirectoryServices;
using System.Threading;

namespace InstallerCustomActions
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find this class and call its Install, Commit,
    /// Rollback and Uninstall overrides.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class InstallerCustomActions : Installer
    {
        private string targetVDir;
        private string startMenuFolder;
        /// <summary>
        /// Written by both BackupConfigFiles and RestoreOriginalConfig, but each method recomputes
        /// it before reading, so neither depends on the other having run first.
        /// </summary>
        private string dbFile_bak;
        private string dbFile;
        /// <summary>
        /// Created by InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public InstallerCustomActions()
        {
            InitializeComponent();
        }

        //Install
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Both values come from the custom action data; targetsite is a metabase path such as
            // "/LM/W3SVC/1".
            string targetSite = Context.Parameters["targetsite"];
            string targetVDir = Context.Parameters["targetvdir"];

            if (targetSite == null)
            { throw new InstallException("IIS Site Name Not Specified!"); }
            if (targetSite.StartsWith("/LM/"))
            {
                targetSite = targetSite.Substring(4);
            }
            try
            {
                RegisterScriptMaps(targetSite, targetVDir);
                string domain = "localhost";
                string targetApplicationPool = Context.Parameters["targetapppool"];
                AssignApplicationPool(domain + "/" + targetSite, targetVDir, targetApplicationPool);               
            }
            catch (Exception ex)
            {               
                // Errors are shown and not rethrown, so Install still returns normally and the
                // setup goes on.
                MessageBox.Show(ex.Message);
            }
        }

        //Commit
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            // The code expects targetdir to end with a backslash: the icon path is appended to it
            // directly and MakeLocalhostLinks compares it against a path ending in a backslash.
            string targetDir = Context.Parameters["targetdir"];

            // Restoring runs before the permissions and shortcut steps, and errors here are not
            // caught, so a failed move ends Commit before the later steps.
            RestoreOriginalConfig(targetDir);  

            SetPermissions(targetDir);

            string targetSite = Context.Parameters["targetsite"];
            string targetVDir = Context.Parameters["targetvdir"];
            string programMenuFolder = Context.Parameters["programMenuFolder"];
            CreateStartMenu(targetDir, targetVDir, targetSite, programMenuFolder, savedState);

            string originalDatabase = Context.Parameters["originalDatabase"];
            // For an originalDatabase of "D:\setup\vaportal.mdb", sourceDir is "D:\setup", where
            // the VAPortalPDF folder is looked for.
            string sourceDir = Path.GetDirectoryName(originalDatabase);

            InstallGhostscriptPDF(sourceDir, targetDir);     
                     
        }
  
        /// <summary>
        /// Only the base rollback runs; the IIS settings, permissions and copied files from Install
        /// and Commit are left as they are.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }
       
        //Uninstall
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                string targetDir = Context.Parameters["targetdir"];               
                // The data and config files are moved out before base.Uninstall runs, and the
                // catch below still lets base.Uninstall run if this fails.
                BackupConfigFiles(targetDir); 
 
                string programMenuFolder = Context.Parameters["programMenuFolder"];              
                RemoveCustomMenu(programMenuFolder);
         
            }       

            catch (Exception ex)
            {               
                MessageBox.Show(ex.Message);
            }

            base.Uninstall(savedState);
        }

        /// <summary>
        /// Moves App_Data\vaportal.mdb to CommonApplicationData\Microsoft\vaportal_bak.mdb and
        /// web.config to web_bak.config in that same folder, which is where RestoreOriginalConfig
        /// looks. File.Move throws if a backup of that name already exists, and Uninstall then
        /// shows the message.
        /// </summary>
        private void BackupConfigFiles(string targetDir)
        {
            string dataDirPath = System.IO.Path.Combine(targetDir, "App_Data");
            dbFile = System.IO.Path.Combine(dataDirPath, "vaportal.mdb");
            string config_path = System.IO.Path.Combine(targetDir , "web.config");
            string commonDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft");  
            string web_bak = System.IO.Path.Combine(commonDir, "web_bak.config");

            if (File.Exists(dbFile))
            {
                dbFile_bak = System.IO.Path.Combine(commonDir, "vaportal_bak.mdb");
                System.IO.File.Move(dbFile, dbFile_bak);
            }

            if (File.Exists(config_path))
            {
                System.IO.File.Move(config_path, web_bak);
            }   
        }
        
        /// <summary>
        /// Moves each backup over the installed copy; the installed file is deleted first because
        /// File.Move will not overwrite an existing file. If there is no backup, the installed file
        /// stays as it is.
        /// </summary>
        private void RestoreOriginalConfig(string targetDir)
        {
            string commonDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft");
            
            dbFile_bak = System.IO.Path.Combine(commonDir, "vaportal_bak.mdb");
            dbFile = System.IO.Path.Combine(targetDir, "App_Data\\vaportal.mdb");
            if (!String.IsNullOrEmpty( dbFile_bak ) && File.Exists(dbFile_bak))
            {
                if (File.Exists(dbFile)) { File.Delete(dbFile); }
                System.IO.File.Move(dbFile_bak, dbFile);
            }            
           
            string config_path = System.IO.Path.Combine(targetDir, "web.config");
            string web_bak = System.IO.Path.Combine(commonDir, "web_bak.config");

            if (File.Exists(web_bak))
            {
                if (File.Exists(config_path)) File.Delete(config_path);
                System.IO.File.Move(web_bak, config_path);
            }           
        }

        private void SetPermissions(string targetDir)
        {
            // Sets the access control on a directory.
            DirectorySecurity dSecurity = Directory.GetAccessControl(targetDir);

            // One DirectorySecurity, read once from targetDir, collects every rule below, so each
            // SetAccessControl call writes targetDir's existing entries plus all rules added so
            // far. Each empty catch lets a failed step be skipped while the next one still runs.
            try
            {
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "ASPNET", FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                dSecurity.AddAccessRule(rule);
                Directory.SetAccessControl(targetDir, dSecurity);
            }
            catch (Exception e) { }

            try
            {
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "Network Service", FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                dSecurity.AddAccessRule(rule);
                Directory.SetAccessControl(targetDir, dSecurity);
            }
            catch (Exception e) { }

            try
            {
                // InheritOnly together with the inherit flags gives Full Control to the subfolders
                // and files of the target, not to the target folder itself.
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "Network Service", FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly, AccessControlType.Allow);

                dSecurity.AddAccessRule(rule);

                // The DirectoryInfo is only used to get the absolute path of App_Data.
                DirectoryInfo db_dir = new DirectoryInfo( Path.Combine(targetDir, "App_Data"));
                Directory.SetAccessControl(db_dir.FullName, dSecurity);
            }

            catch (Exception e) { }

            try
            {
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "Network Service", FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly, AccessControlType.Allow);  

                dSecurity.AddAccessRule(rule);

                DirectoryInfo log_dir = new DirectoryInfo(Path.Combine(targetDir, "logs"));
                Directory.SetAccessControl(log_dir.FullName, dSecurity);
            }
            catch (Exception e) { }

            try
            {
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "Network Service", FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly, AccessControlType.Allow);

                dSecurity.AddAccessRule(rule);

                DirectoryInfo tmp_dir = new DirectoryInfo(Path.Combine(targetDir, "tmp"));             
                Directory.SetAccessControl(tmp_dir.FullName, dSecurity);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Runs the .NET 2.0 aspnet_regiis from under %SystemRoot% with -s, which installs the
        /// ASP.NET script maps at the given metabase path and below it, with no window shown.
        /// </summary>
        private void RegisterScriptMaps(string targetSite, string targetVDir)
        {
            string systemRoot = Environment.GetEnvironmentVariable("SystemRoot");

            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = Path.Combine(systemRoot, @"Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe");          
            processInfo.Arguments = string.Format(@"-s {0}/ROOT/{1}", targetSite, targetVDir);
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            // The registration is waited on, so the later steps run after it has finished.
            using (Process process = Process.Start(processInfo))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Opens the virtual directory's metabase node through ADSI, sets AppPoolId and DefaultDoc,
        /// and CommitChanges writes both at once. Errors are only shown, so Install goes on.
        /// </summary>
        private void AssignApplicationPool(string targetSite, string targetVDir, string appPool)
        {
            try
            {
                string adPath = String.Format( "IIS://{0}/ROOT/{1}", targetSite, targetVDir);
                DirectoryEntry vdirEntry = new DirectoryEntry(adPath);

                vdirEntry.Properties["AppPoolId"].Value = appPool;
                vdirEntry.Properties["DefaultDoc"].Value = "Default.aspx";
                vdirEntry.CommitChanges();
            }
            catch (Exception e) 
            { 
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Here targetSite still has its "/LM" prefix, so Substring(3) turns "/LM/W3SVC/1" into
        /// "/W3SVC/1". Only the first ServerBindings entry, in the form "ip:port:host", is read.
        /// </summary>
        private string GetWebsitePort(string targetSite)
        {
            string port = "80";
            try
            {
                string siteName = targetSite.Substring(3);
                DirectoryEntry websiteObj = new DirectoryEntry("IIS://localhost" + siteName);
                port = websiteObj.Properties["ServerBindings"][0].ToString();

                // For the binding ":8080:", s is 0 and n is 5, so Substring(1, 4) gives "8080". If
                // the site lookup or reading the binding fails, "80" is returned.
                int s = port.IndexOf(":");
                int n = port.IndexOf(":", s + 1);
                port = port.Substring(s + 1, n - s - 1);
            }
            catch(Exception e)
            { 
            }

            return port;
        }

        /// <summary>
        /// Reads the Path of the site's ROOT node and returns false, after a message box, unless
        /// the install folder is exactly that root plus the virtual directory. Metabase errors are
        /// not caught and pass up through Commit.
        /// </summary>
        private bool MakeLocalhostLinks(string TargetDir, string TargetVDir, string targetSite)
        {
            string siteName = targetSite.Substring(3);
            DirectoryEntry websiteObj = new DirectoryEntry("IIS://localhost" + siteName + "/ROOT");
            string indexPath = websiteObj.Properties["Path"][0].ToString();

            bool succeed = true;
            // TargetDir must equal the site root, then a backslash, then the virtual directory and
            // a trailing backslash, compared case-insensitively. For example, root
            // "C:\inetpub\wwwroot" and vdir "VAPortal" match only "C:\inetpub\wwwroot\VAPortal\".
            if (string.Compare( indexPath + "\\" + TargetVDir + "\\", TargetDir , true ) != 0)
            {
                MessageBox.Show("Could not create Start Menu links", "Installer");
                succeed = false;
            }
            return succeed;
        }

        /// <summary>
        /// The shortcut is written only if a VAPortal folder already exists under programMenuFolder
        /// and the install folder matches the site root; otherwise nothing is written and no error
        /// is raised.
        /// </summary>
        private void CreateStartMenu(string TargetDir, string TargetVDir, string targetSite, string programMenuFolder, IDictionary savedState)
        {
            string VAPortalFolder = Path.Combine(programMenuFolder, @"VAPortal\");
            string port = GetWebsitePort(targetSite);          

            //Create start menu links for localhost url only
            if (Directory.Exists(VAPortalFolder) && MakeLocalhostLinks( TargetDir, TargetVDir, targetSite))
            {               
                string VAPortalurl = VAPortalFolder + "Go to VAPortal HomePage.url";
                if (File.Exists(VAPortalurl))
                {
                    File.Delete(VAPortalurl); 
                }
                
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(VAPortalurl))
                {
                    file.WriteLine("[InternetShortcut]");
                   
                    if (port.Equals("80"))
                        file.WriteLine("URL=http://localhost/" + TargetVDir + "/Default.aspx");
                    else
                        file.WriteLine("URL=http://localhost:" + port + "/" + TargetVDir + "/Default.aspx");                    
                    
                    file.WriteLine("IconFile=" + TargetDir + "images\\favicon.ico");
                    file.WriteLine("IconIndex = 0");
                    // Stores the shortcut path under "BeginLinkPath" in the installer's saved
                    // state; nothing in this class reads it back.
                    savedState.Add("BeginLinkPath", VAPortalurl);
                }               
            }         
        }

        /// <summary>
        /// Deletes only the shortcut file and leaves the VAPortal Start Menu folder in place.
        /// </summary>
        private void RemoveCustomMenu(string programMenuFolder)
        {
            string VAPortalurl = Path.Combine(programMenuFolder, @"VAPortal\Go to VAPortal HomePage.url");
            if (File.Exists(VAPortalurl))
            {
                File.Delete(VAPortalurl); 
            }
        }

        private void InstallGhostscriptPDF(string sourceDir, string targetDir)
        {
            //Install GhostScript PDF Writer
            string VAPortalPDFDir = Path.Combine(sourceDir, "VAPortalPDF");
            
            string installPdfWriterFile = VAPortalPDFDir + "\\gs\\bin\\installPDFWriter.cmd";

            // The step runs only if a VAPortal PDF package with its install script sits next to
            // the original database; otherwise it is skipped without a message.
            if (Directory.Exists(VAPortalPDFDir) && File.Exists(installPdfWriterFile))
            {
                try
                {
                    // The package is copied into the install folder, and the script runs from that copy.
                    CopyDirectory(VAPortalPDFDir, Path.Combine( targetDir, "VAPortalPDF"));

                    // Points at the script inside the copied folder, not the one in the source
                    // package.
                    installPdfWriterFile = Path.Combine(targetDir, "VAPortalPDF\\gs\\bin\\installPDFWriter.cmd");
                    
                    InstallPDFWriter(installPdfWriterFile);
                    
                }
                catch (Exception e)
                {
                   
                    MessageBox.Show(e.Message);                  
                }
            }
        }

        /// <summary>
        /// Copies Src into Dst recursively, creating folders as needed and overwriting files that
        /// already exist.
        /// </summary>
        private void CopyDirectory(string Src, string Dst)
        {
            // A trailing separator is added so each entry's file name can be appended straight to
            // Dst.
            if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                Dst += Path.DirectorySeparatorChar;

            if (!Directory.Exists(Dst))
                Directory.CreateDirectory(Dst);

            // GetFileSystemEntries returns both files and folders, so each entry is tested with
            // Directory.Exists to choose between recursing and copying.
            String[] Files = Directory.GetFileSystemEntries(Src);

            foreach (String Element in Files)
            {
                // Sub directories
                if (Directory.Exists(Element))
                    CopyDirectory(Element, Dst + Path.GetFileName(Element));
                // Files in directory
                else
                    File.Copy(Element, Dst + Path.GetFileName(Element), true);
            }
        }

        /// <summary>
        /// Starts the script hidden, with its own folder as working directory so relative paths
        /// inside it resolve there. It does not wait, so Commit can return while the script is
        /// still running.
        /// </summary>
        private void InstallPDFWriter(string executedFile)
        {
            try
            {
                Process proc = new Process();

                ProcessStartInfo procStartInfo = new ProcessStartInfo(executedFile);
                procStartInfo.WorkingDirectory = Path.GetDirectoryName(executedFile);
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                procStartInfo.CreateNoWindow = true;
                procStartInfo.UseShellExecute = false; // Do not use OS shell
                proc.StartInfo = procStartInfo;
                proc.Start();                
            }
            catch (Exception ex)
            {
                // Passes any start failure to InstallGhostscriptPDF, which shows it in a message
                // box.
                throw ex;
            }
        }

        /// <summary>
        /// Releases the component container before the base installer is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
