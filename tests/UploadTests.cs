/*
 * Tests AsyncFileUploadHelper, which uploads files from a local folder to central in the
 * background and records them in a tracker file in that folder. IsReadyToCommit on the folder
 * reports completion or throws for a failure. Uploads go whole by default. WithChunking adds
 * UploadDataInChunks=true to the shared DataStorage.ini, where MinChunkSizeKB=4 and MaxChunks=8
 * are already set, and restores the file afterwards. Folders and files placed on central in
 * advance force the chunk and assembly failures, and the trace recorded by TestEnvironment shows
 * which path the upload took.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DataStorageDataContract;
using DataStorageUtility.Exceptions;
using Xunit;
using static DataStorageDataSync.Tests.TestEnvironment;

namespace DataStorageDataSync.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// One token is shared by all the uploads in this class.
        /// </summary>
        private static readonly ServiceSessionToken sToken = new ServiceSessionToken("tester", Environment.MachineName, Guid.NewGuid().ToString());

        private static string NewUploadFolder()
        {
            // Each test gets its own folder under LocalRoot, so trackers from different tests
            // never share a folder.
            string folder = Path.Combine(LocalRoot, "uploads", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Polls IsReadyToCommit until it is true; a failed upload makes it throw.
        /// </summary>
        private static void WaitUntilReadyToCommit(string folder)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!AsyncFileUploadHelper.IsReadyToCommit(folder))
            {
                // An exception from IsReadyToCommit is not caught here, so it leaves this method;
                // the failure tests rely on that.
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "the upload did not finish");
                Thread.Sleep(100);
            }
        }

        private static void WithChunking(Action upload)
        {
            string ini = Path.Combine(LocalRoot, "DataStorage.ini");
            // The exact text is saved so that the finally block can restore it and later tests
            // upload whole files again.
            string settings = File.ReadAllText(ini);
            // WriteAllLines ended the file with a newline, so the flag goes on a line of its own.
            File.AppendAllText(ini, "UploadDataInChunks=true\n");
            try
            {
                upload();
            }
            finally
            {
                File.WriteAllText(ini, settings);
            }
        }

        [Fact]
        public void UploadAsyncToCentral_OfASmallFile_ArrivesOnCentral()
        {
            string folder = NewUploadFolder(), modelPath = NewModelPath();
            byte[] bytes = RandomBytes(5000);
            File.WriteAllBytes(Path.Combine(folder, "Walls.0001.dat"), bytes);

            AsyncFileUploadHelper.UploadAsyncToCentral(sToken, "Walls.0001.dat", folder, modelPath);
            WaitUntilReadyToCommit(folder);

            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(DataFolderPath(CentralRoot, modelPath), "Walls.0001.dat")));
            // Once the folder is ready, the file no longer counts as in progress.
            Assert.False(AsyncFileUploadHelper.UploadAsyncToCentralInProgress("Walls.0001.dat", folder));
        }

        [Fact]
        public void UploadAsyncToCentral_InChunks_ArrivesWholeAndLeavesNoChunksOrFileTracker()
        {
            string folder = NewUploadFolder(), modelPath = NewModelPath();
            // 4096 * 4 * 5 + 123 = 82,043 bytes, far above the 4 KB minimum chunk size, with a
            // remainder that is not a whole number of KB.
            byte[] bytes = RandomBytes(4096 * 4 * 5 + 123);
            string filePath = Path.Combine(folder, "Big.0001.dat");
            File.WriteAllBytes(filePath, bytes);

            WithChunking(() =>
            {
                AsyncFileUploadHelper.UploadAsyncToCentral(sToken, "Big.0001.dat", folder, modelPath);
                WaitUntilReadyToCommit(folder);
            });

            // This trace line shows that the chunked path ran to its end rather than falling back.
            Assert.Contains("AsyncChunkFileTransfer: Ending upload finish for file: Big.0001.dat", TraceText);
            string centralFolder = DataFolderPath(CentralRoot, modelPath);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(centralFolder, "Big.0001.dat")));
            // Central holds only the assembled file; no chunk files are left there.
            Assert.Equal(new[] { Path.Combine(centralFolder, "Big.0001.dat") }, Directory.GetFiles(centralFolder));
            // Locally only the source file and the folder's tracker remain.
            Assert.Equal(new[] { filePath, AsyncFileUploadHelper.GetModelTrackerFilePath(folder) }, Directory.GetFiles(folder));
        }

        [Fact]
        public void UploadAsyncToCentral_WhenAChunkFails_FallsBackToTheWholeFile()
        {
            string folder = NewUploadFolder(), modelPath = NewModelPath();
            byte[] bytes = RandomBytes(4096 * 4 * 5 + 7);
            File.WriteAllBytes(Path.Combine(folder, "Big.0002.dat"), bytes);
            // A folder in the chunk's place on central makes that chunk's upload fail.
            Directory.CreateDirectory(Path.Combine(DataFolderPath(CentralRoot, modelPath), "Big.0002.dat_2"));

            WithChunking(() =>
            {
                AsyncFileUploadHelper.UploadAsyncToCentral(sToken, "Big.0002.dat", folder, modelPath);
                WaitUntilReadyToCommit(folder);
            });

            // The trace shows that the whole file was sent after the chunk failed, and the next
            // line checks that it arrived intact.
            Assert.Contains("AsyncChunkFileTransfer: Starting upload for original file - Big.0002.dat", TraceText);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(DataFolderPath(CentralRoot, modelPath), "Big.0002.dat")));
        }

        [Fact]
        public void UploadAsyncToCentral_WhenCentralCannotAssembleTheChunks_FallsBackAndReportsTheFailure()
        {
            string folder = NewUploadFolder(), modelPath = NewModelPath();
            File.WriteAllBytes(Path.Combine(folder, "Big.0003.dat"), RandomBytes(4096 * 4 * 5 + 9));
            // A folder in the file's place on central makes the assembly, and then the whole-file
            // upload, fail with a plain fault.
            Directory.CreateDirectory(Path.Combine(DataFolderPath(CentralRoot, modelPath), "Big.0003.dat"));

            WithChunking(() =>
            {
                AsyncFileUploadHelper.UploadAsyncToCentral(sToken, "Big.0003.dat", folder, modelPath);
                // The failure surfaces from polling, not from the call that started the upload,
                // and the exception's message is the file name.
                Assert.Equal("Big.0003.dat", Assert.Throws<AsynchrousFileUploadException>(() => WaitUntilReadyToCommit(folder)).Message);
            });

            // The whole-file upload was still tried before the failure was reported.
            Assert.Contains("AsyncChunkFileTransfer: Starting upload for original file - Big.0003.dat", TraceText);
        }

        [Fact]
        public void IsReadyToCommit_ThrowsForAFailedUploadUntilTheTrackerIsDeleted()
        {
            string folder = NewUploadFolder();
            // A folder with no uploads counts as ready.
            Assert.True(AsyncFileUploadHelper.IsReadyToCommit(folder));

            // No such file exists in the folder, so this upload fails.
            AsyncFileUploadHelper.UploadAsyncToCentral(sToken, "Missing.0001.dat", folder, NewModelPath());

            AsynchrousFileUploadException e = Assert.Throws<AsynchrousFileUploadException>(() => WaitUntilReadyToCommit(folder));
            Assert.Equal("Missing.0001.dat", e.Message);
            // Deleting the tracker clears the recorded failure, and the folder is ready again.
            AsyncFileUploadHelper.DeleteTracker(AsyncFileUploadHelper.GetModelTrackerFilePath(folder));
            Assert.True(AsyncFileUploadHelper.IsReadyToCommit(folder));
        }
    }
}
