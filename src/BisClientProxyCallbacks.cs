/*
 * Receives the service's state callbacks over WCF (line-condition changes, connection state,
 * saved-file confirmations and server status) and hands each one to a delegate property that the
 * owner sets. Each handled callback traces its input, then under _CloseLock calls its handler if
 * set, and after that RestartCheckConnectionTimerHandler if set. Any exception is logged instead
 * of reaching WCF. Close takes the same lock to clear the timer and connection-state handlers, so
 * it waits for a running callback to finish, and later callbacks skip those two. OnPing answers
 * true without the lock, and OnServiceShutdown does nothing.
 */
using System;
using System.ServiceModel;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;
using BisBase.Core;
using Bis.Core;
using BisClientProxyInterfaces.Authentication;
using static BisClientProxyWcfClient.BisClientProxyClientManager;

namespace BisClientProxyWcfClient
{
    /// <summary>
    /// This class is invoked when a callback is launched by a service to a connected client.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    class BisClientProxyCallBacks : IBisClientProxyCallBacks
    {
        #region Fields
        /// <summary>
        /// Shared by Close and the callbacks, so clearing handlers cannot interleave with a
        /// callback that is in the middle of invoking them.
        /// </summary>
        private object  _CloseLock = new object();
        #endregion

        #region Properties
        /// <summary>
        /// Invoked after every handled callback except OnPing and OnServiceShutdown; Close sets it
        /// to null.
        /// </summary>
        public RestartCheckConnectionTimerDelegate  RestartCheckConnectionTimerHandler { get; set; }
        
        public string                               ComputerName { get; set; }

        /// <summary>
        /// Receives the notifications array and notificationNb exactly as the service sent them;
        /// Close leaves it set.
        /// </summary>
        public OnLineConditionChangesDelegate       NotificationsHandler { get; set; }
        public OnConnectionStateDelegate            ConnectionStateInternalHandler { get; set; }
        public OnSaveFileConfirmedDelegate          SaveFileConfirmedHandler { get; set; }
        public OnBisServerStatusChangedDelegate     OnBisServerStatusChangedHandler { get; set; }
        #endregion

        #region Public Methods
        public bool OnPing(int pingNumber)
        {
            WcfTracer.Instance.TraceInputWithComputer(ComputerName, "States-OnPing: {0}", pingNumber);
            return true;
        }

        /// <summary>
        /// Clears only the timer and connection-state handlers. NotificationsHandler,
        /// SaveFileConfirmedHandler and OnBisServerStatusChangedHandler keep their values, so those
        /// callbacks still reach them after Close.
        /// </summary>
        public void Close()
        {
            lock (_CloseLock)
            {
                RestartCheckConnectionTimerHandler = null;
                ConnectionStateInternalHandler = null;
            }
        }
        #endregion
        #region IBisClientProxyCallBacks Members

        public void OnLineConditionChanges(LineConditionChangeNotification[] notifications, int notificationNb)
        {
            try
            {

                // notifications.Length is read inside the try, so a null array is logged as an
                // error and no handler runs.
                WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnLineConditionChanges, {0} notifications, notificationNb:{1}", notifications.Length, notificationNb);

                lock (_CloseLock)
                {
                    if (NotificationsHandler != null)
                    {
                        NotificationsHandler(notifications, notificationNb);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnLineConditionChanges: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        public void OnConnectionState(ConnectionState state)
        {
            // Traced before the try, unlike OnLineConditionChanges. After Close, this callback
            // still traces but calls neither of the cleared handlers.
            WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnConnectionState, state: {0}", state);
            try
            {
                lock (_CloseLock)
                {
                    if (ConnectionStateInternalHandler != null)
                    {
                        ConnectionStateInternalHandler(state);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnConnectionState: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        /// <summary>
        /// Takes no action: the shutdown notification reaches no handler and does not restart the
        /// timer.
        /// </summary>
        public void OnServiceShutdown()
        {
        }

        public void OnSaveFileConfirmed(uint transactionId)
        {
            WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnSaveFileConfirmed, transactionId: {0}", transactionId);
            try
            {
                lock (_CloseLock)
                {
                    if (SaveFileConfirmedHandler != null)
                    {
                        SaveFileConfirmedHandler(transactionId);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnSaveFileConfirmed: Exception: {1}", ComputerName, exc.ToString());
            }
        }

        public void OnBisServerStatusChanged(BisServerStatus bisServerStatus)
        {
            WcfTracer.Instance.TraceInputWithComputer(ComputerName, "OnBisServerStatusChanged, status: {0}", bisServerStatus);
            try
            {
                lock (_CloseLock)
                {
                    if (OnBisServerStatusChangedHandler != null)
                    {
                        OnBisServerStatusChangedHandler(bisServerStatus);
                    }

                    if (RestartCheckConnectionTimerHandler != null)
                    {
                        RestartCheckConnectionTimerHandler();
                    }
                }
            }
            catch (Exception exc)
            {
                BisLogger.Instance.WriteError("{0} OnBisServerStatusChanged: Exception: {1}", ComputerName, exc.ToString());
            }
        }
        #endregion
        #region Event handler delegates
        /// <summary>
        /// Parameterless delegate nested here; AlarmMessageWcfCallbacks also uses it as the type of
        /// its RestartCheckConnectionTimerHandler property.
        /// </summary>
        public delegate void RestartCheckConnectionTimerDelegate();
        #endregion
    }
}
