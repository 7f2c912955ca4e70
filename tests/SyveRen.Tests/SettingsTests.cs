/*
 * Launches the app on a simulated phone and checks the settings page. A first run with no saved
 * URL opens settings over the main page. Values shown come from Preferences, and picking a
 * language saves and relabels at once. Apply saves, normalizes the URL and shows a fresh main
 * page, while Cancel discards edits. Settings also opens the printer and log pages.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using StandIn;
using Xunit;

namespace SyveRen.Tests;

public class SettingsTests : AppTest
{
    [Fact]
    public void FirstRunOpensSettingsOverMainPageLoadingInSavedLanguage()
    {
        Preferences.Set("AppLanguage", "en");
        Launch();
        // The main page's loading label is already in the saved language before the settings page
        // opens over it.
        Assert.Contains("Label LoadingText: Initializing...", Phone.Screen());
        See("── SettingsPage");
        Assert.Contains("Label HeaderLabel: Settings", Phone.Screen());
    }

    [Fact]
    public void MainActivityHidesStatusAndNavigationBars()
    {
        Launch();
        Assert.Contains("[window: fullscreen, status bars hidden, navigation bars hidden", Phone.Screen());
    }

    [Fact]
    public void SettingsShowSavedValuesAndVersion()
    {
        // The preferences are changed after launch but before settings opens, so the page must
        // read them when it opens rather than at app start.
        Own(LaunchOnPage("console.log('loaded');"));
        Preferences.Set("AppLanguage", "es");
        Preferences.Set("EnableLogging", true);
        ConsoleLine("loaded");
        Phone.Tap("⚙️");
        See("── SettingsPage");
        var screen = Phone.Screen();
        // The URL shown is whatever the page launched with, read back from Preferences.
        Assert.Contains($"Entry UrlEntry: \"{Preferences.Get("LastUrl", "")}\"", screen);
        Assert.Contains("Picker LanguagePicker: Español", screen);
        Assert.Contains("Switch LoggingSwitch: on", screen);
        Assert.Contains("Label HeaderLabel: Configuración", screen);
        Assert.Contains("Label VersionNumber: Peltetor4Browser 0.1 (4)", screen);
    }

    [Fact]
    public void PickingLanguageSavesItAndRelabelsAtOnce()
    {
        Launch();
        See("── SettingsPage");
        Phone.Pick("LanguagePicker", "English");
        Assert.Equal("en", Preferences.Get("AppLanguage", ""));
        Assert.Contains("Button ApplyButton: [Apply]", Phone.Screen());
        // The label changes again right away, with no Apply tap.
        Phone.Pick("LanguagePicker", "3");
        Assert.Contains("Button ApplyButton: [Aplicar]", Phone.Screen());
        Assert.Contains("Label UrlLabel: URL:", Phone.Screen());
    }

    [Fact]
    public void ApplySavesSettingsClosesAndShowsNewMainPage()
    {
        Launch();
        See("── SettingsPage");
        var firstMainPage = Application.Current!.Windows[0].Page;
        Phone.Type("UrlEntry", " 127.0.0.1:9/shop ");
        Phone.Toggle("LoggingSwitch");
        Phone.Pick("LanguagePicker", "English");
        Phone.Tap("ApplyButton");
        Assert.Equal("https://127.0.0.1:9/shop", Preferences.Get("LastUrl", ""));
        Assert.True(Preferences.Get("EnableLogging", false));
        Assert.Equal("en", Preferences.Get("AppLanguage", ""));
        Assert.StartsWith("── MainPage", Phone.Screen());
        // Apply builds a new main page instead of reusing the one the app started with.
        Assert.NotSame(firstMainPage, Application.Current.Windows[0].Page);
    }

    [Fact]
    public void ApplyKeepsOldUrlWhenFieldIsEmptyAndHttpUrlAsTyped()
    {
        Preferences.Set("LastUrl", "http://127.0.0.1:9/");
        Launch();
        // With a saved URL the launch goes to that page and only reaches settings through this
        // dialog.
        Answer("URL: http://127.0.0.1:9/", "Abrir Configurações");
        See("── SettingsPage");
        Phone.Type("UrlEntry", "");
        Phone.Tap("ApplyButton");
        // An empty field keeps the saved URL, and its http scheme is not changed to https.
        Assert.Equal("http://127.0.0.1:9/", Preferences.Get("LastUrl", ""));
    }

    [Fact]
    public void CancelClosesAndLeavesUrlAndLogging()
    {
        Launch();
        See("── SettingsPage");
        Phone.Type("UrlEntry", "127.0.0.1:9");
        Phone.Toggle("LoggingSwitch");
        Phone.Tap("CancelButton");
        Assert.StartsWith("── MainPage", Phone.Screen());
        // The typed URL and the toggled logging are both dropped, so LastUrl stays empty and
        // logging stays off.
        Assert.Equal("", Preferences.Get("LastUrl", ""));
        Assert.False(Preferences.Get("EnableLogging", false));
    }

    [Fact]
    public void ButtonsOpenManagePrintersAndViewLogs()
    {
        Launch();
        See("── SettingsPage");
        Phone.Tap("ManagePrintersButton");
        Assert.StartsWith("── PrinterManagementPage", Phone.Screen());
        Phone.Tap("CloseButton");
        Phone.Tap("ViewLogsButton");
        Assert.StartsWith("── LogViewerPage", Phone.Screen());
        Phone.Tap("CloseButton");
        // Closing each page returns to settings, so the second button is tapped on the settings
        // page again.
        Assert.StartsWith("── SettingsPage", Phone.Screen());
    }
}
