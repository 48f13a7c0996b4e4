using System;
using System.Diagnostics;
using System.ServiceModel;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using BisClientProxyWcfContracts;
using Bis.Core;
using BisBase.Core;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using System.ServiceModel.Channels;
namespace BisClientProxyWcfClient
{
	[DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    class AlarmMessagesProxyClient: DuplexClientBase<BisClientProxyWcfContracts.IAlarmMessageWcfProcessing>, BisClientProxyWcfContracts.IAlarmMessageWcfProcessing
    {

        #region Fields

        /// <summary>
        /// Used if Sequential tasks are used.
        /// Used to queue the WCF call.
        /// </summary>
        private Task _SequentialTask =  Task.Factory.StartNew(() => { });


        private object      _SequentialTaskLock = new object();
        
        
        /// <summary>
        /// If true the WCF commands are launched in a seperate tasks sequentially
        /// </summary>
        private bool        _UseSequentialTask = true;
        
        #endregion

        #region Properties

        public string ComputerName { get; set; }
        #endregion
      
        #region Constructors

        public AlarmMessagesProxyClient(InstanceContext callbackInstance) : 
            base(callbackInstance)
        {
        }
        
        public AlarmMessagesProxyClient(InstanceContext callbackInstance, string endpointConfigurationName) : 
            base(callbackInstance, endpointConfigurationName)
        {
        }
        
        public AlarmMessagesProxyClient(InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
            base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }
        
        public AlarmMessagesProxyClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }
        
        public AlarmMessagesProxyClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(callbackInstance, binding, remoteAddress)
        {
            binding.SendTimeout = new TimeSpan(0, 0, 0, 10);
        }
        #endregion

        #region Public methods
        public void SubscribeAlarmMessages(string clientProxySession)
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SubscribeAlarmMessages, session: {0}", clientProxySession);
            Channel.SubscribeAlarmMessages(clientProxySession);
        }

