// Stand-in for the templating of Silverlight for Windows Phone's Control (DefaultStyleKey, Template,
// ApplyTemplate, OnApplyTemplate, GetTemplateChild) and ControlTemplate. A control whose DefaultStyleKey is a
// type takes, when it has no Template of its own, the Template setter of the Style for that type in the
// type's assembly's embedded Themes/generic.xaml. Applying the template (ApplyTemplate, or when the control
// is loaded) builds the template's tree, whose x:Name parts are in a name scope of their own, makes it the
// control's child and calls OnApplyTemplate, where GetTemplateChild finds the parts. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows.Controls
{
    public partial class Control
    {
        FrameworkElement _templateRoot;
        ControlTemplate _appliedTemplate;

        public Control()
        {
            Loaded += (s, e) => ApplyTemplate();
        }

        protected object DefaultStyleKey { get; set; }

        /// <summary>Builds the template's tree (once per template); true when it did.</summary>
        public bool ApplyTemplate()
        {
            if (Template == null && DefaultStyleKey is Type key)
                Template = ControlTemplate.Default(key);
            if (Template == null || Template == _appliedTemplate)
                return false;
            _appliedTemplate = Template;
            Adopt(_templateRoot, false);
            _templateRoot = Template.LoadContent() as FrameworkElement;
            Adopt(_templateRoot);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object child = null;
            _templateRoot?.NameScope.TryGetValue(childName, out child);
            return child as DependencyObject;
        }

        internal override IEnumerable<object> LogicalChildren { get { if (_templateRoot != null) yield return _templateRoot; } }
    }

    public partial class ControlTemplate
    {
        const string GenericXaml = "Themes/generic.xaml";

        readonly XamlLoader _loader;
        readonly XElement _content;

        public ControlTemplate() { }

        internal ControlTemplate(XamlLoader loader, XElement content)
        {
            _loader = loader;
            _content = content;
        }

        public Type TargetType { get; set; }

        /// <summary>A new tree of the template's content (its x:Names in the root's name scope).</summary>
        internal DependencyObject LoadContent() => _loader?.LoadTemplate(_content) as DependencyObject;

        /// <summary>The Template setter of the Style whose TargetType is the type, in its assembly's Themes/generic.xaml.</summary>
        internal static ControlTemplate Default(Type type)
        {
            XElement dictionary;
            using (var stream = XamlLoader.OpenResource(type.Assembly, GenericXaml))
            {
                if (stream == null)
                    return null;
                dictionary = XDocument.Load(stream, LoadOptions.SetLineInfo).Root;
            }
            foreach (var style in dictionary.Elements().Where(e => e.Name.LocalName == "Style" && Names(e, (string)e.Attribute("TargetType"), type)))
            {
                var setter = style.Elements().FirstOrDefault(e => e.Name.LocalName == "Setter" && (string)e.Attribute("Property") == "Template");
                var template = setter?.Elements().FirstOrDefault(e => e.Name.LocalName == "Setter.Value")?.Elements().FirstOrDefault(e => e.Name.LocalName == "ControlTemplate");
                if (template != null)
                    return new ControlTemplate(XamlLoader.For(null, type.Assembly, GenericXaml), template.Elements().FirstOrDefault()) { TargetType = type };
            }
            return null;
        }

        /// <summary>Whether a XAML type name ("prefix:Name", or "Name" of the presentation namespace) is the type.</summary>
        static bool Names(XElement at, string typeName, Type type)
        {
            if (typeName == null)
                return false;
            int colon = typeName.IndexOf(':');
            string name = typeName.Substring(colon + 1);
            string ns = (colon < 0 ? at.GetDefaultNamespace() : at.GetNamespaceOfPrefix(typeName.Substring(0, colon)))?.NamespaceName ?? "";
            if (!ns.StartsWith("clr-namespace:"))
                return type.Name == name;
            return ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name == type.FullName;
        }
    }
}
