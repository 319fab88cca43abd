// Stand-in for System.DirectoryServices' ADSI client (DirectoryEntry and its collections) over the
// directory file of DirectoryStore.cs, with the members the portal and the installer call.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes { None = 0, Secure = 1 }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message) : base(message) { }
    }

    public class DirectoryEntry : Component
    {
        private string path;
        private string username, password;
        private Dictionary<string, List<object>> cache;
        private bool isNew;
        private string newClass;
        private PropertyCollection properties;
        private DirectoryEntries children;

        public DirectoryEntry(string path) : this(path, null, null) { }
        public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }

        /// <summary>
        /// The authentication type is ignored here, while the real class uses it when it binds.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            this.path = path;
            this.username = username;
            this.password = password;
        }

        // Wraps an object that Invoke("groups") hands out.
        public DirectoryEntry(object adsObject)
        {
            // Only a GroupObject from Invoke("groups") is accepted and any other object fails the
            // cast, whereas the real constructor wraps any native ADSI object.
            this.path = ((GroupObject)adsObject).Path;
        }

        internal DirectoryEntry(string path, string username, string password, string schemaClass)
            : this(path, username, password)
        {
            isNew = true;
            newClass = schemaClass;
        }

        public string Path
        {
            get { return path; }
            set { path = value; cache = null; }
        }

        // "LDAP://server/DN" gives the server (or "") and the DN; WinNT and IIS paths give their key.
        internal string Server
        {
            get
            {
                if (!path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)) return "";
                string rest = path.Substring(path.IndexOf("//") + 2);
                int slash = rest.IndexOf('/');
                if (slash >= 0) return rest.Substring(0, slash);
                return rest.Contains("=") ? "" : rest;
            }
        }

        internal string Key
        {
            get
            {
                if (path.StartsWith("WinNT:", StringComparison.OrdinalIgnoreCase))
                {
                    string rest = path.Substring(6).TrimStart('/');
                    int slash = rest.IndexOf('/');
                    if (slash < 0) return "WinNT:";
                    rest = rest.Substring(slash + 1);
                    return "WinNT:" + (rest.Contains(",") ? rest : rest + ",user");
                }
                if (path.StartsWith("IIS:", StringComparison.OrdinalIgnoreCase)) return path;
                if (path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                {
                    string rest = path.Substring(path.IndexOf("//") + 2);
                    int slash = rest.IndexOf('/');
                    if (slash >= 0) return rest.Substring(slash + 1);
                    return rest.Contains("=") ? rest : "";
                }
                return "";
            }
        }

        internal bool IsLocalPath { get { return path.StartsWith("WinNT:", StringComparison.OrdinalIgnoreCase); } }

        // The DN a search below this entry starts from: a bare server path names its domain.
        internal string SearchBase(List<DirectoryObject> list)
        {
            if (Key.Length > 0 || Server.Length == 0) return Key;
            foreach (DirectoryObject domain in DirectoryStore.Domains(list))
                if (DirectoryStore.Controllers(list, domain.Dn).Contains(Server, StringComparer.OrdinalIgnoreCase) ||
                    DirectoryStore.DnsName(domain.Dn).Equals(Server, StringComparison.OrdinalIgnoreCase))
                    return domain.Dn;
            return "";
        }

        internal string PathOf(string key)
        {
            if (key.StartsWith("WinNT:") || key.StartsWith("IIS:")) return LocalPath(key);
            string server = Server;
            return "LDAP://" + (server.Length > 0 ? server + "/" : "") + key;
        }

        private static string LocalPath(string key)
        {
            return key.StartsWith("WinNT:") ? "WinNT://" + Environment.MachineName + "/" + key.Substring(6) : key;
        }

        internal string Credentials { get { return username; } }
        internal string Password { get { return password; } }

        // Checks the bind's user and password as the server would; no user name binds as the process.
        internal void Bind(List<DirectoryObject> list)
        {
            if (string.IsNullOrEmpty(username)) return;
            DirectoryObject account = DirectoryStore.Account(list, username, IsLocalPath);
            if (account == null || account.First("userPassword") != (password ?? ""))
                throw new DirectoryServicesCOMException("Logon failure: unknown user name or bad password.");
            int flags = Convert.ToInt32(account.First(IsLocalPath ? "UserFlags" : "userAccountControl") ?? "0");
            if ((flags & 0x2) != 0)
                throw new DirectoryServicesCOMException("Logon failure: account currently disabled.");
            if (DirectoryStore.Locked(account))
                throw new DirectoryServicesCOMException("The referenced account is currently locked out and may not be logged on to.");
        }

        private DirectoryObject Object(List<DirectoryObject> list)
        {
            DirectoryObject o = DirectoryStore.Find(list, Key);
            if (o == null && !isNew && Key != "WinNT:" && Key.Length > 0)
                throw new DirectoryServicesCOMException("There is no such object on the server.");
            return o;
        }

        public object NativeObject
        {
            get
            {
                return DirectoryStore.Use(list =>
                {
                    Bind(list);
                    if (Key.Length > 0) Object(list);
                    // Gives the entry itself, not an ADSI COM object; only the bind and the
                    // object's existence are checked.
                    return (object)this;
                });
            }
        }

        public static bool Exists(string path)
        {
            DirectoryEntry entry = new DirectoryEntry(path);
            return DirectoryStore.Use(list => DirectoryStore.Find(list, entry.Key) != null);
        }

        public string Name
        {
            get
            {
                string key = Key;
                if (key.StartsWith("WinNT:")) return key.Length > 6 ? key.Substring(6, key.LastIndexOf(',') - 6) : "";
                if (key.StartsWith("IIS:")) return key.Substring(key.LastIndexOf('/') + 1);
                return DirectoryStore.Rdn(key);
            }
        }

        public string SchemaClassName
        {
            get
            {
                string key = Key;
                if (key.StartsWith("WinNT:"))
                    return key == "WinNT:" ? "Computer" : key.EndsWith(",group", StringComparison.OrdinalIgnoreCase) ? "Group" : "User";
                if (isNew) return newClass;
                List<object> classes = Properties["objectClass"].Values;
                return classes.Count > 0 ? Convert.ToString(classes[classes.Count - 1]) : "";
            }
        }

        public Guid Guid
        {
            get
            {
                string guid = Convert.ToString(Properties["objectGUID"].Value);
                if (!string.IsNullOrEmpty(guid)) return new Guid(guid);
                // An object stored with no objectGUID gets a GUID hashed from its lower-cased key,
                // so the GUID changes on rename; the real class reads the server's GUID.
                return new Guid(Security.Cryptography.MD5.Create().ComputeHash(Text.Encoding.UTF8.GetBytes(Key.ToLowerInvariant())));
            }
        }

        internal Dictionary<string, List<object>> Cache
        {
            get
            {
                if (cache == null)
                {
                    cache = DirectoryStore.Use(list =>
                    {
                        DirectoryObject o = isNew ? null : Object(list);
                        return o == null ? new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase) : DirectoryStore.Visible(list, o);
                    });
                    if (isNew && !IsLocalPath) cache["objectClass"] = new List<object> { newClass };
                }
                return cache;
            }
        }

        public PropertyCollection Properties
        {
            get { return properties ?? (properties = new PropertyCollection(this)); }
        }

        public void RefreshCache()
        {
            // Only drops the cache, so the file is read again at the next property access, while
            // ADSI reloads the values at once.
            cache = null;
        }

        // Writes the changed properties back (computed ones are not stored).
        public void CommitChanges()
        {
            if (cache == null && !isNew) return;
            Dictionary<string, List<object>> values = Cache;
            DirectoryStore.Change(list =>
            {
                DirectoryObject o = DirectoryStore.Find(list, Key);
                if (o == null)
                {
                    o = new DirectoryObject { Dn = Key };
                    o.Attributes["objectGUID"] = new List<object> { Guid.NewGuid().ToString() };
                    if (!IsLocalPath) o.Attributes["userAccountControl"] = new List<object> { newClass == "user" ? 0x202 : 0 };
                    list.Add(o);
                    isNew = false;
                }
                string rdnType = o.IsLdap ? DirectoryStore.Rdn(o.Dn).Substring(0, DirectoryStore.Rdn(o.Dn).IndexOf('=')) : "Name";
                string[] computed = { "memberOf", "distinguishedName", "name", "userPassword", rdnType };
                // Every cached value, read or changed, is written back except the computed names,
                // whereas ADSI sends only the modified properties.
                foreach (KeyValuePair<string, List<object>> value in values)
                {
                    if (computed.Contains(value.Key, StringComparer.OrdinalIgnoreCase))
                        continue;
                    List<object> stored = value.Value.Select(v => DirectoryStore.Typed(value.Key, v)).ToList();
                    if (value.Key.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase) || value.Key.Equals("UserFlags", StringComparison.OrdinalIgnoreCase))
                        stored = stored.Select(v => (object)((int)v & ~0x10)).ToList();
                    if (stored.Count == 0) o.Attributes.Remove(value.Key);
                    else o.Attributes[value.Key] = stored;
                }
            });
            cache = null;
        }

        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName.ToLowerInvariant())
            {
                case "groups":
                    return DirectoryStore.Use(list =>
                        DirectoryStore.GroupsOf(list, Object(list)).Select(g => (object)new GroupObject { Path = PathOf(g.Dn) }).ToList());
                case "setpassword":
                    DirectoryStore.Change(list => Object(list).Attributes["userPassword"] = new List<object> { Convert.ToString(args[0]) });
                    return null;
                case "changepassword":
                    DirectoryStore.Change(list =>
                    {
                        DirectoryObject o = Object(list);
                        if (o.First("userPassword") != Convert.ToString(args[0]))
                            throw new DirectoryServicesCOMException("The specified network password is not correct.");
                        o.Attributes["userPassword"] = new List<object> { Convert.ToString(args[1]) };
                    });
                    return null;
            }
            // Only groups, SetPassword and ChangePassword are handled, while the real Invoke calls
            // any method of the native ADSI object.
            throw new NotSupportedException("Unknown name. " + methodName);
        }

        // A missing account gives null, as the pages expect.
        public object InvokeGet(string propertyName)
        {
            if (!Exists(path)) return null;
            return Properties[propertyName].Value;
        }

        // IsAccountLocked can only be set to false (unlock): only the server locks an account.
        public void InvokeSet(string propertyName, params object[] args)
        {
            if (propertyName.Equals("IsAccountLocked", StringComparison.OrdinalIgnoreCase))
            {
                if ((bool)args[0]) throw new DirectoryServicesCOMException("One or more input parameters are invalid");
                Properties["lockoutTime"].Value = 0L;
            }
            else
                Properties[propertyName].Value = args[0];
        }

        public void Rename(string newName)
        {
            string newKey = IsLocalPath ? "WinNT:" + newName + Key.Substring(Key.LastIndexOf(',')) : newName + "," + DirectoryStore.ParentDn(Key);
            Move(newKey);
        }

        public void MoveTo(DirectoryEntry newParent, string newName)
        {
            Move(newName + "," + newParent.Key);
        }

        private void Move(string newKey)
        {
            string oldKey = Key;
            DirectoryStore.Change(list =>
            {
                DirectoryObject o = Object(list);
                if (o.IsLocal)
                {
                    string oldName = o.AccountName;
                    o.Dn = newKey;
                    foreach (DirectoryObject g in list.Where(g => g.IsLocal))
                    {
                        List<object> members = g.Get("member");
                        for (int i = 0; i < members.Count; i++)
                            if (oldName.Equals(Convert.ToString(members[i]), StringComparison.OrdinalIgnoreCase)) members[i] = o.AccountName;
                    }
                }
                else
                    DirectoryStore.MoveDn(list, oldKey, newKey);
            });
            path = PathOf(newKey);
            cache = null;
        }

        public DirectoryEntries Children
        {
            get { return children ?? (children = new DirectoryEntries(this)); }
        }

        /// <summary>
        /// Does nothing, while the real Close releases the bind and its resources.
        /// </summary>
        public void Close() { }
    }

    internal class GroupObject
    {
        public string Path;
    }

    public class PropertyCollection : IEnumerable
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                Dictionary<string, List<object>> cache = entry.Cache;
                if (!cache.ContainsKey(propertyName)) cache[propertyName] = new List<object>();
                return new PropertyValueCollection(cache[propertyName]);
            }
        }

        public bool Contains(string propertyName)
        {
            List<object> values;
            return entry.Cache.TryGetValue(propertyName, out values) && values.Count > 0;
        }

        public ICollection PropertyNames
        {
            get { return entry.Cache.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList(); }
        }

        public IEnumerator GetEnumerator()
        {
            return entry.Cache.Where(p => p.Value.Count > 0).Select(p => new PropertyValueCollection(p.Value)).GetEnumerator();
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        internal readonly List<object> Values;

        internal PropertyValueCollection(List<object> values)
        {
            Values = values;
        }

        public object Value
        {
            get { return Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray(); }
            set
            {
                Values.Clear();
                if (value is object[]) Values.AddRange((object[])value);
                else if (value != null) Values.Add(value);
            }
        }

        public object this[int index] { get { return Values[index]; } }

        public int Count { get { return Values.Count; } }

        public int Add(object value)
        {
            Values.Add(value);
            return Values.Count - 1;
        }

        public void Remove(object value)
        {
            // Removes every value whose text matches, ignoring case, while the real collection
            // removes only the first value equal to the object.
            Values.RemoveAll(v => string.Equals(Convert.ToString(v), Convert.ToString(value), StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            return Values.GetEnumerator();
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;
        private readonly SchemaNameCollection schemaFilter = new SchemaNameCollection();

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public SchemaNameCollection SchemaFilter { get { return schemaFilter; } }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            string key = parent.IsLocalPath ? "WinNT:" + name + "," + schemaClassName.ToLowerInvariant() : name + "," + parent.Key;
            return new DirectoryEntry(parent.PathOf(key), parent.Credentials, parent.Password, schemaClassName);
        }

        public void Remove(DirectoryEntry entry)
        {
            DirectoryStore.Change(list =>
            {
                DirectoryObject o = DirectoryStore.Find(list, entry.Key);
                if (o == null) throw new DirectoryServicesCOMException("There is no such object on the server.");
                DirectoryStore.Remove(list, o);
            });
        }

        public IEnumerator GetEnumerator()
        {
            string key = parent.Key;
            // The schema filter is applied only to the computer's local accounts, and LDAP
            // children are listed unfiltered, unlike the real collection.
            List<string> keys = DirectoryStore.Use(list => list.Where(o =>
                key == "WinNT:" ? o.IsLocal && (schemaFilter.Count == 0 || schemaFilter.Cast<string>().Any(o.IsClass))
                                : o.IsLdap && DirectoryStore.ParentDn(o.Dn).Equals(key, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Dn).ToList());
            return keys.Select(k => new DirectoryEntry(parent.PathOf(k), parent.Credentials, parent.Password)).GetEnumerator();
        }
    }

    public class SchemaNameCollection : IEnumerable
    {
        private readonly List<string> names = new List<string>();

        public int Add(string value)
        {
            names.Add(value);
            return names.Count - 1;
        }

        public int Count { get { return names.Count; } }

        public IEnumerator GetEnumerator()
        {
            return names.GetEnumerator();
        }
    }
}
