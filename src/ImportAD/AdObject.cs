/*
 * Extends DirectoryEntry with views of one directory object: its schema class as an enum, SID text
 * and RID, DN, disabled flag, language id, portrait bytes and a display name. SID, DN, LCID and
 * Portrait are cached in instance fields on first read and never refreshed, so later changes to
 * the entry aren't seen. The name pattern comes from Db and is cached statically for all
 * instances. Parent returns a new AdObject bound with AD.UserName and AD.UserPswd.
 */
using System;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using Mimerex.ImportPortraitsFiles;


namespace Mimerex.ImportAD
{
    public class AdObject : DirectoryEntry
    {
        // AD schema classes we can map
        public enum AdClass
        {
            User,
            Group,
            ForeignSecurityPrincipal,
            Container,
            OrganizationalUnit,
            Computer,
            Unknown
        }

        public AdObject(string path, string username, string password)
            : base(path, username, password)
        {
        }

        /// <summary>
        /// Returns type of AD object as enum
        /// </summary>
        public AdClass Class
        {
            // Reading SchemaClassName binds to the directory, so a bad path throws here; Admin
            // catches DirectoryServicesCOMException around this call.
            get
            {
                switch (SchemaClassName.ToLower())
                {
                    case "user": return AdClass.User;
                    case "group": return AdClass.Group;
                    case "foreignsecurityprincipal": return AdClass.ForeignSecurityPrincipal;
                    case "organizationalunit": return AdClass.OrganizationalUnit;
                    case "computer": return AdClass.Computer;
                    case "container": return AdClass.Container;
                    default: return AdClass.Unknown;
                }
            }
        }

        /// <summary>
        /// Rarely used attributes of user
        /// </summary>
		public string PreferredLanguage = null;
		/// <summary>
		/// Filled by LCID with either an int or DBNull.Value.
		/// </summary>
		public Object CountryCode = null;

        /// <summary>
        /// Get relative ID of this object
        /// </summary>
        /// <returns>RID</returns>
        public int RID
        {
            get
            {
                // The Windows Security Model
                // S-1-5-21-...-500 RID of Administrator account object
                // http://stackoverflow.com/questions/3987275/get-users-rid-information-in-active-directory
                // http://msdn.microsoft.com/en-us/library/aa379649.aspx

                int rid = 0;
                // Example: a SID ending "-1241" gives 1241. A final part larger than int.MaxValue
                // fails TryParse and leaves 0.
                int.TryParse(SID.Substring(SID.LastIndexOf('-') + 1), out rid);
                return rid;
            }
        }

        #region Person name

		private static string[] _PersonNamePattern = null;
		public string[] PersonNamePattern
		{
			get
			{
				// Static, so Db is asked for the pattern only once across all instances.
				if (_PersonNamePattern == null)
					_PersonNamePattern = Db.GetPersonNamePattern();
				return _PersonNamePattern;
			}
		}

        #endregion Person name

        #region Object SID

		private string _SID = null;
		public string SID
		{
			get
			{
				// Throws when the object has no objectSid, because the null array is indexed.
				if (_SID == null)
					_SID = AdObject.SidToString(Properties["objectSid"].Value);
				return _SID;
			}
		}

        #endregion Object SID

        #region Object DN

		private string _DN = null;
		public string DistinguishedName
		{
			get
			{
				if (_DN == null)
					_DN = Properties["distinguishedName"].Value.ToString();
				return _DN;
			}
		}

        #endregion Object DN

        public bool IsResolvableObject
        {
            get
            {
                // True only for SIDs that start "S-1-5-21-" and contain exactly seven dashes,
                // meaning three more sub-authorities plus a final part. Example:
                // "S-1-5-21-1-2-3-1241" passes, while "S-1-5-32-544" fails the prefix test.
                if (SID.StartsWith("S-1-5-21-") == false)
                    return false;

                int count = 0;
                foreach (char c in SID)
                {
                    if (c == '-')
                        count++;
                }
                if (count != 7) // from Windows Vista
                {
                    return false;
                }
                return true;
            }
        }

        public bool AccountIsDisabled
        {
            get
            {
                bool disabled = false;
                try
                {
                    // Bit 0x2 of userAccountControl is read as the disabled flag. A missing value
                    // makes the unboxing throw, and the result stays false.
                    disabled = ((int)Properties["userAccountControl"].Value & 0x0002) == 0x0002;
                }
                catch (Exception) { Log("Getting userAccountControl value failed."); }
                Log(string.Format("accountDisabled={0}", disabled));
                return disabled;
            }
        }

