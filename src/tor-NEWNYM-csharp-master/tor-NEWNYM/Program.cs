using System;
using System.Net;				// For the network
using System.Net.Sockets;
using System.Text;				// Text encodings are used for the byte[] manipulation
using System.IO;

namespace tor_NEWNYM {
    class Program {

        static void Main(string[] args) {
            // Test for arguments
            if (args.Length == 0) {
                return;
            }

            int port = -1;

            // Read arguments
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "-port") {
                    int.TryParse(args[i + 1], out port);
                }
                Console.WriteLine("Arg[{0}] = [{1}]", args[i], args[i + 1]);
            }

            // Bad port / not found
            if (port <= 1000) {
                return;
            }

            // Change the new IP address
            RefreshTor(port - 1000);

        }

        private static string Refresh(int port) {
            TcpClient sender = new TcpClient("localhost", port);

            string result = string.Empty;
            string response = MakeTcpRequest("AUTHENTICATE \"CONTROL_PASSWORD\"\r\n", sender, false);

            if (response.StartsWith("250")) {
                result = MakeTcpRequest("SIGNAL NEWNYM\r\n", sender, false);
            }

            // This overwrites any NEWNYM reply, so the caller always gets the QUIT reply.
            result = MakeTcpRequest("QUIT\r\n", sender, false);
            sender.Close();

            return result;
        }

        public static void RefreshTor(int port) {
            IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);

            // Create a TCP/IP socket
            Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            
            // Connect to server
            try {
                sender.Connect(serverEndPoint);
            } catch (SocketException) {
                Console.WriteLine("Unable to connect to server.");
                return;
            }
            
            // AUTHENTICATE to server
            sender.Send(Encoding.ASCII.GetBytes("AUTHENTICATE \"CONTROL_PASSWORD\"\n"));
            byte[] received_data = new byte[ 1024 ];
            // One Receive call of at most 1024 bytes. The check below sees only what this call
            // returned.
            int received_data_length = sender.Receive(received_data);
            string send_status = Encoding.ASCII.GetString(received_data, 0, received_data_length);

            // 250 is the control-protocol success code. Contains finds it anywhere in the reply.
            if (send_status.Contains("250")) {
                // SIGNAL NEWNYM to server
                sender.Send(Encoding.ASCII.GetBytes("SIGNAL NEWNYM\r\n"));
                received_data = new byte[ 1024 ];
                received_data_length = sender.Receive(received_data);
                send_status = Encoding.ASCII.GetString(received_data, 0, received_data_length);
                if (!send_status.Contains("250")) {
                    Console.WriteLine("Unable to signal new user to server.");
                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();
                    return;
                }
                sender.Send(Encoding.ASCII.GetBytes("QUIT\r\n"));
            }
            else {
                Console.WriteLine("Unable to authenticate to server.");
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();
                return;
            }

            sender.Shutdown(SocketShutdown.Both);
            sender.Close();
            Console.WriteLine("NEWNYM completed successfully!");

        }

        /// <summary>
        /// The data that is going to be sent to the remote TCP port.
        /// IMPORTANT: Put the TCP request inside the string. So... it would be 
        /// like AUTHENTICATE\r\n
        /// </summary>
        /// <param name="message">
        /// Data that is going to be send to the remote port.
        /// IMPORTANT: Put the TCP request inside the string. So... it would be 
        /// like AUTHENTICATE\r\n
        /// </param>
        /// <param name="client">The TCP connection.</param>
        /// <param name="readToEnd">
        /// Should the response be read to end or only till the first CRLF? 
        /// True = Read to End. 
        /// False = Read till first CRLF.
        /// </param>
        /// <returns>The result of your TCP request. (string).</returns>
        public static String MakeTcpRequest(string message, TcpClient client, bool readToEnd) {
            // Timeouts are 20 seconds, given in milliseconds. A send or read that times out
            // throws.
            client.ReceiveTimeout = 20 * 1000;
            client.SendTimeout = 20 * 1000;

            var response = string.Empty;
            try {
                // -----------------------------------------------------------------------------------
                // Send the request.
                // -----------------------------------------------------------------------------------
                var writer = new StreamWriter(client.GetStream());
                writer.Write(message);
                writer.Flush();

                // -----------------------------------------------------------------------------------
                // Ok that's cool. Now let's read the response...
                // -----------------------------------------------------------------------------------
                var reader = new StreamReader(client.GetStream());
                // Read to end or not...
                response = (readToEnd) ? reader.ReadToEnd() : reader.ReadLine();
            } catch (Exception e) {
                throw e;
            }

            return response;
        }

    }
}
