/*
 * Android application entry point, built by the runtime through the handle constructor; it
 * delegates app creation to MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Maui.Storage;

namespace SyveRen;

[Application]
public class MainApplication : MauiApplication
{

    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
