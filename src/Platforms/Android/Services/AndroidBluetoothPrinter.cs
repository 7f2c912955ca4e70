/*
 * Sends raw printer command bytes to receipt printers over a Bluetooth RFCOMM socket or TCP. It
 * also renders PDF pages to bitmaps, thresholds them to 1-bit matrices, and finds candidate
 * printers. Each printer class either turns receipt text into bytes through
 * ImageProcessor.ProcessReceiptWithImages or builds commands through EscPosHelper, then passes
 * everything to its own SendBytes. Each SendBytes call opens a fresh connection and reports
 * failure as false instead of throwing. The scanner lists paired Bluetooth devices and probes a
 * few addresses on the local IPv4 network, returning DiscoveredDevice entries.
 */
using Android.Bluetooth;
using Android.Content.PM;
using Android.Graphics.Pdf;
using Android.OS;
using SyveRen.Services.Printing;
using SyveRen.Utilities;

namespace SyveRen.Platforms.Android.Services
{
    #region AndroidBluetoothPrinter
    public class AndroidBluetoothPrinter
    {
        /// <summary>
        /// Used by SendBytes whenever no MAC is passed, and always by PrintText, which has no
        /// macAddress parameter.
        /// </summary>
        public string PrinterMacAddress { get; set; } = "00:11:22:33:44:55";

