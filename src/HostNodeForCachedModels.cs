/*
 * Maps a model identity GUID to the host node string stored for it, in a SQLite file named
 * HostNodeForCachedModels.db3 under the given folder. The constructor calls InitDatabase, which
 * creates the file and table under a named mutex when they are missing, and then builds parameter
 * objects that every command the instance makes shares. InsertNewRecord writes or replaces a pair,
 * GetHostNodeForCachedModel reads one back, and DeleteRecord removes one. Each opens its own
 * connection and rethrows SQLite failures as DataSyncException, and each returns early, with no
 * database access, on a null or empty GUID.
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
    public class HostNodeForCachedModels
    {
        #region Private

        private string mDbName = null;
        private string mDbPath = null;
        private string mConnectionString = null;
        /// <summary>
        /// Indexed by Columns value: slot 0 holds ModelIdentityGUID and slot 1 holds HostNode.
        /// </summary>
        private SQLiteParameter[] mParameters = null;


        #endregion

        #region Init

        public HostNodeForCachedModels(string databasePath)
        {
            mDbPath = databasePath;
            mDbName = "HostNodeForCachedModels.db3";
            // The path is quoted inside the connection string so that a folder with spaces stays
            // one Data Source value.
            mConnectionString = "Data Source=\"" + Path.Combine(mDbPath,mDbName) + "\"";
            // The result is ignored; an existing file gives false, with or without the mutex,
            // and a missing one that can't be made without the mutex throws.
            InitDatabase(mDbPath, mDbName);
            // Built only after InitDatabase returns; if it throws, construction stops and no
            // parameters exist.
            mParameters = new SQLiteParameter[Enum.GetValues(typeof(Columns)).Length];
            foreach (Columns col in Enum.GetValues(typeof(Columns)))
            {
                mParameters[(int)col] = new SQLiteParameter("@" + col.ToString());
            }
        }

        #endregion

        #region Database

        private static string sTableName = "HostNodeForCachedModels";
        /// <summary>
        /// Member values double as indexes into mParameters, and their names as column and
        /// parameter names used in the SQL below.
        /// </summary>
        private enum Columns
        {
            ModelIdentityGUID,
            HostNode
        };

        /// <summary>
        /// ModelIdentityGUID is the key with ON CONFLICT REPLACE, so inserting a GUID already
        /// stored replaces its host node instead of failing, and each GUID has at most one row.
        /// </summary>
        private static string sCmdCreateTable = String.Format(
                 "CREATE TABLE IF NOT EXISTS {0} ({1} STRING PRIMARY KEY ON CONFLICT REPLACE, {2} STRING)",
                 sTableName, Columns.ModelIdentityGUID.ToString(), Columns.HostNode.ToString());

        private static string sCmdTxtReadHostNodeForModelID = String.Format("SELECT HostNode FROM {0} WHERE {1}=?", sTableName, Columns.ModelIdentityGUID.ToString());
        /// <summary>
        /// The two ? placeholders are filled by position, so the parameters must be added GUID
        /// first, then host node.
        /// </summary>
        private static string sCmdTxtInsertNewRecord = String.Format("INSERT INTO {0} ({1}, {2}) VALUES (?,?)", sTableName, Columns.ModelIdentityGUID.ToString(), Columns.HostNode.ToString());
        private static string sCmdTxtDeleteRecord = String.Format("DELETE FROM {0} WHERE {1}=?", sTableName, Columns.ModelIdentityGUID.ToString());


        #endregion

        #region Column Processing

        private static string sMutexName = "HostNodeForCachedModels_DatabaseInitializationMutex";
        /// <summary>
        /// Same creation steps as the cache status store, but under its own mutex name, so creating
        /// one database doesn't wait on the other. Returns true only when this call created the
        /// file and table.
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
                // Checked only once the mutex is held; a caller that waited finds the file already
                // made and returns false, and the finally block still releases the mutex.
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
                        cmd.CommandText = sCmdCreateTable;
                        cmd.ExecuteNonQueryWithRetry();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // A partly made file is removed so that the next call sees no file and tries
                // creation again, rather than returning false over a file that has no table.
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }
                LogUtils.logException(ex);
                throw new DataSyncException(dbPath, DatabaseOperation.Init, ex);
            }
            finally
            {
                mutexObj.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// The Add order matches the column order in sCmdTxtInsertNewRecord; swapping the two Add
        /// calls would store the host node in the GUID column.
        /// </summary>
        private void CreateCmdWithModelIdentityGUIDAndHostNode(SQLiteCommand sqlCmd, string cmdTxt, string modelIdentityGUID, string hostNode)
        {
            sqlCmd.CommandText = cmdTxt;
            sqlCmd.Parameters.Add(mParameters[(int)Columns.ModelIdentityGUID]);
            sqlCmd.Parameters.Add(mParameters[(int)Columns.HostNode]);
            
            mParameters[(int)Columns.ModelIdentityGUID].Value = modelIdentityGUID;
            mParameters[(int)Columns.HostNode].Value = hostNode;
        }
        /// <summary>
        /// Binds only the GUID, for the single ? in the read and delete statements; the HostNode
        /// slot stays unused on these commands.
        /// </summary>
        private void CreateCmdWithModelIdentityGUIDParam(SQLiteCommand sqlCmd, string cmdTxt, string modelIdentityGUID)
        {
            sqlCmd.CommandText = cmdTxt;
            sqlCmd.Parameters.Add(mParameters[(int)Columns.ModelIdentityGUID]);

            mParameters[(int)Columns.ModelIdentityGUID].Value = modelIdentityGUID;
        }
        #endregion

        #region Host Node Meta Data

        /// <summary>
        /// Both values must be non-empty; otherwise the call returns without writing and without
        /// error. Example: inserting ("A", "node1") and then ("A", "node2") leaves one row for A
        /// holding node2.
        /// </summary>
        public void InsertNewRecord(string modelIdentityGUID, string hostNode)
        {
            if (String.IsNullOrEmpty(modelIdentityGUID) || String.IsNullOrEmpty(hostNode))
            {
                return;
            }
            try
            {
                int rowsEffected = -1;
                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteTransaction transaction = connectionManager.BeginTransactionWithRetry())
                    {
                        using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                        {
                            CreateCmdWithModelIdentityGUIDAndHostNode(sqlCmd, HostNodeForCachedModels.sCmdTxtInsertNewRecord, modelIdentityGUID, hostNode);
                            rowsEffected = sqlCmd.ExecuteNonQueryWithRetry();
                            // Replacing an existing GUID still reports one affected row, since
                            // SQLite does not count the row removed by REPLACE in the change
                            // count.
                            if (rowsEffected != 1)
                            {
                                LogUtils.logComment(rowsEffected.ToString() + " rows affected while inserting metadata in table: " + HostNodeForCachedModels.sTableName);
                                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Insert);
                            }
                        }
                        // Committed only after the count check; a thrown DataSyncException
                        // disposes the transaction uncommitted, so no write is kept.
                        SQLiteExtensions.CommitWithRetry(transaction);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtils.logException(ex);
                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Insert, ex);
            }
        }

        /// <summary>
        /// Three outcomes: String.Empty for a null or empty GUID, null when no row matches, and the
        /// stored host node when exactly one row matches. More than one match is logged and thrown
        /// as a Read DataSyncException, so callers see two different empty results that they must
        /// tell apart.
        /// </summary>
        public string GetHostNodeForCachedModel(string modelIdentityGUID)
        {
            if (String.IsNullOrEmpty(modelIdentityGUID))
            {
                return String.Empty;
            }
            int rowCount = 0;
            String strRes = String.Empty;
            try
            {
                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                    {
                        CreateCmdWithModelIdentityGUIDParam(sqlCmd, HostNodeForCachedModels.sCmdTxtReadHostNodeForModelID, modelIdentityGUID);
                        using (SQLiteDataReader resultSet = sqlCmd.ExecuteReaderWithRetry())
                        {
                            if (resultSet.HasRows)
                            {
                                while (resultSet.Read())
                                {
                                    rowCount += 1;
                                    // A NULL host node comes back as DBNull, whose ToString gives
                                    // an empty string.
                                    strRes = resultSet["HostNode"].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LogUtils.LogMessage(ex);
                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Read, ex);
            }
            // The count is judged after the connection is closed, so the exception for several
            // matches is thrown outside the catch block and not wrapped again.
            if (rowCount == 1)
            {
                return strRes;
            }
            if (rowCount == 0)
            {
                return null;
            }
            LogUtils.LogMessage(rowCount.ToString() + " rows found while trying to get host node for model identity: " + modelIdentityGUID.ToString());
            throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Read);
        }

        /// <summary>
        /// Removes the row for the GUID. Exactly one row must be deleted, so deleting a GUID that
        /// isn't stored throws a DataSyncException and the transaction is dropped uncommitted; a
        /// null or empty GUID returns without error.
        /// </summary>
        public void DeleteRecord(string modelIdentityGUID)
        {
            if (String.IsNullOrEmpty(modelIdentityGUID))
            {
                return;
            }
            try
            {
                int rowsEffected = -1;
                using (SQLiteConnectionManager connectionManager = new SQLiteConnectionManager(mConnectionString))
                {
                    using (SQLiteTransaction transaction = connectionManager.BeginTransactionWithRetry())
                    {
                        using (SQLiteCommand sqlCmd = connectionManager.Connection.CreateCommand())
                        {
                            CreateCmdWithModelIdentityGUIDParam(sqlCmd, sCmdTxtDeleteRecord, modelIdentityGUID);
                            rowsEffected = sqlCmd.ExecuteNonQueryWithRetry();
                            if (rowsEffected != 1)
                            {
                                LogUtils.logComment(rowsEffected.ToString() + " rows affected while deleting record from table: " + sTableName + " for modelIdentityGUID: " + modelIdentityGUID);
                                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Delete);
                            }
                        }
                        SQLiteExtensions.CommitWithRetry(transaction);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // Only SQLiteException is converted here; the DataSyncException for a wrong row
                // count passes through unchanged.
                LogUtils.logException(ex);
                throw new DataSyncException(Path.Combine(mDbPath, mDbName), DatabaseOperation.Delete, ex);
            }
        }
        #endregion
    }
}
