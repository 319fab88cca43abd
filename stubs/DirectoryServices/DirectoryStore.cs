// Stand-in for the directory server behind System.DirectoryServices (Active Directory, this
// computer's accounts and the IIS metabase), used where Mono's assembly cannot reach one.
// Everything lives in one plain text file named by the appSetting "DirectoryFile" (relative to the
// application's folder); its absolute path is also put into the environment as DIRECTORY_FILE for
// the native logon stand-in and the programs the application starts, which use it without a setting. The file is read when first used (again when it changes on disk,
// and before every change) and written back on every change, under a lock on the file that keeps
// other processes out from the read to the write. Entries are separated by blank lines; '#' starts a comment line:
//   dn: CN=Alice Smith,CN=Users,DC=corp,DC=example     (domain objects: their distinguished name)
//   dn: WinNT:alice,user                               (this computer's users and groups)
//   dn: IIS://localhost/W3SVC/1/ROOT                   (metabase keys)
//   attribute: value                                   (repeated for several values)
// userPassword holds an account's password; it is never handed out as a property.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;

namespace System.DirectoryServices
{
    internal class DirectoryObject
    {
        public string Dn;
        public Dictionary<string, List<object>> Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Get(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<object>();
        }

        public string First(string name)
        {
            List<object> values = Get(name);
            return values.Count > 0 ? Convert.ToString(values[0]) : null;
        }

        public bool IsLocal { get { return Dn.StartsWith("WinNT:", StringComparison.OrdinalIgnoreCase); } }
        public bool IsLdap { get { return !IsLocal && !Dn.StartsWith("IIS:", StringComparison.OrdinalIgnoreCase); } }

        public bool IsClass(string cls)
        {
            if (IsLocal) return Dn.EndsWith("," + cls, StringComparison.OrdinalIgnoreCase);
            return Get("objectClass").Any(c => cls.Equals(Convert.ToString(c), StringComparison.OrdinalIgnoreCase));
        }

        // The account name: sAMAccountName of a domain account, the name of a local one.
        public string AccountName
        {
            get { return IsLocal ? Dn.Substring(6, Dn.LastIndexOf(',') - 6) : First("sAMAccountName"); }
        }
    }

    internal static class DirectoryStore
    {
        private static readonly object sync = new object();
        private static List<DirectoryObject> objects = new List<DirectoryObject>();
        private static DateTime loaded = DateTime.MinValue;
        private static readonly string[] intAttributes = { "userAccountControl", "UserFlags", "groupType" };
        private static readonly string[] longAttributes = { "accountExpires", "lockoutTime", "pwdLastSet" };

