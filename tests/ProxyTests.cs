using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;
using static LegendOnlineCefClient.Tests.Harness;

namespace LegendOnlineCefClient.Tests
{
    public class ProxyTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own proxy, started by
        /// the constructor and stopped by Dispose.
        /// </summary>
        private readonly CachingProxy proxy = new CachingProxy();

        public ProxyTests()
        {
            proxy.Start();
        }

        public void Dispose()
        {
            proxy.Stop();
        }

        [Fact]
        public void Listens_on_a_loopback_port_until_stopped()
        {
            // The bare connect shows the port is open. After Stop the same port must refuse, and
            // Dispose then calls Stop a second time without failing the test.
            using (new TcpClient("127.0.0.1", proxy.Port))
            {
            }
            proxy.Stop();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", proxy.Port));
        }

        [Fact]
        public void Connect_drops_tracker_hosts_and_intercepts_the_others()
        {
            // Tracker hosts are closed without any reply, so ReadHead sees the connection end and
            // returns an empty string.
            foreach (string tracker in new[] { "www.google-analytics.com", "eu.stats.g.doubleclick.net" })
            {
                using (var client = new TcpClient("127.0.0.1", proxy.Port))
                {
                    Write(client.GetStream(), "CONNECT " + tracker + ":443 HTTP/1.1\r\n\r\n");
                    Assert.Equal("", ReadHead(client.GetStream()));
                }
            }
            // Any other host gets a leaf whose subject names it, and Tunnel's handshake validates
            // that leaf against the root installed by Harness.
            using (SslStream tls = Tunnel(proxy, "any.host.test"))
            {
                Assert.Equal("CN=any.host.test", tls.RemoteCertificate.Subject);
            }
        }

        [Fact]
        public void Decorative_paths_get_204_and_the_tunnel_serves_the_next_request()
        {
            using (var origin = new Origin(_ => Ok("text/plain", "next")))
            using (SslStream tls = Tunnel(proxy, GameHost))
            {
                // The proxy answers this path with 204 itself: the origin's queue ends up holding
                // only the second request, and the tunnel stays usable.
                Write(tls, Get("/upload/1544428260/role/hero-list.html?id=3", GameHost));
                Assert.StartsWith("HTTP/1.1 204 No Content\r\n", ReadResponse(tls));
                Write(tls, Get("/role/list.txt", GameHost));
                Assert.EndsWith("\r\n\r\nnext", ReadResponse(tls));
                Assert.StartsWith("GET /role/list.txt HTTP/1.1\r\n", Assert.Single(origin.Requests));
            }
        }

        [Fact]
        public void Relays_length_chunked_and_close_delimited_bodies()
        {
            // Chunks pass through verbatim, extension included, so the relayed body must equal
            // this string byte for byte.
            const string chunks = "3;x=1\r\nabc\r\n2\r\nde\r\n0\r\n\r\n";
            using (new Origin(request =>
                request.StartsWith("GET /length") ? Ok("text/plain", "hello")
                : request.StartsWith("GET /chunked") ? "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" + chunks
                : request.StartsWith("GET /unchanged") ? "HTTP/1.1 304 Not Modified\r\nContent-Length: 5\r\n\r\n"
                : request.StartsWith("GET /nothing") ? "HTTP/1.1 204 No Content\r\n\r\n"
                : "HTTP/1.1 200 OK\r\nConnection: keep-alive\r\n\r\nuntil the close"))
            using (SslStream tls = Tunnel(proxy, "localhost"))
            {
                Write(tls, Get("/length"));
                Assert.EndsWith("\r\n\r\nhello", ReadResponse(tls));
                Write(tls, Get("/chunked"));
                Assert.EndsWith("\r\n\r\n" + chunks, ReadResponse(tls));
                // 304 and 204 end at their header block, whatever their framing headers say.
                Write(tls, Get("/unchanged"));
                // ReadHead is used because the advertised five bytes never arrive; the next
                // request getting its own answer shows the proxy did not wait for them.
                Assert.Equal("HTTP/1.1 304 Not Modified\r\nContent-Length: 5\r\nConnection: keep-alive\r\n\r\n", ReadHead(tls));
                Write(tls, Get("/nothing"));
                Assert.Equal("HTTP/1.1 204 No Content\r\nConnection: keep-alive\r\n\r\n", ReadHead(tls));
                // With no length and no chunking, the body ends only when the origin closes, and
                // the proxy relays it with Connection: close in place of the origin's keep-alive.
                Write(tls, Get("/close"));
                Assert.Equal("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\nuntil the close", ReadResponse(tls));
            }
        }

