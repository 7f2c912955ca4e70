using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Storage;
using SyveRen.Models;
using SyveRen.Utilities;

namespace SyveRen.Services
{
    /// <summary>
    /// Gerenciador de múltiplas impressoras
    /// Armazena configurações de todas as impressoras disponíveis
    /// </summary>
    public static class PrinterManager
    {
        /// <summary>
        /// All printers are stored as one JSON array under this preferences key. Each method reads,
        /// changes and rewrites the whole list.
        /// </summary>
        private const string PRINTERS_KEY = "SavedPrinters";

        /// <summary>
        /// Obtém todas as impressoras salvas
        /// </summary>
        public static List<PrinterConfiguration> GetAllPrinters()
        {
            try
            {
                // A missing key gives an empty array. Unreadable JSON is logged and also treated
                // as empty, so the next save overwrites it.
                string json = Preferences.Get(PRINTERS_KEY, "[]");
                return JsonSerializer.Deserialize<List<PrinterConfiguration>>(json) ?? new List<PrinterConfiguration>();
            }
            catch (System.Exception ex)
            {
                Logger.Error($"GetAllPrinters error: {ex.Message}");
                return new List<PrinterConfiguration>();
            }
        }

        /// <summary>
        /// Salva todas as impressoras
        /// </summary>
        public static void SavePrinters(List<PrinterConfiguration> printers)
        {
            // Failures are only logged, so callers cannot tell whether the list was stored.
            try
            {
                string json = JsonSerializer.Serialize(printers);
                Preferences.Set(PRINTERS_KEY, json);
                Logger.Info($"Saved {printers.Count} printers");
            }
            catch (System.Exception ex)
            {
                Logger.Error($"SavePrinters error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adiciona uma nova impressora
        /// </summary>
        public static void AddPrinter(PrinterConfiguration printer)
        {
            var printers = GetAllPrinters();
            
            // Se é a primeira impressora, marca como padrão
            if (printers.Count == 0)
            {
                // The first printer always becomes the default, whatever the caller set.
                printer.IsDefault = true;
            }
            
            // Se a nova impressora é padrão, remove o status padrão das outras
            if (printer.IsDefault)
            {
                // Clearing every other flag makes the new printer the only default.
                foreach (var p in printers)
                {
                    p.IsDefault = false;
                }
            }
            
            printers.Add(printer);
            SavePrinters(printers);
        }

        /// <summary>
        /// Atualiza uma impressora existente
        /// </summary>
        public static void UpdatePrinter(PrinterConfiguration printer)
        {
            var printers = GetAllPrinters();
            var existing = printers.FirstOrDefault(p => p.Id == printer.Id);
            
            if (existing != null)
            {
                // Se está marcando como padrão, remove de outras
                if (printer.IsDefault && !existing.IsDefault)
                {
                    foreach (var p in printers)
                    {
                        p.IsDefault = false;
                    }
                }
                
                // Removing and re-adding moves the updated printer to the end of the list. That
                // changes which entry DeletePrinter promotes and GetDefaultPrinter falls back to.
                // An unknown Id saves nothing.
                printers.Remove(existing);
                printers.Add(printer);
                SavePrinters(printers);
            }
        }

        /// <summary>
        /// Remove uma impressora
        /// </summary>
        public static void DeletePrinter(string printerId)
        {
            var printers = GetAllPrinters();
            var printer = printers.FirstOrDefault(p => p.Id == printerId);
            
            if (printer != null)
            {
                printers.Remove(printer);
                
                // Se era a padrão e ainda há impressoras, marca a primeira como padrão
                if (printer.IsDefault && printers.Count > 0)
                {
                    // The first remaining entry in stored order is promoted.
                    printers[0].IsDefault = true;
                }
                
                SavePrinters(printers);
            }
        }

        /// <summary>
        /// Obtém uma impressora por ID
        /// </summary>
        public static PrinterConfiguration? GetPrinterById(string printerId)
        {
            return GetAllPrinters().FirstOrDefault(p => p.Id == printerId);
        }

        /// <summary>
        /// Obtém uma impressora por nome
        /// </summary>
        public static PrinterConfiguration? GetPrinterByName(string name)
        {
            // Matching ignores case, and the first match wins when names repeat.
            return GetAllPrinters().FirstOrDefault(p => 
                p.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Obtém a impressora padrão
        /// </summary>
        public static PrinterConfiguration? GetDefaultPrinter()
        {
            var printers = GetAllPrinters();
            // With no flagged printer the first stored one is used; an empty list gives null.
            return printers.FirstOrDefault(p => p.IsDefault) ?? printers.FirstOrDefault();
        }

        /// <summary>
        /// Define uma impressora como padrão
        /// </summary>
        public static void SetDefaultPrinter(string printerId)
        {
            var printers = GetAllPrinters();
            
            foreach (var printer in printers)
            {
                // An unknown Id leaves no printer flagged, so GetDefaultPrinter falls back to the
                // first entry.
                printer.IsDefault = printer.Id == printerId;
            }
            
            SavePrinters(printers);
        }
    }
}
