// Stand-in for MAUI's XAML inflation: InitializeComponent (made by stubs/XamlGenerator) builds the page's views
// at run time from its XAML. Each attribute is set where the view has such a property (looks are ignored),
// event attributes are bound to the page's handlers, and a DataTemplate reads {Binding X} from its item.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Maui.Controls.Xaml
{
    public static class XamlLoader
    {
        private static readonly XNamespace Maui = "http://schemas.microsoft.com/dotnet/2021/maui";
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";

        // Fills the root object from its XAML and gives back the objects named with x:Name.
        public static IReadOnlyDictionary<string, object> Load(object root, string xaml)
        {
            var names = new Dictionary<string, object>();
            Fill(root, XElement.Parse(xaml), root, null, names);
            return names;
        }

        private static object? Create(XElement element, object root, object? item, Dictionary<string, object>? names)
        {
            if (element.Name == X + "String")
                return element.Value;
            // Only MAUI-namespace elements matching a type in this assembly are created; others
            // give null and are skipped, whereas MAUI's XAML loader throws a XamlParseException
            // for an unknown type.
            var type = element.Name.Namespace == Maui
                ? typeof(XamlLoader).Assembly.GetType("Microsoft.Maui.Controls." + element.Name.LocalName)
                : null;
            if (type == null)
                return null;
            if (type == typeof(DataTemplate))
            {
                var content = element.Elements().First();
                return new DataTemplate(bound => (View)Create(content, root, bound, null)!);
            }
            var instance = Activator.CreateInstance(type)!;
            Fill(instance, element, root, item, names);
            return instance;
        }

        private static void Fill(object target, XElement element, object root, object? item, Dictionary<string, object>? names)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes())
            {
                var name = attribute.Name.LocalName;
                if (attribute.Name == X + "Name" && target is Element named)
                {
                    named.XName = attribute.Value;
                    if (names != null)
                        names[attribute.Value] = target;
                }
                if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace != XNamespace.None || name.Contains('.'))
                    continue;

                if (type.GetEvent(name) is { } handlerEvent)
                {
                    var handler = root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new MissingMethodException(root.GetType().Name, attribute.Value);
                    handlerEvent.AddEventHandler(target, Delegate.CreateDelegate(handlerEvent.EventHandlerType!, root, handler));
                    continue;
                }

                var property = type.GetProperty(name);
                if (property?.SetMethod?.IsPublic != true)
                    continue;
                // The item's property is read once when the template builds the view and never
                // updated, and outside a DataTemplate nothing is set; MAUI binds to the
                // BindingContext and follows changes.
                var binding = Regex.Match(attribute.Value, @"^\{Binding (\w+)\}$");
                if (binding.Success)
                {
                    if (item != null)
                        property.SetValue(target, item.GetType().GetProperty(binding.Groups[1].Value)?.GetValue(item));
                }
                else if (Convert(attribute.Value, property.PropertyType) is { } value)
                {
                    property.SetValue(target, value);
                }
            }

            foreach (var child in element.Elements())
            {
                var local = child.Name.LocalName;
                var dot = local.IndexOf('.');
                if (dot < 0)
                {
                    var content = Create(child, root, item, names);
                    if (content is View view)
                        view.Parent = target as Element;
                    if (target is Layout layout && content is View childView)
                        layout.Children.Add(childView);
                    else
                        type.GetProperty("Content")?.SetValue(target, content);
                    continue;
                }

                // A property element: its values are added to a list property, or set.
                var property = type.GetProperty(local[(dot + 1)..]);
                if (property == null)
                    continue;
                foreach (var value in child.Elements().Select(e => Create(e, root, item, names)).Where(v => v != null))
                {
                    if (value is View view)
                        view.Parent = target as Element;
                    if (property.SetMethod?.IsPublic == true)
                        property.SetValue(target, value);
                    else if (property.GetValue(target) is IList list)
                        list.Add(value);
                }
            }
        }

        private static object? Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.TryParse(type, text, out var value) ? value : null;
            if (type == typeof(bool))
                return bool.TryParse(text, out var flag) ? flag : null;
            if (type == typeof(int))
                return int.TryParse(text, CultureInfo.InvariantCulture, out var number) ? number : null;
            // Unparsable text or other types give null, so the attribute is dropped, where MAUI
            // uses type converters and throws.
            return null;
        }
    }
}
