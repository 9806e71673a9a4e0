/*
 * Serves file requests for a project folder from the local cache, first fetching a file from the
 * central server when it is not cached yet. GetFile asks FileSyncMetadataStorage for the file's
 * status. The first caller for a missing file receives a claim: it downloads from the central
 * server's backup stream, saves the bytes into the cache and then clears the claim. Other callers
 * poll until the claim is gone. The exception types carry the file name, the database operation
 * and the sync status that a failure relates to.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Autodesk.Social.Core.InversionOfControl;
using DataStorage.Data.ServiceContracts;
using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Logging;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace DataStorageDataSync
{
    /// <summary>
    /// FileName and DbOperationPerformed are set only by the constructors that take a file name;
    /// the (fileName) and (fileName, operation) forms leave Message at its default, while the
    /// SQLite form uses the file name as the message.
    /// </summary>
    public class DataSyncException : Exception
    {
        public string FileName { get; set; }
        public DatabaseOperation DbOperationPerformed { get; set; }

        public DataSyncException(string fileName)
            : base()
        {
            FileName = fileName;
        }

        public DataSyncException(string fileName, DatabaseOperation operationPerformed, System.Data.SQLite.SQLiteException sqliteException)
            : base(fileName, sqliteException)
        {
            FileName = fileName;
            DbOperationPerformed = operationPerformed;
        }

        public DataSyncException(string fileName, DatabaseOperation operationPerformed)
            : base()
        {
            FileName = fileName;
            DbOperationPerformed = operationPerformed;
        }

        public DataSyncException()
        {
        }

        public DataSyncException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataSyncException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown by GetFile when a file is still being downloaded elsewhere after the wait runs out;
    /// the one-string constructor treats its argument as a message, not a file name.
    /// </summary>
    public class FileSyncStatusException : DataSyncException
    {
        public SyncStatus SyncStat { get; private set; }

        public FileSyncStatusException(string fileName, SyncStatus status) : base(fileName)
        {
            SyncStat = status;
        }

        public FileSyncStatusException()
        {
        }

        public FileSyncStatusException(string message) : base(message, null)
        {
        }

        public FileSyncStatusException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected FileSyncStatusException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
    
    public static class FileSync
    {
        /// <summary>
        /// Together these two values cap the wait in GetFileSyncStatus: 5400 polls with 1000 ms
        /// sleeps come to about 90 minutes.
        /// </summary>
        public static int s_iRetryCount = 5400;
        public static int s_iSleepTimeBetweenRetry = 1000;

        /// <summary>
        /// Loads the same local Castle configuration file as FileDownloadManager.
        /// </summary>
        static FileSync()
        {
            //config file override 
            CastleClassFactory.Instance.AddConfigFile("LocalServiceCastle.config");
        }
        
        /// <summary>
        /// Returns false if the lookup throws, otherwise whether the name is known; when the name
        /// is not known, revitCentralServer can come back null.
        /// </summary>
        public static bool GetCentralServerName(out string revitCentralServer)
        {
            revitCentralServer = string.Empty;

            try
            {
                FileDownloadManager.initializeCentralServerName();
                revitCentralServer = FileDownloadManager.RevitCentralServerName;
            }
            catch (Exception e)
            {
                LogUtility.logException(e);
                return false;
            }
            return FileDownloadManager.RevitCentralServerServerNameInitialized;
        }


        public static FileDownloadMessageStream GetFile(string filePath)
        {
            FileDownloadMessageStream fileDownMsg = null;
            // May block for a long time while another caller downloads the same file.
            SyncStatus status = GetFileSyncStatus(filePath);
            switch (status)
            {
                // MarkedInProgress means this call won the claim, so it must do the download
                // itself and clear the claim afterwards.
                case SyncStatus.FileSyncMarkedInProgress:
                    LogUtility.logComment(string.Format("On-Demand Sync: MISS (failed to find local copy of file {0} for model {1}.)", Path.GetFileName(filePath), DataStorageUtils.getModelNameFromModelDataFilePath(filePath)));
                    fileDownMsg = DownloadFileFromCentralServer(filePath);
                    break;
                // Completed means the file already sits in the cache and has no sync row.
                case SyncStatus.FileSyncCompleted:
                    LogUtility.logComment(string.Format("On-Demand Sync: HIT (found local copy of file {0} for model {1}.)", Path.GetFileName(filePath), DataStorageUtils.getModelNameFromModelDataFilePath(filePath)));
                    fileDownMsg = FileDownloadManager.DownloadFileFromLocalCache(filePath); 
                    break;
                // The file is still in progress after every poll, so the wait has run out; Unknown
                // or any other status falls through and returns null.
                case SyncStatus.FileSyncInProgress:
                    throw new FileSyncStatusException(filePath, status);
            }
            return fileDownMsg;
        }

        /// <summary>
        /// Polls until the status settles. With the defaults, a file claimed elsewhere is re-read
        /// up to 5400 times one second apart, and if it never settles the last status read is
        /// returned. Each read may itself place a claim for this caller.
        /// </summary>
        public static SyncStatus GetFileSyncStatus(string filePath)
        {
            string strProjectPath = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileName(filePath);

            int iRetryCount = 1;

            // Opening the storage also makes sure the project's sync database exists.
            FileSyncMetadataStorage fsDbConnection = new FileSyncMetadataStorage(strProjectPath);
            SyncStatus status = SyncStatus.Unknown;
            while (iRetryCount++ <= s_iRetryCount)
            {
                status = fsDbConnection.GetFileSyncStatus(fileName);
                switch (status)
                {
                    case SyncStatus.FileSyncCompleted:
                    case SyncStatus.FileSyncMarkedInProgress:
                        return status;
                    case SyncStatus.FileSyncInProgress:
                        Thread.Sleep(s_iSleepTimeBetweenRetry);
                        break;
                }
            }
            return status;
        }

        public static FileDownloadMessageStream DownloadFileFromCentralServer(string filePath)
        {
            // The bytes come from the backup stream path mapped from the cache path, but they are
            // saved under filePath itself.
            string strCopyFileFromStreamPath = DataStorageUtils.getBackUpStreamPathFromFilePath(filePath);

            FileDownloadMessageStream messageStream;
            try
            {
                messageStream = FileDownloadManager.DownloadFileFromCentralServer(strCopyFileFromStreamPath);
            }
            catch (Exception e)
            {
                // Clearing the claim on a failed download lets waiting callers stop polling; the
                // next request then finds no row and no file and claims the download afresh.
                MarkFileSyncCompleted(Path.GetFileName(filePath), Path.GetDirectoryName(filePath));
	            LogUtility.logComment("FileSync caught an exception while downloading file: " + filePath + " from central server.");
                LogUtility.logException(e);
                throw;
            }

            try
            {
                // Disposing the download stream once the file is saved releases the central-server
                // response.
                using (messageStream.Stream)
                {
                    SaveFileToLocalCache(messageStream, filePath);
                }
            }
            catch (Exception e)
            {
                // A partly saved file goes before the claim is cleared, or the next request would
                // find it with no row and serve it as a HIT.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                MarkFileSyncCompleted(Path.GetFileName(filePath), Path.GetDirectoryName(filePath));
                LogUtility.logComment("FileSync caught an exception while saving file: " + filePath + " to local server cache after it was downloaded from central server.");
                LogUtility.logException(e);
                throw;
            }
            // Cleared only after the file is fully written, so a waiter that sees no row also
            // finds the complete file.
            MarkFileSyncCompleted(Path.GetFileName(filePath), Path.GetDirectoryName(filePath));
            // The caller gets a fresh stream over the saved file, read through the local cache
            // service.
            return FileDownloadManager.DownloadFileFromLocalCache(filePath);
        }

        /// <summary>
        /// Deletes the file's row in that folder's sync database, which is how a finished sync is
        /// recorded.
        /// </summary>
        public static void MarkFileSyncCompleted(string fileName, string projectPath)
        {
            FileSyncMetadataStorage fsDbConnection = new FileSyncMetadataStorage(projectPath);
            fsDbConnection.MarkFileSyncCompleted(fileName);
        }

        /// <summary>
        /// True while any row exists in the folder's sync database; rows are inserted when a
        /// download is claimed and deleted when the claim is cleared.
        /// </summary>
        public static bool IsAnyFileCurrentlySyncing(string strProjectPath)
        {
            FileSyncMetadataStorage fsDbConnection = new FileSyncMetadataStorage(strProjectPath);
            return fsDbConnection.IsAnyFileCurrentlySyncing();
        }

        /// <summary>
        /// Create truncates, so a shorter download over an existing longer file leaves no old
        /// trailing bytes.
        /// </summary>
        private static void SaveFileToLocalCache(FileDownloadMessageStream messageStream, string localFilePath)
        {
            // A missing stream is raised as a communication failure, so the caller's save-error
            // path deletes any file and clears the claim.
            if (messageStream.Stream == null)
            {
                throw new CommunicationException("Null stream in DownloadFileResponse handler");
            }

            // Create the directory if it doesn't exist.
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(localFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
            }

            // Create (or truncate) the file.
            using (FileStream outputStream = File.Open(localFilePath, FileMode.Create, FileAccess.Write))
            {
                // Copies in 16 KB blocks until Read returns 0, which marks the end of the stream;
                // each short read writes only the bytes it returned, not the full buffer.
                int read = 0;
                do
                {
                    byte[] buffer = new byte[16384];
                    read = messageStream.Stream.Read(buffer, 0, buffer.Length);
                    if (read > 0)
                    {
                        outputStream.Write(buffer, 0, read);
                    }
               } while (read > 0);
            }
        }
    }
}
