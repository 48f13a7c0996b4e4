// Stand-in for the larger system's WCF contract assembly: the service and callback contracts of the
// client-proxy service and its alarm-message service, with only the members the library uses.
using System;
using System.ServiceModel;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisClientProxyInterfaces.LogonData;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyWcfContracts
{
    public delegate void OnConnectionStateDelegate(ConnectionState state);

    public delegate void OnLineConditionChangesDelegate(LineConditionChangeNotification[] notifications, int notificationNb);

    public delegate void OnBisServerStatusChangedDelegate(BisServerStatus bisServerStatus);

    /// <summary>
    /// The client-proxy (state) service.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IBisClientProxyCallBacks))]
    public interface IClientProxyContracts
    {
        [OperationContract]
        bool Ping(int pingNumber);

        [OperationContract]
        AuthenticationResult SynchronLogon(string myComputer, string username, string password, int timeoutSeconds);

        [OperationContract]
        void Logoff();

        [OperationContract]
        AuthenticationResult CheckUserAuthentication(string myComputer, string username, string password, int timeoutSeconds);

        [OperationContract]
        AuthenticationResult ChangePassword(string myComputer, string username, string oldPassword, string newPassword, int timeoutSeconds);

        [OperationContract]
        void LogoffInternalClient();

        [OperationContract]
        Detector[] SubscribeDetectorQualifiedNames(string[] displaynames);

        [OperationContract]
        LocationDetails[] GetLocationsForOperator();

        [OperationContract]
        byte[] GetFile(string filePath);

        [OperationContract]
        Detector[] GetDetectorsByLinks(string[] links);

        [OperationContract]
        Detector[] GetDetectorsByAddresses(string[] addresses);

        [OperationContract]
        string GetAllDetectorTypesAsXml();

        [OperationContract]
        string GetAllStateListAsXml();

        [OperationContract]
        string GetAllStatesAsXml();

        [OperationContract]
        bool IsMultiBisFeatureLicensed();

        [OperationContract]
        string GetCommandsXMLForAddressIds(string[] addressIds);

        [OperationContract]
        bool ExecuteCommand(Detector[] detectors, string commandXml);

        [OperationContract]
        bool ExecuteCommandForAddressIds(string[] addressIds, string commandXml);

        [OperationContract(IsOneWay = true)]
        void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier);

        [OperationContract]
        LogonData ReadLogonData();
    }

    /// <summary>
    /// Callbacks of the state service. Those the server sends on its own are one-way.
    /// </summary>
    public interface IBisClientProxyCallBacks
    {
        [OperationContract]
        bool OnPing(int pingNumber);

        [OperationContract(IsOneWay = true)]
        void OnLineConditionChanges(LineConditionChangeNotification[] notifications, int notificationNb);

        [OperationContract(IsOneWay = true)]
        void OnConnectionState(ConnectionState state);

        [OperationContract(IsOneWay = true)]
        void OnServiceShutdown();

        [OperationContract(IsOneWay = true)]
        void OnSaveFileConfirmed(uint transactionId);

        [OperationContract(IsOneWay = true)]
        void OnBisServerStatusChanged(BisServerStatus bisServerStatus);
    }

    /// <summary>
    /// The alarm-message service.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IAlarmMessageWcfCallbacks))]
    public interface IAlarmMessageWcfProcessing
    {
        [OperationContract]
        void SubscribeAlarmMessages(string clientProxySession);

        [OperationContract]
        void UnsubscribeAlarmMessages();

        [OperationContract(IsOneWay = true)]
        void AcceptAlarmMessageAsync(uint identifier, string ipAddresses);

        [OperationContract]
        void DeleteAcceptedAlarmMessage(AlarmMessage message);

        [OperationContract(IsOneWay = true)]
        void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId);

        [OperationContract]
        void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup);

        [OperationContract]
        void FreeAlarmMessage(uint identifier);

        [OperationContract(IsOneWay = true)]
        void AddIpToIISAccessListAsync(uint transactionId, string ipAddress);

        [OperationContract]
        bool Ping(int pingNumber);
    }

    /// <summary>
    /// Callbacks of the alarm-message service. Those the server sends on its own are one-way.
    /// </summary>
    public interface IAlarmMessageWcfCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup);

        [OperationContract(IsOneWay = true)]
        void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted);

        [OperationContract(IsOneWay = true)]
        void OnAddIpToIISAccessListConfirmed(uint transactionId);

        [OperationContract(IsOneWay = true)]
        void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted);

        [OperationContract(IsOneWay = true)]
        void OnAlarmMessageError(int errorCode);

        [OperationContract]
        bool OnPing(int pingNumber);
    }
}
