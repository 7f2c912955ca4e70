// Stand-in for a receipt printer (a device): listens on a 127.0.0.1 port and prints on the device's output
// what each connection sent: the byte count and what it can read of the ESC/POS bytes.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

sealed class ReceiptPrinter
{
    public static void Start(string label, int port, Action<string> output)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var received = new MemoryStream();
                await client.GetStream().CopyToAsync(received);
                var data = received.ToArray();
                if (data.Length > 0)
                    output($"[{label}] received {data.Length} bytes:\n{Read(data)}");
            }
        });
    }

    // The text and a note for each image, QR code and cut; other commands are left out.
    static string Read(byte[] data)
    {
        var text = new StringBuilder();
        for (var i = 0; i < data.Length; i++)
        {
            int At(int offset) => i + offset < data.Length ? data[i + offset] : 0;
            if (data[i] == 0x1B)
            {
                // Takes every ESC command as two or three bytes, so longer ones such as ESC *
                // leave their remaining bytes to be read as data.
                i += At(1) == '@' ? 1 : 2;
            }
            else if (data[i] == 0x1D && At(1) == 'v' && At(2) == '0')
            {
                int widthBytes = At(4) + At(5) * 256, height = At(6) + At(7) * 256;
                var image = data.Skip(i + 8).Take(widthBytes * height).ToArray();
                var black = image.Sum(b => BitOperations.PopCount(b));
                text.Append($"[raster image {widthBytes * 8}x{height} dots, {100.0 * black / Math.Max(1, image.Length * 8):0.#}% black]");
                i += 7 + image.Length;
            }
            else if (data[i] == 0x1D && At(1) == '(' && At(2) == 'k')
            {
                var length = At(3) + At(4) * 256;
                if (At(6) == 'P')
                    text.Append($"[QR code: {Encoding.UTF8.GetString(data, i + 8, length - 3)}]");
                i += 4 + length;
            }
            else if (data[i] == 0x1D && At(1) == 'V')
            {
                text.Append("[cut]");
                i += At(2) >= 0x41 ? 3 : 2;
            }
            else if (data[i] >= 0x20 || data[i] == '\n')
            {
                text.Append((char)data[i]);
            }
        }
        return text.ToString().TrimEnd();
    }
}
