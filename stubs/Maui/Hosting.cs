// Stand-in for MAUI's app hosting: MauiApp and its builder over a real ServiceCollection, UseMauiApp,
// ConfigureFonts (recorded) and ConfigureMauiHandlers.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(IServiceProvider services) => Services = services;

        public IServiceProvider Services { get; }

        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder
    {
        internal FontCollection Fonts { get; } = new();

        internal MauiHandlersCollection Handlers { get; } = new();

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiApp Build()
        {
            Services.AddSingleton<IFontCollection>(Fonts);
            Services.AddSingleton<IMauiHandlersCollection>(Handlers);
            return new MauiApp(Services.BuildServiceProvider());
        }
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    internal class FontCollection : List<(string File, string? Alias)>, IFontCollection
    {
        public IFontCollection AddFont(string filename, string? alias = null)
        {
            Add((filename, alias));
            return this;
        }
    }

    public interface IMauiHandlersCollection
    {
        IMauiHandlersCollection AddHandler<TType, TTypeRender>()
            where TType : IElement where TTypeRender : IElementHandler, new();

        IElementHandler? CreateHandler(Type viewType);
    }

    internal class MauiHandlersCollection : IMauiHandlersCollection
    {
        private readonly Dictionary<Type, Func<IElementHandler>> _handlers = new();

        public IMauiHandlersCollection AddHandler<TType, TTypeRender>()
            where TType : IElement where TTypeRender : IElementHandler, new()
        {
            _handlers[typeof(TType)] = () => new TTypeRender();
            return this;
        }

        // The handler registered for the view's type, or for the nearest base type.
        public IElementHandler? CreateHandler(Type viewType)
        {
            for (var type = viewType; type != null; type = type.BaseType)
            {
                if (_handlers.TryGetValue(type, out var create))
                    return create();
            }
            return null;
        }
    }

    public static class HostingExtensions
    {
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection> configureDelegate)
        {
            configureDelegate(builder.Fonts);
            return builder;
        }

        public static MauiAppBuilder ConfigureMauiHandlers(this MauiAppBuilder builder, Action<IMauiHandlersCollection> configureDelegate)
        {
            configureDelegate(builder.Handlers);
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static Maui.Hosting.MauiAppBuilder UseMauiApp<TApp>(this Maui.Hosting.MauiAppBuilder builder) where TApp : Application
        {
            // MAUI registers the app as IApplication with TryAddSingleton and also adds its
            // default handlers; this stub registers it as Application with AddSingleton and adds
            // no handlers.
            builder.Services.AddSingleton<Application, TApp>();
            return builder;
        }
    }
}
