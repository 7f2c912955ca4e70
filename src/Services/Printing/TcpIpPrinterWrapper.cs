/*
 * Adapts AndroidTcpIpPrinter to IPrinter. Host and port are fixed in the constructor, and each
 * method forwards a single call with no extra handling.
 */
using System.Threading.Tasks;
using SyveRen.Platforms.Android.Services;

namespace SyveRen.Services.Printing
{
    /// <summary>
    /// Wrapper para impressora TCP/IP
    /// Delega para AndroidTcpIpPrinter
    /// </summary>
    public class TcpIpPrinterWrapper : IPrinter
    {
        private readonly AndroidTcpIpPrinter _printer;

        /// <summary>
        /// The port falls back to 9100 only when a caller omits it.
        /// </summary>
        public TcpIpPrinterWrapper(string ipAddress, int port = 9100)
        {
            _printer = new AndroidTcpIpPrinter(ipAddress, port);
        }

        public async Task<bool> SendBytesAsync(byte[] data)
        {
            return await _printer.SendBytes(data);
        }

        public async Task<bool> PrintTextAsync(string text)
        {
            return await _printer.PrintText(text);
        }

        public async Task<bool> PrintQrCodeAsync(string data)
        {
            return await _printer.PrintQrCode(data);
        }

        public async Task<bool> PrintTestPageAsync()
        {
            return await _printer.PrintTestPage();
        }

        public async Task<bool> TestConnectionAsync()
        {
            // Unlike the Bluetooth wrapper, the connection test is delegated entirely to the
            // Android printer, and exceptions are not caught here.
            return await _printer.TestConnection();
        }
    }
}
