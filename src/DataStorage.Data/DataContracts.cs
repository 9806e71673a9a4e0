using System.Runtime.Serialization;

namespace DataStorage.Data
{
    /// <summary>
    /// A stream version; -1 stands for a part that is not there.
    /// </summary>
    [DataContract]
    public class VersionNumber
    {
        [DataMember]
        public int Major { get; set; }
        [DataMember]
        public int Minor { get; set; }

        public VersionNumber()
            : this(-1, -1)
        {
        }

        public VersionNumber(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }
    }

    /// <summary>
    /// What central found when asked for a model's files.
    /// </summary>
    [DataContract]
    public enum ValidationStatus
    {
        [EnumMember] Success,
        [EnumMember] ModelDoesNotExist,
        [EnumMember] ModelLockedForEditing,
        [EnumMember] ModelCorrupt,
        [EnumMember] Unknown,
    }

    /// <summary>
    /// Detail of the fault central answers when chunks cannot be joined into the uploaded file.
    /// </summary>
    [DataContract]
    public class ChunkTransferFault
    {
    }
}
