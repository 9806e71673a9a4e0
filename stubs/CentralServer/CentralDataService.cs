// Stand-in for the central server's data service: serves a folder laid out like the local cache,
// <folder>/<model path>/<model data folder>/<files>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;
using DataStorage.Data;
using DataStorage.Data.ServiceContracts;
using DataStorageDataContract;
using DataStorageDataSync;
using DataStorageUtility;

namespace CentralServer
{
    public class CentralDataService : IDataService
    {
        private readonly string mRoot;

        public CentralDataService(string root)
        {
            mRoot = root;
        }

        public bool IsServiceAlive(ServiceSessionToken sessionToken)
        {
            return true;
        }

        public FileDownloadMessageStream DownloadFile(FileDownloadMessage request)
        {
            return new FileDownloadMessageStream { Stream = File.OpenRead(PathOnCentral(request.FilePath)) };
        }

        public ValidationStatus GetListOfModelDataFiles(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles)
        {
            modelDataFiles = new ArrayList();
            if (!Directory.Exists(PathOnCentral(sessionToken.ModelPath)))
            {
                return ValidationStatus.ModelDoesNotExist;
            }
            string dataFolder = DataFolder(sessionToken.ModelPath);
            if (!Directory.Exists(dataFolder))
            {
                return ValidationStatus.ModelCorrupt;
            }
            foreach (string file in Directory.GetFiles(dataFolder))
            {
                modelDataFiles.Add(Path.GetFileName(file));
            }
            return ValidationStatus.Success;
        }

        public VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string streamName)
        {
            VersionNumber earliest;
            return LatestAndEarliestStreamVersions(sessionToken, streamName, out earliest);
        }

        public VersionNumber LatestAndEarliestStreamVersions(ServiceModelSessionToken sessionToken, string streamName, out VersionNumber earliestStreamVersion)
        {
            SortedList<VersionNumber, string> versions = StreamVersions(sessionToken, streamName);
            earliestStreamVersion = versions.Keys.FirstOrDefault() ?? new VersionNumber();
            return versions.Keys.LastOrDefault() ?? new VersionNumber();
        }

        public string GetStreamFileNamesForVersion(ServiceModelSessionToken sessionToken, string streamName, VersionNumber streamVersion)
        {
            string fileName;
            StreamVersions(sessionToken, streamName).TryGetValue(streamVersion, out fileName);
            return fileName ?? string.Empty;
        }

        /// <summary>
        /// The file name is ApplicationId up to its first '|'; the model is ScopingId.
        /// </summary>
        public void SynchronousUpload(SynchronousFileUploadMessage request)
        {
            string dataFolder = DataFolder(request.ScopingId);
            Directory.CreateDirectory(dataFolder);
            string fileName = request.ApplicationId.Split('|')[0];
            using (FileStream file = File.Create(Path.Combine(dataFolder, fileName)))
            {
                request.Stream.CopyTo(file);
            }
        }

        /// <summary>
        /// Joins the chunks in list order into the file and deletes them; a missing chunk or a
        /// checksum that differs is a ChunkTransferFault.
        /// </summary>
        public void UploadFinish(ServiceSessionToken sessionToken, string fileName, string modelName, string checkSum, long chunkSize, List<string> chunkFileList)
        {
            string dataFolder = DataFolder(modelName);
            List<string> chunks = chunkFileList.Select(chunk => Path.Combine(dataFolder, chunk)).ToList();
            string missing = chunks.FirstOrDefault(chunk => !File.Exists(chunk));
            if (missing != null)
            {
                throw new FaultException<ChunkTransferFault>(new ChunkTransferFault(), "Missing chunk " + Path.GetFileName(missing));
            }
            string filePath = Path.Combine(dataFolder, fileName);
            using (FileStream file = File.Create(filePath))
            {
                foreach (string chunk in chunks)
                {
                    using (FileStream chunkStream = File.OpenRead(chunk))
                    {
                        chunkStream.CopyTo(file);
                    }
                }
            }
            chunks.ForEach(File.Delete);
            if (!DataStorageUtils.calculateMD5ChecksumForFile(filePath).Equals(checkSum, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(filePath);
                throw new FaultException<ChunkTransferFault>(new ChunkTransferFault(), "Checksum differs for " + fileName);
            }
        }

        private string PathOnCentral(string relativePath)
        {
            return Path.Combine(mRoot, relativePath.Replace('\\', '/').TrimStart('/'));
        }

        private string DataFolder(string modelPath)
        {
            return Path.Combine(PathOnCentral(modelPath), DataStorageUtils.modelDataFolderName());
        }

        /// <summary>
        /// The stream's files in the model's data folder by version, read from their names.
        /// </summary>
        private SortedList<VersionNumber, string> StreamVersions(ServiceModelSessionToken sessionToken, string streamName)
        {
            SortedList<VersionNumber, string> versions = new SortedList<VersionNumber, string>(Comparer<VersionNumber>.Create(
                (a, b) => a.Major != b.Major ? a.Major.CompareTo(b.Major) : a.Minor.CompareTo(b.Minor)));
            string dataFolder = DataFolder(sessionToken.ModelPath);
            if (!Directory.Exists(dataFolder))
            {
                return versions;
            }
            foreach (string file in Directory.GetFiles(dataFolder))
            {
                string fileName = Path.GetFileName(file);
                int major, minor;
                try
                {
                    if (ServerSync.ParseFileNameWithVersionAndExtension(fileName, out major, out minor) == streamName)
                    {
                        versions[new VersionNumber(major, minor)] = fileName;
                    }
                }
                catch (FormatException)
                {
                    // Not a stream file.
                }
            }
            return versions;
        }
    }
}
