// Part of the stand-in server: the alarm-message service, an instance per client session.
using System.Linq;
using System.ServiceModel;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AlarmMessageService : CallbackClient<IAlarmMessageWcfCallbacks>, IAlarmMessageWcfProcessing
    {
        /// <summary>
        /// Error code of <see cref="IAlarmMessageWcfCallbacks.OnAlarmMessageError" />: the message is unknown.
        /// </summary>
        public const int ErrorUnknownMessage = 1;
        /// <summary>
        /// Error code of <see cref="IAlarmMessageWcfCallbacks.OnAlarmMessageError" />: the authorization
        /// group is not one of the user's.
        /// </summary>
        public const int ErrorUnknownAuthorizationGroup = 2;

        private readonly BisData _Data = BisData.Current;

        /// <summary>
        /// The logged-on session this client subscribed with, or null.
        /// </summary>
        private ClientProxyService _Session;

        private string UserName { get { return _Session?.User == null ? null : (string)_Session.User.Attribute("Name"); } }

        public void SubscribeAlarmMessages(string clientProxySession)
        {
            _Session = _Data.FindSession(clientProxySession);
            if (_Session == null)
                throw new FaultException("Unknown session: " + clientProxySession);
            Callback = OperationContext.Current.GetCallbackChannel<IAlarmMessageWcfCallbacks>();
            _Data.AddAlarmSubscriber(this);
        }

        public void UnsubscribeAlarmMessages()
        {
            _Data.RemoveAlarmSubscriber(this);
        }

        public void AcceptAlarmMessageAsync(uint identifier, string ipAddresses)
        {
            AlarmMessage message = _Data.FindAlarmMessage(identifier);
            bool accepted = message != null && _Data.ChangeAlarmMessage(message, EAlarmMessageState.New, EAlarmMessageState.Accepted, UserName, null);
            Reply(callback => callback.OnAlarmMessageAcceptConfirmed(identifier, accepted));
        }

        public void DeleteAcceptedAlarmMessage(AlarmMessage message)
        {
            AlarmMessage known = _Data.FindAlarmMessage(message.Identifier);
            if (known != null)
                _Data.ChangeAlarmMessage(known, null, EAlarmMessageState.Deleted, UserName, null);
        }

        public void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId)
        {
            uint[] nonDeleted = identifiers.Where(id =>
            {
                AlarmMessage message = _Data.FindAlarmMessage(id);
                return message == null || !_Data.ChangeAlarmMessage(message, null, EAlarmMessageState.Deleted, UserName, null);
            }).ToArray();
            Reply(callback => callback.OnAlarmMessagesDeleteConfirmed(transactionId, string.Join(",", nonDeleted)));
        }

        public void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup)
        {
            AlarmMessage known = _Data.FindAlarmMessage(message.Identifier);
            string groups = _Session?.User == null ? null : (string)_Session.User.Attribute("Groups");
            if (known == null)
                Reply(callback => callback.OnAlarmMessageError(ErrorUnknownMessage));
            else if (groups == null || !groups.Split(',').Contains(authorizationGroup))
                Reply(callback => callback.OnAlarmMessageError(ErrorUnknownAuthorizationGroup));
            else
                _Data.ChangeAlarmMessage(known, null, EAlarmMessageState.Workflow, UserName, authorizationGroup);
        }

        public void FreeAlarmMessage(uint identifier)
        {
            AlarmMessage message = _Data.FindAlarmMessage(identifier);
            if (message != null)
                _Data.ChangeAlarmMessage(message, EAlarmMessageState.Accepted, EAlarmMessageState.New, UserName, null);
        }

        public void AddIpToIISAccessListAsync(uint transactionId, string ipAddress)
        {
            lock (_Data.IisAccessList)
                _Data.IisAccessList.Add(ipAddress);
            Reply(callback => callback.OnAddIpToIISAccessListConfirmed(transactionId));
        }

        public bool Ping(int pingNumber)
        {
            return true;
        }

        /// <summary>
        /// Answers the calling client, subscribed or not.
        /// </summary>
        private void Reply(System.Action<IAlarmMessageWcfCallbacks> call)
        {
            Callback = Callback ?? OperationContext.Current.GetCallbackChannel<IAlarmMessageWcfCallbacks>();
            Send(call);
        }
    }
}
