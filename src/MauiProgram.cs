using Microsoft.Extensions.Logging;
using SyveRen.Platforms.Android;
using SyveRen.Platforms.Android.Services;

namespace SyveRen;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()

            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.ConfigureMauiHandlers(handlers =>
        {
            // Register custom WebView handler
            handlers.AddHandler<Microsoft.Maui.Controls.WebView, MauiWebViewHandler>();

            // Ligar os eventos do WebView depois do mapeamento padrão do Source
            Microsoft.Maui.Handlers.WebViewHandler.Mapper.ModifyMapping("Source", (handler, view, action) =>
            {
                action?.Invoke(handler, view);
                MauiWebViewHandler.MapSource(handler, view);
            });

        });

#if ANDROID
    builder.Services.AddSingleton<AndroidBluetoothPrinter>();
#endif

        return builder.Build();
    }
}
