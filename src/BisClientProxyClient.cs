using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using BisBase.Core;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.LogonData;

namespace BisClientProxyWcfClient
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    internal class BisClientProxyClient : System.ServiceModel.DuplexClientBase<IClientProxyContracts>, IClientProxyContracts
    {

        public BisClientProxyClient(System.ServiceModel.InstanceContext callbackInstance) :
                base(callbackInstance)
        {
        }

        public void SetSessionId(string sessionId)
        {

        }

        public BisClientProxyClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) :
                base(callbackInstance, endpointConfigurationName)
        {
        }

        public BisClientProxyClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) :
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public BisClientProxyClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public BisClientProxyClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(callbackInstance, binding, remoteAddress)
        {
            binding.SendTimeout = new TimeSpan(0, 0, 0, 10); 
        }

        public bool Ping(int pingNumber)
        {
            bool retVal = false;
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "States-Ping: {0}", pingNumber);
            try
            {
                retVal = Channel.Ping(pingNumber);
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "  States-Ping returned {0}", retVal);
            }
            catch(Exception e)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "  States-Ping exception: {0}", e.Message);
                throw;
            }
            return retVal;
        }

        public string ComputerName { get; set; }

        /// <summary>
        /// Aborts the channel. Under Mono, Abort creates a channel that could not be created before,
        /// which fails when nothing listens: then there is nothing to abort.
        /// </summary>
        public new void Abort()
        {
            try
            {
                base.Abort();
            }
            catch (Exception e)
            {
                WcfTracer.Instance.TraceWithComputer(ComputerName, "Abort: {0}", e.Message);
            }
        }

        public AuthenticationResult SynchronLogon(string myComputer, string username, string password, int timeoutSeconds)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SynchronLogon: username: {0}, timeoutSeconds:{1}", username, timeoutSeconds);
            var result = Channel.SynchronLogon(myComputer, username, password, timeoutSeconds);
            if (result != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: ELogonResult:{0},  AuthorizationIdentifier: {1} ", result.ELogonResult, result.AuthorizationIdentifier);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return result;
        }

        public void Logoff()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "Logoff");
            Channel.Logoff();
        }

        public AuthenticationResult CheckUserAuthentication(string myComputer, string username, string password, int timeoutSeconds)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "CheckUserAuthentication: username: {0}, timeoutSeconds:{1}", username, timeoutSeconds);
            var result = Channel.CheckUserAuthentication(myComputer, username, password, timeoutSeconds);
            if (result != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: ELogonResult:{0},  AuthorizationIdentifier: {1} ", result.ELogonResult, result.AuthorizationIdentifier);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return result;
        }


        public AuthenticationResult ChangePassword(string myComputer, string username, string oldPassword, string newPassword, int timeoutSeconds)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "ChangePassword: username: {0}, timeoutSeconds:{1}", username, timeoutSeconds);
            var result = Channel.ChangePassword(myComputer, username, oldPassword, newPassword, timeoutSeconds);
            if (result != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: ELogonResult:{0}", result.ELogonResult);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return result;
        }

        public void LogoffInternalClient()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "LogoffInternalClient");
            Channel.LogoffInternalClient();
        }

        public void UpdateSessionInfo(string sessionId, int Expirationtime)
        {
        }

        public Detector[] SubscribeDetectorQualifiedNames(string[] displaynames)
        {
            // do not trace this, it may cause a very long console output
            if (WcfTracer.Instance.IsActivated)
            {
                var addressStr = string.Empty;
                var i = 0;
                foreach (var displayName in displaynames)
                {
                    addressStr += string.Format("{0}, ", displayName);
                    if (10 == ++i)
                    {
                        addressStr += "...,";
                        break;
                    }
                }

                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SubscribeDetectorQualifiedNames, {0} displaynames, displaynames: {1}", displaynames.Length, addressStr);
            }
            var retVal = Channel.SubscribeDetectorQualifiedNames(displaynames);
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0} detectors ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public LocationDetails[] GetLocationsForOperator()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetLocationsForOperator ");
            var retVal = Channel.GetLocationsForOperator();
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0} locationDetails ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public byte[] GetFile(string filePath)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetFile ");
            var retVal = Channel.GetFile(filePath);
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned with length: {0} GetFile ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public Detector[] GetDetectorsByLinks(string[] links)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetDetectorsByLinks");
            // do not trace this, it may cause a very long console output
            var retVal = Channel.GetDetectorsByLinks(links);
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0} detectors ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public Detector[] GetDetectorsByAddresses(string[] addresses)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetDetectorsByAddresses");
            // do not trace this, it may cause a very long console output
            var retVal = Channel.GetDetectorsByAddresses(addresses);
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, " returned: {0} detectors ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, " returned: null");
            }
            return retVal;
        }

        public string GetAllDetectorTypesAsXml()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetAllDetectorTypesAsXml");
            var retVal = Channel.GetAllDetectorTypesAsXml();
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0} detectorTypeXml ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public string GetAllStateListAsXml()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetAllStateListAsXml");
            var retVal = Channel.GetAllStateListAsXml();
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: stateListXml with length {0} ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public string GetAllStatesAsXml()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "GetAllStatesAsXml");
            var retVal = Channel.GetAllStatesAsXml();
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: statesXml with length {0} ", retVal.Length);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public bool IsMultiBisFeatureLicensed()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "IsMultiBisFeatureLicensed");
            bool retval = Channel.IsMultiBisFeatureLicensed();
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0}", retval);
            return retval;
        }

        public string GetCommandsXMLForAddressIds(string[] addressIds)
        {
            if (WcfTracer.Instance.IsActivated)
            {
                var addressStr = string.Empty;
                var i = 0;
                foreach (var address in addressIds)
                {
                    addressStr += string.Format("{0}, ", address);
                    if (10 == ++i)
                    {
                        addressStr += "...,";
                        break;
                    }
                }
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "GetCommandsXMLForAddressIds: {0} address ids, with address id: {1}", addressIds.Length, addressStr);
            }
            string result = Channel.GetCommandsXMLForAddressIds(addressIds);
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0}", result);
            return result;
        }


        public bool ExecuteCommand(Detector[] detectors, string commandXml)
        {
            // do not trace this, it may cause a very long console output
            if (WcfTracer.Instance.IsActivated)
            {
                var addressStr = string.Empty;
                var i = 0;
                foreach (var detector in detectors)
                {
                    addressStr += string.Format("{0}, ", detector.FullName);
                    if (10 == ++i)
                    {
                        addressStr += "...,";
                        break;
                    }
                }
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "ExecuteCommand: {0} detectors, detectors: {1}, commandXml: {2}", detectors.Length, addressStr, commandXml);
            }
            var retVal = Channel.ExecuteCommand(detectors, commandXml);
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0}", retVal);
            return retVal;
        }

        public bool ExecuteCommandForAddressIds(string[] addressIds, string commandXml)
        {
            // do not trace this, it may cause a very long console output
            if (WcfTracer.Instance.IsActivated)
            {
                var addressStr = string.Empty;
                var i = 0;
                foreach (var address in addressIds)
                {
                    addressStr += string.Format("{0}, ", address);
                    if (10 == ++i)
                    {
                        addressStr += "...,";
                        break;
                    }
                }
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "ExecuteCommandForAddressIds: {0} addressIds, Addresses: {1}, commandXml: {2}", addressIds.Length, addressStr, commandXml);
            }
            var retVal = Channel.ExecuteCommandForAddressIds(addressIds, commandXml);
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0}", retVal);
            return retVal;
        }

        public void SaveFileAsync(uint transactionId, string fileName, byte[] fileContent, uint identifier)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SaveFile, transactionId: {0}, fileName:{1}, size: {2} bytes, identifier: {3}", transactionId, fileName, fileContent.Length, identifier);
            Channel.SaveFileAsync(transactionId, fileName, fileContent, identifier);
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SaveFile (returned)");
        }

        public LogonData ReadLogonData()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "ReadLogonData");
            var retVal = Channel.ReadLogonData();
            if (retVal != null)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: {0} divisions, PermissionId:{1}, PermissionName:{2}", retVal.Divisions.Length, retVal.PermissionId, retVal.PermissionName);
            }
            else
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "    returned: null");
            }
            return retVal;
        }

        public string GetVAPIDKey()
        {
            throw new NotSupportedException();
        }

        public bool EnablePushNotification(string subscription)
        {
            throw new NotSupportedException();
        }

        public bool DisablePushNotification()
        {
            throw new NotSupportedException();
        }

        public bool GetPushNotificationStatus()
        {
            throw new NotSupportedException();
        }

        public SystemInfo GetSystemInfo()
        {
            throw new NotSupportedException();
        }
    }
}
