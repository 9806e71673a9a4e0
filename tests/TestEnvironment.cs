using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CentralServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStorageDataSync.Tests
{
    /// <summary>
    /// One storage root for the library in this process and one in-process central server
    /// stand-in for the whole run: the library caches the central server name in static state.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string LocalRoot;
        public static readonly string CentralRoot;
        public static readonly CentralServerHost Central;
        private static readonly RecordingListener sTrace = new RecordingListener();
        private static readonly string sTestRoot = Path.Combine(Path.GetTempPath(), "DataStorageDataSyncTests", Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            CentralRoot = Path.Combine(sTestRoot, "central");
            Directory.CreateDirectory(CentralRoot);
            Central = new CentralServerHost(CentralRoot, 0);
            Central.Start();
            Trace.Listeners.Add(sTrace);
            LocalRoot = NewStorageRoot("localhost:" + Central.Port);
            Environment.SetEnvironmentVariable("DATASTORAGE_ROOT", LocalRoot);
        }

        /// <summary>
        /// What the library and the stand-in in this process have traced so far.
        /// </summary>
        public static string TraceText
        {
            get { return sTrace.Text; }
        }

        private sealed class RecordingListener : TraceListener
        {
            private readonly StringBuilder mText = new StringBuilder();

            public string Text
            {
                get { lock (mText) { return mText.ToString(); } }
            }

            public override void Write(string message)
            {
                lock (mText) { mText.Append(message); }
            }

            public override void WriteLine(string message)
            {
                lock (mText) { mText.AppendLine(message); }
            }
        }

        /// <summary>
        /// A storage root whose settings name the central server; uploads chunk at 4 KB.
        /// </summary>
        public static string NewStorageRoot(string centralServer)
        {
            string root = Path.Combine(sTestRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllLines(Path.Combine(root, "DataStorage.ini"), new[]
            {
                "CentralServer=" + centralServer,
                "MinChunkSizeKB=4",
                "MaxChunks=8",
            });
            return root;
        }

        /// <summary>
        /// Runs the example program on a storage root, as a user does: ServerSync waits for an idle
        /// thread pool, which the test host never has. Answers what it printed.
        /// </summary>
        public static string RunExample(string storageRoot, params string[] paths)
        {
            string example = Path.Combine(AppContext.BaseDirectory.Replace(
                Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + "example" + Path.DirectorySeparatorChar), "Example.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(example);
            foreach (string path in paths)
            {
                start.ArgumentList.Add(path);
            }
            start.Environment["DATASTORAGE_ROOT"] = storageRoot;
            using (Process process = Process.Start(start))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the example did not end");
                Assert.True(process.ExitCode == 0, output + error.Result);
                return output;
            }
        }

        public static string NewModelPath()
        {
            return "Proj\\Model" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The model's data folder under a root, with the given files (name, bytes) written in it.
        /// </summary>
        public static string DataFolder(string root, string modelPath, params (string Name, byte[] Bytes)[] files)
        {
            string folder = DataFolderPath(root, modelPath);
            Directory.CreateDirectory(folder);
            foreach ((string name, byte[] bytes) in files)
            {
                File.WriteAllBytes(Path.Combine(folder, name), bytes);
            }
            return folder;
        }

        public static string DataFolderPath(string root, string modelPath)
        {
            return Path.Combine(root, modelPath.Replace('\\', '/'), DataStorageUtility.DataStorageUtils.modelDataFolderName());
        }

        public static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        public static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
