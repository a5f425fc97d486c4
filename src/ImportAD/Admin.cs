/*
 * Drives the import of users and groups into the database through Db, recursing from each group
 * into its primary-group users and its member users and groups. ProcessedUsers (keyed by GUID) and
 * ProcessedGroups (keyed by SID) send each object to Db at most once per run, and they let nested
 * or cyclic groups terminate. Managers gathers each stored user's manager value by database id.
 * RemoveOldUsers and UpdateManagers pass the collected dictionaries to Db, so they reflect only
 * what was processed before they are called. The public flags and SetStartingOuPath decide which
 * members are taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ImportAD
{
	public static class Admin
	{
		public static bool ImportPortraits = true;   // Import portraits    
		public static bool ImportEnabled = false;    // Import users
		public static bool RemoveUsers = false;
		public static bool IncludeOutsideGroups = false;    // Users and members out of OU subtree but visible

		/// <summary>
		/// Lower-cased DN of the starting OU, matched as a substring of member paths.
		/// </summary>
		static string StartingOuPath = "";
		static Dictionary<string, int> ProcessedUsers = new Dictionary<string, int>();
		static Dictionary<string, int> ProcessedGroups = new Dictionary<string, int>();
		static Dictionary<int, string> Managers = new Dictionary<int, string>();

		private static void Log(string text, params object[] args)
		{
			Program.Log(text, args);
		}

		private static void Log(string text)
		{
			Program.Log(text);
		}

		public static int ProcessUser(AdObject de)
		{
			// With import disabled every user id is 0, and ProcessGroupMembers still adds that 0
			// to the group's member list.
			if (!ImportEnabled)
				return 0;

			Log("Processing: {0}", de.Path);
			string guid = de.Guid.ToString();
			// Already processed
			if (ProcessedUsers.ContainsKey(guid))
			{
				Log("This User was processed before...returning.");
				return ProcessedUsers[guid];
			}

			int uaId = Db.ProcessUser(de);
			ProcessedUsers.Add(guid, uaId);
			Object adMgr = de.Properties["manager"].Value;
			// A null manager is recorded too, so every user id stored here appears in Managers.
			if (adMgr != null)
				Managers.Add(uaId, adMgr.ToString());
			else
				Managers.Add(uaId, null);
			Log("------------ Return ---------------------");
			return uaId;
		}

		/// <summary>
		/// Process group
		/// </summary>
		/// <param name="de">Group AD object</param>
		/// <returns>Group primary key</returns>
		public static int ProcessGroup(AdObject de)
		{
			Log("Processing: {0}", de.Path);
			// Already processed
			if (ProcessedGroups.ContainsKey(de.SID))
			{
				Log("This Group was processed before...returning.");
				return ProcessedGroups[de.SID];
			}

			int roleId = Db.ProcessRole(de);
			// The group is registered before its members are walked, so a group reached again
			// through nesting returns this id instead of recursing without end.
			ProcessedGroups.Add(de.SID, roleId);
			ProcessGroupMembers(roleId, de);

			Log("------------ Return ---------------------");
			return roleId;
		}

		public static void ProcessGroupMembers(int roleId, AdObject group)
		{
			Log("Processing: {0}", group.Path);
			#region Process users
			List<int> memberUserIds = new List<int>();
			List<int> memberGroupIds = new List<int>();
			// Process primary members
			Log("Searching for primary users...");
			// Users whose primary group this is don't appear in member, so the whole domain is
			// searched by RID. Example: RID 1241 gives
			// "(&(objectCategory=user)(primaryGroupID=1241))".
			List<string> adPrimaryMembers = AD.SearchObjects(new AdObject(AD.GetAdRootPath(group), AD.UserName, AD.UserPswd), string.Format("(&(objectCategory=user)(primaryGroupID={0}))", group.RID));
			Log("Found {0} primary users.", adPrimaryMembers.Count);
			foreach (string adPrimaryMemberPath in adPrimaryMembers)
			{
				Log("Processing primary user '{0}'", adPrimaryMemberPath);
				AdObject adPrimaryMember = new AdObject(adPrimaryMemberPath, AD.UserName, AD.UserPswd);
				// Members outside the OU are skipped only when the import started from an OU and
				// IncludeOutsideGroups is off.
				if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(adPrimaryMember))
				{
					Log("Member user is outside OU and 'outsidegroups' option not present, skipping...");
					continue;
				}
				int uaId = ProcessUser(adPrimaryMember);
				memberUserIds.Add(uaId);
			}

			// Process members
			Log("Searching for members...");
			List<string> ldapMembers = AD.GetGroupMembers(group);
			Log("Found {0} members.", ldapMembers.Count);
			foreach (string ldapMemberPath in ldapMembers)
			{
				AdObject adMember = new AdObject(ldapMemberPath, AD.UserName, AD.UserPswd);
				AdObject.AdClass memberClass = AdObject.AdClass.Unknown;
				try
				{
					memberClass = adMember.Class;
				}
				catch (System.DirectoryServices.DirectoryServicesCOMException e)
				{
					if (e.ExtendedError == 8235) // The name provided is not a properly formed account name. 
					{
						Program.WriteYellowLine("Can't read object \"" + ldapMemberPath + "\"");
						continue; // foreach member
					}
					else
						throw;
				}
				if (memberClass == AdObject.AdClass.ForeignSecurityPrincipal)
				{
					Log("Memeber is Foreign Security Principal (FSP)");
					AdObject fsp = adMember;  // save it for error reporting
					// Resolve replaces adMember with the principal it stands for. Only Resolved
					// carries on, with the class re-read from that object.
					switch (ForeignSecurityPrincipal.Resolve(fsp, out adMember))
					{
						case ForeignSecurityPrincipal.ResolveResult.Skipped:
							Program.WriteYellowLine(string.Format("Warning: Skipped ForeignSecurityPrincipal \"{0}\" (due settings).", fsp.Path));
							continue; // skip adding role member Id
						case ForeignSecurityPrincipal.ResolveResult.NotFound:
							Program.WriteYellowLine(string.Format("Warning: Skipped nonexisting ForeignSecurityPrincipal \"{0}\".", fsp.Path));
							continue;
						case ForeignSecurityPrincipal.ResolveResult.Ignored:
							Log("FSP was ignored");
							continue;
						case ForeignSecurityPrincipal.ResolveResult.UnknownDomain:
							Program.WriteYellowLine("Warning: Unknown domain for FSP: " + fsp.Path + ". FSP was skipped.");
							Log("FSP - unknown domain");
							continue;
						case ForeignSecurityPrincipal.ResolveResult.Resolved:
							memberClass = adMember.Class;
							break; // out of switch, process the resolved object
						default:
							Program.WriteYellowLine(string.Format("Warning: Skipped ForeignSecurityPrincipal \"" + fsp.Path + "\" (unknown resolution result)."));
							continue;
					}
				}

				Log("Processing member '{0}': {1}", adMember.SchemaClassName, ldapMemberPath);
				// Classes other than User and Group, such as computers, fall through and are not
				// recorded.
				switch (memberClass)
				{
					case AdObject.AdClass.User:
						if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(adMember))
						{
							Log("Member user is outside OU and 'outsidegroups' option not present, skipping...");
							continue;
						}
						int uaId = ProcessUser(adMember);
						memberUserIds.Add(uaId);
						break;
					case AdObject.AdClass.Group:
						if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(adMember))
						{
							Log("Member group is outside OU and 'outsidegroups' option not present, skipping...");
							continue;
						}
						int roleId2 = ProcessGroup(adMember);
						memberGroupIds.Add(roleId2);
						break;
				}
			}
			Db.SetRoleMemberUsers(roleId, memberUserIds);
			Db.SetRoleMemberGroups(roleId, memberGroupIds);
			#endregion Process users
			Log("------------ Return ---------------------");
		}

		// Check if object is inside imported OU
		private static bool ObjectInsideImportedOu(AdObject obj)
		{
			return (obj.Path.ToLower().IndexOf(StartingOuPath) > 0);
		}

		internal static void RemoveOldUsers()
		{
			Db.RemoveOldUsers(ProcessedUsers);
		}

		internal static void SetStartingOuPath(AdObject ou)
		{
			StartingOuPath = ou.Path.Substring(ou.Path.LastIndexOf('/') + 1).ToLower();
		}

		// Set managers on people
		internal static void UpdateManagers()
		{
			Db.SetPersonManagers(Managers);
			Db.UpdatePersonManagerCache();
		}
	}
}
