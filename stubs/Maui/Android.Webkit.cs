// Stand-in for Android.Webkit (WebView, WebSettings, WebViewClient and the request, error and SSL types it is handed)
// and Android.Net: a plain browser that loads pages with HttpClient and runs their inline scripts in Jint.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Runtime.Interop;
using StandIn;

namespace Android.Net
{
    public class Uri
    {
        private readonly string _uri;

        private Uri(string uri) => _uri = uri;

        /// <summary>
        /// Parse keeps the string as given. This stub offers only ToString, with none of Android's
        /// Uri getters for scheme, host, path or query.
        /// </summary>
        public static Uri Parse(string uri) => new(uri);

        public override string ToString() => _uri;
    }
}

namespace Android.Net.Http
{
    /// <summary>
    /// Only two of Android's SSL error kinds are defined, with Android's values. Navigate reports
    /// Idmismatch for a name mismatch and Untrusted for any other certificate error, so expired and
    /// not-yet-valid certificates are not told apart as on Android.
    /// </summary>
    public enum SslErrorType { Idmismatch = 2, Untrusted = 3 }

    public class SslError : Java.Lang.Object
    {
        internal SslError(SslErrorType primaryError, string url)
        {
            PrimaryError = primaryError;
            Url = url;
        }

        public SslErrorType PrimaryError { get; }

        public string Url { get; }
    }
}

