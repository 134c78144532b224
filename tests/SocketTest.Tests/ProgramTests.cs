/*
 * End-to-end tests that run the SocketTest program at a pseudo-terminal, answer its console
 * prompts, talk to it over loopback TCP or UDP and check what it prints and its exit code. Each
 * test opens a Session, which starts the program under script and copies its output into a buffer
 * on a background thread. The test then waits for texts, types keys and finally waits for the
 * exit. Because WaitFor searches only after its previous match, a test's calls must follow the
 * order in which the program prints. Each test uses its own port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace SocketTest.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Bounds every WaitFor, the process exit, the reader join and the socket receive timeouts
        /// below.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// The program assembly is expected beside the test assembly, and its version is read from
        /// this file.
        /// </summary>
        private static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "SocketTest.dll");

        [Fact]
        public void TcpReceivePrintsEachChunkUntilCtrlC()
        {
            const int port = 47101;
            using (var program = new Session())
            {
                program.WaitFor("- Version: " + AssemblyName.GetAssemblyName(Dll).Version);
                // Only the IPv4 addresses of the local host are expected, each as its own line
                // ending in "\r\n" as the terminal shows it.
                foreach (var address in Dns.GetHostEntry(string.Empty).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                {
                    program.WaitFor("-- " + address + "\r\n");
                }
                // "x" is no valid choice, so the same prompt must be printed again before the next
                // Answer can find it.
                program.Answer("Send ('s') or Receive ('r')?", "x");
                program.Answer("Send ('s') or Receive ('r')?", "r");
                program.Answer("TCP ('t') or UDP ('u')?", "t");
                // The choices are single keys, but the port is a line ending in "\n"; "abc" is not
                // a number, so the prompt repeats.
                program.Answer("Port number?", "abc\n");
                program.Answer("Port number?", port + "\n");
                program.WaitFor("TCP socket is waiting for a client...");
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // The program names the client's endpoint, whose ephemeral port is known only
                    // after Connect.
                    program.WaitFor("TCP handshaked with 127.0.0.1 at port " + ((IPEndPoint)client.Client.LocalEndPoint).Port + "...");
                    foreach (var text in new[] { "Hello", "World" })
                    {
                        client.Client.Send(Encoding.ASCII.GetBytes(text));
                        program.WaitFor("Data received: " + text);
                    }
                    // Ctrl+C typed into the pseudo-terminal reaches the program as an interrupt,
                    // not as a character to read.
                    program.Type("\u0003");
                    program.WaitFor("Stopping...");
                    Assert.Equal(0, program.ExitCode());
                }
            }
        }

        [Fact]
        public void TcpReceiveStopsWhenTheClientLeaves()
        {
            const int port = 47105;
            using (var program = new Session())
            {
                program.Answer("Send ('s') or Receive ('r')?", "r");
                program.Answer("TCP ('t') or UDP ('u')?", "t");
                program.Answer("Port number?", port + "\n");
                program.WaitFor("TCP socket is waiting for a client...");
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // Leaving the using block closes the client, and the program is expected to
                    // exit on its own with 0, with no key pressed.
                    client.Client.Send(Encoding.ASCII.GetBytes("Bye"));
                    program.WaitFor("Data received: Bye");
                }
                Assert.Equal(0, program.ExitCode());
            }
        }

        [Fact]
        public void TcpSendWritesTestLinesUntilTheClientLeaves()
        {
            const int port = 47102;
            using (var program = new Session())
            {
                program.Answer("Send ('s') or Receive ('r')?", "s");
                program.Answer("TCP ('t') or UDP ('u')?", "x");
                program.Answer("TCP ('t') or UDP ('u')?", "t");
                program.Answer("Port number?", port + "\n");
                program.WaitFor("TCP socket is waiting for a client...");
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // Without this timeout, ReadLine would block forever if the program sent
                    // nothing.
                    client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    Assert.Equal("Test 1", reader.ReadLine());
                    Assert.Equal("Test 2", reader.ReadLine());
                }
                // Closing the client after two lines is what makes the program print this and wait
                // for a key.
                program.WaitFor("The connection was closed by the client...");
                program.Answer("Press any key to exit...", "k");
                Assert.Equal(0, program.ExitCode());
            }
        }

        [Fact]
        public void UdpReceivePrintsEachDatagramUntilCtrlC()
        {
            const int port = 47103;
            using (var program = new Session())
            using (var client = new UdpClient())
            {
                program.Answer("Send ('s') or Receive ('r')?", "r");
                program.Answer("TCP ('t') or UDP ('u')?", "u");
                program.Answer("Port number?", port + "\n");
                // UDP has no handshake, so sending starts only after this line shows the socket is
                // listening; earlier datagrams would be lost.
                program.WaitFor("Ctrl+C or Ctrl+Break to stop...");
                foreach (var text in new[] { "One", "Two" })
                {
                    // text.Length works as the byte count because ASCII uses one byte per
                    // character.
                    client.Send(Encoding.ASCII.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, port));
                    program.WaitFor("Data received: " + text);
                }
                program.Type("\u0003");
                program.WaitFor("Stopping...");
                Assert.Equal(0, program.ExitCode());
            }
        }

        [Fact]
        public void UdpSendSendsTestLinesFromThePortToTheAddress()
        {
            const int port = 47104;
            // The sender holds the port, so its datagrams are read on loopback with a raw socket.
            using (var raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp))
            using (var receiver = new UdpClient())
            using (var program = new Session())
            {
                // On loopback the raw socket gets a copy of each UDP datagram with its IPv4
                // header.
                raw.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // A receiver that shares the port does not keep the sender from binding it.
                receiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                receiver.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                raw.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                program.Answer("Send ('s') or Receive ('r')?", "s");
                program.Answer("TCP ('t') or UDP ('u')?", "u");
                program.Answer("Port number?", port + "\n");
                // An empty address is refused and the prompt is printed again.
                program.Answer("IP address?", "\n");
                program.Answer("IP address?", "127.0.0.1\n");
                var buffer = new byte[2048];
                foreach (var expected in new[] { "Test 1\n", "Test 2\n" })
                {
                    int length;
                    // The raw socket also sees unrelated datagrams, so it skips them until the UDP
                    // destination port, in bytes 22 and 23 after a 20-byte IPv4 header, equals the
                    // port; for 47104 those bytes are 0xB8 and 0x00.
                    do { length = raw.Receive(buffer); }
                    while ((buffer[22] << 8 | buffer[23]) != port);
                    // Bytes 20 and 21 hold the source port, so the program must send from the same
                    // port it was given.
                    Assert.Equal(port, buffer[20] << 8 | buffer[21]);
                    // The payload starts after the 20-byte IPv4 header and the 8-byte UDP header.
                    Assert.Equal(expected, Encoding.ASCII.GetString(buffer, 28, length - 28));
                }
                // After Ctrl+C the UDP sender still asks for a key before it exits.
                program.Type("\u0003");
                program.Answer("Press any key to exit...", "k");
                Assert.Equal(0, program.ExitCode());
            }
        }

        // The program at a pseudo-terminal, as a person would start it (see ../shared/notes.md).
        // exec makes the program script's own child, so Ctrl+C reaches it and not a shell
        // (such as dash when SHELL is unset) that would die of it.
        private sealed class Session : IDisposable
        {
            private readonly Process _process;
            /// <summary>
            /// All output so far, shared with the reader thread and guarded by locking on itself.
            /// </summary>
            private readonly StringBuilder _output = new StringBuilder();
            private readonly Thread _reader;
            /// <summary>
            /// Index in the output just past the last text found by WaitFor.
            /// </summary>
            private int _read;

            public Session()
            {
                // script runs the command at a new pseudo-terminal: -q keeps its own messages out,
                // -f flushes output at once, -e returns the child's exit code and /dev/null
                // discards the typescript.
                var startInfo = new ProcessStartInfo("script", new[] { "-qfec", "exec dotnet \"" + Dll + "\"", "/dev/null" })
                {
                    // These redirect script's own streams; the program itself sees only the
                    // terminal.
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                _process = Process.Start(startInfo);
                // Reading one character at a time makes prompts without a line end visible at
                // once; the loop ends when Read returns -1 at end of stream.
                _reader = new Thread(() =>
                {
                    int c;
                    while ((c = _process.StandardOutput.Read()) >= 0)
                    {
                        lock (_output) { _output.Append((char)c); }
                    }
                }) { IsBackground = true };
                _reader.Start();
            }

            private string Output
            {
                // Returns a copy, so callers can search it without holding the lock.
                get { lock (_output) { return _output.ToString(); } }
            }

            // Waits for the text after what was waited for last, and fails when it does not come.
            public void WaitFor(string text)
            {
                var deadline = DateTime.UtcNow + Timeout;
                while (true)
                {
                    var output = Output;
                    var found = output.IndexOf(text, _read, StringComparison.Ordinal);
                    if (found >= 0) { _read = found + text.Length; return; }
                    // Fails, showing all output so far, once the deadline has passed without a
                    // match.
                    Assert.False(DateTime.UtcNow > deadline, "Waited for \"" + text + "\", got:\n" + output);
                    Thread.Sleep(20);
                }
            }

            public void Type(string keys)
            {
                _process.StandardInput.Write(keys);
                // Flushing sends the keys at once instead of leaving them buffered.
                _process.StandardInput.Flush();
            }

            public void Answer(string prompt, string keys)
            {
                WaitFor(prompt);
                Type(keys);
            }

            public int ExitCode()
            {
                Assert.True(_process.WaitForExit((int)Timeout.TotalMilliseconds), "Still running:\n" + Output);
                // Joining the reader makes the check below see all output up to the end of the
                // stream.
                _reader.Join(Timeout);
                Assert.DoesNotContain("Unhandled exception", Output);
                return _process.ExitCode;
            }

            public void Dispose()
            {
                // Kill(true) also ends the dotnet process under script when a test fails before
                // the program exits.
                if (!_process.HasExited) { _process.Kill(true); }
                _process.Dispose();
            }
        }
    }
}
