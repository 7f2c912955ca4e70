// Stand-in for .NET MAUI Essentials: Preferences, FileSystem, AppInfo, MainThread, Platform and Permissions.
using System.Text.Json;
using StandIn;

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Phone.AppFolder("files");

        public static string CacheDirectory => Phone.AppFolder("cache");
    }

    // Kept in a JSON file in the app's folder, as Android keeps shared preferences.
    public static class Preferences
    {
        private static readonly object _lock = new();

        private static string FilePath => Path.Combine(Phone.AppFolder("shared_prefs"), "preferences.json");

        /// <summary>
        /// Any type that System.Text.Json can read is accepted, whereas MAUI's Preferences supports
        /// only a fixed set of simple types and throws NotSupportedException for others.
        /// </summary>
        public static T Get<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                return Read().TryGetValue(key, out var value) ? value.Deserialize<T>() ?? defaultValue : defaultValue;
            }
        }

        public static void Set<T>(string key, T value)
        {
            lock (_lock)
            {
                var values = Read();
                values[key] = JsonSerializer.SerializeToElement(value);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        private static Dictionary<string, JsonElement> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new()
            : new();
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public interface IAppInfo
    {
        string VersionString { get; }
        string BuildString { get; }
    }

    // Reads the ApplicationDisplayVersion and ApplicationVersion that the app's build stamps on its assembly.
    public class AppInfo : IAppInfo
    {
        public static IAppInfo Current { get; } = new AppInfo();

        public string VersionString => Phone.AppMetadata("ApplicationDisplayVersion");

        public string BuildString => Phone.AppMetadata("ApplicationVersion");
    }

    // The stand-in has no separate UI thread: each action runs on the calling thread.
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => action();

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
    }

    public static class Platform
    {
        public static Android.App.Activity? CurrentActivity { get; internal set; }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            internal abstract PermissionStatus Check();
            internal abstract PermissionStatus Request();
        }

        // Denied until requested; a request grants only what the app's AndroidManifest.xml declares.
        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => Array.Empty<(string, bool)>();

            internal override PermissionStatus Check() =>
                RequiredPermissions.All(p => Phone.GrantedPermissions.Contains(p.androidPermission))
                    ? PermissionStatus.Granted : PermissionStatus.Denied;

            internal override PermissionStatus Request()
            {
                foreach (var (permission, _) in RequiredPermissions)
                {
                    if (Phone.DeclaredPermissions.Contains(permission))
                        Phone.GrantedPermissions.Add(permission);
                }
                return Check();
            }
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(new TPermission().Check());

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(new TPermission().Request());
    }
}
