// Stand-in for System.DirectoryServices' DirectorySearcher over the directory file of
// DirectoryStore.cs: LDAP filters with &, |, !, =, * wildcards and \XX escapes; as a server does,
// it refuses a parenthesised list with no operator and anything after the filter.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// Only Subtree exists here, and FindAll searches the whole subtree whatever the scope; the
    /// real enum also has Base and OneLevel.
    /// </summary>
    public enum SearchScope { Subtree = 2 }

    public class DirectorySearcher : Component
    {
        private readonly StringCollection propertiesToLoad = new StringCollection();

        public DirectorySearcher(string filter) : this(null, filter) { }
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            // With no root the search covers every domain object in the file, where the real
            // searcher starts at the current domain.
            SearchRoot = searchRoot ?? new DirectoryEntry("LDAP://");
            Filter = filter ?? "(objectClass=*)";
            SearchScope = SearchScope.Subtree;
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        /// <summary>
        /// Kept but not used: all matches come back in one list, without paging.
        /// </summary>
        public int PageSize { get; set; }
        public StringCollection PropertiesToLoad { get { return propertiesToLoad; } }

        public SearchResult FindOne()
        {
            SearchResultCollection results = FindAll();
            return results.Count > 0 ? results[0] : null;
        }

        public SearchResultCollection FindAll()
        {
            string filter = Filter.Trim();
            if (!filter.StartsWith("(")) filter = "(" + filter + ")";
            return DirectoryStore.Use(list =>
            {
                SearchRoot.Bind(list);
                string baseDn = SearchRoot.SearchBase(list);
                List<SearchResult> results = new List<SearchResult>();
                foreach (DirectoryObject o in list.Where(o => o.IsLdap && DirectoryStore.IsUnder(o.Dn, baseDn)))
                {
                    Dictionary<string, List<object>> values = DirectoryStore.Visible(list, o);
                    int pos = 0;
                    bool matches = Matches(filter, ref pos, values);
                    SkipSpaces(filter, ref pos);
                    if (pos < filter.Length) throw new ArgumentException("The (" + filter + ") search filter is invalid.");
                    if (!matches) continue;

                    string path = SearchRoot.PathOf(o.Dn);
                    ResultPropertyCollection properties = new ResultPropertyCollection();
                    foreach (KeyValuePair<string, List<object>> value in values)
                        if (propertiesToLoad.Count == 0 || propertiesToLoad.Cast<string>().Contains(value.Key, StringComparer.OrdinalIgnoreCase))
                            properties.Set(value.Key.ToLowerInvariant(), value.Value);
                    properties.Set("adspath", new List<object> { path });
                    results.Add(new SearchResult(path, properties, SearchRoot));
                }
                return new SearchResultCollection(results);
            });
        }

        // Reads one "(...)" at pos and says whether the object's values match it.
        private static bool Matches(string filter, ref int pos, Dictionary<string, List<object>> values)
        {
            SkipSpaces(filter, ref pos);
            if (pos >= filter.Length || filter[pos] != '(') throw new ArgumentException("The (" + filter + ") search filter is invalid.");
            pos++;
            SkipSpaces(filter, ref pos);
            char op = filter[pos];
            bool result;
            if (op == '(') throw new ArgumentException("The (" + filter + ") search filter is invalid.");
            if (op == '&' || op == '|' || op == '!')
            {
                pos++;
                List<bool> items = new List<bool>();
                SkipSpaces(filter, ref pos);
                while (pos < filter.Length && filter[pos] == '(')
                {
                    items.Add(Matches(filter, ref pos, values));
                    SkipSpaces(filter, ref pos);
                }
                result = op == '|' ? items.Any(b => b) : op == '!' ? !items.All(b => b) : items.All(b => b);
            }
            else
            {
                int close = filter.IndexOf(')', pos);
                if (close < 0) throw new ArgumentException("The (" + filter + ") search filter is invalid.");
                string item = filter.Substring(pos, close - pos);
                pos = close;
                int equals = item.IndexOf('=');
                if (equals < 0) throw new ArgumentException("The (" + filter + ") search filter is invalid.");
                // Only equality is understood: in (a>=1) the name read is "a>", which matches
                // nothing, where a server compares ordered values.
                result = Compare(item.Substring(0, equals).Trim(), item.Substring(equals + 1), values);
            }
            SkipSpaces(filter, ref pos);
            if (pos >= filter.Length || filter[pos] != ')') throw new ArgumentException("The (" + filter + ") search filter is invalid.");
            pos++;
            return result;
        }

        private static void SkipSpaces(string filter, ref int pos)
        {
            while (pos < filter.Length && filter[pos] == ' ') pos++;
        }

        private static bool Compare(string attribute, string pattern, Dictionary<string, List<object>> values)
        {
            // objectCategory is matched against objectClass values, not against a category DN as a
            // server does.
            if (attribute.Equals("objectCategory", StringComparison.OrdinalIgnoreCase)) attribute = "objectClass";
            List<object> found;
            if (!values.TryGetValue(attribute, out found) || found.Count == 0) return false;
            if (pattern == "*") return true;
            StringBuilder regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '*') regex.Append(".*");
                else if (pattern[i] == '\\' && i + 2 < pattern.Length)
                {
                    regex.Append(Regex.Escape(((char)Convert.ToInt32(pattern.Substring(i + 1, 2), 16)).ToString()));
                    i += 2;
                }
                else regex.Append(Regex.Escape(pattern[i].ToString()));
            }
            regex.Append("$");
            return found.Any(v => Regex.IsMatch(Convert.ToString(v), regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline));
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry root;

        internal SearchResult(string path, ResultPropertyCollection properties, DirectoryEntry root)
        {
            Path = path;
            Properties = properties;
            this.root = root;
        }

        public string Path { get; private set; }
        public ResultPropertyCollection Properties { get; private set; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path, root.Credentials, root.Password);
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count { get { return results.Count; } }
        public SearchResult this[int index] { get { return results[index]; } }
        public IEnumerator GetEnumerator() { return results.GetEnumerator(); }
        /// <summary>
        /// Does nothing, while the real one releases the search's unmanaged results.
        /// </summary>
        public void Dispose() { }
    }

    // Keyed by the attribute names in lower case, as ADSI gives them.
    public class ResultPropertyCollection : DictionaryBase
    {
        internal void Set(string name, List<object> values)
        {
            Dictionary[name] = new ResultPropertyValueCollection(values);
        }

        public ResultPropertyValueCollection this[string name]
        {
            get { return (ResultPropertyValueCollection)Dictionary[name.ToLowerInvariant()] ?? new ResultPropertyValueCollection(new List<object>()); }
        }

        public ICollection PropertyNames { get { return Dictionary.Keys; } }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index] { get { return InnerList[index]; } }
    }
}
