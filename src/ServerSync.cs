using System.IO;
using System;
using System.Threading;
using System.Collections;
using DataStorage.Data;

namespace DataStorageDataSync
{
    public enum SyncStatus
    {
        Unknown = 0,
        FileSyncCompleted = 1,
        FileSyncInProgress = 2,
        FileSyncMarkedInProgress = 3,
    }
    public static class ServerSync
    {
        static int m_nMaxThreadsToSpawn = 10;

        public enum CacheStatusValue
        {
            Invalid = 0,
            Open = 1,
            Locked = 2,
        }

       /// <summary>
       /// Runs one full sync pass: it checks the central server identity and cache lock state
       /// first, then syncs each cached model folder.
       /// </summary>
       public static void SyncToServer()
        {
            //#Startup Checks
            //#Check if the CentralServerName got changed from last time.
            string strCentralServerName = string.Empty;
            // If the central server name cannot be read, there is nothing to compare or sync
            // against: the pass ends here and the cache is kept until the name can be read.
            if (!FileSync.GetCentralServerName(out strCentralServerName))
            {
                return;
            }

            // This is the name DNS resolves for this machine, so the central server name must be
            // spelled the same way, ignoring case, to count as co-hosted.
            string strHostName = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
            // If the machine hostname is same as CentralService, then no need to sync. Just dump the existing folder and return to user
            if (!DataStorageUtility.ServerDebugMode.IsKeepLocalServerCacheOnCoHostedServersEnabled())
            {
                // When this machine is the central server, the cache is deleted without recreating
                // folders and no sync is done.
                if (strCentralServerName.Equals(strHostName, StringComparison.CurrentCultureIgnoreCase))
                {
                    DumpLocalServerCache(false);
                    return;
                }
            }
            //#Check if the CentralServerName has changed from the last time we connected to Central
            string strLastUsedCentralServerName = string.Empty;
            CacheStatusValue nStatus;
            GetLastUsedCentralServerNameAndCacheStatus(out strLastUsedCentralServerName, out nStatus, strCentralServerName);
            // Locked means an earlier run set the lock before dumping the cache and never set it
            // back to Open. The metadata database is deleted so the status can be read fresh.
            if (nStatus == CacheStatusValue.Locked)
            {
                // We should never come in here, Just a safety check (If we come in here, means the last time it died when someone called DumpLocalServerCache(true) and did not release the lock status before exiting.
                DataStorageUtility.Logging.LogUtility.logComment("Cache was locked by previous AutoSync iteration/run for deletion and did not get released for some reason.");
                System.IO.File.Delete(Path.Combine(DataStorageUtility.DataStorageUtils.getDefaultStoragePath(), "LocalServer_Cache.db3"));
                DumpLocalServerCache(true);
                // Re-read after the reset, so the name comparison below uses the state that was
                // just rebuilt.
                GetLastUsedCentralServerNameAndCacheStatus(out strLastUsedCentralServerName, out nStatus, strCentralServerName);
            }
            // Now check if the central server names match
            if (!strCentralServerName.Equals(strLastUsedCentralServerName, StringComparison.CurrentCultureIgnoreCase))
            {
                // The order lock, dump, unlock matters. If the process dies mid-dump, the next run
                // finds Locked and redoes the cleanup.
                UpdateLastUsedCentralServerNameAndCacheStatus(strCentralServerName, CacheStatusValue.Locked, strCentralServerName);
                DumpLocalServerCache(true);
                UpdateLastUsedCentralServerNameAndCacheStatus(strCentralServerName, CacheStatusValue.Open, strCentralServerName);
            }

            ArrayList alResult;
            DataStorageUtility.DataStorageUtils.getListOfCachedModelDataFolders(out alResult);
           
       
                        
            // Now sync each model.
            foreach (string strCachedModelDataFolder in alResult)
            {
                ModelSync(strCachedModelDataFolder);
            }
        }

