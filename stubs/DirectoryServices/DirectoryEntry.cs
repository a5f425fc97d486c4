// Stands in for ADSI and Active Directory (System.DirectoryServices) on machines without them:
// a DirectoryEntry is one entry of the LDIF file named by DIRECTORY_LDIF.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// An entry bound by its path, LDAP://[host[:port]/]DN. The host is kept in the paths of
    /// children, parents and search results; the bind (and its errors) comes with the first read.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        readonly string password, dn;
        Entry entry;

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            Username = username;
            this.password = password;
            string rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            int slash = rest.IndexOf('/'), eq = rest.IndexOf('=');
            if (slash >= 0 && (eq < 0 || slash < eq))
            {
                Host = rest.Substring(0, slash);
                rest = rest.Substring(slash + 1);
            }
            // '/' is escaped as "\/" in paths, not in DNs.
            dn = rest.Replace("\\/", "/");
        }

        public string Path { get; }
        public string Username { get; }
        internal string Host { get; }

        /// <summary>The relative name, e.g. "CN=Ann Lee".</summary>
        public string Name => Ldif.Split(Bind().Dn)[0];

        public Guid Guid => Bind().Values("objectGUID").FirstOrDefault() is byte[] b ? new Guid(b) : Guid.Empty;

        public string SchemaClassName => Bind().Texts("objectClass").LastOrDefault();

        public PropertyCollection Properties => new PropertyCollection(Bind());

        public DirectoryEntries Children => new DirectoryEntries(Bind().Dir.Children(entry).Select(Open).ToList());

        /// <summary>The entry one level up, null at the top of the file's tree.</summary>
        public DirectoryEntry Parent
        {
            get
            {
                Entry parent = Bind().Dir.Parent(entry);
                return parent == null ? null : Open(parent);
            }
        }

        /// <summary>
        /// The IADs methods the program calls: GetInfoEx (a no-op once bound) and Get, which throws
        /// E_ADS_PROPERTY_NOT_FOUND for an attribute that is not set.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            Bind();
            switch (methodName)
            {
                case "GetInfoEx":
                    return null;
                case "Get":
                    object value = Properties[(string)args[0]].Value;
                    return value ?? throw Ldif.Error(0x8000500D, "The directory property cannot be found in the cache.");
                default:
                    throw new NotSupportedException($"Invoke(\"{methodName}\") is not in the stand-in.");
            }
        }

        public void Dispose()
        {
        }

        internal Entry Bind()
        {
            return entry ??= Ldif.Current.Bind(dn, Username, password);
        }

        internal static string PathOf(string host, Entry e)
        {
            return "LDAP://" + (host == null ? "" : host + "/") + e.Dn.Replace("/", "\\/");
        }

        DirectoryEntry Open(Entry e)
        {
            return new DirectoryEntry(PathOf(Host, e), Username, password);
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly List<DirectoryEntry> children;

        internal DirectoryEntries(List<DirectoryEntry> children)
        {
            this.children = children;
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        readonly Entry entry;

        internal PropertyCollection(Entry entry)
        {
            this.entry = entry;
        }

        /// <summary>Never null: an attribute that is not set has no values.</summary>
        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(entry.Values(propertyName));
    }

    public class PropertyValueCollection
    {
        readonly object[] values;

        internal PropertyValueCollection(object[] values)
        {
            this.values = values;
        }

        /// <summary>Null, the one value, or object[] for several, as ADSI gives it.</summary>
        public object Value => values.Length == 0 ? null : values.Length == 1 ? values[0] : values;

        public object this[int index] => values[index];
    }

    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int errorCode, int extendedError)
            : base(message, errorCode)
        {
            ExtendedError = extendedError;
        }

        public int ExtendedError { get; }
    }
}
