/*
 * Keeps a single cache status value in a SQLite file named LocalServer_Cache.db3 under the given
 * folder, and creates the file and its one-column table on first use. The constructor calls
 * InitDatabase under a named mutex, builds the parameter objects, and writes the value Open only
 * when this call created the file. GetCacheStatus reads the stored value back. UpdateCacheStatus
 * switches it by deleting the row expected to hold the old state and inserting the new one, inside
 * one transaction. SQLite failures are rethrown as DataSyncException, tagged with the database
 * path and the operation.
 */
using System;
using System.IO;
using System.Data.SQLite;
using Autodesk.Revit.RS.Common.ClientServer.Helper.SQLite;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.DataAccess.DatabaseAccessor;
using System.Threading;

namespace DataStorageDataSync
{
    public class CacheStatusMetadataStorage
    {
        #region Private

        private string mDbName = null;
        private string mDbPath = null;
        private string mConnectionString = null;
        /// <summary>
        /// One parameter per Columns member, indexed by the member's numeric value (CacheStatus is
        /// slot 0); every command this instance builds reuses these same objects and sets their
        /// Value just before it runs.
        /// </summary>
        private SQLiteParameter[] mParameters = null;


        #endregion

        #region Init

        public CacheStatusMetadataStorage(string cachePath)
        {
            mDbPath = cachePath;
            mDbName = "LocalServer_Cache.db3";
            // The path is quoted inside the connection string so that a folder with spaces stays
            // one Data Source value.
            mConnectionString = "Data Source=\"" + Path.Combine(mDbPath, mDbName) + "\"";
            // True only when this call created the file. An existing file, with or without the
            // named mutex, gives false, so no seed row is written in those cases.
            bool isDbNewlyCreated = InitDatabase(mDbPath, mDbName);
            // Built after InitDatabase and before the seed insert, which needs this slot filled;
            // the length follows the enum, so adding a Columns member adds a slot.
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns col in Enum.GetValues(typeof(Columns)))
            {
                mParameters[(int)col] = new SQLiteParameter("@" + col.ToString());
            }
            if (isDbNewlyCreated)
            {
                InsertRecordForCacheStatus();
            }
        }

        #endregion

        #region Database

        private static string sTableName = "CacheStatus";
        /// <summary>
        /// Member values double as indexes into mParameters, and their names as column and
        /// parameter names, so renaming a member changes the SQL too.
        /// </summary>
        private enum Columns
        {
            CacheStatus
        };

        /// <summary>
        /// The status value itself is the primary key; ON CONFLICT REPLACE turns an insert of a
        /// value already present into a replacement of that row instead of an error, so one value
        /// never appears twice.
        /// </summary>
        private static string sCmdCreateTable = String.Format(
                 "CREATE TABLE IF NOT EXISTS {0} ({1} INTEGER PRIMARY KEY ON CONFLICT REPLACE)",
                 sTableName, Columns.CacheStatus.ToString());

        private static string sCmdTxtReadAllRecords = String.Format("SELECT * FROM {0}",sTableName);
        /// <summary>
        /// The ? placeholder is filled by position from the single parameter that
        /// CreateCmdWithCacheStatusParam adds.
        /// </summary>
        private static string sCmdTxtInsertNewRecord = String.Format("INSERT INTO {0} ({1}) VALUES (?)",sTableName, Columns.CacheStatus.ToString());
        /// <summary>
        /// Deletes only rows holding the given status; UpdateCacheStatus checks the count this
        /// returns to confirm the old state.
        /// </summary>
        private static string sCmdTxtDeleteRecord = String.Format("DELETE FROM {0} WHERE {1}=?", sTableName, Columns.CacheStatus.ToString());


        #endregion

        #region Column Processing