        private static void ModelSync(string strCachedModelDataFolder)
        {
            ArrayList alFilesNeedingSync = new ArrayList();
            // Get the  list of files on central server for this folder name.
            // Get the relative path from the full path of data folder
            string baseLocalCache = DataStorageUtility.DataStorageUtils.getDefaultStoragePath();
            string strModelCachedDataFolderPartialPath;
            strModelCachedDataFolderPartialPath = strCachedModelDataFolder.Replace('/', '\\');
            baseLocalCache = baseLocalCache.Replace('/', '\\');
            strModelCachedDataFolderPartialPath = strModelCachedDataFolderPartialPath.Replace(baseLocalCache, string.Empty);
            // Worked example: storage "C:\Store" and folder "C:\Store\Proj\Model\<data folder>"
            // give "\Proj\Model", which is trimmed to "Proj\Model" below. If the data folder name
            // does not appear, LastIndexOf returns -1 and Remove throws
            // ArgumentOutOfRangeException.
            string strModelFilesDirectoryOnCentral = strModelCachedDataFolderPartialPath.Remove(strModelCachedDataFolderPartialPath.LastIndexOf('\\' + DataStorageUtility.DataStorageUtils.modelDataFolderName()));

            //Remove any '\' characters from the beginning of the folder path
            strModelCachedDataFolderPartialPath = strModelFilesDirectoryOnCentral.TrimStart(new char[] { '\\' });
            // Create a dummy session token
            string strMachineName = Environment.MachineName;
            
            // NOTE added GUID to make sure the extra FSCM does not over-write bits
            string guid = System.Guid.NewGuid().ToString();
            // A new GUID makes each model's session token distinct, even for the same machine and
            // folder.
            DataStorageDataContract.ServiceModelSessionToken sessionToken = new DataStorageDataContract.ServiceModelSessionToken(strModelCachedDataFolderPartialPath, "AutoSyncProcess_" + strMachineName, strMachineName, guid);

            // Get the files, from cached/central, repectively.
            ArrayList alFilesOnCentral;
            // If the central list cannot be fetched, the model is left untouched. No files are
            // deleted or downloaded.
            if (!FileDownloadManager.GetListOfModelDataFiles(sessionToken, out alFilesOnCentral))
            {
                return;
            }
            if (!Directory.Exists(strCachedModelDataFolder))
            {
                Directory.CreateDirectory(strCachedModelDataFolder);
            }
            string[] astrFiles = Directory.GetFiles(strCachedModelDataFolder);
            ArrayList alFilesInCache = new ArrayList();
            string strSyncDbName = DataStorageUtility.DataStorageUtils.SyncDatabaseName();
            for (int i = 0; i < astrFiles.Length; i++)
            {
                string strFileName = System.IO.Path.GetFileName(astrFiles[i]);
                // The sync database lives in the model folder but is not model data. It must not
                // be compared with central or deleted as an extra file.
                if (!strFileName.Equals(strSyncDbName))
                {
                    alFilesInCache.Add(strFileName);
                }
            }

            // Compare the lists
            bool bHasFilesOnCentral = false;
            if (alFilesOnCentral.Count > 0)
            {
                bHasFilesOnCentral = true;
                alFilesOnCentral.Sort();
            }        

            bool bHasFilesInCache = false;
            if (alFilesInCache.Count > 0)
            {
                bHasFilesInCache = true;
                alFilesInCache.Sort();
            }

            // CASE I: No files on central server (maybe central disk is full?)
            if (!bHasFilesOnCentral)
            {
                // A folder with a download still running is kept, even though central reports no
                // files.
                if (FileSync.IsAnyFileCurrentlySyncing(strCachedModelDataFolder))
                {
                    string sMessage = "Central Model for " + strModelCachedDataFolderPartialPath + " has no files but the cached model is currently syncing. So we are not dumping this folder.";
                    DataStorageUtility.Logging.LogUtility.logComment(sMessage);

                }
                else
                {
                    // dump cached model
                    string strParentDir = Path.GetDirectoryName(strCachedModelDataFolder);
                    DataStorageUtility.Logging.LogUtility.logComment("Central Model for " + strModelCachedDataFolderPartialPath + " has no files so we are dumping the cached folder: " + strParentDir);
                    // The parent of the model data folder is removed, not just the data folder
                    // itself.
                    DataStorageUtility.DataStorageUtils.dumpFolder(strParentDir, false);
                }
            }
            // CASE II: Central has files, but cache is empty (cached files might not exist on Central any more)
            else if (bHasFilesOnCentral && !bHasFilesInCache)
            {
                // Both names now refer to the same list, so every central file is downloaded.
                alFilesNeedingSync = alFilesOnCentral;
            }
            else //central has files and cached model also has files
            {
                // Case III: Cached model has files but are missing a few (can happen if the system died abnormally)
                foreach (string fileOnCenter in alFilesOnCentral)
                {
                    if (!alFilesInCache.Contains(fileOnCenter))
                    {
                        alFilesNeedingSync.Add(fileOnCenter);
                    }
                }
                // Case IV: Delete extra files that are no longer on central, from the cached model
                foreach (string fileInCache in alFilesInCache)
                {
                    // A file that cannot be deleted is logged and skipped, and the remaining files
                    // are still processed.
                    if (!alFilesOnCentral.Contains(fileInCache))
                    {
                        string strFileFullPathInCache = Path.Combine(strCachedModelDataFolder, fileInCache);
                        DataStorageUtility.Logging.LogUtility.logComment("Deleting file: " + strFileFullPathInCache);
                        try
                        {
				File.Delete(strFileFullPathInCache);
			}
			catch(Exception ex)
			{
				DataStorageUtility.Logging.LogUtility.logException(ex);
			}
                    }
                }
            }

            // Now download the right files
            if (alFilesNeedingSync.Count > 0)
            {
                DataStorageUtility.Logging.LogUtility.logComment("There are " + alFilesNeedingSync.Count.ToString() + " file(s) that need to be synced for Model: " + strCachedModelDataFolder);

                // Files are synced in batches of up to m_nMaxThreadsToSpawn thread pool work items.
                bool bMoreFilesToSync = true;

                {

                    IEnumerator enumer = alFilesNeedingSync.GetEnumerator();
                    do
                    {
                        int nRetryCount = 0,
                            nReturnedMaxWorkerThreads = 0, nReturnedMaxCompletionPortThreads = 0,
                            nAvailableWorkerThreads = 0, nAvailableCompletionPortThreads = 0;
                        // Get the maximum available threads
                        ThreadPool.GetMaxThreads(out nReturnedMaxWorkerThreads, out nReturnedMaxCompletionPortThreads);
                        DataStorageUtility.Logging.LogUtility.logComment("ThreadPool.GetMaxThreads returned: " + nReturnedMaxWorkerThreads.ToString() + " , " + nReturnedMaxCompletionPortThreads.ToString());
                        // At most m_nMaxThreadsToSpawn downloads are queued before the wait below,
                        // so 25 files run as batches of 10, 10 and 5.
                        for (int i = 0; i < m_nMaxThreadsToSpawn; i++)
                        {
                            // time to break out of the do while
                            if (!enumer.MoveNext())
                            {
                                bMoreFilesToSync = false;
                                break;
                            }

                            // If we are here, this means there are more files to sync
                            ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateModelCache), Path.Combine(strCachedModelDataFolder, (string)enumer.Current));

                        }
                        // Now we need to check all threads are done
                        do
                        {
                            nRetryCount++;

                            // The wait ends only when the whole thread pool is idle, so any other
                            // pool work in the process also holds it up.
                            ThreadPool.GetAvailableThreads(out nAvailableWorkerThreads, out nAvailableCompletionPortThreads);

                            DataStorageUtility.Logging.LogUtility.logComment((nReturnedMaxWorkerThreads - nAvailableWorkerThreads).ToString() + " threads are still not done for Model: " + strCachedModelDataFolder + ". Retry Count: " + nRetryCount.ToString());
                            // It polls once per second. Even an empty final batch passes through
                            // here at least once.
                            Thread.Sleep(1000);
                        }
                        while (nAvailableWorkerThreads != nReturnedMaxWorkerThreads);
                    } while (bMoreFilesToSync);
                    DataStorageUtility.Logging.LogUtility.logComment("Finished syncing all files for Model: " + strCachedModelDataFolder);
                    // This return skips the orphan cleanup below, which runs only when nothing
                    // needed downloading.
                    return;
                }
               
            }
            else
            {
                DataStorageUtility.Logging.LogUtility.logComment("Model: " + strCachedModelDataFolder + " is up-to-date with central.");
            }
            // With nothing left to download, entries still marked in progress cannot belong to an
            // active sync, so they are marked completed.
            foreach (string strFileInCache in alFilesInCache)
            {
                switch (FileSync.GetFileSyncStatus(Path.Combine(strCachedModelDataFolder, strFileInCache)))
                {
                    case SyncStatus.FileSyncInProgress:
                    case SyncStatus.FileSyncMarkedInProgress:
                        FileSync.MarkFileSyncCompleted(strFileInCache, strCachedModelDataFolder);
                        DataStorageUtility.Logging.LogUtility.logComment("Removed orphaned entry for " + strFileInCache + " in " + Path.Combine(strCachedModelDataFolder, DataStorageUtility.DataStorageUtils.SyncDatabaseName()));
                        break;
                    case SyncStatus.Unknown:
                        DataStorageUtility.Logging.LogUtility.logComment("Unknown sync status for file " + strCachedModelDataFolder);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread for one file path. A download starts only if the status is
        /// FileSyncMarkedInProgress; otherwise it only waits and logs.
        /// </summary>
        private static void UpdateModelCache(object stateInfo)
        {
            string strCachedFilePath = stateInfo as string;
            string strFileName = Path.GetFileName(strCachedFilePath);
            try
            {
                // If we did not find a local copy of file ,request a Download from Central Server
                if (FileSync.GetFileSyncStatus(strCachedFilePath) == SyncStatus.FileSyncMarkedInProgress)
                {
                    DataStorageUtility.Logging.LogUtility.logComment(string.Format("AutoSync: MISS (failed to find local copy of file {0} for model {1}.)", Path.GetFileName(strCachedFilePath), DataStorageUtility.DataStorageUtils.getModelNameFromModelDataFilePath(strCachedFilePath)));
                    // If for some reason we timeout, keep retrying maximum 10 times
                    int retry = 0;
                    while (true)
                    {
                        try
                        {
                            FileSync.DownloadFileFromCentralServer(strCachedFilePath);
                            break;
                        }
                        catch (TimeoutException ex)
                        {
                            // The first attempt plus 10 retries makes 11 attempts in all. The 11th
                            // timeout is rethrown and handled by the outer catch.
                            if (retry++ < 10)
                            {
                                DataStorageUtility.Logging.LogUtility.logException(ex);
                                continue;
                            }
                            throw;
                        }
                    }
                }
                // We check up to 6 times to see if download has completed
                int ncheckcount = 0;
                // It waits up to 6 × 5 s = 30 s for an in-progress download, then gives up without
                // further action.
                while (FileSync.GetFileSyncStatus(strCachedFilePath) == SyncStatus.FileSyncInProgress && ncheckcount < 6)
                {
                    ncheckcount++;
                    // check every 5 seconds
                    Thread.Sleep(5000);
                }
                // If download is complete, log a HIT in the debug console
                if (FileSync.GetFileSyncStatus(strCachedFilePath) == SyncStatus.FileSyncCompleted)
                {
                    DataStorageUtility.Logging.LogUtility.logComment(string.Format("AutoSync Sync: HIT (found local copy of file {0} for model {1}.)", Path.GetFileName(strCachedFilePath), DataStorageUtility.DataStorageUtils.getModelNameFromModelDataFilePath(strCachedFilePath)));
                }
            }
            catch (DataSyncException datasyncEx)
            {
                // A DataSyncException is logged only if the file is missing. An existing file is
                // kept as it is.
                if (!File.Exists(strCachedFilePath))
                {
                    DataStorageUtility.Logging.LogUtility.logComment("ThreadProc Failed to download file: " + strFileName + " to location: " + strCachedFilePath);
                    DataStorageUtility.Logging.LogUtility.logException(datasyncEx);
                }
            }
            catch (Exception ex)
            {
                DataStorageUtility.Logging.LogUtility.logComment("ThreadProc Failed to download file: " + strFileName + " to location: " + strCachedFilePath);
                DataStorageUtility.Logging.LogUtility.logException(ex);
                // For any other failure a partial file is removed, so the next pass sees it as
                // missing and downloads it again.
                if (File.Exists(strCachedFilePath))
                {
                    try
                    {
                        File.Delete(strCachedFilePath);
                    }
                    catch (Exception exDelete)
                    {
                        DataStorageUtility.Logging.LogUtility.logComment("Sorry, unable to delete file: " + strCachedFilePath);
                        DataStorageUtility.Logging.LogUtility.logException(exDelete);
                    }
                }
            }
        }

        public static void GetLastUsedCentralServerNameAndCacheStatus(out string lastUsedCentralServerName, out CacheStatusValue cacheStatus, string currentCentralServerName)
        {
            string strBaseLocalCacheDir = DataStorageUtility.DataStorageUtils.getDefaultStoragePath();
            // A new metadata storage is opened for each call. Nothing is cached between calls.
            CacheStatusAndLastUsedCentralServerMetadataStorage metaStorage = new CacheStatusAndLastUsedCentralServerMetadataStorage(strBaseLocalCacheDir, currentCentralServerName);
            metaStorage.GetLastUsedCentralServerNameAndCacheStatus(out lastUsedCentralServerName, out cacheStatus);
        }
        public static void UpdateLastUsedCentralServerNameAndCacheStatus(string centralServerName, CacheStatusValue cacheStatus, string currentCentralServerName)
        {
            string strBaseLocalCacheDir = DataStorageUtility.DataStorageUtils.getDefaultStoragePath();
            CacheStatusAndLastUsedCentralServerMetadataStorage metaStorage = new CacheStatusAndLastUsedCentralServerMetadataStorage(strBaseLocalCacheDir, currentCentralServerName);
            metaStorage.UpdateLastUsedCentralServerNameAndCacheStatus(centralServerName, cacheStatus);
        }

         /// <summary>
         /// Waits on each folder until none of its files is syncing, with no upper limit. It then
         /// removes the folder's parent and recreates it only when bRecreate is true.
         /// </summary>
         private static void DumpLocalServerCache(bool bRecreate)
        {
            ArrayList alFolderNames;
            // Get the list of all the cached model data folders
            DataStorageUtility.DataStorageUtils.getListOfCachedModelDataFolders(out alFolderNames);
            foreach (string path in alFolderNames)
            {
                // If the folder is in use, wait for 5 seconds and check if its in use again.
                int retry = 0;
                while (FileSync.IsAnyFileCurrentlySyncing(path))
                {
                    DataStorageUtility.Logging.LogUtility.logComment("Some files for model: " + path + " are in use. Retry count: " + (++retry).ToString());
                    System.Threading.Thread.Sleep(5000);
                }
                // Dump the folder and move on to next
                if (!DataStorageUtility.DataStorageUtils.dumpFolder(Path.GetDirectoryName(path), bRecreate))
                    DataStorageUtility.Logging.LogUtility.logComment("Was unable to delete directory: " + path + " and its contents even though none of the files were in use.");
            }
        }


        private static string CreateFileNameWithVersionAndExtension(DataStorageDataContract.ServiceModelSessionToken sessionToken, string strStreamName, VersionNumber nVersion)
        {
            // Element stream names, and any version with a major number other than -1, take their
            // file names from FileDownloadManager.
            if (strStreamName.Equals(DataStorageUtility.DataStorageUtils.getElementStreamName()) || nVersion.Major != -1)
                return FileDownloadManager.GetStreamFileNamesForVersion(sessionToken, strStreamName, nVersion);
            else
            {
                // Example: stream "Walls" with minor 1 gives "Walls.0001.dat". A minor above 9999
                // keeps all its digits.
                return strStreamName + "." + nVersion.Minor.ToString("0000", System.Globalization.CultureInfo.InvariantCulture) + ".dat";
            }
        }


        // In the case of .rws files the version is in front of the file and the extension is .rws
        // example: for .rws files the format is <_version.rws, example: 0001_.rws
        // for all other install file types we follow the old convention, i.e. streamname.minor.dat, where minor version is maximum 4 digits, for example: Walls.0001.dat
        public static string ParseFileNameWithVersionAndExtension(string strFileName, out int nMajorVersion, out int nMinorVersion)
        {
            // Both stay -1 when the name does not contain them.
            nMajorVersion = nMinorVersion = -1;
            bool bIsRWSFile = false;

            if (Path.GetExtension(strFileName).Equals(".rws", StringComparison.InvariantCultureIgnoreCase))
                bIsRWSFile = true;

            char[] astrSeparators;
            if (bIsRWSFile)
            {
                astrSeparators = new char[] { '_' };
            }
            else
            {
                astrSeparators = new char[] { '.' };
            }

            string[] astrValues = strFileName.Split(astrSeparators);
            if (bIsRWSFile)
            {
                // Example: "0001_.rws" splits into "0001" and ".rws", so minor is 1 and major
                // stays -1. A non-numeric first part throws FormatException.
                nMinorVersion = int.Parse(astrValues[0]);
                return DataStorageUtility.DataStorageUtils.getElementStreamName();
            }
            else
            {
                //streamname, minor version, dat, length = 3
                //streamname, major version, minor version, dat, length = 4
                if (astrValues.Length == 4)
                {
                    nMajorVersion = int.Parse(astrValues[1]);
                    nMinorVersion = int.Parse(astrValues[2]);
                }
                else if (astrValues.Length == 3)
                {
                    nMinorVersion = int.Parse(astrValues[1]);
                }
                // The stream name is the text before the first dot, even when the number of parts
                // matched neither form.
                return astrValues[0];
            }
        }
    }

    public enum DatabaseOperation
    {
        Init = 0,
        Read = 1,
        Update = 2,
        Insert = 3
    }

}