        public void UnsubscribeAlarmMessages()
        {
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "UnsubscribeAlarmMessages");
            Channel.UnsubscribeAlarmMessages();
        }
        public void AcceptAlarmMessageAsync(uint identifier, string ipAddresses)
        {

            if (_UseSequentialTask)
            {
                lock (_SequentialTaskLock)
                {
                    _SequentialTask = _SequentialTask.ContinueWith(previousTask =>
                    {
                        previousTask.Dispose();
                        try
                        {
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AcceptAlarmMessageAsync, identifier: {0}, ipAddresses: {1}", identifier, ipAddresses);
                            Channel.AcceptAlarmMessageAsync(identifier, ipAddresses);
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AcceptAlarmMessageAsync (returned)");
                        }
                        catch (Exception e)
                        {
                            BisLogger.Instance.WriteError("{0} AcceptAlarmMessageImpl, exception: {1}", ComputerName, e.Message);
                        }
                    });
                }
            }
            else
            {
                try
                {
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AcceptAlarmMessageAsync, identifier: {0}, ipAddresses: {1}", identifier, ipAddresses);
                    Channel.AcceptAlarmMessageAsync(identifier, ipAddresses);
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AcceptAlarmMessageAsync (returned)");
                }
                catch (Exception e)
                {
                    BisLogger.Instance.WriteError("{0} AcceptAlarmMessageImpl, exception: {1}", ComputerName, e.Message);
                }
            }
        }

        public void DeleteAcceptedAlarmMessage(AlarmMessage message)
        {
            if (_UseSequentialTask)
            {
                lock (_SequentialTaskLock)
                {
                    _SequentialTask = _SequentialTask.ContinueWith(previousTask =>
                    {
                        previousTask.Dispose();
                        try
                        {
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAcceptedAlarmMessage, identifier: {0}", message.Identifier);
                            Channel.DeleteAcceptedAlarmMessage(message);
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAcceptedAlarmMessage (returned)");
                        }
                        catch (Exception e)
                        {
                            BisLogger.Instance.WriteError("{0} DeleteAcceptedAlarmMessageImpl, exception: {1}", ComputerName, e.Message);
                        }
                    });
                }
            }
            else
            {
                try
                {
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAcceptedAlarmMessage, identifier: {0}", message.Identifier);
                    Channel.DeleteAcceptedAlarmMessage(message);
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAcceptedAlarmMessage (returned)");
                }
                catch (Exception e)
                {
                    BisLogger.Instance.WriteError("{0} DeleteAcceptedAlarmMessageImpl, exception: {1}", ComputerName, e.Message);
                }
            }
        }

        public void DeleteAlarmMessagesAsync(uint[] identifiers, uint transactionId)
        {
            if (_UseSequentialTask)
            {
                lock (_SequentialTaskLock)
                {
                    _SequentialTask = _SequentialTask.ContinueWith(previousTask =>
                    {
                        previousTask.Dispose();
                        try
                        {
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAlarmMessagesAsync, identifier: {0} elements, transactionId:{1}", identifiers.Length, transactionId);
                            Channel.DeleteAlarmMessagesAsync(identifiers, transactionId);
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAlarmMessagesAsync (returned)");
                        }
                        catch (Exception e)
                        {
                            BisLogger.Instance.WriteError("{0} DeleteAlarmMessagesImpl, exception: {1}", ComputerName, e.Message);
                        }
                    });
                }
            }
            else
            {
                try
                {
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAlarmMessagesAsync, identifier: {0} elements, transactionId:{1}", identifiers.Length, transactionId);
                    Channel.DeleteAlarmMessagesAsync(identifiers, transactionId);
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "DeleteAlarmMessagesAsync (returned)");
                }
                catch (Exception e)
                {
                    BisLogger.Instance.WriteError("{0} DeleteAlarmMessagesImpl, exception: {1}", ComputerName, e.Message);
                }
            }
        }

        public void SetAlarmMessageToWorkflow(AlarmMessage message, string authorizationGroup)
        {
            if (_UseSequentialTask)
            {
                lock (_SequentialTaskLock)
                {
                    _SequentialTask = _SequentialTask.ContinueWith(previousTask =>
                    {
                        previousTask.Dispose();
                        try
                        {
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SetAlarmMessageToWorkflow");
                            Channel.SetAlarmMessageToWorkflow(message, authorizationGroup);
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SetAlarmMessageToWorkflow (returned)");
                        }
                        catch (Exception e)
                        {
                            BisLogger.Instance.WriteError("{0} SetAlarmMessageToWorkflow, exception: {1}", ComputerName, e.Message);
                        }
                    });
                }
            }
            else
            {
                try
                {
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SetAlarmMessageToWorkflow");
                    Channel.SetAlarmMessageToWorkflow(message, authorizationGroup);
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "SetAlarmMessageToWorkflow (returned)");
                }
                catch (Exception e)
                {
                    BisLogger.Instance.WriteError("{0} SetAlarmMessageToWorkflow, exception: {1}", ComputerName, e.Message);
                }
            }
        }

        public void FreeAlarmMessage(uint identifier)
        {
            if (_UseSequentialTask)
            {
                lock (_SequentialTaskLock)
                {
                    _SequentialTask = _SequentialTask.ContinueWith(previousTask =>
                    {
                        previousTask.Dispose();
                        try
                        {
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "FreeAlarmMessage, identifier: {0}", identifier);
                            Channel.FreeAlarmMessage(identifier);
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "FreeAlarmMessage (returned)");
                        }
                        catch (Exception e)
                        {
                            BisLogger.Instance.WriteError("{0} FreeAlarmMessageImpl, exception: {1}", ComputerName, e.Message);
                        }
                    }); 
                }
            }
            else
            {
                try
                {
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "FreeAlarmMessage, identifier: {0}", identifier);
                    Channel.FreeAlarmMessage(identifier);
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "FreeAlarmMessage (returned)");
                }
                catch (Exception e)
                {
                    BisLogger.Instance.WriteError("{0} FreeAlarmMessageImpl, exception: {1}", ComputerName, e.Message);
                }
            }
        }

        public void AddIpToIISAccessListAsync(uint transactionId, string ipAddress)
        {
            if (_UseSequentialTask)
            {
                lock (_SequentialTaskLock)
                {
                    _SequentialTask = _SequentialTask.ContinueWith(previousTask =>
                    {
                        previousTask.Dispose();
                        try
                        {
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AddIpToIISAccessListAsync, transactionId: {0} ipAddress: {1}", transactionId, ipAddress);
                            Channel.AddIpToIISAccessListAsync(transactionId, ipAddress);
                            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AddIpToIISAccessListAsync (returned)");
                        }
                        catch (Exception e)
                        {
                            BisLogger.Instance.WriteError("{0} AddIpToIISAccessListAsyncImpl, exception: {1}", ComputerName, e.Message);
                        }
                    });
                }
            }
            else
            {
                try
                {
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AddIpToIISAccessListAsync, transactionId: {0} ipAddress: {1}", transactionId, ipAddress);
                    Channel.AddIpToIISAccessListAsync(transactionId, ipAddress);
                    WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "AddIpToIISAccessListAsync (returned)");
                }
                catch (Exception e)
                {
                    BisLogger.Instance.WriteError("{0} AddIpToIISAccessListAsyncImpl, exception: {1}", ComputerName, e.Message);
                }
            }
        }

        public bool Ping(int pingNumber)
        {
            bool result = false;
            WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "Alarms-Ping: {0}", pingNumber);
            try
            {
                result = Channel.Ping(pingNumber);
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "  Alarms-Ping returned {0}", result);
            }
            catch (Exception e)
            {
                WcfTracer.Instance.TraceOutputWithComputer(ComputerName, "  Alarms-Ping exception: {0}", e.Message);
                throw;
            }

            return result;
        }

        public void SetSessionId(string sessionId)
        {
        }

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
        #endregion
    }
}
