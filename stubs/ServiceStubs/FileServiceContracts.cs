// Stand-in: the file-service contract types of a library that can't be had here, written from
// their callers in src/, with the members those callers use.
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

namespace Autodesk.Social.Services.Files.ServiceContracts
{
    [MessageContract]
    public class FileDownloadMessage
    {
        [MessageHeader]
        public string FilePath;

        public FileDownloadMessage()
        {
        }

        public FileDownloadMessage(string filePath)
        {
            FilePath = filePath;
        }
    }

    [MessageContract]
    public class FileDownloadMessageStream
    {
        [MessageBodyMember(Order = 1)]
        public Stream Stream;
    }

    [ServiceContract]
    public interface IFileDownloadService
    {
        [OperationContract]
        FileDownloadMessageStream DownloadFile(FileDownloadMessage request);
    }

    /// <summary>
    /// The local-cache download service: streams the file at FilePath from this machine's disk.
    /// </summary>
    public class LocalFileDownloadService : IFileDownloadService
    {
        public FileDownloadMessageStream DownloadFile(FileDownloadMessage request)
        {
            return new FileDownloadMessageStream { Stream = File.OpenRead(request.FilePath) };
        }
    }
}

namespace Autodesk.Social.Services.Files.ServiceContracts.Client.Internals
{
    [MessageContract]
    public class SynchronousFileUploadMessage
    {
        [MessageHeader]
        public string ApplicationId;

        [MessageHeader]
        public string ScopingId;

        [MessageHeader]
        public Dictionary<string, object> Attributes;

        [MessageHeader]
        public long ContentLength;

        [MessageBodyMember(Order = 1)]
        public Stream Stream;
    }
}