        public static string FileName
        {
            get
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DirectoryFile"] ??
                    Environment.GetEnvironmentVariable("DIRECTORY_FILE") ?? "directory.txt");
                Environment.SetEnvironmentVariable("DIRECTORY_FILE", Path.GetFullPath(file));
                return file;
            }
        }

        // Runs an action on the loaded objects under the lock; changed says whether to write back.
        public static T Use<T>(Func<List<DirectoryObject>, T> action, bool changed = false)
        {
            lock (sync)
            {
                string file = FileName;
                using (FileStream stream = Locked(file))
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(file);
                    if (changed || stamp != loaded)
                    {
                        objects = Parse(new StreamReader(stream).ReadToEnd().Split('\n'));
                        loaded = stamp;
                    }
                    T result = action(objects);
                    if (changed)
                    {
                        byte[] text = Encoding.UTF8.GetBytes(Format(objects));
                        stream.SetLength(0);
                        stream.Write(text, 0, text.Length);
                        stream.Flush();
                        loaded = File.GetLastWriteTimeUtc(file);
                    }
                    return result;
                }
            }
        }

        // The file, opened and locked against other processes (an fcntl lock under Mono, released
        // when the file is closed); waits while another process holds it.
        private static FileStream Locked(string file)
        {
            FileStream stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            while (true)
            {
                try
                {
                    stream.Lock(0, 1);
                    return stream;
                }
                catch (IOException)
                {
                    Threading.Thread.Sleep(10);
                }
            }
        }

        public static void Change(Action<List<DirectoryObject>> action)
        {
            Use(list => { action(list); return 0; }, true);
        }

        public static DirectoryObject Find(List<DirectoryObject> list, string dn)
        {
            return list.FirstOrDefault(o => o.Dn.Equals(dn, StringComparison.OrdinalIgnoreCase));
        }

        public static object Typed(string name, object value)
        {
            string text = Convert.ToString(value);
            if (intAttributes.Contains(name, StringComparer.OrdinalIgnoreCase)) return int.Parse(text);
            if (longAttributes.Contains(name, StringComparer.OrdinalIgnoreCase)) return long.Parse(text);
            return text;
        }

        private static List<DirectoryObject> Parse(string[] lines)
        {
            List<DirectoryObject> list = new List<DirectoryObject>();
            DirectoryObject current = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) { current = null; continue; }
                if (line.StartsWith("#")) continue;
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (current == null)
                {
                    current = new DirectoryObject { Dn = value };
                    list.Add(current);
                    continue;
                }
                if (!current.Attributes.ContainsKey(name)) current.Attributes[name] = new List<object>();
                current.Attributes[name].Add(Typed(name, value));
            }
            return list;
        }

        private static string Format(List<DirectoryObject> list)
        {
            StringBuilder text = new StringBuilder();
            foreach (DirectoryObject o in list)
            {
                text.Append("dn: ").Append(o.Dn).Append('\n');
                foreach (KeyValuePair<string, List<object>> attribute in o.Attributes)
                    foreach (object value in attribute.Value)
                        text.Append(attribute.Key).Append(": ").Append(Convert.ToString(value).Replace('\n', ' ')).Append('\n');
                text.Append('\n');
            }
            return text.ToString();
        }

        // The values a reader sees: stored ones, and those AD computes (distinguishedName, name,
        // the naming attribute, memberOf, the lockout bit), never the password.
        public static Dictionary<string, List<object>> Visible(List<DirectoryObject> list, DirectoryObject o)
        {
            Dictionary<string, List<object>> values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            if (o.IsLocal)
            {
                values["Description"] = new List<object> { "" };
                if (o.IsClass("user"))
                {
                    values["FullName"] = new List<object> { "" };
                    values["UserFlags"] = new List<object> { 0x201 };
                }
            }
            foreach (KeyValuePair<string, List<object>> attribute in o.Attributes)
                if (!attribute.Key.Equals("userPassword", StringComparison.OrdinalIgnoreCase))
                    values[attribute.Key] = new List<object>(attribute.Value);
            if (o.IsLdap)
            {
                string rdn = Rdn(o.Dn);
                int equals = rdn.IndexOf('=');
                values[rdn.Substring(0, equals)] = new List<object> { rdn.Substring(equals + 1) };
                values["name"] = new List<object> { rdn.Substring(equals + 1) };
                values["distinguishedName"] = new List<object> { o.Dn };
            }
            else if (o.IsLocal)
                values["Name"] = new List<object> { o.AccountName };

            List<object> groups = GroupsOf(list, o).Select(g => (object)g.Dn).ToList();
            if (o.IsLdap && groups.Count > 0) values["memberOf"] = groups;

            string flagName = o.IsLocal ? "UserFlags" : "userAccountControl";
            if (values.ContainsKey(flagName) && Locked(o))
                values[flagName] = new List<object> { (int)values[flagName][0] | 0x10 };
            return values;
        }

        public static bool Locked(DirectoryObject o)
        {
            string lockout = o.First("lockoutTime");
            return lockout != null && lockout != "0";
        }

        public static IEnumerable<DirectoryObject> GroupsOf(List<DirectoryObject> list, DirectoryObject o)
        {
            string me = o.IsLocal ? o.AccountName : o.Dn;
            return list.Where(g => g.IsLocal == o.IsLocal && g.IsClass("group") &&
                g.Get("member").Any(m => me.Equals(Convert.ToString(m), StringComparison.OrdinalIgnoreCase)));
        }

        public static string Rdn(string dn)
        {
            int comma = dn.IndexOf(',');
            return comma < 0 ? dn : dn.Substring(0, comma);
        }

        public static string ParentDn(string dn)
        {
            int comma = dn.IndexOf(',');
            return comma < 0 ? "" : dn.Substring(comma + 1);
        }

        public static bool IsUnder(string dn, string baseDn)
        {
            return baseDn.Length == 0 || dn.Equals(baseDn, StringComparison.OrdinalIgnoreCase) ||
                dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase);
        }

        // Renames or moves an object with everything below it, and the group memberships that name it.
        public static void MoveDn(List<DirectoryObject> list, string oldDn, string newDn)
        {
            foreach (DirectoryObject o in list)
            {
                if (IsUnder(o.Dn, oldDn) && oldDn.Length > 0)
                    o.Dn = o.Dn.Substring(0, o.Dn.Length - oldDn.Length) + newDn;
                List<object> members = o.Get("member");
                for (int i = 0; i < members.Count; i++)
                    if (IsUnder(Convert.ToString(members[i]), oldDn))
                        members[i] = Convert.ToString(members[i]).Substring(0, Convert.ToString(members[i]).Length - oldDn.Length) + newDn;
            }
        }

        public static void Remove(List<DirectoryObject> list, DirectoryObject removed)
        {
            string me = removed.IsLocal ? removed.AccountName : removed.Dn;
            list.RemoveAll(o => removed.IsLocal ? o == removed : IsUnder(o.Dn, removed.Dn));
            foreach (DirectoryObject o in list)
                o.Get("member").RemoveAll(m => me.Equals(Convert.ToString(m), StringComparison.OrdinalIgnoreCase));
        }

        // The account a bind names ("DOMAIN\user", "user@domain" or "user"), local or in the domains.
        public static DirectoryObject Account(List<DirectoryObject> list, string userName, bool local)
        {
            string name = userName;
            if (name.Contains("\\")) name = name.Substring(name.LastIndexOf('\\') + 1);
            if (name.Contains("@")) name = name.Substring(0, name.IndexOf('@'));
            return list.FirstOrDefault(o => o.IsLocal == local && o.IsLdap == !local && o.IsClass("user") &&
                name.Equals(o.AccountName, StringComparison.OrdinalIgnoreCase));
        }

        // The domain DNs (DC=...) of the domainDNS objects.
        public static IEnumerable<DirectoryObject> Domains(List<DirectoryObject> list)
        {
            return list.Where(o => o.IsLdap && o.IsClass("domainDNS"));
        }

        public static string DnsName(string domainDn)
        {
            return string.Join(".", domainDn.Split(',').Select(part => part.Substring(part.IndexOf('=') + 1)));
        }

        // The host names of a domain's controllers: dNSHostName of the computers under OU=Domain Controllers.
        public static List<string> Controllers(List<DirectoryObject> list, string domainDn)
        {
            return list.Where(o => o.IsClass("computer") && IsUnder(o.Dn, "OU=Domain Controllers," + domainDn))
                .Select(o => o.First("dNSHostName")).ToList();
        }
    }
}
