// Stands in for SQL Server: commands, parameters, readers and the adapter hand the program's T-SQL
// (translated by TSql) to MariaDB through MySqlConnector and give values back as SqlClient does.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; } = "";
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlConnection Connection { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public int ExecuteNonQuery()
        {
            using var cmd = Prepare(out int counted, out bool count);
            int rows = cmd.ExecuteNonQuery();
            FetchOutputs();
            // Rows count only from chunks outside SET NOCOUNT ON, so a batch wholly under NOCOUNT
            // ON gives 0 here, whereas SqlClient gives -1.
            return counted + (count ? rows : 0);
        }

        public object ExecuteScalar()
        {
            using var cmd = Prepare(out _, out _);
            object value = SqlDataReader.FromDb(cmd.ExecuteScalar());
            FetchOutputs();
            return value;
        }

        public SqlDataReader ExecuteReader()
        {
            // Output parameters are not read back after a reader, so they keep their old Value
            // even once the reader is closed, whereas SqlClient fills them when the reader closes.
            var cmd = Prepare(out _, out _);
            return new SqlDataReader(cmd, cmd.ExecuteReader());
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Runs every chunk of the translated batch but the last, and returns the last one ready to
        /// run. counted is the rows of the chunks run so far that count (not under NOCOUNT ON).
        /// </summary>
        MySqlCommand Prepare(out int counted, out bool count)
        {
            List<(string Sql, bool Count)> chunks;
            if (CommandType == CommandType.StoredProcedure)
            {
                // Arguments bind by name, as in SQL Server; an OUT parameter is a user variable.
                var args = Connection.ProcedureParameters(CommandText)
                    .Select(p => p.Mode != "IN" || Parameters.Find(p.Name) != null ? "@" + p.Name : "NULL");
                // A procedure IN parameter that the command does not add is passed as NULL, where
                // SQL Server would use the parameter's default or fail if it has none.
                chunks = new List<(string, bool)> { ($"CALL {CommandText}({string.Join(", ", args)})", true) };
            }
            else
                chunks = TSql.Translate(CommandText);
            if (chunks.Count == 0)
                chunks.Add(("DO 0", true));
            // Output parameters are user variables: NULL before, read after. A return value is 0
            // unless the procedure sets its OUT parameter RETURN_VALUE.
            string reset = string.Concat(Parameters.List.Where(p => p.Direction != ParameterDirection.Input)
                .Select(p => $"SET @{OutputName(p)} = {(p.Direction == ParameterDirection.ReturnValue ? "0" : "NULL")};\n"));
            chunks[0] = (reset + chunks[0].Sql, chunks[0].Count);

            counted = 0;
            for (int i = 0; i < chunks.Count - 1; i++)
            {
                using var cmd = Command(chunks[i].Sql);
                int rows = cmd.ExecuteNonQuery();
                counted += chunks[i].Count ? rows : 0;
            }
            count = chunks[^1].Count;
            return Command(chunks[^1].Sql);
        }

        MySqlCommand Command(string sql)
        {
            var cmd = new MySqlCommand(sql, Connection.Connection);
            // Only Input parameters are bound, so an InputOutput parameter's Value is never sent
            // and its user variable starts as NULL, whereas SqlClient passes an InputOutput value
            // in.
            foreach (var p in Parameters.List.Where(p => p.Direction == ParameterDirection.Input))
                cmd.Parameters.AddWithValue("@" + p.Name, SqlParameter.Convert(p.Value, p.Type, p.Size));
            return cmd;
        }

        static string OutputName(SqlParameter p) => p.Direction == ParameterDirection.ReturnValue ? "RETURN_VALUE" : p.Name;

        void FetchOutputs()
        {
            foreach (var p in Parameters.List.Where(p => p.Direction != ParameterDirection.Input))
            {
                using var cmd = new MySqlCommand("SELECT @" + OutputName(p), Connection.Connection);
                p.Value = SqlParameter.Convert(cmd.ExecuteScalar(), p.Type, p.Size);
            }
        }
    }

    public sealed class SqlParameterCollection
    {
        internal readonly List<SqlParameter> List = new List<SqlParameter>();

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(parameterName, sqlDbType, 0);
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            var p = new SqlParameter(parameterName, sqlDbType, size);
            List.Add(p);
            return p;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var p = new SqlParameter(parameterName, null, 0) { Value = value };
            List.Add(p);
            return p;
        }

        public void Clear()
        {
            List.Clear();
        }

        public SqlParameter this[string parameterName] =>
            Find(parameterName) ?? throw new IndexOutOfRangeException($"No parameter named {parameterName}.");

        internal SqlParameter Find(string name) =>
            List.FirstOrDefault(p => string.Equals(p.Name, name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
    }

    public sealed class SqlParameter
    {
        internal readonly string Name;      // without '@'
        internal readonly SqlDbType? Type;  // null: taken from the value (AddWithValue)
        internal readonly int Size;

        internal SqlParameter(string name, SqlDbType? type, int size)
        {
            Name = name.TrimStart('@');
            Type = type;
            Size = size;
        }

        public object Value { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        /// <summary>A value as the parameter's SqlDbType holds it; text longer than Size is cut, as SqlClient does.</summary>
        internal static object Convert(object v, SqlDbType? type, int size)
        {
            if (v == null || v == DBNull.Value)
                return DBNull.Value;
            switch (type)
            {
                case SqlDbType.Int: return System.Convert.ToInt32(v);
                case SqlDbType.BigInt: return System.Convert.ToInt64(v);
                case SqlDbType.Bit: return System.Convert.ToBoolean(v);
                case SqlDbType.Float: return System.Convert.ToDouble(v);
                case SqlDbType.DateTime: return System.Convert.ToDateTime(v);
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                    string s = v is byte[] b ? Encoding.UTF8.GetString(b) : v.ToString();
                    return size > 0 && s.Length > size ? s.Substring(0, size) : s;
                default: return v;
            }
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        readonly MySqlCommand command;
        readonly MySqlDataReader reader;

        internal SqlDataReader(MySqlCommand command, MySqlDataReader reader)
        {
            this.command = command;
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object this[string name] => FromDb(reader[name]);

        /// <summary>
        /// The ordinal indexer, FieldCount and GetName are internal in this stub, for Fill only;
        /// SqlClient's SqlDataReader has them public.
        /// </summary>
        internal object this[int i] => FromDb(reader[i]);
        internal int FieldCount => reader.FieldCount;
        internal string GetName(int i) => reader.GetName(i);

        public void Dispose()
        {
            reader.Dispose();
            command.Dispose();
        }

        /// <summary>Whole numbers that fit come back as Int32, as SQL Server's int does (MariaDB gives
        /// BIGINT for LAST_INSERT_ID(), user variables and literals).</summary>
        internal static object FromDb(object v)
        {
            // Any integer type that fits in Int32 becomes int here, a BIGINT column's 5 included,
            // whereas SqlClient gives a SQL Server bigint column as long; a value past the Int32
            // range, such as 3000000000, stays as the provider gave it.
            TypeCode code = v == null ? TypeCode.Empty : Type.GetTypeCode(v.GetType());
            if (code >= TypeCode.SByte && code <= TypeCode.UInt64)
            {
                decimal d = System.Convert.ToDecimal(v);
                if (d >= int.MinValue && d <= int.MaxValue)
                    return (int)d;
            }
            return v;
        }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        readonly SqlCommand command;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            using var dr = command.ExecuteReader();
            for (int i = 0; i < dr.FieldCount; i++)
                if (!dataTable.Columns.Contains(dr.GetName(i)))
                    dataTable.Columns.Add(dr.GetName(i), typeof(object));
            int rows = 0;
            for (; dr.Read(); rows++)
            {
                DataRow row = dataTable.NewRow();
                for (int i = 0; i < dr.FieldCount; i++)
                    row[dr.GetName(i)] = dr[i];
                dataTable.Rows.Add(row);
            }
            return rows;
        }

        public void Dispose()
        {
        }
    }
}
