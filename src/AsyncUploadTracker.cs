using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using DataStorageUtility;

namespace DataStorageDataSync
{
    /// <summary>
    /// A SQLite file that tracks uploads: one table of the files still uploading, one of the files
    /// whose upload failed. Each call opens the file on its own, so several trackers may be open on
    /// one file; once one of them deletes it, the others find nothing to read or remove.
    /// </summary>
    public class AsyncUploadTracker : IDisposable
    {
        public static readonly string sTrackerFileNameSuffix = "AsyncUploadTracker.db3";
        public static readonly string sExceptionDelimiter = "#EXCEPTION#";

        private const string sCmdTxtCreateTables = "CREATE TABLE IF NOT EXISTS AsyncUpload (FileName TEXT PRIMARY KEY ON CONFLICT REPLACE); " +
            "CREATE TABLE IF NOT EXISTS AsyncUploadExceptions (FileName TEXT)";

        // Keeps a delete from coming between another tracker's check for the file and its use.
        private static readonly object sFileLock = new object();

        private readonly string mTrackerFilePath;
        private bool mDisposed;

        public AsyncUploadTracker(string trackerFilePath)
        {
            mTrackerFilePath = trackerFilePath;
        }

        public void AddFileInfo(string fileName)
        {
            Execute("INSERT INTO AsyncUpload (FileName) VALUES (@FileName)", fileName, true);
        }

        public void RemoveFileInfo(string fileName)
        {
            Execute("DELETE FROM AsyncUpload WHERE FileName = @FileName", fileName, false);
        }

        public void LogException(string fileName)
        {
            Execute("INSERT INTO AsyncUploadExceptions (FileName) VALUES (@FileName)", fileName, true);
        }

        public bool IsUploadInProgress(string fileName)
        {
            return ReadFileNames("SELECT FileName FROM AsyncUpload WHERE FileName = @FileName", fileName).Count > 0;
        }

        /// <summary>
        /// The names still uploading, comma separated.
        /// </summary>
        public bool IsAnyUploadInProgress(out string fileNames)
        {
            List<string> uploads = ReadFileNames("SELECT FileName FROM AsyncUpload", null);
            fileNames = string.Join(", ", uploads);
            return uploads.Count > 0;
        }

        /// <summary>
        /// The names still uploading, then one entry per failure: the delimiter and the name.
        /// </summary>
        public List<string> FileUploadStatus()
        {
            List<string> status = ReadFileNames("SELECT FileName FROM AsyncUpload", null);
            foreach (string failed in ReadFileNames("SELECT FileName FROM AsyncUploadExceptions", null))
            {
                status.Add(sExceptionDelimiter + failed);
            }
            return status;
        }

        /// <summary>
        /// Removes the tracker's file, and with it every record.
        /// </summary>
        public void Delete()
        {
            ObjectDisposedException.ThrowIf(mDisposed, this);
            lock (sFileLock)
            {
                File.Delete(mTrackerFilePath);
            }
        }

        public void Dispose()
        {
            mDisposed = true;
        }

        /// <summary>
        /// Runs cmdTxt on the tracker's file; a missing file is created first when bCreate, else
        /// there is nothing to change.
        /// </summary>
        private void Execute(string cmdTxt, string fileName, bool bCreate)
        {
            Run(bCreate, cmd =>
            {
                cmd.CommandText = cmdTxt;
                cmd.Parameters.AddWithValue("@FileName", fileName);
                cmd.ExecuteNonQuery();
            });
        }

        private List<string> ReadFileNames(string cmdTxt, string fileName)
        {
            List<string> fileNames = new List<string>();
            Run(false, cmd =>
            {
                cmd.CommandText = cmdTxt;
                if (fileName != null)
                {
                    cmd.Parameters.AddWithValue("@FileName", fileName);
                }
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        fileNames.Add(reader.GetString(0));
                    }
                }
            });
            return fileNames;
        }

        private void Run(bool bCreate, Action<SQLiteCommand> action)
        {
            ObjectDisposedException.ThrowIf(mDisposed, this);
            lock (sFileLock)
            {
                if (!bCreate && !File.Exists(mTrackerFilePath))
                {
                    return;
                }
                using (SQLiteConnectionManager dbConnection = new SQLiteConnectionManager("Data Source=\"" + mTrackerFilePath + "\""))
                using (SQLiteCommand cmd = dbConnection.Connection.CreateCommand())
                {
                    cmd.CommandText = sCmdTxtCreateTables;
                    cmd.ExecuteNonQuery();
                    action(cmd);
                }
            }
        }
    }
}
