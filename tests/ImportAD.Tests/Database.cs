using System.Diagnostics;
using MySqlConnector;

namespace ImportAD.Tests
{
    /// <summary>
    /// Fresh target databases for the tests: MariaDB with the SQL Server stand-in's schema
    /// (stubs/SqlClient), one database per test.
    /// </summary>
    static class Database
    {
        /// <summary>
        /// Starts MariaDB when needed and loads the schema and seed rows into a fresh database of that
        /// name (letters, digits, _). Returns the program's connection string for it.
        /// </summary>
        public static string Fresh(string name)
        {
            var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(Run.Root, "stubs", "SqlClient", "start.sh"));
            psi.ArgumentList.Add(name);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception($"start.sh {name} failed: {output}{err.Result}");
            return $"Data Source=127.0.0.1;Initial Catalog={name};Integrated Security=True";
        }

        /// <summary>
        /// Runs MariaDB SQL on the database, the arguments bound to @p0, @p1, …; returns the rows read.
        /// </summary>
        public static List<object[]> Query(string name, string sql, params object[] args)
        {
            var cs = new MySqlConnectionStringBuilder { Server = "127.0.0.1", Database = name, UserID = Environment.UserName };
            using var con = new MySqlConnection(cs.ConnectionString);
            con.Open();
            using var cmd = new MySqlCommand(sql, con);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            using var dr = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (dr.Read())
            {
                var row = new object[dr.FieldCount];
                dr.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }
    }
}