namespace Android.Webkit
{
    /// <summary>
    /// Only two of Android's cache modes are defined. Nothing in this stub reads CacheMode, and it
    /// keeps no cache.
    /// </summary>
    public enum CacheModes { Default = -1, NoCache = 2 }

    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8, FailedSslHandshake = -11 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object? value);
    }

    public class WebSettings
    {
        /// <summary>
        /// Nothing here reads JavaScriptEnabled: a page's inline scripts run even when it is false,
        /// unlike Android, where it starts false and blocks scripts.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }

        /// <summary>
        /// Pages get no localStorage or sessionStorage, whatever this is set to.
        /// </summary>
        public bool DomStorageEnabled { get; set; }

        public bool UseWideViewPort { get; set; }

        public bool LoadWithOverviewMode { get; set; }

        public CacheModes CacheMode { get; set; } = CacheModes.Default;

        public bool BuiltInZoomControls { get; set; }

        public bool DisplayZoomControls { get; set; } = true;

        public string? UserAgentString { get; set; } =
            "Mozilla/5.0 (Linux; Android 14; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Mobile Safari/537.36";

        // Zoom is a gesture, which the stand-in has none of.
        public void SetSupportZoom(bool support) { }
    }

    public interface IWebResourceRequest
    {
        Net.Uri? Url { get; }

        bool IsForMainFrame { get; }

        IDictionary<string, string>? RequestHeaders { get; }
    }

    internal class WebResourceRequest : IWebResourceRequest
    {
        public WebResourceRequest(string url, IDictionary<string, string> headers)
        {
            Url = Net.Uri.Parse(url);
            RequestHeaders = new Dictionary<string, string>(headers);
        }

        public Net.Uri? Url { get; }

        /// <summary>
        /// Always true, because the stub requests only the page itself and never its images, styles
        /// or external scripts.
        /// </summary>
        public bool IsForMainFrame => true;

        // As on Android, a copy: what a client writes here is not sent.
        public IDictionary<string, string>? RequestHeaders { get; }
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(ClientError errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public ClientError ErrorCode { get; }

        public string Description { get; }
    }

    // What ShouldInterceptRequest may return; SyveRen's clients return none.
    public class WebResourceResponse : Java.Lang.Object { }

    public class SslErrorHandler : Java.Lang.Object
    {
        internal bool Proceeded { get; private set; }

        public void Proceed() => Proceeded = true;

        public void Cancel() => Proceeded = false;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView? view, string? url) => false;

        public virtual void OnPageStarted(WebView? view, string? url, Graphics.Bitmap? favicon) { }

        public virtual void OnPageFinished(WebView? view, string? url) { }

        public virtual void OnReceivedSslError(WebView? view, SslErrorHandler? handler, Net.Http.SslError? error) => handler?.Cancel();

        public virtual void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error) { }

        public virtual WebResourceResponse? ShouldInterceptRequest(WebView? view, IWebResourceRequest? request) => null;
    }

    public class WebView : Java.Lang.Object
    {
        private readonly Dictionary<string, Java.Lang.Object> _interfaces = new();
        private readonly HttpClient _httpAnyCertificate;
        private WebViewClient _client = new();
        private Page _page;
        private int _navigation;
        private bool _destroyed;

        public WebView()
        {
            _httpAnyCertificate = Client(_ => true);
            _page = new Page(this, "");
        }

        public WebSettings Settings { get; } = new();

        // The address of the page shown.
        public string? Url { get; private set; }

        private static HttpClient Client(Func<SslPolicyErrors, bool> validate) => new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, errors) => validate(errors) }
        })
        { Timeout = TimeSpan.FromSeconds(30) };

        public void SetWebViewClient(WebViewClient client) => _client = client;

        // As on Android, an interface appears in the pages loaded after it is added.
        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            lock (_interfaces)
                _interfaces[interfaceName] = obj;
        }

        public void RemoveJavascriptInterface(string name)
        {
            lock (_interfaces)
                _interfaces.Remove(name);
        }

        public void LoadUrl(string url) => LoadUrl(url, new Dictionary<string, string>());

        // The headers go with this navigation's requests.
        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            if (_destroyed)
                return;
            var navigation = Interlocked.Increment(ref _navigation);
            // Navigation and every WebViewClient callback run on a thread-pool thread, not on the
            // UI thread as on Android.
            Task.Run(() => Navigate(url, additionalHttpHeaders, navigation));
        }

        /// <summary>
        /// encoding is ignored and data is taken as the HTML itself, so base64 data, which Android
        /// decodes, is not decoded here.
        /// </summary>
        public void LoadData(string data, string? mimeType, string? encoding)
        {
            if (_destroyed)
                return;
            var navigation = Interlocked.Increment(ref _navigation);
            var url = "data:" + mimeType;
            Task.Run(() =>
            {
                _client.OnPageStarted(this, url, null);
                if (Commit(url, data, navigation))
                    _client.OnPageFinished(this, url);
            });
        }

        // Stops loading and closes the page; a destroyed WebView loads nothing more.
        public void Destroy()
        {
            _destroyed = true;
            Interlocked.Increment(ref _navigation);
            _page.Close();
        }

        // The result goes to the page's events; Phone.RunScript reads a script's value.
        public void EvaluateJavascript(string script, IValueCallback? resultCallback) => Evaluate(script);

        /// <summary>
        /// The resultCallback of EvaluateJavascript is never called, unlike Android, which hands it
        /// the script's value as JSON.
        /// </summary>
        internal string Evaluate(string script) => _page.Run(script);

        private bool IsCurrent(int navigation) => navigation == Volatile.Read(ref _navigation);

        private async Task Navigate(string url, IDictionary<string, string> headers, int navigation)
        {
            var client = _client;
            client.OnPageStarted(this, url, null);
            while (IsCurrent(navigation))
            {
                var request = new WebResourceRequest(url, headers);
                // The returned response is discarded; unlike Android, a WebResourceResponse from
                // the client never replaces the network's.
                client.ShouldInterceptRequest(this, request);
                // This request's own client, so that the certificate errors it records are this request's.
                var certificateErrors = SslPolicyErrors.None;
                using var http = Client(errors => (certificateErrors = errors) == SslPolicyErrors.None);
                HttpResponseMessage response;
                try
                {
                    try
                    {
                        response = await Send(http, url, headers);
                    }
                    catch (HttpRequestException e) when (e.InnerException is AuthenticationException && certificateErrors != SslPolicyErrors.None)
                    {
                        var handler = new SslErrorHandler();
                        var type = certificateErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)
                            ? Net.Http.SslErrorType.Idmismatch : Net.Http.SslErrorType.Untrusted;
                        client.OnReceivedSslError(this, handler, new Net.Http.SslError(type, url));
                        if (!handler.Proceeded)
                            break;
                        response = await Send(_httpAnyCertificate, url, headers);
                    }
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    var code = e is TaskCanceledException ? ClientError.Timeout
                        : (e.InnerException as SocketException)?.SocketErrorCode == SocketError.HostNotFound ? ClientError.HostLookup
                        : e is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } ? ClientError.FailedSslHandshake
                        : ClientError.Connect;
                    client.OnReceivedError(this, request, new WebResourceError(code, e.Message));
                    // Android shows its own error page after OnReceivedError, but here the page
                    // just becomes empty.
                    Commit(url, "", navigation);
                    break;
                }

                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    url = new System.Uri(new System.Uri(url), location).ToString();
                    if (client.ShouldOverrideUrlLoading(this, url))
                        return;
                    continue;
                }
                // A 4xx or 5xx status, or a 3xx without Location, commits its body as the page,
                // and there is no OnReceivedHttpError as on Android.
                Commit(url, await response.Content.ReadAsStringAsync(), navigation);
                break;
            }
            if (IsCurrent(navigation))
                client.OnPageFinished(this, url);
        }

        private async Task<HttpResponseMessage> Send(HttpClient http, string url, IDictionary<string, string> headers)
        {
            var message = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in headers)
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            message.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
            return await http.SendAsync(message);
        }

        // Shows the page in place of the one shown, unless a newer navigation has begun.
        private bool Commit(string url, string html, int navigation)
        {
            if (!IsCurrent(navigation))
                return false;
            _page.Close();
            Url = url;
            _page = new Page(this, html);
            return true;
        }

        // One page's scripts, run in one JavaScript engine, one at a time.
        private sealed class Page
        {
            private const string Window = """
                var window = this;
                (function (host) {
                    var listeners = {};
                    function text(args) {
                        return Array.prototype.map.call(args, function (a) {
                            return typeof a === 'object' && a !== null && !(a instanceof Error) ? JSON.stringify(a) : String(a);
                        }).join(' ');
                    }
                    window.console = {
                        log: function () { host('log', text(arguments)); },
                        error: function () { host('error', text(arguments)); }
                    };
                    window.addEventListener = function (type, listener) {
                        (listeners[type] = listeners[type] || []).push(listener);
                    };
                    window.dispatchEvent = function (event) {
                        (listeners[event.type] || []).slice().forEach(function (listener) { listener.call(window, event); });
                        return true;
                    };
                    window.CustomEvent = function (type, init) {
                        this.type = type;
                        this.detail = init && init.detail !== undefined ? init.detail : null;
                    };
                })(__console);
                """;

            private readonly Engine _engine = new();
            private bool _closed;

            public Page(WebView view, string html)
            {
                _engine.SetValue("__console", new Action<string, string>((level, text) =>
                    Phone.WriteConsole(level == "log" ? text : $"{level}: {text}")));
                // setTimeout always returns 0 and there is no clearTimeout, so a page cannot
                // cancel a timer.
                _engine.SetValue("setTimeout", new Func<JsValue, int, int>(SetTimeout));
                _engine.Execute(Window);
                lock (view._interfaces)
                {
                    foreach (var (name, target) in view._interfaces)
                        _engine.SetValue(name, Expose(target));
                }
                // Only inline scripts run, in document order. Scripts with a src attribute are
                // skipped, and no DOM is built for scripts to use, unlike Android, which loads
                // external scripts and builds the document.
                foreach (Match script in Regex.Matches(html, @"<script\b(?![^>]*\bsrc\s*=)[^>]*>(.*?)</script>",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase))
                {
                    Run(script.Groups[1].Value);
                }
            }

            public void Close()
            {
                lock (this)
                    _closed = true;
            }

            // Runs a script; gives back its value as JSON, as Android's EvaluateJavascript does.
            public string Run(string code)
            {
                lock (this)
                {
                    try
                    {
                        var value = _engine.Evaluate(code);
                        return value.IsUndefined() ? "null" : new JsonSerializer(_engine).Serialize(value).ToString();
                    }
                    catch (Exception e) when (e is JintException or Acornima.ParseErrorException)
                    {
                        Phone.WriteConsole("error: Uncaught " + e.Message);
                        return "null";
                    }
                }
            }

            private int SetTimeout(JsValue callback, int milliseconds)
            {
                Task.Delay(milliseconds).ContinueWith(_ =>
                {
                    lock (this)
                    {
                        if (!_closed)
                        {
                            _engine.Invoke(callback);
                            _engine.Advanced.ProcessTasks();
                        }
                    }
                });
                return 0;
            }

            // The object's [Export]-named methods, callable from the page.
            private JsValue Expose(object target)
            {
                var exposed = new JsObject(_engine);
                foreach (var method in target.GetType().GetMethods())
                {
                    // Methods need only Java.Interop's Export attribute here, and
                    // JavascriptInterfaceAttribute is never checked, unlike Android, which exposes
                    // only methods marked with it.
                    if (method.GetCustomAttribute<Java.Interop.ExportAttribute>() is not { } export)
                        continue;
                    var parameters = method.GetParameters();
                    exposed.Set(export.Name, new ClrFunction(_engine, export.Name, (_, args) => JsValue.FromObject(_engine,
                        method.Invoke(target, parameters.Select((p, i) => System.Convert.ChangeType(
                            i < args.Length ? args[i].ToObject() : null, p.ParameterType)).ToArray()))));
                }
                return exposed;
            }
        }
    }
}
