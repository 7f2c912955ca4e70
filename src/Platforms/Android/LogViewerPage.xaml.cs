/*
 * Shows the text returned by Logger in a scrollable label, with buttons to refresh, clear and
 * close, all labelled in the language stored under the "AppLanguage" preference ("pt" when unset).
 * The constructor and OnAppearing both re-read that preference, relabel the controls and reload
 * the text, so a modal opened again reflects a changed language and new entries. Clearing asks for
 * confirmation, calls Logger.ClearLogs and then reloads. Closing pops the modal stack, so the page
 * expects to be shown modally. Relabelling errors are sent to Logger, while loading errors are
 * written into the label itself.
 */
using Microsoft.Maui.Controls;
using SyveRen.Utilities;

namespace SyveRen;

public partial class LogViewerPage : ContentPage
{
    /// <summary>
    /// Language code that selects both the translation tables here and the LocalizationHelper texts
    /// used by LoadLogs.
    /// </summary>
    private string _currentLanguage = "pt";

    public LogViewerPage()
    {
        InitializeComponent();
        // Read before ApplyLanguage and LoadLogs, which both depend on it.
        _currentLanguage = Preferences.Get("AppLanguage", "pt");
        ApplyLanguage();
        LoadLogs();
    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Check language again when page becomes visible (when modal is opened again)
        _currentLanguage = Preferences.Get("AppLanguage", "pt");
        ApplyLanguage();
        // Reloading here picks up entries written while the page was not visible.
        LoadLogs();
    }
    
    private void ApplyLanguage()
    {
        try
        {
            // The table is rebuilt on each call. A key missing from the chosen language would
            // throw KeyNotFoundException, which the catch below logs, leaving the controls with
            // their earlier text.
            var translations = new Dictionary<string, Dictionary<string, string>>
            {
                { "pt", new Dictionary<string, string>
                    {
                        { "Title", "Registo de eventos" },
                        { "Refresh", "Atualizar" },
                        { "Clear", "Limpar" },
                        { "Close", "Fechar" },
                        { "ConfirmClear", "Confirmar Limpeza" },
                        { "ClearMessage", "Tem certeza que remover todos os registos de eventos?" },
                        { "Yes", "Sim" },
                        { "No", "Não" },
                        { "Cleared", "Todos os registos de eventos foram removidos" }
                    }
                },
                { "en", new Dictionary<string, string>
                    {
                        { "Title", "Event Log" },
                        { "Refresh", "Refresh" },
                        { "Clear", "Clear" },
                        { "Close", "Close" },
                        { "ConfirmClear", "Confirm Clear" },
                        { "ClearMessage", "Are you sure you want to remove all logs?" },
                        { "Yes", "Yes" },
                        { "No", "No" },
                        { "Cleared", "Logs removed!" }
                    }
                },
                { "es", new Dictionary<string, string>
                    {
                        { "Title", "Registro de eventos" },
                        { "Refresh", "Actualizar" },
                        { "Clear", "Limpiar" },
                        { "Close", "Cerrar" },
                        { "ConfirmClear", "Confirmar Limpieza" },
                        { "ClearMessage", "¿Está seguro de que desea eliminar todos los registros de eventos?" },
                        { "Yes", "Sí" },
                        { "No", "No" },
                        { "Cleared", "Todos los registros de eventos han sido eliminados" }
                    }
                }
            };
            
            // An unknown code such as "fr" falls back to the Portuguese texts.
            var lang = translations.ContainsKey(_currentLanguage) ? translations[_currentLanguage] : translations["pt"];
            
            // Each named control is set only if it exists, so one missing control does not stop
            // the others from being labelled.
            if (HeaderLabel != null)
                HeaderLabel.Text = lang["Title"];
            
            if (RefreshButton != null)
                RefreshButton.Text = lang["Refresh"];
                
            if (ClearButton != null)
                ClearButton.Text = lang["Clear"];
                
            if (CloseButton != null)
                CloseButton.Text = lang["Close"];
            
            // Reuses the "Title" text so the page title matches the header label.
            Title = lang["Title"];
        }
        catch (Exception ex)
        {
            Logger.Error($"ApplyLanguage error: {ex.Message}");
        }
    }