        [Fact]
        public void Forwards_length_framed_request_bodies_and_drops_chunked_ones()
        {
            using (var origin = new Origin(_ => Ok("text/plain", "ok")))
            using (SslStream tls = Tunnel(proxy, "localhost"))
            {
                Write(tls, "POST /form HTTP/1.1\r\nHost: localhost\r\nContent-Length: 7\r\n\r\na=1&b=2");
                Assert.EndsWith("\r\n\r\nok", ReadResponse(tls));
                // The forwarded request keeps its seven-byte body, with Connection: keep-alive
                // added by the proxy.
                Assert.EndsWith("\r\nContent-Length: 7\r\nConnection: keep-alive\r\n\r\na=1&b=2", Assert.Single(origin.Requests));

                // A chunked request body is not forwarded: the tunnel closes with nothing read,
                // and the origin still holds only the first request.
                Write(tls, "POST /form HTTP/1.1\r\nHost: localhost\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nabc\r\n0\r\n\r\n");
                Assert.Equal("", ReadResponse(tls));
                Assert.Single(origin.Requests);
            }
        }

        [Fact]
        public void Only_upstream_connects_are_retried_three_times_then_the_tunnel_closes()
        {
            // No Origin is listening, so every upstream connect fails and the client only sees the
            // tunnel close.
            Assert.Equal("", Fetch(proxy, "localhost", Get("/nobody-home")));
            Assert.True(SpinWait.SpinUntil(() => Log().Contains("TUNNEL FAILED: SocketException"), 5000));
            string log = Log();
            // The first two failures are logged per attempt, no line names a third attempt, and
            // the run ends in TUNNEL FAILED.
            Assert.Contains("localhost: GET /nobody-home - upstream connect attempt 1 failed", log);
            Assert.Contains("localhost: GET /nobody-home - upstream connect attempt 2 failed", log);
            Assert.DoesNotContain("localhost: GET /nobody-home - upstream connect attempt 3", log);

            // An origin that breaks off mid-body has the request already: it is not sent again.
            using (var origin = new Origin(_ => "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nabc"))
            using (SslStream tls = Tunnel(proxy, "localhost"))
            {
                Write(tls, "POST /order HTTP/1.1\r\nHost: localhost\r\nContent-Length: 1\r\n\r\nx");
                // The header block comes with the proxy's keep-alive. The second ReadHead returns
                // the three bytes sent before the origin closed, once the proxy closes the tunnel.
                Assert.Equal("HTTP/1.1 200 OK\r\nContent-Length: 10\r\nConnection: keep-alive\r\n\r\n", ReadHead(tls));
                Assert.Equal("abc", ReadHead(tls));
                Assert.Single(origin.Requests);
            }
        }

        [Fact]
        public void Cacheable_assets_are_saved_and_replayed_without_the_origin()
        {
            string response;
            using (var origin = new Origin(_ => Ok("image/png", "PNG-BYTES", "Cache-Control: no-cache\r\nPragma: no-cache\r\n")))
            {
                // The query string is dropped before the request goes upstream, so v=7 and later
                // v=8 name the same saved asset.
                response = Fetch(proxy, "localhost", Get("/art/hero.png?v=7"));
                Assert.StartsWith("GET /art/hero.png HTTP/1.1\r\n", Assert.Single(origin.Requests));
            }
            Assert.Equal(
                "HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nContent-Length: 9\r\nCache-Control: public, max-age=31536000, immutable\r\nConnection: keep-alive\r\n\r\nPNG-BYTES",
                response);

            // The origin is gone by now, so this identical answer comes from the saved copy.
            Assert.Equal(response, Fetch(proxy, "localhost", Get("/art/hero.png")));
            // A second proxy instance also replays the asset, so the saved copy outlives the proxy
            // that stored it.
            var later = new CachingProxy();
            later.Start();
            try
            {
                Assert.Equal(response, Fetch(later, "localhost", Get("/art/hero.png?v=8")));
            }
            finally
            {
                later.Stop();
            }
        }

