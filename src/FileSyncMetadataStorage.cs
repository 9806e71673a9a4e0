/*
 * Keeps a small SQLite database in each project folder that records, one row per file name, which
 * files are being fetched into that folder. A row exists only while a download is claimed:
 * GetFileSyncStatus inserts it for the first caller that finds neither a row nor the file, and
 * MarkFileSyncCompleted deletes it. Completed therefore means no row plus a file on disk. Every
 * constructor creates the database on demand under a named mutex from DataStorageUtils. All
 * commands reuse the instance's parameter objects and the SQL text built once in the static
 * constructor.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Threading;
using DataStorageUtility;
using DataStorageUtility.Logging;

namespace DataStorageDataSync
{
    public class FileSyncMetadataStorage
    {
        private string mDbName = null;
        private string mDbPath = null;
        private string mConnectionString = null;
        /// <summary>
        /// Holds the read command only while GetFileSyncStatus runs, and is reassigned on each
        /// call.
        /// </summary>
        private SQLiteCommand mSqlCmdReadFileSyncStatus = null;

        /// <summary>
        /// One parameter per Columns value, indexed by the enum's number: FileName is 0 and
        /// SyncStatus is 1.
        /// </summary>
        private SQLiteParameter[] mParameters = null;
        /// <summary>
        /// These names double as the column names in the SQL text and in the reader lookups.
        /// </summary>
        private enum Columns { FileName, SyncStatus };

        private static string sFileSyncTableName = null;
        private static string sCmdTxtCreateFileSyncTable = null;
        private static string sCmdTxtReadAllRecords = null;
        private static string sCmdTxtReadFileSyncStatus = null;
        private static string sCmdTxtInsertNewFileRecord = null;
        private static string sCmdTxtDeleteFileRecord = null;
        /// <summary>
        /// All instances and project folders share this one mutex name, so database creation is
        /// serialized across folders.
        /// </summary>
        private static string sMutexName = "CachedModel_DatabaseInitializationMutex";

        static FileSyncMetadataStorage()
        {
            sFileSyncTableName = "FileSyncStatus";

            // ON CONFLICT REPLACE makes a second insert for the same name overwrite the first row
            // instead of failing.
            sCmdTxtCreateFileSyncTable = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1} TEXT PRIMARY KEY ON CONFLICT REPLACE, {2} INTEGER)",
                sFileSyncTableName, Columns.FileName.ToString(), Columns.SyncStatus.ToString());
            sCmdTxtReadAllRecords = string.Format("SELECT * FROM {0}", sFileSyncTableName);
            // The ? placeholders take their values from the parameters in the order those are
            // added to the command.
            sCmdTxtReadFileSyncStatus = string.Format("SELECT * FROM {0} WHERE {1}=?", sFileSyncTableName, Columns.FileName.ToString());
            sCmdTxtInsertNewFileRecord = string.Format("INSERT INTO {0} ({1}, {2}) VALUES (?,?)", sFileSyncTableName, Columns.FileName.ToString(), Columns.SyncStatus.ToString());
            sCmdTxtDeleteFileRecord = string.Format("DELETE FROM {0} WHERE {1}=?", sFileSyncTableName, Columns.FileName.ToString());
        }
        

        /// <summary>
        /// Creates the sync database file and its table if the file is missing; a file that already
        /// exists is left as it is.
        /// </summary>
        public static void InitDatabase(string strDbPath)
        {
            string strDbName = DataStorageUtils.SyncDatabaseName();
            string strDbConnectionPath = Path.Combine(strDbPath, strDbName);

            Mutex mutexObj = DataStorageUtils.getMutexWithGivenName(sMutexName);
            if (mutexObj == null)
            {
                LogUtility.logComment("ERROR: Was unable to get mutex with name: " + sMutexName);
                // An existing database is still used; one that is missing can't be made safely.
                if (!File.Exists(strDbConnectionPath))
                {
                    throw new DataSyncException(strDbConnectionPath, DatabaseOperation.Init);
                }
                return;
            }

            // Blocks until no other creator holds the mutex.
            mutexObj.WaitOne();

            try
            {
                // Checked again under the mutex, so when two callers race, the second finds the
                // file the first one made and returns.
                if (File.Exists(strDbConnectionPath))
                {
                    return;
                }

                DataStorageUtils.CreateSQLiteFile(strDbConnectionPath);

                string strDataSourcePath =
                    "Data Source=\"" + strDbConnectionPath + "\"";

                using (SQLiteConnectionManager sqlConManager = new SQLiteConnectionManager(strDataSourcePath))
                {
                    using (SQLiteCommand cmd = sqlConManager.Connection.CreateCommand())
                    {
                        cmd.CommandText = sCmdTxtCreateFileSyncTable;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException e)
            {
                // A half-made file is removed, otherwise later calls would see it and skip
                // creating the table.
                if (File.Exists(strDbConnectionPath))
                {
                    File.Delete(strDbConnectionPath);
                }

                LogUtility.logException(e);
                throw new DataSyncException(strDbConnectionPath, DatabaseOperation.Init, e);
            }
            finally
            {
                // Runs on the early return above as well, so every path that took the mutex
                // releases it.
                mutexObj.ReleaseMutex();
            }
        }

        /// <summary>
        /// Every construction checks for the database and creates it if needed, so a new instance
        /// is enough to start using any folder.
        /// </summary>
        public FileSyncMetadataStorage(string projectPath)
        {
            mDbPath = projectPath;
            mDbName = DataStorageUtils.SyncDatabaseName();
            mConnectionString = "Data Source=\"" + Path.Combine(mDbPath, mDbName) + "\"";

            InitDatabase(projectPath);

            // Each parameter is named after its column with an @ prefix, giving @FileName and
            // @SyncStatus.
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns column in Enum.GetValues(typeof(Columns)))
            {
                mParameters[(int) column] = new SQLiteParameter("@" + column.ToString());
            }
        }

        /// <summary>
        /// Returns the status recorded for the file, or claims it. A row gives its stored status;
        /// no row with the file on disk gives FileSyncCompleted; no row and no file inserts a
        /// FileSyncInProgress row and returns FileSyncMarkedInProgress. The read and the insert are
        /// committed in one transaction. For example, the first caller for a.dat with no file
        /// inserts an in-progress row and gets the claim, and a second caller then reads that row
        /// and gets FileSyncInProgress.
        /// </summary>
        public SyncStatus GetFileSyncStatus(string fileName)
        {
            {
                SyncStatus syncStatus = SyncStatus.Unknown;

                int rowsRead = 0;
                try
                {
                    using (SQLiteConnectionManager sqlConManager = new SQLiteConnectionManager(mConnectionString))
                    {
                        using (SQLiteTransaction sqlTrans = sqlConManager.BeginTransaction())
                        {
                            using (mSqlCmdReadFileSyncStatus = sqlConManager.Connection.CreateCommand())
                            {
                                CreateFileSyncCmdWithFileNameParam(mSqlCmdReadFileSyncStatus, sCmdTxtReadFileSyncStatus, fileName);

                                using (SQLiteDataReader reader = mSqlCmdReadFileSyncStatus.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        rowsRead++;
                                        // SQLite hands INTEGER columns back as Int64, so the value
                                        // is unboxed as long before the enum cast.
                                        syncStatus = (SyncStatus)(long)reader["SyncStatus"];
                                    }
                                }
                            }

                            // The primary key allows one row per name, so more than one row is
                            // reported as a read error.
                            if (rowsRead > 1)
                            {
                                LogUtility.logComment("More than one row for file:" + fileName);
                                throw new DataSyncException(fileName, DatabaseOperation.Read);
                            }

                            if (rowsRead == 0)
                            {
                                // The file is looked up in the same folder the database sits in.
                                if (File.Exists(Path.Combine(mDbPath, fileName)))
                                {
                                    syncStatus = SyncStatus.FileSyncCompleted;
                                }
                                else
                                {
                                    using (SQLiteCommand cmd = sqlConManager.Connection.CreateCommand())
                                    {
                                        CreateFileSyncCmdWithFileNameAndSyncStatusParam(cmd, sCmdTxtInsertNewFileRecord, fileName, SyncStatus.FileSyncInProgress);

                                        int iRowCount = cmd.ExecuteNonQuery();
                                        // ExecuteNonQuery reports the number of rows the insert
                                        // changed; any count other than 1 fails the claim.
                                        if (iRowCount != 1)
                                        {
                                            LogUtility.logComment("More than one row affected while inserting metadata for file:" + fileName);
                                            throw new DataSyncException(fileName, DatabaseOperation.Insert);
                                        }
                                        syncStatus = SyncStatus.FileSyncMarkedInProgress;
                                    }
                                }
                            }
                            // A DataSyncException thrown above leaves before this line, so its
                            // transaction is not committed.
                            sqlTrans.Commit();
                        }
                    }
                }
                catch (SQLiteException e)
                {
                    // SQLite failures from the insert are also reported with the Read operation.
                    LogUtility.logException(e);
                    throw new DataSyncException(fileName, DatabaseOperation.Read, e);
                }
                return syncStatus;
            }
        }

        /// <summary>
        /// Writes every row to the log and returns true when there is at least one; an empty table
        /// returns false.
        /// </summary>
        public bool IsAnyFileCurrentlySyncing()
        {
            {
                string strFileName = string.Empty;
                SyncStatus syncStatus = SyncStatus.Unknown;

                try
                {
                    using (SQLiteConnectionManager sqlConManager = new SQLiteConnectionManager(mConnectionString))
                    {
                        using (SQLiteCommand cmd = sqlConManager.Connection.CreateCommand())
                        {
                            cmd.CommandText = sCmdTxtReadAllRecords;
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    int iRecord = 0;
                                    while (reader.Read())
                                    {
                                        strFileName = (string)reader["FileName"];
                                        syncStatus = (SyncStatus)(long)reader["SyncStatus"];

                                        string statusString = "Unknown";
                                        switch (syncStatus)
                                        {
                                            case SyncStatus.FileSyncMarkedInProgress:
                                                statusString = "FileSyncMarkedInProgress";
                                                break;

                                            case SyncStatus.FileSyncCompleted:
                                                statusString = "FileSyncCompleted";
                                                break;

                                            case SyncStatus.FileSyncInProgress:
                                                statusString = "FileSyncInProgress";
                                                break;

                                            default:
                                                statusString = "Unknown";
                                                break;
                                        }

                                        LogUtility.logComment("Record " + (++iRecord) + ": FileName: " + strFileName + " Status: " + statusString);
                                    }
                                    // Returning from inside the using blocks still disposes the
                                    // reader, the command and the connection.
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (SQLiteException e)
                {
                    LogUtility.logException(e);
                    // The exception names its file as "various" because no single file applies
                    // here.
                    throw new DataSyncException("various", DatabaseOperation.Read, e);
                }
                return false;
            }
        }

        /// <summary>
        /// Records completion by deleting the file's row, and retries while SQLite reports an
        /// error.
        /// </summary>
        public void MarkFileSyncCompleted(string fileName)
        {
            bool bFinishedUpdate = false;
            int iAttempts = 0;

            while(!bFinishedUpdate)
            {
                try
                {
                    using (SQLiteConnectionManager sqlConManager = new SQLiteConnectionManager(mConnectionString))
                    using (SQLiteCommand cmd = sqlConManager.Connection.CreateCommand())
                    using (SQLiteTransaction sqlTrans = sqlConManager.BeginTransaction())
                    {
                        int iRowCount = 0;
                        CreateFileSyncCmdWithFileNameParam(cmd, sCmdTxtDeleteFileRecord, fileName);
                        iRowCount = cmd.ExecuteNonQuery();
                        sqlTrans.Commit();
                        // The delete is already committed when the count is checked; any count
                        // other than 1, such as 0 when no row existed, throws a DataSyncException,
                        // which is not retried.
                        if (iRowCount != 1)
                        {
                            LogUtility.logComment("More than one row affected while updating metadata for file:" + fileName);
                            throw new DataSyncException(fileName, DatabaseOperation.Update);
                        }
                    }

                    bFinishedUpdate = true;
                }
                catch (SQLiteException e)
                {
                    // Don't block forever
                    int iMaxAttempts = 10;
                    // Allows ten retries one second apart: failures while iAttempts is 0 through 9
                    // sleep and retry, and the 11th failure throws.
                    if(iAttempts++ < iMaxAttempts)
                    {
                        int iSleepSeconds = 1;
                        LogUtility.logComment("Blocked while trying to mark " + fileName + " as Sync Complete; Waiting " + iSleepSeconds + " second(s) to try again.");
                        Thread.Sleep(iSleepSeconds * 1000);
                    }
                    else
                    {
                        LogUtility.logComment("Blocked " + iMaxAttempts + " time(s) while trying to mark " + fileName + " as Sync Complete; Throwing exception.");
                        LogUtility.logException(e);
                        throw new DataSyncException(fileName, DatabaseOperation.Update, e);
                    }

                }
            }
        }

        /// <summary>
        /// Adds the instance's shared FileName parameter to the command and sets its value; the
        /// same parameter object is reused across commands.
        /// </summary>
        private void CreateFileSyncCmdWithFileNameParam(SQLiteCommand sqlCmdWithFileNameParam, string cmdTxt, string fileName)
        {
            sqlCmdWithFileNameParam.CommandText = cmdTxt;
            sqlCmdWithFileNameParam.Parameters.Add(mParameters[(int)Columns.FileName]);

            mParameters[(int)Columns.FileName].Value = fileName;
        }

        /// <summary>
        /// Adds FileName and then SyncStatus, matching the column order in the insert text, and
        /// stores the status as its int value.
        /// </summary>
        private void CreateFileSyncCmdWithFileNameAndSyncStatusParam(SQLiteCommand cmd, string cmdTxt, string fileName, SyncStatus syncStatus)
        {
            cmd.CommandText = cmdTxt;
            cmd.Parameters.Add(mParameters[(int)Columns.FileName]);
            cmd.Parameters.Add(mParameters[(int)Columns.SyncStatus]);

            mParameters[(int)Columns.FileName].Value = fileName;
            mParameters[(int)Columns.SyncStatus].Value = (int)syncStatus;
        }
    }
}