        public AdObject Parent
        {
            get {
                // The base parent is opened only to copy its path and is disposed at once. The
                // caller owns the new AdObject.
                using (DirectoryEntry deParent = base.Parent)
                {
                    if (deParent == null)
                        return null;
                    return new AdObject(deParent.Path, AD.UserName, AD.UserPswd);
                }
            }
        }

        #region Portraits

		private int _Lcid = -1;

		/// <summary>
		/// Convert preferredLanguage AD property value into Lcid value. If not set,
		/// try to use CountryCode property.
		/// </summary>
		/// <returns>Lcid value or 0 if nor preferredLanguage or CountryCode is not set.</returns>
		public int LCID
		{
			get
			{
				// _Lcid stays -1 only until the first read. CountryCode is read first so it is
				// available if GetInfoEx throws. A language code missing from the switch gives 0
				// without consulting CountryCode. Example: no preferredLanguage and CountryCode
				// 703 give 1051.
				if (_Lcid >= 0)
					return _Lcid;

				// preferredLanguage may not be set, CountryCode may be set...
				CountryCode = AD.ParamIntOrNull(this, "CountryCode");
				try
				{
					PreferredLanguage = AD.GetInfoEx(this, "preferredLanguage");
					switch (PreferredLanguage)
					{
						case "en": _Lcid = 1033; break;
						case "cs": _Lcid = 1029; break;
						case "de": _Lcid = 1031; break;
						case "hu": _Lcid = 1038; break;
						case "it": _Lcid = 1040; break;
						case "sk": _Lcid = 1051; break;
						default: _Lcid = 0; break;  // invariant language
					}
					Log("GetInfoEx succeded...");
				}
				catch (Exception)
				{
					Log("GetInfoEx failed, trying CountryCode...");
					if (CountryCode as int? != null)
					{
						switch ((int)CountryCode)
						{
							case 203: _Lcid = 1029; break;  // 203 Czech Republic		-	Czech
							case 703: _Lcid = 1051; break;  // 703 Slovak Republic		-	Slovak
							default: _Lcid = 0; break;      // invariant language
						}
					}
					else
						_Lcid = 0;
				}
				Log(string.Format("_Lcid={0}", _Lcid));
				return _Lcid;
			}
		}

		Person _Portrait = new Person();
		bool _portraitTried = false;

		public byte[] Portrait
		{
			get
			{
				// _portraitTried caches a null result too, so an object with neither photo is
				// queried only once. thumbnailPhoto wins over jpegPhoto, and a missing attribute
				// throws on [0] and counts as null.
				if (_portraitTried)
					return _Portrait.Portrait;

				// thumbnailPhoto is the preferred attribute
				try
				{
					_Portrait.Portrait = Properties["thumbnailPhoto"][0] as byte[];
				}
				catch (Exception) { _Portrait.Portrait = null; }

				if (_Portrait.Portrait == null)
				{
					// jpegPhoto is old one, alllow it
					try
					{
						_Portrait.Portrait = Properties["jpegPhoto"][0] as byte[];
					}
					catch (Exception) { _Portrait.Portrait = null; }
				}
				_portraitTried = true;
				return _Portrait.Portrait;
			}
		}

		public string PortraitHash
		{
			get
			{
				if (_Portrait != null)
					return _Portrait.Hash;
				else
					return null;
			}
		}

        #endregion Portraits

        #region Native methods

		// Converts the binary object SID into its readable "S-1-5-..." form.
		private static string SidToString(object obj)
		{
			string strSid = "";
			byte[] bSid;

			bSid = (byte[])obj;
			strSid = "S-" + bSid[0].ToString();

			long S2_7value = 0;
			for (int Index = 2; Index <= 7; Index++)
			{
				S2_7value = (S2_7value * 256) + bSid[Index];
			}
			strSid += "-" + S2_7value.ToString();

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

        #endregion Native methods

        // Person name from user attributes - using format string
        public string PersonName
        {
            get
            {
                string personName = string.Empty;
                // Joins the values of the pattern's attributes in order, with single spaces. An
                // attribute with no value throws on ToString and is skipped, so it adds no extra
                // space. Example: with pattern givenName, sn and only sn set, the result is just
                // the sn value.
                foreach (string paramName in PersonNamePattern)
                {
                    try
                    {
                        string pm = Properties[paramName].Value.ToString();
                        if (personName.Length > 0)
                            personName += " ";
                        personName += pm;
                    }
                    catch (Exception) { }
                }
                return personName;
            }
        }

		#region Log methods
		private static void Log( string text, params object[] args )
		{
			Program.Log(text, args);
		}

		private static void Log( string text )
		{
			Program.Log(text);
		}
		#endregion
	}
}