        /// <summary>
        /// Opens an RFCOMM socket, writes data in 1024-byte chunks, then closes it. It returns
        /// false rather than throwing on a missing or disabled adapter, an unknown device, a
        /// connect timeout or any exception. A successful call takes at least 5 s beyond the
        /// transfer: 3 s after the last chunk plus 2 s before closing. Example: 2500 bytes go as
        /// 1024, 1024 and 452 bytes, with two 200 ms pauses between them.
        /// </summary>
        public async Task<bool> SendBytes(byte[] data, string? macAddress = null)
        {
            BluetoothSocket? socket = null;

            try
            {
                var adapter = BluetoothAdapter.DefaultAdapter;

                if (adapter == null || !adapter.IsEnabled)
                {
                    Logger.Error("Bluetooth not available or not enabled");
                    return false;
                }

                // A non-null macAddress wins over PrinterMacAddress.
                string mac = macAddress ?? PrinterMacAddress;
                Logger.Info($"[BT] Connecting to: {mac}");

                var device = adapter.GetRemoteDevice(mac);
                if (device == null)
                {
                    Logger.Error("[BT] Device not found");
                    return false;
                }

                // Fixed service UUID that selects the service record the RFCOMM socket connects
                // to.
                var uuid = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
                if (uuid == null)
                {
                    Logger.Error("[BT] Failed to create UUID");
                    return false;
                }

                // Create socket
                socket = device.CreateRfcommSocketToServiceRecord(uuid);
                if (socket == null)
                {
                    Logger.Error("[BT] Failed to create socket");
                    return false;
                }

                // Connect with timeout
                var connectTask = socket.ConnectAsync();
                // The delay only decides which task finishes first; on timeout the connect is not
                // awaited here, and the finally block still waits 2 s and closes the socket.
                var timeoutTask = Task.Delay(5000);

                if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask)
                {
                    Logger.Error("[BT] Connection timeout");
                    return false;
                }

                // Awaiting the finished task again rethrows a failed connect into the catch below.
                await connectTask;
                Logger.Info("[BT] Connected successfully");

                // Get output stream FIRST
                var outputStream = socket.OutputStream;
                if (outputStream == null)
                {
                    Logger.Error("[BT] OutputStream is null");
                    return false;
                }

                // Send data in chunks
                int totalSent = 0;
                // Each chunk is written and flushed on its own, so at most 1024 bytes are handed
                // to the stream per write.
                int chunkSize = 1024;
                int chunkNumber = 0;
                var startTime = DateTime.Now;

                // The chunk count rounds up: (2500 + 1023) / 1024 = 3. With empty data the loop
                // never runs, and the method still waits and returns true.
                Logger.Info($"[BT] Sending {data.Length} bytes in {(data.Length + chunkSize - 1) / chunkSize} chunks");

                while (totalSent < data.Length)
                {
                    int remaining = data.Length - totalSent;
                    int toSend = Math.Min(chunkSize, remaining);
                    chunkNumber++;

                    // Write chunk
                    await outputStream.WriteAsync(data, totalSent, toSend);
                    await outputStream.FlushAsync();

                    totalSent += toSend;

                    // Log progress every 5 chunks or at the end
                    if (chunkNumber % 5 == 0 || totalSent == data.Length)
                    {
                        // This is only reached after a write, so data.Length is at least 1 here.
                        // Example: 6000 bytes log progress at chunk 5 (5120/6000, 85%) and again
                        // at chunk 6 (100%).
                        int progress = (totalSent * 100) / data.Length;
                        Logger.Info($"[BT] Progress: {totalSent}/{data.Length} ({progress}%)");
                    }

                    // Small delay between chunks to prevent buffer overflow
                    if (totalSent < data.Length)
                    {
                        // There is no pause after the last chunk; the 3 s wait below follows it
                        // instead.
                        await Task.Delay(200);
                    }
                }

                // Wait for printer to receive all data and finish processing
                await Task.Delay(3000);

                // Elapsed time runs from just before the first write through the 3 s wait, but
                // excludes the 2 s wait before closing in finally.
                var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
                Logger.Info($"[BT] ✓ Sent {data.Length} bytes in {elapsed:F0}ms");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"[BT] Print failed: {ex.Message}");
                return false;
            }
            finally
            {
                // ✅ Close socket AFTER successful send or on error
                // Give printer time to finish receiving all data before closing
                if (socket != null)
                {
                    try
                    {
                        // This runs on every exit once a socket exists, including the timeout and
                        // failure returns, so those returns are also delayed by 2 s.
                        await Task.Delay(2000); // Wait 2 seconds before closing
                        socket.Close();
                        Logger.Info("[BT] Connection closed");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"[BT] Error closing socket: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Turns receipt text into printer bytes through ImageProcessor; the TCP printer's method
        /// of the same name makes the same call.
        /// </summary>
        public static byte[] PreprocessAndDecodeCommands(string receiptText)
        {
            return ImageProcessor.ProcessReceiptWithImages(receiptText);
        }

        /// <summary>
        /// Always prints to PrinterMacAddress, since it passes no address to SendBytes.
        /// </summary>
        public async Task<bool> PrintText(string text)
        {
            var data = PreprocessAndDecodeCommands(text);
            return await SendBytes(data);
        }

        /// <summary>
        /// The catch covers errors while EscPosHelper builds the command; SendBytes reports its own
        /// failures as false.
        /// </summary>
        public async Task<bool> PrintQrCode(string data, string? macAddress = null)
        {
            try
            {
                var qrCommand = EscPosHelper.BuildQrCode(data);
                return await SendBytes(qrCommand, macAddress);
            }
            catch (Exception ex)
            {
                Logger.Error($"QR code print failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// There is no catch here, so an exception while building the bold command reaches the
        /// caller, unlike in PrintQrCode and PrintTestPage.
        /// </summary>
        public async Task<bool> PrintBold(string text, string? macAddress = null)
        {
            var boldCommand = EscPosHelper.BuildBoldText(text);
            return await SendBytes(boldCommand, macAddress);
        }

        public async Task<bool> PrintTestPage(string? macAddress = null)
        {
            try
            {
                var testPage = EscPosHelper.BuildTestPage();
                return await SendBytes(testPage, macAddress);
            }
            catch (Exception ex)
            {
                Logger.Error($"Test page print failed: {ex.Message}");
                return false;
            }
        }
    }
    #endregion


    #region AndroidTcpIpPrinter
    /// <summary>
    /// Sends to one IP and port fixed at construction; each call opens and drops its own TcpClient.
    /// </summary>
    public class AndroidTcpIpPrinter
    {
        private string _printerIp;
        private int _printerPort;

        public AndroidTcpIpPrinter(string printerIp, int printerPort = 9100)
        {
            _printerIp = printerIp;
            _printerPort = printerPort;
        }

        /// <summary>
        /// Returns true once all bytes are written and flushed to the socket stream. A connect
        /// slower than 3 s, a refused connection or a write error all yield false. The stream is
        /// disposed before the client because using declarations are disposed in reverse order.
        /// </summary>
        public async Task<bool> SendBytes(byte[] data)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                client.ReceiveTimeout = 3000;
                client.SendTimeout = 3000;

                // Use ConnectAsync with timeout protection
                var connectTask = client.ConnectAsync(_printerIp, _printerPort);
                var timeoutTask = Task.Delay(3000);

                if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask)
                {
                    Logger.Info("TCP/IP connection timeout");
                    return false;
                }

                // Re-await to get exception if connection failed
                await connectTask;

                using var stream = client.GetStream();
                await stream.WriteAsync(data, 0, data.Length);
                await stream.FlushAsync();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"TCP/IP Send failed: {ex.Message}");
                return false;
            }
        }

        public static byte[] PreprocessAndDecodeCommands(string receiptText)
        {
            return ImageProcessor.ProcessReceiptWithImages(receiptText);
        }

        /// <summary>
        /// Sends the decoded text in one write, without the chunking and pauses the Bluetooth path
        /// uses.
        /// </summary>
        public async Task<bool> PrintText(string text)
        {
            var data = PreprocessAndDecodeCommands(text);
            return await SendBytes(data);
        }

        public async Task<bool> PrintQrCode(string data)
        {
            try
            {
                var qrCommand = EscPosHelper.BuildQrCode(data);
                return await SendBytes(qrCommand);
            }
            catch (Exception ex)
            {
                Logger.Error($"QR code print failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> PrintTestPage()
        {
            try
            {
                var testPage = EscPosHelper.BuildTestPage();
                return await SendBytes(testPage);
            }
            catch (Exception ex)
            {
                Logger.Error($"Test page print failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only opens and closes a connection and sends nothing. WaitAsync throws TimeoutException
        /// after 3 s, which the bare catch turns into false like any other failure.
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                client.ReceiveTimeout = 3000;
                await client.ConnectAsync(_printerIp, _printerPort).WaitAsync(TimeSpan.FromMilliseconds(3000));
                client.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    #endregion


    #region PdfToBitmap
    public static class PdfToBitmap
    {
        /// <summary>
        /// Renders each page of the PDF at pdfPath into a new white-backed bitmap of the page's own
        /// Width by Height. A page that fails is logged and skipped, so the list can be shorter
        /// than PageCount. Errors opening the file or creating the renderer are not caught here and
        /// reach the caller. The returned bitmaps are not disposed here, so the caller holds them.
        /// </summary>
        public static List<global::Android.Graphics.Bitmap> RenderPdf(string pdfPath)
        {
            var bitmaps = new List<global::Android.Graphics.Bitmap>();

            using (var file = new Java.IO.File(pdfPath))
            {
                using (var fileDescriptor = ParcelFileDescriptor.Open(file, ParcelFileMode.ReadOnly))
                {
                    if (fileDescriptor == null)
                    {
                        Logger.Error("Failed to open PDF file");
                        return bitmaps;
                    }

                    var renderer = new PdfRenderer(fileDescriptor);
                    try
                    {
                        for (int i = 0; i < renderer.PageCount; i++)
                        {
                            try
                            {
                                using (var page = renderer.OpenPage(i))
                                {
                                    // CreateBitmap throws for a zero width or height, so such
                                    // pages are skipped before it is called.
                                    if (page == null || page.Width <= 0 || page.Height <= 0)
                                        continue;

                                    // Falls back to Rgb565 only if the Argb8888 value comes back
                                    // null.
                                    var bitmap = global::Android.Graphics.Bitmap.CreateBitmap(
                                        page.Width, page.Height,
                                        global::Android.Graphics.Bitmap.Config.Argb8888 ?? global::Android.Graphics.Bitmap.Config.Rgb565);

                                    if (bitmap == null)
                                        continue;

                                    // A new bitmap is transparent; PdfRenderer draws only the page's content
                                    bitmap.EraseColor(global::Android.Graphics.Color.White);
                                    page.Render(bitmap, null, null, PdfRenderMode.ForDisplay);
                                    bitmaps.Add(bitmap);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Error rendering page {i}: {ex.Message}");
                            }
                        }

                        return bitmaps;
                    }
                    finally
                    {
                        renderer?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Thresholds a bitmap into a [row, column] matrix where 1 marks a dark pixel and 0 a light
        /// one. Gray is the plain mean of R, G and B with alpha ignored, so a transparent pixel
        /// (all channels zero) counts as dark; RenderPdf's white fill keeps page backgrounds at 0.
        /// Example: (200, 100, 50) averages to 116 and becomes 1, while any gray of 128 or above
        /// becomes 0.
        /// </summary>
        public static byte[,] BitmapToMono(global::Android.Graphics.Bitmap bmp)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            byte[,] matrix = new byte[height, width];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pixel = bmp.GetPixel(x, y);
                    int gray = (global::Android.Graphics.Color.GetRedComponent(pixel) +
                                global::Android.Graphics.Color.GetGreenComponent(pixel) +
                                global::Android.Graphics.Color.GetBlueComponent(pixel)) / 3;

                    // Convert to 1-bit: threshold at 128
                    matrix[y, x] = (byte)(gray < 128 ? 1 : 0);
                }
            }

            return matrix;
        }
    }
    #endregion

    #region PrinterDeviceScanner
    public static class PrinterDeviceScanner
    {
        public class DiscoveredDevice
        {
            public string Name { get; set; } = "";
            public string Address { get; set; } = "";
            public string Type { get; set; } = ""; // "Bluetooth" or "Network"
            /// <summary>
            /// Any Type other than "Bluetooth" gets the network icon.
            /// </summary>
            public string DisplayName => Type == "Bluetooth"
                ? $"📱 {Name} ({Address})"
                : $"🌐 {Name} ({Address})";
        }

        /// <summary>
        /// Starts both scans before awaiting either, so they run concurrently. Bluetooth results
        /// come first, then network ones, and duplicates are not merged. Reading Result cannot
        /// block here, because WhenAll has already completed both tasks and each scanner catches
        /// its own exceptions.
        /// </summary>
        public static async Task<List<DiscoveredDevice>> ScanAllDevices()
        {
            var allDevices = new List<DiscoveredDevice>();

            // Scan Bluetooth devices
            var bluetoothTask = ScanBluetoothDevices();

            // Scan Network printers
            var networkTask = ScanNetworkPrinters();

            await Task.WhenAll(bluetoothTask, networkTask);

            allDevices.AddRange(bluetoothTask.Result);
            allDevices.AddRange(networkTask.Result);

            Logger.Info($"Total devices found: {allDevices.Count}");
            return allDevices;
        }

        /// <summary>
        /// Lists only devices already bonded with the adapter; no discovery is started. Returns an
        /// empty list if permission stays denied after one request, or if the adapter is missing or
        /// off. Results are sorted by Name.
        /// </summary>
        public static async Task<List<DiscoveredDevice>> ScanBluetoothDevices()
        {
            var devices = new List<DiscoveredDevice>();

            try
            {
                // Check permission
                var status = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<BluetoothPermissions>();
                // Asks the user only when the current status is not already Granted.
                if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
                {
                    status = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<BluetoothPermissions>();
                }

                if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
                {
                    return devices;
                }

                var adapter = BluetoothAdapter.DefaultAdapter;
                if (adapter == null || !adapter.IsEnabled)
                    return devices;

                var bondedDevices = adapter.BondedDevices;
                if (bondedDevices != null)
                {
                    foreach (var device in bondedDevices)
                    {
                        devices.Add(new DiscoveredDevice
                        {
                            Name = device.Name ?? "Unknown Device",
                            Address = device.Address ?? "",
                            Type = "Bluetooth"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Bluetooth scan error: {ex.Message}");
            }

            return devices.OrderBy(d => d.Name).ToList();
        }

        public static async Task<List<DiscoveredDevice>> ScanNetworkPrinters()
        {
            var printers = new List<DiscoveredDevice>();

            try
            {
                // Get local IP range
                string localIP = GetLocalIPAddress();
                if (string.IsNullOrEmpty(localIP))
                {
                    Logger.Info("No local IP found");
                    return printers;
                }

                // Get network prefix
                string prefix = localIP.Substring(0, localIP.LastIndexOf('.'));
                Logger.Info($"Scanning {prefix}.x for network printers...");

                var tasks = new List<Task>();
                // Probes finish on pool threads, so adds to the shared list go through this lock,
                // since List is not safe for concurrent writes.
                var lockObj = new object();

                // Common printer IPs
                int[] commonIPs = { 100, 101, 102, 103, 104, 105, 110, 150, 200, 201 };

                foreach (int lastOctet in commonIPs)
                {
                    string ip = $"{prefix}.{lastOctet}";
                    tasks.Add(Task.Run(async () =>
                    {
                        if (await IsPortOpen(ip, 9100, 300))
                        {
                            lock (lockObj)
                            {
                                printers.Add(new DiscoveredDevice
                                {
                                    Name = $"Printer {ip}",
                                    Address = ip,
                                    Type = "Network"
                                });
                            }
                            Logger.Info($"✓ Found network printer at {ip}");
                        }
                    }));
                }

                await Task.WhenAll(tasks);
                Logger.Info($"Network scan complete: {printers.Count} printers found");
            }
            catch (Exception ex)
            {
                Logger.Error($"Network scan error: {ex.Message}");
            }

            return printers;
        }

        /// <summary>
        /// True only when the connect finishes before the timeout and the client reports Connected.
        /// A refused connect completes first but faulted, so Connected is false. On timeout the
        /// using disposes the client while the connect may still be pending.
        /// </summary>
        private static async Task<bool> IsPortOpen(string host, int port, int timeoutMs)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                var connectTask = client.ConnectAsync(host, port);
                var timeoutTask = Task.Delay(timeoutMs);

                var completed = await Task.WhenAny(connectTask, timeoutTask);
                return completed == connectTask && client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry that does not start with 127., or
        /// an empty string if none is found or the lookup throws; ScanNetworkPrinters treats empty
        /// as no network.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            try
            {
                foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        string ipStr = ip.ToString();
                        if (!ipStr.StartsWith("127."))
                        {
                            return ipStr;
                        }
                    }
                }
            }
            catch { }
            return "";
        }
    }
    #endregion
}