        [Fact]
        public void Manifests_get_two_minutes_and_cookie_responses_are_neither_rewritten_nor_saved()
        {
            using (var origin = new Origin(request => request.StartsWith("GET /cfg/version.xml")
                ? Ok("text/xml", "<v/>", "Cache-Control: no-cache\r\n")
                : Ok("image/png", "P", "Cache-Control: no-cache\r\nSet-Cookie: a=b\r\n")))
            {
                // The version manifest gets max-age=120, two minutes, and its query string is
                // dropped upstream like the asset's.
                Assert.Contains("\r\nCache-Control: public, max-age=120\r\n", Fetch(proxy, "localhost", Get("/cfg/version.xml?t=123")));
                // A response with Set-Cookie keeps the origin's no-cache, and the repeat fetch
                // reaching the origin shows it was not saved.
                Assert.Contains("\r\nCache-Control: no-cache\r\n", Fetch(proxy, "localhost", Get("/cookie.png")));
                Fetch(proxy, "localhost", Get("/cookie.png"));
                Assert.Equal(
                    new[] { "GET /cfg/version.xml HTTP/1.1", "GET /cookie.png HTTP/1.1", "GET /cookie.png HTTP/1.1" },
                    origin.Requests.Select(request => request.Substring(0, request.IndexOf('\r'))));
            }
        }

        [Fact]
        public void Game_pages_get_the_jsonp_shim_before_their_first_script()
        {
            // The inline script before head is left alone; the shim is expected exactly at the
            // first script inside head.
            const string page = "<html><script>early()</script><head><title>t</title><script src=\"a.js\"></script></head></html>";
            var gzipped = new MemoryStream();
            using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
            {
                Write(gzip, page);
            }
            // Latin-1 maps each byte to one char, so the compressed bytes survive Harness's
            // string-based writes.
            string gzippedText = System.Text.Encoding.Latin1.GetString(gzipped.ToArray());
            proxy.EnableJsonpPatch = true;
            using (new Origin(request => request.StartsWith("GET /plain")
                ? Ok("text/html", page)
                : "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=iso-8859-1\r\nContent-Encoding: gzip\r\nTransfer-Encoding: chunked\r\n\r\n"
                  + gzippedText.Length.ToString("x") + "\r\n" + gzippedText + "\r\n0\r\n\r\n"))
            {
                string response = null;
                // The second path serves the same page gzipped, chunked and labelled iso-8859-1,
                // and both must come out identical after patching.
                foreach (string path in new[] { "/plain.html", "/gzip.html" })
                {
                    response = Fetch(proxy, GameHost, Get(path, GameHost));
                    string body = response.Substring(response.IndexOf("\r\n\r\n") + 4);
                    int shim = body.IndexOf("<script>(function(){if(window.__jsonpPatchInstalled)");
                    Assert.Equal(page.IndexOf("<script src"), shim);
                    // Cutting from the shim up to the first script src must give back the original
                    // page exactly, so nothing else was changed.
                    Assert.Equal(page, body.Remove(shim, body.IndexOf("<script src") - shim));
                    Assert.Contains("\r\nContent-Length: " + body.Length + "\r\n", response);
                }
                // The gzip reply leaves the proxy decompressed and labelled UTF-8, with a fresh
                // length in place of its encoding and chunking.
                Assert.Contains("\r\nContent-Type: text/html; charset=utf-8\r\n", response);
                Assert.DoesNotContain("Content-Encoding", response);
                Assert.DoesNotContain("Transfer-Encoding", response);
            }
        }

        [Fact]
        public void Game_scripts_get_es6_default_parameters_rewritten()
        {
            proxy.EnableJsonpPatch = true;
            using (new Origin(_ => Ok("application/javascript", "function f(a = 1) {return a;}", "Cache-Control: max-age=60\r\nETag: \"e1\"\r\n")))
            {
                // The default parameter becomes a typeof check at the top of the body, and the
                // origin's caching headers give way to no-store, with the ETag removed.
                string response = Fetch(proxy, GameHost, Get("/js/game.js", GameHost));
                Assert.Contains("\r\nCache-Control: no-store, no-cache, must-revalidate\r\n", response);
                Assert.DoesNotContain("ETag", response);
                Assert.EndsWith("\r\n\r\nfunction f(a) { if (typeof a === 'undefined') { a = 1; } return a;}", response);
            }
        }

