/*
 * Runs a one-off diagnostic load of the game site in a CEF browser configured like the client,
 * optionally routing traffic through a local CachingProxy whose root certificate is trusted first,
 * then classifies the outcome. Run sets up CEF, pumps the WinForms message loop on the calling
 * thread until the main frame finishes, fails or 30 seconds pass, and then reads the page source
 * to look for the block marker. RunAndReport wraps Run, turns any exception into a LoadFailed
 * result, and writes the page body and a text summary. Run initializes and shuts down CEF itself,
 * so it can run only once per process.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace LegendOnlineCefClient
{
    /// <summary>
    /// Diagnostic mode: opens the game site in a small window with the
    /// client's CEF settings (optional proxy interception, TCP Fast Open,
    /// QUIC, Flash flags), waits for the page to load, and inspects the
    /// final document for Cloudflare's "Attention Required!" block page.
    /// <see cref="RunAndReport"/> writes probe-result.html and
    /// probe-result.txt to the given directory.
    /// </summary>
    internal static class CloudflareProbe
    {
        private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);
        private const string TargetUrl = "https://game.example/";
        private const string CloudflareBlockMarker = "Attention Required!";
        private const string FlashVersion = "32.0.0.465";

        /// <summary>
        /// TimedOut and LoadFailed results carry no Html, and RunAndReport also uses LoadFailed
        /// when Run throws.
        /// </summary>
        public enum Verdict
        {
            Passed,
            BlockedByCloudflare,
            TimedOut,
            LoadFailed
        }

        public sealed class Result
        {
            public Verdict Verdict;
            public string Url;
            public string Html;
            public string Notes;
        }

        public static Result Run(bool useProxy)
        {
            string gameDir = AppDomain.CurrentDomain.BaseDirectory;
            string flashPath = Path.Combine(gameDir, "Plugins", "pepflashplayer32.dll");

            CachingProxy proxy = null;

            var settings = new CefSettings
            {
                BrowserSubprocessPath = Path.Combine(gameDir, "CefSharp.BrowserSubprocess.exe"),
                CachePath = Path.Combine(AppPaths.UserDataDir, "cache"),
                UserDataPath = AppPaths.UserDataDir,
                LogSeverity = CefSharp.LogSeverity.Disable,
                PersistSessionCookies = true,
            };

            if (useProxy)
            {
                proxy = new CachingProxy();
                proxy.Start();

                // Auto-install the root CA the same way the real client does.
                if (!CachingProxyCertificate.IsRootCertificateTrusted())
                {
                    CachingProxyCertificate.TryInstallRootCertificateSilently();
                }

                settings.CefCommandLineArgs["proxy-server"] = $"127.0.0.1:{proxy.Port}";
            }

            settings.CefCommandLineArgs["enable-quic"] = "1";
            settings.CefCommandLineArgs["enable-tcp-fast-open"] = "1";
            settings.CefCommandLineArgs["disable-client-side-phishing-detection"] = "1";
            // The plugin path and version are passed only when the DLL sits beside the executable,
            // while always-authorize-plugins is set in every case.
            if (File.Exists(flashPath))
            {
                settings.CefCommandLineArgs["ppapi-flash-path"] = flashPath;
                settings.CefCommandLineArgs["ppapi-flash-version"] = FlashVersion;
            }
            settings.CefCommandLineArgs["always-authorize-plugins"] = "1";

            Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);

            Result result = null;

            using (var form = new Form
            {
                Width = 1024,
                Height = 768,
                StartPosition = FormStartPosition.CenterScreen,
                Text = "CEF Cloudflare probe",
            })
            using (var browser = new ChromiumWebBrowser(TargetUrl))
            {
                browser.Dock = DockStyle.Fill;
                form.Controls.Add(browser);

                // loadSucceeded stays null on success because only LoadError writes it, and the
                // checks below treat null as success. The first main-frame FrameLoadEnd or
                // qualifying LoadError ends the wait, so a later redirect is not waited for.
                var loadedEvent = new ManualResetEventSlim(false);
                string finalUrl = null;
                bool? loadSucceeded = null;

                browser.FrameLoadEnd += (s, e) =>
                {
                    if (e.Frame.IsMain)
                    {
                        finalUrl = e.Url;
                        loadedEvent.Set();
                    }
                };

                browser.LoadError += (s, e) =>
                {
                    // An Aborted error is ignored, so a cancelled main-frame navigation keeps the
                    // loop waiting for a later FrameLoadEnd or the deadline.
                    if (e.Frame.IsMain && e.ErrorCode != CefErrorCode.Aborted)
                    {
                        loadSucceeded = false;
                        finalUrl = e.FailedUrl;
                        loadedEvent.Set();
                    }
                };

                form.Show();

                // Pump the message loop until the page finishes (or fails, or we time out)
                // so the CEF browser can make progress on this thread.
                DateTime deadline = DateTime.UtcNow + LoadTimeout;
                while (DateTime.UtcNow < deadline && !loadedEvent.IsSet)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }

                if (!loadedEvent.IsSet)
                {
                    result = new Result { Verdict = Verdict.TimedOut, Notes = $"Page did not finish loading within {LoadTimeout.TotalSeconds}s." };
                }
                else if (loadSucceeded == false)
                {
                    result = new Result { Verdict = Verdict.LoadFailed, Url = finalUrl, Notes = "LoadError fired for the main frame." };
                }
                else
                {
                    // Give scripts/redirects a moment to settle before reading the source.
                    Thread.Sleep(500);
                    Application.DoEvents();

                    // The task is polled rather than waited on, so this thread keeps pumping
                    // messages while the browser produces the source.
                    Task<string> htmlTask = browser.GetSourceAsync();
                    while (!htmlTask.IsCompleted)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    // A null source becomes empty, which holds no marker and so yields Passed.
                    string html = htmlTask.Result ?? string.Empty;

                    // Case-insensitive substring match anywhere in the document, so the marker in
                    // a title or in body text counts the same.
                    bool blocked = html.IndexOf(CloudflareBlockMarker, StringComparison.OrdinalIgnoreCase) >= 0;
                    result = new Result
                    {
                        Verdict = blocked ? Verdict.BlockedByCloudflare : Verdict.Passed,
                        Url = finalUrl,
                        Html = html,
                        Notes = blocked
                            ? $"Found '{CloudflareBlockMarker}' in the response body."
                            : "No Cloudflare block marker found in the response body.",
                    };
                }

                form.Close();
            }

            // Cef.Shutdown runs only after the using blocks have disposed the browser and form.
            // The proxy stops last, so it is not torn down under a live browser.
            Cef.Shutdown();
            proxy?.Stop();

            return result;
        }

        public static void RunAndReport(string outputDir, bool useProxy)
        {
            Result result;
            try
            {
                result = Run(useProxy);
            }
            catch (Exception ex)
            {
                result = new Result { Verdict = Verdict.LoadFailed, Notes = $"Threw {ex.GetType().Name}: {ex.Message}" };
            }

            Directory.CreateDirectory(outputDir);
            string htmlPath = Path.Combine(outputDir, "probe-result.html");
            string reportPath = Path.Combine(outputDir, "probe-result.txt");

            // Html is non-empty only for Passed or BlockedByCloudflare results.
            if (!string.IsNullOrEmpty(result.Html))
            {
                File.WriteAllText(htmlPath, result.Html, Encoding.UTF8);
            }
            else
            {
                // A body saved by an earlier run must not be reported as this run's.
                File.Delete(htmlPath);
            }

            // URL is blank for TimedOut and exception results, and the saved path is shown only if
            // the file exists after the write or delete above.
            string report = $"Verdict: {result.Verdict}\n"
                          + $"UsedProxy: {useProxy}\n"
                          + $"URL: {result.Url}\n"
                          + $"Notes: {result.Notes}\n"
                          + $"HTML saved to: {(File.Exists(htmlPath) ? htmlPath : "(not saved)")}\n";
            File.WriteAllText(reportPath, report, Encoding.UTF8);
        }
    }
}
