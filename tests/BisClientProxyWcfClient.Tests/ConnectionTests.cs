using System.Linq;
using BisClientProxyInterfaces.Authentication;
using BisClientProxyInterfaces.Entities;
using BisServer;
using Xunit;

namespace BisClientProxyWcfClient.Tests
{
    [Collection("BisServer")]
    public class ConnectionTests
    {
        private readonly BisData _Data;

        public ConnectionTests(BisServerFixture fixture)
        {
            _Data = fixture.Host.Data;
        }

        [Fact]
        public void SynchronLogon_GoodCredentials_ConnectedAndHandlerToldOpenedThenConnected()
        {
            using (var connection = new Connection())
            {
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
                AuthenticationResult result = connection.Manager.SynchronLogon("operator", "wrong", 60);

                Assert.Equal(ELogonResult.WrongUserOrPassword, result.ELogonResult);
                Assert.Equal(ConnectionState.SynchronLogonPending, connection.Manager.State);
            }
        }

        [Fact]
        public void SynchronLogon_NoServer_NotConnectedToComputerAndConnectError()
        {
            using (var connection = new Connection("unreachable"))
            {
                AuthenticationResult result = connection.Manager.SynchronLogon("operator", "secret", 60);

                Assert.Equal(ELogonResult.NotConnectedToComputer, result.ELogonResult);
                Assert.Equal(ConnectionState.ConnectError, connection.Manager.State);
            }
        }
    }
}