    private void LoadLogs()
    {
        try
        {
            var logs = Logger.GetLogsReversed();
            if (LogLabel != null)
            {
                // Three cases follow: null or empty text shows a localized placeholder, text
                // starting with "ERROR:" is treated as an error report, and anything else is shown
                // as is.
                if (string.IsNullOrEmpty(logs))
                {
                    LogLabel.Text = LocalizationHelper.GetText("NoLogsAvailable", _currentLanguage);
                }
                else if (logs.StartsWith("ERROR:"))
                {
                    // Replace strips every "ERROR: " occurrence, not only the prefix. For example,
                    // "ERROR: file locked" passes "file locked" into the localized error format.
                    LogLabel.Text = LocalizationHelper.GetTextFormatted("ErrorLoadingLogs", _currentLanguage, logs.Replace("ERROR: ", ""));
                }
                else
                {
                    LogLabel.Text = logs;
                }
            }

            // Scroll to top to show newest entries
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // The scroll is posted to the main thread and runs after LoadLogs returns. The 100
                // ms wait comes before it.
                await Task.Delay(100);
                if (LogScrollView != null)
                    await LogScrollView.ScrollToAsync(0, 0, false);
            });
        }
        catch (Exception ex)
        {
            // Any exception from reading or displaying the logs ends up here as a localized error
            // message in the label, not as a crash.
            if (LogLabel != null)
                LogLabel.Text = LocalizationHelper.GetTextFormatted("ErrorLoadingLogs", _currentLanguage, ex.Message);
        }
    }

    private void OnRefreshClicked(object? sender, EventArgs e)
    {
        LoadLogs();
    }

    /// <summary>
    /// This has its own translation table, separate from ApplyLanguage. Its "pt" and "es"
    /// confirmation titles are worded differently from the ones there.
    /// </summary>
    private async void OnClearClicked(object? sender, EventArgs e)
    {
        var translations = new Dictionary<string, Dictionary<string, string>>
        {
            { "pt", new Dictionary<string, string>
                {
                    { "ConfirmClear", "Confirma remoção dos registos de eventos" },
                    { "ClearMessage", "Tem certeza que deseja remover todos os registos de eventos?" },
                    { "Yes", "Sim" },
                    { "No", "Não" },
                    { "Cleared", "Todos os registos de eventos foram removidos" }
                }
            },
            { "en", new Dictionary<string, string>
                {
                    { "ConfirmClear", "Confirm Clear" },
                    { "ClearMessage", "Are you sure you want to remove all logs?" },
                    { "Yes", "Yes" },
                    { "No", "No" },
                    { "Cleared", "Logs removed" }
                }
            },
            { "es", new Dictionary<string, string>
                {
                    { "ConfirmClear", "Confirma eliminación del registro de eventos" },
                    { "ClearMessage", "¿Está seguro de que desea eliminar todos los registros de eventos?" },
                    { "Yes", "Sí" },
                    { "No", "No" },
                    { "Cleared", "¡Todos los registros de eventos han sido eliminados!" }
                }
            }
        };
        
        var lang = translations.ContainsKey(_currentLanguage) ? translations[_currentLanguage] : translations["pt"];
        // DisplayAlert returns true only when the accept ("Yes") button is chosen. Cancelling
        // leaves the logs untouched.
        var confirm = await DisplayAlert(lang["ConfirmClear"], lang["ClearMessage"], lang["Yes"], lang["No"]);
        if (confirm)
        {
            Logger.ClearLogs();
            // The "✓" title and "OK" button are not translated. LoadLogs then refreshes the label
            // to show the cleared state.
            await DisplayAlert("✓", lang["Cleared"], "OK");
            LoadLogs();
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Removes the topmost modal page from the navigation stack.
        await Navigation.PopModalAsync();
    }
}
