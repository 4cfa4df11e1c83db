/*
 * Runs a loopback HTTPS proxy that ends each CONNECT tunnel with a per-host certificate, forwards
 * every decrypted HTTP/1.1 request to the real host on port 443 over a newly validated TLS
 * connection, and relays the answer back down the same tunnel. Start binds an OS-chosen port and
 * launches the accept loop. HandleClientAsync performs the CONNECT exchange and the TLS handshake,
 * then calls ServeOneRequestAsync repeatedly until it returns false. Each request is checked
 * against the block lists and the disk cache before going upstream. RelayResponseAsync then picks
 * a relay mode from the response's status and framing headers, and may rewrite HTML or scripts or
 * save the body to the cache. All instances share one debug log guarded by a lock, and Stop
 * cancels the token that every tunnel's reads and writes use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace LegendOnlineCefClient
{
    // Local HTTPS intercepting proxy, run inside the CEF client process. Each
    // CONNECT tunnel is terminated with a per-host leaf certificate, every
    // request is forwarded to the real host over a validated TLS connection,
    // and successful GET responses for static assets are stored in an on-disk
    // cache and replayed on later runs. Tracker hosts and a few decorative
    // paths are blocked, and pages and scripts from the game's own hosts can be
    // patched (JSONP shim and ES6 default-parameter rewrite).
    internal sealed class CachingProxy
    {
        /// <summary>
        /// Matched as case-insensitive suffixes of the path with its query removed, so
        /// "/a/b.PNG?x=1" qualifies. A GET for one of these is a candidate for the disk cache, and
        /// because IsLongCacheAssetUrl also consults IsCacheableAssetPath, a 200 response for one
        /// of these gets the one-year Cache-Control as well.
        /// </summary>
        private static readonly string[] CacheableExtensions =
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".swf", ".bswf",
            ".mp3", ".ogg", ".wav", ".m4a", ".flv", ".woff", ".woff2",
            ".ttf", ".eot"
        };

        // Tracker/analytics hosts the game does not need. CONNECT tunnels to
        // these hosts (and their subdomains) are dropped.
        private static readonly string[] BlockedHosts =
        {
            "www.googletagmanager.com",
            "www.google-analytics.com",
            "google-analytics.com",
            "analytics.google.com",
            "stats.g.doubleclick.net",
            "vipsac.oasgames.com",
            "collect.mdata.cool",
            "pin.mdata.cool",
            "pin.oasgames.com",
            "www.oasgames.com",
            "plugins.oasgames.com"
        };

        // Finer blocking than BlockedHosts: specific (host, path-prefix) pairs
        // that are answered with 204 No Content while the rest of the same
        // host keeps working.
        private static readonly (string Host, string PathPrefix)[] BlockedPaths =
        {
            ("img.oasgames.com", "/upload/1544428260/role/hero-list.html"),
            ("www.facebook.com", "/plugins/like.php"),
            ("www.google.com.br", "/ads/ga-audiences")
        };

        /// <summary>
        /// Holds entry pairs named &lt;key&gt;.headers and &lt;key&gt;.body. Start creates the
        /// folder, and a lookup counts as a hit only when both files of a pair exist.
        /// </summary>
        private readonly string cacheDir = Path.Combine(AppPaths.UserDataDir, "proxy-cache");
        /// <summary>
        /// Static, so every proxy instance appends to the same file under the user-data directory.
        /// </summary>
        private static readonly string LogPath = Path.Combine(AppPaths.UserDataDir, "proxy-debug.log");
        /// <summary>
        /// Serialises appends from concurrently running tunnels so that log lines written at the
        /// same moment do not interleave.
        /// </summary>
        private static readonly object LogLock = new object();
        private TcpListener listener;
        /// <summary>
        /// Its token flows into every tunnel's reads, writes and retry delays. Cancelling it ends
        /// the accept loop and makes in-flight token-aware I/O throw.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Fires every UpstreamIdleLifetime (15 s) to prune pooled connections that nobody rents
        /// again.
        /// </summary>
        private Timer poolSweepTimer;

        // Query parameters whose VALUES are credentials and therefore must never
        // reach the debug log in plain text. Parameter NAMES are still logged so
        // the surrounding request shape stays diagnosable.
        private static readonly string[] SensitiveQueryParamNames =
        {
            "pwd", "password", "passwd"
        };

        // Mirrors the request line's query string with every sensitive
        // parameter's value replaced by "***". Applied only to log output - the
        // upstream request is always sent unmodified.
        private static string RedactSensitiveQuery(string path)
        {
            // Without a '?' the path is returned as it is. Example: "/login?user=a&pwd=x" becomes
            // "/login?user=a&pwd=***".
            int queryStart = path.IndexOf('?');
            if (queryStart < 0)
            {
                return path;
            }

            string[] pairs = path.Substring(queryStart + 1).Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                // A pair without '=', such as a bare "flag", is left unchanged because it carries
                // no value that could leak.
                int equalsIndex = pairs[i].IndexOf('=');
                if (equalsIndex < 0)
                {
                    continue;
                }
                // Names are compared case-insensitively, so "PWD=..." and "Password=..." are
                // redacted too. Only the first '=' splits name from value, so the whole remainder
                // is replaced.
                string paramName = pairs[i].Substring(0, equalsIndex);
                foreach (string sensitive in SensitiveQueryParamNames)
                {
                    if (string.Equals(paramName, sensitive, StringComparison.OrdinalIgnoreCase))
                    {
                        pairs[i] = paramName + "=***";
                        break;
                    }
                }
            }

            // Rebuilds the string with the same separators and pair order, so the logged path
            // differs from the input only in the redacted values.
            return path.Substring(0, queryStart) + "?" + string.Join("&", pairs);
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are swallowed here. Taking the lock
        /// around the file append keeps each message on a whole line even when several tunnels log
        /// at once.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                lock (LogLock)
                {
                    // Uses local time with milliseconds and ends each line with LF only, for
                    // example "14:03:07.125 host: GET /x".
                    File.AppendAllText(LogPath, string.Format("{0:HH:mm:ss.fff} {1}\n", DateTime.Now, message));
                }
            }
            catch (IOException)
            {
                // Intentional: diagnostics must never fail the request that triggered them.
            }
            catch (UnauthorizedAccessException)
            {
                // Same rationale as above - a transient file lock is not worth crashing the tunnel.
            }
        }

        // Largest response body that is buffered into memory and written to
        // disk as one cache entry. Larger cacheable responses are relayed
        // without caching.
        private const long MaxCacheableBodyBytes = 25L * 1024 * 1024;

        // Upper bound of idle upstream connections kept per host.
        private const int MaxPooledConnectionsPerHost = 16;

        // Idle upstream connections, keyed by target host.
        private readonly ConcurrentDictionary<string, ConcurrentQueue<PooledUpstreamConnection>> upstreamPool =
            new ConcurrentDictionary<string, ConcurrentQueue<PooledUpstreamConnection>>(StringComparer.OrdinalIgnoreCase);

        // Pooled upstream connections older than this are closed.
        private static readonly TimeSpan UpstreamIdleLifetime = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Bundles a TCP socket with the TLS stream layered on it so both can be closed together.
        /// The age counter starts when the object is constructed, not when it is placed in the
        /// pool.
        /// </summary>
        private sealed class PooledUpstreamConnection
        {
            public TcpClient TcpClient { get; }
            public Stream TlsStream { get; }
            private readonly DateTime pooledAt = DateTime.UtcNow;

            public PooledUpstreamConnection(TcpClient tcpClient, Stream tlsStream)
            {
                this.TcpClient = tcpClient;
                this.TlsStream = tlsStream;
            }

            public bool IsExpired
            {
                // True once more than UpstreamIdleLifetime (15 s) has passed since construction.
                // For example, an object created at 10:00:00 expires from 10:00:15 onward, whether
                // or not it was used in between.
                get { return DateTime.UtcNow - pooledAt > UpstreamIdleLifetime; }
            }

            /// <summary>
            /// Closes the TLS stream before the socket, and each step swallows the exceptions that
            /// a broken or already closed connection raises, so the socket is still released when
            /// the TLS side fails.
            /// </summary>
            public void Dispose()
            {
                try { TlsStream.Dispose(); } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
                try { TcpClient.Dispose(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Dequeues until it finds an entry that is neither expired nor disconnected. Every stale
        /// entry it passes is disposed on the way. The result is null when the host has no queue or
        /// when every queued entry was stale.
        /// </summary>
        private PooledUpstreamConnection RentUpstream(string host)
        {
            ConcurrentQueue<PooledUpstreamConnection> queue;
            if (!upstreamPool.TryGetValue(host, out queue))
            {
                return null;
            }

            PooledUpstreamConnection pooled;
            while (queue.TryDequeue(out pooled))
            {
                if (!pooled.IsExpired && pooled.TcpClient.Connected)
                {
                    return pooled;
                }
                pooled.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Creates the host's queue on first use. When 16 connections (MaxPooledConnectionsPerHost)
        /// are already idle for that host, the returned connection is disposed instead of queued.
        /// </summary>
        private void ReturnUpstream(string host, PooledUpstreamConnection pooled)
        {
            ConcurrentQueue<PooledUpstreamConnection> queue =
                upstreamPool.GetOrAdd(host, _ => new ConcurrentQueue<PooledUpstreamConnection>());
            if (queue.Count >= MaxPooledConnectionsPerHost)
            {
                pooled.Dispose();
                return;
            }
            queue.Enqueue(pooled);
        }

        /// <summary>
        /// Empties every host queue and disposes each connection. The empty queues stay in the
        /// dictionary.
        /// </summary>
        private void DisposeAllPooledUpstream()
        {
            foreach (ConcurrentQueue<PooledUpstreamConnection> queue in upstreamPool.Values)
            {
                PooledUpstreamConnection pooled;
                while (queue.TryDequeue(out pooled))
                {
                    pooled.Dispose();
                }
            }
        }

        // Injected into HTML pages from the game's hosts: routes the page's
        // alert/confirm/prompt/onerror to the host log and makes jQuery.ajax
        // JSONP requests go through a plain <script> insertion.
        private const string JsonpPatchScript = @"(function(){if(window.__jsonpPatchInstalled){return;}window.__jsonpPatchInstalled=true;function __reportToHost(msg){window.__alertLog=window.__alertLog||[];window.__alertLog.push(msg);try{window.external&&window.external.LogFromPage&&window.external.LogFromPage(msg);}catch(e){}}window.alert=function(msg){__reportToHost(String(msg));};window.confirm=function(msg){__reportToHost('[confirm] '+String(msg));return true;};window.prompt=function(msg,def){__reportToHost('[prompt] '+String(msg));return def||'';};window.onerror=function(msg,src,line,col){__reportToHost('[jserror] '+msg+' @ '+src+':'+line+':'+col);return true;};var attempts=0;var iv=setInterval(function(){attempts++;var jq=window.jQuery||window.$;if(jq&&jq.fn&&jq.fn.jquery&&!jq.__jsonpPatched){jq.__jsonpPatched=true;window.__jsonpPatchLog=window.__jsonpPatchLog||[];window.__jsonpPatchLog.push('attempt '+attempts+': patched jQuery '+jq.fn.jquery);var nativeAjax=jq.ajax;jq.ajax=function(a,b){var settings=(typeof a==='object'&&a)?a:(b||{});if(typeof a==='string'){settings.url=a;}var reqUrl=settings.url||'';var isJsonp=settings.dataType==='jsonp'||(typeof reqUrl==='string'&&reqUrl.indexOf('=?')>=0)||(typeof settings.data==='string'&&settings.data.indexOf('=?')>=0);if(!isJsonp){return nativeAjax.apply(this,arguments);}var reqData=settings.data;if(reqData){var dataStr=typeof reqData==='string'?reqData:(function(){var p=[];for(var k in reqData){if(Object.prototype.hasOwnProperty.call(reqData,k)){p.push(encodeURIComponent(k)+'='+encodeURIComponent(reqData[k]));}}return p.join('&');})();if(dataStr){reqUrl+=(reqUrl.indexOf('?')>=0?'&':'?')+dataStr;}}var cbName='__manualJsonpCb_'+Date.now()+'_'+Math.floor(Math.random()*1000000);var finalUrl=reqUrl.indexOf('=?')>=0?reqUrl.replace('=?','='+cbName):reqUrl+(reqUrl.indexOf('?')>=0?'&':'?')+'callback='+cbName;var deferred=jq.Deferred?jq.Deferred():null;var successFns=[];if(typeof settings.success==='function'){successFns.push(settings.success);}else if(settings.success&&settings.success.length){successFns=settings.success.slice();}if(deferred){for(var i=0;i<successFns.length;i++){deferred.done(successFns[i]);}}var script=document.createElement('script');var cleanup=function(){try{delete window[cbName];}catch(e){}try{script.parentNode&&script.parentNode.removeChild(script);}catch(e){}};window[cbName]=function(responseData){try{if(deferred){deferred.resolve(responseData);}else{for(var i=0;i<successFns.length;i++){successFns[i](responseData);}}}catch(e){}cleanup();};script.onerror=function(){try{if(deferred){deferred.reject();}else if(typeof settings.error==='function'){settings.error();}}catch(e){}cleanup();};script.src=finalUrl;(document.head||document.getElementsByTagName('head')[0]).appendChild(script);return deferred?deferred.promise():undefined;};}if(attempts>4000){clearInterval(iv);}},5);})();";

        /// <summary>
        /// Gates both body rewrites: the JSONP shim for HTML pages and the ES6 default-parameter
        /// fix for scripts. It defaults to false, which leaves bodies untouched.
        /// </summary>
        public bool EnableJsonpPatch { get; set; }

        /// <summary>
        /// Stays 0 until Start has bound the listener. Start then sets it to the port the operating
        /// system assigned.
        /// </summary>
        public int Port { get; private set; }

        public CachingProxy()
        {
        }

        /// <summary>
        /// Creates the cache folder before any request can arrive. It binds port 0 so the operating
        /// system picks a free port, then reads that port back into Port. It starts the accept loop
        /// without awaiting it, so Start returns as soon as listening has begun.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(cacheDir);
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // The token is captured before Task.Run, so the loop keeps observing this start's
            // cancellation source.
            Task.Run(() => AcceptLoopAsync(token));

            // Periodically closes connections that have been pooled longer
            // than UpstreamIdleLifetime - RentUpstream itself only re-checks
            // staleness lazily on reuse.
            poolSweepTimer = new Timer(_ => SweepExpiredPooledConnections(), null, UpstreamIdleLifetime, UpstreamIdleLifetime);
        }

        /// <summary>
        /// Takes each queue's count first and examines only that many entries, so surviving entries
        /// that are re-enqueued at the tail are not seen twice in one pass. Example: a queue of 3
        /// with one expired entry ends with the two live ones in their original relative order. The
        /// loop stops early if a concurrent RentUpstream drains the queue.
        /// </summary>
        private void SweepExpiredPooledConnections()
        {
            foreach (ConcurrentQueue<PooledUpstreamConnection> queue in upstreamPool.Values)
            {
                int count = queue.Count;
                for (int i = 0; i < count; i++)
                {
                    PooledUpstreamConnection pooled;
                    if (!queue.TryDequeue(out pooled))
                    {
                        break;
                    }
                    if (pooled.IsExpired)
                    {
                        pooled.Dispose();
                    }
                    else
                    {
                        queue.Enqueue(pooled);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels first, so the accept loop and running tunnels see the token. Stopping the
        /// listener then makes the pending accept throw, which the loop treats as its exit. The
        /// timer is disposed before the pool is drained so that no sweep runs over the queues while
        /// they are being emptied.
        /// </summary>
        public void Stop()
        {
            try
            {
                cts?.Cancel();
                listener?.Stop();
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // Already stopped - nothing left to tear down.
            }
            poolSweepTimer?.Dispose();
            DisposeAllPooledUpstream();
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            // Also re-checked after each accepted client, so a cancellation between accepts ends
            // the loop without waiting for another connection.
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // AcceptTcpClientAsync takes no token here. It ends when Stop stops the
                    // listener, which raises one of the exception types filtered below.
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // Listener was stopped or the accept loop was cancelled - exit cleanly.
                    break;
                }
#pragma warning disable CS4014
                // Not awaited, so each client is served concurrently. HandleClientAsync catches
                // its own exceptions and disposes the client, so nothing escapes the discarded
                // task.
                HandleClientAsync(client, token);
#pragma warning restore CS4014
            }
        }

        /// <summary>
        /// Accepts only the CONNECT method. Any other first line, or a connection that closes
        /// before sending one, is dropped without a reply. The raw client stream carries TLS
        /// records after the 200 reply, and HTTP is read only from the decrypted stream.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                try
                {
                    client.NoDelay = true;
                    using (NetworkStream clientStream = client.GetStream())
                    {
                        string requestLine = await ReadLineAsync(clientStream, token);
                        if (requestLine == null || !requestLine.StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        // "CONNECT host:443 HTTP/1.1" -> target "host"
                        string target = requestLine.Split(' ')[1];
                        // Keeps the part before ':' and ignores the requested port, because the
                        // upstream connection always goes to port 443. Example: "CONNECT
                        // cdn.example.com:443 HTTP/1.1" gives target "cdn.example.com:443" and
                        // host "cdn.example.com".
                        string host = target.Split(':')[0];

                        // Drain the CONNECT request's own header block.
                        string line;
                        // Reads up to the blank line that ends the CONNECT header block, or up to
                        // end of stream, since both null and "" stop the loop. Without this, those
                        // header lines would be fed into the TLS handshake as if they were record
                        // bytes.
                        while (!string.IsNullOrEmpty(line = await ReadLineAsync(clientStream, token)))
                        {
                        }

                        // A blocked host is closed after its headers are drained, without any HTTP
                        // reply, so the browser sees the tunnel fail.
                        if (IsBlockedHost(host))
                        {
                            Log(host + ": blocked (tracker/analytics host)");
                            return;
                        }

                        // The client starts its TLS handshake only after this reply, so it must be
                        // written before Accept runs.
                        byte[] connectOk = Encoding.ASCII.GetBytes(
                            "HTTP/1.1 200 Connection Established\r\n\r\n");
                        await clientStream.WriteAsync(connectOk, 0, connectOk.Length, token);

                        // Present a locally-trusted leaf certificate for this host
                        // and terminate the client's TLS with Bouncy Castle.
                        X509Certificate2 leafCert = CachingProxyCertificate.GetOrCreateLeafCertificate(host);

                        // A fresh crypto provider and server object are created for each tunnel,
                        // and the leaf certificate and key come from CachingProxyCertificate for
                        // this host.
                        BcTlsCrypto serverCrypto = new BcTlsCrypto();
                        ProxyTlsServer tlsServer = new ProxyTlsServer(serverCrypto, leafCert);
                        TlsServerProtocol serverProtocol = new TlsServerProtocol(clientStream);
                        // Accept blocks until the handshake completes, so it runs on the thread
                        // pool. The token only stops the task from starting; it does not interrupt
                        // a handshake already underway.
                        await Task.Run(() => serverProtocol.Accept(tlsServer), token);
                        // Plaintext HTTP/1.1 is read from and written to this stream. Its TLS
                        // records travel over clientStream.
                        Stream decryptedClientStream = serverProtocol.Stream;

                        // Serve requests off this one client connection until it goes away.
                        while (await ServeOneRequestAsync(decryptedClientStream, host, token))
                        {
                            // keep the tunnel open for the next request on this connection
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a TLS handshake error, a final failed upstream
                    // connection or a cancelled token, ends up here. The tunnel is then closed by
                    // the surrounding using.
                    Log("TUNNEL FAILED: " + DescribeException(ex));
                }
            }
        }

        /// <summary>
        /// Consumes one complete request (line, headers and any Content-Length body) before writing
        /// anything, so the next call starts exactly at the following request line on the
        /// kept-alive tunnel. It returns true to keep the tunnel open and false to close it.
        /// </summary>
        private async Task<bool> ServeOneRequestAsync(Stream clientStream, string host, CancellationToken token)
        {
            string requestLine = await ReadLineAsync(clientStream, token);
            if (requestLine == null)
            {
                return false;
            }

            // Example: "GET /img/a.png HTTP/1.1" splits into method "GET", path "/img/a.png" and
            // the protocol, which is ignored.
            string[] parts = requestLine.Split(' ');
            if (parts.Length < 2)
            {
                Log(host + ": malformed request line '" + requestLine + "'");
                return false;
            }
            string method = parts[0];
            string path = parts[1];
            // Short lifetime is tested first and wins. A path such as
            // "/uploads/1234567/config.xml", which both checks would accept, gets the two-minute
            // lifetime.
            bool isShortCacheAsset = IsShortCacheAssetUrl(path);
            bool isLongCacheAsset = !isShortCacheAsset && IsLongCacheAssetUrl(path);
            // Assets with a fixed cache lifetime are requested without their
            // query string.
            if (path.IndexOf('?') >= 0 && (isShortCacheAsset || isLongCacheAsset))
            {
                // Example: "/img/hero_1a2b3c.png?v=9" becomes "/img/hero_1a2b3c.png". The
                // shortened path is what gets forwarded upstream, logged and hashed into the cache
                // key, so requests that differ only in their query share one cache entry.
                path = path.Split('?')[0];
            }

            Log(host + ": " + method + " " + RedactSensitiveQuery(path));

            var requestHeaders = await ReadHeadersAsync(clientStream, token);
            byte[] requestBody = null;
            // Only a parsable, positive Content-Length leads to reading a body. A value of "0", an
            // unparsable value or a missing header leaves requestBody null, so no Content-Length
            // is sent upstream.
            if (requestHeaders.TryGetValue("content-length", out string rawRequestContentLength)
                && long.TryParse(rawRequestContentLength, out long requestContentLength)
                && requestContentLength > 0)
            {
                // Throws IOException if the client closes before sending all declared bytes. That
                // exception ends the tunnel in HandleClientAsync.
                requestBody = await ReadExactAsync(clientStream, requestContentLength, token);
            }
            else if (requestHeaders.ContainsKey("transfer-encoding"))
            {
                // Only Content-Length-framed request bodies are relayed; drop the
                // connection so the client reconnects from a clean state.
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - dropped, chunked request body not supported");
                return false;
            }

            // Checked only after the body has been consumed, so any leftover body bytes cannot be
            // mistaken for the next request after the 204 reply.
            if (IsBlockedPath(host, path))
            {
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - blocked (decorative widget)");
                // Carries no body and asks to keep the connection alive, so returning true lets
                // the tunnel serve further requests.
                byte[] noContent = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 204 No Content\r\nConnection: keep-alive\r\n\r\n");
                await clientStream.WriteAsync(noContent, 0, noContent.Length, token);
                return true;
            }

            // Only GET is eligible. HEAD, POST and other methods for the same path always go
            // upstream and are never stored.
            bool isCacheableAsset = method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && IsCacheableAssetPath(path);
            // Computed from the possibly shortened path, so it must use the same value that
            // TryServeFromCacheAsync and SaveToCache see for this request.
            string cacheKey = isCacheableAsset ? ComputeCacheKey(host, path) : null;

            // A hit replays the stored status line, headers and body as they are, without
            // contacting the upstream host. An absent or unreadable entry falls through to the
            // upstream path.
            if (isCacheableAsset && await TryServeFromCacheAsync(cacheKey, clientStream, token))
            {
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - served from cache");
                return true;
            }

            // Upstream connections can fail transiently; a few quick retries with
            // a fresh connection usually recover.
            bool upstreamOpened = false;
            // Attempts 1 and 2 may fail while connecting and are retried after 150 ms and then 300
            // ms. The filter excludes attempt 3, so a third failure propagates to
            // HandleClientAsync and ends the tunnel. Once upstreamOpened is true, no failure is
            // retried at all.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // Only opening the upstream connection is retried. Once the request is sent, a
                    // resend could run it twice or write a second response on the same client
                    // stream, so a later failure ends the tunnel.
                    return await ServeRequestOnFreshUpstreamAsync();
                }
                catch (Exception ex) when ((ex is SocketException || ex is IOException) && attempt < 3 && !upstreamOpened)
                {
                    Log(string.Format("{0}: {1} {2} - upstream connect attempt {3} failed ({4}), retrying",
                        host, method, RedactSensitiveQuery(path), attempt, DescribeException(ex)));
                    await Task.Delay(150 * attempt, token);
                }
            }
            return false;

            // A local function, so it shares method, path, headers, body, cacheKey and the asset
            // flags with the enclosing request, and it sets upstreamOpened for the retry filter to
            // read.
            async Task<bool> ServeRequestOnFreshUpstreamAsync()
            {
                // Every request gets its own fresh upstream TCP+TLS connection.
                var upstreamConnected = await OpenUpstreamConnectionAsync(host, token);
                // Set only after both the TCP connect and the TLS handshake have succeeded. From
                // this point on a failure is treated as happening after the request may have gone
                // out.
                upstreamOpened = true;
                // The wrapper is used only for its Dispose. The connection is closed in the
                // finally below once the response has been relayed.
                PooledUpstreamConnection upstreamConnection = new PooledUpstreamConnection(upstreamConnected.Client, upstreamConnected.TlsStream);
                Stream upstreamStream = upstreamConnection.TlsStream;
                try
                {
                    // For cacheable assets, the browser's If-None-Match and If-Modified-Since are
                    // removed so the origin answers with a full 200 body that can be stored,
                    // rather than a 304.
                    byte[] upstreamRequest = Encoding.ASCII.GetBytes(
                        BuildForwardedRequest(method, path, host, requestHeaders, requestBody, stripConditionalHeaders: isCacheableAsset));
                    await upstreamStream.WriteAsync(upstreamRequest, 0, upstreamRequest.Length, token);
                    // The body is written after the header block. BuildForwardedRequest declared a
                    // Content-Length equal to body.Length, so the upstream reads exactly these
                    // bytes.
                    if (requestBody != null)
                    {
                        await upstreamStream.WriteAsync(requestBody, 0, requestBody.Length, token);
                    }

                    return await RelayResponseAsync(
                        upstreamStream,
                        clientStream,
                        isCacheableAsset,
                        cacheKey,
                        host,
                        method,
                        path,
                        isShortCacheAsset,
                        isLongCacheAsset,
                        token);
                }
                finally
                {
                    // Runs after RelayResponseAsync has finished, including close-delimited
                    // relays, so the upstream is never closed while its body is still being
                    // copied.
                    upstreamConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Always connects to port 443 of the CONNECT host. The handshake blocks, so it runs on the
        /// thread pool, and ConnectAsync itself is not given the token. On any failure the socket
        /// is disposed and the exception rethrown so the caller's retry filter can inspect it. On
        /// success the caller owns both the socket and the TLS stream.
        /// </summary>
        private static async Task<(TcpClient Client, Stream TlsStream)> OpenUpstreamConnectionAsync(string host, CancellationToken token)
        {
            TcpClient upstreamClient = new TcpClient();
            try
            {
                await upstreamClient.ConnectAsync(host, 443);

                NetworkStream rawUpstream = upstreamClient.GetStream();
                BcTlsCrypto clientCrypto = new BcTlsCrypto();
                ProxyTlsClient tlsClient = new ProxyTlsClient(clientCrypto, host);
                TlsClientProtocol clientProtocol = new TlsClientProtocol(rawUpstream);
                await Task.Run(() => clientProtocol.Connect(tlsClient), token);

                return (upstreamClient, clientProtocol.Stream);
            }
            catch
            {
                upstreamClient.Dispose();
                throw;
            }
        }

        // Converts a System.Security.Cryptography.RSAParameters into Bouncy
        // Castle's own RSA private key representation.
        private static RsaPrivateCrtKeyParameters ToBcRsaPrivateKey(RSAParameters p)
        {
            // Sign 1 reads each big-endian byte array as a non-negative magnitude, so a leading
            // byte with its high bit set is not taken as a negative number.
            Org.BouncyCastle.Math.BigInteger Bi(byte[] b) => new Org.BouncyCastle.Math.BigInteger(1, b);
            return new RsaPrivateCrtKeyParameters(
                Bi(p.Modulus), Bi(p.Exponent), Bi(p.D),
                Bi(p.P), Bi(p.Q), Bi(p.DP), Bi(p.DQ), Bi(p.InverseQ));
        }

        // Walks an exception's full InnerException chain into one loggable string.
        private static string DescribeException(Exception ex)
        {
            // Only inner exceptions get a native code appended. Example: an IOException wrapping a
            // Win32Exception with code 10061 yields "IOException: msg || SocketException: msg
            // (0x0000274D)".
            string summary = ex.GetType().Name + ": " + ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                summary += " || " + inner.GetType().Name + ": " + inner.Message;
                if (inner is System.ComponentModel.Win32Exception win32)
                {
                    summary += string.Format(" (0x{0:X8})", win32.NativeErrorCode);
                }
            }
            return summary;
        }

        // Rebuilds the request for the upstream hop: Host, Connection and
        // Content-Length are restated, and conditional headers can be dropped
        // so the origin always returns a full body.
        private static string BuildForwardedRequest(string method, string path, string host, HeaderDictionary originalHeaders, byte[] body, bool stripConditionalHeaders = false)
        {
            // Emits the request line as HTTP/1.1 whatever the client sent, followed by Host and
            // then the client's remaining headers.
            var builder = new StringBuilder();
            builder.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
            // Host comes from the CONNECT target, so the client's own Host header, skipped below,
            // cannot redirect the request elsewhere.
            builder.Append("Host: ").Append(host).Append("\r\n");
            foreach (var header in originalHeaders)
            {
                string name = header.Key;
                // Keys are already lower-case because ReadHeadersAsync lowers them, so comparing
                // against lower-case literals catches every spelling.
                if (name == "host" || name == "connection" || name == "proxy-connection" || name == "content-length")
                {
                    continue;
                }
                if (stripConditionalHeaders && (name == "if-none-match" || name == "if-modified-since"))
                {
                    continue;
                }
                // RawName keeps the client's original casing, and headers that were repeated are
                // emitted once per occurrence.
                builder.Append(header.RawName).Append(": ").Append(header.Value).Append("\r\n");
            }
            // Content-Length is restated from the bytes actually read, and only when a body
            // exists.
            if (body != null)
            {
                builder.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            }
            // Keep-alive is requested from upstream. This is also why the 204/304 branch of
            // RelayResponseAsync does not wait for the upstream to close.
            builder.Append("Connection: keep-alive\r\n\r\n");
            return builder.ToString();
        }

        // --- Bouncy Castle TLS glue -------------------------------------------
        // Bouncy Castle's TLS protocol implementation owns the TLS exchange on
        // each side; these adapters supply its identity material and, on the
        // client side, certificate validation against the system trust store.
        private sealed class ProxyTlsServer : DefaultTlsServer
        {
            private readonly BcTlsCrypto crypto;
            private readonly X509Certificate2 leafCert;

            public ProxyTlsServer(BcTlsCrypto crypto, X509Certificate2 leafCert) : base(crypto)
            {
                this.crypto = crypto;
                this.leafCert = leafCert;
            }

            /// <summary>
            /// The browser-facing side speaks only TLS 1.2. The upstream side negotiates separately
            /// in ProxyTlsClient.
            /// </summary>
            protected override ProtocolVersion[] GetSupportedVersions()
            {
                return ProtocolVersion.TLSv12.Only();
            }

            /// <summary>
            /// Called by Bouncy Castle when an RSA-signed key exchange is negotiated. It sends only
            /// the leaf certificate with no intermediates, and it exports the private key, which
            /// throws if the leaf's key is not exportable. Signatures use SHA-256 with RSA.
            /// </summary>
            protected override TlsCredentialedSigner GetRsaSignerCredentials()
            {
                Certificate certificate = new Certificate(new[] { crypto.CreateCertificate(leafCert.RawData) });
                RsaPrivateCrtKeyParameters rsaPrivateKey = ToBcRsaPrivateKey(leafCert.GetRSAPrivateKey().ExportParameters(true));
                var signatureAlgorithm = new SignatureAndHashAlgorithm(Org.BouncyCastle.Tls.HashAlgorithm.sha256, SignatureAlgorithm.rsa);
                // m_context is the handshake context that the DefaultTlsServer base class fills in
                // before this method is called.
                return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), crypto, rsaPrivateKey, certificate, signatureAlgorithm);
            }
        }

        private sealed class ProxyTlsClient : DefaultTlsClient
        {
            private readonly string host;

            public ProxyTlsClient(BcTlsCrypto crypto, string host) : base(crypto)
            {
                this.host = host;
            }

            protected override ProtocolVersion[] GetSupportedVersions()
            {
                // Offers TLS 1.3 first and accepts TLS 1.2 as the lowest version.
                return ProtocolVersion.TLSv13.DownTo(ProtocolVersion.TLSv12);
            }

            protected override int[] GetSupportedCipherSuites()
            {
                // GetSupportedCipherSuites keeps only the listed suites that the crypto provider
                // can actually run, and list order sets preference: TLS 1.3 suites, then ECDHE
                // with AEAD, then ECDHE with CBC, then plain RSA key exchange.
                return TlsUtilities.GetSupportedCipherSuites(Crypto, new[]
                {
                    // TLS 1.3
                    CipherSuite.TLS_AES_128_GCM_SHA256, CipherSuite.TLS_AES_256_GCM_SHA384, CipherSuite.TLS_CHACHA20_POLY1305_SHA256,
                    CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256,
                    CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384, CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384,
                    CipherSuite.TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256, CipherSuite.TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256,
                    CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA, CipherSuite.TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA,
                    CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_RSA_WITH_AES_256_GCM_SHA384,
                    CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA, CipherSuite.TLS_RSA_WITH_AES_256_CBC_SHA
                });
            }

            protected override IList<ProtocolName> GetProtocolNames()
            {
                // Advertising only http/1.1 over ALPN keeps the origin from switching to HTTP/2,
                // whose binary framing the line-based relay cannot parse.
                return new List<ProtocolName> { ProtocolName.Http_1_1 };
            }

            public override TlsAuthentication GetAuthentication()
            {
                // A new validator is created for each handshake, bound to the host this tunnel was
                // opened for.
                return new ValidatingTlsAuthentication(host);
            }

            protected override IList<ServerName> GetSniServerNames()
            {
                // host_name is the only SNI name type defined.
                return new List<ServerName> { new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(host)) };
            }
        }

        // Validates the upstream server's certificate chain with .NET's
        // X509Chain against the operating system's trust store, and checks
        // that the expected host name is in the leaf's subjectAltName list.
        private sealed class ValidatingTlsAuthentication : TlsAuthentication
        {
            private readonly string expectedHost;

            public ValidatingTlsAuthentication(string expectedHost)
            {
                this.expectedHost = expectedHost;
            }

            /// <summary>
            /// Runs three checks in order: a certificate must be present, the chain must build
            /// against the system store, and the host must appear among the leaf's SAN DNS entries.
            /// The first failure logs the reason and throws a fatal bad_certificate alert, which
            /// aborts the handshake.
            /// </summary>
            public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
            {
                Certificate chain = serverCertificate?.Certificate;
                if (chain == null || chain.IsEmpty)
                {
                    Log(expectedHost + ": upstream TLS REJECTED - server presented no certificate");
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }

                X509Chain x509Chain = new X509Chain();
                x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                X509Certificate2 leaf = null;
                // Index 0 is the server's leaf. The rest are placed in ExtraStore only as
                // candidate intermediates; adding them there does not make them trusted anchors.
                for (int index = 0; index < chain.Length; index++)
                {
                    X509Certificate2 certificate = new X509Certificate2(chain.GetCertificateAt(index).GetEncoded());
                    if (index == 0)
                    {
                        leaf = certificate;
                    }
                    else
                    {
                        x509Chain.ChainPolicy.ExtraStore.Add(certificate);
                    }
                }

                // On failure, every ChainStatus entry is folded into one log line, for example
                // "UntrustedRoot: ...; PartialChain: ...".
                if (leaf == null || !x509Chain.Build(leaf))
                {
                    var chainErrors = new List<string>();
                    foreach (X509ChainStatus status in x509Chain.ChainStatus)
                    {
                        chainErrors.Add(string.Format("{0}: {1}", status.Status, status.StatusInformation.Trim()));
                    }
                    Log(expectedHost + ": upstream TLS REJECTED - certificate chain did not validate against the system trust store (" + string.Join("; ", chainErrors) + ")");
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }

                if (!HostnameMatchesSan(leaf, expectedHost))
                {
                    Log(expectedHost + ": upstream TLS REJECTED - hostname not present in the certificate's subjectAltName list");
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }
            }

            /// <summary>
            /// Returning null means the proxy answers a server's certificate request without a
            /// client certificate.
            /// </summary>
            public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest)
            {
                // No client certificate is offered.
                return null;
            }

            // Only DNS entries (GeneralName.DnsName == 2) of the SAN extension are considered.
            private static bool HostnameMatchesSan(X509Certificate2 leaf, string host)
            {
                // The certificate is re-parsed with Bouncy Castle to read its SAN list. When the
                // extension is missing the result is false, so a name that appears only in the
                // subject CN never matches.
                var parser = new Org.BouncyCastle.X509.X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate bc = parser.ReadCertificate(leaf.RawData);
                var subjectAlternativeNames = bc.GetSubjectAlternativeNames();
                if (subjectAlternativeNames == null)
                {
                    return false;
                }

                foreach (var generalName in subjectAlternativeNames)
                {
                    // Each SAN entry is a list holding the tag and the value. Entries that are
                    // malformed or of other types, such as IP addresses, are skipped.
                    if (generalName.Count < 2) continue;
                    if (!(generalName[0] is int tag)) continue;
                    if (tag != Org.BouncyCastle.Asn1.X509.GeneralName.DnsName) continue;
                    if (!(generalName[1] is string dnsName)) continue;
                    if (DnsNameMatches(dnsName, host)) return true;
                }
                return false;
            }

            /// <summary>
            /// Exact names match case-insensitively. For a wildcard, the host's first label is cut
            /// off and the remainder compared. Example: "*.cdn.example.com" against
            /// "a.cdn.example.com" compares ".cdn.example.com" with ".cdn.example.com" and matches,
            /// while "a.b.cdn.example.com" gives ".b.cdn.example.com" and does not.
            /// </summary>
            private static bool DnsNameMatches(string pattern, string host)
            {
                if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Single-label wildcard ("*.example.com" matches "a.example.com"
                // but not "a.b.example.com" or "example.com" itself - RFC 6125).
                if (!pattern.StartsWith("*.", StringComparison.Ordinal))
                {
                    return false;
                }

                int firstDot = host.IndexOf('.');
                // A host with no dot, or one that starts with a dot, can never match a wildcard.
                if (firstDot <= 0)
                {
                    return false;
                }

                return string.Equals(pattern.Substring(1), host.Substring(firstDot), StringComparison.OrdinalIgnoreCase);
            }
        }

        // ---------------------------------------------------------------------

        private static bool IsBlockedHost(string host)
        {
            // Matches the listed name itself or any subdomain of it. The "." prefix means a host
            // that merely ends in the same characters, such as "xexample.com" for "example.com",
            // is not blocked.
            foreach (string blocked in BlockedHosts)
            {
                if (string.Equals(host, blocked, StringComparison.OrdinalIgnoreCase)
                    || (host != null && host.EndsWith("." + blocked, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsBlockedPath(string host, string path)
        {
            // The host must equal the listed one exactly, since subdomains are not covered, and
            // the path prefix is compared case-insensitively against the path as requested.
            foreach (var blocked in BlockedPaths)
            {
                if (string.Equals(host, blocked.Host, StringComparison.OrdinalIgnoreCase)
                    && path.StartsWith(blocked.PathPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Reads the upstream response and relays it to the client. Successful
        // cacheable asset responses are buffered in full, relayed and written to
        // the cache directory; pages and scripts from the game's hosts may be
        // rewritten. Returns true when the client connection can serve another
        // request and false when it must be closed.
        private async Task<bool> RelayResponseAsync(
            Stream upstream, Stream client, bool cacheable, string cacheKey,
            string host, string method, string path, bool isShortCacheAsset, bool isLongCacheAsset, CancellationToken token)
        {
            // After the status line and headers are read, the first applicable mode wins: script
            // rewrite, HTML shim, cache-and-relay, header-only 204/304, Content-Length copy,
            // chunked copy, and finally copy-until-close. Only the last returns false, because
            // after it the tunnel has no framing left to continue with.
            string statusLine = await ReadLineAsync(upstream, token);
            if (statusLine == null)
            {
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - upstream closed before sending a status line");
                return false;
            }

            var headers = await ReadHeadersAsync(upstream, token);

            // Passport-family diagnostics: logs which cookies the server sets
            // (cookie names only, values are redacted).
            if (host.IndexOf("passport.", StringComparison.OrdinalIgnoreCase) >= 0
                || host.IndexOf("oasgames.com", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (headers.TryGetValue("set-cookie", out List<HeaderEntry> setCookies))
                {
                    foreach (var entry in setCookies)
                    {
                        int equalsIndex = entry.Value.IndexOf('=');
                        string cookieName = equalsIndex >= 0 ? entry.Value.Substring(0, equalsIndex) : entry.Value;
                        Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - Set-Cookie: " + cookieName + "=***");
                    }
                }
            }
            // Matches only when the code is surrounded by spaces, as in "HTTP/1.1 200 OK". Every
            // other status is relayed without caching or rewriting.
            bool statusOk = statusLine.Contains(" 200 ");

            long contentLength = 0;
            // An absent or unparsable Content-Length leaves hasLength false and contentLength 0.
            bool hasLength = headers.TryGetValue("content-length", out string contentLengthValue)
                && long.TryParse(contentLengthValue, out contentLength);
            // Any Transfer-Encoding header is treated as chunked framing.
            bool isChunked = headers.ContainsKey("transfer-encoding");
            // Assets known to be static get a fixed cache lifetime, unless the
            // response sets a cookie.
            if (statusOk
                && (isShortCacheAsset || isLongCacheAsset)
                && !headers.ContainsKey("set-cookie"))
            {
                headers.Remove("cache-control");
                headers.Remove("pragma");
                headers.Remove("expires");
                string replacementCacheControl = isShortCacheAsset
                    ? "public, max-age=120"
                    : "public, max-age=31536000, immutable";
                headers["cache-control"] = new List<HeaderEntry>
                {
                    new HeaderEntry { RawName = "Cache-Control", Value = replacementCacheControl }
                };
            }
            // Evaluated after the replacement above, so an origin's "no-store" or "private" on a
            // fixed-lifetime asset no longer stops the disk cache.
            bool hasSetCookie = headers.ContainsKey("set-cookie");
            // Only the first Cache-Control value is read. Example: "private, max-age=60" forbids
            // caching, and so does "no-store" anywhere in it.
            string cacheControl = headers.TryGetValue("cache-control", out string cc) ? cc : string.Empty;
            bool serverForbidsCaching = hasSetCookie
                || cacheControl.IndexOf("no-store", StringComparison.OrdinalIgnoreCase) >= 0
                || cacheControl.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0;
            // Example: a 200 GET for a .png with Content-Length 30,000,000 exceeds 26,214,400
            // bytes (25 MiB) and is streamed uncached. A chunked response is never cached, since
            // its size is not known in advance.
            bool willCache = cacheable && statusOk && hasLength && !isChunked && !serverForbidsCaching
                && contentLength <= MaxCacheableBodyBytes;

            // JSONP shim into HTML pages of the game's hosts.
            bool isHtml = headers.TryGetValue("content-type", out string contentTypeValue)
                && contentTypeValue.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0;
            // Requires Content-Length or chunked framing because the whole body has to be buffered
            // before the shim can be inserted.
            bool needsJsonpPatch = EnableJsonpPatch
                && statusOk
                && isHtml
                && (hasLength || isChunked)
                && IsJsonpPatchHost(host);

            // JS syntax-compatibility fix for scripts of the game's hosts: the
            // content-type says JavaScript or the path ends in .js.
            bool contentTypeIsJs = contentTypeValue != null
                && (contentTypeValue.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) >= 0
                    || contentTypeValue.IndexOf("ecmascript", StringComparison.OrdinalIgnoreCase) >= 0);
            // Falls back to the .js path test when the content type does not name JavaScript, such
            // as text/plain or a missing header.
            bool bodyLooksLikeJs = contentTypeIsJs || LooksLikeJsPath(path);
            bool needsJsRewrite = EnableJsonpPatch
                && statusOk
                && bodyLooksLikeJs
                && (hasLength || isChunked)
                && IsJsRewriteHost(host);

            Log(string.Format("{0}: {1} {2} -> {3} (cacheable={4} hasLength={5} chunked={6} serverForbids={7} willCache={8} rewriteHtml={9} rewriteJs={10})",
                host, method, RedactSensitiveQuery(path), statusLine, cacheable, hasLength, isChunked, serverForbidsCaching, willCache, needsJsonpPatch, needsJsRewrite));

            // The script rewrite is checked before the HTML shim and before disk caching. A .js
            // path is not in CacheableExtensions, so a rewritten script never reaches the disk
            // cache.
            if (needsJsRewrite)
            {
                return await RewriteAndRelayAsync(
                    upstream, client, statusLine, headers, host, method, path,
                    hasLength, contentLength, contentTypeValue,
                    FixEs6Syntax, "js", token);
            }

            // Does the same buffering, decoding and fallback as RewriteAndRelayAsync, but leaves
            // ETag, Last-Modified and Cache-Control as the origin sent them.
            if (needsJsonpPatch)
            {
                byte[] rawBody;
                try
                {
                    // A chunked body is de-chunked into one array here, so the reply below is
                    // always framed with Content-Length.
                    rawBody = hasLength
                        ? await ReadExactAsync(upstream, contentLength, token)
                        : await ReadChunkedBodyAsync(upstream, token);
                    Log(string.Format("{0}: {1} {2} - rewrite: read {3} raw body byte(s)", host, method, RedactSensitiveQuery(path), rawBody.Length));
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite: reading body threw " + ex.GetType().Name + ": " + ex.Message + " - dropping tunnel");
                    // Returning false closes the tunnel, because the upstream body was not fully
                    // consumed and nothing has yet been written to the client.
                    return false;
                }

                // Decode the body as text, apply the JSONP shim, and re-encode.
                string rewriteEncoding = headers.TryGetValue("content-encoding", out string contentEncoding)
                    ? contentEncoding.Trim().ToLowerInvariant()
                    : string.Empty;

                byte[] rewritten = null;
                try
                {
                    byte[] decompressed = null;
                    if (rewriteEncoding.Length == 0)
                    {
                        decompressed = rawBody;
                    }
                    else if (rewriteEncoding == "gzip")
                    {
                        decompressed = TryDecompress(rawBody, isGzip: true);
                    }
                    else if (rewriteEncoding == "deflate")
                    {
                        decompressed = TryDecompress(rawBody, isGzip: false);
                    }

                    Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite: content-encoding='" + rewriteEncoding + "', decoded " + (decompressed == null ? "(failed)" : decompressed.Length.ToString(CultureInfo.InvariantCulture) + " byte(s)"));

                    if (decompressed != null)
                    {
                        // A missing charset means UTF-8. A charset name the runtime does not know
                        // throws ArgumentException, and UTF-8 is used instead.
                        string charset = ExtractCharset(contentTypeValue);
                        Encoding sourceEncoding;
                        try
                        {
                            sourceEncoding = charset != null ? Encoding.GetEncoding(charset) : Encoding.UTF8;
                        }
                        catch (ArgumentException)
                        {
                            sourceEncoding = Encoding.UTF8;
                        }
                        Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite: content-type='" + contentTypeValue + "', declared charset='" + (charset ?? "(none)") + "', decoding as '" + sourceEncoding.WebName + "'");

                        // The result is always UTF-8, which is why Content-Type is restated with
                        // charset=utf-8 below.
                        rewritten = InjectJsonpPatch(decompressed, sourceEncoding);
                        Log(string.Format("{0}: {1} {2} - rewrite: patched body is {3} byte(s)", host, method, RedactSensitiveQuery(path), rewritten.Length));
                    }
                }
                catch (Exception ex)
                {
                    Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite: patching threw " + ex.GetType().Name + ": " + ex.Message + " - falling back to unmodified body");
                    // Any decode/encode failure falls back to relaying the body
                    // untouched.
                    rewritten = null;
                }

                // The patched body is uncompressed and has a new length. Transfer-Encoding and
                // Content-Encoding are therefore removed, and Content-Length and charset are
                // restated. Example: "text/html; charset=iso-8859-1" becomes "text/html;
                // charset=utf-8".
                if (rewritten != null)
                {
                    // The body is now uncompressed UTF-8 of a different length, so
                    // framing and encoding headers are restated.
                    headers.Remove("transfer-encoding");
                    headers.Remove("content-encoding");
                    headers["content-length"] = new List<HeaderEntry>
                    {
                        new HeaderEntry { RawName = "Content-Length", Value = rewritten.Length.ToString(CultureInfo.InvariantCulture) }
                    };
                    if (headers.TryGetValue("content-type", out string ctValue))
                    {
                        headers["content-type"] = new List<HeaderEntry>
                        {
                            new HeaderEntry { RawName = "Content-Type", Value = ReplaceCharset(ctValue, "utf-8") }
                        };
                    }

                    byte[] rewriteStatus = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                    await client.WriteAsync(rewriteStatus, 0, rewriteStatus.Length, token);
                    await client.WriteAsync(rewritten, 0, rewritten.Length, token);
                    Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite: wrote patched response to client");
                    return true;
                }

                // Patching was skipped or failed - relay the original body
                // bytes verbatim, re-framed with Content-Length.
                headers.Remove("transfer-encoding");
                headers["content-length"] = new List<HeaderEntry>
                {
                    new HeaderEntry { RawName = "Content-Length", Value = rawBody.Length.ToString(CultureInfo.InvariantCulture) }
                };
                byte[] noOpStatus = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                await client.WriteAsync(noOpStatus, 0, noOpStatus.Length, token);
                await client.WriteAsync(rawBody, 0, rawBody.Length, token);
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite: wrote unmodified response to client (fallback)");
                return true;
            }

            // The header block is built before the body is read, and nothing reaches the client
            // until the whole body has arrived. An upstream failure during the read therefore ends
            // the tunnel with no partial response. The store happens only after the client has
            // been served.
            if (willCache)
            {
                // Buffer the whole small static asset: relay it to the client and
                // persist it under its cache key.
                byte[] responseHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                byte[] body = await ReadExactAsync(upstream, contentLength, token);
                await client.WriteAsync(responseHeaders, 0, responseHeaders.Length, token);
                await client.WriteAsync(body, 0, body.Length, token);

                // The stored headers are the ones sent to the client, including any fixed
                // Cache-Control set above, and their Content-Length matches body because exactly
                // contentLength bytes were read.
                SaveToCache(cacheKey, statusLine, headers, body);
                return true;
            }

            // 204 and 304 responses end at their header block, whatever their framing headers say.
            // The upstream was asked to keep the connection alive, so no close follows them.
            string[] statusParts = statusLine.Split(' ');
            // Example: "HTTP/1.1 304 Not Modified" splits so that statusParts[1] is "304", and the
            // reply ends at its blank line even if Content-Length is present.
            if (statusParts.Length > 1 && (statusParts[1] == "204" || statusParts[1] == "304"))
            {
                byte[] responseHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                await client.WriteAsync(responseHeaders, 0, responseHeaders.Length, token);
                return true;
            }

            if (hasLength)
            {
                byte[] responseHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                await client.WriteAsync(responseHeaders, 0, responseHeaders.Length, token);
                // Streams exactly contentLength bytes without holding the body in memory. An early
                // upstream close throws and ends the tunnel.
                await CopyExactAsync(upstream, client, contentLength, token);
                return true;
            }

            if (isChunked)
            {
                byte[] responseHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                await client.WriteAsync(responseHeaders, 0, responseHeaders.Length, token);
                // Relays chunk by chunk, so the client receives data as it arrives and the size
                // lines keep their framing on the client side.
                await RelayChunkedBodyAsync(upstream, client, token);
                return true;
            }

            // No content length and not chunked: relay until the upstream closes,
            // then drop the client connection.
            byte[] closeHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers, keepAlive: false));
            await client.WriteAsync(closeHeaders, 0, closeHeaders.Length, token);
            await upstream.CopyToAsync(client);
            return false;
        }

        // Copies an HTTP/1.1 chunked-framed body from source to destination,
        // preserving the framing exactly.
        private static async Task RelayChunkedBodyAsync(Stream source, Stream destination, CancellationToken token)
        {
            // Each size line is echoed before it is parsed. An unparsable size line or end of
            // stream stops the relay after that line has been forwarded. Example: "1a;ext=x"
            // parses "1a" as hexadecimal, which is 26 data bytes.
            while (true)
            {
                string sizeLine = await ReadLineAsync(source, token);
                if (sizeLine == null)
                {
                    return;
                }
                await WriteLineAsync(destination, sizeLine, token);
                long chunkLength;
                if (!long.TryParse(sizeLine.Split(';')[0].Trim(), NumberStyles.HexNumber,
                                   CultureInfo.InvariantCulture, out chunkLength))
                {
                    return;
                }
                if (chunkLength == 0)
                {
                    string line;
                    // Trailer lines after the zero chunk are forwarded, then the blank line that
                    // ends the message.
                    while (!string.IsNullOrEmpty(line = await ReadLineAsync(source, token)))
                    {
                        await WriteLineAsync(destination, line, token);
                    }
                    await WriteLineAsync(destination, string.Empty, token);
                    return;
                }
                await CopyExactAsync(source, destination, chunkLength, token);
                // Consumes the CRLF that ends each chunk's data, and the next line writes a fresh
                // one, so the byte stream seen by the client keeps its chunk boundaries.
                await ReadLineAsync(source, token);
                await WriteLineAsync(destination, string.Empty, token);
            }
        }

        private static async Task WriteLineAsync(Stream stream, string line, CancellationToken token)
        {
            // ASCII encoding replaces any non-ASCII character with '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            await stream.WriteAsync(bytes, 0, bytes.Length, token);
        }

        // Hosts whose HTML pages get the JSONP shim.
        private static bool IsJsonpPatchHost(string host)
        {
            // The second test is a plain suffix with no leading dot, so it covers the bare domain,
            // every subdomain and any other name ending in the same characters.
            return string.Equals(host, "lobr.creaction-network.com", StringComparison.OrdinalIgnoreCase)
                || (host != null && host.EndsWith("oasgames.com", StringComparison.OrdinalIgnoreCase));
        }

        // Hosts whose scripts get the JS syntax-compatibility fix.
        private static bool IsJsRewriteHost(string host)
        {
            // A null host disables the rewrite. Both tests are plain suffix matches, like
            // IsJsonpPatchHost.
            if (host == null)
            {
                return false;
            }
            return host.EndsWith("creaction-network.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("oasgames.com", StringComparison.OrdinalIgnoreCase);
        }

        // True when the request path (without its query string) ends in .js.
        private static bool LooksLikeJsPath(string path)
        {
            // Example: "/js/app.js?v=3" is cut to "/js/app.js" and counts as JavaScript, while
            // "/app.json" does not.
            string urlPath = path.IndexOf('?') >= 0 ? path.Substring(0, path.IndexOf('?')) : path;
            return urlPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase);
        }

        // Matches a function declaration whose single parameter has an ES6
        // default value (string, number, null or boolean literal), up to the
        // function's opening brace.
        private static readonly Regex Es6DefaultParamRegex = new Regex(
            @"function\s+(\w+)\s*\(\s*(\w+)\s*=\s*('[^']*'|""[^""]*""|-?\d+(\.\d+)?|null|true|false)\s*\)\s*\{",
            RegexOptions.Compiled);

        // Rewrites such declarations into pre-ES6 form: the parameter is
        // declared plainly and assigned its default at the top of the body
        // when it is undefined.
        private static byte[] FixEs6Syntax(byte[] body, Encoding sourceEncoding)
        {
            // Only named declarations with exactly one parameter and a literal default are
            // changed; other functions stay as they are. Example: "function f(a = 5) {" becomes
            // "function f(a) { if (typeof a === 'undefined') { a = 5; } ". The brace consumed by
            // the match is re-emitted, so the body stays balanced.
            string text = sourceEncoding.GetString(body);
            string rewritten = Es6DefaultParamRegex.Replace(text, m =>
            {
                string name = m.Groups[1].Value;
                string arg = m.Groups[2].Value;
                string defaultExpr = m.Groups[3].Value;
                return "function " + name + "(" + arg + ") { if (typeof " + arg + " === 'undefined') { " + arg + " = " + defaultExpr + "; } ";
            });
            // Re-encoded as UTF-8 whatever the source charset was, which is why the caller
            // restates charset=utf-8.
            return Encoding.UTF8.GetBytes(rewritten);
        }

        // Buffers the whole body, decodes it, applies the transform and relays
        // the result with restated framing; falls back to the unmodified body
        // when decoding or the transform fails. Returns false when the body
        // could not be read and the tunnel should be closed.
        private async Task<bool> RewriteAndRelayAsync(
            Stream upstream, Stream client, string statusLine,
            HeaderDictionary headers, string host, string method, string path,
            bool hasLength, long contentLength, string contentTypeValue,
            Func<byte[], Encoding, byte[]> transform, string kind, CancellationToken token)
        {
            // This is the shared form of the buffered rewrite. The transform receives the decoded
            // bytes and their source encoding and must return the new body bytes. An exception
            // from it falls back to the original body.
            byte[] rawBody;
            try
            {
                rawBody = hasLength
                    ? await ReadExactAsync(upstream, contentLength, token)
                    : await ReadChunkedBodyAsync(upstream, token);
                Log(string.Format("{0}: {1} {2} - rewrite({3}): read {4} raw body byte(s)", host, method, RedactSensitiveQuery(path), kind, rawBody.Length));
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite(" + kind + "): reading body threw " + ex.GetType().Name + ": " + ex.Message + " - dropping tunnel");
                return false;
            }

            string rewriteEncoding = headers.TryGetValue("content-encoding", out string ce)
                ? ce.Trim().ToLowerInvariant()
                : string.Empty;

            byte[] rewritten = null;
            try
            {
                byte[] decompressed = null;
                if (rewriteEncoding.Length == 0) decompressed = rawBody;
                else if (rewriteEncoding == "gzip") decompressed = TryDecompress(rawBody, isGzip: true);
                else if (rewriteEncoding == "deflate") decompressed = TryDecompress(rawBody, isGzip: false);

                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite(" + kind + "): content-encoding='" + rewriteEncoding + "', decoded " + (decompressed == null ? "(failed)" : decompressed.Length.ToString(CultureInfo.InvariantCulture) + " byte(s)"));

                if (decompressed != null)
                {
                    string charset = ExtractCharset(contentTypeValue);
                    Encoding sourceEncoding;
                    try
                    {
                        sourceEncoding = charset != null ? Encoding.GetEncoding(charset) : Encoding.UTF8;
                    }
                    catch (ArgumentException)
                    {
                        sourceEncoding = Encoding.UTF8;
                    }

                    rewritten = transform(decompressed, sourceEncoding);
                    Log(string.Format("{0}: {1} {2} - rewrite({3}): patched body is {4} byte(s)", host, method, RedactSensitiveQuery(path), kind, rewritten.Length));
                    // The patched text is logged in full only when it is shorter than 1000 bytes,
                    // which keeps large scripts out of the debug log.
                    if (rewritten.Length < 1000)
                    {
                        Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite(" + kind + "): content: " + Encoding.UTF8.GetString(rewritten));
                    }
                }
            }
            catch (Exception ex)
            {
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite(" + kind + "): patching threw " + ex.GetType().Name + ": " + ex.Message + " - falling back to unmodified body");
                rewritten = null;
            }

            if (rewritten != null)
            {
                // Validators and expiry headers are removed along with the framing headers, so the
                // browser cannot revalidate against the origin's copy and keeps nothing. This
                // differs from the HTML path, which keeps them.
                headers.Remove("transfer-encoding");
                headers.Remove("content-encoding");
                headers.Remove("etag");
                headers.Remove("last-modified");
                headers.Remove("expires");
                headers.Remove("cache-control");
                headers.Remove("pragma");
                // The rewritten body must not be reused from the browser cache.
                headers["cache-control"] = new List<HeaderEntry>
                {
                    new HeaderEntry { RawName = "Cache-Control", Value = "no-store, no-cache, must-revalidate" }
                };
                headers["content-length"] = new List<HeaderEntry>
                {
                    new HeaderEntry { RawName = "Content-Length", Value = rewritten.Length.ToString(CultureInfo.InvariantCulture) }
                };
                if (headers.TryGetValue("content-type", out string ctValue))
                {
                    headers["content-type"] = new List<HeaderEntry>
                    {
                        new HeaderEntry { RawName = "Content-Type", Value = ReplaceCharset(ctValue, "utf-8") }
                    };
                }

                byte[] responseHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
                await client.WriteAsync(responseHeaders, 0, responseHeaders.Length, token);
                await client.WriteAsync(rewritten, 0, rewritten.Length, token);
                Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite(" + kind + "): wrote patched response to client");
                return true;
            }

            // The fallback keeps Content-Encoding and the origin's cache headers, because the
            // bytes sent are exactly the ones received.
            headers.Remove("transfer-encoding");
            headers["content-length"] = new List<HeaderEntry>
            {
                new HeaderEntry { RawName = "Content-Length", Value = rawBody.Length.ToString(CultureInfo.InvariantCulture) }
            };
            byte[] fallbackHeaders = Encoding.ASCII.GetBytes(BuildRelayedResponseHeaders(statusLine, headers));
            await client.WriteAsync(fallbackHeaders, 0, fallbackHeaders.Length, token);
            await client.WriteAsync(rawBody, 0, rawBody.Length, token);
            Log(host + ": " + method + " " + RedactSensitiveQuery(path) + " - rewrite(" + kind + "): wrote unmodified response to client (fallback)");
            return true;
        }

        /// <summary>
        /// Returns null when the data cannot be decoded, and the callers treat null as "leave the
        /// body as it is". Deflate data is read with DeflateStream.
        /// </summary>
        private static byte[] TryDecompress(byte[] data, bool isGzip)
        {
            try
            {
                using (var sourceStream = new MemoryStream(data))
                using (var targetStream = new MemoryStream())
                {
                    using (Stream decompressor = isGzip
                        ? (Stream)new System.IO.Compression.GZipStream(sourceStream, System.IO.Compression.CompressionMode.Decompress)
                        : new System.IO.Compression.DeflateStream(sourceStream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        decompressor.CopyTo(targetStream);
                    }
                    return targetStream.ToArray();
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the data of every chunk into one array and discards the trailers. An unparsable
        /// size line or end of stream stops the loop and returns what was gathered so far. Example:
        /// "5\r\nhello\r\n0\r\n\r\n" yields "hello".
        /// </summary>
        private static async Task<byte[]> ReadChunkedBodyAsync(Stream source, CancellationToken token)
        {
            using (var buffer = new MemoryStream())
            {
                while (true)
                {
                    string sizeLine = await ReadLineAsync(source, token);
                    // Strip any chunk extension (";...") before parsing the hex length.
                    long chunkLength;
                    if (sizeLine == null || !long.TryParse(
                        sizeLine.Split(';')[0].Trim(),
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out chunkLength))
                    {
                        break;
                    }
                    if (chunkLength == 0)
                    {
                        // Skip the trailers then stop.
                        string terminator;
                        while (!string.IsNullOrEmpty(terminator = await ReadLineAsync(source, token))) { }
                        break;
                    }
                    byte[] chunk = await ReadExactAsync(source, chunkLength, token);
                    buffer.Write(chunk, 0, chunk.Length);
                    // Chunk body is followed by a mandatory CRLF line terminator.
                    await ReadLineAsync(source, token);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Returns null when no charset is declared. Example: text/html; charset="UTF-8"; x=1
        /// yields UTF-8 with the quotes and the following parameter removed.
        /// </summary>
        private static string ExtractCharset(string contentType)
        {
            if (string.IsNullOrEmpty(contentType)) return null;
            int charsetIndex = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (charsetIndex < 0) return null;
            string raw = contentType.Substring(charsetIndex + "charset=".Length).Trim();
            int semicolonIndex = raw.IndexOf(';');
            if (semicolonIndex >= 0) raw = raw.Substring(0, semicolonIndex);
            return raw.Trim('"', '\'', ' ');
        }

        /// <summary>
        /// Keeps everything before "charset=" and everything from the next ';' on. Example:
        /// "text/html; charset=gbk; x=1" becomes "text/html; charset=utf-8; x=1", and "text/html"
        /// becomes "text/html; charset=utf-8".
        /// </summary>
        private static string ReplaceCharset(string contentType, string newCharset)
        {
            int charsetIndex = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (charsetIndex < 0)
            {
                return contentType + "; charset=" + newCharset;
            }
            int valueStart = charsetIndex + "charset=".Length;
            int valueEnd = contentType.IndexOf(';', valueStart);
            string prefix = contentType.Substring(0, charsetIndex);
            string suffix = valueEnd >= 0 ? contentType.Substring(valueEnd) : string.Empty;
            return prefix + "charset=" + newCharset + suffix;
        }

        // Inserts the JSONP shim right before the first <script that follows
        // the opening <head> tag (or the <html> tag, or the document start),
        // or right after that tag when no script follows, so the shim runs
        // before the page's own scripts.
        private static byte[] InjectJsonpPatch(byte[] body, Encoding sourceEncoding)
        {
            // Trace: for "<html><head><title>t</title><script src=a.js>", the search starts just
            // after "<head>", finds the first "<script", and inserts the shim there, before the
            // page's first script.
            string html = sourceEncoding.GetString(body);
            string scriptTag = "<script>" + JsonpPatchScript + "</script>";

            int headOpen = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            int insertAt;
            if (headOpen >= 0)
            {
                int headClose = html.IndexOf('>', headOpen);
                insertAt = headClose >= 0 ? headClose + 1 : headOpen;
            }
            else
            {
                int htmlOpen = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
                // Without a <head, insertion starts after the <html tag's '>'. With neither tag,
                // or with no '>' after <html, it starts at position 0.
                insertAt = htmlOpen >= 0 ? (html.IndexOf('>', htmlOpen) >= 0 ? html.IndexOf('>', htmlOpen) + 1 : 0) : 0;
            }

            // The search starts at insertAt, so a script that appears before the head tag is not
            // chosen.
            int firstScript = html.IndexOf("<script", insertAt, StringComparison.OrdinalIgnoreCase);
            if (firstScript >= 0)
            {
                insertAt = firstScript;
            }

            string patched = html.Insert(insertAt, scriptTag);
            return Encoding.UTF8.GetBytes(patched);
        }

        // Re-serialises an HTTP/1.1 response header block, replacing the
        // upstream's Connection headers with our own.
        private static string BuildRelayedResponseHeaders(string statusLine, HeaderDictionary headers, bool keepAlive = true)
        {
            // The upstream's Connection and Proxy-Connection headers are dropped and one
            // Connection header chosen by keepAlive is appended. Every other header is written
            // once per occurrence with its original spelling.
            var builder = new StringBuilder();
            builder.Append(statusLine).Append("\r\n");
            foreach (var header in headers)
            {
                if (header.Key == "connection" || header.Key == "proxy-connection")
                {
                    continue;
                }
                builder.Append(header.RawName).Append(": ").Append(header.Value).Append("\r\n");
            }
            builder.Append(keepAlive ? "Connection: keep-alive\r\n\r\n" : "Connection: close\r\n\r\n");
            return builder.ToString();
        }

        /// <summary>
        /// The .headers file already holds the status line and ends with the blank line, so writing
        /// the two files back to back gives a complete response. Only IOException is caught. A
        /// missing or unreadable pair means a miss and the request goes upstream.
        /// </summary>
        private async Task<bool> TryServeFromCacheAsync(string cacheKey, Stream clientStream, CancellationToken token)
        {
            string headerPath = Path.Combine(cacheDir, cacheKey + ".headers");
            string bodyPath = Path.Combine(cacheDir, cacheKey + ".body");
            if (!File.Exists(headerPath) || !File.Exists(bodyPath))
            {
                return false;
            }

            try
            {
                byte[] headerBytes = await ReadFileAsync(headerPath, token);
                byte[] bodyBytes = await ReadFileAsync(bodyPath, token);
                await clientStream.WriteAsync(headerBytes, 0, headerBytes.Length, token);
                await clientStream.WriteAsync(bodyBytes, 0, bodyBytes.Length, token);
                return true;
            }
            catch (IOException)
            {
                // Entry vanished or could not be read - let the normal upstream path handle it.
                return false;
            }
        }

        private static async Task<byte[]> ReadFileAsync(string path, CancellationToken token)
        {
            // The buffer is sized from the file length at open time. If the file comes up short,
            // an IOException is thrown, which the caller treats as a cache miss.
            using (var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 81920, useAsync: true))
            {
                byte[] buffer = new byte[stream.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, token);
                    if (read == 0)
                    {
                        throw new IOException(string.Format("Unexpected end of file reading cache entry '{0}' ({1}/{2} bytes).", path, offset, buffer.Length));
                    }
                    offset += read;
                }
                return buffer;
            }
        }

        /// <summary>
        /// Writes the header file first and the body second. A failure between the two leaves a
        /// .headers file without its .body, which TryServeFromCacheAsync treats as a miss. Only
        /// IOException is swallowed.
        /// </summary>
        private void SaveToCache(string cacheKey, string statusLine, HeaderDictionary headers, byte[] body)
        {
            try
            {
                string headerPath = Path.Combine(cacheDir, cacheKey + ".headers");
                string bodyPath = Path.Combine(cacheDir, cacheKey + ".body");

                var headerBuilder = new StringBuilder();
                headerBuilder.Append(statusLine).Append("\r\n");
                foreach (var header in headers)
                {
                    if (header.Key == "connection" || header.Key == "proxy-connection")
                    {
                        continue;
                    }
                    headerBuilder.Append(header.RawName).Append(": ").Append(header.Value).Append("\r\n");
                }
                // Stored as keep-alive, so a replayed entry lets the tunnel carry on with the next
                // request.
                headerBuilder.Append("Connection: keep-alive\r\n\r\n");

                File.WriteAllText(headerPath, headerBuilder.ToString(), Encoding.ASCII);
                File.WriteAllBytes(bodyPath, body);
            }
            catch (IOException)
            {
                // Cache is purely an optimisation - a write failure just means a miss later.
            }
        }

        /// <summary>
        /// Looks only at the extension of the path without its query.
        /// </summary>
        private static bool IsCacheableAssetPath(string path)
        {
            string urlPath = path.Split('?')[0];
            foreach (string ext in CacheableExtensions)
            {
                if (urlPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // File names ending in a hex content hash, e.g. name_1a2b3c.png.
        private static readonly Regex ContentHashedAssetPattern = new Regex(
            @"_[0-9a-f]{6,10}\.\w+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Paths under an /upload(s)/<number of six or more digits>/ folder.
        private static readonly Regex UploadVersionedAssetPattern = new Regex(
            @"/uploads?/\d{6,}/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Images under an /icon/ folder.
        private static readonly Regex IconPathPattern = new Regex(
            @"/icon/.*\.(png|jpg|jpeg|gif)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Example: "/img/hero_1a2b3c4d.png" ends in "_1a2b3c4d.png", whose eight hex digits fall
        /// within the 6-10 range, so it matches. "/img/hero_1a2b3.png", with five digits, does not.
        /// </summary>
        private static bool IsContentHashedAssetUrl(string path)
        {
            string urlPath = path.Split('?')[0];
            return ContentHashedAssetPattern.IsMatch(urlPath);
        }

        /// <summary>
        /// Two fixed file names, matched at the end of the path with the preceding '/', so
        /// "/xLoading.swf" does not count.
        /// </summary>
        private static bool IsKnownStaticPageAsset(string path)
        {
            string urlPath = path.Split('?')[0];
            return urlPath.EndsWith("/Loading.swf", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/background.jpg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "/uploads/1234567/a.xml" and "/upload/123456/b.png" match.
        /// "/upload/12345/c.png", whose folder has only five digits, does not.
        /// </summary>
        private static bool IsUploadVersionedAssetUrl(string path)
        {
            string urlPath = path.Split('?')[0];
            return UploadVersionedAssetPattern.IsMatch(urlPath);
        }

        /// <summary>
        /// The image extension must end the path, so "/icon/a.png.txt" does not match.
        /// </summary>
        private static bool IsIconAssetUrl(string path)
        {
            string urlPath = path.Split('?')[0];
            return IconPathPattern.IsMatch(urlPath);
        }

        // Version manifests and configuration files: cached for two minutes.
        private static bool IsShortCacheAssetUrl(string path)
        {
            // Each name is matched with its leading '/', so the whole file name must be equal,
            // compared case-insensitively.
            string urlPath = path.Split('?')[0];
            return urlPath.EndsWith("/tempinfos.xml", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/res_md5.dat", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/config.xml", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/code_md5.dat", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/size.xml", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/version.xml", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/zip_dirty.txt", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/proxy_dirty.txt", StringComparison.OrdinalIgnoreCase)
                || urlPath.EndsWith("/avata.xml", StringComparison.OrdinalIgnoreCase);
        }

        // Static assets: cached for a year.
        private static bool IsLongCacheAssetUrl(string path)
        {
            // Includes IsCacheableAssetPath, so every cacheable extension also gets the one-year
            // lifetime. The short-cache check in ServeOneRequestAsync still takes precedence.
            return IsContentHashedAssetUrl(path)
                || IsKnownStaticPageAsset(path)
                || IsIconAssetUrl(path)
                || IsCacheableAssetPath(path)
                || IsUploadVersionedAssetUrl(path);
        }

        /// <summary>
        /// Hashes host and path joined directly, without a separator, into 64 lower-case hex
        /// characters, which are safe to use as a file name. The same host and path always map to
        /// the same entry.
        /// </summary>
        private static string ComputeCacheKey(string host, string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(host + path));
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }

        // Reads one CRLF- (or bare LF-) terminated line off an HTTP/1.1 stream without
        // buffering past it, so any bytes that follow (e.g. a request or response body)
        // are left untouched for the caller to read next.
        private static async Task<string> ReadLineAsync(Stream stream, CancellationToken token)
        {
            // Reads one byte at a time so that no bytes past the line are consumed, leaving a
            // following body or TLS data in the stream. It returns "" for a blank line, null only
            // at end of stream with nothing read, and a partial line if the stream ends mid-line.
            // Bytes are decoded as ASCII.
            var buffer = new List<byte>(128);
            byte[] single = new byte[1];
            while (true)
            {
                int read = await stream.ReadAsync(single, 0, 1, token);
                if (read == 0)
                {
                    return buffer.Count == 0 ? null : Encoding.ASCII.GetString(buffer.ToArray());
                }
                if (single[0] == (byte)'\n')
                {
                    if (buffer.Count > 0 && buffer[buffer.Count - 1] == (byte)'\r')
                    {
                        buffer.RemoveAt(buffer.Count - 1);
                    }
                    return Encoding.ASCII.GetString(buffer.ToArray());
                }
                buffer.Add(single[0]);
            }
        }

        // Header store keyed by lower-case name that keeps every occurrence of a
        // header (e.g. several Set-Cookie lines) with its original spelling.
        // TryGetValue returns the first value; enumeration yields every entry.
        private sealed class HeaderEntry
        {
            /// <summary>
            /// The header name as it appeared on the wire, used when the header is written back
            /// out. The dictionary key is its lower-case form.
            /// </summary>
            public string RawName;
            public string Value;
        }

        private sealed class HeaderDictionary : Dictionary<string, List<HeaderEntry>>
        {
            /// <summary>
            /// Appends to any existing entries under the key, so repeated headers such as several
            /// Set-Cookie lines are all kept in arrival order.
            /// </summary>
            public void Add(string key, string rawName, string value)
            {
                List<HeaderEntry> entries;
                if (!TryGetValue(key, out entries))
                {
                    entries = new List<HeaderEntry>();
                    this[key] = entries;
                }
                entries.Add(new HeaderEntry { RawName = rawName, Value = value });
            }

            /// <summary>
            /// Chosen by overload resolution when the out argument is a string. Callers that
            /// declare a List&lt;HeaderEntry&gt; out variable get the base method and with it every
            /// occurrence.
            /// </summary>
            public bool TryGetValue(string key, out string value)
            {
                List<HeaderEntry> entries;
                if (TryGetValue(key, out entries) && entries.Count > 0)
                {
                    value = entries[0].Value;
                    return true;
                }
                value = null;
                return false;
            }

            /// <summary>
            /// Hides the base enumerator, so a foreach over a variable typed as HeaderDictionary
            /// yields one tuple per occurrence. A variable typed as the base Dictionary would still
            /// yield key/list pairs.
            /// </summary>
            public new IEnumerator<(string Key, string RawName, string Value)> GetEnumerator()
            {
                // The cast reaches the base enumerator. A foreach over this directly would bind to
                // this same method and recurse without end.
                foreach (KeyValuePair<string, List<HeaderEntry>> pair in (IEnumerable<KeyValuePair<string, List<HeaderEntry>>>)this)
                {
                    foreach (var entry in pair.Value)
                    {
                        yield return (pair.Key, entry.RawName, entry.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the blank line or at end of stream. Lines with no colon, or with the colon
        /// first, are skipped. Names are trimmed and stored under their lower-case form, values
        /// trimmed.
        /// </summary>
        private static async Task<HeaderDictionary> ReadHeadersAsync(Stream stream, CancellationToken token)
        {
            var headers = new HeaderDictionary();
            string line;
            while (!string.IsNullOrEmpty(line = await ReadLineAsync(stream, token)))
            {
                int separator = line.IndexOf(':');
                if (separator <= 0)
                {
                    continue;
                }
                string rawName = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                headers.Add(rawName.ToLowerInvariant(), rawName, value);
            }
            return headers;
        }

        // The result grows with the bytes actually received rather than being
        // sized up front from the declared count.
        private static async Task<byte[]> ReadExactAsync(Stream stream, long count, CancellationToken token)
        {
            // A count of 0 returns an empty array without reading. Each read asks for at most
            // 81,920 bytes, and a stream that ends early throws IOException instead of returning a
            // short array.
            using (var buffer = new MemoryStream())
            {
                byte[] chunk = new byte[81920];
                long remaining = count;
                while (remaining > 0)
                {
                    int read = await stream.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, remaining), token);
                    if (read == 0)
                    {
                        throw new IOException("Connection closed before expected body was fully read.");
                    }
                    buffer.Write(chunk, 0, read);
                    remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Forwards each read straight to the destination, so at most 81,920 bytes are held at a
        /// time. A source that ends before count bytes throws IOException after the data already
        /// copied has been written.
        /// </summary>
        private static async Task CopyExactAsync(Stream source, Stream destination, long count, CancellationToken token)
        {
            byte[] buffer = new byte[81920];
            long remaining = count;
            while (remaining > 0)
            {
                int chunk = (int)Math.Min(buffer.Length, remaining);
                int read = await source.ReadAsync(buffer, 0, chunk, token);
                if (read == 0)
                {
                    throw new IOException("Connection closed before expected body was fully relayed.");
                }
                await destination.WriteAsync(buffer, 0, read, token);
                remaining -= read;
            }
        }
    }
}
