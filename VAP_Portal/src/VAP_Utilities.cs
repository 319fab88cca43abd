/*
 * Static helpers for a web portal: listing files, building OLE DB and LDAP connection strings,
 * resolving domains and domain controllers, impersonating a Windows account, extracting icons,
 * handling the default printer, filtering apps by group, and reading account flags and times.
 * Domain helpers share one entry shape, "dnsName|server|NetBIOSName". EnumerateDomains and
 * GetAllDomains_trusted build entries in that shape, and getLDAPConnectionString, getLdapBasePath
 * and getDomainController search a list of them. Impersonation is the only instance state:
 * impersonateValidUser stores a context that undoImpersonation reverts, so both must run on the
 * same object, in that order. Many native and directory failures are logged and turned into empty,
 * zero or null results.
 */
using System;
using System.Configuration;
using System.Security;

using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Drawing;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Drawing.Printing;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

using System.Runtime.Remoting;
using VAP_Portal;
using System.Net;
using System.Globalization;
using System.Threading;

using Common.Logging;
using System.Dynamic;

namespace VAP_Portal
{
    /// <summary>
    /// Summary description for VAP_Utilities.
    /// </summary>
    public class VAP_Utilities
    {
		/// <summary>
		/// Holds no state of its own; an instance is only needed for the impersonation pair, which
		/// shares the impersonationContext field.
		/// </summary>
		public VAP_Utilities()
		{
		}

        public static string[] getFiles(string folder,string filters, System.IO.SearchOption option)
        {
            //split all filters
            List<string> lstFiles = new List<string>();
            // Each '|' separated pattern is searched on its own, so "*.exe|*.lnk" makes two
            // Directory.GetFiles calls. A file matched by two patterns is listed twice.
            foreach (string filter in filters.Split(new char[]{'|'}))
            {
                lstFiles.AddRange(Directory.GetFiles(folder, filter, option));
            }

            //sort files by name
            lstFiles.Sort();

            return lstFiles.ToArray();
        }
        
        public static string getConnectionString(string appRootPath)
        {
            StringBuilder sbDBConn;

            // The database password in the settings is stored encrypted and is decrypted with this
            // TripleDESImpl before it is put into the connection string.
            TripleDESImpl tdes = new TripleDESImpl("YOUR_DATABASE_KEY","YOUR_SALT");
            sbDBConn = new StringBuilder("Provider=")
                        .Append(System.Configuration.ConfigurationManager.AppSettings["myDBProvider"])
                        .Append(";Data Source=")
                        .Append(appRootPath)
                        .Append(System.Configuration.ConfigurationManager.AppSettings["myDBFilePath"])
                        .Append(";Jet OLEDB:Database Password=")
                        .Append(tdes.Decrypt(System.Configuration.ConfigurationManager.AppSettings["myDBPassword"]))
                        .Append(";");
            return sbDBConn.ToString();
        }

        public static string getLDAPConnectionString(string strName)
        {            
            // ConfigurationManager.ConnectionStrings returns null for an unknown name, so a
            // missing entry throws a NullReferenceException here rather than returning null.
            string strConn = System.Configuration.ConfigurationManager.ConnectionStrings[strName].ConnectionString;
            return strConn;
        }

