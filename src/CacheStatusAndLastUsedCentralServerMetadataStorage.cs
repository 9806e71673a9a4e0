/*
 * Stores the last used central server name and a cache status in a one-table SQLite database in
 * the cache folder. The constructor creates the database file and table under a named mutex the
 * first time, and only then seeds a row holding the given server name with status Open. Reads
 * return the values of the last row the query yields. Updates insert a row; a Locked status first
 * empties the table. The server name is a primary key with ON CONFLICT REPLACE, so inserting a
 * name that is already stored replaces its row. SQLite errors are logged and rethrown as
 * DataSyncException.
 */
using System;
using System.Data.SQLite;
using DataStorageUtility;
using DataStorageUtility.Logging;
using System.IO;
using System.Threading;

namespace DataStorageDataSync
{
    public class CacheStatusAndLastUsedCentralServerMetadataStorage 
    {
        #region Private Member variables
        private string mDbName;
        private string mDbPath;
        private string mConnectionString;
        /// <summary>
        /// One parameter per Columns value, indexed by the value's int; the same objects are reused
        /// for every command of this instance.
        /// </summary>
        private SQLiteParameter[] mParameters;

        // table initialization
        private static string sTableName;
        private static string sCmdCreateTable;
        private static string sCmdTxtReadAllRecords;
        private static string sCmdTxtInsertNewRecord;
        private static string sCmdTxtDeleteRecord;

        /// <summary>
        /// Name of the mutex that serializes database creation in InitDatabase.
        /// </summary>
        private static string sMutexName;

        /// <summary>
        /// The member order fixes the indexes into mParameters (0 and 1), and ToString gives the
        /// column names used in every SQL text.
        /// </summary>
        private enum Columns
        {
            LastUsedCentralServer,
            CacheStatus
        };
        #endregion

