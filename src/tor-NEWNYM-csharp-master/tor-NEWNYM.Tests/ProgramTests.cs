/*
 * Runs the program's entry point against a scripted loopback control port and checks both what it
 * prints and which command lines reach the port. Peer starts a listener and records the received
 * lines in a background task. Start captures the console while the entry point runs. Each test
 * starts a peer, runs the program, then awaits the recorded lines. The last test calls
 * MakeTcpRequest directly over a raw client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace tor_NEWNYM.Tests {
    // One class, so that the tests that redirect the console never run in parallel
    public class ProgramTests {

        /// <summary>
        /// Exact lines the program is expected to send, in order; the refusal tests compare against
        /// a prefix of it.
        /// </summary>
        private static readonly string[] Commands = { "AUTHENTICATE \"CONTROL_PASSWORD\"", "SIGNAL NEWNYM", "QUIT" };

        // A control port on loopback: answers each line it reads with the next reply, records the lines, closes after QUIT
        private static (int port, Task<List<string>> lines) Peer(params string[] replies) {
            // Port 0 lets the OS pick a free port; starting the listener before returning lets the
            // program's connect queue even before the accept runs.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var lines = Task.Run(() => {
                var received = new List<string>();
                using (var client = listener.AcceptTcpClient()) {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string line;
                    // The loop also ends when the client closes, which is how exchanges without
                    // QUIT finish.
                    while ((line = reader.ReadLine()) != null) {
                        received.Add(line);
                        // The nth line gets the nth reply; with one reply, a second line is
                        // recorded but unanswered.
                        if (received.Count <= replies.Length) writer.Write(replies[received.Count - 1] + "\r\n");
                        if (line == "QUIT") break;
                    }
                }
                listener.Stop();
                return received;
            });
            return (((IPEndPoint)listener.LocalEndpoint).Port, lines);
        }

        // Starts the program as its host does, and returns the lines it printed
        private static string[] Start(params string[] args) {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try {
                // The entry point takes one string array, so args is wrapped as its single
                // argument; finally restores the console even if it throws.
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            } finally {
                Console.SetOut(console);
            }
            // Dropping empty entries removes the blank left by the final newline, so [^1] is the
            // last printed line.
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public async Task NewnymAuthenticatesSignalsAndQuits() {
            var (port, lines) = Peer("250 OK", "250 OK");
            // The peer listens on port but the argument is port plus 1000, so the program is
            // expected to connect 1000 below its argument, e.g. 51000 reaches 50000.
            var arg = (port + 1000).ToString();
            Assert.Equal(new[] { $"Arg[-port] = [{arg}]", "NEWNYM completed successfully!" }, Start("-port", arg));
            Assert.Equal(Commands, await lines);
        }

        [Theory]
        [InlineData(new[] { "515 Authentication failed" }, "Unable to authenticate to server.", 1)]
        [InlineData(new[] { "250 OK", "552 Unrecognized signal" }, "Unable to signal new user to server.", 2)]
        public async Task RefusalIsReportedAndEndsTheExchange(string[] replies, string message, int commands) {
            var (port, lines) = Peer(replies);
            Assert.Equal(message, Start("-port", (port + 1000).ToString())[^1]);
            // On an authentication refusal only AUTHENTICATE arrives; on a signal refusal SIGNAL
            // NEWNYM follows; neither case sends QUIT.
            Assert.Equal(Commands[..commands], await lines);
        }

        [Theory]
        [InlineData(new string[0], new string[0])]
        [InlineData(new[] { "-port", "1000" }, new[] { "Arg[-port] = [1000]" })]
        public void BadArgumentsConnectNowhere(string[] args, string[] printed) {
            // With 1000 the derived port would be 0, and only the argument echo is expected.
            Assert.Equal(printed, Start(args));
        }

        [Fact]
        public void NothingListeningIsReported() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping frees the port, so nothing listens there when the program connects.
            listener.Stop();
            Assert.Equal("Unable to connect to server.", Start("-port", (port + 1000).ToString())[^1]);
        }

        [Fact]
        public async Task MakeTcpRequestReadsOneLineOrToTheEnd() {
            var (port, lines) = Peer("250 OK", "250-closing\r\n250 connection");
            using (var client = new TcpClient("127.0.0.1", port)) {
                Assert.Equal("250 OK", Program.MakeTcpRequest("GETINFO version\r\n", client, false));
                // The second reply holds a CRLF, so it arrives as two lines; reading to the end
                // keeps every CRLF and ends because the peer closes after QUIT, while the
                // single-line read drops it.
                Assert.Equal("250-closing\r\n250 connection\r\n", Program.MakeTcpRequest("QUIT\r\n", client, true));
            }
            Assert.Equal(new[] { "GETINFO version", "QUIT" }, await lines);
        }
    }
}
