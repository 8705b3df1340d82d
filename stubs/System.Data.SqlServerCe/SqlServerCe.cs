// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), which runs only on Windows
// and is not served by any package registry. It holds only the members that the service's table
// adapters call and hands the work on to SQLite through Mono.Data.Sqlite; the database file is an
// SQLite file.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
        }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlCeCommand : IDisposable
    {
        internal readonly SqliteCommand Inner;

        /// <summary>
        /// SQL Server Compact reads the identity of the last insert with @@IDENTITY; SQLite names
        /// the same value last_insert_rowid().
        /// </summary>
        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            Inner = new SqliteCommand(commandText.Replace("@@IDENTITY", "last_insert_rowid()"), connection.Inner);
            Parameters = new SqlCeParameterCollection(Inner);
        }

        public SqlCeParameterCollection Parameters { get; }

        public int ExecuteNonQuery() => Inner.ExecuteNonQuery();

        public object ExecuteScalar() => Inner.ExecuteScalar();

        public void Dispose() => Inner.Dispose();
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteCommand command;

        internal SqlCeParameterCollection(SqliteCommand command)
        {
            this.command = command;
        }

        public void AddWithValue(string parameterName, object value)
        {
            command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
    }

    public sealed class SqlCeDataAdapter
    {
        private readonly SqlCeCommand selectCommand;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            using (var adapter = new SqliteDataAdapter(selectCommand.Inner))
            {
                return adapter.Fill(dataTable);
            }
        }
    }
}
