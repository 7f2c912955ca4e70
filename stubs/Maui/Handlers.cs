// Stand-in for MAUI's handler layer: the element and handler interfaces, property mappers, WebViewHandler
// and MauiWebViewClient. A handler is made for its view when the page is shown; a property change runs its mapping.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui
{
    public interface IElement { }

    public interface IView : IElement { }

    public interface IWebView : IView
    {
        WebViewSource? Source { get; }
    }

    public interface IElementHandler
    {
        object? PlatformView { get; }

        IElement? VirtualView { get; }

        void SetVirtualView(IElement view);

        void UpdateValue(string property);

        void DisconnectHandler();
    }

    public interface IViewHandler : IElementHandler { }

    public interface IPropertyMapper
    {
        IEnumerable<string> Keys { get; }

        void UpdateProperty(IElementHandler handler, IElement view, string key);
    }

    public class PropertyMapper<TVirtualView, TViewHandler> : IPropertyMapper
        where TVirtualView : IElement where TViewHandler : IElementHandler
    {
        private readonly Dictionary<string, Action<IElementHandler, IElement>> _mappings = new();

        public Action<TViewHandler, TVirtualView> this[string key]
        {
            set => _mappings[key] = (h, v) => value((TViewHandler)h, (TVirtualView)v);
        }

        public IEnumerable<string> Keys => _mappings.Keys;

        // Replaces a mapping; the new one is handed the one it replaces.
        public void ModifyMapping(string key, Action<TViewHandler, TVirtualView, Action<IElementHandler, IElement>?> method)
        {
            _mappings.TryGetValue(key, out var previous);
            _mappings[key] = (h, v) => method((TViewHandler)h, (TVirtualView)v, previous);
        }

        public void UpdateProperty(IElementHandler handler, IElement view, string key)
        {
            if (_mappings.TryGetValue(key, out var mapping))
                mapping(handler, view);
        }
    }
}

namespace Microsoft.Maui.Handlers
{
    public abstract class ViewHandler<TVirtualView, TPlatformView> : IViewHandler
        where TVirtualView : class, IView where TPlatformView : class
    {
        private readonly IPropertyMapper _mapper;

        protected ViewHandler(IPropertyMapper mapper) => _mapper = mapper;

        public TPlatformView PlatformView { get; private set; } = null!;

        public TVirtualView VirtualView { get; private set; } = null!;

        object? IElementHandler.PlatformView => PlatformView;

        IElement? IElementHandler.VirtualView => VirtualView;

        protected abstract TPlatformView CreatePlatformView();

        protected virtual void ConnectHandler(TPlatformView platformView) { }

        protected virtual void DisconnectHandler(TPlatformView platformView) { }

        public void SetVirtualView(IElement view)
        {
            VirtualView = (TVirtualView)view;
            PlatformView = CreatePlatformView();
            ConnectHandler(PlatformView);
            foreach (var key in _mapper.Keys.ToList())
                _mapper.UpdateProperty(this, view, key);
        }

        public void UpdateValue(string property) => _mapper.UpdateProperty(this, VirtualView, property);

        public void DisconnectHandler() => DisconnectHandler(PlatformView);
    }

    public interface IWebViewHandler : IViewHandler
    {
        new Android.Webkit.WebView PlatformView { get; }
    }

    public class WebViewHandler : ViewHandler<IWebView, Android.Webkit.WebView>, IWebViewHandler
    {
        public static PropertyMapper<IWebView, IWebViewHandler> Mapper = new()
        {
            [nameof(IWebView.Source)] = MapSource
        };

        public WebViewHandler() : base(Mapper) { }

        protected override Android.Webkit.WebView CreatePlatformView() => new();

        protected override void ConnectHandler(Android.Webkit.WebView platformView)
            => platformView.SetWebViewClient(new Platform.MauiWebViewClient(this));

        protected override void DisconnectHandler(Android.Webkit.WebView platformView) => platformView.Destroy();

        // Loads the view's URL in the platform WebView.
        public static void MapSource(IWebViewHandler handler, IWebView webView)
        {
            if (webView.Source is UrlWebViewSource { Url: { } url })
                handler.PlatformView.LoadUrl(url);
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public class MauiWebViewClient : Android.Webkit.WebViewClient
    {
        /// <summary>
        /// The handler is not kept, so the client reports no page navigation back to the view,
        /// unlike MAUI's client.
        /// </summary>
        public MauiWebViewClient(Handlers.WebViewHandler handler) { }
    }
}
