/*
 * Tests the page-script bridge from inside a served page. Each LaunchOnPage script calls
 * window.PeltetorBrowserAPI and logs results with console.log under a leading tag. The test then
 * reads each line with ConsoleLine and compares the exact text. Printing is checked on the
 * receiving side through PrinterListener jobs, retries through Phone dialogs, and notices through
 * Phone.Toasts. The asserted results pair the PackType numbers with names: 0 Unknown, 1
 * SendToPort, 2 SendToPrinter, 3 PrintReport and 6 Ping.
 */
using StandIn;
using Xunit;

namespace SyveRen.Tests;

// The page's own script calls window.PeltetorBrowserAPI; its results come back through 'peltetor-response' events.
public class BridgeTests : AppTest
{
    /// <summary>
    /// Prepended to every script so the script can refer to the API as api.
    /// </summary>
    private const string Api = "const api = window.PeltetorBrowserAPI;";

    [Fact]
    public void ListsSavedPrinterNames()
    {
        // A Bluetooth printer is listed next to a TcpIp one, and the names come back in the order
        // they were saved.
        SavePrinter("Caixa", "TcpIp", "10.0.0.5");
        SavePrinter("Cozinha", "Bluetooth", "00:11:22:33:44:55");
        LaunchOnPage(Api + """
            console.log('printers', await api.getPrinters());
            const installed = await api.processPackage({ PackType: 5 });
            console.log('installed', installed.success, installed.printers, installed.count);
            """);
        Assert.Equal("printers [\"Caixa\",\"Cozinha\"]", ConsoleLine("printers"));
        // PackType 5 returns the same names along with their count.
        Assert.Equal("installed true [\"Caixa\",\"Cozinha\"] 2", ConsoleLine("installed"));
    }

    [Fact]
    public void PrintTextGoesToNamedOrDefaultPrinterAndNeedsText()
    {
        // Two listeners on separate ports show which saved printer received each job.
        var caixa = Own(new PrinterListener());
        var cozinha = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", caixa.Port);
        SavePrinter("Cozinha", "TcpIp", "127.0.0.1", cozinha.Port);
        LaunchOnPage(Api + """
            console.log('named', (await api.printText('Para a cozinha\n', 'Cozinha')).success);
            console.log('default', (await api.printText('Para a caixa\n')).success);
            console.log('empty', await api.printText(''));
            """);
        Assert.Equal("named true", ConsoleLine("named"));
        Assert.Equal("default true", ConsoleLine("default"));
        Assert.Equal("Para a cozinha\n", PrinterListener.Text(cozinha.Job()));
        // The call without a printer name landed on Caixa, the first printer saved.
        Assert.Equal("Para a caixa\n", PrinterListener.Text(caixa.Job()));
        // Empty text returns an error object, and no job is sent.
        Assert.Equal("empty {\"success\":false,\"error\":\"No text provided\"}", ConsoleLine("empty"));
    }

    [Fact]
    public void PrintPackagesReachPrinterWithToast()
    {
        var printer = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", printer.Port);
        // Each call is awaited in turn, so the jobs reach the listener in the order 2, 3, 7.
        LaunchOnPage(Api + """
            for (const type of [2, 3, 7]) {
                const result = await api.processPackage({ PackType: type, PrinterName: 'Caixa', Content: 'Package ' + type + '\n' });
                console.log('package', type, result.success, result.attempts);
            }
            """);
        // Waiting for the last line means all three packages have finished before the jobs are
        // read. An attempts value of 1 means each job printed on the first try.
        Assert.Equal("package 7 true 1", ConsoleLine("package 7"));
        Assert.Equal(new[] { "Package 2\n", "Package 3\n", "Package 7\n" },
            new[] { printer.Job(), printer.Job(), printer.Job() }.Select(PrinterListener.Text));
        // One toast is expected per package, three in all.
        Assert.Equal(3, Phone.Toasts.Count(t => t == "🖨️ Printing to Caixa..."));
    }

