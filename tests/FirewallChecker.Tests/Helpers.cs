/*
 * Launches the built FirewallChecker.dll with dotnet in a chosen working folder, writes definition
 * XML, and serves HTTP on loopback for the tests. A test creates a TestListener, puts its Url into
 * a definition, runs the program and afterwards reads the request heads the listener recorded.
 * ClosedPort and Dispose both stop listeners, so later connections to those ports are refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FirewallChecker.Tests
{
    /// <summary>
    /// Starts the built program as its users do and writes the definition files it reads.
    /// </summary>
    static class Run
    {
        // Returns the exit code and everything written to the console, standard error included.
        public static (int code, string output) Program(string folder, params string[] args)
        {
            // ArgumentList passes each argument as one item, keeping values with spaces or
            // backslashes such as not a uri intact.
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FirewallChecker.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // since reading them one after the other could block once the unread pipe fills.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Error text is appended after all output, so the order between the two streams is
                // not kept.
                return (process.ExitCode, output + errors.Result);
            }
        }

        public static string TempFolder()
        {
            // Each call makes a new uniquely named folder under the system temp path.
            return Directory.CreateTempSubdirectory("fwcheck").FullName;
        }

        public static string Definition(string folder, string groups, string name = "defs.xml")
        {
            string path = Path.Combine(folder, name);
            // Wraps the given group elements in a FirewallDefinition root with an XML declaration;
            // groups is inserted as raw text, so it must already be well-formed.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<FirewallDefinition>\n" + groups + "\n</FirewallDefinition>\n");
            return path;
        }

        // A port on 127.0.0.1 where nothing listens, so a request to it is refused.
        public static int ClosedPort()
        {
            // Binding to port 0 makes the system choose a free port, and after Stop nothing
            // listens on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A small HTTP server on 127.0.0.1 that stands in for the endpoints and the proxy. It keeps
    /// the head of every request and answers with what the handler returns for it.
    /// </summary>
    sealed class TestListener : IDisposable
    {
        /// <summary>
        /// Bound to port 0, so each instance gets its own free port, which Url reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> handler;
        /// <summary>
        /// Request heads in arrival order, locked while adding because Serve runs on pool threads;
        /// tests read it after the program has exited.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public TestListener(Func<string, string> handler)
        {
            this.handler = handler;
            listener.Start();
            // Accepting runs in the background, so the constructor returns with the listener
            // already bound and Url usable.
            Task.Run(Accept);
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static string Answer(int status, string body, string header = "")
        {
            // Builds a complete raw response: the status line, an optional extra header that must
            // end in CRLF, the UTF-8 byte length of the body and Connection: close so the client
            // does not reuse the socket.
            return "HTTP/1.1 " + status + " Test\r\n" + header + "Content-Length: " + Encoding.UTF8.GetByteCount(body) +
                "\r\nConnection: close\r\n\r\n" + body;
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Accepting throws once Dispose stops the listener, which ends this loop.
                    return;
                }
                // Each connection is served on its own task, so a slow client does not hold up
                // accepting.
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StringBuilder head = new StringBuilder();
                string line;
                // Reads up to the blank line that ends the head; any request body is left unread.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    head.AppendLine(line);
                lock (Requests)
                    Requests.Add(head.ToString());
                // The handler sees the same head text that was recorded, and its string is sent
                // unchanged before the using blocks close the connection.
                byte[] answer = Encoding.UTF8.GetBytes(handler(head.ToString()));
                stream.Write(answer, 0, answer.Length);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
