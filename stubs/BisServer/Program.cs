// Stand-in for the building-integration server, which commands other machines and can't be had here.
// It serves the client-proxy service (port 27110) and the alarm-message service (port 27112) on this
// machine from a small data file, and its console plays the field devices and the server's side.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BisClientProxyInterfaces.Entities;
using BisClientProxyWcfContracts;

namespace BisServer
{
    /// <summary>
    /// Hosts both services on net.tcp://localhost:port/BisClientProxyInterfaces and port + 2.
    /// </summary>
    public class BisServerHost : IDisposable
    {
        private readonly ServiceHost _ClientProxyHost;
        private readonly ServiceHost _AlarmMessageHost;

        public BisServerHost(string dataFile, int port = 27110)
        {
            BisData.Current = new BisData(dataFile);
            _ClientProxyHost = Open(typeof(ClientProxyService), typeof(IClientProxyContracts), port);
            _AlarmMessageHost = Open(typeof(AlarmMessageService), typeof(IAlarmMessageWcfProcessing), port + 2);
        }

        public BisData Data { get { return BisData.Current; } }

        private static ServiceHost Open(Type service, Type contract, int port)
        {
            var host = new ServiceHost(service, new Uri(string.Format("net.tcp://localhost:{0}/BisClientProxyInterfaces", port)));
            // Mono keeps the connection of a client that aborted: allow many
            host.AddServiceEndpoint(contract, new NetTcpBinding(SecurityMode.None) { MaxConnections = 10000 }, "");
            host.Open();
            return host;
        }

        public void Dispose()
        {
            _ClientProxyHost.Close();
            _AlarmMessageHost.Close();
        }
    }

    public static class Program
    {
        private const string Usage = "Commands: state <detector full name> <state> | connection <Unconnected|Opened|SynchronLogonPending|Connected|ConnectError> | quit";

        /// <summary>
        /// Arguments: the data file (default: data.xml beside the program).
        /// </summary>
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml");
            using (var host = new BisServerHost(dataFile))
            {
                Console.WriteLine("BisServer (stand-in) listening on ports 27110 and 27112, data: {0}", dataFile);
                Console.WriteLine(Usage);
                string line;
                while ((line = Console.ReadLine()) != "quit")
                {
                    if (line == null)
                    {
                        // no console input (started in the background): serve until killed
                        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    }
                    try
                    {
                        Execute(host.Data, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        private static void Execute(BisData data, string[] words)
        {
            if (words.Length == 3 && words[0] == "state")
            {
                var detector = data.FindDetector(d => d.FullName == words[1]);
                if (detector == null)
                    throw new ArgumentException("Unknown detector " + words[1]);
                data.SetState(detector, words[2]);
                Console.WriteLine("{0}: {1}", detector.FullName, detector.State);
            }
            else if (words.Length == 2 && words[0] == "connection")
            {
                data.ReportConnectionState((ConnectionState)Enum.Parse(typeof(ConnectionState), words[1]));
                Console.WriteLine("reported {0}", words[1]);
            }
            else if (words.Any())
                Console.WriteLine(Usage);
        }
    }
}
