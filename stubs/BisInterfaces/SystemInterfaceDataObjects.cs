// Stand-in for the larger system's data-object and command interface assemblies, with the members
// the library and its server use.
using System.Runtime.Serialization;

namespace Ixdalin.BIS.SystemInterfaceDataObjects
{
    public enum EAlarmMessageState
    {
        New,
        Accepted,
        Deleted,
        Workflow
    }

    /// <summary>
    /// A device of the building-integration server and its current state.
    /// </summary>
    [DataContract]
    public class Detector
    {
        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string Link { get; set; }

        [DataMember]
        public string DetectorType { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string State { get; set; }
    }

    [DataContract]
    public class AlarmMessage
    {
        [DataMember]
        public uint Identifier { get; set; }

        [DataMember]
        public Detector AlarmDetector { get; set; }

        [DataMember]
        public EAlarmMessageState State { get; set; }
    }

    [DataContract]
    public class LocationDetails
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    [DataContract]
    public class SystemInfo
    {
    }
}

namespace Ixdalin.BIS.CommonRequirementsInterfaces
{
    /// <summary>
    /// A command for devices; the library's caller hands it in.
    /// </summary>
    public interface ICommandValue
    {
        string CommandXml { get; }
    }
}
