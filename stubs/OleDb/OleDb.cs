// Stand-in for the Access (Jet) engine reached through System.Data.OleDb, which is not on this
// machine. It keeps the members the project calls and hands the work on to SQLite: the Jet
// connection string's Data Source is the SQLite file that holds the site database.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object source;
            given.TryGetValue("Data Source", out source);
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)source, Mode = SqliteOpenMode.ReadWrite }.ToString());
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            OleDbException.Wrap(() => { Inner.Open(); return 0; });
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        internal readonly SqliteCommand Inner;

        public OleDbCommand(string query, OleDbConnection connection)
        {
            Inner = new SqliteCommand(query, connection.Inner);
            Parameters = new OleDbParameterCollection(Inner.Parameters);
        }

        public CommandType CommandType { get; set; }

        public OleDbParameterCollection Parameters { get; private set; }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    /// <summary>
    /// OLE DB binds parameters by position; each one is handed on under the position SQLite
    /// gives a plain '?', so the names the caller passes do not matter.
    /// </summary>
    public sealed class OleDbParameterCollection
    {
        private readonly SqliteParameterCollection inner;

        internal OleDbParameterCollection(SqliteParameterCollection inner)
        {
            this.inner = inner;
        }

        public void AddWithValue(string name, object value)
        {
            inner.AddWithValue("?" + (inner.Count + 1), value ?? DBNull.Value);
        }
    }

    public sealed class OleDbDataAdapter
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable table)
        {
            return OleDbException.Wrap(() =>
            {
                using (IDataReader reader = command.Inner.ExecuteReader())
                {
                    int before = table.Rows.Count;
                    table.Load(reader);
                    return table.Rows.Count - before;
                }
            });
        }
    }

    public sealed class OleDbException : DbException
    {
        private OleDbException(string message, Exception inner)
            : base(message, inner)
        {
        }

        internal static T Wrap<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (SqliteException ex)
            {
                throw new OleDbException(ex.Message, ex);
            }
        }
    }
}
