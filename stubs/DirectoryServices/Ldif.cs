// Stands in for ADSI and Active Directory (System.DirectoryServices) on machines without them:
// the directory is the LDIF file named by the environment variable DIRECTORY_LDIF.
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    /// <summary>
    /// One entry of the file. Raw values are strings, or byte[] for the base64 ("attr:: ...") ones.
    /// </summary>
    internal sealed class Entry
    {
        public Ldif Dir;
        public string Dn, Key, ParentKey;
        public readonly Dictionary<string, List<object>> Attrs = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Values typed as ADSI types them; a search gives large integers as long.</summary>
        public object[] Values(string attr, bool search = false)
        {
            return Attrs.TryGetValue(attr, out var raw) ? raw.Select(v => Dir.Typed(attr, v, search)).ToArray() : new object[0];
        }

        /// <summary>Values as text, the way filters compare them (a SID in its S-1-5-... form).</summary>
        public IEnumerable<string> Texts(string attr)
        {
            return Attrs.TryGetValue(attr, out var raw) ? raw.Select(v => Dir.Text(attr, v)) : Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// ADSI's IADsLargeInteger: the value of a 2.5.5.16 attribute read through DirectoryEntry.
    /// </summary>
    internal sealed class LargeInteger
    {
        public LargeInteger(long value)
        {
            HighPart = (int)(value >> 32);
            LowPart = (int)value;
        }

        /// <summary>
        /// HighPart and LowPart are read-only here, unlike IADsLargeInteger, whose two parts can be
        /// set; for -1 both come out as -1.
        /// </summary>
        public int HighPart { get; }
        public int LowPart { get; }
    }

    /// <summary>
    /// The directory read from one LDIF file. Values are typed by the file's attributeSchema entries;
    /// in binary attributes a plain (not base64) value may be written as a SID (S-1-5-...) or a GUID.
    /// </summary>
    internal sealed class Ldif
    {
        static readonly Dictionary<string, Ldif> Loaded = new Dictionary<string, Ldif>();
        static readonly string[] TimeFormats = { "yyyyMMddHHmmss'.0Z'", "yyyyMMddHHmmss'Z'", "yyMMddHHmmss'Z'" };

        public readonly List<Entry> Entries = new List<Entry>();
        readonly Dictionary<string, Entry> byKey = new Dictionary<string, Entry>();
        readonly Dictionary<string, (string Syntax, int OmSyntax)> attributes = new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The directory that DIRECTORY_LDIF names now; each file is read once per process.
        /// </summary>
        public static Ldif Current
        {
            get
            {
                string file = Environment.GetEnvironmentVariable("DIRECTORY_LDIF");
                if (string.IsNullOrEmpty(file))
                    throw Error(0x8007054B, "The specified domain either does not exist or could not be contacted (DIRECTORY_LDIF is not set).");
                file = Path.GetFullPath(file);
                lock (Loaded)
                {
                    if (!Loaded.TryGetValue(file, out Ldif dir))
                        Loaded[file] = dir = new Ldif(file);
                    return dir;
                }
            }
        }

        Ldif(string file)
        {
            Entry entry = null;
            string line = null;
            foreach (string next in File.ReadLines(file).Append(""))
            {
                // A line starting with one space continues the line before it.
                if (next.StartsWith(" "))
                {
                    line += next.Substring(1);
                    continue;
                }
                if (line == "")
                    entry = null;
                else if (line != null && !line.StartsWith("#"))
                    entry = Read(entry, line);
                line = next;
            }

            foreach (Entry e in Entries)
            {
                if (!e.Attrs.ContainsKey("distinguishedName"))
                    e.Attrs["distinguishedName"] = new List<object> { e.Dn };
                if (!e.Attrs.ContainsKey("name"))
                {
                    string rdn = Split(e.Dn)[0];
                    e.Attrs["name"] = new List<object> { Regex.Replace(rdn.Substring(rdn.IndexOf('=') + 1), @"\\(.)", "$1") };
                }
                string ldapName = e.Texts("lDAPDisplayName").FirstOrDefault();
                if (e.Texts("objectClass").Contains("attributeSchema", StringComparer.OrdinalIgnoreCase))
                    attributes[ldapName] = (e.Texts("attributeSyntax").FirstOrDefault(), int.Parse(e.Texts("oMSyntax").FirstOrDefault() ?? "0"));
                if (e.Texts("objectClass").Contains("classSchema", StringComparer.OrdinalIgnoreCase))
                    categories[ldapName] = e.Texts("defaultObjectCategory").FirstOrDefault();
            }
        }

        Entry Read(Entry entry, string line)
        {
            int colon = line.IndexOf(':');
            string attr = line.Substring(0, colon);
            object value = line.Length > colon + 1 && line[colon + 1] == ':'
                ? Convert.FromBase64String(line.Substring(colon + 2).Trim())
                : line.Substring(colon + 1).TrimStart();
            if (attr.Equals("dn", StringComparison.OrdinalIgnoreCase))
            {
                string dn = value as string ?? Encoding.UTF8.GetString((byte[])value);
                string key = Key(dn);
                entry = new Entry { Dir = this, Dn = dn, Key = key, ParentKey = string.Join(",", Split(key).Skip(1)) };
                Entries.Add(entry);
                byKey[key] = entry;
            }
            else if (entry != null)
            {
                if (!entry.Attrs.TryGetValue(attr, out var values))
                    entry.Attrs[attr] = values = new List<object>();
                values.Add(value);
            }
            return entry;
        }

        /// <summary>Splits a DN at its unescaped commas.</summary>
        public static List<string> Split(string dn)
        {
            var parts = new List<string>();
            int start = 0;
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                    i++;
                else if (dn[i] == ',')
                {
                    parts.Add(dn.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(dn.Substring(start).Trim());
            return parts;
        }

        /// <summary>The DN in the form DNs are compared in: lower case, no spaces around ',' and '='.</summary>
        public static string Key(string dn)
        {
            return string.Join(",", Split(dn).Select(p => string.Join("=", p.Split('=', 2).Select(s => s.Trim())))).ToLowerInvariant();
        }

        public Entry Find(string dn)
        {
            return byKey.TryGetValue(Key(dn), out Entry e) ? e : null;
        }

        /// <summary>
        /// Binds as ADSI does: a null user is the current user; another user (sAMAccountName,
        /// DOMAIN\sAMAccountName or userPrincipalName) needs that account's userPassword.
        /// </summary>
        public Entry Bind(string dn, string user, string password)
        {
            if (user != null && !Entries.Any(e => (e.Texts("sAMAccountName").Contains(user.Substring(user.IndexOf('\\') + 1), StringComparer.OrdinalIgnoreCase)
                    || e.Texts("userPrincipalName").Contains(user, StringComparer.OrdinalIgnoreCase)) && e.Texts("userPassword").Contains(password)))
                throw Error(0x8007052E, "The user name or password is incorrect.", 1326);
            return Find(dn) ?? throw Error(0x80072030, "There is no such object on the server.", 8333);
        }

        public IEnumerable<Entry> Children(Entry e)
        {
            return Entries.Where(c => c.ParentKey == e.Key);
        }

        public Entry Parent(Entry e)
        {
            return byKey.TryGetValue(e.ParentKey, out Entry p) ? p : null;
        }

        public IEnumerable<Entry> Scope(Entry root, SearchScope scope)
        {
            switch (scope)
            {
                case SearchScope.Base: return new[] { root };
                case SearchScope.OneLevel: return Children(root);
                default: return Entries.Where(e => e == root || e.Key.EndsWith("," + root.Key));
            }
        }

        /// <summary>attributeSyntax and oMSyntax of an attribute, or (null, 0) when the schema lacks it.</summary>
        public (string Syntax, int OmSyntax) Schema(string attr)
        {
            return attributes.TryGetValue(attr, out var s) ? s : (null, 0);
        }

        public object Typed(string attr, object raw, bool search)
        {
            string syntax = Schema(attr).Syntax;
            if (syntax == "2.5.5.10" || syntax == "2.5.5.17")
                return raw as byte[] ?? Binary(syntax, (string)raw);
            string text = Text(attr, raw);
            switch (syntax)
            {
                case "2.5.5.9": return int.Parse(text, CultureInfo.InvariantCulture);
                case "2.5.5.8": return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                case "2.5.5.11": return DateTime.ParseExact(text, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case "2.5.5.16":
                    long n = long.Parse(text, CultureInfo.InvariantCulture);
                    return search ? n : new LargeInteger(n);
                default: return text;
            }
        }

        public string Text(string attr, object raw)
        {
            if (raw is byte[] b)
                return Schema(attr).Syntax == "2.5.5.17" ? SidString(b) : Encoding.UTF8.GetString(b);
            return (string)raw;
        }

        static byte[] Binary(string syntax, string text)
        {
            if (syntax == "2.5.5.17" && text.StartsWith("S-"))
                return SidBytes(text);
            return Guid.TryParseExact(text, "D", out Guid g) ? g.ToByteArray() : Encoding.UTF8.GetBytes(text);
        }

        static byte[] SidBytes(string sid)
        {
            string[] p = sid.Split('-');
            var b = new byte[8 + 4 * (p.Length - 3)];
            b[0] = byte.Parse(p[1]);
            b[1] = (byte)(p.Length - 3);
            long authority = long.Parse(p[2]);
            for (int i = 0; i < 6; i++)
                b[7 - i] = (byte)(authority >> (8 * i));
            for (int i = 3; i < p.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8 + 4 * (i - 3)), uint.Parse(p[i]));
            return b;
        }

        static string SidString(byte[] b)
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
                authority = authority * 256 + b[i];
            var s = new StringBuilder($"S-{b[0]}-{authority}");
            for (int i = 8; i + 4 <= b.Length; i += 4)
                s.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i)));
            return s.ToString();
        }

        /// <summary>
        /// An LDAP filter with &amp;, |, !, equality and presence, compared case-insensitively;
        /// objectCategory=NAME means the defaultObjectCategory of the class NAME.
        /// </summary>
        public Func<Entry, bool> Filter(string filter)
        {
            filter = filter.Trim();
            if (!filter.StartsWith("("))
                filter = "(" + filter + ")";
            try
            {
                int i = 0;
                var test = Parse(filter, ref i);
                if (i != filter.Length)
                    throw new FormatException();
                return test;
            }
            catch (Exception x) when (x is FormatException || x is IndexOutOfRangeException || x is ArgumentOutOfRangeException)
            {
                throw new ArgumentException($"The ({filter}) search filter is invalid.");
            }
        }

        Func<Entry, bool> Parse(string f, ref int i)
        {
            if (f[i++] != '(')
                throw new FormatException();
            Func<Entry, bool> test;
            char op = f[i];
            if (op == '&' || op == '|' || op == '!')
            {
                var parts = new List<Func<Entry, bool>>();
                for (i++; f[i] == '('; )
                    parts.Add(Parse(f, ref i));
                if (op == '&')
                    test = e => parts.All(p => p(e));
                else if (op == '|')
                    test = e => parts.Any(p => p(e));
                else
                    test = e => !parts.Single()(e);
            }
            else
            {
                int end = f.IndexOf(')', i);
                // Only '=' splits an item, so LDAP's >=, <= and ~= are not parsed: (x>=5) tests an
                // attribute named x> that no entry has, and so it matches nothing; escapes such as
                // \2a are not decoded either, unlike LDAP.
                string[] item = f.Substring(i, end - i).Split('=', 2);
                string attr = item[0].Trim(), value = item[1].Trim();
                i = end;
                // A lone * is a presence test; a * anywhere else is compared literally here, so
                // (cn=Ad*) matches only the text Ad*, where LDAP makes it a substring match.
                if (value == "*")
                    test = e => e.Attrs.ContainsKey(attr);
                else
                {
                    if (attr.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && !value.Contains('=') && categories.TryGetValue(value, out string category))
                        value = category;
                    test = e => e.Texts(attr).Any(t => t.Equals(value, StringComparison.OrdinalIgnoreCase));
                }
            }
            if (f[i++] != ')')
                throw new FormatException();
            return test;
        }

        public static DirectoryServicesCOMException Error(uint hresult, string message, int extendedError = 0)
        {
            return new DirectoryServicesCOMException(message, unchecked((int)hresult), extendedError);
        }
    }
}