        public static string getLDAPConnectionString(ArrayList all_domains, string NetBIOSName)
        {
            string theDomain="";
            // This is the fallback result: the local machine's WinNT provider path, used when no
            // entry matches or the match is a "WinNT:" entry.
            string server = "WinNT://" + System.Environment.MachineName;
            
            foreach (string ldap_fqn in all_domains)
            {
                // Matching is on the third field, so NetBIOSName "X" finds "a.b.c|srv|X". The
                // leading '|' keeps "X" from matching an entry that ends in "YX".
                if (ldap_fqn.EndsWith("|" + NetBIOSName))
                {
                    theDomain = ldap_fqn;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(theDomain))
            {
                string[] items = theDomain.Split(new char[] { '|' });
                if (!items[1].Equals("WinNT:"))
                {
                    server = "LDAP://" + items[1] + "/DC=" + items[0].Replace(".", ",DC=");
                }
            }
            return server;
        }

        public static string getLdapBasePath(ArrayList all_domains, string NetBIOSName)
        {
            string theDomain = "";
            string path = "";

            // Null or empty input returns an empty path instead of throwing inside the loop.
            if (all_domains == null || all_domains.Count == 0 || string.IsNullOrEmpty(NetBIOSName))
            {
                return path;
            }

            foreach (string ldap_fqn in all_domains)
            {
                if (ldap_fqn.EndsWith("|" + NetBIOSName))
                {
                    theDomain = ldap_fqn;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(theDomain))
            {
                string[] items = theDomain.Split(new char[] { '|' });
                if (!items[1].Equals("WinNT:"))
                {
                    // Points at the default Users container, so "a.b.c|srv|X" gives
                    // "CN=Users,DC=a,DC=b,DC=c". A WinNT entry or no match leaves the result
                    // empty.
                    path = "CN=Users,DC=" + items[0].Replace(".", ",DC=");
                }
            }
            return path;
        }

        public static string getDomainController(ArrayList all_domains, string domain_FQN)
        {   
            string theDomain = "";
            string DC = "";

            // When there is nothing to search, the input name itself is returned as the server. A
            // search that finds no match returns an empty string instead.
            if (all_domains == null || all_domains.Count==0 || string.IsNullOrEmpty(domain_FQN))
            {
                return domain_FQN;
            }
            
            foreach (string ldap_fqn in all_domains)
            {
                // This is a prefix match on the whole entry, so "a.b" also matches an entry for
                // "a.bc.d" if that entry comes first in the list.
                if (ldap_fqn.StartsWith(domain_FQN))
                {
                    theDomain = ldap_fqn;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(theDomain))
            {
                string[] items = theDomain.Split(new char[] { '|' });
                // The second field is the server name. For the "This Computer" entry added by
                // EnumerateDomains, this is "WinNT:".
                DC = items[1];
            }
            return DC;
        }
        
        #region Impersonaction
        /// <summary>
        /// LogonUser logon types and the provider value. impersonateValidUser passes
        /// LOGON32_LOGON_NETWORK and LOGON32_PROVIDER_DEFAULT.
        /// </summary>
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        public const int LOGON32_LOGON_NETWORK = 3;
        public const int LOGON32_LOGON_BATCH = 4;
        public const int LOGON32_LOGON_SERVICE = 5;
        public const int LOGON32_LOGON_UNLOCK = 7;
        public const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        public const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        public const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Set by impersonateValidUser on success and read by undoImpersonation, which ends that
        /// impersonation.
        /// </summary>
        WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// ANSI entry point taking the token by ref. impersonateValidUser calls this declaration
        /// rather than LogonUser below.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int LogonUserA(String lpszUserName,
            String lpszDomain,
            String lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);
        /// <summary>
        /// Duplicates a token at a given impersonation level; impersonateValidUser passes level 2.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);
        
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int LogonUser(
            // Specifies the name of the user. This is the name of the user account to log on to. 
            // If you use the UPN format, user@DNS_domain_name, the lpszDomain parameter must be NULL.
            string lpszUsername,
            // Specifies the domain or server. This is the name of the domain or server whose account database contains the lpszUsername account. 
            // If this parameter is NULL, the user name must be specified in UPN format. If this parameter is ".", the server will only check the built-in account database. 
            // If this parameter is NULL, the function validates the account by using the domain name specified in DNS format by the domain parameter.
            string lpszDomain,
            // Specifies the plaintext password for the user account specified by lpszUsername.
            string lpszPassword,
            // Specifies the type of logon operation to perform.
            int dwLogonType,
            // Specifies the logon provider.
            int dwLogonProvider,
            // Receives a handle to a primary token that represents the specified user. 
            // You can use the returned token in calls to the CreateProcessAsUser, ImpersonateLoggedOnUser, and other similar functions.
            out IntPtr phToken
        );

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int ImpersonateLoggedOnUser(
           // Handle to an access token representing a logged-on user's logon session. 
           // This handle is typically returned by calling the LogonUser function. 
           // This handle can also be returned by calling the CreateRestrictedToken, DuplicateToken, or DuplicateTokenEx function. 
           // This handle must have TOKEN_QUERY and TOKEN_IMPERSONATE access if it is an impersonation token, or TOKEN_QUERY and TOKEN_DUPLICATE access if it is a primary token. 
           // For more information, see Access Rights for Access-Token Objects.
           IntPtr hToken
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        extern static int CloseHandle(IntPtr hObject);

        /// <summary>
        /// Reverts any current impersonation first, logs the account on with a network logon,
        /// duplicates the token at level 2, and impersonates through a WindowsIdentity built from
        /// the duplicate. Returns true only when every step succeeds and a context was stored.
        /// </summary>
        public bool impersonateValidUser(String userName, String domain, String password)
        {
            WindowsIdentity tempWindowsIdentity;
            IntPtr admin_token = IntPtr.Zero;
            IntPtr admin_token_duplicate = IntPtr.Zero;

            if (RevertToSelf() && LogonUserA(userName, domain, password, LOGON32_LOGON_NETWORK,
                LOGON32_PROVIDER_DEFAULT, ref admin_token) != 0)
            {
                    if (DuplicateToken(admin_token, 2, ref admin_token_duplicate) != 0)
                    {
                        // The identity is disposed right after Impersonate, and both raw handles
                        // are closed. The stored context keeps the impersonation in effect until
                        // undoImpersonation.
                        tempWindowsIdentity = new WindowsIdentity(admin_token_duplicate);
                        impersonationContext = tempWindowsIdentity.Impersonate();
                        tempWindowsIdentity.Dispose();
                        if (impersonationContext != null)
                        {
                            CloseHandle(admin_token);
                            CloseHandle(admin_token_duplicate);
                            return true;
                        }
                    }
            }

            // A failure at any step ends here, and only handles that were actually opened are
            // closed.
            if (admin_token != System.IntPtr.Zero) 
                CloseHandle(admin_token);

            if (admin_token_duplicate != System.IntPtr.Zero) 
                CloseHandle(admin_token_duplicate);

            return false;
        }

        public void undoImpersonation()
        {
            // Needs a prior successful impersonateValidUser on this same instance, because it uses
            // the context stored by that call.
            impersonationContext.Undo();
        }
        #endregion

        #region Icon
        
        [DllImport("shell32.dll")]
        internal static extern int ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

        /// <summary>
        /// Native export from a separate IconsExtractor library. With null arrays and a zero
        /// maximum, getIconNumber calls it to count icons; with an array, getIcons calls it to fill
        /// that array with handles.
        /// </summary>
        [DllImport("IconsExtractor.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetIcons([MarshalAs(UnmanagedType.LPTStr)] String pFileName, int iconIndex, int cxIcon, int cyIcon,
            IntPtr[] phicon, UIntPtr[] piconid, uint maxIcons, uint flags);

        //Destroys an icon and frees any memory the icon occupied.
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int DestroyIcon(IntPtr hIcon);

        public static int getIconNumber(string filePath)
        {
            int iconCount = 0;

            try
            {
                // No output arrays and a maximum of 0 are passed, so the call's return value is
                // taken as the icon count. A thrown exception is logged, and the count stays 0.
                iconCount = GetIcons(filePath, 0, 32, 32, null, null, 0, 2);
                
            }
            catch (System.Exception ex)
            {
                log.Error("GetIcons count error: " + ex.Message);
            }
            return iconCount;
        }

        /// <summary>
        /// extract icons from a file(exe/dll/ico)
        /// </summary>
        /// <param name="filePath">full path of the file(exe/dll/ico and others)</param>
        /// <param name="iconIndex">from 0</param>
        public static IntPtr[] getIcons(string filePath, int iconIndex, int iconNum, int iconSize)
        {
            IntPtr[] phicon = null;

            // A request for zero or fewer icons returns null without calling native code.
            if (iconNum < 1) return null;

            // Sizes outside 16 to 72 pixels fall back to 32, so a request of 128 yields 32x32
            // icons.
            if (iconSize < 16 || iconSize > 72) iconSize = 32;

            // The new array starts as all IntPtr.Zero, so any slot the native call does not write
            // stays zero.
            phicon = new IntPtr[iconNum];
            try
            {
                GetIcons(filePath, iconIndex, iconSize, iconSize, phicon, null, (uint)iconNum, 2);
            }
            catch (System.Exception ex)
            {
                log.Error("GetIcons error: " + ex.Message);
                // On an exception the whole result is dropped and null is returned, the same as
                // for a bad count.
                phicon = null;
            }
            return phicon;
        }

        #endregion

        #region network

        /// <summary>
        /// Enumerates servers visible on the network. A null ServerName means the local computer
        /// runs the query, and a null domain means the primary domain.
        /// </summary>
        [DllImport("Netapi32", CharSet = CharSet.Auto, SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int NetServerEnum(
        string ServerName, // must be null
        int dwLevel,
        ref IntPtr pBuf,
        int dwPrefMaxLen,
        out int dwEntriesRead,
        out int dwTotalEntries,
        int dwServerType,
        string domain, // null for login domain
        out int dwResumeHandle
        );

        [DllImport("Netapi32", SetLastError = true), SuppressUnmanagedCodeSecurity]
        public static extern int NetApiBufferFree(
        IntPtr pBuf);

        /// <summary>
        /// Sequential layout mirroring the native level-100 record: a platform id followed by a
        /// wide-string pointer, which PtrToStructure turns into a managed string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct _SERVER_INFO_100
        {
            internal int sv100_platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string sv100_name;
        }
        
        public static string getRootURL(System.Web.HttpRequest request)
        {
            StringBuilder sb;
            string appPath = request.ApplicationPath;
            if(!appPath.EndsWith("/"))
            {
                appPath += "/";
            }

            // Only a value equal to "ON" after uppercasing counts as secure; any other value gives
            // http. If the variable is absent, ToUpper is called on null and throws.
            if(request.ServerVariables["HTTPS"].ToUpper().Equals("ON"))
            {
                sb = new StringBuilder("https://");
            }else
            {
                sb = new StringBuilder("http://");
            }

            sb.Append(request.ServerVariables["HTTP_HOST"]);
            sb.Append(appPath);
            return sb.ToString();
        }
        #endregion

        #region Domain Operation

        /// <summary>
        /// Prefers the domain's PDC role owner as the server. If the domain cannot be reached
        /// through the directory API, it falls back to the first address DNS returns for the name,
        /// as text.
        /// </summary>
        private static string GetDomainController(string domain)
        {
            string LDAPsvr = domain;
            try
            {
                DirectoryContext dc = new DirectoryContext(
                    DirectoryContextType.Domain, domain);

                System.DirectoryServices.ActiveDirectory.Domain objDomain =
                    System.DirectoryServices.ActiveDirectory.Domain.GetDomain(dc);
                LDAPsvr = objDomain.PdcRoleOwner.ToString();
            }
            catch (System.Exception ex)
            {
                log.Debug("domain: " + domain + ",Exception: " + ex.Message);
                // This fallback is outside the try, so a failed DNS lookup throws to the caller.
                LDAPsvr = Dns.GetHostEntry(domain).AddressList[0].ToString();
            }
            return LDAPsvr;
        }

        /// <summary>
        /// Binds to the Partitions container of the configuration partition and returns the
        /// NetBIOSName of the child whose nCName equals ldap_path. Returns an empty string when no
        /// child matches.
        /// </summary>
        private static string GetNetBIOSName(string ldap_server, string ldap_path)
        {
            string netBIOSName = "";

            DirectoryEntry entPart = new DirectoryEntry(
               "LDAP://" + ldap_server + "/CN=Partitions,CN=Configuration," + ldap_path);

            foreach (DirectoryEntry child in entPart.Children)
            {
                // A child without an nCName value makes the [0] index throw, because the loop has
                // no guard.
                if ((string)child.Properties["nCName"][0] == ldap_path)
                {
                    netBIOSName = (string)child.Properties["NetBIOSName"][0];
                    break;
                }
            }
            if(entPart!=null) entPart.Dispose();

            return netBIOSName;
        }

        /// <summary>
        /// Walks every domain of the current forest. For each it adds "name|domain
        /// controller|NetBIOS name", then the trusted domains found under it. An error stops the
        /// walk, is logged, and the entries gathered so far are kept.
        /// </summary>
        public static ArrayList EnumerateDomains()
        {
            ArrayList domainsList = new ArrayList();
            try
            {
                Forest currentForest = Forest.GetCurrentForest();
                DomainCollection myDomains = currentForest.Domains;
                foreach (Domain objDomain in myDomains)
                {
                    DomainController ldapServer = objDomain.FindDomainController();
                    DirectoryEntry ldapDomain = objDomain.GetDirectoryEntry();
                    string ldapPath = ldapDomain.Path.Substring(ldapDomain.Path.LastIndexOf('/') + 1);
                    domainsList.Add(objDomain.Name + "|" + ldapServer.Name + "|" + GetNetBIOSName(ldapServer.Name, ldapPath));

                    domainsList.AddRange(GetAllDomains_trusted(ldapDomain.Path));
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

            // This entry is added even after an error, so the list is never empty. Its "WinNT:"
            // server field is the one the lookup methods above test for.
            domainsList.Add("This Computer" + "|WinNT:|" + System.Environment.MachineName);
            return domainsList;
        }

        /// <summary>
        /// get all the trusted domains below the given LDAP path
        /// </summary>
        /// <param name="ldap_path"></param>
        public static ArrayList GetAllDomains_trusted(string ldap_path)
        {
            // The entry, searcher and results are disposed at the end of a normal run. An
            // exception in the loop skips those calls.
            DirectoryEntry parentDE = new DirectoryEntry(ldap_path);
            DirectorySearcher deSearch = new DirectorySearcher(parentDE);
            deSearch.Filter = "(objectClass=trustedDomain)";

            // Setting a page size makes the searcher page through results, so more than one page
            // of trusted-domain objects can still be returned.
            deSearch.PageSize = 1000;
            deSearch.SearchScope = SearchScope.Subtree;    //Get all childs, recursive
            SearchResultCollection results = deSearch.FindAll();

            ArrayList ldapServers = new ArrayList();
            string dnsroot; // dnsroot=dns name
            string flatName;
            foreach (SearchResult sR in results)
            {
                dnsroot = sR.GetDirectoryEntry().Properties["name"].Value.ToString();
                flatName = sR.GetDirectoryEntry().Properties["flatName"].Value.ToString();

                // Each entry has the same three-field shape as EnumerateDomains, with the server
                // found through GetDomainController, which may be an IP address.
                ldapServers.Add(dnsroot + "|" + GetDomainController(dnsroot) + "|" + flatName);
            }
            results.Dispose();
            deSearch.Dispose();
            parentDE.Dispose();
            return ldapServers;
        }

        public static ArrayList GetAllDomains_WinNT()
        {
            ArrayList domainList = new ArrayList();
            // Enumerating the bare WinNT provider lists the domains and workgroups it can see, and
            // only their names are kept.
            DirectoryEntry de = new DirectoryEntry("WinNT:");

            foreach (DirectoryEntry child in de.Children)
            {
                domainList.Add(child.Name);
            }

            return domainList;
        }

        public static ArrayList GetAllDomains()
        {
            ArrayList ldapServers = new ArrayList();

            try
            {
                DirectoryEntry entry = new DirectoryEntry("LDAP://");

                // The searcher is built from the filter alone, so it searches the default naming
                // context. It is reused below by changing only its filter.
                DirectorySearcher mySearcher = new DirectorySearcher("objectCategory=domainDNS");
                mySearcher.PropertiesToLoad.Add("name");
                mySearcher.PropertiesToLoad.Add("flatName");
                mySearcher.PropertiesToLoad.Add("NETBIOSName");

                SearchResultCollection results = mySearcher.FindAll();

                foreach (SearchResult result in results)
                {
                    // These entries hold only the "name" value, not the '|' three-field shape the
                    // lookup methods expect.
                    ldapServers.Add(result.Properties["name"][0].ToString());
                }

                mySearcher.Filter = "(objectClass=trustedDomain)";

                results = mySearcher.FindAll();
                string trustedDomainName;

                foreach (SearchResult result in results)
                {
                    trustedDomainName = result.Properties["name"][0].ToString();

                    ldapServers.Add(trustedDomainName);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level, and the names collected so far are
                // returned.
                log.Debug(ex.Message);
            }
            return ldapServers;
        }

        public static ArrayList GetAllDomains_LDAP()
        {
            ArrayList ldapServers = new ArrayList();
            DirectoryEntry root = new DirectoryEntry("LDAP://rootDSE");
            // rootDSE supplies the configuration naming context, whose cross-reference objects
            // carry NetBIOS names for the forest's domains.
            string configNamingContext = root.Properties["configurationNamingContext"].Value.ToString();

            DirectoryEntry configRoot = new DirectoryEntry("LDAP://" + configNamingContext);
            DirectorySearcher mySearcher = new DirectorySearcher(configRoot);
            mySearcher.Filter = "(NETBIOSName=*)";
            mySearcher.PropertiesToLoad.Add("dnsroot");
            mySearcher.PropertiesToLoad.Add("ncname");
            mySearcher.PropertiesToLoad.Add("NETBIOSName");
            mySearcher.PropertiesToLoad.Add("flatName");
            SearchResultCollection results = mySearcher.FindAll();
            string dnsRoot;
            foreach (SearchResult result in results)
            {
                dnsRoot = result.Properties["dnsroot"][0].ToString();
                string ncname = result.Properties["ncname"][0].ToString();
                // These entries are "dnsroot-NetBIOSName" with '-' as separator, so they cannot be
                // passed to the '|' based lookup methods.
                ldapServers.Add(dnsRoot + "-" + result.Properties["NETBIOSName"][0].ToString());
            }

            // A fresh searcher is needed because the trusted-domain query loads a different
            // property list.
            mySearcher = new DirectorySearcher(configRoot);
            mySearcher.PropertiesToLoad.Add("name");
            mySearcher.PropertiesToLoad.Add("flatName");
            mySearcher.Filter = "(objectClass=trustedDomain)";
            results = mySearcher.FindAll();

            foreach (SearchResult result in results)
            {
                ldapServers.Add(result.Properties["name"][0].ToString() + "-" + result.Properties["flatName"][0].ToString());
            }

            return ldapServers;
        }

        public static ArrayList GetAllDomains_GC()
        {
            ArrayList ldapServers = new ArrayList();

            String Path;
            // Binds to the global catalog so the subtree search below covers domains in the whole
            // forest, not just the local one.
            DirectoryEntry RootDSE = new DirectoryEntry("GC://RootDSE");
            Path = "GC://" + RootDSE.Properties["rootDomainNamingContext"].Value.ToString();

            DirectoryEntry Entry = new DirectoryEntry(Path);
            DirectorySearcher Searcher = new DirectorySearcher(Entry);
            Searcher.Filter = "(objectCategory=domainDNS)";
            Searcher.SearchScope = SearchScope.Subtree;
    

            SearchResultCollection Results = Searcher.FindAll();

            foreach (SearchResult Result in Results)
            {
                // Each entry is "name-distinguishedName", and the same text is also written to the
                // console.
                ldapServers.Add(Result.Properties["name"][0].ToString() + "-" + Result.Properties["distinguishedName"][0].ToString());
             
                Console.WriteLine(Result.Properties["name"][0].ToString() + " - " + Result.Properties["distinguishedName"][0].ToString());
            }
            return ldapServers;
        }

        public static ArrayList EnumerateDomainsInLAN()
        {
            ArrayList siteList = new ArrayList();

            int entriesread;
            int totalentries;
            int resume_handle = 0;
            // The stride between records in the returned buffer. With 64-bit pointers it is 16
            // bytes (a 4-byte int, 4 bytes of padding, an 8-byte pointer), so record 3 starts at
            // offset 48.
            int nStructSize = Marshal.SizeOf(typeof(_SERVER_INFO_100));
            IntPtr bufPtr = IntPtr.Zero;
            IntPtr pStruct = System.IntPtr.Zero;
            const int SV_TYPE_ALL = -1;

            try
            {
                // Level 100, preferred length -1 to let the API size the buffer, and an all-types
                // filter. The results come back in one buffer that must be freed with
                // NetApiBufferFree.
                int ret = NetServerEnum(null, 100, ref bufPtr, -1, out entriesread, out totalentries, SV_TYPE_ALL, null, out resume_handle);

                if (ret == 0)
                {
                    for (int i = 0; i < totalentries; i++)
                    {
                        // The offset is computed in 64-bit arithmetic, so the address stays
                        // correct on 64-bit processes.
                        pStruct = new System.IntPtr(bufPtr.ToInt64() + (long)i * nStructSize);

                        _SERVER_INFO_100 svrInfo = (_SERVER_INFO_100)Marshal.PtrToStructure(pStruct, typeof(_SERVER_INFO_100));

                        siteList.Add(svrInfo.sv100_name);
                    }
                }

            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The buffer is freed in finally, so it is released even when reading a record
                // throws.
                if (bufPtr != IntPtr.Zero)
                    NetApiBufferFree(bufPtr);
            }

            return siteList;
        }

        public static ArrayList EnumerateCatalogs()
        {
            ArrayList lists = new ArrayList();
            Forest currentForest = Forest.GetCurrentForest();
            foreach (GlobalCatalog gc in currentForest.GlobalCatalogs)
            {
                lists.Add(gc.Name);
            }
            return lists;
        }

        public static ArrayList EnumerateDomainControllers()
        {
            ArrayList lists = new ArrayList();
            Domain currentDomain = Domain.GetCurrentDomain();
            foreach (DomainController gc in currentDomain.DomainControllers)
            {
                lists.Add(gc.Name);
            }
            return lists;
        }
        #endregion

        #region Printer Opearation
        //http://support.microsoft.com/kb/162874
        //http://support.microsoft.com/kb/190886/en-us
        //http://msdn.microsoft.com/en-us/library/kta8k5h9(v=vs.80).aspx

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int SetDefaultPrinter(string pszPrinter);

        /// <summary>
        /// A new PrintDocument starts with the current default printer in its settings, so its
        /// printer name is the default printer's name.
        /// </summary>
        public static string GetDefaultPrinterName()
        {
            PrintDocument pd = new PrintDocument();
            return pd.PrinterSettings.PrinterName;
        }
        /// <summary>
        /// Passes the native result through widened to long; nonzero means success. GetLastError
        /// gives the reason after a zero result.
        /// </summary>
        public static long SetDefaultPrinterName(string name)
        {
            return SetDefaultPrinter(name);
        }

        #endregion

        /// <summary>
        /// Returns the error code the marshaler saved after the last P/Invoke call declared with
        /// SetLastError = true.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// roles is a '|' separated list of group names. Members of the three admin groups see
        /// every app. So does anyone for apps without an entry in appPermissions. Otherwise an app
        /// is kept when "domain\group" is one of its ';' separated allowed roles.
        /// </summary>
        public static ArrayList GetAppListForUser(ArrayList appListAll, SortedList appPermissions, string roles, string domain, string appType, bool isExpired)
        {
            ArrayList appListUser = new ArrayList();
            string[] groups;
            AppData appData;
            string allowedRoles;

            foreach (object obj in appListAll)
            {
                appData = (AppData)obj;

                //handle of access expired
                if (isExpired)
                {
                    // An expired user's apps all point at notepad, so launching any of them opens
                    // that instead of the real program.
                    appData.Path = @"C:\Windows\System32\notepad.exe";
                    appData.ShortPath = @"C:\Windows\System32\notepad.exe";
                }

                if (string.IsNullOrEmpty(appData.Prog_type))
                {
                    // An app with no type is treated as "FILE" for the type test below.
                    appData.Prog_type = "FILE";
                }
                // appType is tested with a substring match, so an appType of "FILE|URL" admits
                // both types. Apps not marked ShowInTSWA are always dropped.
                if (appType.Contains(appData.Prog_type) && appData.ShowInTSWA == true)
                {
                    groups = roles.Split(new char[] { '|' });
                    if (appPermissions.ContainsKey(appData.Prog_id) && 
                        Array.IndexOf(groups, "Administrators") < 0 &&
                        Array.IndexOf(groups, "Domain Admins") < 0 &&
                        Array.IndexOf(groups, "Enterprise Admins") < 0)
                    {
                        allowedRoles = (string)appPermissions[appData.Prog_id];
                        foreach (string role in groups)
                        {
                            // Each of the user's groups is prefixed with the domain and looked up
                            // among the app's allowed roles. The Contains check keeps an app from
                            // being added again when several groups match.
                            if (Array.IndexOf(allowedRoles.Split(';'), domain + "\\" + role) >= 0)
                            {
                                if (!appListUser.Contains(appData))
                                {
                                    appListUser.Add(appData);
                                }
                            }
                        }
                    }
                    else
                    {
                        appListUser.Add(appData);
                    }
                }
            }

            return appListUser;
        }

        /// <summary>
        /// Dots are turned into digits and then every character must be a digit. "1.2" and "..."
        /// pass, any letter fails, and an empty string returns true because the loop never runs.
        /// </summary>
        public static bool IsIPAddress(string hostStr)
        {
            string tmpStr = hostStr.Replace('.', '9');
            for (int i = 0; i < tmpStr.Length; i++)
            {
                if (!"0123456789".Contains(tmpStr.Substring(i, 1)))
                {
                    return false;
                }
            }

            return true;
        }

        public static String getReadableDateTime(String dateTimeStr)
        {
            // Expects at least 14 digits laid out as year(4), month, day, hour, minute and second
            // (2 each). Shorter or null input returns an empty string, and non-digits throw in
            // int.Parse.
            if (string.IsNullOrEmpty(dateTimeStr) || dateTimeStr.Length < 14) return "";

            DateTime date = new DateTime(int.Parse(dateTimeStr.Substring(0, 4)),
                int.Parse(dateTimeStr.Substring(4, 2)),
                int.Parse(dateTimeStr.Substring(6, 2)),
                int.Parse(dateTimeStr.Substring(8, 2)),
                int.Parse(dateTimeStr.Substring(10, 2)),
                int.Parse(dateTimeStr.Substring(12, 2)));

            // The result is formatted with the current thread culture, so SetCurrentCulture
            // changes how it reads.
            return date.ToString();
        }

        public static bool IsAccountActive(int userAccountControl)
        {
            int flag = (int)FlagEnum.ADS_UF_ACCOUNTDISABLE;
            // A bitwise test of one flag: 0x0202 AND 0x0002 is 2, which is nonzero, so that
            // account is disabled.
            int flagExists = flag & userAccountControl;
            if (flagExists > 0) return false;

            return true;
        }

        public static bool IsAccountLockout(int userAccountControl)
        {
            // Any nonzero AND with the lockout bit, for example 0x0010 AND 0x0010, reports the
            // account as locked out.
            int flag = (int)FlagEnum.ADS_UF_LOCKOUT;
            int flagExists = flag & userAccountControl;
            if (flagExists > 0) return true;

            return false;
        }

        public static bool IsAccountPwdExpired(int userAccountControl)
        {
            // Same test with the password-expired bit: 0x800000 set anywhere in the value returns
            // true.
            int flag = (int)FlagEnum.ADS_UF_PASSWORD_EXPIRED;
            int flagExists = flag & userAccountControl;
            if (flagExists > 0) return true;

            return false;
        }

        public static bool IsAccountExpired(long accountExpires)
        {
            // Values below 1 and values above this bound are treated as "never expires" and return
            // false without being converted.
            if (accountExpires > 7223372036854775807 || accountExpires < 1)
            {
                return false;
            }

            // The remaining value is read as a Windows file time, that is 100-nanosecond ticks
            // since 1601 UTC, converted to local time and compared with the local clock.
            DateTime expiredTime = DateTime.FromFileTime(accountExpires);

            if (expiredTime < DateTime.Now)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the name, such as "en-US", of the culture on the calling thread only.
        /// </summary>
        public static string GetCurrentCulture()
        {
            CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            return ci.Name;
        }

        public static void SetCurrentCulture(string culture)
        {
            // Affects only the current thread. An unknown culture name makes the CultureInfo
            // constructor throw.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);   
        }

        /// <summary>
        /// Static logger used by the catch blocks above; it is created when the class is first
        /// used.
        /// </summary>
        private static ILog log = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// The userAccountControl (UserFlags for local accounts) bits the account checks read.
    /// </summary>
    [Flags]
    public enum FlagEnum
    {
        /// <summary>
        /// Each member is a single bit, and the account checks treat any nonzero AND with the read
        /// value as the flag being set.
        /// </summary>
        ADS_UF_ACCOUNTDISABLE = 0x0002,
        ADS_UF_LOCKOUT = 0x0010,
        ADS_UF_PASSWORD_EXPIRED = 0x800000
    }
}
