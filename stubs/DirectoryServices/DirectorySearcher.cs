// Stands in for ADSI and Active Directory (System.DirectoryServices) on machines without them:
// searches the LDIF file named by DIRECTORY_LDIF.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry root;

        public DirectorySearcher(DirectoryEntry searchRoot)
            : this(searchRoot, "(objectClass=*)")
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            root = searchRoot;
            Filter = filter;
        }

        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        /// <summary>Paging is transparent here: every result comes back.</summary>
        public int PageSize { get; set; }

        public SearchResult FindOne()
        {
            return Find().FirstOrDefault();
        }

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Find().ToList());
        }

        public void Dispose()
        {
        }

        IEnumerable<SearchResult> Find()
        {
            Entry start = root.Bind();
            Func<Entry, bool> test = start.Dir.Filter(Filter ?? "(objectClass=*)");
            return start.Dir.Scope(start, SearchScope).Where(test).Select(e => new SearchResult(DirectoryEntry.PathOf(root.Host, e), Load(e)));
        }

        /// <summary>
        /// The attributes in PropertiesToLoad (all when it is empty), with AD's ranged retrieval:
        /// "attr;range=L-H" gives values L..H under that name while more remain after H, otherwise
        /// the rest under "attr;range=L-*"; no values in range, no attribute.
        /// </summary>
        ResultPropertyCollection Load(Entry e)
        {
            var props = new ResultPropertyCollection();
            // No adspath property is added here, unlike the library, whose results always carry
            // one.
            IEnumerable<string> names = PropertiesToLoad.Count > 0 ? PropertiesToLoad.Cast<string>() : e.Attrs.Keys;
            foreach (string name in names)
            {
                Match range = Regex.Match(name, @"^(.+);range=(\d+)-(\d+|\*)$", RegexOptions.IgnoreCase);
                if (!range.Success)
                {
                    props.Add(name, e.Values(name, true));
                    continue;
                }
                string attr = range.Groups[1].Value;
                object[] all = e.Values(attr, true);
                long low = long.Parse(range.Groups[2].Value);
                // The requested upper bound is honoured exactly, and a * end returns every
                // remaining value, whereas AD caps each batch at its MaxValRange limit. With 3000
                // values, member;range=0-1499 comes back under that name with values 0..1499, and
                // member;range=1500-* comes back as member;range=1500-* with values 1500..2999.
                bool more = range.Groups[3].Value != "*" && long.Parse(range.Groups[3].Value) < all.Length - 1;
                long high = more ? long.Parse(range.Groups[3].Value) : all.Length - 1;
                if (low < all.Length)
                    props.Add(more ? name : $"{attr};range={low}-*", all[(int)low..(int)(high + 1)]);
            }
            return props;
        }
    }

    public class SearchResult
    {
        internal SearchResult(string path, ResultPropertyCollection properties)
        {
            Path = path;
            Properties = properties;
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        /// <summary>
        /// Nothing is released here; the library's collection frees its search handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The attributes of a search result; names compare case-insensitively.</summary>
    public class ResultPropertyCollection
    {
        readonly Dictionary<string, ResultPropertyValueCollection> props = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, object[] values)
        {
            if (values.Length > 0)
                props[name] = new ResultPropertyValueCollection(values);
        }

        public bool Contains(string propertyName)
        {
            return props.ContainsKey(propertyName);
        }

        public ResultPropertyValueCollection this[string name] => props.TryGetValue(name, out var values) ? values : new ResultPropertyValueCollection(new object[0]);
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        readonly object[] values;

        internal ResultPropertyValueCollection(object[] values)
        {
            this.values = values;
        }

        public object this[int index] => values[index];

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
