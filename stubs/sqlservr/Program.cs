// Stand-in for sqlservr.exe, one named instance of SQL Server 2019 Express, with its SQL Browser answer.
// Started as `sqlservr.exe -sNAME -d"DATA/master.mdf" [-vVERSION]` (net.exe starts it from the service's ImagePath).
// It answers the SQL Browser for NAME on UDP 127.0.0.1:1434, speaks TDS 7.4 on a loopback TCP port, accepts the
// integrated login as given, keeps its catalog in the data folder and carries out only the statements in Catalog.cs.
// It writes its process id to DATA/sqlservr.pid once it answers; net.exe STOP ends the process.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.SqlServr
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string instance = Argument(args, "-s");
            string master = Argument(args, "-d");
            string version = Argument(args, "-v") ?? "15.0.2000.5";
            if (instance == null || master == null)
            {
                Console.Error.WriteLine("usage: sqlservr.exe -sINSTANCE -dMASTER.MDF [-vVERSION]");
                return 1;
            }

            string dataFolder = Path.GetDirectoryName(Path.GetFullPath(master));
            Catalog catalog = new Catalog(dataFolder, version);

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => Browse(browser, instance, version, port)) { IsBackground = true }.Start();

            File.WriteAllText(Path.Combine(dataFolder, "sqlservr.pid"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Reset, not close, the connections when the process ends, as Mono's client only sees a reset one as dead.
                client.LingerState = new LingerOption(true, 0);
                new Thread(() => new Session(client, catalog, instance).Run()) { IsBackground = true }.Start();
            }
        }

        private static string Argument(string[] args, string prefix)
        {
            string arg = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return arg == null ? null : arg.Substring(prefix.Length);
        }

        // SQL Server Resolution Protocol: CLNT_UCAST_INST (0x04, instance name, 0x00) is answered with SVR_RESP.
        private static void Browse(UdpClient browser, string instance, string version, int port)
        {
            while (true)
            {
                IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = browser.Receive(ref client);
                if (request.Length < 2 || request[0] != 0x04) continue;
                string asked = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!string.Equals(asked, instance, StringComparison.OrdinalIgnoreCase)) continue;

                byte[] text = Encoding.ASCII.GetBytes($"ServerName;{Environment.MachineName};InstanceName;{instance};IsClustered;No;Version;{version};tcp;{port};;");
                byte[] response = new byte[text.Length + 3];
                response[0] = 0x05;
                response[1] = (byte)(text.Length & 0xFF);
                response[2] = (byte)(text.Length >> 8);
                text.CopyTo(response, 3);
                browser.Send(response, response.Length, client);
            }
        }
    }
}
