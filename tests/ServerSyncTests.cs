using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;
using static DataStorageDataSync.Tests.TestEnvironment;

namespace DataStorageDataSync.Tests
{
    public class ServerSyncTests
    {
        private static string CurrentCentralServer
        {
            // Matches what the settings give as the central server name.
            get { return "localhost:" + Central.Port; }
        }

        [Fact]
        public void SyncToServer_MakesTheCachedModelHoldExactlyCentralsFiles()
        {
            string modelPath = NewModelPath();
            // "kept" is on both sides, "missing" only on central, and Extra only in the local
            // cache.
            byte[] kept = RandomBytes(100), missing = RandomBytes(40000);
            DataFolder(CentralRoot, modelPath, ("Walls.0001.dat", kept), ("Walls.0002.dat", missing));
            string cached = DataFolder(LocalRoot, modelPath, ("Walls.0001.dat", kept), ("Extra.0001.dat", RandomBytes(10)));

            string output = RunExample(LocalRoot);

            // The file only on central is logged as a MISS and downloaded.
            Assert.Contains("AutoSync: MISS (failed to find local copy of file Walls.0002.dat", output);
            // Ordinal order fixes the expected sequence. FileSync.db3 stays in the folder, and
            // Extra, absent on central, must be gone.
            Assert.Equal(new[] { "FileSync.db3", "Walls.0001.dat", "Walls.0002.dat" },
                Directory.GetFiles(cached).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(missing, File.ReadAllBytes(Path.Combine(cached, "Walls.0002.dat")));
            Assert.False(FileSync.IsAnyFileCurrentlySyncing(cached));
        }

        [Theory]
        [InlineData(ServerSync.CacheStatusValue.Open)]
        [InlineData(ServerSync.CacheStatusValue.Locked)]
        public void SyncToServer_AfterAnotherCentralServerOrALockedCache_EmptiesTheCache(ServerSync.CacheStatusValue lastStatus)
        {
            string modelPath = NewModelPath();
            DataFolder(CentralRoot, modelPath, ("Walls.0001.dat", new byte[1]));
            string cached = DataFolder(LocalRoot, modelPath, ("Walls.0001.dat", new byte[1]));
            // The cache is recorded as last used with another server. Both Open and Locked must
            // empty it, and the record must then name the current server as Open.
            ServerSync.UpdateLastUsedCentralServerNameAndCacheStatus("OtherCentral", lastStatus, CurrentCentralServer);

            RunExample(LocalRoot);

            Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(cached)));
            string name;
            ServerSync.CacheStatusValue status;
            ServerSync.GetLastUsedCentralServerNameAndCacheStatus(out name, out status, CurrentCentralServer);
            Assert.Equal((CurrentCentralServer, ServerSync.CacheStatusValue.Open), (name, status));
        }

        [Fact]
        public void SyncToServer_WhenTheCentralServerNameCannotBeRead_KeepsTheCache()
        {
            string modelPath = NewModelPath();
            DataFolder(CentralRoot, modelPath, ("Walls.0001.dat", new byte[1]));
            // A separate storage root, so blanking its DataStorage.ini cannot disturb other tests.
            string storageRoot = NewStorageRoot(CurrentCentralServer);
            string cached = DataFolder(storageRoot, modelPath, ("Walls.0001.dat", new byte[1]));
            // The first run syncs normally; the ini is blanked only after it, so the second run
            // cannot read the server name.
            RunExample(storageRoot);
            File.WriteAllText(Path.Combine(storageRoot, "DataStorage.ini"), "");

            RunExample(storageRoot);

            Assert.True(File.Exists(Path.Combine(cached, "Walls.0001.dat")));
        }

        [Fact]
        public void SyncToServer_OnTheCentralServerItself_RemovesTheCacheAndDownloadsNothing()
        {
            string modelPath = NewModelPath();
            DataFolder(CentralRoot, modelPath, ("Walls.0001.dat", new byte[1]));
            // The storage root names this machine's own host as the central server.
            string storageRoot = NewStorageRoot(System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName);
            string cached = DataFolder(storageRoot, modelPath);

            string output = RunExample(storageRoot);

            // The model's cache folder is removed, not just emptied, and nothing is downloaded.
            Assert.False(Directory.Exists(Path.GetDirectoryName(cached)));
            Assert.DoesNotContain("MISS", output);
        }

        [Fact]
        public void LastUsedCentralServerStore_RoundTrips_AndLockingLeavesOnlyTheLockingServer()
        {
            ServerSync.UpdateLastUsedCentralServerNameAndCacheStatus("First", ServerSync.CacheStatusValue.Open, CurrentCentralServer);
            ServerSync.UpdateLastUsedCentralServerNameAndCacheStatus("Second", ServerSync.CacheStatusValue.Open, CurrentCentralServer);
            string name;
            ServerSync.CacheStatusValue status;
            ServerSync.GetLastUsedCentralServerNameAndCacheStatus(out name, out status, CurrentCentralServer);
            Assert.Equal(("Second", ServerSync.CacheStatusValue.Open), (name, status));

            // After two Open rows, a Locked update must leave a single row naming the locking
            // server.
            ServerSync.UpdateLastUsedCentralServerNameAndCacheStatus("Third", ServerSync.CacheStatusValue.Locked, CurrentCentralServer);

            ServerSync.GetLastUsedCentralServerNameAndCacheStatus(out name, out status, CurrentCentralServer);
            Assert.Equal(("Third", ServerSync.CacheStatusValue.Locked), (name, status));
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=\"" + Path.Combine(LocalRoot, "LocalServer_Cache.db3") + "\""))
            using (SQLiteCommand count = new SQLiteCommand("SELECT COUNT(*) FROM LastUsedCentralServerAndCacheStatus", connection))
            {
                connection.Open();
                Assert.Equal(1L, count.ExecuteScalar());
            }
            // Restores the shared record for later tests: Locked first to collapse it to one row
            // for the current server, then Open.
            ServerSync.UpdateLastUsedCentralServerNameAndCacheStatus(CurrentCentralServer, ServerSync.CacheStatusValue.Locked, CurrentCentralServer);
            ServerSync.UpdateLastUsedCentralServerNameAndCacheStatus(CurrentCentralServer, ServerSync.CacheStatusValue.Open, CurrentCentralServer);
        }

        [Fact]
        public void ParseFileNameWithVersionAndExtension_ReadsStreamNameAndVersions()
        {
            int major, minor;

            // A name with no stream part maps to "ElementStream"; a single number is the minor
            // version, with major -1.
            Assert.Equal("ElementStream", ServerSync.ParseFileNameWithVersionAndExtension("0012_.rws", out major, out minor));
            Assert.Equal((-1, 12), (major, minor));
            Assert.Equal("Walls", ServerSync.ParseFileNameWithVersionAndExtension("Walls.0003.dat", out major, out minor));
            Assert.Equal((-1, 3), (major, minor));
            Assert.Equal("Walls", ServerSync.ParseFileNameWithVersionAndExtension("Walls.0002.0004.dat", out major, out minor));
            Assert.Equal((2, 4), (major, minor));
        }
    }
}
