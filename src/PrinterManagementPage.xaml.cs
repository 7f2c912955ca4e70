/*
 * A MAUI page lists the saved printers and lets the user add one by hand or from a device scan,
 * send a test page, delete one, or make one the default. The language is read from preferences
 * once, in the constructor, and every LocalizationHelper lookup uses it. Each change goes through
 * PrinterManager and is followed by LoadPrinters, so the list is re-bound to fresh data. The add
 * flows are chains of prompts where cancelling any step leaves without saving. Slow work shows an
 * overlay with ShowLoading, and every exit path, errors included, calls HideLoading.
 */
using Microsoft.Maui.Controls;
using SyveRen.Models;
using SyveRen.Services;
using SyveRen.Services.Printing;
using System.Linq;

using SyveRen.Utilities;
namespace SyveRen;

public partial class PrinterManagementPage : ContentPage
{
    /// <summary>
    /// Fallback language code, replaced in the constructor by the stored preference, or kept as
    /// "pt" when no preference exists.
    /// </summary>
    private string _currentLanguage = "pt";
    
    public PrinterManagementPage()
    {
        InitializeComponent();
        // This must run before ApplyLanguage, which reads the field. The preference is read only
        // here, so a language change made while the page is open is not picked up.
        _currentLanguage = Preferences.Get("AppLanguage", "pt");
        // Labels are set before the list loads, so the empty-state text is already localized if
        // there are no printers.
        ApplyLanguage();
        LoadPrinters();
    }
    
