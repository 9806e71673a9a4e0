/*
 * Gives the data-sync code two ways to fetch file content. One is a locally resolved file download
 * service that reads the local cache. The other is a set of WCF data-service proxies built for the
 * central server, whose host name is read from DataStorageUtils and kept in two public static
 * fields. Most stream queries share one lazily built proxy, which is closed after any failure,
 * while central-server downloads open and close a proxy of their own. GetListOfModelDataFiles also
 * turns a failed validation status into log entries and, for a missing or corrupt model, clears
 * the local storage folder unless a file in it is still being synced.
 */
using System;
using System.Collections;
using System.ServiceModel;
using Autodesk.Social.Core.InversionOfControl;
using DataStorage.Data;
using DataStorage.Data.ServiceContracts;
using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Exceptions;
using DataStorageUtility.Logging;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;

namespace DataStorageDataSync
{
    public static class FileDownloadManager
    {
        /// <summary>
        /// Resolved once in the static constructor from the Castle configuration and used only for
        /// reads from the local cache.
        /// </summary>
        private static IFileDownloadService m_fileDownloadService;
        private static IFileDownloadService FileDownloadService { get { return m_fileDownloadService; } set { m_fileDownloadService = value; } }

        private static IDataService m_serviceClient = null;
        /// <summary>
        /// Builds the shared proxy on first use and keeps it until CloseProxy replaces it; if the
        /// server name is still unknown, ProxyGenerator throws because the host is empty.
        /// </summary>
        private static IDataService ServiceClient
        {
            get
            {
                if (m_serviceClient == null)
                {
                    try
                    {
                        if (!RevitCentralServerServerNameInitialized)
                        {
                            initializeCentralServerName();
                        }

                        // Create a general data (IDataService) service client
                        m_serviceClient = ProxyGenerator.DataProxy(RevitCentralServerName);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                return m_serviceClient;
            }
            set { m_serviceClient = value; }
        }

        /// <summary>
        /// Set only after DataStorageUtils reports the name as initialized, so a failed lookup is
        /// tried again on the next call to initializeCentralServerName.
        /// </summary>
        public static bool RevitCentralServerServerNameInitialized = false;
        public static String RevitCentralServerName = null;

        /// <summary>
        /// Runs before any member is used: it loads the local Castle config, resolves the download
        /// service and makes a first attempt to read the server name.
        /// </summary>
        static FileDownloadManager()
        {
            //config file override 
            CastleClassFactory.Instance.AddConfigFile("LocalServiceCastle.config");
            FileDownloadService = CastleClassFactory.Instance.Resolve<IFileDownloadService>();

            initializeCentralServerName();
        }

        /// <summary>
        /// Hands the channel by reference to DataStorageUtils.CloseProxy and keeps whatever that
        /// leaves; if it leaves null, the next ServiceClient access builds a fresh proxy.
        /// </summary>
        private static void CloseProxy()
        {
            IClientChannel serviceClient = m_serviceClient as IClientChannel;
            DataStorageUtils.CloseProxy(ref serviceClient);
            m_serviceClient = serviceClient as IDataService;
        }

        public static FileDownloadMessageStream DownloadFileFromLocalCache(string filePath)
        {
            return m_fileDownloadService.DownloadFile(new FileDownloadMessage(filePath));
        }

		public static FileDownloadMessageStream DownloadFileFromCentralServer(string filePath)
		{
			// Does nothing once the name is known; before that, each download retries the lookup.
			initializeCentralServerName();
			// Opens a new channel on every call instead of reusing ServiceClient; the channel is
			// closed once the reply is in, and the returned stream stays readable after that.
			IDataService dataService = ProxyGenerator.DataProxy(RevitCentralServerName);
			IClientChannel channel = dataService as IClientChannel;
			try
			{
				return dataService.DownloadFile(new FileDownloadMessage(filePath));
			}
			finally
			{
				DataStorageUtils.CloseProxy(ref channel);
			}
		}

        public static VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string strStreamName)
        {
              try
              {
             return ServiceClient.LatestStreamVersion(sessionToken, strStreamName);

              }
              catch
              {
                  // Closing the shared proxy before rethrowing means a faulted channel is not
                  // reused by the next query.
                  CloseProxy();
                  throw;
              }
        }

        public static VersionNumber LatestAndEarliestStreamVersions(ServiceModelSessionToken sessionToken, string strStreamName, out VersionNumber nEarliestStreamVersion)
        {
            try
            {
                return ServiceClient.LatestAndEarliestStreamVersions(sessionToken, strStreamName, out nEarliestStreamVersion);
            }
            catch
            {
                // Same close-and-rethrow handling as LatestStreamVersion, so every shared-proxy
                // query recovers the same way.
                CloseProxy();
                throw;
            }
        }

        public static string GetStreamFileNamesForVersion(ServiceModelSessionToken sessionToken, string strStreamName, VersionNumber nStreamVersion)
        {
            try
            {
              return  ServiceClient.GetStreamFileNamesForVersion(sessionToken, strStreamName, nStreamVersion);
            }
            catch
            {
                CloseProxy();
                throw;
            }
        }

        public static bool GetListOfModelDataFiles(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles)
        {
            ValidationStatus retVal = ValidationStatus.Unknown;

            // The storage path is worked out before the service call so that a failed status can
            // dump that folder afterwards.
            string strModelStoragePath = DataStorageUtils.getModelStoragePathUsingModelPath(sessionToken.ModelPath);

            try
            {
                retVal = ServiceClient.GetListOfModelDataFiles(sessionToken, out modelDataFiles);
            }
            catch
            {
                CloseProxy();
                throw;
            }

            bool bSuccess = false;
            string strStatusMessage = string.Empty;
            bool bDumpStorageFolder = false;
            bool bShouldDeleteModelWhenDumped = false;

            // ModelDoesNotExist dumps the folder with the delete-model flag off, ModelCorrupt
            // dumps it with the flag on, and ModelLockedForEditing or Unknown only log; any other
            // status also returns false with an empty status message.
            switch (retVal)
            {
                case ValidationStatus.Success:
                    bSuccess = true;
                    break;
                case ValidationStatus.ModelDoesNotExist:
                    strStatusMessage = "ModelDoesNotExist";
                    bDumpStorageFolder = true;
                    bShouldDeleteModelWhenDumped = false;
                    break;
                case ValidationStatus.ModelLockedForEditing:
                    strStatusMessage = "ModelInUse";
                    break;
                case ValidationStatus.ModelCorrupt:
                    strStatusMessage = "ModelCorrupt";
                    bDumpStorageFolder = true;
                    bShouldDeleteModelWhenDumped = true;
                    break;
                case ValidationStatus.Unknown:
                    strStatusMessage = "Unknown";
                    break;
            }

            if (bSuccess == false)
            {
                LogUtility.logComment("Could not get list of model data files. Status: "
                  + strStatusMessage + " . Model Path: " + sessionToken.ModelPath
                  + " User Name: " + sessionToken.UserName);

                if (bDumpStorageFolder == true)
                {
                    LogUtility.logComment("Validation failed with Error Status: " + strStatusMessage + " . Model Path: " + sessionToken.ModelPath
                                              + " User Name: " + sessionToken.UserName);

                    // This data folder is the one whose sync database gets checked, and
                    // constructing that check creates the database there if it is absent.
                    string modelDataStorageFolder = DataStorageUtils.getModelDataPathUsingModelPath(strModelStoragePath);

                    // Dumping is skipped while any file in that folder still has a sync row, so a
                    // download in progress keeps its target folder.
                    if (bDumpStorageFolder && !FileSync.IsAnyFileCurrentlySyncing(modelDataStorageFolder))
                    {
                        DataStorageUtils.dumpFolder(strModelStoragePath, bShouldDeleteModelWhenDumped);
                    }

                }
            }

            return bSuccess;

        }

        /// <summary>
        /// Copies the name from DataStorageUtils only when that reports success; otherwise both
        /// static fields keep their current values.
        /// </summary>
        public static void initializeCentralServerName()
        {
           if(RevitCentralServerServerNameInitialized == false)
           {
            DataStorageUtils.initializeCentralServerName();
            if(DataStorageUtils.RevitCentralServerServerNameInitialized)
            {
                RevitCentralServerServerNameInitialized = true;
                RevitCentralServerName = DataStorageUtils.RevitCentralServerName;
                    
            }
           }
        }
    }

    /// <summary>
    /// Carries no data of its own; each constructor forwards its arguments to DataStorageException.
    /// </summary>
    public class ElementPermissionDownloadFromCacheException : DataStorageException
    {
        public ElementPermissionDownloadFromCacheException()
        {
        }

        public ElementPermissionDownloadFromCacheException(string message)
            : base(message)
        {
        }

        public ElementPermissionDownloadFromCacheException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, used when an instance is rebuilt from serialized data.
        /// </summary>
        protected ElementPermissionDownloadFromCacheException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