    [Fact]
    public void FailedPrintAsksToRetryUntilPrintedOrCancelled()
    {
        // A port with nothing listening, so printing to Caixa fails until a listener is opened on
        // it later.
        var offPort = PrinterListener.FreePort();
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", offPort);
        SavePrinter("Gone", "TcpIp", "127.0.0.1", PrinterListener.FreePort());
        LaunchOnPage(Api + """
            console.log('retried', await api.processPackage({ PackType: 2, PrinterName: 'Caixa', Content: 'Retry me\n' }));
            console.log('cancelled', await api.processPackage({ PackType: 3, PrinterName: 'Gone', Content: 'x' }));
            """);
        // The first failure. Retrying makes attempt 2, which also fails because offPort is still
        // closed.
        Answer("Não foi possível imprimir em 'Caixa'", "Tentar Novamente");
        // Waits for the second failure's dialog before opening the port, so the third attempt is
        // the one that reaches the listener.
        Until(() => Phone.Dialog != null, "the second failure");
        // Opens a listener on the exact port Caixa was saved with.
        var printer = Own(new PrinterListener(port: offPort));
        Answer("┌ Alert: Impressora Offline", "Tentar Novamente");
        Assert.Equal("Retry me\n", PrinterListener.Text(printer.Job()));
        // Three attempts: the first try plus two retries.
        Assert.Contains("\"success\":true,\"packType\":\"SendToPrinter\",\"printerUsed\":\"Caixa\",\"attempts\":3", ConsoleLine("retried"));
        // Gone's port is never opened. Cancelling at the first prompt ends with one attempt and a
        // cancellation message.
        Answer("Não foi possível imprimir em 'Gone'", "Cancelar");
        Assert.Contains("\"success\":false,\"packType\":\"PrintReport\",\"printerUsed\":\"Gone\",\"attempts\":1,\"message\":\"Print cancelled by user\"",
            ConsoleLine("cancelled"));
    }

    [Fact]
    public void TestPrinterPrintsTestPageOnNamedOrDefaultPrinter()
    {
        var caixa = Own(new PrinterListener());
        var cozinha = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", caixa.Port);
        SavePrinter("Cozinha", "TcpIp", "127.0.0.1", cozinha.Port);
        LaunchOnPage(Api + """
            console.log('named', (await api.testPrinter('Cozinha')).printer);
            console.log('default', (await api.testPrinter()).printer);
            console.log('unknown', await api.testPrinter('Nope'));
            """);
        Assert.Equal("named Cozinha", ConsoleLine("named"));
        // With no name given, the test page goes to Caixa, the first printer saved.
        Assert.Equal("default Caixa", ConsoleLine("default"));
        Assert.Contains("Test Print Page", PrinterListener.Text(cozinha.Job()));
        Assert.Contains("Test Print Page", PrinterListener.Text(caixa.Job()));
        // An unknown name returns an error, and no job reaches either listener.
        Assert.Equal("unknown {\"success\":false,\"error\":\"Printer not found\"}", ConsoleLine("unknown"));
    }

    [Fact]
    public void ProcessPackagesGivesSummaryWithEachResult()
    {
        var printer = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", printer.Port);
        LaunchOnPage(Api + """
            const summary = await api.processPackages([{ PackType: 6 }, { PackType: 2, Content: 'Batch\n' }, { PackType: 0 }]);
            console.log('summary', summary.message, summary.results.map(r => r.packType + ':' + r.success).join(','));
            """);
        // Ping and SendToPrinter succeed and Unknown fails, which gives 2 successful and 1 error.
        // The SendToPrinter item names no printer, so its job goes to Caixa.
        Assert.Equal("summary Processed 3 packages: 2 successful, 1 errors Ping:true,SendToPrinter:true,Unknown:false",
            ConsoleLine("summary"));
        Assert.Equal("Batch\n", PrinterListener.Text(printer.Job()));
    }

    [Fact]
    public void VersionPingAndUnknownTypesAndMethods()
    {
        // Calls the bridge in several ways. The last call posts a raw message to
        // window.PeltetorBridge with id 999 and listens for the peltetor-response event carrying
        // that id.
        LaunchOnPage(Api + """
            const version = await api.processPackage({ PackType: 9 });
            console.log('version', version.success, version.appName, version.version, version.platform);
            console.log('ping', (await api.processPackage({ PackType: 6 })).response);
            const unknown = await api.processPackage({ PackType: 0, Content: 'hello' });
            console.log('unknown', unknown.success, unknown.message, unknown.content);
            console.log('unhandled', (await api.processPackage({ PackType: 1 })).error);
            console.log('malformed', await api.processPackage({ PackType: 'SendToPrinter' }).then(() => 'resolved', e => 'rejected'));
            window.addEventListener('peltetor-response', e => { if (e.detail.id === 999) console.log('method', e.detail.result.error); });
            window.PeltetorBridge.postMessage(JSON.stringify({ id: 999, method: 'Foo', params: [] }));
            """);
        Assert.Equal("version true SyveRen 1.0.0.0 MAUI-Android", ConsoleLine("version"));
        Assert.Equal("ping Pong", ConsoleLine("ping"));
        Assert.Equal("unknown false Unknown package type received hello", ConsoleLine("unknown"));
        // PackType 1 has a name, SendToPort, but no handler, so the call answers with an error.
        Assert.Equal("unhandled Unknown PackType: SendToPort", ConsoleLine("unhandled"));
        // A string PackType makes the promise reject, rather than resolve with an error object.
        Assert.Equal("malformed rejected", ConsoleLine("malformed"));
        Assert.Equal("method Unknown method: Foo", ConsoleLine("method"));
    }
}
