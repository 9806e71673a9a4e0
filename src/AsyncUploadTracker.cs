using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using DataStorageUtility;

namespace DataStorageDataSync
{
    /// <summary>
    /// A SQLite file that tracks uploads: one table of the files still uploading, one of the files
    /// whose upload failed. Each call runs on its own, so several trackers may be open on one file.
    /// </summary>
    public class AsyncUploadTracker : IDisposable
    {
        public static readonly string sTrackerFileNameSuffix = "AsyncUploadTracker.db3";
        public static readonly string sExceptionDelimiter = "#EXCEPTION#";

        private const string sCmdTxtCreateUploadTable = "CREATE TABLE IF NOT EXISTS AsyncUpload (FileName TEXT PRIMARY KEY ON CONFLICT REPLACE)";
        private const string sCmdTxtCreateExceptionTable = "CREATE TABLE IF NOT EXISTS AsyncUploadExceptions (FileName TEXT)";

        private readonly string mTrackerFilePath;
        private readonly SQLiteConnectionManager mConnection;

        public AsyncUploadTracker(string trackerFilePath)
        {
            mTrackerFilePath = trackerFilePath;
            // Opening creates the file when it is missing.
            mConnection = new SQLiteConnectionManager("Data Source=\"" + trackerFilePath + "\"");
            Execute(sCmdTxtCreateUploadTable, null);
            Execute(sCmdTxtCreateExceptionTable, null);
        }

        public void AddFileInfo(string fileName)
        {
            Execute("INSERT INTO AsyncUpload (FileName) VALUES (@FileName)", fileName);
        }

        public void RemoveFileInfo(string fileName)
        {
            Execute("DELETE FROM AsyncUpload WHERE FileName = @FileName", fileName);
        }

        public void LogException(string fileName)
        {
            Execute("INSERT INTO AsyncUploadExceptions (FileName) VALUES (@FileName)", fileName);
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
        /// Closes this tracker and removes its file.
        /// </summary>
        public void Delete()
        {
            Dispose();
            File.Delete(mTrackerFilePath);
        }

        public void Dispose()
        {
            mConnection.Dispose();
        }

        private SQLiteCommand CreateCommand(string cmdTxt, string fileName)
        {
            SQLiteCommand cmd = mConnection.Connection.CreateCommand();
            cmd.CommandText = cmdTxt;
            if (fileName != null)
            {
                cmd.Parameters.AddWithValue("@FileName", fileName);
            }
            return cmd;
        }

        private void Execute(string cmdTxt, string fileName)
        {
            using (SQLiteCommand cmd = CreateCommand(cmdTxt, fileName))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private List<string> ReadFileNames(string cmdTxt, string fileName)
        {
            List<string> fileNames = new List<string>();
            using (SQLiteCommand cmd = CreateCommand(cmdTxt, fileName))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    fileNames.Add(reader.GetString(0));
                }
            }
            return fileNames;
        }
    }
}
