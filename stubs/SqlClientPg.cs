// Stand-in for SQL Server's ADO.NET provider and its EF6 provider, backed by PostgreSQL through Npgsql.
// Registered under the invariant name System.Data.SqlClient (App.config), so the code's SQL Server connection
// strings, EF contexts and migrations run unchanged. EF's own SQL Server generator writes the T-SQL; TSql below
// rewrites it for PostgreSQL; names keep their case ("dbo"."Tasks"), the database name is folded to lower case.
// bit is stored as smallint; every result is read fully before the command returns (PostgreSQL has no MARS).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Data.Entity.SqlServer;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Pegasus.Scheduler.SqlStandIn
{
    /// <summary>
    /// Found by EF in the context's assembly. DbProviderFactories always answers System.Data.SqlClient with the framework's
    /// own factory, whatever a config file says, so the stand-in factory is registered with EF here.
    /// </summary>
    public sealed class SqlStandInConfiguration : DbConfiguration
    {
        public SqlStandInConfiguration()
        {
            SetProviderFactory(SqlStandInServices.InvariantName, SqlStandInFactory.Instance);
            SetProviderServices(SqlStandInServices.InvariantName, SqlStandInServices.Instance);
        }
    }

    public sealed class SqlStandInFactory : DbProviderFactory
    {
        public static readonly SqlStandInFactory Instance = new SqlStandInFactory();

        public override DbConnection CreateConnection() { return new SqlStandInConnection(); }
        public override DbCommand CreateCommand() { return new SqlStandInCommand(); }
        public override DbParameter CreateParameter() { return new SqlStandInParameter(); }
        /// <summary>
        /// SqlClient's factory returns a SqlConnectionStringBuilder with typed properties and
        /// keyword synonyms; this plain builder only stores the keys as written.
        /// </summary>
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new DbConnectionStringBuilder(); }
    }

    public sealed class SqlStandInConnection : DbConnection
    {
        private readonly NpgsqlConnection inner = new NpgsqlConnection();
        private string connectionString = string.Empty;

        public SqlStandInConnection() { }
        public SqlStandInConnection(string connectionString) { ConnectionString = connectionString; }

        internal NpgsqlConnection Inner { get { return inner; } }

        // No System.Transactions: Mono's ServiceHost.Open leaves an ambient transaction that nothing completes.
        public override void EnlistTransaction(System.Transactions.Transaction transaction) { }

        public override string ConnectionString
        {
            get { return connectionString; }
            // The string is kept exactly as set, whereas SqlConnection drops the password from it
            // after Open unless Persist Security Info is true.
            set { connectionString = value ?? string.Empty; inner.ConnectionString = ToNpgsql(connectionString, null); }
        }

        /// <summary>The SQL Server keywords read into an Npgsql connection string; database overrides Initial Catalog.</summary>
        internal static string ToNpgsql(string sqlServer, string database)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = sqlServer };
            // Only the keywords read below carry over; others such as Encrypt, Pooling or Max Pool
            // Size are dropped without error, where SqlClient would apply them.
            Func<string[], string> get = keys => keys.Where(source.ContainsKey).Select(k => Convert.ToString(source[k])).FirstOrDefault();
            // Enlist off: Mono's ServiceHost.Open leaves an ambient transaction on its thread that nothing completes.
            var result = new NpgsqlConnectionStringBuilder { SearchPath = "dbo,public", Enlist = false };
            string server = (get(new[] { "Data Source", "Server", "Address", "Addr", "Network Address" }) ?? "localhost").Trim();
            if (server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) server = server.Substring(4);
            int slash = server.IndexOf('\\');
            if (slash >= 0) server = server.Substring(0, slash);   // named instance: one cluster here
            // Without a ",port" part the Npgsql default PostgreSQL port is used, not SQL Server's
            // 1433.
            int comma = server.IndexOf(',');
            if (comma >= 0) { result.Port = int.Parse(server.Substring(comma + 1).Trim()); server = server.Substring(0, comma).Trim(); }
            string integrated = (get(new[] { "Integrated Security", "Trusted_Connection" }) ?? "false").ToLowerInvariant();
            bool osUser = integrated == "sspi" || integrated == "true" || integrated == "yes";
            string user = get(new[] { "User ID", "UID", "User" });
            bool local = server == "." || server == "" || server.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || server.Equals("localhost", StringComparison.OrdinalIgnoreCase) || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (osUser || string.IsNullOrEmpty(user))
            {
                result.Username = Environment.UserName;   // peer authentication over the Unix socket
                result.Host = local ? "/var/run/postgresql" : server;
            }
            else
            {
                result.Username = user;
                result.Password = get(new[] { "Password", "PWD" });
                result.Host = local ? "localhost" : server;
            }
            // Without Initial Catalog, SqlClient uses the login's default database; here the OS
            // user name becomes the database name.
            result.Database = (database ?? get(new[] { "Initial Catalog", "Database" }) ?? Environment.UserName).ToLowerInvariant();
            string app = get(new[] { "Application Name", "App" });
            if (!string.IsNullOrEmpty(app)) result.ApplicationName = app;
            string timeout = get(new[] { "Connect Timeout", "Connection Timeout", "Timeout" });
            // SqlClient reads a connect timeout of 0 as no limit; Math.Max turns it into one
            // second here.
            if (!string.IsNullOrEmpty(timeout)) result.Timeout = Math.Max(1, int.Parse(timeout));
            // MultipleActiveResultSets needs nothing: every result is read fully before the command returns.
            return result.ConnectionString;
        }

        public override string Database { get { return new NpgsqlConnectionStringBuilder(inner.ConnectionString).Database; } }
        public override string DataSource { get { return inner.DataSource; } }
        public override string ServerVersion { get { return inner.ServerVersion; } }
        public override ConnectionState State { get { return inner.State; } }
        protected override DbProviderFactory DbProviderFactory { get { return SqlStandInFactory.Instance; } }

        public override void Open()
        {
            inner.Open();
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        public override void Close()
        {
            if (inner.State == ConnectionState.Closed) return;
            inner.Close();
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        public override void ChangeDatabase(string databaseName) { inner.ChangeDatabase(databaseName.ToLowerInvariant()); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlStandInTransaction(this, isolationLevel == IsolationLevel.Unspecified ? inner.BeginTransaction() : inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand() { return new SqlStandInCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Close(); inner.Dispose(); }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlStandInTransaction : DbTransaction
    {
        private readonly SqlStandInConnection connection;
        internal readonly NpgsqlTransaction Inner;

        internal SqlStandInTransaction(SqlStandInConnection connection, NpgsqlTransaction inner) { this.connection = connection; Inner = inner; }

        /// <summary>
        /// SqlTransaction.Connection becomes null after Commit or Rollback; here the connection is
        /// always returned.
        /// </summary>
        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public sealed class SqlStandInParameter : DbParameter
    {
        /// <summary>
        /// Setting Value does not infer DbType as SqlParameter does; a parameter left at Object
        /// gets no NpgsqlDbType in ToNpgsql, so Npgsql picks the type from the value itself.
        /// </summary>
        public override DbType DbType { get; set; } = DbType.Object;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.Object; }
    }

    public sealed class SqlStandInParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        private static string Bare(string name) { return (name ?? string.Empty).TrimStart('@', ':'); }

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        /// <summary>
        /// An unknown name gives index -1, so the list throws ArgumentOutOfRangeException here and
        /// in the other by-name members, where SqlParameterCollection throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected override DbParameter GetParameter(string parameterName) { return items[IndexOf(parameterName)]; }
        public override int IndexOf(object value) { return items.IndexOf((DbParameter)value); }
        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(p => string.Equals(Bare(p.ParameterName), Bare(parameterName), StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        protected override void SetParameter(int index, DbParameter value) { items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = value; }
    }

    public sealed class SqlStandInCommand : DbCommand, ICloneable
    {
        private readonly SqlStandInParameterCollection parameters = new SqlStandInParameterCollection();

        /// <summary>The CLR types EF expects for each result column (from the query tree), or null.</summary>
        internal Type[] ColumnTypes;

        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// SqlCommand.Cancel tries to stop a running command on the server; this does nothing, and
        /// Prepare likewise prepares nothing.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new SqlStandInParameter(); }

        public object Clone()
        {
            // SqlCommand's Clone also copies Connection and Transaction; this copy has neither, so
            // it needs a connection before it can run.
            var copy = new SqlStandInCommand { CommandText = CommandText, CommandTimeout = CommandTimeout, CommandType = CommandType, ColumnTypes = ColumnTypes };
            foreach (DbParameter p in parameters)
            {
                copy.parameters.Add(new SqlStandInParameter { ParameterName = p.ParameterName, DbType = p.DbType, Direction = p.Direction, IsNullable = p.IsNullable, Size = p.Size, Value = p.Value });
            }
            return copy;
        }

        private NpgsqlCommand Build()
        {
            var connection = DbConnection as SqlStandInConnection;
            if (connection == null) throw new InvalidOperationException("The command has no open stand-in connection.");
            // CommandType is not handed to Npgsql, so a StoredProcedure command runs its text as
            // an ordinary statement, whereas SqlCommand calls the procedure.
            var command = new NpgsqlCommand(TSql.ToPostgres(CommandText), connection.Inner, (DbTransaction as SqlStandInTransaction)?.Inner)
            {
                CommandTimeout = CommandTimeout
            };
            foreach (DbParameter p in parameters) command.Parameters.Add(ToNpgsql(p));
            return command;
        }

        private static NpgsqlParameter ToNpgsql(DbParameter p)
        {
            object value = p.Value ?? DBNull.Value;
            // Direction is passed on, but nothing copies output or return values back into the
            // caller's parameters after execution, as SqlCommand does.
            var result = new NpgsqlParameter { ParameterName = p.ParameterName.TrimStart('@', ':'), Direction = p.Direction };
            switch (p.DbType)
            {
                case DbType.String: case DbType.AnsiString: case DbType.StringFixedLength: case DbType.AnsiStringFixedLength: case DbType.Xml:
                    result.NpgsqlDbType = NpgsqlDbType.Text; break;
                case DbType.Boolean: case DbType.Int16: case DbType.Byte: case DbType.SByte:
                    result.NpgsqlDbType = NpgsqlDbType.Smallint; break;
                case DbType.Int32: result.NpgsqlDbType = NpgsqlDbType.Integer; break;
                case DbType.Int64: result.NpgsqlDbType = NpgsqlDbType.Bigint; break;
                case DbType.DateTime: case DbType.DateTime2: case DbType.Date: result.NpgsqlDbType = NpgsqlDbType.Timestamp; break;
                case DbType.Binary: result.NpgsqlDbType = NpgsqlDbType.Bytea; break;
                case DbType.Guid: result.NpgsqlDbType = NpgsqlDbType.Uuid; break;
                case DbType.Decimal: case DbType.Currency: result.NpgsqlDbType = NpgsqlDbType.Numeric; break;
                case DbType.Double: result.NpgsqlDbType = NpgsqlDbType.Double; break;
                case DbType.Single: result.NpgsqlDbType = NpgsqlDbType.Real; break;
            }
            if (value is bool) { value = (short)((bool)value ? 1 : 0); result.NpgsqlDbType = NpgsqlDbType.Smallint; }
            else if (value is byte) value = (short)(byte)value;
            result.Value = value;
            return result;
        }

        public override int ExecuteNonQuery()
        {
            using (var command = Build()) return command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The behavior argument is ignored, so CloseConnection does not close the connection
            // when the reader closes, and SingleRow or SchemaOnly still read every row.
            using (var command = Build())
            using (var reader = command.ExecuteReader())
            {
                return new SqlStandInReader(reader, ColumnTypes);
            }
        }
    }

    /// <summary>A reader over results read fully at once, so that further commands may run while it is open.</summary>
    public sealed class SqlStandInReader : DbDataReader
    {
        private sealed class Result
        {
            public string[] Names;
            public Type[] Types;
            public string[] TypeNames;
            public List<object[]> Rows = new List<object[]>();
        }

        private readonly List<Result> results = new List<Result>();
        private readonly int recordsAffected;
        private int resultIndex;
        private int rowIndex = -1;
        private bool closed;

        internal SqlStandInReader(NpgsqlDataReader reader, Type[] expected)
        {
            do
            {
                var result = new Result { Names = new string[reader.FieldCount], Types = new Type[reader.FieldCount], TypeNames = new string[reader.FieldCount] };
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Names[i] = reader.GetName(i);
                    result.TypeNames[i] = reader.GetDataTypeName(i);
                    result.Types[i] = expected != null && results.Count == 0 && i < expected.Length ? expected[i] : reader.GetFieldType(i);
                }
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    for (int i = 0; i < row.Length; i++) row[i] = Coerce(row[i], result.Types[i]);
                    result.Rows.Add(row);
                }
                if (reader.FieldCount > 0) results.Add(result);
            }
            while (reader.NextResult());
            recordsAffected = reader.RecordsAffected;
        }

        private static object Coerce(object value, Type type)
        {
            if (value == null || value is DBNull || type == null || type.IsInstanceOfType(value)) return value;
            if (type == typeof(bool)) return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            return value is IConvertible ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture) : value;
        }

        private Result Current { get { return resultIndex < results.Count ? results[resultIndex] : null; } }
        private object[] Row
        {
            get
            {
                if (Current == null || rowIndex < 0 || rowIndex >= Current.Rows.Count) throw new InvalidOperationException("No current row.");
                return Current.Rows[rowIndex];
            }
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return Current == null ? 0 : Current.Names.Length; } }
        public override bool HasRows { get { return Current != null && Current.Rows.Count > 0; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return recordsAffected; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override bool Read() { return Current != null && ++rowIndex < Current.Rows.Count; }
        public override bool NextResult() { resultIndex++; rowIndex = -1; return Current != null; }
        /// <summary>
        /// Only a flag is set: Read, NextResult and the getters go on working over the buffered
        /// rows, whereas SqlDataReader throws once it is closed.
        /// </summary>
        public override void Close() { closed = true; }

        public override string GetName(int ordinal) { return Current.Names[ordinal]; }
        public override int GetOrdinal(string name)
        {
            // SqlDataReader tries a case-sensitive match before a case-insensitive one; here the
            // first case-insensitive match wins, so of two columns that differ only in case the
            // earlier one is returned.
            int index = Array.FindIndex(Current.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new IndexOutOfRangeException(name);
            return index;
        }
        public override Type GetFieldType(int ordinal) { return Current.Types[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return Current.TypeNames[ordinal]; }
        public override object GetValue(int ordinal) { return Row[ordinal]; }
        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, count);
            return count;
        }
        public override bool IsDBNull(int ordinal) { return Row[ordinal] is DBNull; }

        /// <summary>
        /// SqlDataReader's typed getters do no conversion and throw InvalidCastException on a
        /// column of another type; here Coerce converts, so GetInt32 on a bigint column returns the
        /// value when it fits in an int. A null column still fails, but with InvalidCastException
        /// rather than SqlNullValueException.
        /// </summary>
        private T Get<T>(int ordinal) { return (T)Coerce(Row[ordinal], typeof(T)); }
        public override bool GetBoolean(int ordinal) { return Get<bool>(ordinal); }
        public override byte GetByte(int ordinal) { return Get<byte>(ordinal); }
        public override char GetChar(int ordinal) { return Get<char>(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return Get<DateTime>(ordinal); }
        public override decimal GetDecimal(int ordinal) { return Get<decimal>(ordinal); }
        public override double GetDouble(int ordinal) { return Get<double>(ordinal); }
        public override float GetFloat(int ordinal) { return Get<float>(ordinal); }
        public override Guid GetGuid(int ordinal) { return Get<Guid>(ordinal); }
        public override short GetInt16(int ordinal) { return Get<short>(ordinal); }
        public override int GetInt32(int ordinal) { return Get<int>(ordinal); }
        public override long GetInt64(int ordinal) { return Get<long>(ordinal); }
        public override string GetString(int ordinal) { return Get<string>(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var data = (byte[])Row[ordinal];
            if (buffer == null) return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string data = GetString(ordinal);
            if (buffer == null) return data.Length;
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, count);
            return count;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }

    /// <summary>Rewrites the T-SQL that EF's SQL Server generator and the given code write into PostgreSQL.</summary>
    internal static class TSql
    {
        private static readonly Regex Token = new Regex(
            @"\G(?:(?<ws>\s+)|(?<cm>--[^\n]*|/\*.*?\*/)|[nN]?(?<str>'(?:[^']|'')*')|\[(?<br>[^\]]*)\]|""(?<dq>[^""]*)""|(?<par>@@?\w+)|(?<word>[A-Za-z_][\w$#]*)|(?<num>\d+(?:\.\d+)?)|(?<op>.))",
            RegexOptions.Singleline);

        private static readonly Regex IdentityTail = new Regex(
            @"\s+SELECT\s+(?<cols>.+?)\s+FROM\s+\S+\s+WHERE\s+@@ROWCOUNT\s*>\s*0\s+AND\s+.+?=\s*scope_identity\(\)",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "bit", "smallint" }, { "tinyint", "smallint" }, { "datetime", "timestamp" }, { "datetime2", "timestamp" },
            { "smalldatetime", "timestamp" }, { "date", "date" }, { "uniqueidentifier", "uuid" }, { "float", "double precision" },
            { "real", "real" }, { "money", "numeric(19,4)" }, { "ntext", "text" }, { "text", "text" }, { "xml", "text" },
            { "image", "bytea" }, { "varbinary", "bytea" }, { "binary", "bytea" }, { "rowversion", "bytea" },
            { "nvarchar", "varchar" }, { "varchar", "varchar" }, { "nchar", "char" }, { "char", "char" },
            { "int", "integer" }, { "bigint", "bigint" }, { "smallint", "smallint" }, { "decimal", "numeric" }, { "numeric", "numeric" }
        };

        internal static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        internal static string ToPostgres(string sql) { return ToPostgres(sql, null); }

        /// <summary>literals: parameter values written into the text (for migration statements).</summary>
        internal static string ToPostgres(string sql, IDictionary<string, string> literals)
        {
            sql = IdentityTail.Replace(sql, m => " RETURNING " + m.Groups["cols"].Value);
            var tokens = new List<string>();
            var bracketed = new HashSet<string>();
            foreach (Match m in Token.Matches(sql))
            {
                if (m.Groups["br"].Success) { tokens.Add(Quote(m.Groups["br"].Value)); bracketed.Add(m.Groups["br"].Value); }
                else if (m.Groups["dq"].Success) tokens.Add(Quote(m.Groups["dq"].Value));
                else if (m.Groups["str"].Success) tokens.Add(m.Groups["str"].Value);
                else if (m.Groups["par"].Success && literals != null && literals.ContainsKey(m.Value.TrimStart('@'))) tokens.Add(literals[m.Value.TrimStart('@')]);
                else tokens.Add(m.Value);
            }
            // T-SQL not handled by the rewrites below reaches PostgreSQL unchanged, so SQL Server
            // functions that PostgreSQL lacks, such as ISNULL or DATEADD, still fail there.
            for (int i = 0; i < tokens.Count; i++)
            {
                string t = tokens[i];
                string next = Next(tokens, i);
                if (Is(t, "INSERT") && !Is(next, "INTO")) tokens[i] = "INSERT INTO";
                else if (Is(t, "DELETE") && !Is(next, "FROM") && !Is(Previous(tokens, i), "ON")) tokens[i] = "DELETE FROM";
                else if ((Is(t, "SysDateTime") || Is(t, "GetDate")) && next == "(")
                {
                    tokens[i] = "LOCALTIMESTAMP";
                    Remove(tokens, i + 1, 2);   // ( )
                }
                else if (Is(t, "DATALENGTH") && next == "(") tokens[i] = "octet_length";
                else if (Is(t, "LEN") && next == "(") tokens[i] = "length";
                else if (Is(t, "CAST")) CastType(tokens, i);
                else if (bracketed.Contains(t)) tokens[i] = Quote(t);   // a name written bare that the text also brackets
                else if (Is(t, "SELECT")) Top(tokens, i);
            }
            return string.Concat(tokens);
        }

        private static bool Is(string token, string word) { return string.Equals(token, word, StringComparison.OrdinalIgnoreCase); }

        private static int NextIndex(List<string> tokens, int i)
        {
            for (int j = i + 1; j < tokens.Count; j++) if (!string.IsNullOrWhiteSpace(tokens[j])) return j;
            return tokens.Count;
        }

        private static string Previous(List<string> tokens, int i)
        {
            for (int j = i - 1; j >= 0; j--) if (!string.IsNullOrWhiteSpace(tokens[j])) return tokens[j];
            return null;
        }

        private static string Next(List<string> tokens, int i)
        {
            int j = NextIndex(tokens, i);
            return j < tokens.Count ? tokens[j] : null;
        }

        /// <summary>Removes count non-blank tokens after (and including) the one at or after start.</summary>
        private static void Remove(List<string> tokens, int start, int count)
        {
            for (int j = start; j < tokens.Count && count > 0; )
            {
                if (string.IsNullOrWhiteSpace(tokens[j])) { j++; continue; }
                tokens.RemoveAt(j);
                count--;
            }
        }

        private static int Close(List<string> tokens, int open)
        {
            int depth = 0;
            for (int j = open; j < tokens.Count; j++)
            {
                if (tokens[j] == "(") depth++;
                else if (tokens[j] == ")" && --depth == 0) return j;
            }
            return tokens.Count - 1;
        }

        /// <summary>CAST(x AS type[(n)]): the SQL Server type named in PostgreSQL terms.</summary>
        private static void CastType(List<string> tokens, int i)
        {
            int open = NextIndex(tokens, i);
            if (open >= tokens.Count || tokens[open] != "(") return;
            int close = Close(tokens, open);
            int depth = 0, asIndex = -1;
            for (int j = open; j < close; j++)
            {
                if (tokens[j] == "(") depth++;
                else if (tokens[j] == ")") depth--;
                else if (depth == 1 && Is(tokens[j], "AS")) asIndex = j;
            }
            if (asIndex < 0) return;
            int type = NextIndex(tokens, asIndex);
            string mapped;
            if (type >= close || !Types.TryGetValue(tokens[type], out mapped)) return;
            int paren = NextIndex(tokens, type);
            bool sized = paren < close && tokens[paren] == "(";
            bool max = sized && Is(Next(tokens, paren), "max");
            if (sized && (max || mapped == "bytea" || mapped == "timestamp" || mapped == "smallint" || mapped == "text"))
            {
                tokens.RemoveRange(type + 1, Close(tokens, paren) - type);
                if (max && (mapped == "varchar" || mapped == "char")) mapped = "text";
            }
            tokens[type] = mapped;
        }

        /// <summary>SELECT [DISTINCT] TOP (n) ...: TOP removed and LIMIT n put at the end of that query.</summary>
        private static void Top(List<string> tokens, int i)
        {
            int top = NextIndex(tokens, i);
            if (top < tokens.Count && Is(tokens[top], "DISTINCT")) top = NextIndex(tokens, top);
            if (top >= tokens.Count || !Is(tokens[top], "TOP")) return;
            int start = NextIndex(tokens, top), end = start;
            if (start < tokens.Count && tokens[start] == "(") end = Close(tokens, start);
            string limit = string.Concat(tokens.GetRange(start, end - start + 1));
            tokens.RemoveRange(top, end - top + 1);
            int depth = 0, j = top;
            for (; j < tokens.Count; j++)
            {
                if (tokens[j] == "(") depth++;
                else if (tokens[j] == ")" && depth-- == 0) break;
                else if (tokens[j] == ";" && depth == 0) break;
            }
            tokens.Insert(j, " LIMIT " + limit + " ");
        }
    }

    /// <summary>EF6 provider services: SQL Server's manifest and SQL generation, run on PostgreSQL.</summary>
    public sealed class SqlStandInServices : DbProviderServices
    {
        public const string InvariantName = "System.Data.SqlClient";
        public static readonly SqlStandInServices Instance = new SqlStandInServices();

        private SqlStandInServices()
        {
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(() => new SqlStandInMigrationSqlGenerator(), InvariantName));
        }

        /// <summary>
        /// SqlProviderServices picks the token from the server's version, such as 2005, 2008 or
        /// 2012; here it is always 2008, so EF writes SQL for that level.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) { return "2008"; }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return CreateCommandDefinition(ToStandIn(SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand(), commandTree));
        }

        internal static SqlStandInCommand ToStandIn(DbCommand sqlCommand, DbCommandTree tree)
        {
            var command = new SqlStandInCommand { CommandText = sqlCommand.CommandText, CommandType = sqlCommand.CommandType };
            foreach (DbParameter p in sqlCommand.Parameters)
            {
                command.Parameters.Add(new SqlStandInParameter { ParameterName = p.ParameterName, DbType = p.DbType, Direction = p.Direction, IsNullable = p.IsNullable, Size = p.Size, Value = p.Value });
            }
            var query = tree as DbQueryCommandTree;
            var collection = query == null ? null : query.Query.ResultType.EdmType as CollectionType;
            var row = collection == null ? null : collection.TypeUsage.EdmType as RowType;
            if (row != null)
            {
                command.ColumnTypes = row.Properties.Select(p => p.TypeUsage.EdmType is PrimitiveType ? ((PrimitiveType)p.TypeUsage.EdmType).ClrEquivalentType : null).ToArray();
            }
            return command;
        }

        private static string Name(DbConnection connection)
        {
            return new NpgsqlConnectionStringBuilder(SqlStandInConnection.ToNpgsql(connection.ConnectionString, null)).Database;
        }

        private static object OnMaintenance(DbConnection connection, int? timeout, string sql, bool scalar)
        {
            using (var master = new NpgsqlConnection(SqlStandInConnection.ToNpgsql(connection.ConnectionString, "postgres")))
            {
                master.Open();
                using (var command = new NpgsqlCommand(sql, master))
                {
                    command.CommandTimeout = timeout ?? 30;
                    command.Parameters.AddWithValue("name", Name(connection));
                    return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
                }
            }
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            return OnMaintenance(connection, commandTimeout, "SELECT count(*) FROM pg_database WHERE datname = @name", true).Equals(1L);
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // SqlProviderServices also creates the model's tables from storeItemCollection; here
            // that argument is ignored and only the database and its dbo schema are made.
            OnMaintenance(connection, commandTimeout, "CREATE DATABASE " + TSql.Quote(Name(connection)), false);
            using (var created = new NpgsqlConnection(SqlStandInConnection.ToNpgsql(connection.ConnectionString, null)))
            {
                created.Open();
                using (var command = new NpgsqlCommand("CREATE SCHEMA IF NOT EXISTS dbo", created)) command.ExecuteNonQuery();
            }
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            NpgsqlConnection.ClearAllPools();
            OnMaintenance(connection, commandTimeout, "DROP DATABASE IF EXISTS " + TSql.Quote(Name(connection)) + " WITH (FORCE)", false);
        }
    }

    /// <summary>Writes PostgreSQL DDL for the migration operations this code's migrations use.</summary>
    public sealed class SqlStandInMigrationSqlGenerator : MigrationSqlGenerator
    {
        private readonly List<MigrationStatement> statements = new List<MigrationStatement>();

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            statements.Clear();
            foreach (var operation in migrationOperations)
            {
                switch (operation)
                {
                    case CreateTableOperation o: Generate(o); break;
                    case DropTableOperation o: Add("DROP TABLE " + Table(o.Name)); break;
                    case RenameTableOperation o: Add("ALTER TABLE " + Table(o.Name) + " RENAME TO " + TSql.Quote(Bare(o.NewName))); break;
                    case AddColumnOperation o: Add("ALTER TABLE " + Table(o.Table) + " ADD COLUMN " + Definition(o.Column, true)); break;
                    case DropColumnOperation o: Add("ALTER TABLE " + Table(o.Table) + " DROP COLUMN " + TSql.Quote(o.Name)); break;
                    case AlterColumnOperation o: Generate(o); break;
                    case RenameColumnOperation o:
                        Add("ALTER TABLE " + Table(o.Table) + " RENAME COLUMN " + TSql.Quote(o.Name) + " TO " + TSql.Quote(o.NewName));
                        break;
                    case AddPrimaryKeyOperation o:
                        Add("ALTER TABLE " + Table(o.Table) + " ADD CONSTRAINT " + TSql.Quote(o.Name) + " PRIMARY KEY (" + Columns(o.Columns) + ")");
                        break;
                    case DropPrimaryKeyOperation o: Add("ALTER TABLE " + Table(o.Table) + " DROP CONSTRAINT " + TSql.Quote(o.Name)); break;
                    case AddForeignKeyOperation o:
                        Add("ALTER TABLE " + Table(o.DependentTable) + " ADD CONSTRAINT " + TSql.Quote(o.Name)
                            + " FOREIGN KEY (" + Columns(o.DependentColumns) + ") REFERENCES " + Table(o.PrincipalTable)
                            + " (" + Columns(o.PrincipalColumns) + ")" + (o.CascadeDelete ? " ON DELETE CASCADE" : ""));
                        break;
                    case DropForeignKeyOperation o: Add("ALTER TABLE " + Table(o.DependentTable) + " DROP CONSTRAINT " + TSql.Quote(o.Name)); break;
                    case CreateIndexOperation o:
                        // IsClustered is ignored here and for primary keys, where SQL Server's
                        // generator honors it.
                        Add("CREATE " + (o.IsUnique ? "UNIQUE " : "") + "INDEX " + Index(o.Table, o.Name) + " ON " + Table(o.Table) + " (" + Columns(o.Columns) + ")");
                        break;
                    case DropIndexOperation o: Add("DROP INDEX " + Schema(o.Table) + "." + Index(o.Table, o.Name)); break;
                    case RenameIndexOperation o:
                        Add("ALTER INDEX " + Schema(o.Table) + "." + Index(o.Table, o.Name) + " RENAME TO " + Index(o.Table, o.NewName));
                        break;
                    case SqlOperation o: Add(TSql.ToPostgres(o.Sql), o.SuppressTransaction); break;
                    case HistoryOperation o: Generate(o, providerManifestToken); break;
                    // SQL Server's generator also handles operations such as MoveTableOperation
                    // and the stored procedure operations; here every operation not listed throws.
                    default: throw new NotSupportedException("Migration operation " + operation.GetType().Name + " has no PostgreSQL stand-in.");
                }
            }
            return statements.ToList();
        }

        private void Add(string sql, bool suppressTransaction = false)
        {
            statements.Add(new MigrationStatement { Sql = sql, SuppressTransaction = suppressTransaction });
        }

        private static string Table(string name)
        {
            return Schema(name) + "." + TSql.Quote(Bare(name));
        }

        private static string Schema(string name) { int dot = name.IndexOf('.'); return TSql.Quote(dot < 0 ? "dbo" : name.Substring(0, dot)); }

        private static string Bare(string name) { int dot = name.IndexOf('.'); return dot < 0 ? name : name.Substring(dot + 1); }

        /// <summary>PostgreSQL index names are per schema, so the table's name goes in front.</summary>
        private static string Index(string table, string index) { return TSql.Quote(Bare(table) + "_" + index); }

        private static string Columns(IEnumerable<string> columns) { return string.Join(", ", columns.Select(TSql.Quote)); }

        private static string Type(ColumnModel column)
        {
            if (!string.IsNullOrEmpty(column.StoreType) && column.StoreType != "nvarchar(max)" && column.StoreType != "varbinary(max)")
            {
                return TSql.ToPostgres("CAST(NULL AS " + column.StoreType + ")").Replace("CAST(NULL AS ", "").TrimEnd(')');
            }
            switch (column.Type)
            {
                case PrimitiveTypeKind.String:
                    return column.MaxLength.HasValue ? (column.IsFixedLength == true ? "char(" : "varchar(") + column.MaxLength + ")" : "text";
                case PrimitiveTypeKind.Binary: return "bytea";
                case PrimitiveTypeKind.Boolean: case PrimitiveTypeKind.Byte: case PrimitiveTypeKind.SByte: case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Int32: return "integer";
                case PrimitiveTypeKind.Int64: return "bigint";
                case PrimitiveTypeKind.DateTime: return "timestamp";
                case PrimitiveTypeKind.DateTimeOffset: return "timestamptz";
                case PrimitiveTypeKind.Time: return "interval";
                case PrimitiveTypeKind.Decimal: return "numeric(" + (column.Precision ?? 18) + "," + (column.Scale ?? 2) + ")";
                case PrimitiveTypeKind.Double: return "double precision";
                case PrimitiveTypeKind.Single: return "real";
                case PrimitiveTypeKind.Guid: return "uuid";
                default: throw new NotSupportedException("Column type " + column.Type + " has no PostgreSQL stand-in.");
            }
        }

        private static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'";
            if (value is byte[]) return "'\\x" + string.Concat(((byte[])value).Select(b => b.ToString("x2"))) + "'::bytea";
            if (value is Guid) return "'" + value + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Default(ColumnModel column)
        {
            if (column.DefaultValueSql != null) return TSql.ToPostgres(column.DefaultValueSql);
            if (column.DefaultValue != null) return Literal(column.DefaultValue);
            return null;
        }

        private static string Definition(ColumnModel column, bool fillDefault)
        {
            var sql = new StringBuilder(TSql.Quote(column.Name) + " " + Type(column));
            // BY DEFAULT lets an INSERT supply an explicit value for the column, which SQL
            // Server's IDENTITY refuses unless IDENTITY_INSERT is on.
            if (column.IsIdentity) sql.Append(" GENERATED BY DEFAULT AS IDENTITY");
            string defaultValue = Default(column);
            // Like SQL Server's generator: a new not-null column fills existing rows with the CLR default.
            if (defaultValue == null && fillDefault && column.IsNullable == false && !column.IsIdentity) defaultValue = Literal(column.ClrDefaultValue);
            if (defaultValue != null) sql.Append(" DEFAULT " + defaultValue);
            if (column.IsNullable == false) sql.Append(" NOT NULL");
            return sql.ToString();
        }

        private void Generate(CreateTableOperation operation)
        {
            string table = Table(operation.Name);
            Add("CREATE SCHEMA IF NOT EXISTS " + Schema(operation.Name));
            var parts = operation.Columns.Select(c => Definition(c, false)).ToList();
            if (operation.PrimaryKey != null)
            {
                parts.Add("CONSTRAINT " + TSql.Quote(operation.PrimaryKey.Name) + " PRIMARY KEY (" + Columns(operation.PrimaryKey.Columns) + ")");
            }
            Add("CREATE TABLE " + table + " (" + string.Join(", ", parts) + ")");
        }

        private void Generate(AlterColumnOperation operation)
        {
            string table = Table(operation.Table), column = TSql.Quote(operation.Column.Name), type = Type(operation.Column);
            string defaultValue = Default(operation.Column);
            if (defaultValue != null && operation.Column.IsNullable == false)
            {
                Add("UPDATE " + table + " SET " + column + " = " + defaultValue + " WHERE " + column + " IS NULL");
            }
            Add("ALTER TABLE " + table + " ALTER COLUMN " + column + " TYPE " + type + " USING " + column + "::" + type
                + ", ALTER COLUMN " + column + (defaultValue == null ? " DROP DEFAULT" : " SET DEFAULT " + defaultValue)
                + ", ALTER COLUMN " + column + (operation.Column.IsNullable == false ? " SET NOT NULL" : " DROP NOT NULL"));
        }

        private void Generate(HistoryOperation operation, string token)
        {
            var manifest = SqlProviderServices.Instance.GetProviderManifest(token);
            foreach (var tree in operation.CommandTrees)
            {
                using (var command = SqlProviderServices.Instance.CreateCommandDefinition(manifest, tree).CreateCommand())
                {
                    var literals = command.Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName.TrimStart('@'), p => Literal(p.Value));
                    Add(TSql.ToPostgres(command.CommandText, literals));
                }
            }
        }
    }
}
