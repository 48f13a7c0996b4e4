// Part of the stand-in server: the client-proxy (state) service, an instance per client session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisClientProxyInterfaces.LogonData;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ClientProxyService : CallbackClient<IBisClientProxyCallBacks>, IClientProxyContracts
    {
        #region Fields
        private readonly BisData _Data = BisData.Current;
        private readonly HashSet<string> _SubscribedNames = new HashSet<string>();
        private int _NotificationNb;
        #endregion

        #region Properties
        /// <summary>
        /// The logged-on user, or null.
        /// </summary>
        public XElement User { get; private set; }

        public string SessionId { get; private set; }
        #endregion

        #region Logon
        public bool Ping(int pingNumber)
        {
            return true;
        }

        public AuthenticationResult SynchronLogon(string myComputer, string username, string password, int timeoutSeconds)
        {
            AuthenticationResult result = CheckUserAuthentication(myComputer, username, password, timeoutSeconds);
            if (result.ELogonResult == ELogonResult.NoError)
            {
                User = _Data.FindUser(username, password);
                SessionId = Guid.NewGuid().ToString();
                result.WcfSession = SessionId;
                Callback = OperationContext.Current.GetCallbackChannel<IBisClientProxyCallBacks>();
                _Data.AddSession(this);
                Console.WriteLine("BisServer: {0} logged on from {1}, session {2}", username, myComputer, SessionId);
            }
            return result;
        }

        public AuthenticationResult CheckUserAuthentication(string myComputer, string username, string password, int timeoutSeconds)
        {
            XElement user = _Data.FindUser(username, password);
            if (user == null)
                return new AuthenticationResult { ELogonResult = ELogonResult.WrongUserOrPassword };
            return new AuthenticationResult { ELogonResult = ELogonResult.NoError, AuthorizationIdentifier = (string)user.Attribute("AuthorizationIdentifier") };
        }

        public AuthenticationResult ChangePassword(string myComputer, string username, string oldPassword, string newPassword, int timeoutSeconds)
        {
            AuthenticationResult result = CheckUserAuthentication(myComputer, username, oldPassword, timeoutSeconds);
            if (result.ELogonResult == ELogonResult.NoError)
                _Data.ChangePassword(_Data.FindUser(username, oldPassword), newPassword);
            return result;
        }

        public void Logoff()
        {
            if (User != null)
                Console.WriteLine("BisServer: {0} logged off, session {1}", User.Attribute("Name").Value, SessionId);
            _Data.RemoveSession(this);
            User = null;
        }

        public void LogoffInternalClient()
        {
            Logoff();
        }

        public LogonData ReadLogonData()
        {
            if (User == null)
                return null;
            return new LogonData
            {
                Divisions = ((string)User.Attribute("Divisions")).Split(','),
                PermissionId = (int)User.Attribute("PermissionId"),
                PermissionName = (string)User.Attribute("PermissionName")
            };
        }

        public bool IsMultiBisFeatureLicensed()
        {
            // This stand-in holds no licence.
            return false;
        }
        #endregion

        #region Detectors
        public Detector[] SubscribeDetectorQualifiedNames(string[] displaynames)
        {
            lock (_SubscribedNames)
                _SubscribedNames.UnionWith(displaynames);
            return Find(displaynames, d => d.FullName);
        }

        /// <summary>
        /// Tells this client of a detector's new state, if it subscribed it.
        /// </summary>
        public void OnDetectorChanged(LineConditionChangeNotification notification)
        {
            int notificationNb;
            lock (_SubscribedNames)
            {
                if (!_SubscribedNames.Contains(notification.FullName))
                    return;
                notificationNb = ++_NotificationNb;
            }
            Send(callback => callback.OnLineConditionChanges(new[] { notification }, notificationNb));
        }

        public Detector[] GetDetectorsByLinks(string[] links)
        {
            return Find(links, d => d.Link);
        }

        public Detector[] GetDetectorsByAddresses(string[] addresses)
        {
            return Find(addresses, d => d.Address);
        }

        public LocationDetails[] GetLocationsForOperator()
        {
            return _Data.Locations.Select(l => new LocationDetails { Name = (string)l.Attribute("Name"), Description = (string)l.Attribute("Description") }).ToArray();
        }

        public string GetAllDetectorTypesAsXml()
        {
            return new XElement("DetectorTypes", _Data.DetectorTypes).ToString();
        }

        public string GetAllStateListAsXml()
        {
            return new XElement("States", _Data.DetectorTypes.SelectMany(t => t.Elements("State").Select(s =>
                new XElement("State", new XAttribute("DetectorType", (string)t.Attribute("Name")), s.Attributes())))).ToString();
        }

        public string GetAllStatesAsXml()
        {
            return new XElement("Detectors", _Data.Detectors.Select(d => new XElement("Detector",
                new XAttribute("FullName", d.FullName), new XAttribute("Address", d.Address), new XAttribute("State", d.State)))).ToString();
        }

        public string GetCommandsXMLForAddressIds(string[] addressIds)
        {
            return new XElement("Commands", Find(addressIds, d => d.Address).GroupBy(d => d.DetectorType)
                .SelectMany(type => _Data.DetectorType(type.First()).Elements("Command")
                    .Select(c => new XElement("Command", new XAttribute("DetectorType", type.Key), c.Attributes())))).ToString();
        }

        public bool ExecuteCommand(Detector[] detectors, string commandXml)
        {
            return Execute(detectors.Select(d => _Data.FindDetector(known => known.FullName == d.FullName)).ToArray(), commandXml);
        }

        public bool ExecuteCommandForAddressIds(string[] addressIds, string commandXml)
        {
            return Execute(addressIds.Select(a => _Data.FindDetector(known => known.Address == a)).ToArray(), commandXml);
        }

        /// <summary>
        /// Sets the state that the command sets on each detector; false, with no change, when a detector
        /// is unknown or its type has no such command.
        /// </summary>
        private bool Execute(Detector[] detectors, string commandXml)
        {
            if (detectors.Any(d => d == null))
                return false;
            string[] states = detectors.Select(d => _Data.CommandState(d, commandXml)).ToArray();
            if (states.Any(s => s == null))
                return false;
            for (int i = 0; i < detectors.Length; i++)
                _Data.SetState(detectors[i], states[i]);
            return true;
        }

        /// <summary>
        /// The known detectors whose key is one of the given keys.
        /// </summary>
        private Detector[] Find(string[] keys, Func<Detector, string> key)
        {
            return keys.Select(k => _Data.FindDetector(d => key(d) == k)).Where(d => d != null).ToArray();
        }
        #endregion

        #region Files
        public byte[] GetFile(string filePath)
        {
            string path = Path.Combine(_Data.FilesFolder, Path.GetFileName(filePath));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier)
        {
            File.WriteAllBytes(Path.Combine(_Data.FilesFolder, Path.GetFileName(fileName)), fileContent);
            Callback = Callback ?? OperationContext.Current.GetCallbackChannel<IBisClientProxyCallBacks>();
            Send(callback => callback.OnSaveFileConfirmed(transactionId));
        }
        #endregion
    }
}
