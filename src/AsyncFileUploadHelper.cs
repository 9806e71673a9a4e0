/*
 * Uploads files from a model folder to a central server on thread-pool threads and records
 * progress in tracker files so callers can poll for completion. UploadAsyncToCentral waits while
 * the model tracker reports any upload in progress, records the file, then either queues one
 * whole-file upload or splits a large file into chunk files. Each chunk is queued separately and
 * tracked in a per-file tracker. UploadFinish polls that tracker, asks the server to assemble the
 * chunks, and falls back to a whole-file upload when a chunk or the assembly call fails.
 * IsReadyToCommit reports completion and rethrows a recorded failure; the central server name is a
 * static shared by all worker threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorageUtility;
using DataStorageUtility.Logging;
using System.Threading;
using DataStorageDataContract;
using System.IO;
using DataStorage.Data.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;
using System.ServiceModel;
using DataStorage.Data;

namespace DataStorageDataSync
{
    public static class AsyncFileUploadHelper
    {
        #region Private Member variables

        /// <summary>
        /// Central server name, looked up on first use by UploadFile or UploadFinish when null or
        /// empty, then reused by every later worker thread.
        /// </summary>
        static string mCentralServer = null;
        /// <summary>
        /// A file is chunked only when it is strictly larger than this many minimum-size chunks: 4
        /// × 256 KB = 1 MB by default.
        /// </summary>
        static long mChunksToStartChunking = 4;
        /// <summary>
        /// Smallest chunk in bytes; the static constructor replaces it with the configured size,
        /// given in KB, when that size is positive.
        /// </summary>
        static long mMinChunkSize = 1024 * 256; // 256 KB
        /// <summary>
        /// Upper limit on chunks per file as set by the static constructor; a value of 1 turns
        /// chunking off in UploadAsyncToCentral.
        /// </summary>
        static long mMaxChunks = 10;
        #endregion

        #region Constructor(s)
        /// <summary>
        /// Reads the configured chunking parameters, converts the minimum chunk size from KB to
        /// bytes and caps the chunk count at one per 20 pool worker threads, never below 1. With
        /// 1000 worker threads and a configured maximum of 8, the result is min(8, 50) = 8. With no
        /// configured maximum, the result is 50.
        /// </summary>
        static AsyncFileUploadHelper()
        {
            // Query the min chunk size as well.
            long minChunkSize = 0;
            long maxChunks = 0;
            // Both values stay 0 when nothing is configured; a zero size keeps the 256 KB default,
            // and a zero count means no configured cap.
            DataStorageUtils.getChunkingParameters(ref minChunkSize, ref maxChunks);
            if (minChunkSize > 0)
            {
                // The configured value is in KB, so 512 becomes 524288 bytes.
                mMinChunkSize = 1024 * minChunkSize;
            }

            long chunks = 0;
            int workThreads, completionPortThreads;
            System.Threading.ThreadPool.GetMaxThreads(out workThreads, out completionPortThreads);
            LogUtility.logComment(string.Format("MaxWorkerThreads={0}, MaxCompletionPortThreads={1}",
                workThreads, completionPortThreads));

            if (maxChunks > 0)
            {
                // Example: a configured maximum of 30 with 400 worker threads gives min(30,
                // max(20, 1)) = 20.
                chunks = Math.Min(maxChunks , Math.Max(workThreads / 20, 1));
            }
            else
            {
                chunks = Math.Max(workThreads / 20, 1);
            }
            // With fewer than 40 worker threads this becomes 1, and no file is chunked.
            mMaxChunks = chunks;
        }
        #endregion

        #region Public Routines

        /// <summary>
        /// The whole-model tracker sits inside the model folder under the shared suffix name.
        /// </summary>
        public static string GetModelTrackerFilePath(string modelPath)
        {
            string trackerFileName = AsyncUploadTracker.sTrackerFileNameSuffix;
            return Path.Combine(modelPath, trackerFileName);
        }

        /// <summary>
        /// The per-file tracker sits beside the file: "dir/data.bin" maps to "dir/data_" followed
        /// by the suffix, so chunk records stay apart from the model records.
        /// </summary>
        public static string GetFileTrackerFilePath(string filePath)
        {
            string trackerFileName = Path.GetFileNameWithoutExtension(filePath) +
                "_" + AsyncUploadTracker.sTrackerFileNameSuffix;
            return Path.Combine(Path.GetDirectoryName(filePath), trackerFileName);
        }

        public static void DeleteTracker(string trackerFilePath)
        {
            AsyncUploadTracker uploadTracker = new AsyncUploadTracker(trackerFilePath);
            uploadTracker.Delete();
        }

        // This API does the following checks before marking the async upload as complete.
        // 1. There should be no records in async upload table.
        // 2. There should not be any record in async upload exceptions table.
        public static bool IsReadyToCommit(string modelPath)
        {
            // Throws AsynchrousFileUploadException rather than returning false when any upload
            // failure has been recorded.
            return IsAsyncUploadFinished(GetModelTrackerFilePath(modelPath));
        }

        #endregion

        #region Private Member Functions

        // This routine checks async upload tables for completion.
        private static bool IsAsyncUploadFinished(string asyncTrackerFilePath)
        {
            // Only the status list is read inside the using block; the tracker is disposed before
            // the entries are examined.
            List<string> uploadStatus = null;
            using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(asyncTrackerFilePath))
            {
                uploadStatus = uploadTracker.FileUploadStatus();
            }

            // No entries, including a null list, means nothing is pending and no failure was
            // recorded.
            if (uploadStatus == null || uploadStatus.Count == 0)
            {
                return true;
            }
            else
            {
                // See if there are any records present in the exceptions table.
                // If yes, throw an exception.
                foreach (string statusEntry in uploadStatus)
                {
                    // An entry that starts with the exception delimiter marks a failed upload. The
                    // delimiter is cut off and the rest becomes the exception message. One failure
                    // is enough to throw, even while other uploads are still listed.
                    if (statusEntry.StartsWith(AsyncUploadTracker.sExceptionDelimiter))
                    {
                        throw new DataStorageUtility.Exceptions.AsynchrousFileUploadException(statusEntry.Remove(0, AsyncUploadTracker.sExceptionDelimiter.Length));
                    }
                }
            }

            // Entries remain but none is a failure, so uploads are still running.
            return false;
        }

        /// <summary>
        /// Opens the model tracker just for this query and reports whether the named file has an
        /// in-progress record.
        /// </summary>
        public static bool UploadAsyncToCentralInProgress(string fileName, string modelPath)
        {
            string modelAsyncTrackerFilePath = GetModelTrackerFilePath(modelPath);
            using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(modelAsyncTrackerFilePath))
            {
                if (uploadTracker.IsUploadInProgress(fileName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns once the work is queued, not when the upload ends; completion and failures are
        /// observed later through IsReadyToCommit.
        /// </summary>
        public static void UploadAsyncToCentral(ServiceSessionToken sessionToken, string fileName,
            string modelPath, string modelName)
        {
            LogUtility.logComment("UploadAsyncToCentral: Starting asynchronous upload for file: " + fileName);

            string filePath = Path.Combine(modelPath, fileName);
            string modelTrackerFilePath = GetModelTrackerFilePath(modelPath);
            // The record added below is what makes later calls wait. It is removed by the
            // whole-file worker, by UploadFinish on success, or by the catch block on failure.
            using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(modelTrackerFilePath))
            {
                string fileUploading = string.Empty;
                // Polls every 200 ms with no time limit, so uploads within one model run one after
                // another.
                while (uploadTracker.IsAnyUploadInProgress(out fileUploading))
                {
                    LogUtility.logComment("AsyncChunkFileTransfer: Upload of file(s): " + fileUploading + " is already in progress.");
                    Thread.Sleep(200);
                }

                // Update the async-upload table to indicate that upload is in progress.
                uploadTracker.AddFileInfo(fileName);
            }

            try
            {
                bool chunkAndTransfer = false;
                // Chunking is considered only when this server debug switch is on; otherwise every
                // file goes whole.
                if (ServerDebugMode.IsUploadDataInChunksEnabled())
                {
                    // With the defaults this is 1048576 bytes. A file of exactly that size is
                    // uploaded whole because the comparison is strict.
                    long minFileSizeToChunkFile = mChunksToStartChunking * mMinChunkSize;
                    FileInfo fi = new FileInfo(filePath);
                    if (fi.Length > minFileSizeToChunkFile && mMaxChunks > 1)
                    {
                        LogUtility.logComment("AsyncChunkFileTransfer: Ready to divide file - " + filePath);
                        chunkAndTransfer = true;
                    }
                }

                // actual upload call to Central Server
                if (chunkAndTransfer)
                {
                    // Divide the file into chunks
                    // Start the AsyncUpload per chunk
                    // Update the tracker table per chunk
                    UploadFileInChunks(filePath, sessionToken, modelName, modelTrackerFilePath);
                }
                else
                {
                    // The whole-file upload uses the model tracker, so its worker removes this
                    // file's model record itself when it finishes.
                    AsyncThreadFileModelInfo state = new AsyncThreadFileModelInfo(sessionToken,
                    filePath, modelName, modelTrackerFilePath);
                    ThreadPool.QueueUserWorkItem(UploadFile, state);
                }
            }
            catch (Exception ex)
            {
                // Failures on this thread land here, such as a missing file or an error while
                // writing chunk files. The exception entry makes IsReadyToCommit throw, and
                // removing the record ends the wait of other callers.
                LogUtility.logException(ex);
                using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(modelTrackerFilePath))
                {
                    uploadTracker.LogException(fileName);
                    uploadTracker.RemoveFileInfo(fileName);
                }
            }
        }

        /// <summary>
        /// Copies the file into numbered chunk files beside it and queues an upload for each chunk
        /// against the per-file tracker. It then queues UploadFinish with the whole file's MD5, the
        /// chunk size and the chunk names in order.
        /// </summary>
        private static void UploadFileInChunks(string filePath, ServiceSessionToken sessionToken,
            string modelName, string modelTrackerFilePath)
        {
            long chunkSize = 0;
            List<string> fileChunks = new List<string>();
            byte[] buffer = new byte[4096];

            string fileTrackerFilePath = GetFileTrackerFilePath(filePath);

            // Open the file:
            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Ceiling division spreads the file over at most mMaxChunks chunks. Example:
                // 10485760 bytes over 10 chunks gives 1048576, above the 256 KB minimum. A 2 MB
                // file over 10 chunks gives about 205 KB, so the 256 KB minimum applies and 8
                // chunks result.
                chunkSize = Math.Max(mMinChunkSize, (fs.Length + mMaxChunks - 1) / mMaxChunks);
                // Rounds up to a whole number of 4096-byte buffers: 300000 becomes 74 × 4096 =
                // 303104. Each chunk except the last therefore holds exactly chunkSize bytes.
                chunkSize = ((chunkSize + buffer.Length - 1) / buffer.Length) * buffer.Length;
                string fileName = Path.GetFileName(filePath);
                string fileDir = Path.GetDirectoryName(filePath);

                int chunkNum = 0;
                bool bReachedEof = false;

                do
                {
                    chunkNum++;
                    // Chunk names are the full file name plus a 1-based index, for example
                    // "data.bin_1", "data.bin_2".
                    string fileChunkName = fileName + "_" + chunkNum;
                    string chunkPath = Path.Combine(fileDir, fileChunkName);

                    // Create the file chunk:
                    long numBytesWritten = 0;
                    // FileMode.Create overwrites a chunk file left with the same name.
                    using (FileStream fileChunk = new FileStream(chunkPath, FileMode.Create, FileAccess.Write))
                    {
                        int totalBytesRead = 0;
                        do
                        {
                            // Read the chunk into the Buffer:
                            int bytesToRead = buffer.Length - totalBytesRead;
                            // Read may return fewer bytes than asked for, so the buffer is filled
                            // in pieces from offset totalBytesRead.
                            int readNow = fs.Read(buffer, totalBytesRead, bytesToRead);

                            // The buffer is now full and is written out below.
                            if (readNow == bytesToRead)
                            {
                                totalBytesRead += readNow;
                            }
                            else if (readNow == 0)
                            {
                                // No more data. Bytes already gathered by earlier partial reads
                                // are still written below.
                                bReachedEof = true;
                            }
                            else
                            {
                                // Partial read: keep filling the same buffer. The continue goes to
                                // the loop test, which is unchanged because nothing has been
                                // written yet.
                                totalBytesRead += readNow;
                                continue;
                            }
                            fileChunk.Write(buffer, 0, totalBytesRead);
                            numBytesWritten += totalBytesRead;
                            totalBytesRead = 0;
                        }
                        while (numBytesWritten < chunkSize && !bReachedEof);
                    }

                    // When the file length is an exact multiple of the chunk size, the last pass
                    // reads nothing; its empty chunk file is deleted, neither tracked nor uploaded.
                    if (numBytesWritten == 0)
                    {
                        // we might have reached out of range
                        File.Delete(chunkPath);
                        // Stops the outer loop; the end of file has already been reached.
                        break;
                    }

                    // Update the private async tracker for the file being uploaded (might not be required)
                    using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(fileTrackerFilePath))
                    {
                        // The chunk is recorded before its worker is queued, so the worker's
                        // removal in UploadFile always finds a record. UploadFinish cannot see an
                        // empty tracker while this chunk is pending.
                        uploadTracker.AddFileInfo(fileChunkName);
                    }

                    // Start asynchronous transfer of the file chunk:
                    AsyncThreadFileModelInfo state = new AsyncThreadFileModelInfo(sessionToken,
                        chunkPath, modelName, fileTrackerFilePath, true);

                    LogUtility.logComment(string.Format("AsyncChunkFileTransfer: Starting upload for file chunk #{0} ({1}KB) - {2}", 
                        chunkNum,
                        numBytesWritten/1024,
                        chunkPath));
                    // The list keeps chunk order, which is passed unchanged to the server's
                    // UploadFinish.
                    fileChunks.Add(fileChunkName);
                    // Chunk workers are marked to delete their chunk file after the attempt,
                    // whether it succeeds or fails.
                    ThreadPool.QueueUserWorkItem(UploadFile, state);
                }
                while (!bReachedEof);
            }

            LogUtility.logComment("AsyncChunkFileTransfer: Upload started for all the chunks. Starting Upload Finish");
            // The checksum covers the original file, read again on this thread after all chunks
            // are queued.
            AsyncThreadChunkFileUploadFinishInfo finishState = new AsyncThreadChunkFileUploadFinishInfo(sessionToken,
                filePath, modelName, modelTrackerFilePath, DataStorageUtils.calculateMD5ChecksumForFile(filePath),
                chunkSize, fileChunks);
            ThreadPool.QueueUserWorkItem(UploadFinish, finishState);
        }

        /// <summary>
        /// Runs on a pool thread and blocks while chunk uploads are pending. It then asks the
        /// server to assemble the chunks, or falls back to queuing a whole-file upload. Both paths
        /// end with the model record removed, either here or by the fallback worker.
        /// </summary>
        private static void UploadFinish(object stateInfo)
        {
            AsyncThreadChunkFileUploadFinishInfo state = stateInfo as AsyncThreadChunkFileUploadFinishInfo;
            string fileName = Path.GetFileName(state.FilePath);
            LogUtility.logComment("AsyncChunkFileTransfer: Starting upload finish for file: " + fileName);
            bool bSuccess = true;

            // Get async-tracker for chunks
            string fileTrackerFilePath = GetFileTrackerFilePath(state.FilePath);

            try
            {
                // 0.2s wait time between successive checks
                int waitPeriod = 200;

                // Ends either when the per-file tracker is empty, or early when
                // IsAsyncUploadFinished throws on the first recorded chunk failure, while other
                // chunks may still be uploading.
                while (!IsAsyncUploadFinished(fileTrackerFilePath))
                {
                    // Wait until all chunks are uploaded
                    Thread.Sleep(waitPeriod);
                }
            }
            catch (DataStorageUtility.Exceptions.AsynchrousFileUploadException ex)
            {
                LogUtility.logException(ex);
                // UploadFinish with fail. So upload original (file without chunks)
                LogUtility.logComment("AsyncChunkFileTransfer: FAIL. Trying to upload original file");
                bSuccess = false;
            }
            finally
            {
                // No point in tracking chunks anymore, so delete the async tracker
                // for it.
                DeleteTracker(fileTrackerFilePath);
            }

            if (bSuccess)
            {
                // Several worker threads may reach this check at once and each look the name up;
                // they write the same shared field.
                if (string.IsNullOrEmpty(mCentralServer))
                {
                    FileSync.GetCentralServerName(out mCentralServer);
                }
                try
                {
                    IDataService ds = ProxyGenerator.DataProxy(mCentralServer);

                    // This routine will assemble the chunks and store the original
                    // file on central server. For the chunks, it will call Resource
                    // Manager's DeleteFile
                    ds.UploadFinish(state.SessionToken, fileName, state.ModelName, state.CheckSum,
                        state.ChunkSize, state.ChunkFileList);
                }
                // A chunk fault, any other fault, a lost connection or a timeout all take the
                // fallback: an exception escaping this thread-pool thread would end the process.
                catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
                {
                    LogUtility.logException(ex);
                    // UploadFinish with fail. So upload original (file without chunks)
                    LogUtility.logComment("AsyncChunkFileTransfer: FAIL. Trying to upload original file");
                    bSuccess = false;
                }
            }

            if (bSuccess)
            {
                // Removing the model record added by UploadAsyncToCentral marks the file done for
                // IsReadyToCommit and lets waiting uploads start.
                LogUtility.logComment("AsyncChunkFileTransfer: Ending upload finish for file: " + fileName);
                // Update the tracker table per file after Finish is completed
                using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(state.ModelTrackerFilePath))
                {
                    uploadTracker.RemoveFileInfo(fileName);
                }
            }
            else
            {
                // The fallback uploads the original file against the model tracker, so that worker
                // records any failure where IsReadyToCommit sees it and removes the model record.
                AsyncThreadFileModelInfo wholeFileState = new AsyncThreadFileModelInfo(state.SessionToken,
                    state.FilePath, state.ModelName, state.ModelTrackerFilePath);
                LogUtility.logComment("AsyncChunkFileTransfer: Starting upload for original file - " + fileName);
                ThreadPool.QueueUserWorkItem(UploadFile, wholeFileState);
            }
        }

        /// <summary>
        /// Streams one file to the server in a single SynchronousUpload call. Any failure is
        /// written to the tracker named in the state, the file's record is removed in every case,
        /// and the file itself is deleted when the state asks for it. Used both for whole files and
        /// for chunks.
        /// </summary>
        private static void UploadFile(object stateInfo)
        {
            AsyncThreadFileModelInfo state = stateInfo as AsyncThreadFileModelInfo;
            string fileName = Path.GetFileName(state.FilePath);
            LogUtility.logComment("UploadAsyncToCentral: Starting THREAD for asynchronous upload for file: " + fileName);

            try
            {
                ServiceSessionToken sessionToken = state.SessionToken;
                if (string.IsNullOrEmpty(mCentralServer))
                {
                    FileSync.GetCentralServerName(out mCentralServer);
                }
                IDataService ds = ProxyGenerator.DataProxy(mCentralServer);

                // Open the file:
                using (FileStream fileStream = File.Open(state.FilePath, FileMode.Open, FileAccess.Read))
                {
                    SynchronousFileUploadMessage syncUploadMsg = 
                        new SynchronousFileUploadMessage()
                        {
                            ApplicationId = fileName + "|" + sessionToken.ToString(),
                            ScopingId = state.ModelName,
                            Attributes = new Dictionary<string, object>(),
                            ContentLength = fileStream.Length,
                            Stream = fileStream
                        };

                    // Blocks this pool thread until the server call returns or throws; the stream
                    // stays open for the whole call.
                    ds.SynchronousUpload(syncUploadMsg);

                    LogUtility.logComment("UploadAsyncToCentral: Ending THREAD for asynchronous upload for file: " + fileName);
                }
            }
            catch (Exception ex)
            {
                LogUtility.logComment("ERROR occurred while uploading file: " + state.FilePath + " asynchronously to central server");
                LogUtility.logException(ex);

                // Update the exceptions table, so that the main thread can throw the exceptions.
                using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(state.AsyncTrackerFilePath))
                {
                    // The exception entry is written before the record is removed in finally. A
                    // poller therefore never sees an empty tracker for a failed upload and wrongly
                    // reports success.
                    uploadTracker.LogException(fileName);
                }
            }
            finally
            {
                // Update the async-upload table to indicate that upload is finished
                using (AsyncUploadTracker uploadTracker = new AsyncUploadTracker(state.AsyncTrackerFilePath))
                {
                    uploadTracker.RemoveFileInfo(fileName);
                }
                // For chunks this runs after failures too, so a failed chunk leaves no file
                // behind; recovery relies on the whole-file fallback.
                if (state.DeleteFileAfterUpload)
                {
                    LogUtility.logComment("UploadAsyncToCentral: Deleting file - " + fileName);
                    File.Delete(state.FilePath);
                }
            }
        }
        #endregion
    }
}
