/*
 * Turns a saved PrinterConfiguration into a Bluetooth or TCP/IP wrapper based on its Type string.
 * The lookups by name and by default read PrinterManager's stored list and then share
 * CreatePrinter. Missing configurations yield null with a log line, and unknown types throw.
 */
using System;
using SyveRen.Models;
using SyveRen.Utilities;

namespace SyveRen.Services.Printing
{
    /// <summary>
    /// Fábrica para criar instâncias de impressoras baseadas em configuração
    /// </summary>
    public static class PrinterFactory
    {
        /// <summary>
        /// Cria uma impressora a partir da configuração
        /// </summary>
        public static IPrinter CreatePrinter(PrinterConfiguration config)
        {
            // Returning null rather than throwing lets PrinterService treat a missing
            // configuration as a plain false.
            if (config == null)
            {
                Logger.Info("Printer configuration is null");
                return null;
            }

            // The match is exact and case-sensitive, so "bluetooth" in lowercase throws
            // NotSupportedException. "TcpIp" and "Network" both build the TCP wrapper, and Port is
            // always passed explicitly, so the wrapper's 9100 default never applies here.
            return config.Type switch
            {
                "Bluetooth" => new BluetoothPrinterWrapper(config.Address),
                "TcpIp" or "Network" => new TcpIpPrinterWrapper(config.Address, config.Port),
                _ => throw new NotSupportedException($"Printer type '{config.Type}' not supported")
            };
        }

        /// <summary>
        /// Cria uma impressora por nome
        /// </summary>
        public static IPrinter CreatePrinterByName(string printerName)
        {
            // If several saved printers share a name regardless of case, the first in the stored
            // list is used.
            var config = PrinterManager.GetPrinterByName(printerName);
            
            if (config == null)
            {
                Logger.Info($"Printer '{printerName}' not found");
                return null;
            }

            return CreatePrinter(config);
        }

        /// <summary>
        /// Cria a impressora padrão
        /// </summary>
        public static IPrinter CreateDefaultPrinter()
        {
            var config = PrinterManager.GetDefaultPrinter();
            
            if (config == null)
            {
                Logger.Info("No default printer configured");
                return null;
            }

            return CreatePrinter(config);
        }
    }
}
