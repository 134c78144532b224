using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace EPrimeSocketDeviceTest
{
    class Program
    {
        #region Fields

        private static bool _cancelRequested;
        private static Socket _socket;

        #endregion

        static void Main(string[] args)
        {
            // Only IPv4 addresses are listed, because every socket below is created for
            // InterNetwork.
            var addresses = Dns.GetHostEntry(string.Empty).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            
            Console.WriteLine("********************************");
            Console.WriteLine("    E-Prime SocketDevice Test   ");
            Console.WriteLine("        support.example         ");
            Console.WriteLine("- Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Console.WriteLine("- Your local IP addresses: ");
            foreach (var item in addresses) { Console.WriteLine("-- " + item.ToString()); }
            Console.WriteLine("********************************");
            Console.WriteLine("********************************");
            
            var isSender = false;
            do
            {
                Console.WriteLine("Send ('s') or Receive ('r')? ");
                var input = Console.ReadKey().KeyChar;
                if (input == 's' || input == 'r') { isSender = input == 's'; break; }
            }
            while (true);
            Console.WriteLine();
    
            char protocolInput;
            do
            {
                Console.WriteLine("TCP ('t') or UDP ('u')? ");
                protocolInput = Console.ReadKey().KeyChar;
                if (protocolInput == 't' || protocolInput == 'u') { break; }
            }
            while (true);
            Console.WriteLine();

            int port;
            do
            {
                Console.WriteLine("Port number? ");
                var input = Console.ReadLine();
                // Any integer is accepted here. A port outside 0 to 65535 fails later when the
                // endpoint is built.
                if (int.TryParse(input, out port)) { break; }
            }
            while (true);

            var protocolType = protocolInput == 't' ? ProtocolType.Tcp : ProtocolType.Udp;
            var rawIpAddress = string.Empty;
            // The address is asked for only when sending over UDP. A TCP sender waits for a
            // client, and receivers bind to any local address.
            if (protocolType == ProtocolType.Udp & isSender)
            {
                do
                {
                    Console.WriteLine("IP address? ");
                    rawIpAddress = Console.ReadLine().Trim();
                } while (rawIpAddress.Length < 1);
            }

            var localEndpoint = new IPEndPoint(IPAddress.Any, port);
            UdpClient client = null;
            if (protocolType == ProtocolType.Udp & isSender)
            {
                // The UDP sender binds its local port to the same number as the target port and
                // connects to the target. Send then needs no endpoint.
                // ReuseAddress is set before the bind, so a receiver may hold the same port.
                client = new UdpClient();
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(localEndpoint);
                // IPAddress.Parse throws on text that is not an address, and the tool stops there.
                client.Connect(new IPEndPoint(IPAddress.Parse(rawIpAddress), port));
            }
            else
            {
                _socket = new Socket(AddressFamily.InterNetwork, protocolType == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, protocolType);
                _socket.Bind(localEndpoint);
            }
            if (protocolType == ProtocolType.Tcp)
            {
                _socket.Listen(10);
                Console.WriteLine("TCP socket is waiting for a client...");
                // Accept blocks until a client connects, then the listening socket is replaced by
                // the connected one. The listener is never closed, so the port stays held until
                // the process exits.
                _socket = _socket.Accept();
                var remoteIPEndPoint = (IPEndPoint)_socket.RemoteEndPoint;
                Console.WriteLine("TCP handshaked with {0} at port {1}...", remoteIPEndPoint.Address, remoteIPEndPoint.Port);
            }

            Console.WriteLine("********************************");
            Console.WriteLine("Socket is now " + (isSender ? "sending (once per second)..." : "receiving..."));
            Console.WriteLine("********************************");
            Console.WriteLine("Ctrl+C or Ctrl+Break to stop...");
            Console.CancelKeyPress += Console_CancelKeyPress;

            var i = 1;
            while(!_cancelRequested)
            {
                if (isSender)
                {
                    var rawMessage = "Test " + i + Environment.NewLine;
                    var data = Encoding.ASCII.GetBytes(rawMessage);
                    if (protocolType == ProtocolType.Tcp)
                    {
                        try
                        {
                            _socket.Send(data);
                        }
                        catch (SocketException)
                        {
                            // A failed TCP send is taken to mean the client disconnected, and
                            // sending stops.
                            Console.WriteLine("The connection was closed by the client...");
                            _cancelRequested = true;
                        }
                    }
                    else
                    {
                        try
                        {
                            client.Send(data, data.Length);
                        }
                        catch (SocketException)
                        {
                            // A send fails once an earlier datagram was refused, as nothing
                            // listened at the target yet. Sending goes on.
                        }
                    }

                    i++;
                    Thread.Sleep(1000);
                }
                else
                {
                    // Each Receive reads at most 1024 bytes, so a longer datagram or stream chunk
                    // is split or, for UDP, raises an error.
                    var buffer = new byte[1024];
                    try
                    {
                        // In receive mode, the counter i is reused as the byte count. A TCP peer
                        // closing cleanly returns 0 and a reset throws; either ends a TCP receiver.
                        // A socket closed by Ctrl+C throws and is mapped to 0 too, so nothing is
                        // printed and the loop ends on the flag.
                        i = _socket.Receive(buffer);
                    }
                    catch(SocketException)
                    {
                        i = 0;
                    }

                    if (i > 0)
                    {
                        var result = Encoding.ASCII.GetString(buffer, 0, i);
                        Console.WriteLine("Data received: " + result);
                    }                    
                    else if (protocolType == ProtocolType.Tcp) { _cancelRequested = true; }
                }
            }

            if (isSender)
            {
                if (protocolType == ProtocolType.Udp) { client.Close(); }
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine("********************************");
            Console.WriteLine("Stopping...");

            // The flag is set first, so the main loop ends on it once the socket is closed.
            // Closing the socket here is what releases a blocking Receive in the main loop.
            // Setting the flag alone would not be seen until more data arrived.
            _cancelRequested = true;
            if (_socket != null) _socket.Close();
            // Cancelling keeps the process alive, so the main loop can finish and the sender can
            // reach its exit prompt.
            e.Cancel = true;
        }
    }
}
