// Stand-in for the Android phone that runs the app: its launcher, app storage, Bluetooth settings, screen,
// touches and dialogs. These are the host's calls, used by stubs/Device and by the tests alike.
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Application = Microsoft.Maui.Controls.Application;

namespace StandIn
{
    public enum DialogKind { Alert, Prompt, ActionSheet }

    // A request on the screen (alert, prompt or action sheet) that the user answers.
    public sealed class Dialog
    {
        internal Dialog(DialogKind kind, string title, string? message, string? cancel, params string[] buttons)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Cancel = cancel;
            Buttons = buttons;
        }

        public DialogKind Kind { get; }

        public string Title { get; }

        public string? Message { get; }

        public string? Cancel { get; }

        public IReadOnlyList<string> Buttons { get; }

        public string? Placeholder { get; init; }

        public string? InitialValue { get; init; }

        public Keyboard? Keyboard { get; init; }

        internal TaskCompletionSource<string?> Result { get; } = new();

        public override string ToString()
        {
            var text = new StringBuilder($"┌ {Kind}: {Title}\n");
            foreach (var line in (Message ?? "").Split('\n'))
                text.Append("│ ").Append(line).Append('\n');
            if (Kind == DialogKind.Prompt)
                text.Append($"│ [{InitialValue}] (placeholder: {Placeholder}{(Keyboard != null ? $", {Keyboard} keyboard" : "")})\n");
            var buttons = Cancel == null ? Buttons : Buttons.Append(Cancel);
            return text.Append("└ ").Append(string.Join(" ", buttons.Select(b => $"[{b}]"))).ToString();
        }
    }

    public static class Phone
    {
        private static readonly object Sync = new();
        private static readonly List<Dialog> Dialogs = new();
        private static readonly List<(string Text, DateTime Until)> ShownToasts = new();
        private static readonly List<string> Console = new();
        private static Assembly? _app;
        private static string? _appName;

        // The device's data folder: each app keeps its files, cache and preferences in a folder of its own there.
        public static string DataRoot { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "stubs-device");

        // Bonded Bluetooth devices, each reached on a 127.0.0.1 port; null when the phone has no Bluetooth.
        internal static IReadOnlyList<(string Name, string Mac, int Port)>? BluetoothDevices { get; private set; }

        internal static HashSet<string> DeclaredPermissions { get; } = new();

        internal static HashSet<string> GrantedPermissions { get; } = new();

        public static IReadOnlyList<string> Toasts
        {
            get { lock (Sync) return ShownToasts.Select(t => t.Text).ToList(); }
        }

        public static IReadOnlyList<string> ConsoleLines
        {
            get { lock (Sync) return Console.ToList(); }
        }

        public static Dialog? Dialog
        {
            get { lock (Sync) return Dialogs.FirstOrDefault(); }
        }

        // Null: a phone without Bluetooth; else an enabled adapter with these bonded devices.
        public static void SetBluetooth(params (string Name, string Mac, int Port)[]? bondedDevices)
            => BluetoothDevices = bondedDevices?.ToList();

        // Android's "clear storage": empties each app's files, cache and preferences.
        public static void ClearAppData()
        {
            if (!Directory.Exists(DataRoot))
                return;
            foreach (var folder in Directory.GetDirectories(DataRoot).SelectMany(Directory.GetDirectories))
            {
                foreach (var file in Directory.GetFiles(folder))
                    File.Delete(file);
                foreach (var dir in Directory.GetDirectories(folder))
                    Directory.Delete(dir, true);
            }
        }

        internal static string AppFolder(string name)
        {
            var folder = Path.Combine(DataRoot, _appName ?? throw new InvalidOperationException("No app is installed"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string AppMetadata(string key) => _app?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";

        // Installs the app: its folder, and the permissions its AndroidManifest.xml declares.
        public static void Install(Assembly app)
        {
            _app = app;
            _appName = app.GetName().Name;
            DeclaredPermissions.Clear();
            using var manifest = app.GetManifestResourceStream("AndroidManifest.xml");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (var permission in manifest == null ? Enumerable.Empty<XElement>() : XDocument.Load(manifest).Descendants("uses-permission"))
                DeclaredPermissions.Add((string?)permission.Attribute(android + "name") ?? "");
        }

        // Starts the installed app as Android does: its Application, then the activity marked MainLauncher.
        // A run still going is ended first; its dialogs are gone, unanswered.
        public static void Launch()
        {
            var app = _app ?? throw new InvalidOperationException("No app is installed");
            Application.Current?.Quit();
            lock (Sync)
            {
                Dialogs.Clear();
                ShownToasts.Clear();
                Console.Clear();
            }

            var types = app.GetTypes();
            var applicationType = types.Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            var activityType = types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            OnPhone(() =>
            {
                var application = (Android.App.Application)Activator.CreateInstance(applicationType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)!;
                application.OnCreate();

                var activity = (Activity)Activator.CreateInstance(activityType)!;
                Platform.CurrentActivity = activity;
                activity.PerformCreate();
                activity.PerformResume();
                activity.OnWindowFocusChanged(true);
            });
        }

        internal static Task<string?> Ask(Dialog dialog)
        {
            lock (Sync)
                Dialogs.Add(dialog);
            return dialog.Result.Task;
        }

        // Answers the dialog shown: a button's text, or the text for a prompt; an empty answer cancels.
        public static void Answer(string? text)
        {
            Dialog dialog;
            string? result;
            lock (Sync)
            {
                dialog = Dialogs.FirstOrDefault() ?? throw new InvalidOperationException("No dialog is shown");
                if (string.IsNullOrEmpty(text) || text == dialog.Cancel)
                    result = dialog.Kind == DialogKind.Prompt ? null : dialog.Cancel;
                else if (dialog.Kind == DialogKind.Prompt || dialog.Buttons.Contains(text))
                    result = text;
                else
                    throw new ArgumentException($"The dialog has no button \"{text}\"");
                Dialogs.RemoveAt(0);
            }
            // The TaskCompletionSource runs continuations inline, so app code awaiting the dialog
            // goes on inside this call on the touch's thread, not later on a main thread.
            OnPhone(() => dialog.Result.SetResult(result));
        }

        /// <summary>
        /// Each toast keeps its own end time from when it was added, so several can show at once,
        /// unlike Android, which shows toasts one after another.
        /// </summary>
        internal static void ShowToast(string text, double seconds)
        {
            lock (Sync)
                ShownToasts.Add((text, DateTime.Now.AddSeconds(seconds)));
        }

        internal static void WriteConsole(string line)
        {
            lock (Sync)
                Console.Add(line);
        }

        // Hides one page and shows another in its place, as MAUI does on navigation.
        internal static void Switch(Page? hidden, Page? shown, Microsoft.Maui.Controls.Window window)
        {
            hidden?.SendDisappearing();
            if (shown == null)
                return;
            shown.Window = window;
            var handlers = MauiApplication.Current?.Services.GetService<IMauiHandlersCollection>();
            foreach (var view in Descendants(shown, visibleOnly: false))
            {
                if (view.Handler == null && handlers?.CreateHandler(view.GetType()) is IViewHandler handler)
                {
                    view.Handler = handler;
                    handler.SetVirtualView(view);
                }
            }
            shown.SendAppearing();
        }

        internal static void Disconnect(Microsoft.Maui.Controls.Window window)
        {
            foreach (var page in window.ModalStack.Prepend(window.Page).OfType<Page>())
            {
                foreach (var view in Descendants(page, visibleOnly: false))
                    view.Handler?.DisconnectHandler();
            }
        }

        // App code runs as on the phone, without the caller's SynchronizationContext.
        private static T OnPhone<T>(Func<T> touch)
        {
            var caller = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return touch();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(caller);
            }
        }

        private static void OnPhone(Action touch) => OnPhone(() =>
        {
            touch();
            return 0;
        });

        private static Page? TopPage => Application.Current?.Windows.FirstOrDefault()?.Top;

        /// <summary>
        /// Only these containers are walked, so views inside a ContentView, Frame or any other
        /// container not listed here are neither shown by Screen nor found by touches, though a
        /// phone would show them.
        /// </summary>
        private static IEnumerable<View> Children(Element element) => element switch
        {
            ContentPage page => page.Content == null ? [] : [page.Content],
            Layout layout => layout.Children,
            Border border => border.Content == null ? [] : [border.Content],
            ScrollView scroll => scroll.Content == null ? [] : [scroll.Content],
            CollectionView list when list.ItemViews.Count > 0 => list.ItemViews.Select(i => i.View),
            CollectionView { EmptyView: View empty } => [empty],
            _ => []
        };

        private static IEnumerable<View> Descendants(Element element, bool visibleOnly)
        {
            foreach (var child in Children(element).ToList())
            {
                if (visibleOnly && !child.IsVisible)
                    continue;
                yield return child;
                foreach (var view in Descendants(child, visibleOnly))
                    yield return view;
            }
        }

        private static string? ShownText(View view) => view switch
        {
            Label label => label.Text,
            Button button => button.Text,
            Entry entry => entry.Text,
            _ => null
        };

        // The N-th visible view on the top page named so in XAML, or showing this text.
        private static T Find<T>(string target, int nth = 1) where T : View
        {
            lock (Sync)
            {
                if (Dialogs.Count > 0)
                    throw new InvalidOperationException("A dialog is shown: answer it first");
            }
            var page = TopPage ?? throw new InvalidOperationException("Nothing is shown");
            return Descendants(page, visibleOnly: true)
                .Where(v => v.XName == target || ShownText(v) == target)
                .OfType<T>().ElementAtOrDefault(nth - 1)
                ?? throw new ArgumentException($"No {typeof(T).Name} shows \"{target}\"" + (nth > 1 ? $" (#{nth})" : ""));
        }

        // Taps a button, or a view with a tap gesture (or what it holds), by x:Name or by the text it shows.
        public static void Tap(string target, int nth = 1)
        {
            for (Element? element = Find<View>(target, nth); element != null; element = element.Parent)
            {
                if (element is Button button)
                {
                    OnPhone(button.SendClicked);
                    return;
                }
                if (element is View { GestureRecognizers.Count: > 0 } view)
                {
                    OnPhone(() => view.GestureRecognizers.ToList().ForEach(g => g.SendTapped(view)));
                    return;
                }
            }
            throw new ArgumentException($"\"{target}\" can't be tapped");
        }

        /// <summary>
        /// Text is set in one step: the Entry gets no focus and no keyboard appears, as they would
        /// when typing on a phone.
        /// </summary>
        public static void Type(string entry, string text) => Find<Entry>(entry).Text = text;

        public static void Toggle(string switchName)
        {
            var toggle = Find<Switch>(switchName);
            toggle.IsToggled = !toggle.IsToggled;
        }

        // Picks a Picker entry by its text or its number (from 1).
        public static void Pick(string picker, string item)
        {
            var view = Find<Picker>(picker);
            var index = int.TryParse(item, out var number) ? number - 1 : view.Items.IndexOf(item);
            if (index < 0 || index >= view.Items.Count)
                throw new ArgumentException($"No entry \"{item}\"");
            OnPhone(() => view.SelectedIndex = index);
        }

        // Selects a CollectionView item by its number (from 1) or by a text that it shows.
        public static void Select(string collection, string item)
        {
            var view = Find<CollectionView>(collection);
            var items = view.ItemViews;
            var chosen = int.TryParse(item, out var number) && number >= 1 && number <= items.Count
                ? items[number - 1]
                : items.FirstOrDefault(i => Descendants(i.View, true).Prepend(i.View).Any(v => ShownText(v) == item));
            OnPhone(() => view.Select(chosen.Item ?? throw new ArgumentException($"No item \"{item}\"")));
        }

        // Runs a script in the page that the app's WebView shows, as the page's own script would.
        public static string RunScript(string code)
        {
            var window = Application.Current?.Windows.FirstOrDefault() ?? throw new InvalidOperationException("Nothing is shown");
            var webView = window.ModalStack.Prepend(window.Page).OfType<Page>()
                .SelectMany(p => Descendants(p, false)).OfType<Microsoft.Maui.Controls.WebView>()
                .Select(w => w.Handler?.PlatformView).OfType<Android.Webkit.WebView>().FirstOrDefault()
                ?? throw new InvalidOperationException("No web page is shown");
            return OnPhone(() => webView.Evaluate(code));
        }

        // What the user sees: the top page's visible views, the toasts, the dialog, and the window's state.
        public static string Screen()
        {
            var page = TopPage;
            var text = new StringBuilder();
            if (page == null)
                return "(nothing shown)";
            text.Append($"── {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"")} ──\n");
            Render(page, text, "");
            lock (Sync)
            {
                foreach (var toast in ShownToasts.Where(t => t.Until > DateTime.Now))
                    text.Append($"Toast: {toast.Text}\n");
                if (Dialogs.Count > 0)
                    text.Append(Dialogs[0]).Append('\n');
            }
            return text.Append($"[window: {Platform.CurrentActivity?.Window}]").ToString();
        }

        private static void Render(Element element, StringBuilder text, string indent)
        {
            foreach (var view in Children(element).Where(v => v.IsVisible).ToList())
                Render(view, text, indent);
        }

        private static void Render(View view, StringBuilder text, string indent)
        {
            var name = view.XName == null ? "" : " " + view.XName;
            var line = view switch
            {
                Label label => $"Label{name}: {label.Text}",
                Button button => $"Button{name}: [{button.Text}]",
                Entry entry => $"Entry{name}: \"{entry.Text}\"" + (string.IsNullOrEmpty(entry.Text) ? $" (placeholder: {entry.Placeholder})" : ""),
                Picker picker => $"Picker{name}: {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")} ({string.Join(" | ", picker.Items)})",
                Switch toggle => $"Switch{name}: {(toggle.IsToggled ? "on" : "off")}",
                Image image => $"Image{name}: {image.Source}" + (File.Exists(Path.Combine(AppContext.BaseDirectory, image.Source ?? "")) ? "" : " (missing)"),
                ActivityIndicator { IsRunning: true } => $"ActivityIndicator{name}: running",
                Microsoft.Maui.Controls.WebView web => $"WebView{name}: {(web.Handler?.PlatformView as Android.Webkit.WebView)?.Url ?? "(no page)"}",
                CollectionView list => $"CollectionView{name}: {list.ItemViews.Count} items",
                _ => null
            };
            if (line != null)
                text.Append(indent).Append(line).Append('\n');
            if (view is CollectionView items && items.ItemViews.Count > 0)
            {
                for (var i = 0; i < items.ItemViews.Count; i++)
                {
                    text.Append(indent).Append($"  {i + 1}.\n");
                    Render(items.ItemViews[i].View, text, indent + "     ");
                }
                return;
            }
            Render((Element)view, text, indent);
        }
    }
}
