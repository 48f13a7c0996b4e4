/*
 * Tests detector access through a logged-on manager. It covers subscribing to detectors by full
 * name, running commands by detector or by address, and reading locations, files, detectors and
 * XML lists of types, states and current states. States change either directly in the server's
 * shared Data or through commands. Subscription handlers add to their list under a lock, because
 * they run on callback threads while the test reads the list. The last test shows that these calls
 * answer null, or false for commands, when the logon failed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BisClientProxyInterfaces.Entities;
using BisServer;
using Ixdalin.BIS.SystemInterfaceDataObjects;
using Xunit;

namespace BisClientProxyWcfClient.Tests
{
    public class DetectorTests : ServerTest
    {
        [Fact]
        public void SubscribeDetectorQualifiedNames_DetectorsWithState_LaterChangesReachTheHandler()
        {
            using (var connection = Connection.LoggedOn())
            {
                var changes = new List<string>();
                // BIS.Unknown is left out of the result, so only Fire1 comes back with its address
                // and current state. The handler records its second argument, nb, with each
                // notification.
                Detector[] detectors = connection.Manager.SubscribeDetectorQualifiedNames(
                    (notifications, nb) => { lock (changes) changes.AddRange(notifications.Select(n => nb + " " + n.FullName + " " + n.State)); },
                    new[] { "BIS.BuildingA.Fire1", "BIS.Unknown" });

                Assert.Equal("BIS.BuildingA.Fire1 A-F1 Normal", string.Join(",", detectors.Select(d => d.FullName + " " + d.Address + " " + d.State)));
                var fire1 = Data.FindDetector(d => d.FullName == "BIS.BuildingA.Fire1");
                // Fire2 is not subscribed, so only the two Fire1 changes arrive, with nb 1 and
                // then 2. Waiting for a count of 2 before comparing avoids checking a partial
                // list.
                Data.SetState(fire1, "Disabled");
                Data.SetState(Data.FindDetector(d => d.FullName == "BIS.BuildingA.Fire2"), "Normal");
                Data.SetState(fire1, "Normal");
                Connection.WaitFor(() => { lock (changes) return changes.Count == 2; });
                Assert.Equal(new[] { "1 BIS.BuildingA.Fire1 Disabled", "2 BIS.BuildingA.Fire1 Normal" }, changes);
            }
        }

        [Fact]
        public void ExecuteCommand_SetsTheCommandsState_UnknownCommandFalse()
        {
            using (var connection = Connection.LoggedOn())
            {
                var changes = new List<string>();
                Detector[] door = connection.Manager.SubscribeDetectorQualifiedNames(
                    (notifications, nb) => { lock (changes) changes.AddRange(notifications.Select(n => n.State)); },
                    new[] { "BIS.BuildingA.Door1" });

                // Open is a Door command, so the call returns true and the subscribed state
                // becomes Open, which is awaited.
                Assert.True(connection.Manager.ExecuteCommand(door, new Command("Open")));
                Connection.WaitFor(() => { lock (changes) return changes.Contains("Open"); });
                // The type list below gives Door only the commands Open and Close, so Disable
                // returns false.
                Assert.False(connection.Manager.ExecuteCommand(door, new Command("Disable")));
                Assert.True(connection.Manager.ExecuteCommand(door, new Command("Close")));
                // Read back from the server by address, after a true result from Close, the state
                // is already Closed.
                Assert.Equal("Closed", connection.Manager.GetDetectorsByAddresses(new[] { "A-D1" }).Single().State);
            }
        }

        [Fact]
        public void ExecuteCommandForAddressIds_SetsTheState_UnknownAddressFalse()
        {
            using (var connection = Connection.LoggedOn())
            {
                Assert.True(connection.Manager.ExecuteCommandForAddressIds(new[] { "B-D1" }, new Command("Open")));
                Assert.Equal("Open", connection.Manager.GetDetectorsByAddresses(new[] { "B-D1" }).Single().State);
                // One unknown address, X-1, makes the whole call return false and leaves B-D1
                // Open, so none of the listed addresses changes.
                Assert.False(connection.Manager.ExecuteCommandForAddressIds(new[] { "B-D1", "X-1" }, new Command("Close")));
                Assert.Equal("Open", connection.Manager.GetDetectorsByAddresses(new[] { "B-D1" }).Single().State);
                // Closes B-D1 again after the test opened it.
                connection.Manager.ExecuteCommandForAddressIds(new[] { "B-D1" }, new Command("Close"));
            }
        }

        [Fact]
        public void GetLocationDetailsForOperator_TheLocations()
        {
            using (var connection = Connection.LoggedOn())
            {
                LocationDetails[] locations = connection.Manager.GetLocationDetailsForOperator();

                Assert.Equal(new[] { "Building A", "Building B" }, locations.Select(l => l.Name));
            }
        }

        [Fact]
        public void GetFile_TheFilesBytes_NullWhenThereIsNone()
        {
            using (var connection = Connection.LoggedOn())
            {
                // plan.txt is decoded as UTF-8 together with its trailing newline; a file that
                // does not exist gives null rather than an exception.
                Assert.Equal("Floor plan of building A\n", Encoding.UTF8.GetString(connection.Manager.GetFile("plan.txt")));
                Assert.Null(connection.Manager.GetFile("missing.txt"));
            }
        }

        [Fact]
        public void GetDetectorsByLinks_TheLinkedDetectors()
        {
            using (var connection = Connection.LoggedOn())
            {
                // Each link is link/ followed by an address, and the detectors come back in the
                // order requested.
                Detector[] detectors = connection.Manager.GetDetectorsByLinks(new[] { "link/A-D1", "link/B-D1" });

                Assert.Equal(new[] { "BIS.BuildingA.Door1", "BIS.BuildingB.Door1" }, detectors.Select(d => d.FullName));
            }
        }

        [Fact]
        public void GetDetectorsByAddresses_TheDetectorsAtTheAddresses()
        {
            using (var connection = Connection.LoggedOn())
            {
                Detector detector = connection.Manager.GetDetectorsByAddresses(new[] { "A-F2" }).Single();

                Assert.Equal("BIS.BuildingA.Fire2", detector.FullName);
                Assert.Equal("FireDetector", detector.DetectorType);
                Assert.Equal("Building A", detector.Location);
            }
        }

        [Fact]
        public void GetAllDetectorTypesAsXml_TheTypesWithStatesAndCommands()
        {
            using (var connection = Connection.LoggedOn())
            {
                XElement types = XElement.Parse(connection.Manager.GetAllDetectorTypesAsXml());

                // The detector types come in this order, and the last one, Door, has exactly the
                // commands Open and Close.
                Assert.Equal(new[] { "FireDetector", "Door" }, types.Elements("DetectorType").Select(t => (string)t.Attribute("Name")));
                Assert.Equal(new[] { "Open", "Close" }, types.Elements().Last().Elements("Command").Select(c => (string)c.Attribute("Name")));
            }
        }

        [Fact]
        public void GetAllStateListAsXml_EveryStateOfEveryType()
        {
            using (var connection = Connection.LoggedOn())
            {
                XElement states = XElement.Parse(connection.Manager.GetAllStateListAsXml());

                // Six states across both types. A state without an Alarm attribute reads as null,
                // not true, so only FireDetector Fire and Door Forced pass the filter.
                Assert.Equal(6, states.Elements("State").Count());
                Assert.Equal(new[] { "FireDetector Fire", "Door Forced" }, states.Elements().Where(s => (bool?)s.Attribute("Alarm") == true)
                    .Select(s => s.Attribute("DetectorType").Value + " " + s.Attribute("Name").Value));
            }
        }

        [Fact]
        public void GetAllStatesAsXml_EveryDetectorsCurrentState()
        {
            using (var connection = Connection.LoggedOn())
            {
                XElement states = XElement.Parse(connection.Manager.GetAllStatesAsXml());

                // There is one Detector element per detector, four in all; A-F2, which is Fire2,
                // reads Normal.
                Assert.Equal("Normal", states.Elements().Single(d => d.Attribute("Address").Value == "A-F2").Attribute("State").Value);
                Assert.Equal(4, states.Elements("Detector").Count());
            }
        }

        [Fact]
        public void ReadCalls_NotConnected_AnswerNull()
        {
            using (var connection = new Connection())
            {
                var manager = connection.Manager;
                // The wrong password leaves the manager pending instead of connected, and each
                // call below is checked in that state.
                manager.SynchronLogon("operator", "wrong", 60);

                Assert.Null(manager.SubscribeDetectorQualifiedNames((n, nb) => { }, new[] { "BIS.BuildingA.Fire1" }));
                Assert.Null(manager.GetLocationDetailsForOperator());
                Assert.Null(manager.GetFile("plan.txt"));
                Assert.Null(manager.GetDetectorsByLinks(new[] { "link/A-D1" }));
                Assert.Null(manager.GetDetectorsByAddresses(new[] { "A-D1" }));
                Assert.Null(manager.GetAllDetectorTypesAsXml());
                Assert.Null(manager.GetAllStateListAsXml());
                Assert.Null(manager.GetAllStatesAsXml());
                // Unlike the read calls, the command call answers false rather than null.
                Assert.False(manager.ExecuteCommandForAddressIds(new[] { "A-D1" }, new Command("Open")));
            }
        }
    }
}
