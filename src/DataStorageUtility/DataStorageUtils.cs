using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using DataStorageUtility.Logging;

namespace DataStorageUtility
{
    /// <summary>
    /// Storage layout, settings, proxy and file helpers shared by the sync classes. The storage
    /// root comes from DATASTORAGE_ROOT; the other settings are key=value lines in DataStorage.ini
    /// in that root, read when needed.
    /// </summary>
    public static class DataStorageUtils
    {
        public static bool RevitCentralServerServerNameInitialized = false;
        public static string RevitCentralServerName = null;

        private static readonly Dictionary<string, Mutex> sMutexes = new Dictionary<string, Mutex>();

        public static NetTcpBinding GetTcpStreamingBinding()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.TransferMode = TransferMode.Streamed;
            binding.MaxReceivedMessageSize = long.MaxValue;
            return binding;
        }

        /// <summary>
        /// True only for a bare IPv6 literal; a bracketed one, with or without a port, is already
        /// fit for a URI.
        /// </summary>
        public static bool isPrimaryIPv6Address(string host)
        {
            IPAddress address;
            return !host.StartsWith("[") && IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetworkV6;
        }

        public static void CloseProxy(ref IClientChannel proxy)
        {
            if (proxy == null)
            {
                return;
            }
            try
            {
                if (proxy.State == CommunicationState.Faulted)
                {
                    proxy.Abort();
                }
                else
                {
                    proxy.Close();
                }
            }
            catch (Exception)
            {
                proxy.Abort();
            }
            proxy = null;
        }

        public static void AbortProxy(ref IClientChannel proxy)
        {
            if (proxy != null)
            {
                proxy.Abort();
            }
            proxy = null;
        }

        public static string getDefaultStoragePath()
        {
            return Environment.GetEnvironmentVariable("DATASTORAGE_ROOT") ?? string.Empty;
        }

        public static string modelDataFolderName()
        {
            return "ModelData";
        }

        public static string SyncDatabaseName()
        {
            return "FileSync.db3";
        }

        public static string getElementStreamName()
        {
            return "ElementStream";
        }

        public static void getListOfCachedModelDataFolders(out ArrayList folders)
        {
            folders = new ArrayList();
            string root = getDefaultStoragePath();
            if (Directory.Exists(root))
            {
                folders.AddRange(Directory.GetDirectories(root, modelDataFolderName(), SearchOption.AllDirectories));
            }
        }

        /// <summary>
        /// The local model folder for a central model path; a backslash in it is a separator.
        /// </summary>
        public static string getModelStoragePathUsingModelPath(string modelPath)
        {
            return Path.Combine(getDefaultStoragePath(), modelPath.Replace('\\', '/').TrimStart('/'));
        }

        public static string getModelDataPathUsingModelPath(string modelStoragePath)
        {
            return Path.Combine(modelStoragePath, modelDataFolderName());
        }

        /// <summary>
        /// Deletes the folder with all it holds and, when bRecreate, creates it again empty.
        /// </summary>
        public static bool dumpFolder(string folder, bool bRecreate)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                if (bRecreate)
                {
                    Directory.CreateDirectory(folder);
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtility.logException(e);
                return false;
            }
        }

        /// <summary>
        /// "root/Proj/Model/data folder/file" gives "Model".
        /// </summary>
        public static string getModelNameFromModelDataFilePath(string path)
        {
            return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path)));
        }

        /// <summary>
        /// The file's path on central: its path relative to the storage root.
        /// </summary>
        public static string getBackUpStreamPathFromFilePath(string localFilePath)
        {
            return Path.GetRelativePath(getDefaultStoragePath(), localFilePath);
        }

        /// <summary>
        /// One Mutex object per name, shared by every caller in this process.
        /// </summary>
        public static Mutex getMutexWithGivenName(string name)
        {
            lock (sMutexes)
            {
                Mutex mutex;
                if (!sMutexes.TryGetValue(name, out mutex))
                {
                    try
                    {
                        mutex = new Mutex(false, name);
                    }
                    catch (Exception e)
                    {
                        LogUtility.logException(e);
                        return null;
                    }
                    sMutexes[name] = mutex;
                }
                return mutex;
            }
        }

        /// <summary>
        /// Creates an empty database file, and its folder when missing.
        /// </summary>
        public static void CreateSQLiteFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.Data.SQLite.SQLiteConnection.CreateFile(path);
        }

        public static string calculateMD5ChecksumForFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToHexString(MD5.HashData(stream));
            }
        }

        /// <summary>
        /// Sets each value that the settings hold and leaves the other as it is.
        /// </summary>
        public static void getChunkingParameters(ref long minChunkSizeKB, ref long maxChunks)
        {
            long value;
            if (long.TryParse(ReadSetting("MinChunkSizeKB"), out value))
            {
                minChunkSizeKB = value;
            }
            if (long.TryParse(ReadSetting("MaxChunks"), out value))
            {
                maxChunks = value;
            }
        }

        /// <summary>
        /// Reads the CentralServer setting (host or host:port); with none, the name stays
        /// uninitialized.
        /// </summary>
        public static void initializeCentralServerName()
        {
            string centralServer = ReadSetting("CentralServer");
            if (!string.IsNullOrEmpty(centralServer))
            {
                RevitCentralServerName = centralServer;
                RevitCentralServerServerNameInitialized = true;
            }
        }

        /// <summary>
        /// The value of key in DataStorage.ini in the storage root, or null when the file or the
        /// key is missing.
        /// </summary>
        internal static string ReadSetting(string key)
        {
            string iniPath = Path.Combine(getDefaultStoragePath(), "DataStorage.ini");
            if (!File.Exists(iniPath))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(iniPath))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && line.Substring(0, separator).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(separator + 1).Trim();
                }
            }
            return null;
        }
    }
}
