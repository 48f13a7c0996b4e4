/*
 * Tests the manager's connection life cycle against the server: logon success and failure, the
 * states it passes to its handler, reconnection after a forced or server-reported error, and the
 * end of the server session on logoff and dispose. It also covers credential checks, password
 * changes, logon data and the licence query. The server's Data exposes the session ids, so a test
 * compares the ids before and after a step to find the one session that step created or ended.
 * Handler notifications are awaited with Connection.WaitFor, while Manager.State is read directly
 * after synchronous calls.
 */
using System.Linq;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisClientProxyInterfaces.LogonData;
using BisServer;
using Xunit;

namespace BisClientProxyWcfClient.Tests
{
    public class ConnectionTests : ServerTest
    {
        [Fact]
        public void SynchronLogon_GoodCredentials_ConnectedAndHandlerToldOpenedThenConnected()
        {
            using (var connection = new Connection())
            {
                // A good logon returns at once with the user's authorization identifier and leaves
                // the manager Connected. The handler's Opened and Connected notifications may come
                // later, hence the wait.
                AuthenticationResult result = connection.Manager.SynchronLogon("operator", "secret", 60);

                Assert.Equal(ELogonResult.NoError, result.ELogonResult);
                Assert.Equal("OP-1", result.AuthorizationIdentifier);
                Assert.Equal(ConnectionState.Connected, connection.Manager.State);
                Connection.WaitFor(() => connection.WasTold(ConnectionState.Opened, ConnectionState.Connected));
            }
        }

        [Fact]
        public void SynchronLogon_WrongPassword_RefusedAndPending()
        {
            using (var connection = new Connection())
            {
                // A wrong password does not produce an error state; the manager stays in
                // SynchronLogonPending.
                AuthenticationResult result = connection.Manager.SynchronLogon("operator", "wrong", 60);

                Assert.Equal(ELogonResult.WrongUserOrPassword, result.ELogonResult);
                Assert.Equal(ConnectionState.SynchronLogonPending, connection.Manager.State);
            }
        }

        [Fact]
        public void SynchronLogon_NoServer_NotConnectedToComputerAndConnectError()
        {
            // An unreachable host makes the logon return NotConnectedToComputer with state
            // ConnectError instead of throwing.
            using (var connection = new Connection("unreachable"))
            {
                AuthenticationResult result = connection.Manager.SynchronLogon("operator", "secret", 60);

                Assert.Equal(ELogonResult.NotConnectedToComputer, result.ELogonResult);
                Assert.Equal(ConnectionState.ConnectError, connection.Manager.State);
            }
        }

        [Fact]
        public void ForceWcfReconnect_ConnectErrorThenNewLogonWithSavedCredentials()
        {
            using (var connection = Connection.LoggedOn())
            {
                // These are the session ids before the reconnect. Afterwards exactly one new id
                // must appear, from the new logon made with the saved credentials.
                string[] before = Data.SessionIds;

                connection.Manager.ForceWcfReconnect();

                Connection.WaitFor(() => connection.WasTold(ConnectionState.ConnectError, ConnectionState.Opened, ConnectionState.Connected));
                Assert.Equal(ConnectionState.Connected, connection.Manager.State);
                Assert.Single(Data.SessionIds.Except(before));
            }
        }

        [Fact]
        public void ServerReportsConnectError_ReconnectsAndConnectedAgain()
        {
            using (var connection = Connection.LoggedOn())
            {
                // The server reports ConnectError from its side. The client must then go through
                // ConnectError, Opened and Connected, the same sequence as after a forced
                // reconnect.
                Data.ReportConnectionState(ConnectionState.ConnectError);

                Connection.WaitFor(() => connection.WasTold(ConnectionState.ConnectError, ConnectionState.Opened, ConnectionState.Connected));
                Assert.Equal(ConnectionState.Connected, connection.Manager.State);
            }
        }

        [Fact]
        public void Logoff_EndsTheSession()
        {
            using (var connection = Connection.LoggedOn())
            {
                // ReadLogonData answers only while a session exists: non-null before Logoff, and
                // null after it.
                Assert.NotNull(connection.Manager.ReadLogonData());

                connection.Manager.Logoff();

                Assert.Null(connection.Manager.ReadLogonData());
            }
        }

