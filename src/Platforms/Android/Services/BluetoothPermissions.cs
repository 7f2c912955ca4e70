/*
 * Supplies the Bluetooth permissions that MAUI's permission helpers check and request on Android,
 * picking the set by the device's API level.
 */
using System.Collections.Generic;
using Android;
using Android.OS;
using Microsoft.Maui.ApplicationModel;

namespace SyveRen.Platforms.Android.Services
{
    public class BluetoothPermissions : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var permissions = new List<(string, bool)>();

                // API 31 is Android 12, where BluetoothConnect and BluetoothScan replace the
                // legacy Bluetooth and BluetoothAdmin pair plus fine location.
                if ((int)Build.VERSION.SdkInt >= 31) // Android 12+
                {
                    permissions.Add((Manifest.Permission.BluetoothConnect, true));
                    permissions.Add((Manifest.Permission.BluetoothScan, true));
                }
                else // Older Android
                {
                    permissions.Add((Manifest.Permission.Bluetooth, true));
                    permissions.Add((Manifest.Permission.BluetoothAdmin, true));
                    permissions.Add((Manifest.Permission.AccessFineLocation, true));
                }

                // Every entry is marked as runtime, so the base class checks and requests each
                // one.
                return permissions.ToArray();
            }
        }
    }
}
