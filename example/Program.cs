// Example: a building-management program's use of the library against a (stand-in) server.
// Arguments: computer (an endpoint name of App.config), user, password.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyWcfClient;
using BisClientProxyWcfContracts;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Ixdalin.BIS.SystemInterfaceDataObjects;

namespace Example
{
    /// <summary>
    /// A command for devices, e.g. &lt;Command Name="Open" /&gt;.
    /// </summary>
    class Command : ICommandValue
    {
        public Command(string name)
        {
            CommandXml = string.Format("<Command Name=\"{0}\" />", name);
        }

        /// <summary>
        /// Fixed by the constructor; Main passes these objects to ExecuteCommand, which receives
        /// them as ICommandValue.
        /// </summary>
        public string CommandXml { get; }
    }

    /// <summary>
    /// Prints what the alarm-message service tells, and accepts each new alarm message.
    /// </summary>
    class AlarmCallbacks : IAlarmMessageWcfCallbacks
    {
        /// <summary>
        /// Must be set before any alarm message reaches New, or the work item queued in
        /// OnAlarmMessageStateChanged throws on a pool thread; Main sets it in the object
        /// initializer before subscribing.
        /// </summary>
        public BisClientProxyClientManager Manager { get; set; }

        /// <summary>
        /// Starts unset and is set by every accept confirmation, whether accepted is true or false;
        /// it is never reset, so after the first confirmation every wait on it returns at once.
        /// </summary>
        public ManualResetEvent Accepted { get; } = new ManualResetEvent(false);

        public void OnAlarmMessageStateChanged(EAlarmMessageState oldState, EAlarmMessageState newState, AlarmMessage message, DateTime timeChanged, string user, string authorizationGroup)
        {
            Console.WriteLine("Alarm message {0} of {1}: {2} -> {3}", message.Identifier, message.AlarmDetector.FullName, oldState, newState);
            // Only a change into New queues an accept, on a pool thread, so this callback returns
            // without waiting for the call; a later change of the same message to Accepted is
            // printed but queues nothing.
            if (newState == EAlarmMessageState.New)
                ThreadPool.QueueUserWorkItem(_ => Manager.AcceptAlarmMessageAsync(message.Identifier, Environment.MachineName));
        }

        public void OnAlarmMessageAcceptConfirmed(uint identifier, bool accepted)
        {
            Console.WriteLine("Alarm message {0} accepted: {1}", identifier, accepted);
            Accepted.Set();
        }

        public void OnAddIpToIISAccessListConfirmed(uint transactionId) { }

        public void OnAlarmMessagesDeleteConfirmed(uint transactionId, string nonDeleted) { }

        public void OnAlarmMessageError(int errorCode)
        {
            Console.WriteLine("Alarm message error {0}", errorCode);
        }

        public bool OnPing(int pingNumber)
        {
            return true;
        }
    }

    static class Program
    {
        /// <summary>
        /// Exit codes: 2 for a wrong argument count, 1 when logon fails, 0 after the whole run.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: Example.exe <computer> <user> <password>");
                return 2;
            }
            // Released by the save confirmation handler; Main waits on it at most 10 seconds after
            // asking for the save.
            var saved = new ManualResetEvent(false);
            using (var manager = new BisClientProxyClientManager(args[0]))
            {
                manager.SubscribeConnectionState(state => Console.WriteLine("Connection state: {0}", state));
                manager.SaveFileConfirmedHandler = transactionId => { Console.WriteLine("File saved, transaction {0}", transactionId); saved.Set(); };
                AuthenticationResult result = manager.SynchronLogon(args[1], args[2], 60);
                Console.WriteLine("Logon: {0}, state {1}", result.ELogonResult, manager.State);
                // Any result but NoError ends with exit code 1; the using block still disposes the
                // manager, but Disposed is not printed.
                if (result.ELogonResult != ELogonResult.NoError)
                    return 1;

                Detector[] detectors = manager.SubscribeDetectorQualifiedNames(
                    (notifications, nb) => { foreach (var n in notifications) Console.WriteLine("Detector {0}: {1}", n.FullName, n.State); },
                    new[] { "BIS.BuildingA.Door1", "BIS.BuildingA.Fire1" });
                foreach (var detector in detectors)
                    Console.WriteLine("Subscribed {0} at {1}: {2}", detector.FullName, detector.Address, detector.State);
                // Take(1) sends only the first returned detector, and the test command further
                // down sends all the rest; with fewer detectors returned, either array can be
                // empty.
                Console.WriteLine("Open door: {0}", manager.ExecuteCommand(detectors.Take(1).ToArray(), new Command("Open")));

                var callbacks = new AlarmCallbacks { Manager = manager };
                manager.SubscribeAlarmMessages(callbacks);
                Console.WriteLine("Test fire detector: {0}", manager.ExecuteCommand(detectors.Skip(1).ToArray(), new Command("Test")));
                // WaitOne returns false when 10000 ms pass without a confirmation; unsubscribing
                // comes only after this wait.
                Console.WriteLine("Alarm message accepted in time: {0}", callbacks.Accepted.WaitOne(10000));
                manager.UnsubscribeAlarmMessages();

                manager.SaveFileAsync(1, "example.txt", Encoding.UTF8.GetBytes("Written by the example"), 1);
                Console.WriteLine("Save confirmed in time: {0}", saved.WaitOne(10000));
                // UTF-8 is used on both sides, so a saved file reads back as the same text; the
                // read runs even when the save wait timed out.
                Console.WriteLine("Read back: {0}", Encoding.UTF8.GetString(manager.GetFile("example.txt")));

                manager.Logoff();
                Console.WriteLine("Logged off");
            }
            Console.WriteLine("Disposed");
            return 0;
        }
    }
}
