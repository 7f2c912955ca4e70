/*
 * Tests the main web view: the headers it sends, how it follows redirects, and how TLS and
 * connection failures end. The server side is checked through WebServer.Requests. The app side is
 * checked through Phone.Screen lines such as "WebView MainWebView: <url>" and through alert
 * dialogs. Failure tests set AppLanguage to "en" so the alert text can be matched in English.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Maui.Storage;
using StandIn;
using Xunit;

namespace SyveRen.Tests;

public class BrowserTests : AppTest
{
    [Fact]
    public void LoadsSavedUrlWithPeltetorHeadersAndHidesLoadingOverlay()
    {
        // LaunchOnPage's script runs only after the API's ready event, so this log line shows that
        // the API exists and has a printText function.
        var server = LaunchOnPage("console.log('api', typeof window.PeltetorBrowserAPI.printText);");
        Assert.Equal("api function", ConsoleLine("api"));
        Assert.True(server.Requests.TryPeek(out var request));
        Assert.Equal(("true", "1.0.0", "Android"),
            (request["X-PeltetorBrowser"], request["X-PeltetorBrowser-Version"], request["X-PeltetorBrowser-ClientType"]));
        // Only the end is checked: the app keeps a user agent in front and appends its own suffix.
        Assert.EndsWith(" Peltetor4Browser/0.1 (Android)", request["User-Agent"]);
        Assert.DoesNotContain("LoadingText", Phone.Screen());
        Assert.Contains($"WebView MainWebView: {server.Url}", Phone.Screen());
    }

    [Fact]
    public void RedirectStaysInWebView()
    {
        // "/old" answers 302 to "/new", and every other path gets a page that logs "at new".
        var server = Own(new WebServer(path => path == "/old"
            ? (302, "/new", "")
            : (200, null, "<script>console.log('at ' + 'new');</script>")));
        Preferences.Set("LastUrl", server.Url + "old");
        Launch();
        ConsoleLine("at new");
        Assert.Contains($"WebView MainWebView: {server.Url}new", Phone.Screen());
        // The request after the redirect also carries X-PeltetorBrowser, so the redirect was
        // loaded through the app's own request with its headers.
        Assert.Contains(server.Requests, r => r["Path"] == "/new" && r["X-PeltetorBrowser"] == "true");
    }

    [Fact]
    public void CertificateErrorLeavesPageUnloaded()
    {
        var server = Own(new WebServer(_ => (200, null, "<script>console.log('loaded');</script>"), tls: true));
        Preferences.Set("LastUrl", server.Url);
        Launch();
        // The self-signed certificate is refused, and the web view shows no page.
        See("WebView MainWebView: (no page)");
        Until(() => !Phone.Screen().Contains("LoadingText"), "the overlay hidden");
        // The half second lets any late request, console line or dialog appear before their
        // absence is asserted.
        Thread.Sleep(500);
        // Requests are queued only after a completed handshake, so an empty queue means no HTTP
        // request followed.
        Assert.Empty(server.Requests);
        Assert.Empty(Phone.ConsoleLines);
        Assert.Null(Phone.Dialog);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LoadFailureShowsWhitePageThenAlertThatOpensSettings(bool httpsToPlainHttpServer)
    {
        // Two failure cases: an HTTPS request to a plain-HTTP server that answers the TLS
        // handshake with a 400, or a port with nothing listening.
        var url = httpsToPlainHttpServer
            ? $"https://127.0.0.1:{PlainHttpServer()}/shop"
            : $"http://127.0.0.1:{PrinterListener.FreePort()}/";
        Preferences.Set("AppLanguage", "en");
        Preferences.Set("LastUrl", url);
        Launch();
        See("┌ Alert: Page Load Error");
        See("WebView MainWebView: data:text/html");
        Assert.DoesNotContain("LoadingText", Phone.Screen());
        // The alert names the failing URL, and "Open Settings" moves to the settings page.
        Answer($"URL: {url}", "Open Settings");
        See("── SettingsPage");
    }

    [Fact]
    public void LoadFailureAfterSettingsWereCancelledStillShowsAlert()
    {
        var release = new ManualResetEventSlim();
        var failing = $"http://127.0.0.1:{PrinterListener.FreePort()}/";
        // The server holds its response until release is set, for up to 30 seconds, then redirects
        // to a dead port. The load therefore stays pending while the test moves around the app.
        var server = Own(new WebServer(_ => release.Wait(TimeSpan.FromSeconds(30)) ? (302, failing, "") : (200, null, "")));
        Preferences.Set("AppLanguage", "en");
        Preferences.Set("LastUrl", server.Url);
        Launch();
        // The request is queued before the response blocks, so this returns while the load is
        // still pending.
        Until(() => !server.Requests.IsEmpty, "the page requested");
        Phone.Tap("⚙️");
        See("── SettingsPage");
        Phone.Tap("CancelButton");
        See("── MainPage");
        // Releasing the response sends the web view to the dead port, so the failure happens after
        // settings were cancelled.
        release.Set();
        Answer($"URL: {failing}", "Cancel");
        See("WebView MainWebView: data:text/html");
    }

    // A plain-HTTP server that answers whatever it is sent, a TLS handshake too, with 400 Bad Request.
    private int PlainHttpServer()
    {
        var listener = Own(new TcpListener(IPAddress.Loopback, 0));
        listener.Start();
        // Serves only the first connection. One read of up to 4096 bytes takes whatever arrives,
        // such as a TLS ClientHello, and the reply is always the same 400.
        Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            _ = await client.GetStream().ReadAsync(new byte[4096]);
            await client.GetStream().WriteAsync("HTTP/1.0 400 Bad Request\r\n\r\n"u8.ToArray());
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
