/*
 * Static helpers that read Active Directory entries through System.DirectoryServices and turn them
 * into strings and database-ready values. The path helpers take LDAP paths and distinguished names
 * apart as plain text. The Param*OrNull readers return DBNull.Value instead of throwing when an
 * attribute is missing or won't parse. ParamStringOrNull formats each value by its schema syntax:
 * it loads the schema once into AdSchema and caches each attribute's syntax in AdPropSyntax for
 * the rest of the process. UserName and UserPswd go to every DirectoryEntry and DirectoryContext
 * created here, so they must be set before any call that connects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Globalization;
using System.Reflection;

namespace Mimerex.ImportAD
{
	class AD
	{

		public enum ImportType
		{
			Group,
			Ou,
			Dc,
			User,
			Computer,
			Invalid
		}

		/// <summary>
		/// Shared credentials used for every bind made in this class, and reused by AdObject.Parent
		/// and Admin when they open member objects.
		/// </summary>
		public static string UserName = null;
		public static string UserPswd = null;
		public static string DateTimeFormat = null;

		// NetBiosDomainName cache
		private static Tuple<string, string> NetBiosNameCache = new Tuple<string, string>(string.Empty, string.Empty);

		// AD.ParamStringOrNull
		static Dictionary<string, ActiveDirectorySyntax> AdPropSyntax = new Dictionary<string, ActiveDirectorySyntax>();
		/// <summary>
		/// Set by the first ParamStringOrNull call that misses the syntax cache and never reset, so
		/// later lookups for any entry use that same schema.
		/// </summary>
		static ActiveDirectorySchema AdSchema = null;

		public static ImportType SelectedPathType = ImportType.Invalid;

		/// <summary>
		/// Turns a distinguished name into a slash path led by the dotted DNS domain. Example:
		/// "CN=Doe\, A,OU=Sales,DC=corp,DC=local" gives "corp.local/Sales/Doe, A". CN and OU values
		/// are prepended one by one, which reverses the leaf-first DN order, and DC values are
		/// joined with dots. Other components, and fragments shorter than three characters, are
		/// dropped.
		/// </summary>
		public static string DNtoPath(string DN)
		{
			string domainPath = "";
			string objectPath = "";
			// Escaped commas become U+FFFF so Split keeps the value whole; the final Replace turns
			// them back into plain commas without the backslash.
			string[] parts = DN.Replace("\\,", "\uFFFF").Split(',');

			foreach (string o in parts)
			{
				if (o.Trim().Length < 3)
					continue;
				switch (o.Trim().ToLower().Substring(0, 3))
				{
					case "dc=":
						if (domainPath.Length > 0)
							domainPath += "." + o.Trim().Substring(3);
						else
							domainPath = o.Trim().Substring(3);
						break;
					case "cn=":
					case "ou=":
						objectPath = "/" + o.Trim().Substring(3) + objectPath;
						break;
					default:
						continue;
				}
			}
			domainPath += objectPath;
			domainPath = domainPath.Replace("\uFFFF", ",");
			return domainPath;
		}

		/// <summary>
		/// Converts SID to string format like "S-1-5-21-..." The Windows Security Model.
		/// </summary>
		/// <param name="obj">Byte stream representing SID.</param>
		/// <returns>String like "S-1-5-21-..."</returns>
		public static string SidToString(object obj)
		{
			string strSid = "";
			byte[] bSid;

			bSid = (byte[])obj;
			// Byte 0 is the revision. Byte 1 (the sub-authority count) is not read, because the
			// count comes from the array length. Bytes 2–7 are the identifier authority, read
			// big-endian.
			strSid = "S-" + bSid[0].ToString();

			long S2_7value = 0;
			for (int Index = 2; Index <= 7; Index++)
			{
				S2_7value = (S2_7value * 256) + bSid[Index];
			}
			strSid += "-" + S2_7value.ToString();

			// Each following 4-byte group is one sub-authority read little-endian, since Inner
			// counts down from 3. Example: bytes 21,0,0,0 give 21. The input must be a byte[]
			// whose length past byte 8 is a multiple of 4, or the cast or the inner read throws.
			for (int Index = 8; Index < bSid.Length; Index += 4)
			{
				S2_7value = 0;
				for (int Inner = 3; Inner >= 0; Inner--)
				{
					S2_7value = (S2_7value * 256) + bSid[Index + Inner];
				}
				strSid += "-" + S2_7value.ToString();
			}
			return strSid;
		}

		public static string CorrectLdapString(string str)
		{
			str = str.Replace("/", "\\/");
			return str;
		}

		/// <summary>
		/// Get NetbiosName QueryDS
		/// </summary>
		/// <param name="de">AD object</param>
		/// <returns>Netbios domain name</returns>
		public static string GetNetbiosDomainName(AdObject de)
		{
			// The DNS domain is the cache key, and only the latest domain is kept, so alternating
			// between two domains repeats the query each time.
			string dnsDomainName = GetFQDN(de);

			// test the cache
			if (dnsDomainName == NetBiosNameCache.Item1)
				return NetBiosNameCache.Item2;

			Log("DnsDomainName = {0}", dnsDomainName);
			Log("Connecting to RootDSE");
			string netbiosDomainName = string.Empty;

			string dcName = AD.GetServerHostname(de);
			string ldapPath = dcName.Length > 0 ? dcName : dnsDomainName;
			using DirectoryEntry rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/RootDSE", ldapPath), UserName, UserPswd);
			Log("Connected to RootDSE");
			// The configuration naming context leads to the Partitions container. There the
			// crossRef whose dnsRoot equals the DNS domain carries netBIOSName.
			string configurationNamingContext = rootDSE.Properties["configurationNamingContext"][0].ToString();
			Log("ConfigurationNamingContext={0}", configurationNamingContext);
			using DirectoryEntry partitionsContainer = new DirectoryEntry(string.Format("LDAP://{0}/cn=Partitions,", ldapPath) + configurationNamingContext, UserName, UserPswd);
			Log("Connected to Partitions, starting DS...");
			using DirectorySearcher ds = new DirectorySearcher(partitionsContainer);
			ds.SearchScope = SearchScope.OneLevel;
			ds.PropertiesToLoad.Add("netbiosname");
			ds.Filter = string.Format("(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))", dnsDomainName);
			Log("Executing DS");
			// No match returns an empty string and leaves the cache unchanged, so the next call
			// queries again.
			SearchResult res = ds.FindOne();
			if (res != null)
			{
				Log("DS result: {0}", res.ToString());
				netbiosDomainName = res.Properties["netbiosname"][0].ToString();
				Log("NetBiosDomainName = {0}", netbiosDomainName);

				if (dnsDomainName != NetBiosNameCache.Item1) // update the cache
					NetBiosNameCache = new Tuple<string, string>(dnsDomainName, netbiosDomainName);
			}
			else
			{
				Log("DS result: NULL");
			}
			return netbiosDomainName;
		}

		/// <summary>
		/// Get FQDN from AD path
		/// </summary>
		/// <param name="de"></param>
		/// <returns>FQDN</returns>
		public static string GetFQDN(DirectoryEntry de, bool onlyLastLevel)
		{
			string path = de.Path.ToLower().Contains("dc=") ? de.Path : de.Properties["DistinguishedName"].Value.ToString();
			string fqdn = "";
			foreach (string o in path.Split(',', '/'))
			{
				if (o.Length > 2 && o.ToLower().StartsWith("dc="))
				{
					if (fqdn.Length > 0)
					{
						if (!onlyLastLevel)
						{
							fqdn += ".";
						}
						else
						{
							return fqdn;
						}
					}
					fqdn += o.ToLower().Substring(3);
				}
			}
			return fqdn;
		}

		/// <summary>
		/// Get FQDN from AD path
		/// </summary>
		/// <param name="de"></param>
		/// <returns>FQDN</returns>
		public static string GetFQDN(DirectoryEntry de)
		{
			return GetFQDN(de, false);
		}

		/// <summary>
		/// Returns the attribute as text shaped by its schema syntax. An empty attribute has a null
		/// Value, and calling ToString on it in the log call throws NullReferenceException; the
		/// first catch turns that into DBNull.Value. Every other failure, including a failed schema
		/// lookup, is rethrown wrapped in a new Exception.
		/// </summary>
		public static object ParamStringOrNull(DirectoryEntry de, string paramName)
		{
			string retVal = "";
			try
			{
				if (de.Properties[paramName] == null)
				{
					Log("Attribute '{0}' not found in collection, returning NULL", paramName);
					return DBNull.Value;
				}

				object val = de.Properties[paramName].Value;
				Log("Attr. value: {0}", val.ToString());
				ActiveDirectorySyntax syntax = ActiveDirectorySyntax.DirectoryString;
				// The cache uses the default ordinal comparer, so differently cased spellings of
				// one attribute are cached separately.
				if (AdPropSyntax.ContainsKey(paramName))
				{
					syntax = AdPropSyntax[paramName];
				}
				else
				{
					if (AdSchema == null)
					{
						Log("AdSchema == NULL");
						DirectoryContext dc = null;
						try
						{
							DirectoryContext domainContext = new DirectoryContext(DirectoryContextType.Domain, GetFQDN(de), UserName, UserPswd);
							Log("DirectoryContext (domainContext) acquired");
							Domain d = Domain.GetDomain(domainContext);
							Log("Domain = {0}", d.Name);
							DomainController dctrl = d.FindDomainController();
							Log("DomainController = {0}", dctrl.Name);
							dc = new DirectoryContext(DirectoryContextType.DirectoryServer, dctrl.Name, UserName, UserPswd);
							Log("DirectoryContext (dc) acquired");
						}
						catch (ActiveDirectoryObjectNotFoundException)
						{
							Log("ActiveDirectoryObjectNotFoundException thrown");
							string serverName = GetServerHostname(de);
							Log("Server naame = {0}", serverName);
							if (serverName.Length > 0)
							{
								dc = new DirectoryContext(DirectoryContextType.DirectoryServer, serverName, UserName, UserPswd);
								Log("DirectoryContext (dc) acquired");
							}
							else
							{
								Log("ServerName.Length=0 throwing ActiveDirectoryObjectNotFoundException");
								throw;
							}
						}
						Log("Getting AdSchema...");
						AdSchema = ActiveDirectorySchema.GetSchema(dc);
						Log("AdSchema acquired");
					}

					ActiveDirectorySchemaProperty p = AdSchema.FindProperty(paramName);
					if (p != null)
					{
						Log("AdSchema.FindProperty('{0}').Syntax", paramName);
						syntax = p.Syntax;
						Log("AdSyntax acquired");
						AdPropSyntax[paramName] = syntax;
						Log("AdSyntax for param '{0}' = {1}", paramName, syntax.ToString());
					}
					else
					{
						Log("AdSchema.FindProperty('{0}') returns NULL", paramName);
					}
				}

				switch (syntax)
				{
					case ActiveDirectorySyntax.OctetString:
						// objectGUID is taken from the entry's own Guid in hyphenated form. Other
						// octet strings become unpadded hex bytes: bytes 1 and 171 give
						// "0x1,0xAB", and an empty array gives "".
						if (paramName.ToLower() == "objectguid")
						{
							retVal = de.Guid.ToString();
						} else
						{
							foreach (byte b in (byte[])val)
							{
								retVal += string.Format("0x{0:X},", b);
							}
							retVal = retVal.TrimEnd(',');
						}
						break;
					case ActiveDirectorySyntax.Sid:
						retVal = SidToString(val);
						break;
					default:
						retVal = val.ToString();
						break;
				}
				Log("return");
				return retVal;
			}
			catch (NullReferenceException ex)
			{
				Log(string.Format("Error geting value of param '{0}':\r\n{1}", paramName, ex.ToString()));
				return DBNull.Value;
			}
			catch (Exception e)
			{
				throw new Exception("Error getting AD prop syntax", e);
			}
		}

		public static string ParamStringOrEmpty(DirectoryEntry de, string paramName)
		{
			object retVal = AD.ParamStringOrNull(de, paramName);
			return retVal == DBNull.Value ? "" : retVal.ToString();
		}

		public static object ParamIntOrNull(DirectoryEntry de, string paramName)
		{
			try
			{
				return int.Parse(de.Properties[paramName].Value.ToString());
			}
			catch (Exception)
			{
				return DBNull.Value;
			}
		}

		public static object ParamFloatOrNull(DirectoryEntry de, string paramName)
		{
			try
			{
				return double.Parse(de.Properties[paramName].Value.ToString());
			}
			catch (Exception)
			{
				return DBNull.Value;
			}
		}

		/// <summary>
		/// Only "0" and "1" map to false and true. Other integers, and text such as "True" that
		/// int.Parse rejects, give DBNull.Value.
		/// </summary>
		public static object ParamBoolOrNull(DirectoryEntry de, string paramName)
		{
			int val = 0;
			try
			{
				val = int.Parse(de.Properties[paramName].Value.ToString());
				if (val == 1 || val == 0)
				{
					return val == 1;
				}
				else
				{
					return DBNull.Value;
				}
			}
			catch (Exception)
			{
				return DBNull.Value;
			}
		}

		public static object ParamDateTimeOrNull(DirectoryEntry de, string paramName, string dateTimeFormat = null)
		{
			try
			{
				if (dateTimeFormat != null)
				{
					return DateTime.ParseExact(de.Properties[paramName].Value.ToString(), dateTimeFormat, CultureInfo.InvariantCulture);
				}
				else
				{
					return DateTime.Parse(de.Properties[paramName].Value.ToString());
				}
			}
			catch (Exception)
			{
				return DBNull.Value;
			}
		}

		/// <summary>
		/// Reads the large integer as a UTC Windows file time. Values outside DateTime's range,
		/// such as long.MaxValue or negatives, make FromFileTimeUtc throw and so give DBNull.Value.
		/// </summary>
		public static object ParamDateTimeOrNullLargeInteger(DirectoryEntry de, string paramName)
		{
			try
			{
				return DateTime.FromFileTimeUtc(ConvertADSLargeIntegerToInt64(de.Properties[paramName].Value));
			}
			catch (Exception)
			{
				return DBNull.Value;
			}
		}

		/// <summary>
		/// http://stackoverflow.com/questions/473696/casting-activedirectory-value-to-long-int64-vb-net
		/// </summary>
		public static long ConvertADSLargeIntegerToInt64(object adsLargeInteger)
		{
			// Both parts are read by late-bound reflection on the COM object. Example: HighPart 1
			// and LowPart -1 give 4294967296 + 4294967295 = 8589934591.
			long high = (int)adsLargeInteger.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
			long low = (int)adsLargeInteger.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
			// The low part is read as a signed int and added as its unsigned 32 bits.
			return (high << 32) + (uint)low;
		}

		/// <summary>
		/// An empty attribute makes [0] throw and gives DBNull.Value. A value that isn't a byte
		/// array gives null instead.
		/// </summary>
		public static object ParamImgOrNull(DirectoryEntry de, string paramName)
		{
			try
			{
				return de.Properties[paramName][0] as byte[];
			}
			catch (Exception)
			{
				return DBNull.Value;
			}
		}

		/// <summary>
		/// GetInfoEx loads just this attribute into the property cache before Get reads it.
		/// Failures surface as exceptions, and AdObject.LCID relies on that to fall back to
		/// CountryCode.
		/// </summary>
		public static string GetInfoEx(DirectoryEntry de, string attribute)
		{
			de.Invoke("GetInfoEx", new object[] { new object[] { attribute }, 0 });
			return de.Invoke("Get", new object[] { attribute }).ToString();
		}

		public static int GetSinkLevel(DirectoryEntry de)
		{
			int sinkLevel = 0;
			while (!de.Path.Substring(de.Path.LastIndexOf('/') + 1).ToLower().StartsWith("dc="))
			{
				sinkLevel++;
				de = de.Parent;
			}
			return sinkLevel;
		}

		public static string DomainSidFromObjectSid(string sid)
		{
			// "S-1-5-21-1189096166-3952615885-2149388827-1241"
			return sid.Substring(0, sid.LastIndexOf('-'));
		}

		/// <summary>
		/// Parse server hostname
		/// </summary>
		/// <param name="de">Object with path like "LDAP://domain/..." or "LDAP://server.domain/..." or "LDAP://domain/"</param>
		/// <returns>"" or "server.domain"</returns>
		public static string GetServerHostname(DirectoryEntry de)
		{
			string path = de.Path;
			string server = path.Substring(path.ToLower().IndexOf("ldap://") + 7);
			if (server.IndexOf('=') > 0)
				server = server.Substring(0, server.IndexOf("=") + 1);
			if (server.IndexOf('/') >= 0)
				server = server.Substring(0, server.IndexOf('/'));
			else if (server.IndexOf('=') >= 0)
				server = "";    // server could not be derived
			return server;
		}

		/// <summary>
		/// Z objektu typu domain (pribudly v AD/OU) ziskame jeho cestu
		/// </summary>
		/// <param name="obj">Objekt typu domain</param>
		/// <returns>cesta ku domene</returns>
		public static string GetAdRootPath(AdObject obj)
		{
			DirectoryEntry tmpObj = obj;
			string tmpDN = obj.Properties["distinguishedName"].Value.ToString();
			while (!tmpDN.ToLower().StartsWith("dc="))
			{
				tmpObj = tmpObj.Parent;
				tmpDN = AD.ParamStringOrEmpty(tmpObj, "distinguishedName");
			}
			return tmpObj.Path;
		}

		/// <summary>
		/// Get AD root object
		/// </summary>
		/// <param name="obj">Object of type domain</param>
		/// <returns>Domain object</returns>
		public static AdObject GetAdRoot(AdObject obj)
		{
			AdObject tmpObj = obj;
			string tmpDN = obj.Properties["distinguishedName"].Value.ToString();
			while (!tmpDN.ToLower().StartsWith("dc="))
			{
				tmpObj = tmpObj.Parent;
				tmpDN = tmpObj.Properties["distinguishedName"].Value.ToString();
			}
			return tmpObj;
		}

		/// <summary>
		/// Search objects
		/// </summary>
		/// <param name="adObj">AdObject</param>
		/// <param name="filter">Search filter</param>
		/// <returns>List of paths of matched objects</returns>
		public static List<string> SearchObjects(AdObject adObj, string filter)
		{
			List<string> ret = new List<string>();
			// The searcher's default subtree scope covers everything below adObj. Setting PageSize
			// makes the server return results in pages, so counts beyond its per-query limit are
			// still collected.
			using (DirectorySearcher ds = new DirectorySearcher(adObj, filter))
			{
				ds.PageSize = 1000;
				Log("Starting directory searcher...");
				using SearchResultCollection results = ds.FindAll();
				foreach (SearchResult sr in results)
				{
					ret.Add(sr.Path);
				}
			}
			return ret;
		}

		/// <summary>
		/// Get group members, no recursion
		/// </summary>
		/// <param name="group">Group object</param>
		/// <returns>List of member paths, always type of LDAP.</returns>
		public static List<string> GetGroupMembers(AdObject group)
		{
			List<string> ret = new List<string>();
			string serverName = GetServerHostname(group); // as a DC name

			using (DirectorySearcher ds = new DirectorySearcher(group)) // LDAP: prefix is mandatory
			{
				ds.Filter = "(objectClass=*)";
				UInt32 step = 1000;
				UInt32 index = 0; // 0, 999, 1999, 2999, ...
				UInt32 last = index + (step - 1);
				bool rangeRetrieveStart = false;
				bool done = false;

				Log("Starting directory searcher (DS)...");
				// Ranged retrieval: fixed windows "member;range=0-999", "1000-1999" and so on are
				// requested while the reply carries that exact attribute name. The last chunk
				// comes back named "...-*", so the exact name is missing; the loop then asks once
				// for "member;range=index-*" and stops after that reply. Example with 1500
				// members: 0-999 gives 1000, 1000-1999 is missing, and 1000-* gives 500. With no
				// members, both 0-999 and 0-* are missing and the list stays empty.
				do
				{

					string bunch;
					if (!rangeRetrieveStart)
						bunch = string.Format("member;range={0}-{1}", index, last);
					else
						bunch = string.Format("member;range={0}-*", index);

					ds.PropertiesToLoad.Clear();
					ds.PropertiesToLoad.Add(bunch);
					SearchResult sr = ds.FindOne();

					if (sr.Properties.Contains(bunch))
					{
						foreach (Object obj in sr.Properties[bunch])
						{
							string adMember = "";
							if (serverName.Length == 0)
							{
								adMember = string.Format("LDAP://{0}", CorrectLdapString(obj.ToString()));
							}
							else
							{
								adMember = string.Format("LDAP://{0}/{1}", serverName, CorrectLdapString(obj.ToString()));
							}

							Log(string.Format("DS found member: {0}", adMember));
							ret.Add(adMember);
						}
						if (rangeRetrieveStart)
							done = true;
					}
					else
					{
						if (rangeRetrieveStart)
							done = true;
						rangeRetrieveStart = true;
					}

					// next round
					if (!rangeRetrieveStart)
					{
						index = last + 1;
						last = index + (step - 1);
					}

				} while (!done);
			}
			return ret;
		}

		private static void Log(string text, params object[] args)
		{
			Program.Log(text, args);
		}

		private static void Log(string text)
		{
			Program.Log(text);
		}
	}
}
