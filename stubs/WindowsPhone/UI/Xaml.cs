// Stand-in for Silverlight's run-time XAML reader (Application.LoadComponent): builds the element tree,
// registers x:Names, sets attributes and property elements, resolves {StaticResource} and {Binding},
// wires event attributes to the root's methods, and keeps DataTemplates to build per item.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows.Xaml
{
    internal static class XamlLoader
    {
        private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes",
            "System.Windows.Documents", "System.Windows.Data", "System.Windows.Input", "System.Windows.Navigation"
        };
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        private class Context
        {
            public object Root;
            public FrameworkElement ScopeOwner;
            public Dictionary<string, object> Names = new Dictionary<string, object>();
            public List<ResourceDictionary> Resources = new List<ResourceDictionary>();
        }

        public static void Load(object component, Stream xaml)
        {
            XElement root = XDocument.Load(xaml).Root;
            Context ctx = new Context { Root = component, ScopeOwner = component as FrameworkElement };
            if (ctx.ScopeOwner != null) ctx.ScopeOwner.NameScope = ctx.Names;
            Build(root, component, ctx);
        }

        public static object LoadTemplate(DataTemplate template)
        {
            Context ctx = new Context { Root = template.Root, Resources = new List<ResourceDictionary>(template.Scope) };
            object o = Build(template.Markup, null, ctx);
            FrameworkElement fe = o as FrameworkElement;
            if (fe != null) fe.NameScope = ctx.Names;
            return o;
        }

        public static Type ResolveType(XName name)
        {
            string key = name.ToString();
            Type t;
            lock (types)
            {
                if (types.TryGetValue(key, out t)) return t;
            }
            string ns = name.NamespaceName;
            IEnumerable<string> candidates = ns.StartsWith("clr-namespace:", StringComparison.Ordinal)
                ? new[] { ns.Substring("clr-namespace:".Length).Split(';')[0] }
                : PresentationNamespaces;
            foreach (string c in candidates)
            {
                foreach (Assembly a in AssemblyLoadContext.GetLoadContext(typeof(XamlLoader).Assembly).Assemblies)
                {
                    t = a.GetType(c + "." + name.LocalName);
                    if (t != null)
                    {
                        lock (types)
                        {
                            types[key] = t;
                        }
                        return t;
                    }
                }
            }
            throw new InvalidOperationException("XAML: unknown type " + key);
        }

        private static object Build(XElement el, object obj, Context ctx)
        {
            if (obj == null) obj = Activator.CreateInstance(ResolveType(el.Name), true);
            if (obj is Storyboard) ((Storyboard)obj).NameScopeOwner = ctx.ScopeOwner;
            DataTemplate template = obj as DataTemplate;
            if (template != null)
            {
                template.Markup = el.Elements().FirstOrDefault();
                template.Root = ctx.Root;
                template.Scope = new List<ResourceDictionary>(ctx.Resources);
                return obj;
            }
            foreach (XAttribute a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                string ns = a.Name.NamespaceName, local = a.Name.LocalName;
                if (ns == XamlNs || (ns.Length == 0 && local == "Name" && obj is FrameworkElement))
                {
                    if (local == "Name") Register(a.Value, obj, ctx);
                    continue;
                }
                // Attributes in these designer namespaces are always skipped, and mc:Ignorable is
                // never read, whereas Silverlight uses that attribute to decide which namespaces
                // to ignore.
                if (ns.StartsWith("http://schemas.microsoft.com/expression", StringComparison.Ordinal) || ns.StartsWith("http://schemas.openxmlformats.org", StringComparison.Ordinal)) continue;
                int dot = local.IndexOf('.');
                if (dot > 0)
                {
                    Type owner = ResolveType(XName.Get(local.Substring(0, dot), ns.Length == 0 ? el.GetDefaultNamespace().NamespaceName : ns));
                    SetAttached(obj, owner, local.Substring(dot + 1), Value(a.Value, ctx), ctx);
                }
                else
                {
                    SetMember(obj, local, a.Value, ctx);
                }
            }
            FrameworkElement fe = obj as FrameworkElement;
            bool pushed = fe != null && fe.HasResources;
            if (pushed) ctx.Resources.Add(fe.Resources);
            foreach (XNode node in el.Nodes())
            {
                XText text = node as XText;
                if (text != null && !(node is XComment))
                {
                    // Only the ends of the text are trimmed. Runs of spaces and line breaks inside
                    // it are kept, whereas XAML collapses each such run to a single space.
                    if (text.Value.Trim().Length > 0) AddContent(obj, text.Value.Trim());
                    continue;
                }
                XElement child = node as XElement;
                if (child == null) continue;
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddContent(obj, Build(child, null, ctx));
                    continue;
                }
                string prop = child.Name.LocalName.Substring(dot + 1);
                Type owner = ResolveType(XName.Get(child.Name.LocalName.Substring(0, dot), child.Name.NamespaceName));
                if (prop == "Resources")
                {
                    ResourceDictionary dict = (ResourceDictionary)obj.GetType().GetProperty("Resources").GetValue(obj, null);
                    if (!pushed)
                    {
                        ctx.Resources.Add(dict);
                        pushed = true;
                    }
                    foreach (XElement r in child.Elements())
                    {
                        object value = Build(r, null, ctx);
                        // An entry with neither x:Key nor x:Name gets no key here, unlike
                        // Silverlight, which keys a Style like that by its TargetType.
                        XAttribute key = r.Attribute(XName.Get("Key", XamlNs)) ?? r.Attribute(XName.Get("Name", XamlNs));
                        dict[key.Value] = value;
                    }
                }
                else if (!owner.IsAssignableFrom(obj.GetType()))
                {
                    SetAttached(obj, owner, prop, Build(child.Elements().First(), null, ctx), ctx);
                }
                else
                {
                    PropertyInfo p = Property(obj.GetType(), prop);
                    object current = p.GetValue(obj, null);
                    if (current is IList && (p.GetSetMethod() == null || !(current is UIElement)))
                    {
                        foreach (XElement item in child.Elements()) ((IList)current).Add(Build(item, null, ctx));
                    }
                    else
                    {
                        p.SetValue(obj, ConvertValue(Build(child.Elements().First(), null, ctx), p.PropertyType), null);
                    }
                }
            }
            if (pushed) ctx.Resources.RemoveAt(ctx.Resources.Count - 1);
            return obj;
        }

        private static void Register(string name, object obj, Context ctx)
        {
            ctx.Names[name] = obj;
            FrameworkElement fe = obj as FrameworkElement;
            if (fe != null) fe.Name = name;
        }

        private static PropertyInfo Property(Type type, string name)
        {
            PropertyInfo p = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == name);
            if (p == null) throw new InvalidOperationException("XAML: " + type.Name + " has no property " + name);
            return p;
        }

        private static void AddContent(object parent, object child)
        {
            ContentPropertyAttribute cp = (ContentPropertyAttribute)Attribute.GetCustomAttribute(parent.GetType(), typeof(ContentPropertyAttribute), true);
            if (cp == null) throw new InvalidOperationException("XAML: " + parent.GetType().Name + " takes no content");
            PropertyInfo p = Property(parent.GetType(), cp.Name);
            object current = p.GetValue(parent, null);
            if (current is IList && !(child is IList))
            {
                ((IList)current).Add(child);
            }
            else
            {
                p.SetValue(parent, ConvertValue(child, p.PropertyType), null);
            }
        }

        private static void SetMember(object obj, string name, string text, Context ctx)
        {
            EventInfo evt = obj.GetType().GetEvent(name);
            if (evt != null)
            {
                MethodInfo handler = ctx.Root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (handler == null) throw new InvalidOperationException("XAML: no handler " + text);
                evt.AddEventHandler(obj, Delegate.CreateDelegate(evt.EventHandlerType, ctx.Root, handler));
                return;
            }
            object value = Value(text, ctx);
            if (value is Binding)
            {
                ((FrameworkElement)obj).SetBinding(DependencyProperty.Find(obj.GetType(), name), (Binding)value);
                return;
            }
            PropertyInfo p = Property(obj.GetType(), name);
            if (p.GetSetMethod() != null)
            {
                p.SetValue(obj, ConvertValue(value, p.PropertyType), null);
            }
            else
            {
                DependencyProperty dp = DependencyProperty.Find(obj.GetType(), name);
                ((DependencyObject)obj).SetValue(dp, ConvertValue(value, dp.PropertyType));
            }
        }

        private static void SetAttached(object obj, Type owner, string name, object value, Context ctx)
        {
            MethodInfo setter = owner.GetMethod("Set" + name, BindingFlags.Public | BindingFlags.Static);
            if (setter != null)
            {
                setter.Invoke(null, new[] { obj, ConvertValue(value, setter.GetParameters()[1].ParameterType) });
                return;
            }
            DependencyProperty dp = DependencyProperty.Find(owner, name);
            if (dp == null) throw new InvalidOperationException("XAML: no attached property " + owner.Name + "." + name);
            ((DependencyObject)obj).SetValue(dp, ConvertValue(value, dp.PropertyType));
        }

        /// <summary>An attribute's value: the text itself, or what its markup extension gives.</summary>
        private static object Value(string text, Context ctx)
        {
            if (text.StartsWith("{}", StringComparison.Ordinal)) return text.Substring(2);
            if (!text.StartsWith("{", StringComparison.Ordinal)) return text;
            string inner = text.Substring(1, text.Length - 2).Trim();
            int sp = inner.IndexOf(' ');
            string kind = sp < 0 ? inner : inner.Substring(0, sp);
            string rest = sp < 0 ? "" : inner.Substring(sp + 1).Trim();
            if (kind == "x:Null") return null;
            if (kind == "StaticResource") return Lookup(rest, ctx);
            // Any other markup extension, such as TemplateBinding or RelativeSource, throws here,
            // whereas Silverlight supports those.
            if (kind != "Binding") throw new InvalidOperationException("XAML: unsupported " + text);
            Binding b = new Binding();
            foreach (string arg in SplitArgs(rest))
            {
                int eq = arg.IndexOf('=');
                if (eq < 0)
                {
                    b.Path = new PropertyPath(arg);
                    continue;
                }
                string key = arg.Substring(0, eq).Trim(), val = arg.Substring(eq + 1).Trim();
                // Only Path and Converter are read. Mode, ConverterParameter, ElementName and any
                // other Binding settings are skipped without an error, whereas Silverlight applies
                // them to the binding.
                if (key == "Path") b.Path = new PropertyPath(val);
                else if (key == "Converter") b.Converter = (IValueConverter)Value(val, ctx);
            }
            return b;
        }

        private static IEnumerable<string> SplitArgs(string s)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}') depth--;
                else if (s[i] == ',' && depth == 0)
                {
                    yield return s.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            if (s.Trim().Length > 0) yield return s.Substring(start).Trim();
        }

        private static object Lookup(string key, Context ctx)
        {
            for (int i = ctx.Resources.Count - 1; i >= 0; i--)
            {
                if (ctx.Resources[i].ContainsKey(key)) return ctx.Resources[i][key];
            }
            if (Application.Current != null && Application.Current.Resources.ContainsKey(key)) return Application.Current.Resources[key];
            if (Theme.Resources.ContainsKey(key)) return Theme.Resources[key];
            throw new InvalidOperationException("XAML: no resource " + key);
        }

        public static object ConvertValue(object value, Type t)
        {
            if (value == null) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(value)) return value;
            Type under = Nullable.GetUnderlyingType(t);
            if (under != null) return ConvertValue(value, under);
            string s = value as string;
            if (s == null) return t.IsPrimitive ? Convert.ChangeType(value, t, CultureInfo.InvariantCulture) : value;
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(double)) return s == "Auto" ? double.NaN : double.Parse(s, inv);
            if (t == typeof(int) || t == typeof(bool) || t == typeof(long) || t == typeof(byte)) return Convert.ChangeType(s, t, inv);
            if (t == typeof(Thickness))
            {
                double[] n = s.Split(',', ' ').Where(x => x.Length > 0).Select(x => double.Parse(x, inv)).ToArray();
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (t == typeof(Color)) return ParseColor(s);
            if (typeof(Brush).IsAssignableFrom(t)) return new SolidColorBrush(ParseColor(s));
            if (typeof(ImageSource).IsAssignableFrom(t)) return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            if (t == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            if (t == typeof(FontFamily)) return new FontFamily(s);
            if (t == typeof(FontWeight)) return typeof(FontWeights).GetProperty(s).GetValue(null, null);
            if (t == typeof(GridLength))
            {
                if (s == "Auto") return GridLength.Auto;
                if (s.EndsWith("*", StringComparison.Ordinal)) return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), inv), GridUnitType.Star);
                return new GridLength(double.Parse(s, inv), GridUnitType.Pixel);
            }
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(s, inv);
            if (t == typeof(Duration)) return s == "Automatic" ? Duration.Automatic : new Duration(TimeSpan.Parse(s, inv));
            if (t == typeof(KeyTime)) return KeyTime.FromTimeSpan(TimeSpan.Parse(s, inv));
            if (t == typeof(PropertyPath)) return new PropertyPath(s);
            // The text is always looked up in the presentation namespace, so a prefixed name such
            // as local:Foo is not mapped through its namespace declaration as Silverlight would
            // map it.
            if (t == typeof(Type)) return ResolveType(XName.Get(s, PresentationNs));
            throw new InvalidOperationException("XAML: cannot make a " + t.Name + " from \"" + s + "\"");
        }

        private static Color ParseColor(string s)
        {
            if (!s.StartsWith("#", StringComparison.Ordinal)) return (Color)typeof(Colors).GetProperty(s).GetValue(null, null);
            string hex = s.Substring(1);
            if (hex.Length == 6) hex = "FF" + hex;
            uint v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }
}
