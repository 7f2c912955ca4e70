/*
 * Resolves an IPrinter through PrinterFactory, either by saved name, as the saved default, or from
 * a given configuration, then awaits exactly one operation on it. When the factory returns null,
 * each method logs and returns false instead of throwing. An unsupported printer Type makes
 * PrinterFactory.CreatePrinter throw NotSupportedException, which none of these methods catch, so
 * it reaches the caller. PrintRetryService is separate and bounds any such print delegate by a
 * time limit.
 */
using System;
using System.Threading.Tasks;
using SyveRen.Models;
using SyveRen.Services.Printing;
using SyveRen.Utilities;

namespace SyveRen.Services
{
    /// <summary>
    /// Serviço de impressão unificado para Android
    /// Gerencia impressoras Bluetooth e TCP/IP
    /// </summary>
    public static class PrinterService
    {
        /// <summary>
        /// Imprime em uma impressora pelo nome
        /// </summary>
        public static async Task<bool> PrintByName(string printerName, string text)
        {
            // The lookup by name ignores case and returns the first saved match. A name with no
            // match comes back as null.
            var printer = PrinterFactory.CreatePrinterByName(printerName);
            
            if (printer == null)
            {
                Logger.Info($"Printer '{printerName}' not found");
                return false;
            }

            // The result is whatever the Bluetooth or TCP/IP wrapper reports, so false can also
            // mean a failed send.
            return await printer.PrintTextAsync(text);
        }

        /// <summary>
        /// Imprime na impressora padrão
        /// </summary>
        public static async Task<bool> PrintToDefault(string text)
        {
            // The default printer is the one flagged IsDefault or, if none is flagged, the first
            // saved printer. Null therefore means no printers are saved at all.
            var printer = PrinterFactory.CreateDefaultPrinter();
            
            if (printer == null)
            {
                Logger.Info("No default printer configured");
                return false;
            }

            return await printer.PrintTextAsync(text);
        }

        /// <summary>
        /// Imprime texto em uma impressora específica
        /// </summary>
        public static async Task<bool> PrintToPrinter(PrinterConfiguration config, string text)
        {
            // Null comes back only when config is null; an unknown Type throws instead of
            // returning null.
            var printer = PrinterFactory.CreatePrinter(config);
            
            if (printer == null)
            {
                Logger.Info("Failed to create printer instance");
                return false;
            }

            return await printer.PrintTextAsync(text);
        }

        /// <summary>
        /// Imprime QR Code em uma impressora específica
        /// </summary>
        public static async Task<bool> PrintQrCodeToPrinter(PrinterConfiguration config, string data)
        {
            var printer = PrinterFactory.CreatePrinter(config);
            
            if (printer == null)
            {
                Logger.Info("Failed to create printer instance");
                return false;
            }

            return await printer.PrintQrCodeAsync(data);
        }

        /// <summary>
        /// Imprime página de teste em uma impressora
        /// </summary>
        public static async Task<bool> PrintTestPageToPrinter(PrinterConfiguration config)
        {
            var printer = PrinterFactory.CreatePrinter(config);
            
            if (printer == null)
            {
                Logger.Info("Failed to create printer instance");
                return false;
            }

            return await printer.PrintTestPageAsync();
        }

        /// <summary>
        /// Testa conexão com uma impressora
        /// </summary>
        public static async Task<bool> TestPrinterConnection(PrinterConfiguration config)
        {
            var printer = PrinterFactory.CreatePrinter(config);
            
            if (printer == null)
            {
                Logger.Info("Failed to create printer instance");
                return false;
            }

            return await printer.TestConnectionAsync();
        }
    }

    /// <summary>
    /// Serviço de impressão com timeout
    /// </summary>
    public static class PrintRetryService
    {
        public const int CONNECTION_TIMEOUT_MS = 3000;

        /// <summary>
        /// Races the print task against a delay, and whichever completes first decides the result.
        /// For example, with the default of 3000 ms, a print finishing in 1200 ms returns its own
        /// result, while one needing 5000 ms returns false at 3000 ms.
        /// </summary>
        public static async Task<bool> PrintWithTimeout(
            Func<Task<bool>> printAction,
            int timeoutMs = CONNECTION_TIMEOUT_MS)
        {
            try
            {
                // The delegate is invoked inside the try, so an exception it throws synchronously
                // is logged and turned into false.
                var printTask = printAction();
                var timeoutTask = Task.Delay(timeoutMs);
                
                // When the timer wins, the print task is not cancelled and keeps running, so
                // output may still reach the printer after false is returned.
                if (await Task.WhenAny(printTask, timeoutTask) == timeoutTask)
                {
                    Logger.Info("[Print] Timeout");
                    return false;
                }

                // Awaiting a print task that faulted before the deadline rethrows its exception
                // into the catch below, giving false.
                return await printTask;
            }
            catch (System.Exception ex)
            {
                Logger.Error($"[Print] Exception: {ex.Message}");
                return false;
            }
        }
    }
}
