// Stand-in for Android.Bluetooth, Java.Util.UUID and Java.IO.IOException. The phone's bonded devices are set by
// StandIn.Phone.SetBluetooth; each one's RFCOMM link is a TCP connection to its port on 127.0.0.1.
using System.Net.Sockets;
using StandIn;

namespace Java.Util
{
    public sealed class UUID : Lang.Object
    {
        private readonly Guid _uuid;

        private UUID(Guid uuid) => _uuid = uuid;

        public static UUID? FromString(string uuid) => new(Guid.Parse(uuid));

        public override string ToString() => _uuid.ToString();
    }
}

namespace Java.IO
{
    public class IOException : System.Exception
    {
        public IOException(string message) : base(message) { }
    }
}

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        private BluetoothAdapter() { }

        // Null on a phone without Bluetooth.
        public static BluetoothAdapter? DefaultAdapter => Phone.BluetoothDevices == null ? null : new BluetoothAdapter();

        /// <summary>
        /// Enabled whenever the phone has Bluetooth, so the adapter here is never switched off.
        /// </summary>
        public bool IsEnabled => Phone.BluetoothDevices != null;

        public ICollection<BluetoothDevice>? BondedDevices =>
            Phone.BluetoothDevices?.Select(d => new BluetoothDevice(d.Mac, d.Name)).ToList();

        /// <summary>
        /// Any address is accepted, and null becomes an empty string, where Android throws
        /// IllegalArgumentException for an invalid address.
        /// </summary>
        public BluetoothDevice? GetRemoteDevice(string? address) => new(address ?? "", null);
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string address, string? name)
        {
            Address = address;
            Name = name;
        }

        public string? Address { get; }

        public string? Name { get; }

        /// <summary>
        /// The UUID is ignored: the link goes to the device's port, not to a service record.
        /// </summary>
        public BluetoothSocket? CreateRfcommSocketToServiceRecord(Java.Util.UUID? uuid) => new(this);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        private readonly BluetoothDevice _device;
        private readonly TcpClient _link = new();

        internal BluetoothSocket(BluetoothDevice device) => _device = device;

        public Stream? OutputStream => _link.Connected ? _link.GetStream() : null;

        // Connects to the bonded device with this address, where it is listening.
        public async Task ConnectAsync()
        {
            var device = Phone.BluetoothDevices?.FirstOrDefault(d => string.Equals(d.Mac, _device.Address, StringComparison.OrdinalIgnoreCase));
            if (device?.Mac == null)
                throw new Java.IO.IOException($"read failed, socket might closed or timeout: {_device.Address} is not in range");
            try
            {
                await _link.ConnectAsync(System.Net.IPAddress.Loopback, device.Value.Port);
            }
            catch (SocketException e)
            {
                throw new Java.IO.IOException($"read failed, socket might closed or timeout: {e.Message}");
            }
        }

        public void Close() => _link.Dispose();
    }
}
