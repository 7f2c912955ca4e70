/*
 * Hosts a web page in a MAUI WebView on Android and lets its JavaScript call native printing and
 * info operations. ConnectHandler sets up the view, registers WebMessageBridge as
 * window.PeltetorBridge and installs CustomWebViewClient, whose OnPageFinished injects
 * window.PeltetorBrowserAPI. A page call posts {id, method, params} JSON to the bridge.
 * OnWebMessageReceived parses it on a pool thread and runs the matching method.
 * SendResponseToWebView then dispatches a 'peltetor-response' event that settles the page's
 * pending promise with the same id. Navigations are reloaded with PeltetorHeaders, and MapSource
 * and ForceSetCustomClients put the shared client field back on the view.
 */
using Android.Content;
using Android.Graphics;
using Android.Net.Http;
using Android.Webkit;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SyveRen.Models;
using SyveRen.Platforms.Android.Services;
using SyveRen.Services;
using SyveRen.Utilities;
using Application = Android.App.Application;
using Exception = System.Exception;
using Object = Java.Lang.Object;

namespace SyveRen.Platforms.Android
{
    /// <summary>
    /// Subclass of the MAUI WebViewHandler. One instance owns one platform WebView, its bridge
    /// object and its client, and every page call reaches the native methods below through that
    /// instance.
    /// </summary>
    public class MauiWebViewHandler : WebViewHandler
    {
        /// <summary>
        /// Set only in ConnectHandler. The field keeps the managed bridge object referenced for as
        /// long as the handler lives, while the page reaches it under the name PeltetorBridge.
        /// </summary>
        private WebMessageBridge? _messageBridge;
        /// <summary>
        /// Set only in ConnectHandler, and only when the view has Settings. While it is null,
        /// MapSource and ForceSetCustomClients leave the view's current client in place.
        /// </summary>
        private CustomWebViewClient? _customWebViewClient;

        // Sent with the pages the view loads: Android sends no header written into a request in ShouldInterceptRequest
        private static readonly Dictionary<string, string> PeltetorHeaders = new()
        {
            ["X-PeltetorBrowser"] = "true",
            ["X-PeltetorBrowser-Version"] = "1.0.0",
            ["X-PeltetorBrowser-ClientType"] = "Android"
        };

        /// <summary>
        /// Calls the base first so MAUI's own setup runs, then changes that setup. If Settings is
        /// null nothing below runs, and the view gets neither bridge nor custom client.
        /// </summary>
        protected override void ConnectHandler(global::Android.Webkit.WebView platformView)
        {
            base.ConnectHandler(platformView);

            if (platformView?.Settings != null)
            {
                // Both the injected API script and the bridge calls need JavaScript turned on.
                platformView.Settings.JavaScriptEnabled = true;
                // Lets pages use localStorage and sessionStorage.
                platformView.Settings.DomStorageEnabled = true;
                platformView.Settings.UseWideViewPort = true;
                platformView.Settings.LoadWithOverviewMode = true;
                // Loads each resource from the network rather than from the HTTP cache.
                platformView.Settings.CacheMode = CacheModes.NoCache;
                // Pinch zoom stays available, while DisplayZoomControls below hides the on-screen
                // buttons.
                platformView.Settings.SetSupportZoom(true);
                platformView.Settings.BuiltInZoomControls = true;
                platformView.Settings.DisplayZoomControls = false;

                // A null agent becomes empty so Contains and the interpolation below still work.
                // In that case the new agent starts with a space.
                string currentUserAgent = platformView.Settings.UserAgentString ?? string.Empty;
                string peltetorIdentifier = "Peltetor4Browser";

                // Settings live on the platform view, so if ConnectHandler runs again on the same
                // view this check stops the suffix being appended twice. Example: agent A becomes
                // "A Peltetor4Browser/{VersionString} (Android)".
                if (!currentUserAgent.Contains(peltetorIdentifier))
                {
                    // VersionString is the app's display version from AppInfo, not the assembly
                    // version that the GetVersion package reports.
                    string version = AppInfo.Current.VersionString;
                    string platform = "Android";

                    platformView.Settings.UserAgentString =
                        $"{currentUserAgent} {peltetorIdentifier}/{version} ({platform})";

                    Logger.Info($"User-Agent set to: {platformView.Settings.UserAgentString}");
                }
                // The page sees this object as window.PeltetorBridge, and only its postMessage
                // export is callable. The injected script rejects calls with 'Bridge not
                // available' when the name is absent.
                _messageBridge = new WebMessageBridge(this);
                platformView.AddJavascriptInterface(_messageBridge, "PeltetorBridge");

                // The client gets the handler so it can pass it on to MauiWebViewClient's
                // constructor.
                _customWebViewClient = new CustomWebViewClient(this);
                platformView.SetWebViewClient(_customWebViewClient);
            }
        }

        /// <summary>
        /// Removes the JavaScript name before the base tears the view down. When platformView is
        /// null, the base DisconnectHandler is not called at all.
        /// </summary>
        protected override void DisconnectHandler(global::Android.Webkit.WebView platformView)
        {
            if (platformView != null)
            {
                platformView.RemoveJavascriptInterface("PeltetorBridge");
                base.DisconnectHandler(platformView);
            }
        }

