/*
 * Declares the WCF service contract for the central server's data service. Most operations take a
 * session token: a plain ServiceSessionToken or a ServiceModelSessionToken that also names a
 * model. They ask about a stream's versions and file names and about a model's data files. A
 * download answers with a FileDownloadMessageStream. Uploads go either whole, through
 * SynchronousUpload, or in chunks that UploadFinish completes.
 */
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using Autodesk.Social.Services.Files.ServiceContracts;
using Autodesk.Social.Services.Files.ServiceContracts.Client.Internals;
using DataStorageDataContract;

namespace DataStorage.Data.ServiceContracts
{
    /// <summary>
    /// The central server's data service, with the operations this library calls.
    /// </summary>
    [ServiceContract]
    public interface IDataService
    {
        [OperationContract]
        bool IsServiceAlive(ServiceSessionToken sessionToken);

        [OperationContract]
        FileDownloadMessageStream DownloadFile(FileDownloadMessage request);

        [OperationContract]
        VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string streamName);

        /// <summary>
        /// The latest version is the return value; the earliest comes back through the out
        /// parameter, so one call yields both.
        /// </summary>
        [OperationContract]
        VersionNumber LatestAndEarliestStreamVersions(ServiceModelSessionToken sessionToken, string streamName, out VersionNumber earliestStreamVersion);

        [OperationContract]
        string GetStreamFileNamesForVersion(ServiceModelSessionToken sessionToken, string streamName, VersionNumber streamVersion);

        /// <summary>
        /// The file list comes back through the out ArrayList, with a ValidationStatus as the
        /// return value.
        /// </summary>
        [OperationContract]
        ValidationStatus GetListOfModelDataFiles(ServiceModelSessionToken sessionToken, out ArrayList modelDataFiles);

        /// <summary>
        /// Joins the uploaded chunk files, in list order, into fileName in the model.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ChunkTransferFault))]
        void UploadFinish(ServiceSessionToken sessionToken, string fileName, string modelName, string checkSum, long chunkSize, List<string> chunkFileList);

        [OperationContract]
        void SynchronousUpload(SynchronousFileUploadMessage request);
    }
}
