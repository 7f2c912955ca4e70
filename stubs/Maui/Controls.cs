// Stand-in for Microsoft.Maui.Controls: the views, pages, application and window that SyveRen and its XAML use.
// Views keep their state; StandIn.Phone shows them and takes the touches.
using System.Collections;
using Microsoft.Maui;
using StandIn;

namespace Microsoft.Maui.Controls
{
    public class Element
    {
        public Element? Parent { get; internal set; }

        // The x:Name given in XAML, shown on the device's screen.
        internal string? XName { get; set; }
    }

    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;

        public IViewHandler? Handler { get; internal set; }
    }

    public class View : VisualElement, IView
    {
        public IList<TapGestureRecognizer> GestureRecognizers { get; } = new List<TapGestureRecognizer>();
    }

    public class TapGestureRecognizer
    {
        public event EventHandler? Tapped;

        internal void SendTapped(View view) => Tapped?.Invoke(view, EventArgs.Empty);
    }

    public class Layout : View
    {
        public IList<View> Children { get; } = new List<View>();
    }

    public class Grid : Layout { }

    public class AbsoluteLayout : Layout { }

    public class VerticalStackLayout : Layout { }

    public class HorizontalStackLayout : Layout { }

    public class Border : View
    {
        public View? Content { get; set; }
    }

    public class ScrollView : View
    {
        public View? Content { get; set; }

        /// <summary>
        /// Does nothing and completes at once; MAUI scrolls the content to the given position.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated) => Task.CompletedTask;
    }

    public class Label : View
    {
        public string? Text { get; set; }
    }

    public class Button : View
    {
        public string? Text { get; set; }

        public object? CommandParameter { get; set; }

        public event EventHandler? Clicked;

        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class Entry : View
    {
        public string? Text { get; set; }

        public string? Placeholder { get; set; }
    }

    public class Picker : View
    {
        private int _selectedIndex = -1;

        public IList<string> Items { get; } = new List<string>();

        public int SelectedIndex
        {
            get => _selectedIndex;
            // No range check is made, so any index is stored and raises the event, whereas MAUI's
            // Picker coerces the value to the range from -1 to the last item.
            set
            {
                if (_selectedIndex == value)
                    return;
                _selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? SelectedIndexChanged;
    }

    public class Switch : View
    {
        public bool IsToggled { get; set; }
    }

    public class Image : View
    {
        public string? Source { get; set; }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
    }

    public class BoxView : View { }

    public class WebViewSource { }

    public class UrlWebViewSource : WebViewSource
    {
        public string? Url { get; set; }
    }

    public class WebView : View, IWebView
    {
        private WebViewSource? _source;

        public WebViewSource? Source
        {
            get => _source;
            set
            {
                _source = value;
                Handler?.UpdateValue(nameof(Source));
            }
        }
    }

    public enum SelectionMode { None, Single, Multiple }

    public class SelectionChangedEventArgs : EventArgs
    {
        internal SelectionChangedEventArgs(object current) => CurrentSelection = new[] { current };

        public IReadOnlyList<object> CurrentSelection { get; }
    }

    // Builds one view per item, with its {Binding ...} values read from the item.
    public class DataTemplate
    {
        internal DataTemplate(Func<object, View> create) => Create = create;

        internal Func<object, View> Create { get; }
    }

    public class CollectionView : View
    {
        private IEnumerable? _itemsSource;

        public IEnumerable? ItemsSource
        {
            get => _itemsSource;
            // Item views are built once, when the source is set, so items added to or removed from
            // the collection afterwards are not shown, unlike MAUI, which follows a collection
            // that reports its changes.
            set
            {
                var views = new List<(object, View)>();
                foreach (var item in value ?? Array.Empty<object>())
                {
                    var view = ItemTemplate?.Create(item) ?? new Label { Text = item?.ToString() };
                    view.Parent = this;
                    views.Add((item!, view));
                }
                ItemViews = views;
                _itemsSource = value;
            }
        }

        internal IReadOnlyList<(object Item, View View)> ItemViews { get; private set; } = Array.Empty<(object, View)>();

        public object? EmptyView { get; set; }

        public DataTemplate? ItemTemplate { get; set; }

        public SelectionMode SelectionMode { get; set; }

        public object? SelectedItem { get; private set; }

        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

        internal void Select(object item)
        {
            if (SelectionMode == SelectionMode.None || Equals(item, SelectedItem))
                return;
            SelectedItem = item;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(item));
        }
    }

    public interface INavigation
    {
        Task PushModalAsync(Page page);
        Task<Page?> PopModalAsync();
    }

    public class Page : VisualElement
    {
        public string? Title { get; set; }

        internal Window? Window { get; set; }

        /// <summary>
        /// Throws until the page's window is shown; in MAUI a page always has a Navigation object.
        /// </summary>
        public INavigation Navigation => Window?.Navigation ?? throw new InvalidOperationException("The page is not shown");

        protected virtual void OnAppearing() { }

        protected virtual void OnDisappearing() { }

        internal void SendAppearing() => OnAppearing();

        internal void SendDisappearing() => OnDisappearing();

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
            => await Phone.Ask(new Dialog(DialogKind.Alert, title, message, cancel, accept)) == accept;

        public Task DisplayAlert(string title, string message, string cancel)
            => Phone.Ask(new Dialog(DialogKind.Alert, title, message, cancel));

        /// <summary>
        /// The maxLength argument is ignored, so the prompt puts no limit on the text entered.
        /// </summary>
        public Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
            string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
            => Phone.Ask(new Dialog(DialogKind.Prompt, title, message, cancel, accept)
            {
                Placeholder = placeholder,
                InitialValue = initialValue,
                Keyboard = keyboard
            });

        public Task<string?> DisplayActionSheet(string? title, string? cancel, string? destruction, params string[] buttons)
            => Phone.Ask(new Dialog(DialogKind.ActionSheet, title ?? "", null, cancel,
                destruction == null ? buttons : buttons.Prepend(destruction).ToArray()));
    }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class Window
    {
        private Page? _page;

        public Window(Page page)
        {
            _page = page;
            Navigation = new ModalNavigation(this);
        }

        // Setting the page shows it in place of the one shown.
        public Page? Page
        {
            get => _page;
            set
            {
                var shown = IsShown ? Top : null;
                _page = value;
                if (IsShown)
                    Phone.Switch(shown, Top, this);
            }
        }

        internal bool IsShown { get; set; }

        internal List<Page> ModalStack { get; } = new();

        internal Page? Top => ModalStack.LastOrDefault() ?? _page;

        internal INavigation Navigation { get; }

        private class ModalNavigation : INavigation
        {
            private readonly Window _window;

            public ModalNavigation(Window window) => _window = window;

            public Task PushModalAsync(Page page)
            {
                var covered = _window.Top;
                _window.ModalStack.Add(page);
                Phone.Switch(covered, page, _window);
                return Task.CompletedTask;
            }

            public Task<Page?> PopModalAsync()
            {
                var page = _window.ModalStack.LastOrDefault();
                if (page != null)
                {
                    _window.ModalStack.RemoveAt(_window.ModalStack.Count - 1);
                    Phone.Switch(page, _window.Top, _window);
                }
                return Task.FromResult(page);
            }
        }
    }

    public class Application : Element
    {
        private readonly List<Window> _windows = new();

        public Application() => Current = this;

        public static Application? Current { get; private set; }

        public IReadOnlyList<Window> Windows => _windows;

        protected virtual Window CreateWindow(IActivationState? activationState) => throw new NotImplementedException();

        internal Window OpenWindow()
        {
            var window = CreateWindow(null);
            _windows.Add(window);
            window.IsShown = true;
            Phone.Switch(null, window.Top, window);
            return window;
        }

        // Closes the windows: the pages shown disappear and their handlers are disconnected.
        public void Quit()
        {
            foreach (var window in _windows)
            {
                var shown = window.Top;
                window.IsShown = false;
                Phone.Switch(shown, null, window);
                Phone.Disconnect(window);
            }
            _windows.Clear();
        }
    }
}

namespace Microsoft.Maui
{
    public interface IActivationState { }

    public class Keyboard
    {
        private readonly string _name;

        private Keyboard(string name) => _name = name;

        public static Keyboard Numeric { get; } = new("numeric");

        public override string ToString() => _name;
    }
}
