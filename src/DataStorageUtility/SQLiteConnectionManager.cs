/*
 * Opens a SQLite connection as soon as it is built and disposes it on Dispose, so a using block
 * bounds the connection's lifetime. BeginTransaction starts a transaction on that same connection.
 */
using System;
using System.Data.SQLite;

namespace DataStorageUtility
{
    /// <summary>
    /// An opened SQLite connection that is closed on Dispose.
    /// </summary>
    public class SQLiteConnectionManager : IDisposable
    {
        public SQLiteConnection Connection { get; private set; }

        public SQLiteConnectionManager(string connectionString)
        {
            Connection = new SQLiteConnection(connectionString);
            // A failing Open throws from the constructor, so no manager is left to dispose.
            Connection.Open();
        }

        public SQLiteTransaction BeginTransaction()
        {
            return Connection.BeginTransaction();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
