/*
 * Starts a BASIC server program on a free loopback port as its own process and waits until it
 * accepts connections. It then runs a BASIC client program against it and compares the pages the
 * client prints. Both programs get the port as their first argument, $Args[0], and the server is
 * killed at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace nbasic.Tests
{
    /// <summary>
    /// A BASIC HTTP server (InitializeHttpServer, run in the background on a free port of
    /// 127.0.0.1) answered by a BASIC client (GetHttpClient, PostHttpClient).
    /// </summary>
    public class HttpTests
    {
        const string Server = @"Function OnReq(route, req)
  page = ""<p>Home</p>""
  If route = ""hello"" Then
    q = req.QueryString
    s = req.InputStream
    r = System.IO.StreamReader.New(s)
    page = ""<p>"" + req.HttpMethod + "" "" + q.Get(""name"") + "" "" + r.ReadToEnd() + ""</p>""
  End If
  Return page
End Function
u = ""http://127.0.0.1:"" + $Args[0] + ""/""
prefixes = []
AddItem(prefixes, u)
routes = {""/"": ""home"", ""/hello?name=Bob"": ""hello""}
InitializeHttpServer(ToArray(prefixes), routes, AddressOf(""OnReq""))
End
";
        const string Client = @"Sub OnText(text)
  Print text
End Sub
InitializeHttpClient(AddressOf(""OnText""))
root = ""http://127.0.0.1:"" + $Args[0]
u = root + ""/""
GetHttpClient(u)
u = root + ""/hello?name=Bob""
GetHttpClient(u)
PostHttpClient(u, ""a=1&b=x%20y"")
u = root + ""/nowhere""
GetHttpClient(u)
End
";

        static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released for
            // the BASIC program to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ClientProgramGetsAndPostsToServerProgram()
        {
            int port = FreePort();
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "server.bas"), Server);
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + Basic.Exe + "\" server.bas " + port)
                { WorkingDirectory = dir, UseShellExecute = false });
            try
            {
                // Polls up to 100 times, 100 ms apart (about 10 s), until the server program
                // accepts a TCP connection, so the client does not start before the server
                // listens.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { System.Threading.Thread.Sleep(100); }
                }
                var (code, output) = Basic.Run(Client, args: port.ToString(), seconds: 20);
                Assert.Equal(0, code);
                // The root route gives the home page. A GET to the hello route shows an empty
                // body, while a POST echoes its body unchanged. A route not in the table gets the
                // server's built-in not-found page.
                Assert.Equal("<p>Home</p>\n<p>GET Bob </p>\n<p>POST Bob a=1&b=x%20y</p>\n"
                    + "<html><body><h1>Request route does not found.</h1></body></html>\n", output);
            }
            finally
            {
                // Killing the server in finally ends it even when an assertion fails.
                server.Kill();
            }
        }

        [Fact]
        public void RequestToAClosedPortReportsConnectionRefused()
        {
            // Nothing listens on the released port, so the GET is refused and the client stops
            // with exit code 9.
            var (code, output) = Basic.Run("InitializeHttpClient(AddressOf(\"X\"))\nGetHttpClient(\"http://127.0.0.1:" + FreePort() + "/\")\n", seconds: 20);
            Assert.Equal(9, code);
            Assert.Contains("Connection refused", output);
        }
    }
}