        #region Constructor(s)
        static CacheStatusAndLastUsedCentralServerMetadataStorage()
        {
            sMutexName = "CacheLock_DatabaseInitializationMutex";
            sTableName = "LastUsedCentralServerAndCacheStatus";
            // ON CONFLICT REPLACE on the server-name key makes an insert with an existing name
            // replace that row instead of failing.
            sCmdCreateTable = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} TEXT PRIMARY KEY ON CONFLICT REPLACE, {2} INTEGER)", sTableName, Columns.LastUsedCentralServer.ToString(), Columns.CacheStatus.ToString());
            sCmdTxtReadAllRecords = string.Format("SELECT * FROM {0}", sTableName);
            // The two ? placeholders are filled from the parameters in the order
            // CreateCmdWithCentralServerNameAndCacheStatusParam adds them: server name first, then
            // status.
            sCmdTxtInsertNewRecord = string.Format(
                                                "INSERT INTO {0} ({1}, {2}) " +
                                                "VALUES (?,?)",
                                                sTableName,
                                                Columns.LastUsedCentralServer.ToString(),
                                                Columns.CacheStatus.ToString()
                                                );
            // No WHERE clause: removes every row.
            sCmdTxtDeleteRecord = string.Format("DELETE FROM {0}", sTableName);
        }

        // constructor pass the central server name configured in the host entry file.
        public CacheStatusAndLastUsedCentralServerMetadataStorage(string cachePath, string currentCentralServerName)
        {
            mDbPath = cachePath;
            mDbName = "LocalServer_Cache.db3";
            // The path is quoted so folders containing spaces still form a valid connection
            // string.
            mConnectionString = "Data Source=\"" + Path.Combine(mDbPath, mDbName) + "\"";
            // Returns true only when this call created the file. An existing database is never
            // reseeded, so a stored server name survives a restart.
            bool bNewDatabaseCreated = InitDatabase(mDbPath, mDbName);

            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns column in Enum.GetValues(typeof(Columns)))
            {
                // the '@' character is required
                mParameters[(int)column] = new SQLiteParameter("@" + column.ToString());
            }
            // do not want to insert the same record multiple times
            if (bNewDatabaseCreated)
            {
                // The seed row carries status Open, whatever the previous state was.
                InsertRecordForCentralServerName(currentCentralServerName);
            }
        }

        #endregion

        #region Private Static Member Functions

        /// <summary>
        /// Creates the database file and table under a named mutex, so concurrent constructors do
        /// not both create it. Returns false if it already exists or the mutex is unavailable; with no
        /// mutex and no database it throws.
        /// </summary>
        static bool InitDatabase(string strDbPath, string strDbName)
        {
            // The same combined path is later used by the connection string.
            string dbPath = Path.Combine(strDbPath, strDbName);
            Mutex mutexObj = DataStorageUtils.getMutexWithGivenName(sMutexName);
            if (mutexObj == null)
            {
                LogUtility.logComment("ERROR: Was unable to get mutex with name: " + sMutexName);
                // An existing database is still used; one that is missing can't be made safely.
                if (!File.Exists(dbPath))
                {
                    throw new DataSyncException(dbPath, DatabaseOperation.Init);
                }
                return false;
            }

            // Waits without a timeout while another thread or process holds the mutex.
            mutexObj.WaitOne();

            try
            {
                // Checked again inside the mutex, because another caller may have created the
                // database while this one waited.
                if (File.Exists(dbPath))
                {
                    return false;
                }

                DataStorageUtils.CreateSQLiteFile(dbPath);
                string connectionString = "Data Source=\"" + dbPath + "\"";
                using (SQLiteConnectionManager dbConnection = new SQLiteConnectionManager(connectionString))
                {
                    using (SQLiteCommand sqlTblCmd = dbConnection.Connection.CreateCommand())
                    {
                        sqlTblCmd.CommandText = sCmdCreateTable;
                        sqlTblCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // A file created without its table is removed, so the next attempt starts over
                // instead of finding the file and returning false.
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }

                LogUtility.logException(ex);
                throw new DataSyncException(dbPath, DatabaseOperation.Init, ex);
            }
            finally
            {
                // Released on every path out of the try, including the early return false and the
                // rethrow.
                mutexObj.ReleaseMutex();
            }
            return true;
        }
        #endregion

        #region Private Member Functions

        /// <summary>
        /// Attaches both shared parameter objects to the command and assigns their values each
        /// time. The command must be executed before the next call changes those values.
        /// </summary>
        private void CreateCmdWithCentralServerNameAndCacheStatusParam(SQLiteCommand sqlCmd,
                                                                    string cmdTxt,
                                                                    string centralServerName,
                                                                    ServerSync.CacheStatusValue cacheStatus)
        {
            sqlCmd.CommandText = cmdTxt;
            sqlCmd.Parameters.Add(mParameters[(int)Columns.LastUsedCentralServer]);
            sqlCmd.Parameters.Add(mParameters[(int)Columns.CacheStatus]);
            mParameters[(int)Columns.LastUsedCentralServer].Value = centralServerName;
            mParameters[(int)Columns.CacheStatus].Value = cacheStatus;
        }

        private void InsertRecordForCentralServerName(string currentCentralServerName)
        {
            try
            {
                int numRowsAffected = -1;
                using (SQLiteConnectionManager dbConnection = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteTransaction dbTransaction = dbConnection.BeginTransaction())
                    {
                        using (SQLiteCommand sqlInsertCmd = dbConnection.Connection.CreateCommand())
                        {
                            CreateCmdWithCentralServerNameAndCacheStatusParam(sqlInsertCmd, sCmdTxtInsertNewRecord, currentCentralServerName, ServerSync.CacheStatusValue.Open);
                            numRowsAffected = sqlInsertCmd.ExecuteNonQuery();
                            // Anything but one row is a failure. The DataSyncException is not a
                            // SQLiteException, so it passes the catch below unchanged, and Commit
                            // is never reached.
                            if (numRowsAffected != 1)
                            {
                                LogUtility.logComment(numRowsAffected + " rows affected while inserting metadata in table: " + sTableName);
                                throw new DataSyncException(sTableName, DatabaseOperation.Insert);
                            }
                        }

                        dbTransaction.Commit();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtility.logException(ex);
                // Reported as an Init failure because this insert runs only from the constructor,
                // right after the database is created.
                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Init, ex);
            }
        }
        #endregion

        #region Public Member Functions
        // get the last used central server name or the central server name that matches the current config
        public void GetLastUsedCentralServerNameAndCacheStatus(out string centralServerName,
                                            out ServerSync.CacheStatusValue cacheStatus)
        {
            // These defaults are what the caller gets when the table has no rows: an empty name
            // and Invalid.
            centralServerName = string.Empty;
            cacheStatus = ServerSync.CacheStatusValue.Invalid;
            try
            {
                using (SQLiteConnectionManager dbConnection = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand sqlReadAllCmd = dbConnection.Connection.CreateCommand())
                    {
                        sqlReadAllCmd.CommandText = sCmdTxtReadAllRecords;
                        using (SQLiteDataReader reader = sqlReadAllCmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                // With several rows the values of the last one read win. There is
                                // no ORDER BY, so which row that is depends on SQLite.
                                while (reader.Read())
                                {
                                    centralServerName = reader["LastUsedCentralServer"].ToString();
                                    // SQLite returns an INTEGER column as a boxed Int64, so it is
                                    // unboxed as long before the cast to the enum.
                                    cacheStatus = (ServerSync.CacheStatusValue)(Int64)reader["CacheStatus"];
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtility.logException(ex);
                throw new DataSyncException("various", DatabaseOperation.Read, ex);
            }
        }

        public void UpdateLastUsedCentralServerNameAndCacheStatus(
                    string centralServerName, 
                    ServerSync.CacheStatusValue cacheStatus)
        {
            try
            {
                int numRowsAffected = -1;
                using (SQLiteConnectionManager dbConnection = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteTransaction dbTransaction = dbConnection.BeginTransaction())
                    {
                        // Locked empties the table so it ends with just the new row. Other
                        // statuses add a row or replace the row with the same server name, leaving
                        // rows for other names in place.
                        if (cacheStatus == ServerSync.CacheStatusValue.Locked)
                        {
                            using (SQLiteCommand sqlDeleteCmd = dbConnection.Connection.CreateCommand())
                            {
                                // new entries will be inserted. So deleting the existing one.
                                sqlDeleteCmd.CommandText = sCmdTxtDeleteRecord;
                                sqlDeleteCmd.ExecuteNonQuery();
                            }
                        }

                        using (SQLiteCommand sqlInsertCmd = dbConnection.Connection.CreateCommand())
                        {
                            CreateCmdWithCentralServerNameAndCacheStatusParam(
                                sqlInsertCmd, 
                                sCmdTxtInsertNewRecord, 
                                centralServerName, 
                                cacheStatus);
                            
                            numRowsAffected = sqlInsertCmd.ExecuteNonQuery();
                            // As on creation, any count other than one aborts the update, and
                            // nothing is committed.
                            if (numRowsAffected != 1)
                            {
                                LogUtility.logComment(numRowsAffected + " rows affected while updating Central Server and Cache Status to: " + 
                                    centralServerName + " and: " + cacheStatus);
                                throw new DataSyncException(centralServerName, DatabaseOperation.Insert);
                            }
                        }

                        // The delete and the insert commit together; if either fails, neither
                        // takes effect.
                        dbTransaction.Commit();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtility.logException(ex);
                throw new DataSyncException(centralServerName, DatabaseOperation.Insert, ex);
            }
        }
        #endregion
    }
}
