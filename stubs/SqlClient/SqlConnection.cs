// Stands in for SQL Server: a SqlConnection that opens a MariaDB session (MySqlConnector) from a
// SQL Server connection string, and the builder the program makes such strings with.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection
    {
        internal readonly MySqlConnection Connection;
        readonly Dictionary<string, List<(string Name, string Mode)>> procedures = new Dictionary<string, List<(string, string)>>();

        /// <summary>
        /// Data Source (host, or host,port) is the server, Initial Catalog the database; User ID and
        /// Password pass through; Integrated Security=True logs in as the operating-system user with
        /// no password, the way Windows authentication does.
        /// </summary>
        public SqlConnection(string connectionString)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string Get(params string[] keys) => keys.Where(given.ContainsKey).Select(k => given[k].ToString()).FirstOrDefault();
            string[] source = (Get("Data Source", "Server") ?? "127.0.0.1").Split(',');
            bool integrated = new[] { "true", "yes", "sspi" }.Contains(Get("Integrated Security", "Trusted_Connection")?.ToLower());
            var builder = new MySqlConnectionStringBuilder
            {
                Server = source[0].Trim(),
                Port = source.Length > 1 ? uint.Parse(source[1]) : 3306,
                Database = Get("Initial Catalog", "Database") ?? "",
                UserID = integrated ? Environment.UserName : Get("User ID", "UID") ?? "",
                Password = integrated ? "" : Get("Password", "PWD") ?? "",
                AllowUserVariables = true,      // T-SQL variables live on as MariaDB user variables
                NoBackslashEscapes = true,      // T-SQL literals know no backslash escapes
                GuidFormat = MySqlGuidFormat.None,
            };
            Connection = new MySqlConnection(builder.ConnectionString);
        }

        public void Open()
        {
            Connection.Open();
            using var cmd = new MySqlCommand("SET sql_mode = CONCAT(@@sql_mode, ',MSSQL,NO_BACKSLASH_ESCAPES')", Connection);
            cmd.ExecuteNonQuery();
        }

        /// <summary>A procedure's parameters in order, with their mode (IN, OUT, INOUT).</summary>
        internal List<(string Name, string Mode)> ProcedureParameters(string procedure)
        {
            if (!procedures.TryGetValue(procedure, out var list))
            {
                list = new List<(string, string)>();
                using var cmd = new MySqlCommand(@"SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS
WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' ORDER BY ORDINAL_POSITION", Connection);
                cmd.Parameters.AddWithValue("@name", procedure);
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        list.Add((dr.GetString(0), dr.GetString(1)));
                procedures[procedure] = list;
            }
            return list;
        }
    }

    /// <summary>Builds a connection string in SQL Server's form.</summary>
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => TryGetValue("Data Source", out object v) ? v.ToString() : "";
            set => this["Data Source"] = value;
        }

        public string InitialCatalog
        {
            get => TryGetValue("Initial Catalog", out object v) ? v.ToString() : "";
            set => this["Initial Catalog"] = value;
        }

        public bool IntegratedSecurity
        {
            get => TryGetValue("Integrated Security", out object v) && Convert.ToBoolean(v);
            set => this["Integrated Security"] = value;
        }
    }
}
