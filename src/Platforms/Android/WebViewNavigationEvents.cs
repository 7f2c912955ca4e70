/*
 * Static relay through which Android WebView code announces that the loading indicator was hidden
 * or that navigation to a URL failed; the sender is always null.
 */
using System;

namespace SyveRen.Platforms.Android
{
    /// <summary>
    /// Eventos compartilhados para navegação WebView
    /// </summary>
    public static class WebViewNavigationEvents
    {
        public static event EventHandler? LoadingHidden;
        public static event EventHandler<string>? NavigationError;

        public static void OnLoadingHidden()
        {
            LoadingHidden?.Invoke(null, EventArgs.Empty);
        }

        public static void OnNavigationError(string url)
        {
            NavigationError?.Invoke(null, url);
        }
    }
}
