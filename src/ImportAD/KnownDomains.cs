using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
    // This class contains data, that should be always same - we need no to test specific DB settings, trust type etc... for every user
    // it's basic building-block of import process
    public class CredInfo
    {
        /// <summary>
        /// Login name passed as-is to every DirectoryEntry bound for this domain; null falls back
        /// to the process identity under System.DirectoryServices.
        /// </summary>
        public string UserName;
        public string UserPswd;

        /// <summary>
        /// One CredInfo instance is shared by the start domain and every trusted domain found from
        /// it, so all LDAP binds in one run use the same login.
        /// </summary>
        public CredInfo(string userName, string userPswd)
        {
            this.UserName = userName;
            this.UserPswd = userPswd;
        }
    }

    /// <summary>
    /// A directory domain known to the import, keyed by its SID. Its trusts are read from the
    /// directory lazily, on first use of TrustedDomains or GetTrustType.
    /// </summary>
    public class KnownDomain
    {
        static void Log(string text)
        {
            Program.Log(text);
        }

        public enum TrustType : int
        {
            Unknown = 0,
            /// <summary>
            /// Values are raw trustAttributes numbers; any other attribute value, including
            /// combined bit flags, maps to Unknown in FindTrustedDomainsInAd.
            /// </summary>
            Forrest = 8, // is done automatically according to trust attribute
            Child = 32, // TRUST_ATTRIBUTE_WITHIN_FOREST
        }

        // This can be entered as parameters
        public string SID;
        public string FQDN;
        public string Hostname;
        public CredInfo Credentials;
        
        // This will be read from DB as well as prepopulated on first import run
        public bool Skip; 

        // automatic data below:
        private Dictionary<string, KnownDomain> _TrustedDomains;
        /// <summary>
        /// Filled in step with _TrustedDomains and keyed by the same domain SID strings.
        /// </summary>
        private Dictionary<string, KnownDomain.TrustType> _TrustedDomainsTrustTypes;

        /// <summary>
        /// Both dictionaries are created before the search, so after a failed or access-denied
        /// search they stay empty rather than null and the search is not retried.
        /// </summary>
        void LoadTrustedDomains()
        {
            this._TrustedDomainsTrustTypes = new Dictionary<string, KnownDomain.TrustType>();
            this._TrustedDomains = new Dictionary<string, KnownDomain>();
            FindTrustedDomainsInAd();
        }

        public Dictionary<string, KnownDomain> TrustedDomains
        {
            get
            {
                // Null means the directory has not been searched yet; an empty dictionary means it
                // was searched and nothing was found or access failed.
                if (_TrustedDomains == null)
                {
                    this.LoadTrustedDomains();
                }

                return _TrustedDomains;
            }
        }

        private void UpdateFromDb()
        {
            Db.GetTrustedDomainInfo(this);
        }

        public KnownDomain.TrustType GetTrustType(string sid)
        {
            // Checks _TrustedDomains, not _TrustedDomainsTrustTypes, because LoadTrustedDomains
            // creates both together.
            if (this._TrustedDomains == null)
            {
                this.LoadTrustedDomains();
            }

            if (this._TrustedDomainsTrustTypes.ContainsKey(sid))
                return this._TrustedDomainsTrustTypes[sid];
            // A SID not among this domain's direct trusts is reported as Unknown, not as an error.
            return TrustType.Unknown;
        }

        // constructor right for FSP
        public KnownDomain(string sid, string fqdn, CredInfo ci)
        {
            // Only SID, FQDN and credentials are known for a trusted domain here; Hostname and
            // Skip come from the database.
            this.SID = sid;
            this.FQDN = fqdn;
            this.Credentials = ci;

            // load rest of the data from database
            this.UpdateFromDb();
        }

        // constructor for domain where we are starting
        public KnownDomain(AdObject root, string userName, string pswd)
        {
            // The start domain's values come from the directory root object; the database is asked
            // only when no server hostname could be read.
            this.FQDN = AD.GetFQDN(root);
            this.SID = root.SID;
            this.Hostname = AD.GetServerHostname(root);
            this.Credentials = new CredInfo(userName, pswd);

            if ((this.Hostname == null) || (this.Hostname.Length == 0))
            {
                this.UpdateFromDb();
            }
        }

        public string LdapPath
        {
            get
            {
                string dn = this.FQDN;
                dn = dn.Replace(".", ",DC=");
                
                // Without a hostname the path is serverless and the server is chosen by the
                // directory client.
                if ((this.Hostname == null) || (this.Hostname.Length == 0))
                {
                    return String.Format("LDAP://DC={0}", dn);
                }
                else
                {
                    return String.Format("LDAP://{0}/DC={1}", this.Hostname, dn);
                }
            }
        }
        
        /// <summary>
        /// Set only when the trust search fails with the access-denied COM error; other failures
        /// leave it false.
        /// </summary>
        public bool AccessDenied;
        /// <summary>
        /// Adds one KnownDomain per trustedDomain object under this domain, keyed by its SID. Each
        /// new KnownDomain reads its remaining settings from the database in its constructor, so
        /// this method makes one database call per trust.
        /// </summary>
        private void FindTrustedDomainsInAd()
        {
            try
            {
                Log("Searching for trusted domains in: " + this.LdapPath);
                using (DirectoryEntry root = new DirectoryEntry(this.LdapPath, this.Credentials.UserName, this.Credentials.UserPswd))
                {
                    using (DirectorySearcher trustedDomainsSearcher = new DirectorySearcher(root, "(objectClass=trustedDomain)"))
                    {
                        using SearchResultCollection trustedDomains = trustedDomainsSearcher.FindAll();
                        foreach (SearchResult trustedDomain in trustedDomains)
                        {
                            Log(this.FQDN + ": Found trustedDomain: " + trustedDomain.Path);
                            using (DirectoryEntry trustedDomainDe = new DirectoryEntry(trustedDomain.Path, this.Credentials.UserName, this.Credentials.UserPswd))
                            {
                                string tdFqdn = AD.ParamStringOrEmpty(trustedDomainDe, "name");
                                // The binary securityIdentifier is turned into its string form so
                                // it can be compared with SIDs cut from object SIDs.
                                string tdSid = AD.SidToString(trustedDomainDe.Properties["securityIdentifier"].Value);
                                // A missing trustAttributes value is treated as 0, which maps to
                                // Unknown.
                                int tdTrustAttributes = AD.ParamIntOrNull(trustedDomainDe, "trustAttributes") as int? ?? 0;
                                
                                TrustType tdTrustType = TrustType.Unknown;
                                // Only exact enum values are accepted; a value with extra bits set
                                // stays Unknown and is therefore not explored deeper by
                                // KnownDomains.
                                if (Enum.IsDefined(typeof(TrustType), tdTrustAttributes))
                                {
                                    tdTrustType = (TrustType) tdTrustAttributes;
                                }

                                Log("\r\nFQDN: " + tdFqdn + "\r\nSID: " + tdSid + "\r\nTrustType: " + tdTrustType.ToString());
                                // A second trustedDomain object with the same SID overwrites the
                                // first instead of throwing.
                                this._TrustedDomains[tdSid] = new KnownDomain(tdSid, tdFqdn, this.Credentials);
                                this._TrustedDomainsTrustTypes[tdSid] = tdTrustType;
                            }
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // This single error code is turned into a warning plus the AccessDenied flag; every
                // other COM error only logs, and both leave whatever trusts were collected before
                // the failure.
                if (ex.ErrorCode == -2147023570) // access denied
                {
                    Log("Exception (0x8007052E): Access denied: " + this.FQDN);
                    Program.WriteYellowLine("Warning: can't access domain: " + this.FQDN + ", access denied");
                    this.AccessDenied = true;
                    return;
                }
                else
                {
                    Program.WriteYellowLine("Warning: error getting domain trusts for domain: " + this.FQDN);
                    Log("Exception: " + ex.ToString());
                }
            }

            Log("return");
        }
    }

    /// <summary>
    /// Maps a foreign security principal found in group membership to the real object in the
    /// trusted domain that owns its SID.
    /// </summary>
    class ForeignSecurityPrincipal
    {
        public enum ResolveResult
        {
            Skipped,
            Resolved,
            NotFound,
            Ignored, // known only domain SID
            UnknownDomain,
        }

        static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }

        static void Log(string text)
        {
            Program.Log(text);
        }

        /// <summary>
        /// resolvedDe is set only when the result is Resolved; every other result leaves it null.
        /// </summary>
        public static ResolveResult Resolve(AdObject fsp, out AdObject resolvedDe)
        {
            Log(String.Format("Started at: {0}", fsp.Path));
            resolvedDe = null;

            // get and log sid
            string fspSid = fsp.SID;
            Log(String.Format("Fsp SID: {0}", fspSid));

            // if we don't know - skip
            if (!fsp.IsResolvableObject)
            {
                Log(String.Format("Skipping FSP SID (invalid object SID): {0}", fspSid));
                // Objects not resolvable by SID stop here, before any domain lookup or LDAP
                // search.
                return ResolveResult.Ignored;
            }

            // get domain SID
            string trustedDomainSid = AD.DomainSidFromObjectSid(fspSid);
            Log(String.Format("Trusted domain SID: {0}", trustedDomainSid));

            // get trusted domain definition
            KnownDomain trustedDomain = KnownDomains.FindDomain(trustedDomainSid);
            if (trustedDomain == null)
            {
                Log("Warning: unknown domain for: " + fsp.Path);
                // Returned when the domain is not reached through the start domain's trusts, or
                // through forest trusts below them.
                return ResolveResult.UnknownDomain;
            }

            Log("FSP belongs to domain: " + trustedDomain.FQDN);
     
            // if we don't wont to trust - skip
            if (trustedDomain.Skip)
            {
                Log(String.Format("Skipping (2) FSP SID (due settings): {0}", fspSid));
                return ResolveResult.Skipped;
            }

            // connect and resolve SID
            // bandits: we should not ask for GC:// path, because otherwise computer won't be resolved
            // (computer is in head of domain, not GC)
            using (DirectoryEntry tdRoot = new DirectoryEntry(trustedDomain.LdapPath, trustedDomain.Credentials.UserName, trustedDomain.Credentials.UserPswd))
            using (DirectorySearcher searcher = new DirectorySearcher(tdRoot, "(objectSid=" + fspSid + ")"))
            {
                Log("Trying settings:\r\n    LDAP: " + tdRoot.Path + "\r\n    UserName: " + (tdRoot.Username ?? "null"));
                SearchResult sr = searcher.FindOne();
                if (sr == null)
                {
                    // when user/group in FSP table is not found, it's mostly because user/group was deleted or moved to 
                    // different domain/forrest (domain migration) - in such case there is no easy way how to identify that user/group
                    // was imported from external domain or not
                    // forcing admin to use "partial import" option may be correct way (this way user/group is removed from local domain as well)
                    // simple ignoring that situation would result in user/group remain un AM as "IMPORTED" even if it wasn't imported from that another domain

                    // actually very easy way, but we choose not to use it, because it's not good approach by product design:
                    //    no deleting of objects from import is done, unless their whole parent is removed
                    //    if deleting of user was allowed, user would be removed automatically form database by this event:
                    //      "user/group was deleted"
                    // light-consideration was UPDATE IMPORTEDGROUPMEMBERS so that it would not contain SID being looked for...
                    // so if we wanted it, we could do that...but it's bad idea for some reasons:
                    //      1) we don't want to disturb GRPIMPORTED in panic for user, because group is not deleted
                    //      2) it may be just moved to other forrest - how would we know if it's deleted or moved?
                    //           a)  we could try to search LDAP for that sid, but...if the group was moved outside trusted domain/forrest?
                    //           b)  we don't want to relay that situation happens only because of missing trust configuration

                    Log("Not found (deleted?) FSP SID: " + fspSid);
                    return ResolveResult.NotFound;
                }

                // The found object is reopened by its path with the same credentials so callers
                // get a full AdObject, not a search result.
                AdObject newsr = new AdObject(sr.Path, trustedDomain.Credentials.UserName, trustedDomain.Credentials.UserPswd);
                resolvedDe = newsr;
                Log("Resolved SID: '" + fspSid + "' as '" + newsr.Name + "'");
                return ResolveResult.Resolved;
            }
        }
    }

    /// <summary>
    /// Process-wide cache of domains met so far, keyed by SID. Init must run before FindDomain,
    /// which throws NotSupportedException otherwise.
    /// </summary>
    public class KnownDomains
    {
        private static Dictionary<string, KnownDomain> Domains = new Dictionary<string, KnownDomain>();
        private static KnownDomain StartDomain;

        static void Log(string text)
        {
            Program.Log(text);
        }

        public static void Init(string startingLdapPath, string usr, string pswd)
        {
            Log("Initiating: " + startingLdapPath);
            // The starting path may point to a group, OU or user; the start domain is built from
            // the domain root above it.
            using (AdObject de = new AdObject(startingLdapPath, usr, pswd))
            using (AdObject ad_root = AD.GetAdRoot(de))
            {
                StartDomain = new KnownDomain(ad_root, usr, pswd);
                // Add throws on a duplicate key, so calling Init a second time in one process
                // fails.
                Domains.Add(StartDomain.SID, StartDomain);
            }

            Log("return");
        }

        /// <summary>
        /// Already-known domains are answered from the cache; otherwise trusts are walked from the
        /// start domain, never from the last domain found.
        /// </summary>
        public static KnownDomain FindDomain(string searchedSid)
        {
            Log("Finding domain: " + searchedSid);
            if (StartDomain == null)
                throw new NotSupportedException();

            if (Domains.ContainsKey(searchedSid))
            {
                Log("Explored before...");
                return Domains[searchedSid];
            }

            Log("Exploring trusts...");
            return ExploreTrusts(StartDomain, searchedSid, new HashSet<string> { StartDomain.SID });
        }

        /// <summary>
        /// Depth-first walk over trusts. Each domain is added to the cache before it is compared or
        /// descended into, and each is descended into once a search (walked), so a trust loop
        /// cannot recurse forever, while a domain cached by an earlier search is walked again.
        /// </summary>
        private static KnownDomain ExploreTrusts(KnownDomain domain, string searchedSid, HashSet<string> walked)
        {
            Log("Exploring trust for domain: " + domain.FQDN);
            // TrustedDomains triggers the directory search for this domain on first access.
            if (domain.TrustedDomains.Count == 0)
            {
                Log("No trusts found...exiting");
                return null;
            }

            foreach (KnownDomain newDomain in domain.TrustedDomains.Values)
            {
                Log("Found trusted domain: " + newDomain.FQDN);

                // try this domain
                // is domain new?
                if (!Domains.ContainsKey(newDomain.SID))
                {
                    Domains.Add(newDomain.SID, newDomain);

                    // is it domain we are looking for?
                    if (newDomain.SID == searchedSid)
                        return newDomain;
                }

                // Only forest trusts are followed further; the trusts of a child or
                // unknown-type domain are not read during this search.
                if (walked.Add(newDomain.SID) && domain.GetTrustType(newDomain.SID) == KnownDomain.TrustType.Forrest)
                {
                    // for forrest explore deeper
                    Log("TrustType is forrest, exploring deeper...");
                    KnownDomain retDomain = ExploreTrusts(newDomain, searchedSid, walked);
                    if (retDomain != null)
                        return retDomain;
                }
            }

            return null;
        }
    }
}
