/*
 * Shared base for the app's UI tests. Its constructor installs the app on Phone, clears its data
 * and resets Bluetooth before each test, and Dispose quits the running app, then disposes
 * everything registered through Own. The helpers poll Phone's screen, dialog and console lines
 * until the expected text appears, or fail with a dump of the screen and console. SavePrinter
 * seeds printers directly through PrinterManager. PrinterListener and WebServer are loopback TCP
 * servers that tests point the app at. PrinterListener keeps each connection's bytes as one print
 * job, and WebServer answers HTTP, or HTTPS with a self-signed certificate, from a callback and
 * records each request's headers. The assembly attribute runs test classes one after another,
 * because every test drives the static Phone and Preferences.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using StandIn;
using SyveRen.Models;
using SyveRen.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveRen.Tests;

// Each test launches the app on the stand-in phone, as stubs/Device does, with cleared app data.
public abstract class AppTest : IDisposable
{
    /// <summary>
    /// The module initializer runs once when the test assembly loads, before any test constructor,
    /// so DataRoot is already set when Phone.Install runs. The process id in the folder name gives
    /// two concurrent test runs separate folders.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp() =>
        Phone.DataRoot = Path.Combine(Path.GetTempPath(), "syveren-tests-" + Environment.ProcessId);

    /// <summary>
    /// Disposables registered through Own. Dispose releases them in the order they were added.
    /// </summary>
    private readonly List<IDisposable> _owned = new();

    protected AppTest()
    {
        Phone.Install(typeof(MauiProgram).Assembly);
        Phone.ClearAppData();
        // Bluetooth is set back to null for every test, so a value set by an earlier test does not
        // carry over.
        Phone.SetBluetooth(null);
    }

    public void Dispose()
    {
        // The app quits before the owned listeners and servers stop. The null-conditional skips
        // the quit when no Application is current.
        Application.Current?.Quit();
        _owned.ForEach(o => o.Dispose());
    }

    /// <summary>
    /// Registers the object for disposal at the end of the test and returns the same object, so it
    /// can be used inline, as in var printer = Own(new PrinterListener()).
    /// </summary>
    protected T Own<T>(T disposable) where T : IDisposable
    {
        _owned.Add(disposable);
        return disposable;
    }

    protected static void Launch() => Phone.Launch();

    protected static void OpenManagePrinters()
    {
        Launch();
        // Waits for the settings page marker before tapping, so the tap does not race the page's
        // appearance.
        See("── SettingsPage");
        Phone.Tap("ManagePrintersButton");
    }

    /// <summary>
    /// Polls every 50 ms against the wall clock. The condition is checked before the deadline, so
    /// it runs at least once even when seconds is 0. On timeout the failure message carries the
    /// whole screen and every console line.
    /// </summary>
    protected static void Until(Func<bool> condition, string what, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
                Assert.Fail($"Waited for {what}; the screen:\n{Phone.Screen()}\nconsole:\n{string.Join("\n", Phone.ConsoleLines)}");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// A plain substring match over the whole screen text.
    /// </summary>
    protected static void See(string text) => Until(() => Phone.Screen().Contains(text), text);

    // Answers the dialog once it shows this text.
    protected static void Answer(string seen, string answer)
    {
        // While no dialog is open, Phone.Dialog?.ToString() is null, so the comparison with true
        // is false and the wait continues.
        Until(() => Phone.Dialog?.ToString().Contains(seen) == true, "a dialog showing " + seen);
        Phone.Answer(answer);
    }

    protected static string ConsoleLine(string start)
    {
        // Returns the first line that starts with the prefix. When several lines match, the
        // earliest one is used, so prefixes need to be distinct, as with "package 7".
        Until(() => Phone.ConsoleLines.Any(l => l.StartsWith(start)), "console line " + start);
        return Phone.ConsoleLines.First(l => l.StartsWith(start));
    }

    /// <summary>
    /// The printer is written through PrinterManager without the UI, and Port defaults to 9100 for
    /// every type, including Bluetooth.
    /// </summary>
    protected static PrinterConfiguration SavePrinter(string name, string type, string address, int port = 9100)
    {
        var printer = new PrinterConfiguration { Name = name, Type = type, Address = address, Port = port };
        PrinterManager.AddPrinter(printer);
        return printer;
    }

    // Serves a page whose script runs once window.PeltetorBrowserAPI is ready, and launches the app on it.
    protected WebServer LaunchOnPage(string script)
    {
        // Every path gets the same page. The script becomes the body of an async event handler,
        // and the doubled braces are escapes inside the interpolated string.
        var server = Own(new WebServer(_ => (200, null,
            $"<html><body><script>window.addEventListener('PeltetorBrowserAPIReady', async function () {{ {script} }});</script></body></html>")));
        // LastUrl must be written before Launch, because the app reads it when it starts.
        Preferences.Set("LastUrl", server.Url);
        Launch();
        return server;
    }
}

// A receipt printer: a TcpListener that keeps what each connection sent.
public sealed class PrinterListener : IDisposable
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Finished jobs wait here in arrival order until Job takes them.
    /// </summary>
    private readonly BlockingCollection<byte[]> _jobs = new();

    public PrinterListener(string address = "127.0.0.1", int port = 0)
    {
        // Port 0 lets the OS pick a free port, and the chosen port is read back from LocalEndpoint
        // after Start.
        _listener = new TcpListener(IPAddress.Parse(address), port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Accepts one client at a time. CopyToAsync returns only when the sender closes its side,
        // so a job is recorded only after the app finishes the connection. A connection that sends
        // nothing adds no job.
        Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var data = new MemoryStream();
                await client.GetStream().CopyToAsync(data);
                if (data.Length > 0)
                    _jobs.Add(data.ToArray());
            }
        });
    }

    public int Port { get; }

    /// <summary>
    /// Blocks until a job arrives, for up to the given number of seconds, then throws
    /// TimeoutException. Each call consumes one job, so three calls return the first three jobs in
    /// order.
    /// </summary>
    public byte[] Job(int seconds = 20) =>
        _jobs.TryTake(out var job, TimeSpan.FromSeconds(seconds)) ? job : throw new TimeoutException("No print job");

    /// <summary>
    /// Latin1 maps each byte to exactly one char, so any byte sequence converts without failing and
    /// keeps its length.
    /// </summary>
    public static string Text(byte[] job) => Encoding.Latin1.GetString(job);

    // A port with nothing listening, as a printer that is off.
    public static int FreePort()
    {
        // Binds a port the OS chooses, stops listening, and returns that port. Nothing in this
        // process listens there afterwards until a later PrinterListener is created on it.
        using var probe = new PrinterListener();
        probe.Dispose();
        return probe.Port;
    }

    public void Dispose() => _listener.Stop();
}

// A web server on 127.0.0.1 that answers each path, optionally over TLS, and keeps the requests' headers.
public sealed class WebServer : IDisposable
{
    /// <summary>
    /// Listens on loopback only, on a port the OS picks.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public WebServer(Func<string, (int Status, string? Location, string Body)> respond, bool tls = false)
    {
        _listener.Start();
        // Url always ends with "/", so tests append a path without a slash, as in server.Url +
        // "old".
        Url = $"{(tls ? "https" : "http")}://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        using var key = RSA.Create(2048);
        // The certificate is built only for TLS and is valid from one day before now to one day
        // after. Being self-signed, a client that checks trust can reject it.
        var certificate = tls ? new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)) : null;
        // Handles one connection at a time, with exactly one request and one response per
        // connection. The Connection: close header tells the client not to reuse it.
        Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                try
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(certificate);
                        stream = ssl;
                    }
                    var reader = new StreamReader(stream);
                    // The request line "GET /old HTTP/1.1" splits on spaces, and index 1 gives
                    // "/old".
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    // The path is stored as a pseudo-header, so tests can match path and headers
                    // in one dictionary.
                    var headers = new Dictionary<string, string> { ["Path"] = path };
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        headers[line[..line.IndexOf(':')]] = line[(line.IndexOf(':') + 1)..].Trim();
                    // The request is queued before respond runs. Requests is therefore non-empty
                    // while a blocking respond callback is still waiting.
                    Requests.Enqueue(headers);
                    var (status, location, body) = respond(path);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    // The reason phrase is a fixed "X". Content-Length counts the UTF-8 bytes of
                    // the body, not its chars, and Location is added only when one is given.
                    var head = $"HTTP/1.1 {status} X\r\nContent-Type: text/html\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n"
                        + (location == null ? "" : $"Location: {location}\r\n") + "\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray());
                }
                catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException)
                {
                    // The client refused the connection, as over an untrusted certificate.
                }
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// A concurrent queue, because the accept task fills it while the test thread reads it.
    /// </summary>
    public ConcurrentQueue<Dictionary<string, string>> Requests { get; } = new();

    public void Dispose() => _listener.Stop();
}
