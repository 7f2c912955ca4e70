// Stand-in for the .NET Android bindings of the app model: Application, Activity and its Window, Build, Toast,
// Java.Lang, the attributes the app carries, MAUI's MauiApplication and MauiAppCompatActivity, and the resource designer.
// The window keeps its flags and bars as state that the phone's screen shows.
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using StandIn;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) { }
    }

    public static class JavaSystem
    {
        // Ends the process, as System.exit does on Android.
        public static void Exit(int status) => Environment.Exit(status);
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) => Name = name;

        public string Name { get; }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            // An Android 14 device.
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }

        public bool MainLauncher { get; set; }

        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Content.Context
    {
        public virtual void OnCreate() { }
    }

    public class Activity : Content.Context
    {
        public Views.Window? Window { get; } = new();

        protected virtual void OnCreate(Bundle? savedInstanceState) { }

        protected virtual void OnResume() { }

        public virtual void OnWindowFocusChanged(bool hasFocus) { }

        // The stand-in keeps no task list; the app ends its process next.
        public void FinishAndRemoveTask() { }

        /// <summary>
        /// The action runs at once on the calling thread; Android runs it at once only when called
        /// on the UI thread and otherwise posts it to that thread's queue.
        /// </summary>
        public void RunOnUiThread(Action action) => action();

        // The lifecycle calls that Android makes.
        internal void PerformCreate() => OnCreate(null);

        internal void PerformResume() => OnResume();
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400 }

    [Flags]
    public enum SoftInput { StateAlwaysHidden = 3 }

    [Flags]
    public enum SystemUiFlags
    {
        HideNavigation = 2,
        Fullscreen = 4,
        LayoutStable = 0x100,
        LayoutHideNavigation = 0x200,
        LayoutFullscreen = 0x400,
        Immersive = 0x800,
        ImmersiveSticky = 0x1000
    }

    [Flags]
    public enum StatusBarVisibility { Visible = 0 }

    public enum WindowInsetsControllerBehavior { ShowTransientBarsBySwipe = 2 }

    public class WindowInsets
    {
        public static class Type
        {
            public static int StatusBars() => 1;

            public static int NavigationBars() => 2;
        }
    }

    public interface IWindowInsetsController
    {
        int SystemBarsBehavior { get; set; }

        void Hide(int types);
    }

    public class View : Java.Lang.Object
    {
        public StatusBarVisibility SystemUiVisibility { get; set; }
    }

    public class Window : Java.Lang.Object
    {
        private readonly InsetsControllerState _insets = new();

        public View DecorView { get; } = new();

        public IWindowInsetsController? InsetsController => _insets;

        internal WindowManagerFlags Flags { get; private set; }

        internal SoftInput SoftInputMode { get; private set; }

        internal bool DecorFitsSystemWindows { get; private set; } = true;

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);

        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;

        public void SetDecorFitsSystemWindows(bool decorFitsSystemWindows) => DecorFitsSystemWindows = decorFitsSystemWindows;

        /// <summary>
        /// Describes the window's flags, bars and soft input mode in words, which Android's
        /// Window.ToString does not; there it gives the Java object's class and hash.
        /// </summary>
        public override string ToString()
        {
            var hidden = _insets.Hidden;
            var parts = new List<string>
            {
                (Flags & WindowManagerFlags.Fullscreen) != 0 ? "fullscreen" : "not fullscreen",
                (hidden & WindowInsets.Type.StatusBars()) != 0 ? "status bars hidden" : "status bars shown",
                (hidden & WindowInsets.Type.NavigationBars()) != 0 ? "navigation bars hidden" : "navigation bars shown"
            };
            if (_insets.SystemBarsBehavior == (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe)
                parts.Add("a swipe shows them for a moment");
            if (!DecorFitsSystemWindows)
                parts.Add("content behind the bars");
            if (SoftInputMode != 0)
                parts.Add("soft input " + SoftInputMode);
            return string.Join(", ", parts);
        }

        private class InsetsControllerState : IWindowInsetsController
        {
            public int Hidden { get; private set; }

            public int SystemBarsBehavior { get; set; }

            public void Hide(int types) => Hidden |= types;
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;
        private readonly ToastLength _duration;

        private Toast(string text, ToastLength duration)
        {
            _text = text;
            _duration = duration;
        }

        public static Toast? MakeText(Content.Context? context, string text, ToastLength duration) => new(text, duration);

        public void Show() => Phone.ShowToast(_text, _duration == ToastLength.Long ? 3.5 : 2);
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

        public static MauiApplication? Current { get; private set; }

        public IServiceProvider Services { get; private set; } = null!;

        protected abstract Hosting.MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            Services = CreateMauiApp().Services;
            Services.GetRequiredService<Controls.Application>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        // Shows the window that the app creates.
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Controls.Application.Current!.OpenWindow();
        }
    }
}
