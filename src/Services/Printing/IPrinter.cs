/*
 * Defines a printer that takes raw bytes, text or QR data, with each call reporting success as a
 * bool.
 */
using System.Threading.Tasks;

namespace SyveRen.Services.Printing
{
    public interface IPrinter
    {
        Task<bool> SendBytesAsync(byte[] data);
        Task<bool> PrintTextAsync(string text);
        Task<bool> PrintQrCodeAsync(string data);
        Task<bool> PrintTestPageAsync();
        Task<bool> TestConnectionAsync();
    }
}
