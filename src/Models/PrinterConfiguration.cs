/*
 * Holds one saved printer's connection settings and builds a short label for it from Type, Address
 * and Port.
 */
using System;
using System.Text.Json;
using SyveRen.Utilities;

namespace SyveRen.Models
{
    public class PrinterConfiguration
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Type { get; set; } = ""; // Bluetooth, TcpIp
        public string Address { get; set; } = ""; // MAC or IP address
        public int Port { get; set; } = 9100;
        public bool IsDefault { get; set; }

        public string DisplayInfo
        {
            get
            {
                // Only "TcpIp" and "Network" show the port; any other Type, including an empty
                // one, falls back to the bare Address.
                return Type switch
                {
                    "Bluetooth" => $"📱 Bluetooth: {Address}",
                    "TcpIp" or "Network" => $"🌐 {Address}:{Port}",
                    _ => Address
                };
            }
        }

    }
}