        [Fact]
        public void Bodies_pass_unchanged_with_the_patch_off_or_from_other_hosts()
        {
            string page = Ok("text/html", "<html><head><script>go()</script></head></html>");
            string script = Ok("application/javascript", "function f(a = 1) {return a;}");
            using (new Origin(request => request.StartsWith("GET /page") ? page : script))
            {
                foreach (string host in new[] { GameHost, "localhost" })
                {
                    // The game host runs with the patch off and the other host with it on; neither
                    // changes a body, so the only difference from the origin is the added
                    // keep-alive.
                    proxy.EnableJsonpPatch = host != GameHost;
                    Assert.Equal(page, Fetch(proxy, host, Get("/page.html", host)).Replace("Connection: keep-alive\r\n", ""));
                    Assert.Equal(script, Fetch(proxy, host, Get("/game.js", host)).Replace("Connection: keep-alive\r\n", ""));
                }
            }
        }

        [Fact]
        public void Upstream_certificates_must_chain_to_a_trusted_root_and_name_the_host()
        {
            X509Certificate2 selfSigned;
            // A self-signed certificate naming the game host, valid from yesterday to tomorrow, so
            // only the missing trust can reject it.
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + GameHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(GameHost);
                request.CertificateExtensions.Add(names.Build());
                selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            }

            using (var origin = new Origin(_ => Ok("text/plain", "reached")))
            {
                // Points the origin at a certificate, fetches through the proxy, and returns the
                // reply along with the log lines this fetch appended.
                string Through(X509Certificate2 certificate, out string log)
                {
                    origin.Certificate = certificate;
                    int logLength = Log().Length;
                    string response = Fetch(proxy, GameHost, Get("/cert.txt", GameHost));
                    log = Log().Substring(logLength);
                    return response;
                }

                // A wildcard leaf for the game host's parent domain, signed by the trusted root,
                // is accepted.
                Assert.EndsWith("reached", Through(CachingProxyCertificate.GetOrCreateLeafCertificate("*.oasgames.com"), out _));
                // A two-label wildcard, a leaf for another name and the untrusted self-signed
                // certificate each end with the tunnel closed and the reason logged.
                Assert.Equal("", Through(CachingProxyCertificate.GetOrCreateLeafCertificate("*.com"), out string twoLabels));
                Assert.Contains(GameHost + ": upstream TLS REJECTED - hostname not present in the certificate's subjectAltName list", twoLabels);
                Assert.Equal("", Through(CachingProxyCertificate.GetOrCreateLeafCertificate("elsewhere.test"), out string otherName));
                Assert.Contains(GameHost + ": upstream TLS REJECTED - hostname not present", otherName);
                Assert.Equal("", Through(selfSigned, out string untrusted));
                Assert.Contains(GameHost + ": upstream TLS REJECTED - certificate chain did not validate", untrusted);
            }
        }

        [Fact]
        public void The_log_hides_password_values_and_cookie_values()
        {
            using (new Origin(_ => Ok("text/plain", "hi", "Set-Cookie: session=s3cr3t-cookie; Path=/\r\n")))
            {
                // The pwd and Password values are expected as ***, while user=bob and the
                // valueless flag stay readable, on both the request line and the Set-Cookie line.
                Fetch(proxy, GameHost, Get("/login?user=bob&pwd=hunter2&Password=x2&flag", GameHost));
            }
            string log = Log();
            Assert.Contains(GameHost + ": GET /login?user=bob&pwd=***&Password=***&flag", log);
            Assert.Contains(GameHost + ": GET /login?user=bob&pwd=***&Password=***&flag - Set-Cookie: session=***", log);
            Assert.DoesNotContain("hunter2", log);
            Assert.DoesNotContain("s3cr3t-cookie", log);
        }
    }
}
