/*
 * Builds byte sequences for ESC/POS receipt printers: a raster image from a grid of 0/1 pixels, a
 * QR code made of five fixed-layout command blocks, a bold line, a fixed test page, and receipt
 * text whose <...> tags carry Base64 payloads. The methods are static and share no state.
 * BuildTestPage is the only one that calls another method here, placing BuildQrCode's output
 * inside its page. Each method returns a new byte array.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SyveRen.Utilities
{
    /// <summary>
    /// Helper methods for ESC/POS printer commands.
    /// </summary>
    public static class EscPosHelper
    {
        /// <summary>
        /// Builds a raster image command from pixel data.
        /// </summary>
        public static byte[] BuildRasterImage(byte[,] pixels)
        {
            // pixels is indexed [row, column], so dimension 1 is the width. Each row packs 8
            // pixels per byte, rounding up, so a 10-pixel row takes 2 bytes and its last 6 bits
            // are padding.
            int width = pixels.GetLength(1);
            int height = pixels.GetLength(0);
            int widthBytes = (width + 7) / 8;

            var result = new List<byte>();

            // GS v 0 command
            result.Add(0x1D); result.Add(0x76); result.Add(0x30); result.Add(0x00);
            // Width in bytes and height in dots follow as low-byte/high-byte pairs: a height of
            // 300 gives 44 then 1.
            result.Add((byte)(widthBytes % 256));
            result.Add((byte)(widthBytes / 256));
            result.Add((byte)(height % 256));
            result.Add((byte)(height / 256));

            // Image data
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < widthBytes; col++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        // Pixels map most significant bit first, so pixel 9 of a row lands in byte
                        // 1 at bit 1 and sets 0x40. Only a value of exactly 1 sets a dot; any
                        // other value, and the padding columns past width, stay 0.
                        int px = col * 8 + bit;
                        if (px < width && pixels[row, px] == 1)
                        {
                            b |= (byte)(0x80 >> bit);
                        }
                    }
                    result.Add(b);
                }
            }

            result.Add(0x0A);
            result.Add(0x0A);
            return result.ToArray();
        }

        /// <summary>
        /// Builds QR code print command.
        /// </summary>
        public static byte[] BuildQrCode(string data)
        {
            // Set QR code model
            var modelCmd = new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 };
            // Set module size
            var sizeCmd = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x08 };
            // Set error correction
            var ecCmd = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 };

            // The data is encoded as UTF-8, so each non-ASCII character adds more than one byte to
            // the stored length.
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            // The length field counts the three fixed bytes after pH as well as the data: 20 data
            // bytes give 23, so pL is 23 and pH is 0; 300 bytes give 303, so pL is 47 and pH is 1.
            int storeLen = dataBytes.Length + 3;
            byte pL = (byte)(storeLen % 256);
            byte pH = (byte)(storeLen / 256);

            var storeCmd = new List<byte>();
            storeCmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, pL, pH, 0x31, 0x50, 0x30 });
            storeCmd.AddRange(dataBytes);

            var printCmd = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 };

            // The blocks go out in a fixed order: the three setup blocks, then the store block
            // carrying the data, and last the print block, so the data is stored before it is
            // printed.
            var result = new List<byte>();
            result.AddRange(modelCmd);
            result.AddRange(sizeCmd);
            result.AddRange(ecCmd);
            result.AddRange(storeCmd);
            result.AddRange(printCmd);
            result.AddRange(new byte[] { 0x0A, 0x0A, 0x0A }); // Linefeed

            return result.ToArray();
        }

        /// <summary>
        /// Builds printer test page with ESC/POS commands.
        /// </summary>
        public static byte[] BuildTestPage()
        {
            // Style bytes and UTF-8 text are interleaved in one list, and each style change is
            // followed by a reset so later text prints normally.
            var page = new List<byte>();
            
            page.AddRange(new byte[] { 0x1B, 0x21, 0x30 }); // Double height + width
            page.AddRange(Encoding.UTF8.GetBytes("ALLAZOBROWSER\n"));
            page.AddRange(new byte[] { 0x1B, 0x21, 0x00 }); // Normal
            
            page.AddRange(Encoding.UTF8.GetBytes("Test Print Page\n"));
            page.AddRange(Encoding.UTF8.GetBytes("================================\n\n"));
            
            page.AddRange(Encoding.UTF8.GetBytes("Text Test:\n"));
            page.AddRange(Encoding.UTF8.GetBytes("Regular text line\n"));
            page.AddRange(new byte[] { 0x1B, 0x21, 0x08 }); // Bold
            page.AddRange(Encoding.UTF8.GetBytes("Bold text line\n"));
            page.AddRange(new byte[] { 0x1B, 0x21, 0x00 }); // Normal
            
            page.AddRange(Encoding.UTF8.GetBytes("\n================================\n\n"));
            page.AddRange(Encoding.UTF8.GetBytes("QR Code Test:\n\n"));
            // The QR sequence is inserted as it is, including its three trailing line feeds.
            page.AddRange(BuildQrCode("https://printer-test.example/test-print"));
            
            page.AddRange(Encoding.UTF8.GetBytes("\n================================\n"));
            // The timestamp comes from the local clock at build time, so each call yields
            // different bytes.
            page.AddRange(Encoding.UTF8.GetBytes($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n"));
            page.AddRange(Encoding.UTF8.GetBytes("Test Complete!\n\n\n\n"));
            
            // Cut command
            page.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x10 });
            
            return page.ToArray();
        }

        /// <summary>
        /// Builds bold text command.
        /// </summary>
        public static byte[] BuildBoldText(string text)
        {
            // The newline is added before the reset bytes, so the whole line prints bold and the
            // next text starts normal.
            var result = new List<byte>();
            result.AddRange(new byte[] { 0x1B, 0x21, 0x08 }); // Bold
            result.AddRange(Encoding.UTF8.GetBytes(text + "\n"));
            result.AddRange(new byte[] { 0x1B, 0x21, 0x00 }); // Normal
            return result.ToArray();
        }

        /// <summary>
        /// Processes receipt text with embedded commands.
        /// </summary>
        public static byte[] ProcessReceiptText(string receiptText)
        {
            // The stream collects the output of every part; null or empty input returns an empty
            // array.
            using var ms = new MemoryStream();

            if (string.IsNullOrEmpty(receiptText))
                return ms.ToArray();

            // This pattern captures a tag's inner text without the angle brackets.
            string pattern = @"<([^>]+)>";
            // Splitting on a pattern with a capture group keeps each tag as its own element, so
            // the parts alternate between text and whole tags. Adjacent tags, or a tag at either
            // end, leave empty strings, which are skipped below. A lone '<' with no '>', or '<>',
            // matches no tag and stays text.
            var parts = Regex.Split(receiptText, "(<[^>]+>)");

            foreach (string part in parts)
            {
                if (string.IsNullOrEmpty(part))
                    continue;

                Match m = Regex.Match(part, pattern);
                
                if (m.Success)
                {
                    string tagContent = m.Groups[1].Value;

                    // Extract the longest part (assume it's Base64)
                    string base64 = tagContent.Split(';')
                        .OrderByDescending(s => s.Length)
                        .FirstOrDefault() ?? "";

                    // If several segments tie for longest, the first one is used. A tag such as
                    // <b> yields "b", which fails to decode and produces the placeholder.
                    if (!string.IsNullOrEmpty(base64))
                    {
                        try
                        {
                            // The decoded bytes are written without any conversion, so whatever
                            // the payload holds reaches the output unchanged.
                            byte[] imgBytes = Convert.FromBase64String(base64);
                            ms.Write(imgBytes, 0, imgBytes.Length);
                        }
                        catch (Exception ex)
                        {
                            // A bad payload is logged and replaced by a visible placeholder, and
                            // the remaining parts are still processed.
                            Logger.Error($"Failed to decode Base64: {ex.Message}");
                            byte[] errorBytes = Encoding.ASCII.GetBytes("[IMAGE ERROR]");
                            ms.Write(errorBytes, 0, errorBytes.Length);
                        }
                    }
                }
                else
                {
                    // Text goes out as ISO-8859-1, one byte per character. By .NET's default
                    // fallback, characters outside that set become '?'.
                    byte[] textBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(part);
                    ms.Write(textBytes, 0, textBytes.Length);
                }
            }

            return ms.ToArray();
        }
    }
}
