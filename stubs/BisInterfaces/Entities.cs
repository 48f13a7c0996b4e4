// Stand-in for the larger system's client-proxy interface assembly: the entities, authentication
// and logon data types that the library and its server exchange.
using System.Runtime.Serialization;

namespace BisClientProxyInterfaces.Entities
{
    public enum ConnectionState
    {
        Unconnected,
        Opened,
        SynchronLogonPending,
        Connected,
        ConnectError
    }

    public enum BisServerStatus
    {
        Running,
        Stopped
    }

    /// <summary>
    /// A detector's new state.
    /// </summary>
    [DataContract]
    public class LineConditionChangeNotification
    {
        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string State { get; set; }
    }
}

namespace BisClientProxyInterfaces.Authentication
{
    public enum ELogonResult
    {
        NoError,
        NotConnectedToComputer,
        WrongUserOrPassword
    }

    [DataContract]
    public class AuthenticationResult
    {
        [DataMember]
        public ELogonResult ELogonResult { get; set; }

        [DataMember]
        public string AuthorizationIdentifier { get; set; }

        [DataMember]
        public string WcfSession { get; set; }
    }
}

namespace BisClientProxyInterfaces.LogonData
{
    [DataContract]
    public class LogonData
    {
        [DataMember]
        public string[] Divisions { get; set; }

        [DataMember]
        public int PermissionId { get; set; }

        [DataMember]
        public string PermissionName { get; set; }
    }
}
