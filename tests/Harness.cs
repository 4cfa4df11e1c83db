using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// The origin server binds port 443, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegendOnlineCefClient.Tests
{
    // The proxy's side of the tests: a fresh HOME, a client that tunnels through the proxy, and
    // an origin server on 127.0.0.1:443. Everything travels as Latin-1 text.
    internal static class Harness
    {
        // A game host (IsJsonpPatchHost, IsJsRewriteHost, its cookies logged): .ci/run maps it
        // to 127.0.0.1 in /etc/hosts.
        public const string GameHost = "img.oasgames.com";

        private static readonly Regex ContentLength = new Regex(@"(?im)^content-length: *(\d+)");

        [ModuleInitializer]
        internal static void UseFreshHome()
        {
            // UserDataDir and the current user's certificate stores both live under HOME.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("proxy-tests-").FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            CachingProxyCertificate.TryInstallRootCertificateSilently();
        }

        public static string Log()
        {
            string path = Path.Combine(AppPaths.UserDataDir, "proxy-debug.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string Get(string path, string host = "localhost")
        {
            return "GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\n\r\n";
        }

        public static string Ok(string contentType, string body, string extraHeaders = "")
        {
            return "HTTP/1.1 200 OK\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\n" + extraHeaders + "\r\n" + body;
        }

        // CONNECT through the proxy, then TLS that must validate against the trusted root.
        public static SslStream Tunnel(CachingProxy proxy, string host)
        {
            var client = new TcpClient("127.0.0.1", proxy.Port) { ReceiveTimeout = 20000 };
            Write(client.GetStream(), "CONNECT " + host + ":443 HTTP/1.1\r\nHost: " + host + ":443\r\n\r\n");
            Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", ReadHead(client.GetStream()));
            var tls = new SslStream(client.GetStream());
            tls.AuthenticateAsClient(host);
            return tls;
        }

        public static string Fetch(CachingProxy proxy, string host, string request)
        {
            using (SslStream tls = Tunnel(proxy, host))
            {
                Write(tls, request);
                return ReadResponse(tls);
            }
        }

        public static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // The header block, or what came before the connection closed.
        public static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            int b;
            while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
            {
                head.Append((char)b);
            }
            return head.ToString();
        }

        // A header block and its Content-Length body, if it has one.
        public static string ReadMessage(Stream stream)
        {
            string head = ReadHead(stream);
            Match length = ContentLength.Match(head);
            if (!length.Success)
            {
                return head;
            }
            byte[] body = new byte[int.Parse(length.Groups[1].Value)];
            stream.ReadExactly(body);
            return head + Encoding.Latin1.GetString(body);
        }

        // A whole response as it came: framed by Content-Length, chunked, or up to the close.
        public static string ReadResponse(Stream stream)
        {
            string message = ReadMessage(stream);
            if (ContentLength.IsMatch(message) || message.StartsWith("HTTP/1.1 204"))
            {
                return message;
            }
            var body = new StringBuilder();
            bool chunked = message.IndexOf("transfer-encoding: chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            int b;
            while (!(chunked && body.ToString().EndsWith("\r\n0\r\n\r\n")) && (b = stream.ReadByte()) >= 0)
            {
                body.Append((char)b);
            }
            return message + body;
        }
    }

    // Answers each connection's one request with respond(request) and closes it. The certificate
    // is the proxy's own leaf for the name the client asks for, unless Certificate is set.
    internal sealed class Origin : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 443);
        private readonly Func<string, string> respond;

        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public X509Certificate2 Certificate;

        public Origin(Func<string, string> respond)
        {
            this.respond = respond;
            listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                try
                {
                    X509Certificate2 fixedCertificate = Certificate;
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificateSelectionCallback = (_, name) =>
                            fixedCertificate ?? CachingProxyCertificate.GetOrCreateLeafCertificate(name),
                    });
                    string request = Harness.ReadMessage(tls);
                    Requests.Enqueue(request);
                    Harness.Write(tls, respond(request));
                    await tls.ShutdownAsync();
                }
                catch (Exception ex) when (ex is IOException || ex is System.Security.Authentication.AuthenticationException)
                {
                    // A handshake the proxy refused.
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