        // Loads the URL as the default WebViewHandler's MapSource does, with the Peltetor headers
        public static new void MapSource(IWebViewHandler handler, IWebView webView)
        {
            // Static and declared with new, this hides WebViewHandler.MapSource rather than
            // overriding it, so it runs only where a mapper entry or a call names it through this
            // class. A UrlWebViewSource with a non-null Url is loaded with PeltetorHeaders. Any
            // other source, such as an HTML string, goes to the base mapping without those
            // headers.
            if (webView.Source is UrlWebViewSource { Url: { } url })
                handler.PlatformView?.LoadUrl(url, PeltetorHeaders);
            else
                WebViewHandler.MapSource(handler, webView);

            // Garante que nosso WebViewClient customizado é mantido
            if (handler is MauiWebViewHandler customHandler)
            {
                // After the load, the handler's own client is set on the view again, so the view
                // ends each source change with this client whatever client it had before.
                var platformView = handler.PlatformView;
                if (platformView != null && customHandler._customWebViewClient != null)
                {
                    platformView.SetWebViewClient(customHandler._customWebViewClient);
                }
            }
        }

        /// <summary>
        /// Public way to put the handler's own client back on the view. It does nothing before
        /// ConnectHandler has created the client or once the view is gone.
        /// </summary>
        public void ForceSetCustomClients()
        {
            if (PlatformView != null && _customWebViewClient != null)
            {
                PlatformView.SetWebViewClient(_customWebViewClient);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task started by the bridge, so several messages can be in flight
        /// at once. It expects JSON like {"id":3,"method":"GetPrinters","params":[]}, and the reply
        /// carries the same id so the page can match it.
        /// </summary>
        private async Task OnWebMessageReceived(string messageJson)
        {
            // -1 marks an id not yet read. If parsing fails before the id is known, no reply is
            // sent and the page's promise ends through its own 30-second timeout.
            int id = -1;

            try
            {
                Logger.Info($"Message received: {messageJson}");

                using var jsonDoc = JsonDocument.Parse(messageJson);
                var root = jsonDoc.RootElement;

                // GetProperty throws when "id" is missing and GetInt32 throws when it is not an
                // integer. Both cases land in the catch with id still -1.
                id = root.GetProperty("id").GetInt32();
                // A JSON null method becomes "", which the switch below answers as an unknown
                // method.
                var method = root.GetProperty("method").GetString() ?? "";

                Logger.Info($"Processing method: {method}, ID: {id}");

                object result;

                // Handle ProcessPackage specially
                if (method == "ProcessPackage")
                {
                    // Only the presence of "params" is checked here; GetParamsArray does the
                    // reading. The injected processPackage sends the package already stringified,
                    // e.g. params ["{\"PackType\":6}"], whose first element deserializes to a Ping
                    // package.
                    if (root.TryGetProperty("params", out var paramsData))
                    {
                        var packageParams = GetParamsArray(root);
                        if (packageParams.Length > 0)
                        {
                            var packageJson = packageParams[0];

                            // Default options make property names case-sensitive (PackType,
                            // PrinterName, Content) and read PackType as a number. The JSON
                            // literal null gives null and so the error object. Malformed JSON
                            // throws JsonException, which the outer catch handles.
                            var package = JsonSerializer.Deserialize<cPeltetorBrowserContent>(packageJson, new JsonSerializerOptions());
                            result = package != null
                                ? await ProcessPackage(package)
                                : new { error = "Invalid package deserialization" };
                        }
                        else
                        {
                            result = new { error = "Invalid package array format" };
                        }
                    }
                    else
                    {
                        result = new { error = "No package data provided" };
                    }
                }
                else
                {
                    // Each arm is awaited only when it is selected. Every arm yields a plain
                    // object that SendResponseToWebView serializes later.
                    var parameters = GetParamsArray(root);

                    // Handle other methods normally
                    result = method switch
                    {
                        "GetPrinters" => GetPrinters(),
                        "PrintText" => await PrintText(parameters),
                        "TestPrinter" => await TestPrinter(parameters),
                        "ProcessPackages" => await ProcessPackages(parameters),
                        _ => new { error = "Unknown method: " + method }
                    };
                }

                // Failures inside the called methods come back as result objects with an error
                // field, so the page's promise resolves with them. Only exceptions caught here
                // reach the page as a rejection.
                await SendResponseToWebView(id, result);
            }
            catch (Exception ex)
            {
                Logger.Error("Message processing error: " + ex.Message);

                // Without a parsed id there is no pending request to reply to.
                if (id >= 0)
                {
                    await SendResponseToWebView(id, null, ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns "params" into strings. A JSON array gives its items; a string holding a JSON array
        /// gives that array's items; any other non-empty string gives itself as the only item.
        /// Examples: ["a","b"] → [a,b]; "[\"a\",\"b\"]" → [a,b]; "hello" fails to parse → [hello];
        /// "42" parses but is not an array → [42]. A missing, null, object or numeric params gives
        /// an empty array.
        /// </summary>
        private string[] GetParamsArray(JsonElement root)
        {
            if (root.TryGetProperty("params", out var paramsData))
            {
                if (paramsData.ValueKind == JsonValueKind.Array)
                {
                    // GetString throws for non-string items such as numbers or nested objects, and
                    // the exception ends in OnWebMessageReceived's catch. JSON null items become
                    // "".
                    return paramsData.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
                }

                if (paramsData.ValueKind == JsonValueKind.String)
                {
                    var paramsString = paramsData.GetString() ?? "";
                    if (!string.IsNullOrEmpty(paramsString))
                    {
                        try
                        {
                            using var paramsDoc = JsonDocument.Parse(paramsString);
                            if (paramsDoc.RootElement.ValueKind == JsonValueKind.Array)
                            {
                                return paramsDoc.RootElement.EnumerateArray()
                                    .Select(e => e.GetString() ?? "").ToArray();
                            }
                            // Valid JSON that is not an array, such as a number, is kept as the
                            // raw string.
                            return new[] { paramsString };
                        }
                        catch
                        {
                            return new[] { paramsString };
                        }
                    }
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Serializes {id, result, error} in camelCase and runs a script in the page that
        /// dispatches it as a 'peltetor-response' event. A null error means success to the injected
        /// listener.
        /// </summary>
        private async Task SendResponseToWebView(int id, object? result, string? error = null)
        {
            try
            {
                var responseJson = JsonSerializer.Serialize(new { id, result, error }, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                })
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r");

                // The listener from the injected script looks up window.pendingRequests[id]. A
                // reply whose id has already timed out, or was never registered, is ignored there.
                var script = $@"
                    (function() {{
                        try {{
                            const response = JSON.parse('{responseJson}');
                            window.dispatchEvent(new CustomEvent('peltetor-response', {{ detail: response }}));
                        }} catch(e) {{
                            console.error('Error parsing response:', e);
                        }}
                    }})();
                ";

                // EvaluateJavascript has to run on the UI thread, but this method is reached from
                // the thread pool. If the view has already been disconnected, the reply is
                // dropped.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (PlatformView != null)
                    {
                        PlatformView.EvaluateJavascript(script, null);
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the page's promise settles only through its
                // 30-second timeout.
                Logger.Error("Send response error: " + ex.Message);
            }
        }

        // Métodos auxiliares
        private object GetPrinters()
        {
            Logger.Info($"GetPrinters called from WebView");
            try
            {
                // Returns the printer names as a list of strings. A failure is logged and returns
                // an empty list, so the page cannot tell an error from having no printers.
                var printers = PrinterManager.GetAllPrinters();
                return printers.Select(p => p.Name).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPrinters error: {ex.Message}");
                return new List<string>();
            }
        }

        private async Task<object> PrintText(string[] parameters)
        {
            // parameters are [text, printerName], each "" when absent. An empty printer name sends
            // to the default printer, and printerUsed then reports "". Unlike the package print
            // paths, a failure here returns at once with no retry dialog.
            var text = parameters.Length > 0 ? parameters[0] : "";
            var printerName = parameters.Length > 1 ? parameters[1] : "";

            Logger.Info($"PrintText called - Printer: '{printerName}', TextLength: {text?.Length ?? 0}");

            try
            {
                if (string.IsNullOrEmpty(text))
                    return new { success = false, error = "No text provided" };

                // The print call is passed as a delegate to PrintRetryService.PrintWithTimeout,
                // with CONNECTION_TIMEOUT_MS as the limit, and its result becomes success.
                var success = await PrintRetryService.PrintWithTimeout(async () =>
                {
                    // Chama o método async correto
                    if (!string.IsNullOrEmpty(printerName))
                        return await PrinterService.PrintByName(printerName, text);
                    else
                        return await PrinterService.PrintToDefault(text);
                }, timeoutMs: PrintRetryService.CONNECTION_TIMEOUT_MS);

                return new
                {
                    success = success,
                    printerUsed = printerName,
                    message = success ? "Text printed successfully" : "Failed to print"
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"PrintText error: {ex.Message}");
                return new { success = false, error = ex.Message };
            }
        }

        private async Task<object> TestPrinter(string[] parameters)
        {
            // Takes [printerName], where empty means the default printer. The printer object does
            // the test print, while the separate configuration lookup supplies Name and Type for
            // the reply. Both must be found, or "Printer not found" is returned before anything
            // prints.
            var printerName = parameters.Length > 0 ? parameters[0] : "";

            Logger.Info($"TestPrinter called - Printer: '{printerName}'");

            try
            {
                // Cria o printer (sincrono - NÃO precisa de await)
                var printer = string.IsNullOrEmpty(printerName)
                    ? SyveRen.Services.Printing.PrinterFactory.CreateDefaultPrinter()
                    : SyveRen.Services.Printing.PrinterFactory.CreatePrinterByName(printerName);

                var config = string.IsNullOrEmpty(printerName)
                    ? PrinterManager.GetDefaultPrinter()
                    : PrinterManager.GetPrinterByName(printerName);

                if (printer == null || config == null)
                    return new { success = false, error = "Printer not found" };

                var success = await printer.PrintTestPageAsync();

                return new
                {
                    success = success,
                    printer = config.Name,
                    type = config.Type,
                    platform = "Android",
                    message = success ? "Test page printed successfully" : "Failed to print test page"
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"TestPrinter error: {ex.Message}");
                return new { success = false, error = ex.Message };
            }
        }

        private async Task<object> ProcessPackages(string[] parameters)
        {
            try
            {
                // parameters[0] must hold a JSON array of packages, as the injected
                // processPackages sends it. Packages run one at a time in order, so a print
                // waiting on the retry dialog holds up the rest of the batch.
                var packagesData = parameters.Length > 0 ? parameters[0] : "";
                if (string.IsNullOrEmpty(packagesData))
                {
                    return new { success = false, error = "No packages data provided" };
                }

                // Parse the array of packages
                var packages = JsonSerializer.Deserialize<List<cPeltetorBrowserContent>>(packagesData);
                // JSON null gives null and [] gives an empty list, and both are answered here.
                // Malformed JSON throws into the outer catch.
                if (packages == null || packages.Count == 0)
                {
                    return new { success = false, error = "No valid packages found" };
                }

                // Holds one entry per package, in input order.
                var results = new List<object>();
                int successful = 0;
                int errors = 0;

                foreach (var package in packages)
                {
                    try
                    {
                        var result = await ProcessPackage(package);
                        results.Add(result);

                        // Check if success
                        var successProp = result.GetType().GetProperty("success");
                        // ProcessPackage returns anonymous objects, so the success flag is read by
                        // reflection. An object without a boolean success property counts as an
                        // error. Example: [Ping, SendToPrinter cancelled] gives successful 1 and
                        // errors 1.
                        if (successProp != null && successProp.GetValue(result) is bool successVal && successVal)
                            successful++;
                        else
                            errors++;
                    }
                    catch (Exception ex)
                    {
                        // Same shape as ProcessPackage's own failure object, so each failed
                        // package reports packType and error the same way.
                        results.Add(new
                        {
                            success = false,
                            packType = package.PackType.ToString(),
                            error = ex.Message,
                            timestamp = DateTime.Now
                        });
                        errors++;
                    }
                }

                // The outer success is true whenever the batch was parsed, even if every package
                // failed. Callers read successfulPackages and failedPackages instead. Example
                // message: "Processed 2 packages: 1 successful, 1 errors".
                return new
                {
                    success = true,
                    totalPackages = packages.Count,
                    successfulPackages = successful,
                    failedPackages = errors,
                    results = results,
                    message = $"Processed {packages.Count} packages: {successful} successful, {errors} errors",
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    platform = "Android"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Dispatches on PackType to one Process…Package method. SendToPort, ExecuteFile,
        /// SendToPortExtended, Custom and numbers outside the enum reach the default arm with an
        /// "Unknown PackType" error. A package whose JSON has no PackType deserializes to 0, which
        /// is Unknown.
        /// </summary>
        private async Task<object> ProcessPackage(cPeltetorBrowserContent package)
        {
            try
            {
                Logger.Info($"ProcessPackage - Type: {package.PackType}");

                return package.PackType switch
                {
                    eRemotePackType.Unknown => ProcessUnknownPackage(package),
                    eRemotePackType.SendToPrinter => await ProcessSendToPrinterPackage(package),
                    eRemotePackType.PrintReport => await ProcessPrintReportPackage(package),
                    eRemotePackType.GetInstalledPrinters => ProcessGetInstalledPrintersPackage(package),
                    eRemotePackType.SendToPrinterRAW => await ProcessSendToPrinterRAWPackage(package),
                    eRemotePackType.GetVersion => ProcessGetVersionPackage(package),
                    eRemotePackType.PrintPDFEncoded => await ProcessPrintPDFEncodedPackage(package),
                    eRemotePackType.PrintPDFURL => await ProcessPrintPDFURLPackage(package),
                    eRemotePackType.Ping => ProcessPingPackage(package),
                    _ => new { success = false, error = $"Unknown PackType: {package.PackType}" }
                };
            }
            catch (Exception ex)
            {
                // Keeps the reply's shape even when a handler throws, so ProcessPackages can still
                // read success.
                return new
                {
                    success = false,
                    packType = package.PackType.ToString(),
                    error = ex.Message,
                    timestamp = DateTime.Now
                };
            }
        }

        private object ProcessUnknownPackage(cPeltetorBrowserContent package)
        {
            // Echoes the content back with success false, so the page can see what arrived.
            return new
            {
                success = false,
                packType = "Unknown",
                message = "Unknown package type received",
                content = package.Content,
                timestamp = DateTime.Now
            };
        }

        private async Task<object> ProcessSendToPrinterPackage(cPeltetorBrowserContent package)
        {
            // Loops until a print succeeds or the user declines. Each attempt shows a toast,
            // waits, prints, and on failure asks through AskUserToRetry; there is no attempt
            // limit. Example: fail, Retry, then success returns attempts 2. The page's promise
            // times out after 30 seconds while this loop may still be waiting on the dialog, and
            // the later reply is then ignored.
            try
            {
                // Empty content ends at once, without toast or dialog.
                if (string.IsNullOrEmpty(package.Content))
                    return new { success = false, error = "No content to print", packType = "SendToPrinter" };

                // "Default" is only the label for the toast, the dialog and the reply. The call
                // below still picks PrintToDefault because PrinterName is empty.
                var printerName = string.IsNullOrEmpty(package.PrinterName) ? "Default" : package.PrinterName;
                int attemptCount = 0;
                bool keepTrying = true;

                while (keepTrying)
                {
                    attemptCount++;
                    Logger.Info($"[Print] Attempt {attemptCount}");

                    // Show toast
                    ShowToast($"🖨️ Printing to {printerName}...");

                    // Small delay for toast to appear
                    await Task.Delay(100);

                    bool success;
                    if (!string.IsNullOrEmpty(package.PrinterName))
                        success = await PrinterService.PrintByName(package.PrinterName, package.Content);
                    else
                        success = await PrinterService.PrintToDefault(package.Content);

                    if (success)
                    {
                        Logger.Info($"[Print] ✓ Success");
                        return new
                        {
                            success = true,
                            packType = "SendToPrinter",
                            printerUsed = printerName,
                            attempts = attemptCount,
                            message = "Printed successfully"
                        };
                    }

                    Logger.Info($"[Print] ✗ Failed");

                    // Ask user if they want to retry
                    bool wantsRetry = await AskUserToRetry(printerName);

                    // A dialog that cannot be shown also returns false, so it ends the loop as a
                    // cancel.
                    if (!wantsRetry)
                    {
                        Logger.Info($"[Print] User cancelled");
                        return new
                        {
                            success = false,
                            packType = "SendToPrinter",
                            printerUsed = printerName,
                            attempts = attemptCount,
                            message = "Print cancelled by user"
                        };
                    }

                    Logger.Info($"[Print] User chose to retry");
                    await Task.Delay(500); // Brief pause before retry
                }

                return new
                {
                    success = false,
                    packType = "SendToPrinter",
                    attempts = attemptCount,
                    message = "Print failed"
                };
            }
            catch (Exception ex)
            {
                // An exception from the print service ends the loop at once, with no dialog, and
                // the reply carries only its message.
                Logger.Error($"[Print] Exception: {ex.Message}");
                return new
                {
                    success = false,
                    packType = "SendToPrinter",
                    error = ex.Message
                };
            }
        }

        private async Task<object> ProcessSendToPrinterRAWPackage(cPeltetorBrowserContent package)
        {
            // Same retry loop as the SendToPrinter path, sending Content as a string through the
            // same PrinterService calls. Its replies leave out printerUsed.
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                    return new { success = false, error = "No RAW content", packType = "SendToPrinterRAW" };

                var printerName = string.IsNullOrEmpty(package.PrinterName) ? "Default" : package.PrinterName;
                int attemptCount = 0;
                bool keepTrying = true;

                while (keepTrying)
                {
                    attemptCount++;
                    Logger.Info($"[PrintRAW] Attempt {attemptCount}");

                    // Show toast
                    ShowToast($"🖨️ Printing to {printerName}...");

                    // Small delay for toast to appear
                    await Task.Delay(100);

                    bool success;
                    if (!string.IsNullOrEmpty(package.PrinterName))
                        success = await PrinterService.PrintByName(package.PrinterName, package.Content);
                    else
                        success = await PrinterService.PrintToDefault(package.Content);

                    if (success)
                    {
                        Logger.Info($"[PrintRAW] ✓ Success");
                        return new
                        {
                            success = true,
                            packType = "SendToPrinterRAW",
                            attempts = attemptCount,
                            message = "Printed successfully"
                        };
                    }

                    Logger.Info($"[PrintRAW] ✗ Failed");

                    // Ask user if they want to retry
                    bool wantsRetry = await AskUserToRetry(printerName);

                    if (!wantsRetry)
                    {
                        Logger.Info($"[PrintRAW] User cancelled");
                        return new
                        {
                            success = false,
                            packType = "SendToPrinterRAW",
                            attempts = attemptCount,
                            message = "Print cancelled by user"
                        };
                    }

                    Logger.Info($"[PrintRAW] User chose to retry");
                    await Task.Delay(500); // Brief pause before retry
                }

                return new
                {
                    success = false,
                    packType = "SendToPrinterRAW",
                    attempts = attemptCount,
                    message = "Print failed"
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[PrintRAW] Exception: {ex.Message}");
                return new
                {
                    success = false,
                    packType = "SendToPrinterRAW",
                    error = ex.Message
                };
            }
        }

        // Toast method to show notifications
        private void ShowToast(string message)
        {
            // Posts the toast through RunOnUiThread and returns at once. With no current activity,
            // nothing is shown. Errors on either thread are logged and never reach the print
            // loops.
            try
            {
                var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                if (activity != null)
                {
                    activity.RunOnUiThread(() =>
                    {
                        try
                        {
                            var toast = global::Android.Widget.Toast.MakeText(activity, message, global::Android.Widget.ToastLength.Short);
                            if (toast != null)
                            {
                                toast.Show();
                                Logger.Info($"Toast shown: {message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Toast inner error: {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Toast error: {ex.Message}");
            }
        }

        private async Task<object> ProcessPrintReportPackage(cPeltetorBrowserContent package)
        {
            // Same retry loop again, under the PrintReport tag and with printerUsed in its
            // replies. Content goes to the printer through the same text calls.
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                    return new { success = false, error = "No content to print", packType = "PrintReport" };

                var printerName = string.IsNullOrEmpty(package.PrinterName) ? "Default" : package.PrinterName;
                int attemptCount = 0;
                bool keepTrying = true;

                while (keepTrying)
                {
                    attemptCount++;
                    Logger.Info($"[PrintReport] Attempt {attemptCount}");

                    // Show toast
                    ShowToast($"🖨️ Printing to {printerName}...");

                    // Small delay for toast to appear
                    await Task.Delay(100);

                    bool success;
                    if (!string.IsNullOrEmpty(package.PrinterName))
                        success = await PrinterService.PrintByName(package.PrinterName, package.Content);
                    else
                        success = await PrinterService.PrintToDefault(package.Content);

                    if (success)
                    {
                        Logger.Info($"[PrintReport] ✓ Success");
                        return new
                        {
                            success = true,
                            packType = "PrintReport",
                            printerUsed = printerName,
                            attempts = attemptCount,
                            message = "Printed successfully"
                        };
                    }

                    Logger.Info($"[PrintReport] ✗ Failed");

                    // Ask user if they want to retry
                    bool wantsRetry = await AskUserToRetry(printerName);

                    if (!wantsRetry)
                    {
                        Logger.Info($"[PrintReport] User cancelled");
                        return new
                        {
                            success = false,
                            packType = "PrintReport",
                            printerUsed = printerName,
                            attempts = attemptCount,
                            message = "Print cancelled by user"
                        };
                    }

                    Logger.Info($"[PrintReport] User chose to retry");
                    await Task.Delay(500); // Brief pause before retry
                }

                return new
                {
                    success = false,
                    packType = "PrintReport",
                    attempts = attemptCount,
                    message = "Print failed"
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[PrintReport] Exception: {ex.Message}");
                return new
                {
                    success = false,
                    packType = "PrintReport",
                    error = ex.Message
                };
            }
        }

        private object ProcessGetInstalledPrintersPackage(cPeltetorBrowserContent package)
        {
            try
            {
                // Same lookup as GetPrinters, plus a count and packType. On error, success is
                // false and printers is an empty list.
                var printers = PrinterManager.GetAllPrinters();
                var printerNames = printers.Select(p => p.Name).ToList();

                return new
                {
                    success = true,
                    packType = "GetInstalledPrinters",
                    printers = printerNames,
                    count = printerNames.Count,
                    timestamp = DateTime.Now,
                    message = "Installed printers retrieved successfully"
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    packType = "GetInstalledPrinters",
                    error = ex.Message,
                    printers = new List<string>(),
                    timestamp = DateTime.Now
                };
            }
        }

        private async Task<bool> AskUserToRetry(string printerName)
        {
            // Builds the localized dialog text from the "AppLanguage" preference, defaulting to
            // "pt", and shows it on the main thread over the first window's page. DisplayAlert
            // returns true for the first button, Retry, and false for GiveUp. With no window or
            // page, or on any exception, the answer is false, which callers treat as a cancel.
            try
            {
                var language = Microsoft.Maui.Storage.Preferences.Get("AppLanguage", "pt");
                string title = Utilities.LocalizationHelper.GetText("PrinterOffline", language);
                // The formatted failure text, the check hint and the question are joined with
                // blank lines between them.
                string message = Utilities.LocalizationHelper.GetTextFormatted("PrintFailedMessage", language, printerName);
                message += "\n\n" + Utilities.LocalizationHelper.GetText("CheckPrinter", language);
                message += "\n\n" + Utilities.LocalizationHelper.GetText("RetryQuestion", language);
                string retryButton = Utilities.LocalizationHelper.GetText("Retry", language);
                string cancelButton = Utilities.LocalizationHelper.GetText("GiveUp", language);

                // DisplayAlert has to be called on the main thread, and the print loops reach here
                // from the thread pool.
                return await MainThread.InvokeOnMainThreadAsync<bool>(async () =>
                {
                    var app = Microsoft.Maui.Controls.Application.Current;
                    if (app?.Windows != null && app.Windows.Count > 0)
                    {
                        var mainPage = app.Windows[0]?.Page;
                        if (mainPage != null)
                        {
                            return await mainPage.DisplayAlert(title, message, retryButton, cancelButton);
                        }
                    }

                    Logger.Info("[Print] Cannot show retry dialog - no MainPage");
                    return false;
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"[Print] Error showing retry dialog: {ex.Message}");
                return false;
            }
        }
        private object ProcessGetVersionPackage(cPeltetorBrowserContent package)
        {
            try
            {
                // Reports the version of the assembly this handler is in, as its four-part Version
                // string. "1.0.0" is used only when that version is null.
                var version = Assembly.GetExecutingAssembly().GetName().Version;

                return new
                {
                    success = true,
                    packType = "GetVersion",
                    version = version?.ToString() ?? "1.0.0",
                    appName = "SyveRen",
                    platform = "MAUI-Android",
                    timestamp = DateTime.Now,
                    message = "Version information retrieved successfully"
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    packType = "GetVersion",
                    error = ex.Message
                };
            }
        }

        private object ProcessPingPackage(cPeltetorBrowserContent package)
        {
            // Answers without touching any printer, so the page can check that the bridge
            // responds.
            return new
            {
                success = true,
                packType = "Ping",
                response = "Pong",
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                platform = "Android"
            };
        }

        private async Task<object> ProcessPrintPDFEncodedPackage(cPeltetorBrowserContent package)
        {
            // Content must be Base64 PDF data; invalid Base64 throws FormatException, which is
            // returned as the error. An empty PrinterName prints to the default printer, and
            // printerUsed then reports "". This path shows no retry dialog.
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                    return new { success = false, error = "No PDF content provided", packType = "PrintPDFEncoded" };

                byte[] pdfBytes = Convert.FromBase64String(package.Content);
                var success = await PrintPDFOnAndroid(pdfBytes, package.PrinterName);

                return new
                {
                    success = success,
                    packType = "PrintPDFEncoded",
                    printerUsed = package.PrinterName,
                    pdfSize = pdfBytes.Length,
                    timestamp = DateTime.Now,
                    message = success ? "PDF printed successfully from encoded data" : "Failed to print PDF from encoded data"
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    packType = "PrintPDFEncoded",
                    error = ex.Message
                };
            }
        }

        private async Task<object> ProcessPrintPDFURLPackage(cPeltetorBrowserContent package)
        {
            // Content is a local file path or a bare file name, resolved by GetPDFFilePath and
            // read from disk only, never fetched over the network.
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                    return new { success = false, error = "No PDF path provided", packType = "PrintPDFURL" };

                var filePath = GetPDFFilePath(package.Content);
                // The check runs on the resolved path, and the error message reports that path.
                if (!System.IO.File.Exists(filePath))
                    return new { success = false, packType = "PrintPDFURL", error = "File not found: " + filePath };

                byte[] pdfBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                var success = await PrintPDFOnAndroid(pdfBytes, package.PrinterName);

                return new
                {
                    success = success,
                    packType = "PrintPDFURL",
                    printerUsed = package.PrinterName,
                    filePath = filePath,
                    pdfSize = pdfBytes.Length,
                    timestamp = DateTime.Now,
                    message = success ? "PDF printed successfully from file" : "Failed to print PDF from file"
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    packType = "PrintPDFURL",
                    error = ex.Message
                };
            }
        }

        private static string GetPDFFilePath(string urlOrPath)
        {
            // Resolves in order. A fully qualified path that exists is used as it is. A name
            // without a directory separator is looked up in AppDataDirectory, then in
            // CacheDirectory. Example: "report.pdf" becomes AppDataDirectory/report.pdf if it is
            // there, else CacheDirectory/report.pdf if it is there. Anything else, and any
            // exception, returns the input unchanged for the caller's File.Exists check.
            try
            {
                if (System.IO.Path.IsPathFullyQualified(urlOrPath) && System.IO.File.Exists(urlOrPath))
                    return urlOrPath;

                if (!urlOrPath.Contains(System.IO.Path.DirectorySeparatorChar))
                {
                    var downloadPath = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, urlOrPath);
                    if (System.IO.File.Exists(downloadPath))
                        return downloadPath;

                    var cachePath = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, urlOrPath);
                    if (System.IO.File.Exists(cachePath))
                        return cachePath;
                }

                return urlOrPath;
            }
            catch (Exception)
            {
                return urlOrPath;
            }
        }

        private async Task<bool> PrintPDFOnAndroid(byte[] pdfBytes, string printerName)
        {
            // Writes the PDF to a temp file and renders its pages to bitmaps. Each page becomes
            // 1-bit data, wrapped as an ESC/POS raster command and sent to the printer, one page
            // at a time in order. A failed page does not stop later pages. Example: with three
            // pages where page 2 fails, pages 1 and 3 are still sent and the result is false.
            try
            {
                // The Guid keeps concurrent calls, which the bridge allows, from writing the same
                // file.
                var tempFileName = $"temp_print_{Guid.NewGuid()}.pdf";
                var tempFilePath = System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, tempFileName);

                await System.IO.File.WriteAllBytesAsync(tempFilePath, pdfBytes);

                try
                {
                    var printer = string.IsNullOrEmpty(printerName)
                        ? SyveRen.Services.Printing.PrinterFactory.CreateDefaultPrinter()
                        : SyveRen.Services.Printing.PrinterFactory.CreatePrinterByName(printerName);

                    // The temp file already exists at this point, and the finally below still
                    // deletes it on this early return.
                    if (printer == null)
                    {
                        Logger.Info("PrintPDFOnAndroid - No printer found");
                        return false;
                    }

                    // ✅ PASSO 1: Render PDF para bitmaps (usa o helper)
                    var pages = PdfToBitmap.RenderPdf(tempFilePath);

                    // ✅ PASSO 2: Em cada bitmap, converte pra mono + ESC/POS + envia
                    bool allPagesSuccess = true;
                    foreach (var bitmap in pages)
                    {
                        try
                        {
                            // Converte pra mono 1-bit (usa helper)
                            var monoData = PdfToBitmap.BitmapToMono(bitmap);

                            // Monta o comando ESC/POS (usa helper)
                            var escPosCommand = EscPosHelper.BuildRasterImage(monoData);

                            // Envia pra impressora ASYNC
                            var success = await printer.SendBytesAsync(escPosCommand);
                            if (!success)
                                allPagesSuccess = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("PrintPDFOnAndroid page error: " + ex.Message);
                            allPagesSuccess = false;
                        }
                        finally
                        {
                            // Each bitmap is disposed after its page, whether or not the send
                            // worked.
                            bitmap?.Dispose();
                        }
                    }

                    // A PDF that renders to zero pages counts as a failure.
                    return allPagesSuccess && pages.Count > 0;
                }
                finally
                {
                    // Runs on every exit from the inner try. A failed delete is only logged, so it
                    // cannot change the print result.
                    try
                    {
                        if (System.IO.File.Exists(tempFilePath))
                            System.IO.File.Delete(tempFilePath);
                    }
                    catch (Exception delEx)
                    {
                        Logger.Error("Failed to delete temp PDF: " + delEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while writing the temp file or rendering the PDF end here with false.
                Logger.Error("PrintPDFOnAndroid error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Package shape read from the page's JSON with default System.Text.Json options, so names
        /// must match exactly and PackType is given as its number. The string properties start as
        /// "", so an omitted key reads as empty, but an explicit JSON null still sets null.
        /// </summary>
        public class cPeltetorBrowserContent
        {
            public eRemotePackType PackType { get; set; }
            public string PrinterName { get; set; } = "";
            public string IP { get; set; } = "";
            public string Port { get; set; } = "";
            public string Content { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
            public string ReturnControlID { get; set; } = "";
            public string ReturnPostbackControlID { get; set; } = "";
        }

        /// <summary>
        /// The page sends these numbers, so the explicit values fix the meaning of each number
        /// whatever the member order. Example: {"PackType":6} is Ping and 9 is GetVersion.
        /// </summary>
        public enum eRemotePackType
        {
            Unknown = 0,
            SendToPort = 1,
            SendToPrinter = 2,
            PrintReport = 3,
            ExecuteFile = 4,
            GetInstalledPrinters = 5,
            Ping = 6,
            SendToPrinterRAW = 7,
            SendToPortExtended = 8,
            GetVersion = 9,
            PrintPDFEncoded = 10,
            PrintPDFURL = 11,
            Custom = 99
        }

        // ✅ CUSTOM WEBVIEW CLIENT
        private class CustomWebViewClient : Microsoft.Maui.Platform.MauiWebViewClient
        {
            /// <summary>
            /// One client per handler. It reloads navigations with PeltetorHeaders, raises
            /// WebViewNavigationEvents for loading and errors, cancels SSL errors and injects the
            /// page API after each load, calling MauiWebViewClient for MAUI's own handling.
            /// </summary>
            private readonly MauiWebViewHandler _handler;
            /// <summary>
            /// Reset at every page start, so each navigation raises at most one navigation error
            /// however many main-frame errors arrive.
            /// </summary>
            private bool _hasShownError = false;
            /// <summary>
            /// Never reset, so only the first page start in this client's life raises
            /// OnLoadingHidden here. OnPageFinished raises it on every finish.
            /// </summary>
            private bool _hasHiddenLoading = false;

            /// <summary>
            /// The base MauiWebViewClient needs the handler too.
            /// </summary>
            public CustomWebViewClient(MauiWebViewHandler handler) : base(handler)
            {
                _handler = handler;
            }

            /// <summary>
            /// Each navigation offered here, such as a link click or a redirect, is started again
            /// with LoadUrl plus PeltetorHeaders, and returning true cancels the original one. A
            /// null URL returns false and lets the WebView go ahead on its own.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView? view, string? url)
            {
                if (url == null) return false;

                Logger.Info($"[WebView] Redirect to: {url}");

                view?.LoadUrl(url, PeltetorHeaders);
                return true;
            }

            public override void OnPageStarted(global::Android.Webkit.WebView? view, string? url, Bitmap? favicon)
            {
                Logger.Info($"[WebView] Page STARTED: {url}");
                _hasShownError = false;

                if (!_hasHiddenLoading)
                {
                    _hasHiddenLoading = true;
                    WebViewNavigationEvents.OnLoadingHidden();
                }

                base.OnPageStarted(view, url, favicon);
            }

            public override void OnReceivedSslError(global::Android.Webkit.WebView? view, SslErrorHandler? handler, SslError? error)
            {
                // Cancel stops loading the resource that has the certificate error. There is no
                // proceed path and no base call; the error is only logged.
                Logger.Warning($"[WebView] SSL ERROR (rejecting): {error?.PrimaryError}");
                Logger.Warning($"[WebView] SSL URL: {error?.Url}");

                handler?.Cancel();
            }

            public override void OnReceivedError(global::Android.Webkit.WebView? view, IWebResourceRequest? request, WebResourceError? error)
            {
                // Every error is logged, but only the first main-frame error since the last page
                // start raises OnNavigationError. Failed subresources, such as images, never raise
                // it.
                if (request?.Url != null && error != null)
                {
                    Logger.Error($"[WebView] ERROR: {request.Url}");
                    Logger.Error($"[WebView] Error code: {error.ErrorCode}");
                    Logger.Error($"[WebView] Error desc: {error.Description}");

                    if (request.IsForMainFrame && !_hasShownError)
                    {
                        _hasShownError = true;
                        WebViewNavigationEvents.OnNavigationError(request.Url.ToString() ?? "Unknown URL");
                    }
                }

                // The base still runs for every error, so MAUI sees it as well.
                base.OnReceivedError(view, request, error);
            }

            public override WebResourceResponse? ShouldInterceptRequest(global::Android.Webkit.WebView? view, IWebResourceRequest? request)
            {
                // Runs for every resource request, off the UI thread. Returning the base result
                // leaves the loading to the WebView.
                if (request?.RequestHeaders != null)
                {
                    foreach (var header in PeltetorHeaders)
                        request.RequestHeaders[header.Key] = header.Value;
                }

                return base.ShouldInterceptRequest(view, request);
            }

            public override void OnPageFinished(global::Android.Webkit.WebView? view, string? url)
            {
                // With no view, there is nothing to inject into.
                if (view == null) return;

                Logger.Info($"[WebView] Page FINISHED: {url}");
                // Raised on every finished load, and the script injection follows each time.
                WebViewNavigationEvents.OnLoadingHidden();
                base.OnPageFinished(view, url);

                // The guard limits the API to the top-level window and skips a document that
                // already has it, so a second OnPageFinished keeps the existing pendingRequests.
                // callNative stores {resolve, reject} under a rising id, posts {id, method,
                // params} as JSON to window.PeltetorBridge, and rejects after 30000 ms if no reply
                // came. The 'peltetor-response' listener settles the entry by id. Pages can wait
                // for the PeltetorBrowserAPIReady event before calling.
                var script = @"
                    (function() {
                        if (window.frameElement == null && !window.PeltetorBrowserAPI) {
                            window.pendingRequests = {};
                            let requestId = 0;
                            
                            window.addEventListener('peltetor-response', function(event) {
                                //alert('1' + event.detail);
                                try {
                                    const response = event.detail;
                                    const request = window.pendingRequests[response.id];
                                    
                                    if (request) {
                                        if (response.error) {
                                            request.reject(new Error(response.error));
                                        } else {
                                            request.resolve(response.result);
                                        }
                                        delete window.pendingRequests[response.id];
                                    }
                                } catch (err) {
                                    console.error('Error handling response:', err);
                                }
                            });
                            
                            function callNative(method, params = []) {
                                //alert('2' + method + params );
                                return new Promise((resolve, reject) => {
                                    const id = ++requestId;
                                    window.pendingRequests[id] = { resolve, reject };
                                    const request = { id, method, params };
                                    
                                    if (window.PeltetorBridge) {
                                        window.PeltetorBridge.postMessage(JSON.stringify(request));
                                    } else {
                                        reject(new Error('Bridge not available'));
                                    }
                                    
                                    setTimeout(() => {
                                        if (window.pendingRequests[id]) {
                                            reject(new Error('Request timeout'));
                                            delete window.pendingRequests[id];
                                        }
                                    }, 30000);
                                });
                            }
                            
                            window.PeltetorBrowserAPI = {
                                
                                processPackage: (package) => callNative('ProcessPackage', [JSON.stringify(package)]),
                                processPackages: (packages) => callNative('ProcessPackages', [JSON.stringify(packages)]),
                                getPrinters: () => callNative('GetPrinters', []),
                                printText: (text, printerName) => callNative('PrintText', [text, printerName || '']),
                                testPrinter: (printerName) => callNative('TestPrinter', [printerName || ''])
                            };
                            
                            window.dispatchEvent(new CustomEvent('PeltetorBrowserAPIReady'));
                }
            })();
        ";
                // A null callback discards the script's return value.
                view.EvaluateJavascript(script, null);
                Logger.Info("PeltetorBrowserAPI page loaded");
            }
        }

        // ✅ JAVASCRIPT BRIDGE
        private class WebMessageBridge : Java.Lang.Object
        {
            /// <summary>
            /// Holds the handler so PostMessage can reach its private OnWebMessageReceived.
            /// </summary>
            private readonly MauiWebViewHandler _handler;
            public WebMessageBridge(MauiWebViewHandler handler) { _handler = handler; }

            /// <summary>
            /// JavascriptInterface makes the method callable from page JavaScript, and Export fixes
            /// its Java name as postMessage, the name the injected script calls.
            /// </summary>
            [global::Android.Webkit.JavascriptInterface]
            [Java.Interop.Export("postMessage")]
            public void PostMessage(string message)
            {
                // Starts processing on the thread pool and returns at once, so the page's
                // postMessage call does not wait. OnWebMessageReceived catches its own errors, and
                // the reply comes back later as an event.
                Task.Run(async () => await _handler.OnWebMessageReceived(message));
            }
        }
    }
}
