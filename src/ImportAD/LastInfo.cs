/*
 * Tracks, per trusted AD domain, which hostname and which credential pair to try next while
 * connecting. Entry 0 of both Hostnames and Credentials is a null placeholder meaning the default
 * server and default login. LastUsed indexes into both lists. UseNextHostname and UseNextCred
 * advance those indexes. SaveCurrUsedInfo marks the current pair as working, so the next advance
 * call restarts from the beginning. TrustedDomains loads the domain list from AD and passes it to
 * Db.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
	public class LastInfo
	{
		public int HostnameIdx;
		public int CredIdx;
		public LastInfo(int hostnameIdx, int credIdx)
		{
			HostnameIdx = hostnameIdx;
			CredIdx = credIdx;
		}
	}

	public class HostnameInfo
	{
		public bool Skip;
		public string Hostname;
		public HostnameInfo(string hostname, bool skip)
		{
			Hostname = hostname;
			Skip = skip;
		}
	}

	public class TrustedDomain
	{
		public string SID;
		public string Domain;
		public List<HostnameInfo> Hostnames = new List<HostnameInfo>();
		public List<CredInfo> Credentials = new List<CredInfo>();
		/// <summary>
		/// Both indexes start at the placeholders, so the first attempt uses the default host with
		/// default credentials.
		/// </summary>
		public LastInfo LastUsed = new LastInfo(0, 0);
		private bool SavedLastInfo;

		public TrustedDomain(string sid, string domain)
		{
			SID = sid.ToLower();
			Domain = domain.ToLower();
			Hostnames.Add(new HostnameInfo(null, false));
			Credentials.Add(new CredInfo(null, null));
			// When AD.UserName is set, Credentials has two entries. UseNextCred then moves 0 to 1
			// and returns true, and from 1 returns false.
			if(AD.UserName != null)
				Credentials.Add(new CredInfo(AD.UserName, AD.UserPswd));
			SavedLastInfo = false;
		}

		public bool Skip()
		{
			return Hostnames[LastUsed.HostnameIdx].Skip;
		}

		public string CurrRootLdapPath
		{
			get
			{
				string dn = Domain;
				dn = dn.Replace(".", ",DC=");
				if (Hostnames[LastUsed.HostnameIdx].Hostname == null || Hostnames[LastUsed.HostnameIdx].Hostname.Length == 0)
					return string.Format("LDAP://DC={0}", dn);
				return string.Format("LDAP://{0}/DC={1}", Hostnames[LastUsed.HostnameIdx].Hostname, dn);
			}
		}

		public bool CurrHostnameIsDefault
		{
			get
			{
				return LastUsed.HostnameIdx == 0;
			}
		}


		/// <summary>
		/// Returns next credentials if they exist (starting from first ones)
		/// </summary>
		/// <returns>
		/// True = Another credentials available
		/// False = No other credentials left
		/// </returns>
		public bool UseNextCred()
		{
			// After a save, this call resets both indexes to 0 and still returns true.
			if (SavedLastInfo)
			{
				ResetCred();
				LastUsed.HostnameIdx = 0;
				SavedLastInfo = false;
				return true;
			}
			if (Credentials.Count > LastUsed.CredIdx + 1)
			{
				LastUsed.CredIdx++;
				return true;
			}
			return false;
		}

		public bool UseNextHostname()
		{
			if (SavedLastInfo)
			{
				LastUsed.CredIdx = 0;
				// -1 makes the loop below start at index 0, so the default host can be chosen
				// again.
				LastUsed.HostnameIdx = -1;
				SavedLastInfo = false;
			}
			// Hostnames marked Skip are passed over. Each host found restarts its credentials at
			// index 0.
			while (Hostnames.Count > LastUsed.HostnameIdx + 1)
			{
				LastUsed.HostnameIdx++;
				if (!Hostnames[LastUsed.HostnameIdx].Skip)
				{
					ResetCred();
					return true;
				}
			}
			return false;
		}

		public void ResetCred()
		{
			LastUsed.CredIdx = 0;
		}

		/// <summary>
		/// saves current hostname and credentials as working
		/// </summary>
		public void SaveCurrUsedInfo()
		{
			SavedLastInfo = true;
		}

		public string CurrUserName
		{
			get
			{
				return Credentials[LastUsed.CredIdx].UserName;
			}
		}

		public string CurrUserPswd
		{
			get
			{
				return Credentials[LastUsed.CredIdx].UserPswd;
			}
		}
	}

	public class TrustedDomains
	{
		private List<TrustedDomain> List = new List<TrustedDomain>();

		static void Log(string text, params object[] args) { Program.Log(text, args); }
		static void Log(string text) { Program.Log(text); }

		public void Add(TrustedDomain td)
		{
			List.Add(td);
		}

		public bool Contains(string sid)
		{
			foreach (TrustedDomain td in List)
			{
				// SIDs are stored lowercased, so lookups ignore case.
				if (td.SID == sid.ToLower())
					return true;
			}
			return false;
		}

		public TrustedDomain Get(string sid)
		{
			foreach (TrustedDomain td in List)
			{
				if (td.SID == sid.ToLower())
					return td;
			}
			return null;
		}

		public void Load(AdObject obj)
		{
			// The list is cleared first, so Db receives only what this AD search finds.
			List.Clear();
			FillFromAd(obj);
			Db.UpdateTrustedDomainList(List);
		}

		private void FillFromAd(AdObject obj)
		{
			string searchRoot = AD.GetAdRoot(obj);
			using (DirectoryEntry root = new DirectoryEntry(searchRoot, AD.UserName, AD.UserPswd))
			using (DirectorySearcher searcher = new DirectorySearcher(root, "(objectClass=trustedDomain)"))
			{
				using SearchResultCollection res = searcher.FindAll();
				foreach (SearchResult r in res)
				{
					Log(string.Format("Found trustedDomain: {0}", r.Path));
					using (DirectoryEntry aD = new DirectoryEntry(r.Path, AD.UserName, AD.UserPswd))
					{
						string domainName = AD.ParamStringOrEmpty(aD, "name");
						// The binary securityIdentifier is turned into its string form before
						// becoming the domain key.
						string domainSid = AD.SidToString(aD.Properties["securityIdentifier"].Value);
						Log(string.Format("\r\n  domain: {0}\r\n  SID: {1}", domainName, domainSid));
						Add(new TrustedDomain(domainSid, domainName));
					}
				}
			}
		}

	}
}
