// Stand-in for Silverlight's element tree (System.Windows): UIElement and FrameworkElement with
// layout (measure/arrange on a phone screen), routed input events, name scopes, resources and styles;
// the Application object; MessageBox.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Reg("Visibility", typeof(Visibility), typeof(UIElement), Visibility.Visible, measure: true);
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Reg("Opacity", typeof(double), typeof(UIElement), 1.0);
        public static readonly DependencyProperty IsHitTestVisibleProperty = DependencyProperty.Reg("IsHitTestVisible", typeof(bool), typeof(UIElement), true);
        public static readonly DependencyProperty RenderTransformProperty = DependencyProperty.Reg("RenderTransform", typeof(Transform), typeof(UIElement), null);
        public static readonly DependencyProperty ProjectionProperty = DependencyProperty.Reg("Projection", typeof(Projection), typeof(UIElement), null);

        internal UIElement VisualParent;
        internal readonly List<UIElement> VisualChildren = new List<UIElement>();
        internal bool MeasureDirty = true;
        internal bool SubtreeDirty;
        internal Size LastAvailable = new Size(double.NaN, double.NaN);
        internal Point Offset;
        internal bool IsLoaded;

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        public bool IsHitTestVisible
        {
            get { return (bool)GetValue(IsHitTestVisibleProperty); }
            set { SetValue(IsHitTestVisibleProperty, value); }
        }

        public Transform RenderTransform
        {
            get { return (Transform)GetValue(RenderTransformProperty); }
            set { SetValue(RenderTransformProperty, value); }
        }

        public Projection Projection
        {
            get { return (Projection)GetValue(ProjectionProperty); }
            set { SetValue(ProjectionProperty, value); }
        }

        public Size DesiredSize { get; private set; }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler LostMouseCapture;
        public event KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        internal override DependencyObject InheritanceParent
        {
            get { return VisualParent; }
        }

        internal override IEnumerable<DependencyObject> InheritanceChildren
        {
            get { return VisualChildren; }
        }

        internal void AddVisualChild(UIElement child)
        {
            if (child == null) return;
            if (child.VisualParent != null && child.VisualParent != this) throw new InvalidOperationException("Element is already the child of another element.");
            child.VisualParent = this;
            VisualChildren.Add(child);
            child.OnAttached();
            InvalidateMeasure();
        }

        internal void RemoveVisualChild(UIElement child)
        {
            if (child == null || !VisualChildren.Remove(child)) return;
            child.VisualParent = null;
            LayoutManager.Unload(child);
            child.OnAttached();
            InvalidateMeasure();
        }

        /// <summary>The element moved in the tree: inherited values (data context, fonts) may have changed.</summary>
        internal void OnAttached()
        {
            RefreshBindings();
            MeasureDirty = true;
            foreach (UIElement c in VisualChildren.ToArray()) c.OnAttached();
            LayoutManager.Schedule();
        }

        public void InvalidateMeasure()
        {
            MeasureDirty = true;
            LayoutManager.Schedule();
        }

        public void InvalidateArrange()
        {
            LayoutManager.Schedule();
        }

        public void UpdateLayout()
        {
            LayoutManager.Update();
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property.AffectsMeasure) InvalidateMeasure();
            if (e.Property.AffectsParentMeasure && VisualParent != null) VisualParent.InvalidateMeasure();
            if (e.Property.Inherits && e.Property.AffectsMeasure)
            {
                foreach (UIElement c in VisualChildren) c.InvalidateMeasure();
            }
        }

        public void Measure(Size availableSize)
        {
            if (!MeasureDirty && !SubtreeDirty && availableSize.Width.Equals(LastAvailable.Width) && availableSize.Height.Equals(LastAvailable.Height)) return;
            MeasureDirty = false;
            SubtreeDirty = false;
            LastAvailable = availableSize;
            DesiredSize = Visibility == Visibility.Collapsed ? new Size() : MeasureCore(availableSize);
        }

        internal virtual Size MeasureCore(Size availableSize)
        {
            return new Size();
        }

        public void Arrange(Rect finalRect)
        {
            if (Visibility == Visibility.Collapsed)
            {
                ArrangeCore(new Rect(finalRect.X, finalRect.Y, 0, 0), true);
                return;
            }
            ArrangeCore(finalRect, false);
        }

        internal virtual void ArrangeCore(Rect finalRect, bool collapsed)
        {
            Offset = new Point(finalRect.X, finalRect.Y);
        }

        /// <summary>Raises a routed event here and on the ancestors until handled.</summary>
        internal static void Route<T>(UIElement source, Func<UIElement, Delegate> handlerOf, T args) where T : RoutedEventArgs
        {
            args.OriginalSource = source;
            for (UIElement e = source; e != null; e = e.VisualParent)
            {
                Delegate d = handlerOf(e);
                if (d != null) d.DynamicInvoke(e, args);
                MouseButtonEventArgs mb = args as MouseButtonEventArgs;
                KeyEventArgs k = args as KeyEventArgs;
                if ((mb != null && mb.Handled) || (k != null && k.Handled)) return;
            }
        }

        internal void RaiseMouseDown()
        {
            Route(this, e => e.MouseLeftButtonDown, new MouseButtonEventArgs());
        }

        internal void RaiseMouseUp()
        {
            Route(this, e => e.MouseLeftButtonUp, new MouseButtonEventArgs());
        }

        internal bool HasMouseHandlers
        {
            get { return MouseLeftButtonDown != null || MouseLeftButtonUp != null; }
        }

        /// <summary>
        /// Enter, Leave, Move and LostMouseCapture reach only this element's own handlers in this
        /// stub. In Silverlight, MouseMove and LostMouseCapture are routed events that bubble up to
        /// the ancestors.
        /// </summary>
        internal void RaiseMouse(string which, MouseEventArgs e)
        {
            MouseEventHandler h = which == "Enter" ? MouseEnter : which == "Leave" ? MouseLeave : which == "Move" ? MouseMove : LostMouseCapture;
            if (h != null) h(this, e);
        }

        internal void RaiseKeyDown(Key key)
        {
            Route(this, e => e.KeyDown, new KeyEventArgs(key));
        }

        /// <summary>
        /// In this stub, GotFocus and LostFocus reach only this element. In Silverlight they are
        /// routed events that bubble up through the ancestors.
        /// </summary>
        internal void RaiseGotFocus()
        {
            if (GotFocus != null) GotFocus(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseLostFocus()
        {
            if (LostFocus != null) LostFocus(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Reg("Width", typeof(double), typeof(FrameworkElement), double.NaN, measure: true);
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Reg("Height", typeof(double), typeof(FrameworkElement), double.NaN, measure: true);
        public static readonly DependencyProperty MaxHeightProperty = DependencyProperty.Reg("MaxHeight", typeof(double), typeof(FrameworkElement), double.PositiveInfinity, measure: true);
        public static readonly DependencyProperty MarginProperty = DependencyProperty.Reg("Margin", typeof(Thickness), typeof(FrameworkElement), new Thickness(), measure: true);
        public static readonly DependencyProperty HorizontalAlignmentProperty = DependencyProperty.Reg("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), HorizontalAlignment.Stretch, measure: true);
        public static readonly DependencyProperty VerticalAlignmentProperty = DependencyProperty.Reg("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), VerticalAlignment.Stretch, measure: true);
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Reg("DataContext", typeof(object), typeof(FrameworkElement), null, inherits: true);
        public static readonly DependencyProperty TagProperty = DependencyProperty.Reg("Tag", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty StyleProperty = DependencyProperty.Reg("Style", typeof(Style), typeof(FrameworkElement), null, callback: (d, e) => ((Style)e.NewValue)?.ApplyTo((FrameworkElement)d));
        public static readonly DependencyProperty NameProperty = DependencyProperty.Reg("Name", typeof(string), typeof(FrameworkElement), "");

        private ResourceDictionary resources;
        internal Dictionary<string, object> NameScope;

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public double MaxHeight
        {
            get { return (double)GetValue(MaxHeightProperty); }
            set { SetValue(MaxHeightProperty, value); }
        }

        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); }
            set { SetValue(HorizontalAlignmentProperty, value); }
        }

        public VerticalAlignment VerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); }
            set { SetValue(VerticalAlignmentProperty, value); }
        }

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        public Style Style
        {
            get { return (Style)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public double ActualWidth { get; private set; }

        public double ActualHeight { get; private set; }

        /// <summary>
        /// Parent gives the visual parent in this stub, so elements built from a template report
        /// their host. In Silverlight, Parent is the logical parent, which can differ from what
        /// VisualTreeHelper.GetParent returns.
        /// </summary>
        public DependencyObject Parent
        {
            get { return VisualParent; }
        }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        internal bool HasResources
        {
            get { return resources != null; }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        internal void RaiseLoaded()
        {
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseUnloaded()
        {
            if (Unloaded != null) Unloaded(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == DataContextProperty) RefreshBindings();
        }

        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
            {
                FrameworkElement fe = e as FrameworkElement;
                object found;
                if (fe != null && fe.NameScope != null) return fe.NameScope.TryGetValue(name, out found) ? found : null;
            }
            return null;
        }

        public void SetBinding(DependencyProperty dp, Binding binding)
        {
            if (Bindings == null) Bindings = new Dictionary<DependencyProperty, BindingExpression>();
            BindingExpression b = new BindingExpression(this, dp, binding);
            Bindings[dp] = b;
            b.Refresh();
        }

        internal override Size MeasureCore(Size availableSize)
        {
            Thickness m = Margin;
            double w = Math.Max(0, availableSize.Width - m.Left - m.Right);
            double h = Math.Max(0, availableSize.Height - m.Top - m.Bottom);
            if (!double.IsNaN(Width)) w = Width;
            if (!double.IsNaN(Height)) h = Height;
            h = Math.Min(h, MaxHeight);
            Size d = MeasureOverride(new Size(w, h));
            if (!double.IsNaN(Width)) d.Width = Width;
            if (!double.IsNaN(Height)) d.Height = Height;
            d.Height = Math.Min(d.Height, MaxHeight);
            return new Size(d.Width + m.Left + m.Right, d.Height + m.Top + m.Bottom);
        }

        internal override void ArrangeCore(Rect r, bool collapsed)
        {
            if (collapsed)
            {
                Offset = new Point(r.X, r.Y);
                ActualWidth = ActualHeight = 0;
                return;
            }
            Thickness m = Margin;
            double aw = Math.Max(0, r.Width - m.Left - m.Right), ah = Math.Max(0, r.Height - m.Top - m.Bottom);
            double dw = Math.Max(0, DesiredSize.Width - m.Left - m.Right), dh = Math.Max(0, DesiredSize.Height - m.Top - m.Bottom);
            double w = !double.IsNaN(Width) ? Width : HorizontalAlignment == HorizontalAlignment.Stretch ? Math.Max(aw, dw) : Math.Min(dw, aw);
            double h = !double.IsNaN(Height) ? Height : VerticalAlignment == VerticalAlignment.Stretch ? Math.Max(ah, dh) : Math.Min(dh, ah);
            h = Math.Min(h, MaxHeight);
            double x = HorizontalAlignment == HorizontalAlignment.Center ? (aw - w) / 2 : HorizontalAlignment == HorizontalAlignment.Right ? aw - w : 0;
            double y = VerticalAlignment == VerticalAlignment.Center ? (ah - h) / 2 : VerticalAlignment == VerticalAlignment.Bottom ? ah - h : 0;
            Offset = new Point(r.X + m.Left + x, r.Y + m.Top + y);
            ActualWidth = w;
            ActualHeight = h;
            ArrangeOverride(new Size(w, h));
        }

        protected virtual Size MeasureOverride(Size availableSize)
        {
            Size size = new Size();
            foreach (UIElement c in VisualChildren)
            {
                c.Measure(availableSize);
                size.Width = Math.Max(size.Width, c.DesiredSize.Width);
                size.Height = Math.Max(size.Height, c.DesiredSize.Height);
            }
            return size;
        }

        protected virtual Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement c in VisualChildren)
            {
                c.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            }
            return finalSize;
        }
    }

    /// <summary>Runs measure and arrange over the phone's screen when something changed, then raises Loaded.</summary>
    internal static class LayoutManager
    {
        private static bool scheduled;

        public static Size ScreenSize = new Size(480, 800);

        public static void Schedule()
        {
            if (scheduled) return;
            scheduled = true;
            Dispatcher.Current.BeginInvoke(Update);
        }

        public static void Update()
        {
            scheduled = false;
            UIElement root = Application.Current == null ? null : Application.Current.RootVisual;
            if (root == null) return;
            for (int pass = 0; pass < 20; pass++)
            {
                if (!MarkDirty(root) && pass > 0) break;
                root.Measure(ScreenSize);
                root.Arrange(new Rect(0, 0, ScreenSize.Width, ScreenSize.Height));
            }
            Load(root);
        }

        /// <summary>Marks the ancestors of dirty elements; true if any element needs measuring.</summary>
        private static bool MarkDirty(UIElement e)
        {
            bool any = e.MeasureDirty;
            foreach (UIElement c in e.VisualChildren.ToArray())
            {
                if (MarkDirty(c)) any = true;
            }
            if (any && !e.MeasureDirty) e.SubtreeDirty = true;
            return any;
        }

        private static void Load(UIElement e)
        {
            if (!e.IsLoaded)
            {
                e.IsLoaded = true;
                FrameworkElement fe = e as FrameworkElement;
                if (fe != null) fe.RaiseLoaded();
            }
            foreach (UIElement c in e.VisualChildren.ToArray()) Load(c);
        }

        public static void Unload(UIElement e)
        {
            if (!e.IsLoaded) return;
            e.IsLoaded = false;
            FrameworkElement fe = e as FrameworkElement;
            if (fe != null) fe.RaiseUnloaded();
            foreach (UIElement c in e.VisualChildren.ToArray()) Unload(c);
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    [ContentProperty("Setters")]
    public class Style
    {
        public Style()
        {
            Setters = new List<Setter>();
        }

        public Type TargetType { get; set; }

        public List<Setter> Setters { get; private set; }

        internal void ApplyTo(FrameworkElement e)
        {
            foreach (Setter s in Setters)
            {
                DependencyProperty dp = DependencyProperty.Find(e.GetType(), s.Property);
                if (dp != null) e.SetStyleValue(dp, Xaml.XamlLoader.ConvertValue(s.Value, dp.PropertyType));
            }
        }
    }

    public class Setter
    {
        /// <summary>
        /// Property holds a property name, which ApplyTo resolves on the element's runtime type. In
        /// Silverlight, Setter.Property is a DependencyProperty.
        /// </summary>
        public string Property { get; set; }
        public object Value { get; set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception e)
        {
            ExceptionObject = e;
        }

        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        private UIElement rootVisual;

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            foreach (KeyValuePair<object, object> r in Theme.Resources) Resources[r.Key] = r.Value;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }

        public UIElement RootVisual
        {
            get { return rootVisual; }
            // This stub lets RootVisual be replaced any number of times, and each assignment
            // re-attaches the new tree. Silverlight accepts the first assignment only.
            set
            {
                rootVisual = value;
                rootVisual.OnAttached();
            }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void RaiseUnhandledException(Exception e)
        {
            if (UnhandledException != null) UnhandledException(this, new ApplicationUnhandledExceptionEventArgs(e));
        }

        /// <summary>
        /// The text after ";component/" is used directly as the manifest resource name, and the
        /// text between the leading character and that marker is used as the assembly name.
        /// Silverlight reads the XAML from the assembly's compiled .g.resources resource instead.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            int split = path.IndexOf(";component/", StringComparison.Ordinal);
            string assemblyName = path.Substring(1, split - 1);
            Assembly assembly = Assembly.Load(new AssemblyName(assemblyName));
            using (Stream s = assembly.GetManifestResourceStream(path.Substring(split + ";component/".Length)))
            {
                Xaml.XamlLoader.Load(component, s);
            }
        }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            List<string> choices = new List<string> { "ok" };
            if (button == MessageBoxButton.OKCancel) choices.Add("cancel");
            int chosen = Microsoft.Phone.Dialogs.ShowModal(caption, messageBoxText, choices);
            return chosen == 0 ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            UIElement e = reference as UIElement;
            return e == null ? null : e.VisualParent;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            UIElement e = reference as UIElement;
            return e == null ? 0 : e.VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren[childIndex];
        }
    }
}
