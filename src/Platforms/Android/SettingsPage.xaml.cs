/*
 * Settings page for the app on Android. It loads the saved URL, logging flag and language from
 * Preferences into its controls, then relabels every control in the chosen language. A language
 * change is saved as soon as the picker changes. The URL and logging flag are saved only when
 * Apply is pressed, which also closes the page and installs a fresh MainPage. Cancel closes the
 * page without saving the URL or the logging flag. Other buttons open the printer and log viewer
 * pages modally, or end the app.
 */
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Application = Microsoft.Maui.Controls.Application;
using SyveRen.Utilities;

namespace SyveRen;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Holds the language used for the error alert text in OnApplyClicked. LoadSettings and
    /// OnLanguageChanged keep it in step with the saved preference.
    /// </summary>
    private string _currentLanguage = "pt";

    public SettingsPage()
    {
        InitializeComponent();
        // Must follow InitializeComponent so the named controls exist before values are put into
        // them; the null checks only skip controls that are absent.
        LoadSettings();
        LoadVersion();
    }

    private void LoadVersion()
    {
        try
        {
            var version = AppInfo.Current.VersionString;
            var build = AppInfo.Current.BuildString;
            
            if (VersionNumber != null)
            {
                // With version 1.2 and build 5 this shows "Peltetor4Browser 1.2 (5)".
                VersionNumber.Text = $"Peltetor4Browser {version} ({build})";
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Load version error: " + ex.Message);
            if (VersionNumber != null)
            {
                VersionNumber.Text = "Unknown";
            }
        }
    }

    private void LoadSettings()
{
    try
    {
        var url = Preferences.Get("LastUrl", "");
        if (UrlEntry != null)
        {
            UrlEntry.Text = url;
        }
        
        var logging = Preferences.Get("EnableLogging", false);
        if (LoggingSwitch != null)
        {
            LoggingSwitch.IsToggled = logging;
        }
        
        // Unknown codes fall back to picker index 0. The raw code is still kept and passed on, so
        // a stored "fr" shows Portuguese selected while ApplyLanguage receives "fr".
        var language = Preferences.Get("AppLanguage", "pt");
        var index = language switch
        {
            "pt" => 0,
            "en" => 1,
            "es" => 2,
            _ => 0
        };
        
        if (LanguagePicker != null)
        {
            LanguagePicker.SelectedIndex = index;
        }
        
        _currentLanguage = language;
        ApplyLanguage(language);
    }
    catch (Exception ex)
    {
        Logger.Error("Load settings error: " + ex.Message);
    }
}

    private void OnLanguageChanged(object sender, EventArgs e)
    {
        try
        {
            // A SelectedIndex of -1 means nothing is selected. A null picker makes the lifted
            // comparison false, so no preference is written in either case.
            if (LanguagePicker?.SelectedIndex >= 0)
            {
                var language = LanguagePicker.SelectedIndex switch
                {
                    0 => "pt",
                    1 => "en",
                    2 => "es",
                    _ => "pt"
                };
                
                _currentLanguage = language;
                Preferences.Set("AppLanguage", language);
                ApplyLanguage(language);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Language change error: " + ex.Message);
        }
    }

    private async void OnViewLogsClicked(object sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new LogViewerPage());
    }

    /// <summary>
    /// Each control is relabelled only if it exists. An exception is swallowed, so the controls
    /// after the failing one keep their old text.
    /// </summary>
    private void ApplyLanguage(string languageCode)
    {
        try
        {
            if (HeaderLabel != null)
                HeaderLabel.Text = LocalizationHelper.GetText("Settings", languageCode);
            
            if (UrlLabel != null)
                UrlLabel.Text = LocalizationHelper.GetText("URL", languageCode);
            
            if (UrlEntry != null)
                UrlEntry.Placeholder = LocalizationHelper.GetText("UrlPlaceholder", languageCode);
            
            if (LanguageLabel != null)
                LanguageLabel.Text = LocalizationHelper.GetText("Language", languageCode);
            
            if (LoggingLabel != null)
                LoggingLabel.Text = LocalizationHelper.GetText("EnableLogging", languageCode);
            
            if (ManagePrintersButton != null)
                ManagePrintersButton.Text = LocalizationHelper.GetText("ManagePrinters", languageCode);
            
            if (ViewLogsButton != null)
                ViewLogsButton.Text = LocalizationHelper.GetText("ViewLogs", languageCode);
            
            if (VersionLabel != null)
                VersionLabel.Text = LocalizationHelper.GetText("Version", languageCode);
            
            if (CancelButton != null)
                CancelButton.Text = LocalizationHelper.GetText("Cancel", languageCode);
            
            if (ApplyButton != null)
                ApplyButton.Text = LocalizationHelper.GetText("Apply", languageCode);
            
            if (ExitButton != null)
                ExitButton.Text = LocalizationHelper.GetText("ExitApp", languageCode);
        }
        catch
        {
        }
    }

    private async void OnManagePrintersClicked(object sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new PrinterManagementPage());
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private async void OnApplyClicked(object sender, EventArgs e)
    {
        try
        {
            var url = UrlEntry?.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(url))
            {
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    url = "https://" + url;
                }
                Preferences.Set("LastUrl", url);
            }

            if (LoggingSwitch != null)
                Preferences.Set("EnableLogging", LoggingSwitch.IsToggled);

            // A null picker or index -1 falls through to "pt". This matches the fallback in
            // OnLanguageChanged.
            var language = LanguagePicker?.SelectedIndex switch
            {
                0 => "pt",
                1 => "en",
                2 => "es",
                _ => "pt"
            };
            Preferences.Set("AppLanguage", language);

            // The modal is popped first. Then the first window's root page is replaced with a new
            // MainPage instance.
            await Navigation.PopModalAsync();
            
            if (Application.Current?.Windows.Count > 0) 
            { 
                Application.Current.Windows[0].Page = new MainPage(); 
            } 
        }
        catch (Exception ex)
        {
            // The alert uses the language last loaded or picked, not the value just saved.
            await DisplayAlert(LocalizationHelper.GetText("Error", _currentLanguage),
                ex.Message, LocalizationHelper.GetText("Ok", _currentLanguage));
        }
    }

    private void OnExitAppClicked(object sender, EventArgs e)
    {
        try
        {
            // This finishes the current Android activity and removes its task from recents. It
            // then exits the Java runtime with status 0.
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            activity?.FinishAndRemoveTask();
            
            Java.Lang.JavaSystem.Exit(0);
            
            Microsoft.Maui.Controls.Application.Current?.Quit();
        }
        catch (Exception ex)
        {
            Logger.Error("Exit error: " + ex.Message);
        }
    }
}
