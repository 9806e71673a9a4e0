using System;
using System.Runtime.Serialization;

namespace DataStorageUtility.Exceptions
{
    public class DataStorageException : Exception
    {
        public DataStorageException()
        {
        }

        public DataStorageException(string message)
            : base(message)
        {
        }

        public DataStorageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DataStorageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Raised on the caller's thread for an upload that failed on a worker thread; the message is
    /// the failing file's name.
    /// </summary>
    public class AsynchrousFileUploadException : DataStorageException
    {
        public AsynchrousFileUploadException(string message)
            : base(message)
        {
        }
    }
}