        [Fact]
        public void Dispose_Connected_LogsOffAndReturns()
        {
            // No using block here, because the test calls Dispose itself and then checks that the
            // single session created by LoggedOn is gone from the server.
            string[] before = Data.SessionIds;
            var connection = Connection.LoggedOn();
            string session = Data.SessionIds.Except(before).Single();

            connection.Dispose();

            Assert.DoesNotContain(session, Data.SessionIds);
        }

        [Fact]
        public void CheckUserAuthentication_ChecksUserAndPassword()
        {
            using (var connection = new Connection())
            {
                // Credentials can be checked without logging on. Guard with guard1 succeeds with
                // GU-2, while the word operator as a password fails.
                AuthenticationResult good = connection.Manager.CheckUserAuthentication("guard", "guard1", 60);
                AuthenticationResult wrong = connection.Manager.CheckUserAuthentication("guard", "operator", 60);

                Assert.Equal(ELogonResult.NoError, good.ELogonResult);
                Assert.Equal("GU-2", good.AuthorizationIdentifier);
                Assert.Equal(ELogonResult.WrongUserOrPassword, wrong.ELogonResult);

                // A logged-on session stays, and a lost one is logged on again by the timer.
                connection.Manager.SynchronLogon("operator", "secret", 60);
                // While a session is live, a credential check leaves the manager Connected and its
                // logon data readable.
                Assert.Equal(ELogonResult.NoError, connection.Manager.CheckUserAuthentication("guard", "guard1", 60).ELogonResult);
                Assert.Equal(ConnectionState.Connected, connection.Manager.State);
                Assert.NotNull(connection.Manager.ReadLogonData());
                // After the forced reconnect the check still succeeds, and the state returns to
                // Connected in the background, so it is awaited before the logon data is read
                // again.
                connection.Manager.ForceWcfReconnect();
                Assert.Equal(ELogonResult.NoError, connection.Manager.CheckUserAuthentication("guard", "guard1", 60).ELogonResult);
                Connection.WaitFor(() => connection.Manager.State == ConnectionState.Connected);
                Assert.NotNull(connection.Manager.ReadLogonData());
            }
        }

        [Fact]
        public void ChangePassword_OldPasswordMustMatch_NewOneHoldsFromThenOn()
        {
            using (var connection = Connection.LoggedOn())
            {
                var manager = connection.Manager;
                // A password change requires the old password; with the wrong one it fails and the
                // password stays the same.
                Assert.Equal(ELogonResult.WrongUserOrPassword, manager.ChangePassword("guard", "wrong", "changed", 60).ELogonResult);
                Assert.Equal(ELogonResult.NoError, manager.ChangePassword("guard", "guard1", "changed", 60).ELogonResult);
                try
                {
                    Assert.Equal(ELogonResult.WrongUserOrPassword, manager.CheckUserAuthentication("guard", "guard1", 60).ELogonResult);
                    Assert.Equal(ELogonResult.NoError, manager.CheckUserAuthentication("guard", "changed", 60).ELogonResult);
                    Assert.Equal(ConnectionState.Connected, manager.State);
                }
                finally
                {
                    // Restores guard1 however the assertions went, because
                    // CheckUserAuthentication_ChecksUserAndPassword relies on it.
                    manager.ChangePassword("guard", "changed", "guard1", 60);
                }
            }
        }

        [Fact]
        public void ReadLogonData_TheUsersDivisionsAndPermission()
        {
            using (var connection = Connection.LoggedOn())
            {
                LogonData data = connection.Manager.ReadLogonData();

                // Assert.Equal compares the sequences element by element, so the divisions must
                // also come in this order.
                Assert.Equal(new[] { "North", "South" }, data.Divisions);
                Assert.Equal(1, data.PermissionId);
                Assert.Equal("Operator", data.PermissionName);
            }
        }

        [Fact]
        public void IsMultiBisFeatureLicensed_NoLicenceNotLicensed_UndefinedWhenNotConnected()
        {
            using (var connection = new Connection())
            {
                // Before logon the licence question has no answer, giving Undefined; once
                // connected, the server answers NotLicensed.
                Assert.Equal(MultiBisFeatureLicensedResult.Undefined, connection.Manager.IsMultiBisFeatureLicensed());
                connection.Manager.SynchronLogon("operator", "secret", 60);

                Assert.Equal(MultiBisFeatureLicensedResult.NotLicensed, connection.Manager.IsMultiBisFeatureLicensed());
            }
        }
    }
}
