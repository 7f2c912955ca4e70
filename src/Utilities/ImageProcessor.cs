/*
 * Turns receipt text with <...> tags that hold Base64 images into printer bytes.
 * ProcessReceiptWithImages finds each tag and keeps those that IsBase64ImageData accepts.
 * ConvertBase64ToEscPosRaster decodes each kept image with SkiaSharp and scales it to at most
 * maxWidth dots wide. ConvertBitmapToEscPosRaster then reduces each pixel to one bit and emits a
 * GS v 0 raster block. The raster travels as a string whose chars each hold one byte value from 0
 * to 255, and the final ISO-8859-1 encoding turns those chars back into the same bytes.
 */
using SkiaSharp;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyveRen.Utilities
{
    public static class ImageProcessor
    {
        /// <summary>
        /// Checks if a string is Base64-encoded image data.
        /// </summary>
        public static bool IsBase64ImageData(string data)
        {
            // Strings under 100 characters are never treated as images, so short tags such as <b>
            // pass through as text.
            if (string.IsNullOrEmpty(data) || data.Length < 100)
                return false;

            // JPEG, PNG, GIF signatures
            if (data.StartsWith("/9j/") ||         // JPEG
                data.StartsWith("iVBORw0KGgo") ||  // PNG
                data.StartsWith("R0lGOD") ||       // GIF
                data.Contains("==") || data.Contains(";"))
            {
                // A candidate must start with one of the listed signatures or contain "==" or ";".
                // It must then consist only of letters, digits, '+', '/', '=' and ';', so any
                // space or line break in the data makes it fail.
                return data.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=' || c == ';');
            }

            return false;
        }

        /// <summary>
        /// Converts Base64 image data to ESC/POS raster command.
        /// </summary>
        public static string ConvertBase64ToEscPosRaster(string base64Data, int maxWidth = 384)
        {
            // An empty result tells callers that no image was produced.
            if (string.IsNullOrEmpty(base64Data))
                return "";

            try
            {
                // Extract the longest part if multiple Base64 strings are separated by semicolon
                string actualBase64 = base64Data.Split(';')
                    .OrderByDescending(s => s.Length)
                    .FirstOrDefault() ?? "";

                if (string.IsNullOrEmpty(actualBase64))
                    return "";

                // Invalid Base64 throws here; the catch below turns that into "".
                byte[] imageBytes = Convert.FromBase64String(actualBase64);

                // Decode returns null for bytes it cannot read as an image, which is handled next.
                // The using declaration disposes the decoded bitmap on every exit path.
                using var bitmap = SKBitmap.Decode(imageBytes);
                if (bitmap == null)
                {
                    Logger.Info("Failed to decode image");
                    return "";
                }

                // Width is capped at maxWidth and height is scaled by the same ratio: an 800x600
                // image with maxWidth 384 becomes 384x288. A narrower image keeps its size,
                // because the ratio is 1.
                int newWidth = Math.Min(bitmap.Width, maxWidth);
                int newHeight = (int)(bitmap.Height * (double)newWidth / bitmap.Width);

                SKBitmap? resizedBitmap;
                // Only wider images are resampled, with linear filtering. Others are copied, so
                // both branches produce a separate bitmap that is converted and then disposed.
                if (bitmap.Width > maxWidth)
                {
                    var info = new SKImageInfo(newWidth, newHeight);
                    var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
                    resizedBitmap = bitmap.Resize(info, sampling);
                }
                else
                {
                    resizedBitmap = bitmap.Copy();
                }

                if (resizedBitmap == null)
                {
                    Logger.Info("Failed to resize image");
                    return "";
                }

                string result = ConvertBitmapToEscPosRaster(resizedBitmap, true);
                
                // The separate bitmap is disposed here; the original is disposed by its using
                // declaration.
                if (resizedBitmap != bitmap)
                    resizedBitmap.Dispose();

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, from bad Base64 to a resize error, is logged and returns "", which
                // the caller treats as no image.
                Logger.Error($"Image conversion error: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Converts SKBitmap to ESC/POS raster command.
        /// </summary>
        public static string ConvertBitmapToEscPosRaster(SKBitmap bitmap, bool center = true)
        {
            var result = new StringBuilder();
            int width = bitmap.Width;
            int height = bitmap.Height;
            // Rows are rounded up to whole bytes: 384 dots give 48 bytes, and 100 dots give 13
            // bytes with 4 padding bits.
            int bytesPerRow = (width + 7) / 8;

            Logger.Info($"Converting image: {width}x{height}, bytes per row: {bytesPerRow}");

            if (center)
            {
                result.Append((char)0x1B).Append('a').Append((char)1); // ESC a 1 (center)
            }

            // GS v 0 (raster image)
            result.Append((char)0x1D);
            result.Append('v');
            result.Append('0');
            result.Append((char)0);
            // The header fields go low byte first: 48 bytes per row gives 48 then 0, and a height
            // of 288 gives 32 then 1.
            result.Append((char)(bytesPerRow & 0xFF));
            result.Append((char)((bytesPerRow >> 8) & 0xFF));
            result.Append((char)(height & 0xFF));
            result.Append((char)((height >> 8) & 0xFF));

            // Image data
            for (int y = 0; y < height; y++)
            {
                for (int byteIndex = 0; byteIndex < bytesPerRow; byteIndex++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = byteIndex * 8 + bit;
                        if (x < width)
                        {
                            var pixel = bitmap.GetPixel(x, y);
                            // As printed on white paper: a transparent pixel is white
                            int brightness = ((pixel.Red + pixel.Green + pixel.Blue) / 3 * pixel.Alpha + 255 * (255 - pixel.Alpha)) / 255;
                            // Brightness is the RGB average blended toward white by alpha. Opaque
                            // gray 100 gives 100 and prints; fully transparent black gives 255 and
                            // stays blank; black at alpha 128 gives 127 and prints. A dot is set
                            // below 128, most significant bit first, and padding bits stay 0.
                            if (brightness < 128)
                            {
                                b |= (byte)(0x80 >> bit);
                            }
                        }
                    }
                    // Each byte is stored as a char with the same value from 0 to 255, so the
                    // later ISO-8859-1 encoding keeps it unchanged.
                    result.Append((char)b);
                }
            }

            // A line feed ends the image. When centering was set, alignment is switched back to
            // left so the text that follows is not centered.
            if (center)
            {
                result.Append('\n');
                result.Append((char)0x1B).Append('a').Append((char)0); // ESC a 0 (left align)
            }
            else
            {
                result.Append('\n');
            }

            Logger.Info($"Image converted successfully, {result.Length} bytes total");
            return result.ToString();
        }

        /// <summary>
        /// Processes receipt text and embeds Base64 images.
        /// </summary>
        public static byte[] ProcessReceiptWithImages(string receiptText)
        {
            if (string.IsNullOrEmpty(receiptText))
                return Array.Empty<byte>();

            try
            {
                string imagePattern = "<([^>]+)>";
                // All matches are found in the original text before any replacement, so raster
                // data inserted later is never scanned for tags.
                var matches = Regex.Matches(receiptText, imagePattern);

                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        string tagContent = match.Groups[1].Value;
                        // Tags that fail the check, such as short formatting tags, stay in the
                        // text unchanged.
                        if (IsBase64ImageData(tagContent))
                        {
                            try
                            {
                                Logger.Info($"Processing embedded image, data length: {tagContent.Length}");
                                string escPosImage = ConvertBase64ToEscPosRaster(tagContent, 384);

                                if (!string.IsNullOrEmpty(escPosImage))
                                {
                                    // Replace swaps every occurrence of the same tag text at once.
                                    // A later identical match is converted again but finds nothing
                                    // left to replace.
                                    receiptText = receiptText.Replace(match.Value, escPosImage);
                                    Logger.Info("Image embedded successfully");
                                }
                                else
                                {
                                    // A failed conversion leaves a visible placeholder line in
                                    // place of the raw Base64.
                                    receiptText = receiptText.Replace(match.Value, "[IMAGE ERROR]\n");
                                    Logger.Info("Failed to convert image");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Image processing error: {ex.Message}");
                                receiptText = receiptText.Replace(match.Value, "[IMAGE ERROR]\n");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error here keeps whatever replacements were already made, and the text is
                // still encoded and returned below.
                Logger.Error($"Receipt processing error: {ex.Message}");
            }

            // Convert to ISO-8859-1 bytes (handles both text and binary data)
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(receiptText);
        }
    }
}
