/*
 * Receives alarm-message callbacks from the service over WCF, traces each one and passes it on to
 * an inner IAlarmMessageWcfCallbacks that the owner sets. Each forwarding callback traces its
 * input first. Then, under a shared lock, it calls AlarmMessageCallbacks when that is set, and
 * after that RestartCheckConnectionTimerHandler, so each handled notification restarts that timer.
 * Exceptions raised while tracing or forwarding are caught and written to the error log rather
 * than returned to the WCF dispatcher. OnPing only traces and answers true.
 */
using System;
using System.ServiceModel;
using BisClientProxyWcfContracts;
using Bis.Core;
using BisBase.Core;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace BisClientProxyWcfClient
{
    /// <summary>
    /// UseSynchronizationContext = false lets WCF run these callbacks on its own threads instead of
    /// posting them to a captured synchronization context, and Reentrant lets the instance accept a
    /// callback while it is making an outgoing call.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    class AlarmMessageWcfCallbacks : IAlarmMessageWcfCallbacks
    {
        #region Fields
        /// <summary>
        /// Held for the whole of each forwarding step, so on this instance the inner callback and
        /// timer restart of one notification finish before those of another begin.
        /// </summary>
        private object _CloseLock = new object();

        #endregion

        #region Properties

        /// <summary>
        /// Optional; when set it is called after each forwarded notification, OnAlarmMessageError
        /// included, but never by OnPing. Its type is the parameterless delegate declared inside
        /// BisClientProxyCallBacks.
        /// </summary>
        public BisClientProxyCallBacks.RestartCheckConnectionTimerDelegate RestartCheckConnectionTimerHandler { get; set; }
        
        /// <summary>
        /// Used only as a label in trace and error-log entries.
        /// </summary>
        public string ComputerName { get; set; }

        /// <summary>
        /// Only the owner can assign this, and only the callbacks below read it. When it is null,
        /// notifications are still traced and still restart the timer.
        /// </summary>
        public IAlarmMessageWcfCallbacks AlarmMessageCallbacks { private get; set; }
        #endregion

        #region Private methods
        /// <summary>
        /// Turns the new state into the label written to the alarm-message trace. For example,
        /// Accepted gives "Message accepted", and any state outside the four listed cases falls
        /// back to its enum name from ToString().
        /// </summary>
        private static string GetCallbackMethodName(EAlarmMessageState state)
        {
            switch (state)
            {
                case EAlarmMessageState.New:
                    return "New message";
                case EAlarmMessageState.Accepted:
                    return "Message accepted";
                case EAlarmMessageState.Deleted:
                    return "Message deleted";
                case EAlarmMessageState.Workflow:
                    return "Message set to workflow";
                default:
                    return state.ToString();
            }
        }
        #endregion

        #region IAlarmMessageWcfCallbacks Members

        /// <summary>
        /// Reads message.Identifier and message.AlarmDetector.FullName while tracing, so a null
        /// message or detector throws there; the catch below logs it, and nothing is forwarded or
        /// restarted.
        /// </summary>
        public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup)
        {
            try
            {
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnAlarmMessageStateChanged, oldState: {0}, newState:{1}, message id:{2}, full name: {3}, timeChanged:{4}, user:{5},authorizationGroup:{6}",
                    oldState, newState, message.Identifier, message.AlarmDetector.FullName, timeChanged, user, authorizationGroup);

                lock (_CloseLock)
                {
                    // Records the transition in the alarm-message trace using only the label for
                    // newState, with the identifier passed as an int "Remote id" argument.
                    AlarmMessagesTracer.Instance.WriteRemoteAMCallback(ComputerName, null, null, "BisCltPxyCallBacks",
                                                                        GetCallbackMethodName(newState),
                                                                        AlarmMessagesTracer.AddArg(null, "Remote id", (int)message.Identifier));


                    if (AlarmMessageCallbacks != null)
                    {
                        AlarmMessageCallbacks.OnAlarmMessageStateChanged(oldState, newState, message, timeChanged, user, authorizationGroup);
                    }

                    // Runs after the inner callback, so if that callback throws, control jumps to
                    // the catch and the timer is not restarted for this notification.
                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                // exc.ToString() keeps the stack trace in the log; the exception is not rethrown
                // to the service.
                BisLogger.Instance.WriteError("{0} OnAlarmMessageStateChanged: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted)
        {
            try
            {
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnAlarmMessageAcceptConfirmed, identifier: {0}, accepted:{1}", identifier, accepted);
                lock (_CloseLock)
                {
                    if (AlarmMessageCallbacks != null)
                    {
                        AlarmMessageCallbacks.OnAlarmMessageAcceptConfirmed(identifier, accepted);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnAlarmMessageAcceptConfirmed: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        public void OnAddIpToIISAccessListConfirmed(uint transactionId)
        {
            try
            {
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnAddIpToIISAccessListConfirmed, transactionId: {0}", transactionId);
                lock (_CloseLock)
                {
                    if (AlarmMessageCallbacks != null)
                    {
                        AlarmMessageCallbacks.OnAddIpToIISAccessListConfirmed(transactionId);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnAddIpToIISAccessListConfirmed: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted)
        {
            try
            {
                // The traced count is nonDeleted.Length, the length of the string. A null
                // nonDeleted throws here, so nothing is forwarded and only the error is logged.
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnAlarmMessagesDeleteConfirmed, transactionId: {0}, nonDeleted:{1} elements", transactionId, nonDeleted.Length);
                lock (_CloseLock)
                {
                    if (AlarmMessageCallbacks != null)
                    {
                        AlarmMessageCallbacks.OnAlarmMessagesDeleteConfirmed(transactionId, nonDeleted);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnAlarmMessagesDeleteConfirmed: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        public void OnAlarmMessageError(int errorCode)
        {
            try
            {
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnAlarmMessageError, errorCode: {0}", errorCode);
                lock (_CloseLock)
                {
                    // Unlike the confirmations, an error code is also written to the alarm-message
                    // trace, under the "Result" argument, before it is forwarded.
                    AlarmMessagesTracer.Instance.WriteRemoteAMCallback(ComputerName, null, null, "BisCltPxyCallBacks", "Error",
                                                                        AlarmMessagesTracer.AddArg(null, "Result", errorCode));
                    if (AlarmMessageCallbacks != null)
                    {
                        AlarmMessageCallbacks.OnAlarmMessageError(errorCode);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnAlarmMessageError: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        /// <summary>
        /// Answers without taking the lock, forwarding or restarting the timer, so a ping never
        /// waits for a running callback and does not count as a handled notification.
        /// </summary>
        public bool OnPing(int pingNumber)
        {
            WcfTracer.Instance.TraceInputWithComputer(ComputerName, "Alarms-OnPing: {0}", pingNumber);
            return true;
        }

        #endregion
    }
}