    /// <summary>
    /// Each control is null-checked before use. Any exception is logged and swallowed, so the
    /// constructor still goes on to LoadPrinters.
    /// </summary>
    private void ApplyLanguage()
    {
        try
        {
            if (HeaderLabel != null)
                HeaderLabel.Text = LocalizationHelper.GetText("ManagePrintersTitle", _currentLanguage);
            
            if (EmptyLabel != null)
                EmptyLabel.Text = LocalizationHelper.GetText("NoPrintersConfigured", _currentLanguage);
            
            if (AddPrinterButton != null)
                AddPrinterButton.Text = LocalizationHelper.GetText("AddPrinter", _currentLanguage);
            
            if (ScanButton != null)
                ScanButton.Text = LocalizationHelper.GetText("ScanDevices", _currentLanguage);
            
            if (CloseButton != null)
                CloseButton.Text = LocalizationHelper.GetText("Close", _currentLanguage);
        }
        catch (Exception ex)
        {
            Logger.Error($"ApplyLanguage error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// A new list is assigned as ItemsSource on every call rather than edited in place, so adds,
    /// deletes and default changes all show after one call.
    /// </summary>
    private void LoadPrinters()
    {
        var printers = PrinterManager.GetAllPrinters();
        PrintersCollectionView.ItemsSource = printers;
    }
    
    /// <summary>
    /// Callers in this page always pass a localized sub-message, so the English default is never
    /// shown from here.
    /// </summary>
    private void ShowLoading(string message, string subMessage = "Please wait")
    {
        LoadingText.Text = message;
        LoadingSubText.Text = subMessage;
        LoadingOverlay.IsVisible = true;
    }
    
    private void HideLoading()
    {
        LoadingOverlay.IsVisible = false;
    }
    
    /// <summary>
    /// A prompt chain of name, then type, then address details. Returning at any step drops the
    /// half-built configuration unsaved.
    /// </summary>
    private async void OnAddPrinterClicked(object? sender, EventArgs e)
    {
        // Step 1: Prompt user for printer name
        var name = await DisplayPromptAsync(
            LocalizationHelper.GetText("AddPrinterTitle", _currentLanguage),
            LocalizationHelper.GetText("EnterPrinterName", _currentLanguage),
            accept: LocalizationHelper.GetText("Next", _currentLanguage),
            cancel: LocalizationHelper.GetText("Cancel", _currentLanguage),
            placeholder: LocalizationHelper.GetText("PrinterNamePlaceholder", _currentLanguage)
        );
        
        // DisplayPromptAsync returns null on cancel. An empty name is treated the same way.
        if (string.IsNullOrEmpty(name))
            return;

        // Step 2: Prompt user for printer type
        var type = await DisplayActionSheet(
            LocalizationHelper.GetText("SelectPrinterType", _currentLanguage),
            LocalizationHelper.GetText("Cancel", _currentLanguage),
            null,
            LocalizationHelper.GetText("Bluetooth", _currentLanguage),
            LocalizationHelper.GetText("TcpIp", _currentLanguage)
        );
        
        // The action sheet returns the text of the tapped button, so the type is recognised by
        // comparing against the same localized strings used to build the sheet.
        if (type == null || type == LocalizationHelper.GetText("Cancel", _currentLanguage))
            return;

        var printer = new PrinterConfiguration { Name = name };

        // Only the Bluetooth text is checked, so the remaining choice, the TCP/IP option, falls
        // into the else branch.
        if (type == LocalizationHelper.GetText("Bluetooth", _currentLanguage))
        {
            printer.Type = "Bluetooth";
            
            // Bluetooth settings
            var address = await DisplayPromptAsync(
                LocalizationHelper.GetText("BluetoothAddress", _currentLanguage),
                LocalizationHelper.GetText("EnterMacAddress", _currentLanguage),
                accept: LocalizationHelper.GetText("Save", _currentLanguage),
                cancel: LocalizationHelper.GetText("Cancel", _currentLanguage),
                placeholder: LocalizationHelper.GetText("MacPlaceholder", _currentLanguage)
            );
            
            // A cancelled or empty MAC prompt aborts, and no port is set for Bluetooth.
            if (string.IsNullOrEmpty(address))
                return;
                
            printer.Address = address;
        }
        else
        {
            printer.Type = "TcpIp";
            
            // Network settings - IP
            var ip = await DisplayPromptAsync(
                LocalizationHelper.GetText("PrinterIp", _currentLanguage),
                LocalizationHelper.GetText("EnterIpAddress", _currentLanguage),
                accept: LocalizationHelper.GetText("Next", _currentLanguage),
                cancel: LocalizationHelper.GetText("Cancel", _currentLanguage),
                placeholder: LocalizationHelper.GetText("IpPlaceholder", _currentLanguage)
            );
            
            // A cancelled or empty IP prompt aborts before the port is asked.
            if (string.IsNullOrEmpty(ip))
                return;

            // Network settings - Port
            var portStr = await DisplayPromptAsync(
                LocalizationHelper.GetText("PrinterPort", _currentLanguage),
                LocalizationHelper.GetText("EnterPort", _currentLanguage),
                accept: LocalizationHelper.GetText("Save", _currentLanguage),
                cancel: LocalizationHelper.GetText("Cancel", _currentLanguage),
                initialValue: "9100",
                keyboard: Keyboard.Numeric
            );

            // Only cancel (null) aborts here. Any text that is given is kept, and an unparsable
            // port falls back below.
            if (portStr == null)
                return;

            printer.Address = ip;
            // For example, "9101" gives port 9101, while "" or "abc" fails TryParse and gives
            // 9100.
            if (int.TryParse(portStr, out int port))
            {
                printer.Port = port;
            }
            else
            {
                printer.Port = 9100;
            }
        }

        // Set as default if first printer
        var existing = PrinterManager.GetAllPrinters();
        // The count is taken before AddPrinter, so only a printer added to an empty list becomes
        // the default.
        printer.IsDefault = existing.Count == 0;

        PrinterManager.AddPrinter(printer);
        LoadPrinters();
        
        await DisplayAlert(
            LocalizationHelper.GetText("Success", _currentLanguage),
            LocalizationHelper.GetTextFormatted("PrinterAdded", _currentLanguage, printer.Name),
            LocalizationHelper.GetText("Ok", _currentLanguage)
        );
    }

    /// <summary>
    /// Shows the overlay, scans, lets the user pick one discovered device, then hands off to
    /// AddDiscoveredDevice for naming and saving.
    /// </summary>
    private async void OnScanPrintersClicked(object? sender, EventArgs e)
    {
        try
        {
            ShowLoading(
                LocalizationHelper.GetText("ScanningDevices", _currentLanguage), 
                LocalizationHelper.GetText("ThisMayTakeSeconds", _currentLanguage));
            // Yields briefly so the overlay is drawn before the scan starts.
            await Task.Delay(100); // Yield to let UI update before the scan starts
            
            // The scanner is called through the Android platform namespace.
            var discoveredDevices = await Platforms.Android.Services.PrinterDeviceScanner.ScanAllDevices();
            
            // The overlay is hidden before any alert, so it never covers the dialogs that follow.
            HideLoading();
            
            if (discoveredDevices.Count == 0)
            {
                await DisplayAlert(
                    LocalizationHelper.GetText("NoDevicesFound", _currentLanguage),
                    LocalizationHelper.GetText("NoDevicesMessage", _currentLanguage),
                    LocalizationHelper.GetText("Ok", _currentLanguage));
                return;
            }

            // Show discovered devices
            var deviceNames = discoveredDevices.Select(d => d.DisplayName).ToArray();
            // The sheet title is formatted with the device count, and its buttons are the devices'
            // DisplayName strings.
            var selected = await DisplayActionSheet(
                LocalizationHelper.GetTextFormatted("SelectDevice", _currentLanguage, discoveredDevices.Count),
                LocalizationHelper.GetText("Cancel", _currentLanguage),
                null,
                deviceNames);

            if (selected != null && selected != LocalizationHelper.GetText("Cancel", _currentLanguage))
            {
                // The device is looked up by its display text. If two devices share a DisplayName,
                // the first one in the scan result is used.
                var device = discoveredDevices.FirstOrDefault(d => d.DisplayName == selected);
                if (device != null)
                {
                    // The scanner's Type string is passed on unchanged and becomes the saved
                    // printer type.
                    await AddDiscoveredDevice(device.Name, device.Address, device.Type);
                }
            }
        }
        catch (Exception ex)
        {
            // Hiding again covers failures thrown while the overlay was still showing.
            HideLoading();
            await DisplayAlert(
                LocalizationHelper.GetText("Error", _currentLanguage),
                LocalizationHelper.GetTextFormatted("ScanFailed", _currentLanguage, ex.Message),
                LocalizationHelper.GetText("Ok", _currentLanguage));
        }
    }

    /// <summary>
    /// The discovered name is offered as the initial value. The port is 9100 only when the type is
    /// exactly "Network" and 0 otherwise. The default flag is computed before the printer is added.
    /// </summary>
    private async Task AddDiscoveredDevice(string name, string address, string type)
    {
        // Ask for custom name
        var printerName = await DisplayPromptAsync(
            LocalizationHelper.GetText("AddPrinterTitle", _currentLanguage),
            LocalizationHelper.GetText("EnterNameForPrinter", _currentLanguage),
            accept: LocalizationHelper.GetText("Save", _currentLanguage),
            cancel: LocalizationHelper.GetText("Cancel", _currentLanguage),
            initialValue: name);

        // A cancelled or emptied name saves nothing and shows no message.
        if (!string.IsNullOrEmpty(printerName))
        {
            var printer = new PrinterConfiguration
            {
                Name = printerName,
                Type = type,
                Address = address,
                Port = type == "Network" ? 9100 : 0,
                IsDefault = PrinterManager.GetAllPrinters().Count == 0
            };

            PrinterManager.AddPrinter(printer);
            LoadPrinters();
            
            await DisplayAlert(
                LocalizationHelper.GetText("Success", _currentLanguage),
                LocalizationHelper.GetTextFormatted("PrinterAdded", _currentLanguage, printerName),
                LocalizationHelper.GetText("Ok", _currentLanguage));
        }
    }
    
    /// <summary>
    /// The printer id comes from the button's CommandParameter. If it is not a string, or no saved
    /// printer has that id, the handler does nothing.
    /// </summary>
    private async void OnTestPrinterClicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is string printerId)
            {
                var config = PrinterManager.GetPrinterById(printerId);
                if (config != null)
                {
                    // One printer instance is created and reused on every retry of the loop below.
                    var printer = PrinterFactory.CreatePrinter(config);
                    
                    if (printer == null)
                    {
                        await DisplayAlert(
                            LocalizationHelper.GetText("Error", _currentLanguage),
                            "Failed to create printer instance",
                            LocalizationHelper.GetText("Ok", _currentLanguage));
                        return;
                    }
                    
                    // Keep trying until succeeded or user gives up
                    bool keepTrying = true;
                    
                    // Each pass shows the overlay, tries one test print and reports the result.
                    // The loop ends on success (return) or when the user picks Give Up.
                    while (keepTrying)
                    {
                        ShowLoading(
                            LocalizationHelper.GetTextFormatted("TestingPrinter", _currentLanguage, config.Name), 
                            LocalizationHelper.GetText("SendingTestPage", _currentLanguage));
                        await Task.Delay(100); // Yield to UI thread — let spinner render before printer I/O
                        
                        // The test print is wrapped with the connection timeout, and a false
                        // result is treated as a failed print.
                        var success = await PrintRetryService.PrintWithTimeout(async () => 
                        {
                            return await printer.PrintTestPageAsync();
                        }, timeoutMs: PrintRetryService.CONNECTION_TIMEOUT_MS);
                        
                        // Hidden before either alert so the dialog is not covered by the spinner.
                        HideLoading();
                        
                        if (success)
                        {
                            await DisplayAlert(
                                LocalizationHelper.GetText("Success", _currentLanguage),
                                LocalizationHelper.GetTextFormatted("TestPageSent", _currentLanguage, config.Name),
                                LocalizationHelper.GetText("Ok", _currentLanguage));
                            return; // Exit loop - success!
                        }
                        else
                        {
                            // Print failed - build message in code
                            var failMessage = LocalizationHelper.GetTextFormatted("PrintFailedMessage", _currentLanguage, config.Name);
                            // The message is built as three paragraphs: the failure, what to
                            // check, and the retry question.
                            failMessage += "\n\n" + LocalizationHelper.GetText("CheckPrinter", _currentLanguage);
                            failMessage += "\n\n" + LocalizationHelper.GetText("RetryQuestion", _currentLanguage);
                            
                            // With two buttons, DisplayAlert returns true for the accept button,
                            // here Retry.
                            var retry = await DisplayAlert(
                                LocalizationHelper.GetText("PrinterOffline", _currentLanguage),
                                failMessage,
                                LocalizationHelper.GetText("Retry", _currentLanguage),
                                LocalizationHelper.GetText("GiveUp", _currentLanguage));
                            
                            // When retry is true, keepTrying stays true and the while loop starts
                            // another attempt.
                            if (!retry)
                            {
                                keepTrying = false; // User chose to stop
                            }
                            // Loop continues automatically to retry
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Clears an overlay that might still be showing if the failure happened during the
            // print.
            HideLoading();
            await DisplayAlert(
                LocalizationHelper.GetText("Error", _currentLanguage),
                ex.Message,
                LocalizationHelper.GetText("Ok", _currentLanguage));
        }
    }
    
    /// <summary>
    /// Asks for confirmation before deleting. The printer is looked up first so its name can appear
    /// in the message.
    /// </summary>
    private async void OnDeletePrinterClicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is string printerId)
            {
                var printer = PrinterManager.GetPrinterById(printerId);
                
                if (printer != null)
                {
                    var confirm = await DisplayAlert(
                        LocalizationHelper.GetText("ConfirmDelete", _currentLanguage),
                        LocalizationHelper.GetTextFormatted("DeletePrinter", _currentLanguage, printer.Name),
                        LocalizationHelper.GetText("Delete", _currentLanguage),
                        LocalizationHelper.GetText("Cancel", _currentLanguage)
                    );
                    
                    if (confirm)
                    {
                        // The list is reloaded right after the delete, before the success alert
                        // appears.
                        PrinterManager.DeletePrinter(printerId);
                        LoadPrinters();
                        
                        await DisplayAlert(
                            LocalizationHelper.GetText("Success", _currentLanguage),
                            LocalizationHelper.GetText("PrinterDeleted", _currentLanguage),
                            LocalizationHelper.GetText("Ok", _currentLanguage));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // No overlay is used in this handler, so the catch only reports the error.
            await DisplayAlert(
                LocalizationHelper.GetText("Error", _currentLanguage),
                LocalizationHelper.GetTextFormatted("DeleteFailed", _currentLanguage, ex.Message),
                LocalizationHelper.GetText("Ok", _currentLanguage));
        }
    }
    
    /// <summary>
    /// Tapping a row makes it the default, and reloading re-binds the list so the new default state
    /// is shown.
    /// </summary>
    private void OnPrinterSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Set as default printer
        if (e.CurrentSelection.FirstOrDefault() is PrinterConfiguration printer)
        {
            PrinterManager.SetDefaultPrinter(printer.Id);
            LoadPrinters();
        }
    }
    
    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // The page is expected to have been pushed modally, since it closes by popping the modal
        // stack.
        await Navigation.PopModalAsync();
    }
}
