/*
 * Opens the log viewer from the settings page in a chosen language. The tests check that Logger
 * writes only while the EnableLogging preference is true, that the viewer lists entries newest
 * first after a refresh, and that clearing waits for a confirmation.
 */
using Microsoft.Maui.Storage;
using StandIn;
using SyveRen.Utilities;
using Xunit;

namespace SyveRen.Tests;

public class LogViewerTests : AppTest
{
    private static void OpenLogs(string language)
    {
        // The language must be set before Launch, so the pages use it.
        Preferences.Set("AppLanguage", language);
        Launch();
        See("── SettingsPage");
        Phone.Tap("ViewLogsButton");
    }

    [Fact]
    public void ShowsLogNewestFirstWrittenOnlyWhileLoggingIsOn()
    {
        // Logged before EnableLogging is set, so this entry must not appear later.
        Logger.Info("written while off");
        OpenLogs("en");
        Assert.Contains("Label LogLabel: No logs available.", Phone.Screen());
        // Logging is turned on after the viewer is already open, so new entries show only after
        // RefreshButton is tapped.
        Preferences.Set("EnableLogging", true);
        Logger.Info("first entry");
        Logger.Error("second entry", new InvalidOperationException("broken"));
        Phone.Tap("RefreshButton");
        var screen = Phone.Screen();
        // The newer error entry sits above the older info entry. An error entry adds the exception
        // message after a colon.
        Assert.True(screen.IndexOf("second entry: broken") < screen.IndexOf("first entry"), screen);
        Assert.DoesNotContain("written while off", screen);
        Assert.Contains("[ERROR  ] second entry", screen);
    }

    [Fact]
    public void ClearsOnlyAfterConfirmation()
    {
        Preferences.Set("EnableLogging", true);
        Logger.Info("old entry");
        OpenLogs("es");
        Assert.Contains("Label HeaderLabel: Registro de eventos", Phone.Screen());
        Assert.Contains("Button RefreshButton: [Actualizar]", Phone.Screen());
        Phone.Tap("ClearButton");
        // Answering "No" keeps the log, which is checked through Logger.GetLogs rather than the
        // screen.
        Answer("¿Está seguro", "No");
        Assert.Contains("old entry", Logger.GetLogs());
        // The clear button is tapped by its Spanish text this time, not by its name.
        Phone.Tap("Limpiar");
        Answer("¿Está seguro", "Sí");
        Answer("eliminados", "OK");
        Assert.DoesNotContain("old entry", Phone.Screen());
        Assert.Contains("Logs cleared", Phone.Screen());
        Phone.Tap("CloseButton");
        // Close returns to the settings page.
        Assert.StartsWith("── SettingsPage", Phone.Screen());
    }
}
