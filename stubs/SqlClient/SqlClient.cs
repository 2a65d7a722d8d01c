// Stand-in for SQL Server's client (System.Data.SqlClient), which has no server here. It keeps
// the members the project calls and hands the work on to SQLite: the connection string's
// Data Source is the SQLite file, T-SQL the given queries use is mapped, and a unique-key
// violation surfaces as SqlException Number 2627, as SQL Server reports it.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal SqliteConnection Inner = new SqliteConnection();

        /// <summary>
        /// Only Data Source is handed on; SQL Server keys such as Initial Catalog are dropped.
        /// </summary>
        public string ConnectionString
        {
            get { return Inner.ConnectionString; }
            set
            {
                DbConnectionStringBuilder given = new DbConnectionStringBuilder { ConnectionString = value };
                object source;
                given.TryGetValue("Data Source", out source);
                Inner.ConnectionString = new SqliteConnectionStringBuilder { DataSource = (string)source }.ToString();
            }
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            SqlException.Wrap(() => { Inner.Open(); return 0; });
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

    public sealed class SqlTransaction
    {
    }

    public sealed class SqlCommand : IDisposable
    {
        private readonly SqliteCommand inner;

        public SqlCommand(string query, SqlConnection connection)
        {
            // SQL Server's identity of the last insert is SQLite's last row id.
            inner = new SqliteCommand(query.Replace("@@IDENTITY", "last_insert_rowid()"), connection.Inner);
            Parameters = new SqlParameterCollection(inner.Parameters);
        }

        public SqlParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return SqlException.Wrap(() => inner.ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return SqlException.Wrap(() => inner.ExecuteScalar());
        }

        public IDataReader ExecuteReader()
        {
            return SqlException.Wrap(() => inner.ExecuteReader());
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }

    public sealed class SqlParameterCollection
    {
        private readonly SqliteParameterCollection inner;

        internal SqlParameterCollection(SqliteParameterCollection inner)
        {
            this.inner = inner;
        }

        public void AddWithValue(string name, object value)
        {
            inner.AddWithValue(name, value ?? DBNull.Value);
        }

        public void Clear()
        {
            inner.Clear();
        }
    }

    [Flags]
    public enum SqlBulkCopyOptions
    {
        TableLock = 4,
        FireTriggers = 16,
        UseInternalTransaction = 32,
    }

    /// <summary>
    /// Copies a DataTable's rows into the destination table's columns by position. With
    /// UseInternalTransaction the whole copy is undone when one row fails.
    /// </summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection connection;
        private readonly SqlBulkCopyOptions options;

        public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions options, SqlTransaction externalTransaction)
        {
            this.connection = connection;
            this.options = options;
        }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable table)
        {
            string[] names = new string[table.Columns.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = "@p" + i;
            }
            SqlException.Wrap(() =>
            {
                SqliteTransaction transaction = (options & SqlBulkCopyOptions.UseInternalTransaction) != 0 ? connection.Inner.BeginTransaction() : null;
                using (transaction)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        using (SqliteCommand insert = new SqliteCommand("INSERT INTO " + DestinationTableName + " VALUES (" + string.Join(", ", names) + ")", connection.Inner, transaction))
                        {
                            for (int i = 0; i < names.Length; i++)
                            {
                                insert.Parameters.AddWithValue(names[i], row[i]);
                            }
                            insert.ExecuteNonQuery();
                        }
                    }
                    if (transaction != null)
                    {
                        transaction.Commit();
                    }
                }
                return 0;
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlException : DbException
    {
        private SqlException(string message, int number, Exception inner)
            : base(message, inner)
        {
            Number = number;
        }

        /// <summary>
        /// SQL Server's error number: 2627 for a unique-key violation, else SQLite's own code.
        /// </summary>
        public int Number { get; private set; }

        internal static T Wrap<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (SqliteException ex)
            {
                // 2067 and 1555 are SQLite's unique and primary key constraint codes.
                bool duplicate = ex.SqliteExtendedErrorCode == 2067 || ex.SqliteExtendedErrorCode == 1555;
                throw new SqlException(ex.Message, duplicate ? 2627 : ex.SqliteErrorCode, ex);
            }
        }
    }
}
