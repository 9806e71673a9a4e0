using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using DataStorage.Data;
using DataStorage.Data.ServiceContracts;
using DataStorageDataContract;
using Xunit;
using static DataStorageDataSync.Tests.TestEnvironment;

namespace DataStorageDataSync.Tests
{
    public class CentralServerTests
    {
        /// <summary>
        /// Every call gets a new GUID as its last argument, so no two tokens share one.
        /// </summary>
        private static ServiceModelSessionToken Token(string modelPath)
        {
            return new ServiceModelSessionToken(modelPath, "tester", Environment.MachineName, Guid.NewGuid().ToString());
        }

        [Fact]
        public void GetListOfModelDataFiles_AnswersCentralsListAndDumpsLocalFoldersByStatus()
        {
            string modelPath = NewModelPath();
            DataFolder(CentralRoot, modelPath, ("a.dat", new byte[1]), ("b.dat", new byte[2]));
            ArrayList files;

            // Central holds a.dat and b.dat, so both names must come back.
            Assert.True(FileDownloadManager.GetListOfModelDataFiles(Token(modelPath), out files));
            // Sorted so that the assertion does not depend on the order of the returned list.
            files.Sort();
            Assert.Equal(new[] { "a.dat", "b.dat" }, files.ToArray());

            // This model has a local data folder but nothing on central; the call fails and the
            // local model folder above the data folder is removed.
            string missingModel = NewModelPath();
            string missingLocal = Path.GetDirectoryName(DataFolder(LocalRoot, missingModel, ("x.dat", new byte[1])));
            Assert.False(FileDownloadManager.GetListOfModelDataFiles(Token(missingModel), out files));
            Assert.False(Directory.Exists(missingLocal));

            // This time central has the model folder but no data folder; the call fails, the local
            // data folder goes and its empty parent stays.
            string corruptModel = NewModelPath();
            Directory.CreateDirectory(Path.GetDirectoryName(DataFolderPath(CentralRoot, corruptModel)));
            string corruptLocal = Path.GetDirectoryName(DataFolder(LocalRoot, corruptModel, ("x.dat", new byte[1])));
            Assert.False(FileDownloadManager.GetListOfModelDataFiles(Token(corruptModel), out files));
            Assert.Empty(Directory.GetFileSystemEntries(corruptLocal));
        }

        [Fact]
        public void StreamVersions_AreReadFromCentralsStreamFileNames()
        {
            string modelPath = NewModelPath();
            // The names mix a one-number version (0002) and two-number versions (0001.0005,
            // 0001.0007) for Walls, plus an unrelated Doors stream.
            DataFolder(CentralRoot, modelPath, ("Walls.0002.dat", new byte[1]), ("Walls.0001.0005.dat", new byte[1]),
                ("Walls.0001.0007.dat", new byte[1]), ("Doors.0009.dat", new byte[1]));
            ServiceModelSessionToken token = Token(modelPath);
            VersionNumber earliest;

            VersionNumber latest = FileDownloadManager.LatestStreamVersion(token, "Walls");
            Assert.Equal((1, 7), (latest.Major, latest.Minor));
            latest = FileDownloadManager.LatestAndEarliestStreamVersions(token, "Walls", out earliest);
            Assert.Equal((1, 7), (latest.Major, latest.Minor));
            // The one-number name Walls.0002.dat reads as Major -1, Minor 2, which is earlier than
            // 1.5 and 1.7.
            Assert.Equal((-1, 2), (earliest.Major, earliest.Minor));
            Assert.Equal("Walls.0001.0005.dat", FileDownloadManager.GetStreamFileNamesForVersion(token, "Walls", new VersionNumber(1, 5)));
            // A stream with no files on central answers (-1, -1).
            VersionNumber none = FileDownloadManager.LatestStreamVersion(token, "Roofs");
            Assert.Equal((-1, -1), (none.Major, none.Minor));
        }

        [Fact]
        public void DataProxy_NeedsAHostAndBracketsABareIPv6Literal()
        {
            // An empty host gives no usable endpoint.
            Assert.Throws<EndpointNotFoundException>(() => ProxyGenerator.DataProxy(""));

            // A bare IPv6 literal must be put in brackets before it can be a URI host.
            IClientChannel channel = (IClientChannel)ProxyGenerator.DataProxy("::1");
            Assert.Equal("[::1]", channel.RemoteAddress.Uri.Host);
            // Abort tears the channel down at once and sends no close exchange to a server that
            // was never called.
            channel.Abort();
        }

        [Fact]
        public void CallWhileCentralIsDown_Throws_AndTheNextCallAfterItReturnsSucceeds()
        {
            ServiceModelSessionToken token = Token(NewModelPath());
            // A first call while central is up; its result is not checked.
            FileDownloadManager.LatestStreamVersion(token, "Walls");

            Central.Stop();
            try
            {
                Assert.ThrowsAny<CommunicationException>(() => FileDownloadManager.LatestStreamVersion(token, "Walls"));
            }
            finally
            {
                // Restarted in finally so that later tests still find central even if the
                // assertion fails.
                Central.Start();
            }

            // Once central is back, the next call succeeds; the fresh model has no Walls files, so
            // it gives Minor -1.
            Assert.Equal(-1, FileDownloadManager.LatestStreamVersion(token, "Walls").Minor);
        }

        [Fact]
        public void ServiceKeepAlive_KeepsTheChannelWhileCentralAnswers_AndAbortsItWhenCentralStops()
        {
            IDataService proxy = ProxyGenerator.DataProxy("localhost:" + Central.Port);
            IClientChannel channel = (IClientChannel)proxy;
            using (ServiceKeepAlive keepAlive = new ServiceKeepAlive(channel))
            {
                // After 14 seconds with central answering, the channel must still be open.
                Thread.Sleep(14000);
                Assert.Equal(CommunicationState.Opened, channel.State);

                Central.Stop();
                try
                {
                    Stopwatch waited = Stopwatch.StartNew();
                    // Polls every 200 ms for up to 40 seconds until the channel leaves Opened.
                    while (channel.State == CommunicationState.Opened && waited.Elapsed < TimeSpan.FromSeconds(40))
                    {
                        Thread.Sleep(200);
                    }
                    // The channel must end Closed, not Faulted.
                    Assert.Equal(CommunicationState.Closed, channel.State);
                }
                finally
                {
                    Central.Start();
                }
            }
        }
    }
}
