/*
 * Compares the version recorded in the database's tDb table with the version this program
 * requires, and returns a ready error message on mismatch.
 */
using System;
using System.Data.SqlClient;

namespace Mimerex
{
	public class MimerexDbVersion
	{
		public const string CurrentMimerexDbVersion = "100f";

		public static bool CheckDbVersion(SqlConnection con, out string errMsg)
		{
			string DbVersion = "";
			using(SqlCommand cmd = new SqlCommand("SELECT * FROM tDb", con))
			using(SqlDataReader dr = cmd.ExecuteReader())
			{
				// Only the first row of tDb is read; with none, the version is 0.
				bool hasRow = dr.Read();
				// If iDbVersion is not a boxed int, it counts as 0.
				int iDbVersion = hasRow ? dr["iDbVersion"] as int? ?? 0 : 0;
				// Only iDbVersion 100 reads the text Version column. Any other value is compared
				// as a number string, such as "0", which never equals "100f".
				if (iDbVersion == 100)
					DbVersion = dr["Version"].ToString();
				else
					DbVersion = string.Format("{0}", iDbVersion);
			}
			if (DbVersion != CurrentMimerexDbVersion)
			{
				errMsg = string.Format("Error: Database is version {0}, program requires version {1}", DbVersion, CurrentMimerexDbVersion);
				return false;
			}

			errMsg = "";
			return true;
		}
	}
}