        private static string sMutexName = "CacheNode_DatabaseInitializationMutex";
        /// <summary>
        /// Returns true only when this call created the file and its table, and false when the file
        /// already exists. Holding the mutex makes the existence check and the creation one step,
        /// so two callers starting together can't both create the file.
        /// </summary>
        public static bool InitDatabase(string strDbPath, string strDbName)
        {
            string dbPath = Path.Combine(strDbPath, strDbName);
            Mutex mutexObj = SharedUtils.getMutexWithGivenName(sMutexName);
            if (mutexObj == null)
            {
                LogUtils.logComment("ERROR: Was unable to get mutex with name: " + sMutexName);
                // An existing database is still used; one that is missing can't be made safely.
                if (!File.Exists(dbPath))
                {
                    throw new DataSyncException(dbPath, DatabaseOperation.Init);
                }
                return false;
            }
            mutexObj.WaitOne();
            try
            {
                // Checked only once the mutex is held; a caller that waited finds the file the
                // first caller made and returns false, and the finally block still releases the
                // mutex.
                if (File.Exists(dbPath))
                {
                    return false;
                }
                DatabaseAccessor.CreateSQLiteFile(dbPath);
                string connectionString = "Data Source=\"" + dbPath + "\"";
                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(connectionString))
                {
                    using (SQLiteCommand cmd = connectionManager.Connection.CreateCommand())
                    {
                        // The table is created straight after the file; a file without it would
                        // make every later read and insert fail with a missing table.
                        cmd.CommandText = sCmdCreateTable;
                        cmd.ExecuteNonQueryWithRetry();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // A partly made file is removed so that the next call sees no file and tries
                // creation again, instead of returning false over a file that has no table.
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }
                LogUtils.logException(ex);
                throw new DataSyncException(dbPath, DatabaseOperation.Init, ex);
            }
            finally
            {
                // Runs on every exit path, including the early false return and the rethrow from
                // the catch block.
                mutexObj.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Sets the text and binds the status as the command's single positional parameter; because
        /// Value is set on the shared object, this call must come right before that command runs.
        /// </summary>
        private void CreateCmdWithCacheStatusParam(SQLiteCommand sqlCmd, string cmdTxt, FileSync.CacheStatus cacheStatus)
        {
            sqlCmd.CommandText = cmdTxt;
            sqlCmd.Parameters.Add(mParameters[(int)Columns.CacheStatus]);
            mParameters[(int)Columns.CacheStatus].Value = cacheStatus;
        }

        #endregion

        #region CacheStatus

        /// <summary>
        /// Writes the Open row into a newly created database. The insert must touch exactly one
        /// row; otherwise the DataSyncException leaves the using block before the commit, and the
        /// transaction is disposed uncommitted, so nothing is kept.
        /// </summary>
        private void InsertRecordForCacheStatus()
        {
            try
            {
                int rowsEffected = -1;
                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteTransaction transaction = connectionManager.BeginTransactionWithRetry())
                    {
                        using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                        {
                            CreateCmdWithCacheStatusParam(sqlCmd, CacheStatusMetadataStorage.sCmdTxtInsertNewRecord, FileSync.CacheStatus.Open);
                            rowsEffected = sqlCmd.ExecuteNonQueryWithRetry();
                            if (rowsEffected != 1)
                            {
                                LogUtils.logComment(rowsEffected.ToString() + " rows affected while inserting metadata in table: " + CacheStatusMetadataStorage.sTableName);
                                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Insert);
                            }
                        }
                        SQLiteExtensions.CommitWithRetry(transaction);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // Only SQLiteException is converted here; the DataSyncException thrown above
                // passes through unchanged.
                LogUtils.logException(ex);
                throw new DataSyncException(Path.Combine(mDbPath,mDbName), DatabaseOperation.Init, ex);
            }
        }

        /// <summary>
        /// Returns Invalid when the table has no rows. Every row is read and the last one read
        /// wins; with the single row the other methods keep, that row's value is returned.
        /// </summary>
        public FileSync.CacheStatus GetCacheStatus()
        {
            FileSync.CacheStatus cacheStatus = FileSync.CacheStatus.Invalid;
            try
            {
                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                    {
                        sqlCmd.CommandText = CacheStatusMetadataStorage.sCmdTxtReadAllRecords;
                        using (SQLiteDataReader resultSet = sqlCmd.ExecuteReaderWithRetry())
                        {
                            if (resultSet.HasRows)
                            {
                                while (resultSet.Read())
                                {
                                    // SQLite returns integer columns as long, so the value is
                                    // unboxed as long before the cast to the enum.
                                    cacheStatus = (FileSync.CacheStatus)(long)resultSet["CacheStatus"];
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtils.logException(ex);
                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Read, ex);
            }
            return cacheStatus;
        }

        /// <summary>
        /// Replaces the stored status inside one transaction. Example: stored Open, called with
        /// Locked: the Open row is deleted (1 row), Locked is inserted and committed. Stored Open,
        /// called with Open: it looks for Locked, deletes 0 rows and throws, so the stored value
        /// stays Open and a repeated call fails.
        /// </summary>
        public void UpdateCacheStatus(FileSync.CacheStatus cacheStatus)
        {
            try
            {
                int rowsEffected = -1;

                FileSync.CacheStatus searchFor;
                // Any value other than Locked, not only Open, expects a Locked row to be present.
                if (cacheStatus == FileSync.CacheStatus.Locked)
                {
                    searchFor = FileSync.CacheStatus.Open;
                }
                else
                {
                    searchFor = FileSync.CacheStatus.Locked;
                }

                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteTransaction transaction = connectionManager.BeginTransactionWithRetry())
                    {
                        using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                        {
                            // The delete must remove exactly one row; if the expected old state
                            // isn't stored, nothing is inserted.
                            CreateCmdWithCacheStatusParam(sqlCmd, CacheStatusMetadataStorage.sCmdTxtDeleteRecord, searchFor);
                            rowsEffected = sqlCmd.ExecuteNonQueryWithRetry();
                            if (rowsEffected != 1)
                            {
                                LogUtils.logComment(rowsEffected.ToString() + " rows deleted while updating Cache Status to: " + cacheStatus);
                                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Delete);
                            }
                        }

                        rowsEffected = -1;
                        // A fresh command is used, and the shared parameter is added to it again
                        // carrying the new status.
                        using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                        {
                            CreateCmdWithCacheStatusParam(sqlCmd, CacheStatusMetadataStorage.sCmdTxtInsertNewRecord, cacheStatus);
                            rowsEffected = sqlCmd.ExecuteNonQueryWithRetry();
                            if (rowsEffected != 1)
                            {
                                LogUtils.logComment(rowsEffected.ToString() + " rows affected while updating Cache Status to: " + cacheStatus);
                                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Insert);
                            }
                        }
                        // The commit comes only after both counts have passed; an exception before
                        // it disposes the transaction uncommitted and leaves the old row in place.
                        SQLiteExtensions.CommitWithRetry(transaction);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtils.logException(ex);
                // A SQLiteException from either the delete or the insert is reported as an Insert
                // failure.
                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Insert, ex);
            }
        }
        #endregion
    }
}
