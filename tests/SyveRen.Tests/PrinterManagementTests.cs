/*
 * Drives the printer manager page, reached through the settings page. Adding a printer is a chain
 * of dialogs, answered in Portuguese because these tests set no AppLanguage. Results are checked
 * both in PrinterManager's saved list and in the screen labels: 🌐 address:port for TCP/IP and 📱
 * Bluetooth: MAC for Bluetooth.
 */
using StandIn;
using SyveRen.Services;
using Xunit;

namespace SyveRen.Tests;

public class PrinterManagementTests : AppTest
{
    [Fact]
    public void ListsSavedPrintersWithTheirDisplayInfo()
    {
        SavePrinter("Caixa", "TcpIp", "10.0.0.5", 9101);
        SavePrinter("Balcão", "Bluetooth", "00:11:22:33:44:55");
        OpenManagePrinters();
        var screen = Phone.Screen();
        Assert.Contains("CollectionView PrintersCollectionView: 2 items", screen);
        Assert.Contains("Label: 🌐 10.0.0.5:9101", screen);
        Assert.Contains("Label: 📱 Bluetooth: 00:11:22:33:44:55", screen);
        // The empty-list label is absent once any printer exists.
        Assert.DoesNotContain("EmptyLabel", screen);
    }

    [Fact]
    public void AddsTcpIpPrinterAsDefaultWithPort9100WhenPortIsNotANumber()
    {
        OpenManagePrinters();
        Assert.Contains("Label EmptyLabel: Nenhuma impressora configurada.", Phone.Screen());
        Phone.Tap("AddPrinterButton");
        Answer("Insira o nome da impressora", "Caixa");
        Answer("Selecione o Tipo", "TCP/IP");
        Answer("Insira o endereço IP", "10.0.0.5");
        // "abc" is not a number, so the port falls back to 9100.
        Answer("Insira a porta", "abc");
        Answer("Impressora 'Caixa' adicionada!", "OK");
        var printer = Assert.Single(PrinterManager.GetAllPrinters());
        // The first printer added becomes the default.
        Assert.Equal(("TcpIp", "10.0.0.5", 9100, true), (printer.Type, printer.Address, printer.Port, printer.IsDefault));
        Assert.Contains("Label: 🌐 10.0.0.5:9100", Phone.Screen());
    }

    [Fact]
    public void AddsBluetoothPrinterByMac()
    {
        SavePrinter("Caixa", "TcpIp", "10.0.0.5");
        OpenManagePrinters();
        Phone.Tap("Adicionar");
        Answer("Insira o nome da impressora", "Balcão");
        Answer("Selecione o Tipo", "Bluetooth");
        // The Bluetooth path asks for a MAC address and then stops, with no port prompt.
        Answer("Insira o endereço MAC", "AA:BB:CC:DD:EE:FF");
        Answer("Impressora 'Balcão' adicionada!", "OK");
        Assert.Contains("Label: 📱 Bluetooth: AA:BB:CC:DD:EE:FF", Phone.Screen());
        // Adding a second printer leaves the existing default in place.
        Assert.Equal("Caixa", PrinterManager.GetDefaultPrinter()!.Name);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void CancelAtAnyStepAddsNothing(int step)
    {
        OpenManagePrinters();
        Phone.Tap("AddPrinterButton");
        // The prompt sequence on the TCP/IP path. answers holds one fewer entry than seen, since
        // the last step is always the cancelling one.
        string[] seen = { "Insira o nome da impressora", "Selecione o Tipo", "Insira o endereço IP", "Insira a porta" };
        string[] answers = { "Caixa", "TCP/IP", "10.0.0.5" };
        for (var i = 0; i < step; i++)
            Answer(seen[i], answers[i]);
        // The type picker is cancelled with "Cancelar", and text prompts are cancelled with an
        // empty answer. At step 3 the empty port saves nothing, unlike "abc", which falls back to
        // 9100.
        Answer(seen[step], step == 1 ? "Cancelar" : "");
        Assert.Null(Phone.Dialog);
        Assert.Empty(PrinterManager.GetAllPrinters());
    }

    [Fact]
    public void TappingPrinterMakesItTheDefault()
    {
        SavePrinter("Caixa", "TcpIp", "10.0.0.5");
        SavePrinter("Cozinha", "TcpIp", "10.0.0.6");
        OpenManagePrinters();
        Phone.Select("PrintersCollectionView", "Cozinha");
        Assert.Equal("Cozinha", PrinterManager.GetDefaultPrinter()!.Name);
        // Exactly one printer is the default after the selection.
        Assert.Single(PrinterManager.GetAllPrinters(), p => p.IsDefault);
    }

    [Fact]
    public void DeletesOnlyAfterConfirmation()
    {
        SavePrinter("Caixa", "TcpIp", "10.0.0.5");
        SavePrinter("Cozinha", "TcpIp", "10.0.0.6");
        OpenManagePrinters();
        // Both rows have a ✕, and the first one tapped belongs to Caixa, the first printer saved.
        Phone.Tap("✕");
        Answer("Eliminar impressora 'Caixa'?", "Cancelar");
        Assert.Equal(2, PrinterManager.GetAllPrinters().Count);
        Phone.Tap("✕");
        Answer("Eliminar impressora 'Caixa'?", "Eliminar");
        Answer("Impressora eliminada", "OK");
        var left = Assert.Single(PrinterManager.GetAllPrinters());
        // Deleting the default Caixa leaves Cozinha as the new default.
        Assert.True(left.IsDefault);
        Assert.Contains("CollectionView PrintersCollectionView: 1 items", Phone.Screen());
        Phone.Tap("CloseButton");
        Assert.StartsWith("── SettingsPage", Phone.Screen());
    }
}
