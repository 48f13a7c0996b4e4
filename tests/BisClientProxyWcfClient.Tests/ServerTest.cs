/*
 * Supports xUnit tests that drive a BisClientProxyClientManager against a BisServerHost run inside
 * the test process. Each test class deriving from ServerTest gets a fresh host loaded from
 * data.xml, which is disposed after the test. Connection wraps one manager and records every
 * connection state it reports. AlarmRecorder collects the server's alarm callbacks as text lines,
 * and Command supplies command XML. Parallel test runs are switched off for the whole assembly, so
 * only one host exists at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;
using BisServer;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BisClientProxyWcfClient.Tests
{
    /// <summary>
    /// Hosts the stand-in server in this process, anew for each test.
    /// </summary>
    public abstract class ServerTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new test-class instance per test, so this initializer and Dispose frame
        /// every single test. The data file is read from the test assembly's output folder.
        /// </summary>
        private readonly BisServerHost _Host = new BisServerHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml"));

        protected BisData Data { get { return _Host.Data; } }

        public void Dispose()
        {
            _Host.Dispose();
        }
    }

    /// <summary>
    /// A manager for the computer "localhost" of the tests' App.config, and the states its handler is told.
    /// </summary>
    public sealed class Connection : IDisposable
    {
        public Connection(string computer = "localhost")
        {
            Manager = new BisClientProxyClientManager(computer);
            // The handler may run on another thread, so every access to States locks the list
            // itself.
            Manager.SubscribeConnectionState(state => { lock (States) States.Add(state); });
        }

        public BisClientProxyClientManager Manager { get; }

        public List<ConnectionState> States { get; } = new List<ConnectionState>();

        /// <summary>
        /// A new manager, logged on as operator.
        /// </summary>
        public static Connection LoggedOn()
        {
            var connection = new Connection();
            // The logon is synchronous, so the state can be checked straight after it returns.
            connection.Manager.SynchronLogon("operator", "secret", 60);
            Assert.Equal(ConnectionState.Connected, connection.Manager.State);
            return connection;
        }

        public bool WasTold(params ConnectionState[] states)
        {
            lock (States)
                return string.Join(",", States).Contains(string.Join(",", states));
        }

        public void Dispose()
        {
            Manager.Dispose();
        }

        /// <summary>
        /// Waits at most 15 s for the condition.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            // Polls every 50 ms until the condition holds or the deadline passes.
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            // The condition is checked once more so the test fails if it never became true.
            Assert.True(condition());
        }
    }

    /// <summary>
    /// The caller's alarm callbacks: records what the server tells, one line each.
    /// </summary>
    public class AlarmRecorder : IAlarmMessageWcfCallbacks
    {
        public List<string> Lines { get; } = new List<string>();

        public List<AlarmMessage> Messages { get; } = new List<AlarmMessage>();

        public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup)
        {
            // Messages shares the lock on Lines, keeping both lists in step.
            lock (Lines)
            {
                Messages.Add(message);
                Lines.Add(string.Format("{0} {1}->{2} {3}", message.Identifier, oldState, newState, message.AlarmDetector.FullName));
            }
        }

        public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted) { Add("accepted {0} {1}", identifier, accepted); }

        public void OnAddIpToIISAccessListConfirmed(uint transactionId) { Add("ip added {0}", transactionId); }

        public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted) { Add("deleted {0} not:{1}", transactionId, nonDeleted); }

        public void OnAlarmMessageError(int errorCode) { Add("error {0}", errorCode); }

        /// <summary>
        /// Always answers the server's ping with true.
        /// </summary>
        public bool OnPing(int pingNumber) { return true; }

        private void Add(string format, params object[] args)
        {
            lock (Lines)
                Lines.Add(string.Format(format, args));
        }

        public bool Has(string line)
        {
            lock (Lines)
                return Lines.Contains(line);
        }
    }

    public class Command : ICommandValue
    {
        public Command(string name)
        {
            // For example, "Reset" gives <Command Name="Reset" />.
            CommandXml = string.Format("<Command Name=\"{0}\" />", name);
        }

        public string CommandXml { get; }
    }
}
