// STAND-IN for CefSharp and CefSharp.WinForms, which embed Chromium and are not served here.
// Nothing is rendered: ChromiumWebBrowser fetches its address with a plain HTTP GET, through the
// "proxy-server" command-line argument given to Cef.Initialize when one is set, and raises the
// load events the probe waits for. Only the members the probe calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public enum LogSeverity
    {
        Disable
    }

    public enum CefErrorCode
    {
        Failed,
        Aborted
    }

    public interface IBrowserProcessHandler
    {
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public sealed class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string Url { get; set; }
    }

    public sealed class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public CefErrorCode ErrorCode { get; set; }
        public string FailedUrl { get; set; }
    }

    public static class Cef
    {
        // The settings of the last Initialize, read by every browser that loads afterwards.
        internal static WinForms.CefSettings Settings { get; private set; }

        public static bool Initialize(WinForms.CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            Settings = settings;
            return true;
        }

        public static void Shutdown()
        {
            Settings = null;
        }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string CachePath { get; set; }
        public string UserDataPath { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public bool PersistSessionCookies { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class ChromiumWebBrowser : Control
    {
        private sealed class MainFrame : IFrame
        {
            public bool IsMain => true;
        }

        private readonly string address;
        private string source;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
        }

        // The body of the loaded page, whatever its HTTP status.
        public Task<string> GetSourceAsync()
        {
            return Task.FromResult(source);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            CefSettings settings = Cef.Settings;
            Task.Run(() => Load(settings));
        }

        private void Load(CefSettings settings)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            if (settings != null && settings.CefCommandLineArgs.TryGetValue("proxy-server", out string proxyServer))
            {
                request.Proxy = new WebProxy("http://" + proxyServer);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            catch (WebException)
            {
                // No response at all: name, connection or TLS failure.
                LoadError?.Invoke(this, new LoadErrorEventArgs { Frame = new MainFrame(), ErrorCode = CefErrorCode.Failed, FailedUrl = address });
                return;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                source = reader.ReadToEnd();
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = new MainFrame(), Url = response.ResponseUri.ToString() });
            }
        }
    }
}
