// Stand-in for Silverlight's property system and basic value types (System.Windows): dependency
// properties with local, style, animated and inherited values, bindings, and change callbacks.
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        internal object DefaultValue;
        internal bool HasDefault;
        internal PropertyChangedCallback Callback;

        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
            Callback = propertyChangedCallback;
        }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            HasDefault = true;
            Callback = propertyChangedCallback;
        }
    }

    public sealed class DependencyProperty
    {
        private static readonly Dictionary<string, DependencyProperty> byName = new Dictionary<string, DependencyProperty>();

        internal string Name;
        internal Type PropertyType;
        internal Type OwnerType;
        internal PropertyMetadata Metadata;
        internal bool Inherits;
        internal bool AffectsMeasure;
        internal bool AffectsParentMeasure;

        public static readonly object UnsetValue = new object();

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            DependencyProperty dp = new DependencyProperty
            {
                Name = name,
                PropertyType = propertyType,
                OwnerType = ownerType,
                Metadata = typeMetadata ?? new PropertyMetadata(null)
            };
            if (!dp.Metadata.HasDefault)
            {
                dp.Metadata.DefaultValue = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            }
            lock (byName)
            {
                byName[ownerType.FullName + "." + name] = dp;
            }
            return dp;
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Register(name, propertyType, ownerType, defaultMetadata);
        }

        internal static DependencyProperty Reg(string name, Type type, Type owner, object defaultValue, bool measure = false, bool inherits = false, PropertyChangedCallback callback = null)
        {
            DependencyProperty dp = Register(name, type, owner, new PropertyMetadata(defaultValue, callback));
            dp.AffectsMeasure = measure;
            dp.Inherits = inherits;
            return dp;
        }

        internal static DependencyProperty Find(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                System.Reflection.FieldInfo f = t.GetField(name + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (f != null && f.FieldType == typeof(DependencyProperty)) return (DependencyProperty)f.GetValue(null);
            }
            return null;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> local = new Dictionary<DependencyProperty, object>();
        private Dictionary<DependencyProperty, object> styled;
        private Dictionary<DependencyProperty, KeyValuePair<object, object>> animated;
        internal Dictionary<DependencyProperty, BindingExpression> Bindings;

        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get { return System.Windows.Threading.Dispatcher.Current; }
        }

        /// <summary>The object inherited values come from (the parent element).</summary>
        internal virtual DependencyObject InheritanceParent
        {
            get { return null; }
        }

        /// <summary>The objects that inherit values from this one.</summary>
        internal virtual IEnumerable<DependencyObject> InheritanceChildren
        {
            get { yield break; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            if (animated != null && animated.TryGetValue(dp, out KeyValuePair<object, object> a)) return a.Value;
            if (local.TryGetValue(dp, out v)) return v;
            if (styled != null && styled.TryGetValue(dp, out v)) return v;
            if (dp.Inherits)
            {
                DependencyObject parent = InheritanceParent;
                if (parent != null) return parent.GetValue(dp);
            }
            return dp.Metadata.DefaultValue;
        }

        /// <summary>
        /// This stub drops any binding on dp before storing the value; in Silverlight, a TwoWay
        /// binding stays in place and passes the new value on to its source, while other bindings
        /// are replaced.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            if (Bindings != null) Bindings.Remove(dp);
            SetLocal(dp, value);
        }

        internal void SetLocal(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            local[dp] = value;
            // a storyboard that has run to its end holds its value only until a new one is set
            if (animated != null && animated.TryGetValue(dp, out KeyValuePair<object, object> a) && a.Key is Media.Animation.Storyboard && !((Media.Animation.Storyboard)a.Key).IsRunning) animated.Remove(dp);
            Changed(dp, old);
        }

        internal bool HasOwnValue(DependencyProperty dp)
        {
            return local.ContainsKey(dp) || (styled != null && styled.ContainsKey(dp)) || (animated != null && animated.ContainsKey(dp));
        }

        internal void SetStyleValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            if (styled == null) styled = new Dictionary<DependencyProperty, object>();
            styled[dp] = value;
            Changed(dp, old);
        }

        internal void SetAnimatedValue(DependencyProperty dp, object value, object owner)
        {
            object old = GetValue(dp);
            if (animated == null) animated = new Dictionary<DependencyProperty, KeyValuePair<object, object>>();
            animated[dp] = new KeyValuePair<object, object>(owner, value);
            Changed(dp, old);
        }

        internal void ClearAnimatedValue(DependencyProperty dp, object owner)
        {
            if (animated != null && animated.TryGetValue(dp, out KeyValuePair<object, object> a) && a.Key == owner)
            {
                object old = GetValue(dp);
                animated.Remove(dp);
                Changed(dp, old);
            }
        }

        internal void Changed(DependencyProperty dp, object old)
        {
            object now = GetValue(dp);
            if (Equals(old, now)) return;
            DependencyPropertyChangedEventArgs e = new DependencyPropertyChangedEventArgs(dp, old, now);
            OnPropertyChanged(e);
            if (dp.Metadata.Callback != null) dp.Metadata.Callback(this, e);
            if (dp.Inherits)
            {
                foreach (DependencyObject child in new List<DependencyObject>(InheritanceChildren))
                {
                    if (!child.HasOwnValue(dp)) child.Changed(dp, old);
                }
            }
        }

        /// <summary>Called after any effective value change, before the property's own callback.</summary>
        internal virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        internal void RefreshBindings()
        {
            if (Bindings == null) return;
            foreach (BindingExpression b in new List<BindingExpression>(Bindings.Values))
            {
                b.Refresh();
            }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public enum TextWrapping
    {
        Wrap = 1,
        NoWrap = 2
    }

    public enum TextAlignment
    {
        Center,
        Left,
        Right,
        Justify
    }

    public enum LineStackingStrategy
    {
        MaxHeight,
        BlockLineHeight
    }

    public enum GridUnitType
    {
        Auto,
        Pixel,
        Star
    }

    public struct GridLength
    {
        /// <summary>
        /// No check is made on value here, unlike Silverlight, where a negative, NaN or infinite
        /// length throws ArgumentException.
        /// </summary>
        public GridLength(double value, GridUnitType type) : this()
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }

        public static GridLength Auto
        {
            get { return new GridLength(1, GridUnitType.Auto); }
        }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Size
    {
        /// <summary>
        /// Negative sizes are accepted here and by the setters below, unlike Silverlight, where a
        /// negative width or height throws ArgumentException.
        /// </summary>
        public Size(double width, double height) : this()
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// A negative width or height is stored as given here, unlike Silverlight, where it throws
        /// ArgumentException.
        /// </summary>
        public Rect(double x, double y, double width, double height) : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this()
        {
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }

        public TimeSpan TimeSpan { get; private set; }
        public bool HasTimeSpan { get; private set; }

        public static Duration Automatic
        {
            get { return new Duration(); }
        }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public sealed class PropertyPath
    {
        public PropertyPath(object parameter)
        {
            Parameter = parameter;
            Path = parameter is DependencyProperty ? ((DependencyProperty)parameter).Name : Convert.ToString(parameter, CultureInfo.InvariantCulture);
        }

        internal object Parameter { get; private set; }

        public string Path { get; private set; }
    }
}

namespace System.Windows.Markup
{
    /// <summary>Names the property that XAML child elements go into.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
