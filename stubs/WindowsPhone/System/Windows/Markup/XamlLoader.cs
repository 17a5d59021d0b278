// Stand-in for the XAML parser of Silverlight for Windows Phone (System.Windows.Markup, behind
// Application.LoadComponent and DataTemplate.LoadContent). It reads the XAML an assembly embeds: each XAML
// file is an EmbeddedResource whose resource name is its path in the app (e.g. "MainPage.xaml",
// "Helps/HelpForm.xaml"; '\' and '/' and the letter case are not told apart). It builds the element tree
// from stand-in and project types, sets the attribute values it can convert, attached properties, property
// elements and content, wires event attributes to the component's handlers and registers x:Name for
// FindName. Look-only things (styles, storyboards, templates of controls, visual states) are skipped;
// {StaticResource} takes a resource the XAML or App.xaml holds (else the attribute is skipped), {Binding} is
// kept on the element. An unknown element or property and a missing handler are errors.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Xml;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public sealed class XmlLanguage
    {
        XmlLanguage(string tag) { IetfLanguageTag = tag; }

        public string IetfLanguageTag { get; }

        public static XmlLanguage GetLanguage(string ietfLanguageTag) => new XmlLanguage(ietfLanguageTag);
    }

    internal sealed class XamlLoader
    {
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] PresentationNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows", "System.Windows.Shapes",
            "System.Windows.Media", "System.Windows.Media.Imaging", "System.Windows.Media.Animation", "System.Windows.Documents",
            "System.Windows.Data", "System.Windows.Input",
        };
        static readonly HashSet<string> Skipped = new HashSet<string>
        {
            "Storyboard", "Style", "ControlTemplate", "VisualStateManager.VisualStateGroups", "VisualStateGroup", "Triggers", "Template",
        };
        static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();

        readonly object _component;
        readonly Assembly _assembly;
        readonly string _file;
        readonly List<ResourceDictionary> _resources;
        Dictionary<string, object> _names;

        XamlLoader(object component, Assembly assembly, string file, List<ResourceDictionary> resources)
        {
            _component = component;
            _assembly = assembly;
            _file = file;
            _resources = resources;
        }

        /// <summary>Application.LoadComponent: fills the component from the XAML the uri names.</summary>
        internal static void LoadComponent(object component, Uri uri)
        {
            string path;
            var assembly = ResolveAssembly(uri.OriginalString, component.GetType().Assembly, out path);
            var root = Read(assembly, path);
            var loader = new XamlLoader(component, assembly, path, new List<ResourceDictionary>());
            loader._names = component is FrameworkElement fe ? fe.NameScope : new Dictionary<string, object>();
            if (component is FrameworkElement element)
                loader._resources.Add(element.Resources);
            loader.Fill(component, root);
            loader.Named(root, component);
            (component as FrameworkElement)?.RefreshBindings();
        }

        /// <summary>Splits "/Asm;component/Path.xaml?query" into its assembly (else the fallback) and path.</summary>
        internal static Assembly ResolveAssembly(string uri, Assembly fallback, out string path)
        {
            path = uri.Split('?', '#')[0].TrimStart('/');
            int i = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                return fallback;
            string name = path.Substring(0, i);
            path = path.Substring(i + ";component/".Length);
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
        }

        /// <summary>The embedded resource of the assembly whose name is the path (null if there is none).</summary>
        internal static Stream OpenResource(Assembly assembly, string path)
        {
            string wanted = Normalize(path);
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => Normalize(n) == wanted);
            return name == null ? null : assembly.GetManifestResourceStream(name);
        }

        static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();

        internal static XElement Read(Assembly assembly, string path)
        {
            using (var stream = OpenResource(assembly, path))
            {
                if (stream == null)
                    throw new XamlParseException($"{assembly.GetName().Name} embeds no XAML named {path}");
                return XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
            }
        }

        /// <summary>The x:Class of a XAML root, or null.</summary>
        internal static string ClassOf(XElement root) => (string)root.Attribute(XName.Get("Class", X));

        void Fill(object target, XElement element)
        {
            foreach (var attribute in element.Attributes())
                SetAttribute(target, attribute);
            var content = new List<object>();
            foreach (var child in element.Elements())
            {
                if (IsIgnored(child.Name))
                    continue;
                if (child.Name.LocalName.Contains('.'))
                    SetPropertyElement(target, child);
                else
                {
                    var value = Create(child);
                    if (value != null)
                        content.Add(value);
                }
            }
            // Text content is only trimmed at its ends, and inner runs of spaces and line breaks
            // are kept as written, where the XAML parser collapses them to one space.
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                content.Add(element.Value.Trim());
            if (content.Count > 0)
            {
                var attr = target.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
                if (attr == null)
                    throw Error(element, $"{target.GetType().Name} takes no content");
                SetValues(target, target.GetType().GetProperty(attr.Name), content, element);
            }
        }

        static bool IsIgnored(XName name)
        {
            string ns = name.NamespaceName;
            if (ns == "http://schemas.microsoft.com/expression/blend/2008" || ns == "http://schemas.openxmlformats.org/markup-compatibility/2006")
                return true;
            string local = name.LocalName;
            return Skipped.Contains(local) || Skipped.Contains(local.Substring(local.IndexOf('.') + 1));
        }

        object Create(XElement element)
        {
            var type = ResolveType(element, element.Name.NamespaceName, element.Name.LocalName);
            if (type == typeof(DataTemplate))
                return Named(element, new DataTemplate(ForTemplate(), element.Elements().FirstOrDefault(e => !IsIgnored(e.Name))));
            object value;
            try
            {
                value = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                throw Error(element, $"cannot create {type.FullName}: {(ex.InnerException ?? ex).Message}", ex);
            }
            var dictionary = (value as FrameworkElement)?.Resources;
            if (dictionary != null)
                _resources.Add(dictionary);
            try
            {
                Fill(value, element);
            }
            finally
            {
                if (dictionary != null)
                    _resources.Remove(dictionary);
            }
            return Named(element, value);
        }

        object Named(XElement element, object value)
        {
            string name = (string)element.Attribute(XName.Get("Name", X));
            if (name == null)
                return value;
            // A repeated x:Name silently replaces the earlier entry, so FindName returns the last
            // element with that name, whereas Silverlight's parser rejects a name used twice in
            // one scope.
            _names[name] = value;
            if (value is FrameworkElement fe)
                fe.Name = name;
            return value;
        }

        /// <summary>The type an element name stands for: the presentation namespace or a clr-namespace.</summary>
        Type ResolveType(XElement at, string ns, string name)
        {
            string key = ns + "|" + name;
            Type type;
            lock (TypeCache)
                if (TypeCache.TryGetValue(key, out type))
                    return type;
            IEnumerable<string> fullNames;
            if (ns == Presentation)
                fullNames = PresentationNamespaces.Select(n => n + "." + name);
            else if (ns.StartsWith("clr-namespace:"))
                fullNames = new[] { ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name };
            else
                throw Error(at, $"unknown XML namespace {ns}");
            var assemblies = new[] { typeof(XamlLoader).Assembly, _assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies()).Distinct();
            type = fullNames.SelectMany(n => assemblies.Select(a => a.GetType(n))).FirstOrDefault(t => t != null);
            if (type == null)
                throw Error(at, $"unknown element {name} ({ns})");
            lock (TypeCache)
                TypeCache[key] = type;
            return type;
        }

        void SetAttribute(object target, XAttribute attribute)
        {
            var name = attribute.Name;
            if (attribute.IsNamespaceDeclaration || name.NamespaceName == X || IsIgnored(name))
                return;
            string local = name.LocalName;
            string ns = name.NamespaceName == "" ? attribute.Parent.Name.NamespaceName : name.NamespaceName;
            if (local.Contains('.'))
            {
                var owner = ResolveType(attribute.Parent, ns == attribute.Parent.Name.NamespaceName && name.NamespaceName == "" ? Presentation : ns, local.Split('.')[0]);
                string property = local.Split('.')[1];
                if (owner.IsInstanceOfType(target) && owner.GetProperty(property) != null)
                    local = property;
                else
                {
                    if (owner.Name == "Storyboard")
                        return;
                    var setter = owner.GetMethod("Set" + property, BindingFlags.Public | BindingFlags.Static);
                    if (setter == null)
                        throw Error(attribute.Parent, $"unknown attached property {local}");
                    var value = Value(attribute, setter.GetParameters()[1].ParameterType, out bool set);
                    if (set)
                        setter.Invoke(null, new[] { target, value });
                    return;
                }
            }
            var type = target.GetType();
            var ev = type.GetEvent(local);
            if (ev != null)
            {
                WireHandler(target, ev, attribute.Value, attribute.Parent);
                return;
            }
            var prop = type.GetProperty(local);
            if (prop == null)
                throw Error(attribute.Parent, $"{type.Name} has no property {local}");
            if (attribute.Value.StartsWith("{Binding"))
            {
                (target as FrameworkElement)?.AddBinding(prop, ParseBinding(attribute.Value));
                return;
            }
            if (prop.SetMethod == null)
                throw Error(attribute.Parent, $"{type.Name}.{local} cannot be set");
            var converted = Value(attribute, prop.PropertyType, out bool ok);
            if (ok)
                prop.SetValue(target, converted);
        }

        void WireHandler(object target, EventInfo ev, string handler, XElement at)
        {
            var method = _component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == handler)
                .Select(m => Delegate.CreateDelegate(ev.EventHandlerType, _component, m, false))
                .FirstOrDefault(d => d != null);
            if (method == null)
                throw Error(at, $"{_component.GetType().Name} has no handler {handler} for {ev.Name}");
            ev.AddEventHandler(target, method);
        }

        /// <summary>An attribute's value for a property of the type (set is false when it is to be skipped).</summary>
        object Value(XAttribute attribute, Type type, out bool set)
        {
            string text = attribute.Value;
            set = true;
            if (text.StartsWith("{}"))
                return Convert(text.Substring(2), type);
            if (!text.StartsWith("{"))
            {
                try
                {
                    return Convert(text, type);
                }
                catch (Exception ex) when (!(ex is XamlParseException))
                {
                    throw Error(attribute.Parent, $"cannot convert \"{text}\" to {type.Name} for {attribute.Name.LocalName}", ex);
                }
            }
            var words = text.Trim('{', '}').Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "x:Null")
                return null;
            if (words[0] == "StaticResource" && TryResource(words[1].Trim(), out object value))
            {
                if (type.IsInstanceOfType(value))
                    return value;
                if (value is string || value.GetType().IsPrimitive)
                    return Convert(System.Convert.ToString(value, CultureInfo.InvariantCulture), type);
            }
            // A StaticResource key found nowhere, and any other markup extension, leave the
            // property unset here. Silverlight reports a missing resource as a parse error and
            // applies the other extensions.
            set = false;
            return null;
        }

        bool TryResource(string key, out object value)
        {
            for (int i = _resources.Count - 1; i >= 0; i--)
                if (_resources[i].TryGetValue(key, out value))
                    return true;
            value = null;
            return Application.Current?.Resources?.TryGetValue(key, out value) == true;
        }

        /// <summary>"{Binding Path, Converter={StaticResource X}, ConverterParameter=Y, Mode=TwoWay, ElementName=Z}".</summary>
        Binding ParseBinding(string text)
        {
            var binding = new Binding();
            string body = text.Substring("{Binding".Length, text.Length - "{Binding".Length - 1);
            foreach (var part in SplitTop(body))
            {
                int eq = part.IndexOf('=');
                string key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                string value = eq < 0 ? part : part.Substring(eq + 1).Trim();
                // Only Path, Mode, ElementName, ConverterParameter and a StaticResource Converter
                // are read. Other keys, such as Source or RelativeSource, and a Converter given
                // any other way, are dropped without an error, unlike Silverlight.
                if (key == "Path")
                    binding.Path = new PropertyPath(value);
                else if (key == "Mode")
                    binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), value);
                else if (key == "ElementName")
                    binding.ElementName = value;
                else if (key == "ConverterParameter")
                    binding.ConverterParameter = value;
                else if (key == "Converter" && value.StartsWith("{StaticResource") && TryResource(value.Substring(15).TrimEnd('}').Trim(), out object c))
                    binding.Converter = c as IValueConverter;
            }
            return binding;
        }

        static IEnumerable<string> SplitTop(string s)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || (s[i] == ',' && depth == 0))
                {
                    if (s.Substring(start, i - start).Trim().Length > 0)
                        yield return s.Substring(start, i - start).Trim();
                    start = i + 1;
                }
                else if (s[i] == '{')
                    depth++;
                else if (s[i] == '}')
                    depth--;
            }
        }

        /// <summary>A property element: Owner.Property of the target, or an attached property of Owner.</summary>
        void SetPropertyElement(object target, XElement element)
        {
            var parts = element.Name.LocalName.Split('.');
            var owner = ResolveType(element, element.Name.NamespaceName, parts[0]);
            // A storyboard is skipped (look-only), but code begins it by its x:Name: the name gets one that runs nothing.
            foreach (var storyboard in element.Elements().Where(e => e.Name.LocalName == "Storyboard"))
                Named(storyboard, new System.Windows.Media.Animation.Storyboard());
            var values = element.Elements().Where(e => !IsIgnored(e.Name)).Select(Create).Where(v => v != null).ToList();
            var prop = owner.IsInstanceOfType(target) ? target.GetType().GetProperty(parts[1]) : null;
            if (prop != null)
            {
                SetValues(target, prop, values, element);
                return;
            }
            var setter = owner.GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
            if (setter == null)
                throw Error(element, $"unknown property {element.Name.LocalName}");
            // An attached property element with zero or several values sets nothing and raises no
            // error, where Silverlight's parser rejects several values for one property.
            if (values.Count == 1)
                setter.Invoke(null, new[] { target, values[0] });
        }

        /// <summary>Sets a property to one value, or adds the values to the collection it holds.</summary>
        void SetValues(object target, PropertyInfo prop, List<object> values, XElement at)
        {
            if (prop == null)
                throw Error(at, $"{target.GetType().Name} has no such property");
            if (values.Count == 0)
                return;
            var current = prop.GetValue(target);
            if (current is ResourceDictionary dictionary)
            {
                foreach (var pair in at.Elements().Where(e => !IsIgnored(e.Name)).Zip(values, (e, v) => new { e, v }))
                    dictionary[(string)pair.e.Attribute(XName.Get("Key", X)) ?? (string)pair.e.Attribute(XName.Get("Name", X)) ?? pair.v.GetType().Name] = pair.v;
                return;
            }
            if (values.Count == 1 && prop.SetMethod != null && (prop.PropertyType.IsInstanceOfType(values[0]) || values[0] is string))
            {
                prop.SetValue(target, values[0] is string s && prop.PropertyType != typeof(object) ? Convert(s, prop.PropertyType) : values[0]);
                return;
            }
            if (current is IList list)
            {
                foreach (var v in values)
                    list.Add(v);
                return;
            }
            throw Error(at, $"{target.GetType().Name}.{prop.Name} cannot take {values.Count} value(s)");
        }

        /// <summary>Converts an attribute's text to a property's type.</summary>
        internal static object Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(double) && text.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return double.NaN;
            if (type.IsPrimitive || type == typeof(decimal))
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type == typeof(Uri))
                return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Media.ImageSource))
                return new Media.Imaging.BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            if (type == typeof(Media.FontFamily))
                return new Media.FontFamily(text);
            var parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (parse != null)
                return parse.Invoke(null, new object[] { text });
            var ctor = type.GetConstructor(new[] { typeof(string) });
            if (ctor != null)
                return ctor.Invoke(new object[] { text });
            throw new FormatException($"cannot convert \"{text}\" to {type.Name}");
        }

        Exception Error(XElement at, string message, Exception inner = null)
        {
            var line = (IXmlLineInfo)at;
            return new XamlParseException($"{_file}({line.LineNumber}): {message}", inner);
        }

        /// <summary>A loader for a template: the same component and the resources in reach where the template is.</summary>
        XamlLoader ForTemplate() => new XamlLoader(_component, _assembly, _file, new List<ResourceDictionary>(_resources));

        /// <summary>A loader for XAML read outside LoadComponent (a control's default template in Themes/generic.xaml).</summary>
        internal static XamlLoader For(object component, Assembly assembly, string file) => new XamlLoader(component, assembly, file, new List<ResourceDictionary>());

        /// <summary>A DataTemplate's content: a new tree whose handlers are the same component's.</summary>
        internal object LoadTemplate(XElement content)
        {
            if (content == null)
                return null;
            var loader = new XamlLoader(_component, _assembly, _file, new List<ResourceDictionary>(_resources)) { _names = new Dictionary<string, object>() };
            var value = loader.Create(content);
            if (value is FrameworkElement fe)
                foreach (var pair in loader._names)
                    fe.NameScope[pair.Key] = pair.Value;
            return value;
        }
    }
}

namespace System.Windows
{
    /// <summary>Stand-in for System.Windows.DataTemplate: the XAML it holds, made into a new tree per item.</summary>
    public class DataTemplate : DependencyObject
    {
        readonly Markup.XamlLoader _loader;
        readonly XElement _content;

        public DataTemplate() { }

        internal DataTemplate(Markup.XamlLoader loader, XElement content)
        {
            _loader = loader;
            _content = content;
        }

        public DependencyObject LoadContent() => _loader?.LoadTemplate(_content) as DependencyObject;
    }
}
