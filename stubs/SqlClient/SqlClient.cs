// Stand-in for SQL Server, which can't be had here: the System.Data.SqlClient classes that the
// Redirects pages call, handing on to Mono.Data.Sqlite (registered under that name in Mono's
// machine.config) on the same connection string.
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Unlike the real SqlException, which is sealed and has no public constructor, this one is
    /// open and is built from the SQLite error, keeping its message.
    /// </summary>
    public class SqlException : Exception
    {
        public SqlException(DbException inner) : base(inner.Message, inner) { }
    }

    public class SqlConnection
    {
        internal DbConnection Inner;
        internal DbDataReader Reader;

        public SqlConnection(string connectionString)
        {
            Inner = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
            Inner.ConnectionString = connectionString;
        }

        public void Open()
        {
            Inner.Open();
        }

        // As SQL Server's client does, closing the connection closes its open reader.
        public void Close()
        {
            if (Reader != null) Reader.Close();
            Reader = null;
            Inner.Close();
        }
    }

    public class SqlParameterCollection
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>
        /// Returns nothing here, while the real AddWithValue returns the new SqlParameter.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            Values[parameterName] = value;
        }
    }

    public class SqlDataReader
    {
        DbDataReader reader;

        internal SqlDataReader(DbDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows { get { return reader.HasRows; } }
        public object this[int i] { get { return reader[i]; } }
        public bool Read() { return reader.Read(); }
        public bool IsDBNull(int i) { return reader.IsDBNull(i); }
    }

    public class SqlCommand : IDisposable
    {
        public SqlConnection Connection { get; set; }
        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        public SqlCommand()
        {
            Parameters = new SqlParameterCollection();
        }

        DbCommand Create()
        {
            DbCommand command = Connection.Inner.CreateCommand();
            command.CommandText = CommandText;
            foreach (KeyValuePair<string, object> value in Parameters.Values)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = value.Key;
                parameter.Value = value.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public SqlDataReader ExecuteReader()
        {
            try { return new SqlDataReader(Connection.Reader = Create().ExecuteReader()); }
            catch (DbException e) { throw new SqlException(e); }
        }

        public int ExecuteNonQuery()
        {
            try { return Create().ExecuteNonQuery(); }
            catch (DbException e) { throw new SqlException(e); }
        }

        public object ExecuteScalar()
        {
            try { return Create().ExecuteScalar(); }
            catch (DbException e) { throw new SqlException(e); }
        }

        public void Dispose() { }
    }
}
