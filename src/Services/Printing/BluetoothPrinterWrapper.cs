/*
 * Adapts AndroidBluetoothPrinter to IPrinter for one MAC address. The address is set on the
 * printer at construction and also passed explicitly to the byte, QR and test-page calls, while
 * PrintText relies only on the stored property.
 */
using System.Threading.Tasks;
using SyveRen.Platforms.Android.Services;

namespace SyveRen.Services.Printing
{
    /// <summary>
    /// Wrapper para impressora Bluetooth
    /// Delega para AndroidBluetoothPrinter
    /// </summary>
    public class BluetoothPrinterWrapper : IPrinter
    {
        private readonly AndroidBluetoothPrinter _printer;
        private readonly string _macAddress;

        public BluetoothPrinterWrapper(string macAddress)
        {
            _macAddress = macAddress;
            _printer = new AndroidBluetoothPrinter { PrinterMacAddress = macAddress };
        }

        public async Task<bool> SendBytesAsync(byte[] data)
        {
            return await _printer.SendBytes(data, _macAddress);
        }

        public async Task<bool> PrintTextAsync(string text)
        {
            return await _printer.PrintText(text);
        }

        public async Task<bool> PrintQrCodeAsync(string data)
        {
            return await _printer.PrintQrCode(data, _macAddress);
        }

        public async Task<bool> PrintTestPageAsync()
        {
            return await _printer.PrintTestPage(_macAddress);
        }

        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                // Envia comando de reset ESC @
                byte[] testData = new byte[] { 0x1B, 0x40 };
                // A successful test sends a real command to the device. Any exception becomes
                // false here, unlike the other methods, which let failures propagate.
                return await _printer.SendBytes(testData, _macAddress);
            }
            catch
            {
                return false;
            }
        }
    }
}
