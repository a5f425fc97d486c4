/*
 * Keeps a table of command-line switches under caller-chosen integer IDs and parses an argument
 * array against it. Callers register switches with AddParam or AddMapParam before calling Parse,
 * then read results by ID. In Parse, an argument starting with '-' or '/' names a switch, and the
 * next argument becomes that switch's Value. Map values are parsed as they are assigned, into one
 * static OverrideMap shared by every instance.
 */
using System;
using System.Collections.Generic;

namespace Mimerex.ImportAD.Util
{
	public class CmdLine : IDisposable
	{
		/// <summary>
		/// Unregistered IDs make IsPresent, GetStringValue and the indexer throw
		/// KeyNotFoundException.
		/// </summary>
		private Dictionary<int, CmdLineParameter> _cmdLineParams = new Dictionary<int, CmdLineParameter>();

		public class CmdLineParameter
		{
			internal CmdLineParameter() {}
			public virtual string Name { get; set; }
			public virtual bool IsPresent { get; set; }

			public virtual bool CheckValues()
			{
				return true;
			}
			public virtual string Value { get; set; }
		}

		public class MapCmdLineParameter : CmdLineParameter
		{
			/// <summary>
			/// Each accepted map value adds one entry to this static map. A target given twice
			/// makes Add throw ArgumentException.
			/// </summary>
			public static Dictionary<string, Mimerex.ImportAD.Db.MapElement> OverrideMap = new Dictionary<string, Mimerex.ImportAD.Db.MapElement>();

			/// <summary>
			/// The getter always returns false, so Parse never rejects a repeated map switch, and
			/// each repeat binds one more Target=Property value.
			/// </summary>
			public override bool IsPresent { get { return false; } set { base.IsPresent = value; } }
			public override string Value
			{
				get
				{
					return base.Value; 
				}
				set
				{
					if (value.IndexOf('=') == -1)
						throw new Exception("Map parameter must have this format: Target=Property");

					string target = value.Substring(0, value.IndexOf('='));
					// The prefix test is case-sensitive. "@tPersonCust.[Dept]" becomes
					// "@tPersonCust_Dept". Any other target is lowercased after an "@", so
					// "Company" becomes "@company".
					if (target.Length >= "@tPersonCust.".Length && target.Substring(0, "@tPersonCust.".Length) == "@tPersonCust.")
					{
						target = @"@tPersonCust_" + target.Substring("@tPersonCust.".Length);
						target = target.Replace("[", "").Replace("]", "");
					}
					else
						target = "@" + target.ToLower();

					Mimerex.ImportAD.Db.MapElement element;
					string property = value.Substring(value.IndexOf('=') + 1);
					if (property.StartsWith("'"))
					{
						// A quoted value ends at the first lone quote, and doubled quotes inside
						// it become one quote: "'O''Hara'" gives "O'Hara". ESC holds each doubled
						// pair while the closing quote is found; a value without one is an error.
						property = property.Replace("''", "\x1B");
						if (property.IndexOf('\'', 1) == -1)
							throw new Exception("Property must be either 'Static value' or AD.LDAP_Property");
						property = property.Substring(1, property.IndexOf('\'', 1) - 1);
						property = property.Replace("\x1B", "'");
						element = new Mimerex.ImportAD.Db.MapElement(property, true);
					}
					else if (property.StartsWith("AD."))
					{
						// "AD.department" gives the LDAP property "department" with the flag
						// false; quoted static text gets true.
						element = new Mimerex.ImportAD.Db.MapElement(property.Substring(3), false);
					}
					else
						throw new Exception("Property must be either 'Static value' or AD.LDAP_Property");

					OverrideMap.Add(target, element);
				}
			}

			public override bool CheckValues()
			{
				// Besides "@company" and "@personalnumber", a key passes only if "@tPersonCust_"
				// plus its text after the first 13 characters is a custom property map key. An
				// empty map passes.
				foreach (string target in OverrideMap.Keys)
				{
					if (target != "@company" && target != "@personalnumber")
					if
					(
						target.Length <= "@tPersonCust.".Length ||
						!Mimerex.ImportAD.Db.GetCustomPropertyMap().ContainsKey("@tPersonCust_" + target.Substring("@tPersonCust.".Length))
					)
						return false;
				}
				return true;
			}
		}

		public CmdLine()
		{
		}

		public void AddParam(string param, int cmd)
		{
			// Rejects a reused ID or an exactly equal name; CompareTo is culture-aware and
			// case-sensitive.
			foreach (KeyValuePair<int, CmdLineParameter> pair in _cmdLineParams)
			{
				if (pair.Key == cmd || pair.Value.Name.CompareTo(param) == 0)
					throw new InvalidOperationException();
			}
			CmdLineParameter prm = new CmdLineParameter();
			prm.Name = param;
			_cmdLineParams.Add(cmd, prm);
		}

		public void AddMapParam(int cmd)
		{
			// No name check here; a reused ID makes Dictionary.Add throw ArgumentException.
			MapCmdLineParameter prm = new MapCmdLineParameter();
			prm.Name = @"usermap";
			_cmdLineParams.Add(cmd, prm);
		}

		public void Parse(string[] cmdline)
		{
			CmdLineParameter lastParam = null;
			foreach (string arg in cmdline)
			{
				if (arg.Length > 0)
				{
					if (arg[0] == '-' || arg[0] == '/')
					{
						bool matchFound = false;
						string paramName = arg.Substring(1);
						// Each switch name is matched against every registered name, "usermap"
						// included.
						foreach (CmdLineParameter prm in _cmdLineParams.Values)
						{
							if (paramName.CompareTo(prm.Name) == 0)
							{
								if (prm.IsPresent)
									throw new CmdLineException(string.Format("Error: multiple definition of '{0}'", arg.Substring(1)));
								prm.IsPresent = true;
								// If another switch follows before any value, this one keeps no
								// value.
								lastParam = prm;
								matchFound = true;
								break;
							}
						}
						if (matchFound)
							continue;
						throw new CmdLineException(string.Format("Error: unknown parameter '{0}'", arg.Substring(1)));
					}
				}

				// Empty strings skip the switch test and land here. They either become a value or
				// raise the unbound-value error.
				if (lastParam != null)
				{
					// For the map switch, this assignment parses the text and can throw a plain
					// Exception.
					lastParam.Value = arg;
					lastParam = null;
				}
				else
					throw new CmdLineException(string.Format("Error: unbound value '{0}'", arg));
			}
		}

		public bool IsPresent(int cmd)
		{
			return _cmdLineParams[cmd].IsPresent;
		}

		public string GetStringValue(int cmd)
		{
			return _cmdLineParams[cmd].Value;
		}

		public CmdLineParameter this[int cmd] { get { return _cmdLineParams[cmd]; } }


		public void Dispose()
		{
		}
	}
}
