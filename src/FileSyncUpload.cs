/*
 * Defines two internal holders that bundle a session token with a file path, a model name and a
 * tracker file path so they can be passed around as one object. The second holder also carries a
 * checksum, a chunk size and a list of chunk file names.
 */
using System.Collections.Generic;
using DataStorageDataContract;

namespace DataStorageDataSync
{
    internal class AsyncThreadFileModelInfo
    {
        public string FilePath { get; set;}
        public string ModelName { get; set;}
        public string AsyncTrackerFilePath { get; set;}
        public ServiceSessionToken SessionToken { get; set; }
	    public bool DeleteFileAfterUpload { get; set; }

        /// <summary>
        /// DeleteFileAfterUpload defaults to false here; the five-argument constructor chains to
        /// this one and then sets it.
        /// </summary>
        public AsyncThreadFileModelInfo(ServiceSessionToken token, string filePath, string modelName, string asyncTrackerFilePath)
        {
            this.SessionToken = token;
            this.FilePath = filePath;
            this.ModelName = modelName;
            this.AsyncTrackerFilePath = asyncTrackerFilePath;
			this.DeleteFileAfterUpload = false;
        }

		public AsyncThreadFileModelInfo(ServiceSessionToken token, string filePath, string modelName, string asyncTrackerFilePath, bool bDeleteFileAfterUpload)
			: this(token, filePath, modelName, asyncTrackerFilePath)
        {
			this.DeleteFileAfterUpload = bDeleteFileAfterUpload;
        }
    }

	internal class AsyncThreadChunkFileUploadFinishInfo
	{
        public string FilePath { get; set;}
        public string ModelName { get; set;}
        public string ModelTrackerFilePath { get; set;}
        public ServiceSessionToken SessionToken { get; set; }
		public string CheckSum { get; set; }
		public long ChunkSize { get; set; }
		public List<string> ChunkFileList { get; set; }

        public AsyncThreadChunkFileUploadFinishInfo(ServiceSessionToken token, string filePath, string modelName, 
			string modelTrackerFilePath, string checkSum, long chunkSize, List<string> chunkFileList)
        {
            this.SessionToken = token;
            this.FilePath = filePath;
            this.ModelName = modelName;
            this.ModelTrackerFilePath = modelTrackerFilePath;
            this.CheckSum = checkSum;
            this.ChunkSize = chunkSize;
            // The list is stored by reference, so later changes the caller makes to it show up
            // here.
            this.ChunkFileList = chunkFileList;
        }
	}
}
