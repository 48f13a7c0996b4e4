/*
 * Tests the client manager's alarm-message calls against the running server. Most tests subscribe
 * a logged-on manager with one recorder, raise an alarm by setting a detector state directly in
 * the shared Data, call a manager method, and then wait until the recorder holds an expected line.
 * RaiseAlarm and RaiseAndAccept build on each other: the second accepts the message the first
 * returns, so the delete, workflow and free tests start from an accepted message. Callbacks and
 * confirmations arrive asynchronously, so results are polled with Connection.WaitFor instead of
 * being asserted at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

namespace BisClientProxyWcfClient.Tests
{
    public class AlarmMessageTests : ServerTest
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test starts with a recorder
        /// of its own that holds no lines.
        /// </summary>
        private readonly AlarmRecorder _Recorder = new AlarmRecorder();

        /// <summary>
        /// A manager logged on and subscribed to alarm messages.
        /// </summary>
        private Connection Subscribed()
        {
            var connection = Connection.LoggedOn();
            // Subscribing needs a logged-on manager; AlarmSubscription_NotLoggedOn_Throws shows
            // the same call throws InvalidOperationException before logon.
            connection.Manager.SubscribeAlarmMessages(_Recorder);
            return connection;
        }

        /// <summary>
        /// Fire2 enters its alarm state: the new alarm message, once it reached the callbacks.
        /// </summary>
        private AlarmMessage RaiseAlarm()
        {
            // Fire is an alarm state of FireDetector, so this raises an alarm message. The awaited
            // line expects identifier 1 going New->New for Fire2, and the tests that follow use
            // that identifier.
            Data.SetState(Data.FindDetector(d => d.FullName == "BIS.BuildingA.Fire2"), "Fire");
            Connection.WaitFor(() => _Recorder.Has("1 New->New BIS.BuildingA.Fire2"));
            // Last() is the message behind the awaited line only if nothing else arrived after it,
            // which holds here because nothing else is raised in the meantime.
            return _Recorder.Messages.Last();
        }

        private AlarmMessage RaiseAndAccept(BisClientProxyClientManager manager)
        {
            AlarmMessage message = RaiseAlarm();
            // The accept call returns before the state change is reported, so the method waits for
            // the New->Accepted line before handing the message back.
            manager.AcceptAlarmMessageAsync(message.Identifier, "operator-pc");
            Connection.WaitFor(() => _Recorder.Has("1 New->Accepted BIS.BuildingA.Fire2"));
            return message;
        }

        [Fact]
        public void SubscribeAlarmMessages_MessagesReachTheCallbacks_UntilUnsubscribed()
        {
            using (var connection = Subscribed())
            {
                // RaiseAlarm waits for its line, so exactly one line exists before unsubscribing.
                RaiseAlarm();

                connection.Manager.UnsubscribeAlarmMessages();
                // Door1 Forced is also an alarm state and would add a line if the subscription
                // still held. The fixed 300 ms sleep gives a late callback time to arrive before
                // the test asserts that only one line exists.
                Data.SetState(Data.FindDetector(d => d.FullName == "BIS.BuildingA.Door1"), "Forced");
                Thread.Sleep(300);
                Assert.Single(_Recorder.Lines);
            }
        }

        [Fact]
        public void AlarmSubscription_NotLoggedOn_Throws()
        {
            using (var connection = new Connection())
            {
                // Both calls must fail before logon rather than being silently ignored.
                Assert.Throws<InvalidOperationException>(() => connection.Manager.SubscribeAlarmMessages(_Recorder));
                Assert.Throws<InvalidOperationException>(() => connection.Manager.UnsubscribeAlarmMessages());
            }
        }

        [Fact]
        public void AcceptAlarmMessageAsync_ConfirmedAndAccepted()
        {
            using (var connection = Subscribed())
            {
                RaiseAndAccept(connection.Manager);

                // Besides the state change, the acceptance is confirmed as a line of its own for
                // message 1 with a true result.
                Connection.WaitFor(() => _Recorder.Has("accepted 1 True"));
            }
        }

        [Fact]
        public void DeleteAlarmMessagesAsync_KnownOnesDeleted_ConfirmedWithTheOthers()
        {
            using (var connection = Subscribed())
            {
                AlarmMessage message = RaiseAlarm();

                // No message has identifier 99. Transaction id 7 comes back in the confirmation,
                // which lists 99 as not deleted.
                connection.Manager.DeleteAlarmMessagesAsync(new[] { message.Identifier, 99u }, 7);

                Connection.WaitFor(() => _Recorder.Has("deleted 7 not:99"));
                // This is asserted without waiting, so the Deleted state callback must arrive no
                // later than the confirmation.
                Assert.True(_Recorder.Has("1 New->Deleted BIS.BuildingA.Fire2"));
            }
        }

        [Fact]
        public void DeleteAcceptedAlarmMessage_Deleted()
        {
            using (var connection = Subscribed())
            {
                AlarmMessage message = RaiseAndAccept(connection.Manager);

                connection.Manager.DeleteAcceptedAlarmMessage(message);

                Connection.WaitFor(() => _Recorder.Has("1 Accepted->Deleted BIS.BuildingA.Fire2"));
            }
        }

        [Fact]
        public void SetAlarmMessageToWorkflow_UsersGroupWorkflow_UnknownGroupError()
        {
            using (var connection = Subscribed())
            {
                AlarmMessage message = RaiseAndAccept(connection.Manager);

                // The test name calls Cleaning an unknown group, and that call is expected to
                // produce the line 'error 2'. Fire moves the accepted message to Workflow.
                connection.Manager.SetAlarmMessageToWorkflow(message, "Cleaning");
                connection.Manager.SetAlarmMessageToWorkflow(message, "Fire");

                Connection.WaitFor(() => _Recorder.Has("1 Accepted->Workflow BIS.BuildingA.Fire2"));
                Assert.True(_Recorder.Has("error 2"));
            }
        }

        [Fact]
        public void FreeAlarmMessage_AcceptedBackToNew()
        {
            using (var connection = Subscribed())
            {
                AlarmMessage message = RaiseAndAccept(connection.Manager);

                // Freeing needs only the identifier and sends an accepted message back to New.
                connection.Manager.FreeAlarmMessage(message.Identifier);

                Connection.WaitFor(() => _Recorder.Has("1 Accepted->New BIS.BuildingA.Fire2"));
            }
        }

        [Fact]
        public void AddIpToIISAccessListAsync_KeptAndConfirmed()
        {
            using (var connection = Subscribed())
            {
                // Transaction id 5 must be confirmed, and the server's access list must then hold
                // exactly this one range string.
                connection.Manager.AddIpToIISAccessListAsync(5, "192.168.0.0-192.168.0.255");

                Connection.WaitFor(() => _Recorder.Has("ip added 5"));
                Assert.Equal(new[] { "192.168.0.0-192.168.0.255" }, Data.IisAccessList);
            }
        }

        [Fact]
        public void SaveFileAsync_WrittenAndConfirmedThroughTheHandlerSetBeforeLogon()
        {
            using (var connection = new Connection())
            {
                uint confirmed = 0;
                // The handler is set before logon, and it must still receive the confirmation
                // after SynchronLogon.
                connection.Manager.SaveFileConfirmedHandler = transactionId => confirmed = transactionId;
                connection.Manager.SynchronLogon("operator", "secret", 60);
                try
                {
                    // The handler must receive transaction 3; this test does not check the last
                    // argument, 42.
                    connection.Manager.SaveFileAsync(3, "note.txt", new byte[] { 1, 2, 3 }, 42);

                    Connection.WaitFor(() => confirmed == 3);
                    Assert.Equal(new byte[] { 1, 2, 3 }, connection.Manager.GetFile("note.txt"));
                }
                finally
                {
                    // The file is written into the server's files folder. Deleting it in finally
                    // leaves the folder as it was even when an assertion fails.
                    File.Delete(Path.Combine(Data.FilesFolder, "note.txt"));
                }
            }
        }
    }
}
