// Stand-in for the building-integration server: its data (users, detectors, detector types,
// locations, files, alarm messages) loaded from a small XML file, and the sessions of its clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BisClientProxyInterfaces.Entities;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisServer
{
    public class BisData
    {
        #region Fields
        private readonly object _Lock = new object();
        private readonly XElement _Root;
        private readonly List<ClientProxyService> _Sessions = new List<ClientProxyService>();
        private readonly List<AlarmMessageService> _AlarmSubscribers = new List<AlarmMessageService>();
        private readonly Dictionary<uint, AlarmMessage> _AlarmMessages = new Dictionary<uint, AlarmMessage>();
        private uint _NextAlarmMessageId = 1;
        #endregion

        #region Constructor
        public BisData(string dataFile)
        {
            _Root = XElement.Load(dataFile);
            FilesFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), (string)_Root.Attribute("Files"));
            Detectors = _Root.Elements("Detector").Select(d => new Detector
            {
                FullName = (string)d.Attribute("FullName"),
                Address = (string)d.Attribute("Address"),
                Link = (string)d.Attribute("Link"),
                DetectorType = (string)d.Attribute("Type"),
                Location = (string)d.Attribute("Location"),
                State = (string)d.Attribute("State")
            }).ToList();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The data the services of this process work on.
        /// </summary>
        public static BisData Current { get; set; }

        public string FilesFolder { get; }

        public List<Detector> Detectors { get; }

        public List<string> IisAccessList { get; } = new List<string>();

        public IEnumerable<XElement> DetectorTypes { get { return _Root.Elements("DetectorType"); } }

        public IEnumerable<XElement> Locations { get { return _Root.Elements("Location"); } }
        #endregion

        #region Users and sessions
        /// <summary>
        /// The user with this name and password, or null.
        /// </summary>
        public XElement FindUser(string name, string password)
        {
            lock (_Lock)
                return _Root.Elements("User").FirstOrDefault(u => (string)u.Attribute("Name") == name && (string)u.Attribute("Password") == password);
        }

        public void ChangePassword(XElement user, string newPassword)
        {
            lock (_Lock)
                user.SetAttributeValue("Password", newPassword);
        }

        /// <summary>
        /// The ids of the logged-on sessions.
        /// </summary>
        public string[] SessionIds
        {
            get { lock (_Lock) return _Sessions.Select(s => s.SessionId).ToArray(); }
        }

        public void AddSession(ClientProxyService session)
        {
            lock (_Lock)
                _Sessions.Add(session);
        }

        public void RemoveSession(ClientProxyService session)
        {
            lock (_Lock)
                _Sessions.Remove(session);
        }

        /// <summary>
        /// The logged-on session with this id, or null.
        /// </summary>
        public ClientProxyService FindSession(string sessionId)
        {
            lock (_Lock)
                return _Sessions.FirstOrDefault(s => s.SessionId == sessionId);
        }

        public void AddAlarmSubscriber(AlarmMessageService subscriber)
        {
            lock (_Lock)
                _AlarmSubscribers.Add(subscriber);
        }

        public void RemoveAlarmSubscriber(AlarmMessageService subscriber)
        {
            lock (_Lock)
                _AlarmSubscribers.Remove(subscriber);
        }

        /// <summary>
        /// Reports a connection state to every logged-on client.
        /// </summary>
        public void ReportConnectionState(ConnectionState state)
        {
            foreach (var session in Snapshot(_Sessions))
                session.Send(callback => callback.OnConnectionState(state));
        }
        #endregion

        #region Detectors
        public Detector FindDetector(Func<Detector, bool> match)
        {
            lock (_Lock)
                return Detectors.FirstOrDefault(match);
        }

        public XElement DetectorType(Detector detector)
        {
            return DetectorTypes.First(t => (string)t.Attribute("Name") == detector.DetectorType);
        }

        /// <summary>
        /// The state that the command of this XML (&lt;Command Name="..." /&gt;) sets on the detector, or null
        /// when the detector's type has no such command.
        /// </summary>
        public string CommandState(Detector detector, string commandXml)
        {
            string name = (string)XElement.Parse(commandXml).Attribute("Name");
            return DetectorType(detector).Elements("Command").Where(c => (string)c.Attribute("Name") == name)
                                         .Select(c => (string)c.Attribute("State")).FirstOrDefault();
        }

        /// <summary>
        /// Sets a detector's state: its subscribers are told, and an alarm state makes a new alarm message.
        /// </summary>
        public void SetState(Detector detector, string state)
        {
            XElement stateElement = DetectorType(detector).Elements("State").FirstOrDefault(s => (string)s.Attribute("Name") == state);
            if (stateElement == null)
                throw new ArgumentException(string.Format("{0} has no state {1}", detector.FullName, state));
            AlarmMessage message = null;
            lock (_Lock)
            {
                detector.State = state;
                if ((bool?)stateElement.Attribute("Alarm") == true)
                {
                    message = new AlarmMessage { Identifier = _NextAlarmMessageId++, AlarmDetector = detector, State = EAlarmMessageState.New };
                    _AlarmMessages.Add(message.Identifier, message);
                }
            }
            var notification = new LineConditionChangeNotification { FullName = detector.FullName, State = state };
            foreach (var session in Snapshot(_Sessions))
                session.OnDetectorChanged(notification);
            if (message != null)
                NotifyAlarmMessage(EAlarmMessageState.New, message, null, null);
        }
        #endregion

        #region Alarm messages
        public AlarmMessage FindAlarmMessage(uint identifier)
        {
            lock (_Lock)
            {
                AlarmMessage message;
                return _AlarmMessages.TryGetValue(identifier, out message) ? message : null;
            }
        }

        /// <summary>
        /// Moves an alarm message from one state to another and tells the alarm subscribers;
        /// false when the message is not in the state <paramref name="from" /> (null: any but Deleted).
        /// </summary>
        public bool ChangeAlarmMessage(AlarmMessage message, EAlarmMessageState? from, EAlarmMessageState to, string user, string authorizationGroup)
        {
            EAlarmMessageState oldState;
            lock (_Lock)
            {
                oldState = message.State;
                if (from.HasValue ? oldState != from.Value : oldState == EAlarmMessageState.Deleted)
                    return false;
                message.State = to;
            }
            NotifyAlarmMessage(oldState, message, user, authorizationGroup);
            return true;
        }

        private void NotifyAlarmMessage(EAlarmMessageState oldState, AlarmMessage message, string user, string authorizationGroup)
        {
            DateTime now = DateTime.Now;
            foreach (var subscriber in Snapshot(_AlarmSubscribers))
                subscriber.Send(callback => callback.OnAlarmMessageStateChanged(oldState, message.State, message, now, user, authorizationGroup));
        }
        #endregion

        private List<T> Snapshot<T>(List<T> list)
        {
            lock (_Lock)
                return list.ToList();
        }
    }
}
