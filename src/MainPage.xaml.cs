using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SyveRen.Utilities;
using SyveRen.Platforms.Android;

namespace SyveRen;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Set before the one-second delay, so later appearances, such as returning from the settings
    /// modal, never start a second load.
    /// </summary>
    private bool _hasLoadedUrl = false;
    private string _currentLanguage = "pt";

    public MainPage()
    {
        InitializeComponent();
        // The language is read here and again in OnAppearing, so a language changed in settings
        // updates the loading text when this page shows again.
        _currentLanguage = Preferences.Get("AppLanguage", "pt");
        UpdateLoadingText();
        Logger.Info("MainPage constructor");
    }

    private void UpdateLoadingText()
    {
        var text = LocalizationHelper.GetText("Initializing", _currentLanguage);
        if (LoadingText != null)
        {
            LoadingText.Text = text;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Logger.Info("MainPage OnAppearing");

        // Subscribe to navigation events
        WebViewNavigationEvents.LoadingHidden += OnLoadingHidden;
        // These subscriptions are undone in OnDisappearing; without that, the static events would
        // keep this page alive and call into it while it is hidden.
        WebViewNavigationEvents.NavigationError += OnNavigationError;

        _currentLanguage = Preferences.Get("AppLanguage", "pt");
        UpdateLoadingText();

        if (!_hasLoadedUrl)
        {
            _hasLoadedUrl = true;
            LoadingOverlay.IsVisible = true;

            // Wait for WebView to be ready
            await Task.Delay(1000);

            LoadUrl();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        WebViewNavigationEvents.LoadingHidden -= OnLoadingHidden;
        WebViewNavigationEvents.NavigationError -= OnNavigationError;
    }

    private void OnLoadingHidden(object? sender, EventArgs e)
    {
        HideLoadingOverlay();
    }

    private void OnNavigationError(object? sender, string url)
    {
        ShowNavigationError(url);
    }

    private async void LoadUrl()
    {
        var url = Preferences.Get("LastUrl", "").Trim();

        Logger.Info("=== LoadUrl ===");
        Logger.Info("URL: " + url);

        if (string.IsNullOrEmpty(url))
        {
            LoadingOverlay.IsVisible = false;
            await Navigation.PushModalAsync(new SettingsPage());
            return;
        }

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        Logger.Info("Final URL: " + url);

        MainWebView.Source = new UrlWebViewSource { Url = url };
    }

    public void HideLoadingOverlay()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LoadingOverlay.IsVisible = false;
            Logger.Info("Loading overlay hidden");
        });
    }

    public void ShowNavigationError(string url)
    {
        // Load a white page in WebView to replace the failed content
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // If the handler is not attached yet, or the platform view is not an Android
                // WebView, the cast yields null and no blank page is loaded.
                var platformWebView = MainWebView.Handler?.PlatformView as Android.Webkit.WebView;
                if (platformWebView != null)
                {
                    const string whitePageHtml = "<html><body style='background-color:white;margin:0;padding:0;'></body></html>";
                    platformWebView.LoadData(whitePageHtml, "text/html", "UTF-8");
                    Logger.Info("Loaded white page for error");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error loading white page", ex);
            }
        });

        // Hide loading overlay
        HideLoadingOverlay();

        // Show error dialog with action
        var language = Preferences.Get("AppLanguage", "pt");
        // The texts are resolved on the calling thread, before the dialog is queued to the main
        // thread.
        var errorTitle = LocalizationHelper.GetText("NavigationError", language);
        var errorMessage = LocalizationHelper.GetText("NavigationErrorMessage", language);
        var openSettings = LocalizationHelper.GetText("OpenSettings", language);
        var cancel = LocalizationHelper.GetText("Cancel", language);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(100);

            var action = await this.DisplayAlert(errorTitle,
                $"{errorMessage}\n\nURL: {url}",
                openSettings,
                cancel);

            // DisplayAlert returns true only for the accept button, which is labelled with the
            // localized "OpenSettings" text.
            if (action)
            {
                await Navigation.PushModalAsync(new SettingsPage());
            }
        });
    }

    private async void OnSettingsButtonTapped(object? sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new SettingsPage());
    }
}
