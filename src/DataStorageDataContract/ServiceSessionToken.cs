using System.Runtime.Serialization;

namespace DataStorageDataContract
{
    /// <summary>
    /// Who calls the central service: user, machine and session.
    /// </summary>
    [DataContract]
    public class ServiceSessionToken
    {
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string MachineName { get; set; }
        [DataMember]
        public string SessionId { get; set; }

        public ServiceSessionToken(string userName, string machineName, string sessionId)
        {
            UserName = userName;
            MachineName = machineName;
            SessionId = sessionId;
        }

        /// <summary>
        /// Holds no '|', which separates the file name from the token in an upload's ApplicationId.
        /// </summary>
        public override string ToString()
        {
            return (UserName + ";" + MachineName + ";" + SessionId).Replace('|', '_');
        }
    }

    /// <summary>
    /// A session token for one model, named by its path on central.
    /// </summary>
    [DataContract]
    public class ServiceModelSessionToken : ServiceSessionToken
    {
        [DataMember]
        public string ModelPath { get; set; }

        public ServiceModelSessionToken(string modelPath, string userName, string machineName, string sessionId)
            : base(userName, machineName, sessionId)
        {
            ModelPath = modelPath;
        }
    }
}
