/*
 * Tests FileSync, which serves a model's data files from the local cache and downloads them from
 * central when they are missing. Before a file is read or fetched, GetFileSyncStatus claims it.
 * The first caller gets FileSyncMarkedInProgress, later callers get FileSyncInProgress, and
 * MarkFileSyncCompleted releases the claim. Tests that claim a file without finishing release it
 * themselves. The one test that shortens FileSync's static retry settings restores them
 * afterwards.
 */
using System.IO;
using System.ServiceModel;
using Xunit;
using static DataStorageDataSync.Tests.TestEnvironment;

namespace DataStorageDataSync.Tests
{
    public class FileSyncTests
    {
        [Fact]
        public void GetFile_CachedFile_IsServedFromTheLocalCache()
        {
            byte[] bytes = RandomBytes(3000);
            // The model path is new, so central has no copy of this file and the bytes can only
            // come from the local cache.
            string folder = DataFolder(LocalRoot, NewModelPath(), ("Walls.0001.dat", bytes));

            Assert.Equal(bytes, ReadAll(FileSync.GetFile(Path.Combine(folder, "Walls.0001.dat")).Stream));
        }

        [Fact]
        public void GetFile_FileOnlyOnCentral_IsDownloadedCachedAndThenServedLocally()
        {
            string modelPath = NewModelPath();
            byte[] bytes = RandomBytes(70000);
            DataFolder(CentralRoot, modelPath, ("Walls.0002.dat", bytes));
            // Only the local path is computed here; nothing is created locally before GetFile.
            string folder = DataFolderPath(LocalRoot, modelPath);
            string filePath = Path.Combine(folder, "Walls.0002.dat");

            Assert.Equal(bytes, ReadAll(FileSync.GetFile(filePath).Stream));

            // The download also leaves a full copy in the local cache, the folder has no file
            // still syncing, and the file's status is completed.
            Assert.Equal(bytes, File.ReadAllBytes(filePath));
            Assert.False(FileSync.IsAnyFileCurrentlySyncing(folder));
            Assert.Equal(SyncStatus.FileSyncCompleted, FileSync.GetFileSyncStatus(filePath));
        }

        [Fact]
        public void GetFile_FileMissingOnCentral_ThrowsAndReleasesItsClaim()
        {
            string folder = DataFolderPath(LocalRoot, NewModelPath());
            string filePath = Path.Combine(folder, "Walls.0003.dat");

            // The file is on neither side, so the download from central throws.
            Assert.ThrowsAny<CommunicationException>(() => FileSync.GetFile(filePath));

            // No partial file is left behind, and the failed call's claim is released.
            Assert.False(File.Exists(filePath));
            Assert.False(FileSync.IsAnyFileCurrentlySyncing(folder));
            // Because the earlier claim was released, this call claims the file afresh, and the
            // next line releases that new claim.
            Assert.Equal(SyncStatus.FileSyncMarkedInProgress, FileSync.GetFileSyncStatus(filePath));
            FileSync.MarkFileSyncCompleted("Walls.0003.dat", folder);
        }

        [Fact]
        public void DownloadFileFromCentralServer_OverALongerStaleCopy_LeavesCentralsBytesOnly()
        {
            string modelPath = NewModelPath();
            byte[] bytes = RandomBytes(2000);
            DataFolder(CentralRoot, modelPath, ("Walls.0004.dat", bytes));
            string filePath = Path.Combine(DataFolderPath(LocalRoot, modelPath), "Walls.0004.dat");
            // The file is claimed first, as GetFile does before it downloads.
            Assert.Equal(SyncStatus.FileSyncMarkedInProgress, FileSync.GetFileSyncStatus(filePath));
            // A 5000-byte stale copy, longer than central's 2000 bytes, so any leftover tail of it
            // would show in the result.
            File.WriteAllBytes(filePath, RandomBytes(5000));

            Assert.Equal(bytes, ReadAll(FileSync.DownloadFileFromCentralServer(filePath).Stream));
        }

        [Fact]
        public void GetFileSyncStatus_FirstCallerClaimsTheFileAndOthersWaitForIt()
        {
            string folder = DataFolderPath(LocalRoot, NewModelPath());
            string filePath = Path.Combine(folder, "Doors.0001.dat");
            // These are static and shared by every test, so they are saved here and restored in
            // finally.
            int retryCount = FileSync.s_iRetryCount, sleepTime = FileSync.s_iSleepTimeBetweenRetry;
            // Two retries 10 ms apart make the waiting GetFile below give up quickly.
            FileSync.s_iRetryCount = 2;
            FileSync.s_iSleepTimeBetweenRetry = 10;
            try
            {
                Assert.Equal(SyncStatus.FileSyncMarkedInProgress, FileSync.GetFileSyncStatus(filePath));
                Assert.Equal(SyncStatus.FileSyncInProgress, FileSync.GetFileSyncStatus(filePath));
                // The file is still claimed, so GetFile waits through its retries and then throws
                // with the status it last saw.
                FileSyncStatusException e = Assert.Throws<FileSyncStatusException>(() => FileSync.GetFile(filePath));
                Assert.Equal(SyncStatus.FileSyncInProgress, e.SyncStat);
                Assert.True(FileSync.IsAnyFileCurrentlySyncing(folder));

                // The release takes the file name and the folder separately.
                FileSync.MarkFileSyncCompleted("Doors.0001.dat", folder);

                Assert.False(FileSync.IsAnyFileCurrentlySyncing(folder));
            }
            finally
            {
                FileSync.s_iRetryCount = retryCount;
                FileSync.s_iSleepTimeBetweenRetry = sleepTime;
            }
        }

        [Fact]
        public void GetCentralServerName_ReadsTheSettings()
        {
            string name;

            // DATASTORAGE_ROOT points at LocalRoot, whose DataStorage.ini was written with
            // CentralServer=localhost:<port>.
            Assert.True(FileSync.GetCentralServerName(out name));
            Assert.Equal("localhost:" + Central.Port, name);
        }
    }
}
