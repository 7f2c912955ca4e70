/*
 * Drives the app through a simulated phone and checks the bytes each print path delivers to a
 * local listener standing in for a printer. The paths are a TCP receipt with an embedded PNG, a
 * bonded Bluetooth printer found by MAC, the test page from printer management with its retry
 * dialogs, and PDF pages sent inline or by file name. Raster output is checked row by row through
 * RasterRows, which parses the GS v 0 image block. Network scan tests only pass inside the test
 * network namespace that InsideTestNetwork asserts.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Maui.Storage;
using SkiaSharp;
using StandIn;
using SyveRen.Services;
using SyveRen.Utilities;
using Xunit;

namespace SyveRen.Tests;

public class PrintingTests : AppTest
{
    /// <summary>
    /// GS v 0 followed by mode byte 0, so a match marks the start of a raster block whose four size
    /// bytes follow directly.
    /// </summary>
    private static readonly byte[] RasterHeader = { 0x1D, 0x76, 0x30, 0x00 };

    // The raster image's rows after the first GS v 0 in a job.
    private static byte[][] RasterRows(byte[] job)
    {
        // Only the first image in the job is parsed, so a job with two images has its second one
        // ignored.
        var at = job.AsSpan().IndexOf(RasterHeader);
        Assert.True(at >= 0, "no GS v 0 raster image");
        // Width in bytes and height in dots are little-endian 16-bit values, so bytes 8 and 0 give
        // 8 bytes, which is 64 dots per row.
        int widthBytes = job[at + 4] + job[at + 5] * 256, height = job[at + 6] + job[at + 7] * 256;
        // The rows follow the 8-byte header back to back, so row y starts at at + 8 + y ×
        // widthBytes.
        return Enumerable.Range(0, height).Select(y => job.Skip(at + 8 + y * widthBytes).Take(widthBytes).ToArray()).ToArray();
    }

    [Fact]
    public void ReceiptWithEmbeddedPngReachesTcpPrinterAsTextAndRasterImage()
    {
        var printer = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", printer.Port);
        // A 64 × 16 image, so each raster row is 8 bytes: columns 0–31 black, 32–47 white, 48–63
        // transparent.
        using var bitmap = new SKBitmap(64, 16);
        for (var x = 0; x < 64; x++)
            for (var y = 0; y < 16; y++)
                bitmap.SetPixel(x, y, x < 32 ? SKColors.Black : x < 48 ? SKColors.White : SKColors.Transparent);
        var png = Convert.ToBase64String(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        LaunchOnPage($"console.log('printed', (await window.PeltetorBrowserAPI.printText('Recibo nº 1\\n<{png}>\\nObrigado\\n')).success);");
        Assert.Equal("printed true", ConsoleLine("printed"));
        var job = printer.Job();
        var text = Encoding.Latin1.GetString(job);
        Assert.StartsWith("Recibo nº 1\n", text);
        Assert.EndsWith("\nObrigado\n", text);
        var rows = RasterRows(job);
        Assert.Equal(16, rows.Length);
        // The first 32 dots give four 0xFF bytes; white and transparent both come out as unset
        // bits, giving four zero bytes.
        Assert.All(rows, row => Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0 }, row));
    }

    [Fact]
    public void ReceiptTextTagGivesOnlyItsDecodedBytes()
    {
        var tag = Convert.ToBase64String(new byte[] { 0x1B, 0x40 });
        // The raw tag is replaced by exactly its two decoded bytes, and the text around it keeps
        // its Latin-1 encoding.
        Assert.Equal(Encoding.Latin1.GetBytes("Olá \u001B@ fim"), EscPosHelper.ProcessReceiptText($"Olá <raw;{tag}> fim"));
    }

    [Fact]
    public void PrintsToBondedBluetoothPrinterByMac()
    {
        var printer = Own(new PrinterListener());
        // The bonded device's MAC is routed to the listener's port, so the saved Bluetooth
        // printer's job reaches the same listener the TCP tests use.
        Phone.SetBluetooth(("BT-58", "AA:BB:CC:DD:EE:01", printer.Port));
        SavePrinter("Balcão", "Bluetooth", "AA:BB:CC:DD:EE:01");
        LaunchOnPage("""
            const result = await window.PeltetorBrowserAPI.processPackage({ PackType: 2, Content: 'Via Bluetooth ç\n' });
            console.log('printed', result.success);
            """);
        Assert.Equal("Via Bluetooth ç\n", PrinterListener.Text(printer.Job()));
        Assert.Equal("printed true", ConsoleLine("printed"));
    }

    [Fact]
    public void BluetoothPrintFailsWithoutBluetoothOrWithPrinterOff()
    {
        SavePrinter("Balcão", "Bluetooth", "AA:BB:CC:DD:EE:01");
        LaunchOnPage("""
            const result = await window.PeltetorBrowserAPI.processPackage({ PackType: 2, Content: 'x' });
            console.log('result', result.success, result.attempts);
            """);
        // The first attempt fails because the phone has no Bluetooth yet; once the dialog is up,
        // Bluetooth is added with a port nobody listens on, so the retry also fails.
        Until(() => Phone.Dialog != null, "the failure on a phone without Bluetooth");
        Phone.SetBluetooth(("BT-58", "AA:BB:CC:DD:EE:01", PrinterListener.FreePort()));
        Answer("Não foi possível imprimir em 'Default'", "Tentar Novamente");
        Answer("Não foi possível imprimir em 'Default'", "Cancelar");
        // Two attempts are reported: the first try and the one retry before Cancel.
        Assert.Equal("result false 2", ConsoleLine("result"));
    }

    [Fact]
    public void TestPageFromManagePrintersReachesPrinterWithQrCode()
    {
        var printer = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", printer.Port);
        OpenManagePrinters();
        Phone.Tap("✓");
        Answer("Página de teste enviada para 'Caixa'!", "OK");
        var text = PrinterListener.Text(printer.Job());
        Assert.Contains("Test Print Page", text);
        const string url = "https://printer-test.example/test-print";
        // The length byte is the URL length plus three, which counts the "1P0" bytes before the
        // URL; the high length byte is zero.
        Assert.Contains($"\u001d(k{(char)(url.Length + 3)}\u00001P0{url}", text);
    }

    [Fact]
    public void TestPageRetriesUntilPrintedOrGivenUp()
    {
        // The port is saved while nothing listens on it, and a listener is opened on it later so
        // the retry can succeed.
        var offPort = PrinterListener.FreePort();
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", offPort);
        SavePrinter("Gone", "TcpIp", "127.0.0.1", PrinterListener.FreePort());
        OpenManagePrinters();
        Phone.Tap("✓");
        Answer("Não foi possível imprimir em 'Caixa'", "Tentar Novamente");
        Until(() => Phone.Dialog != null, "the second failure");
        var printer = Own(new PrinterListener(port: offPort));
        // The second failure shows a different dialog, the offline alert, and by then the listener
        // is up, so this retry prints.
        Answer("┌ Alert: Impressora Offline", "Tentar Novamente");
        Answer("Página de teste enviada para 'Caixa'!", "OK");
        Assert.Contains("Test Print Page", PrinterListener.Text(printer.Job()));
        // Taps the second "✓", which belongs to the printer named Gone.
        Phone.Tap("✓", 2);
        Answer("Não foi possível imprimir em 'Gone'", "Cancelar");
        // Gives any stray dialog or loading overlay time to appear before checking that Cancel
        // left neither behind.
        Thread.Sleep(300);
        Assert.Null(Phone.Dialog);
        Assert.DoesNotContain("LoadingText", Phone.Screen());
    }

    // A 200 x 100 pt page whose left half is black.
    private static byte[] HalfBlackPdf()
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >>",
            "<< /Length 17 >>\nstream\n0 0 100 100 re f\nendstream"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The offset is taken before each object is written. Every character is ASCII, so the
            // builder's length equals the byte offset the xref table needs.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Object 0 is the required free head entry, so the table has one entry more than there are
        // objects.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each in-use entry is a 10-digit zero-padded offset with generation 0.
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public void PdfPrintsAsRasterWhiteWhereBlankAndBlackWhereInked()
    {
        var printer = Own(new PrinterListener());
        SavePrinter("Caixa", "TcpIp", "127.0.0.1", printer.Port);
        var pdf = HalfBlackPdf();
        // Installed before FileSystem.AppDataDirectory is used, so the file lands where the app
        // looks up PackType 11 names.
        Phone.Install(typeof(MauiProgram).Assembly);
        File.WriteAllBytes(Path.Combine(FileSystem.AppDataDirectory, "receipt.pdf"), pdf);
        // The same PDF goes once inline as Base64 (PackType 10) and once as a file name (PackType
        // 11), so the listener receives two jobs.
        LaunchOnPage($$"""
            const encoded = await window.PeltetorBrowserAPI.processPackage({ PackType: 10, Content: '{{Convert.ToBase64String(pdf)}}' });
            console.log('encoded', encoded.success, encoded.pdfSize);
            const file = await window.PeltetorBrowserAPI.processPackage({ PackType: 11, Content: 'receipt.pdf' });
            console.log('file', file.success, file.pdfSize);
            """);
        Assert.Equal($"encoded true {pdf.Length}", ConsoleLine("encoded"));
        Assert.Equal($"file true {pdf.Length}", ConsoleLine("file"));
        foreach (var job in new[] { printer.Job(), printer.Job() })
        {
            var rows = RasterRows(job);
            Assert.Equal(100, rows.Length);
            // 200 dots make 25 bytes per row. The black left 100 dots are twelve 0xFF bytes (96
            // dots) plus 0xF0 (4 dots), then twelve zero bytes.
            var expected = Enumerable.Repeat((byte)0xFF, 12).Append((byte)0xF0).Concat(new byte[12]).ToArray();
            Assert.All(rows, row => Assert.Equal(expected, row));
        }
    }

    // Runs only in tests/run's network namespace, where the host name resolves to 10.99.0.1 and 10.99.0.100 is a printer host.
    // The scan takes the first such address of the host name as the phone's own.
    private static void InsideTestNetwork() => Assert.Equal(IPAddress.Parse("10.99.0.1"),
        Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)));

    [Fact]
    public void ScanOffersBondedBluetoothAndNetworkPrintersAndAddsOne()
    {
        InsideTestNetwork();
        // Listens on the fixed address and port the scan probes, so it is found as a network
        // printer.
        using var networkPrinter = new PrinterListener("10.99.0.100", 9100);
        Phone.SetBluetooth(("BT-58", "AA:BB:CC:DD:EE:01", PrinterListener.FreePort()));
        OpenManagePrinters();
        Phone.Tap("ScanButton");
        Until(() => Phone.Dialog != null, "the scan");
        // The Bluetooth entry comes first, then the network one; a bonded device is listed even
        // though nothing listens on its port.
        Assert.Equal(new[] { "📱 BT-58 (AA:BB:CC:DD:EE:01)", "🌐 Printer 10.99.0.100 (10.99.0.100)" }, Phone.Dialog!.Buttons);
        Answer("Selecione Dispositivo (2 encontrado(s))", "🌐 Printer 10.99.0.100 (10.99.0.100)");
        Answer("[Printer 10.99.0.100]", "Rede");
        Answer("Impressora 'Rede' adicionada!", "OK");
        var printer = Assert.Single(PrinterManager.GetAllPrinters());
        // Although the listener is reached over TCP, a scanned printer is saved as type "Network".
        Assert.Equal(("Network", "10.99.0.100", 9100), (printer.Type, printer.Address, printer.Port));
        Assert.Contains("Label: 🌐 10.99.0.100:9100", Phone.Screen());
    }

    [Fact]
    public void ScanWithNothingFoundSaysSo()
    {
        InsideTestNetwork();
        OpenManagePrinters();
        Phone.Tap("ScanButton");
        // With no bonded device and no listener on the network, the scan ends in an alert and
        // saves nothing.
        Answer("┌ Alert: Nenhum Dispositivo Encontrado", "OK");
        Assert.Empty(PrinterManager.GetAllPrinters());
    }
}
