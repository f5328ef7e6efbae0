// Stand-in for Silverlight's data binding (System.Windows.Data): one-way bindings against the inherited
// DataContext that follow INotifyPropertyChanged, value converters, data templates, and sorted collection views.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>
    /// Binding has no Mode or ConverterParameter in this stub, so every binding is one-way from
    /// source to target and ConvertBack is never called. Silverlight's Binding also supports
    /// OneTime and TwoWay modes and passes a converter parameter.
    /// </summary>
    public class Binding
    {
        public PropertyPath Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object Source { get; set; }
    }

    /// <summary>A binding applied to one property of one element.</summary>
    public class BindingExpression
    {
        private readonly FrameworkElement target;
        private readonly DependencyProperty property;
        private readonly Binding binding;
        private readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();

        internal BindingExpression(FrameworkElement target, DependencyProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        internal void Refresh()
        {
            foreach (INotifyPropertyChanged n in watched) n.PropertyChanged -= OnSourceChanged;
            watched.Clear();
            object value = binding.Source;
            if (value == null)
            {
                value = property == FrameworkElement.DataContextProperty
                    ? (target.VisualParent == null ? null : target.VisualParent.GetValue(FrameworkElement.DataContextProperty))
                    : target.DataContext;
            }
            bool hasSource = value != null;
            string path = binding.Path == null ? "" : binding.Path.Path;
            foreach (string part in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) break;
                if (value is INotifyPropertyChanged)
                {
                    ((INotifyPropertyChanged)value).PropertyChanged += OnSourceChanged;
                    watched.Add((INotifyPropertyChanged)value);
                }
                PropertyInfo p = value.GetType().GetProperty(part);
                value = p == null ? null : p.GetValue(value, null);
            }
            // Without a source (an item template not yet given its item) Silverlight does not call the converter.
            if (binding.Converter != null && hasSource) value = binding.Converter.Convert(value, property.PropertyType, null, CultureInfo.CurrentCulture);
            if (value != null && property.PropertyType == typeof(string) && !(value is string)) value = value.ToString();
            target.SetLocal(property, Xaml.XamlLoader.ConvertValue(value, property.PropertyType));
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (target.Dispatcher.CheckAccess()) Refresh();
            else target.Dispatcher.BeginInvoke(Refresh);
        }
    }

    public class CollectionViewSource
    {
        private object source;

        public CollectionViewSource()
        {
            SortDescriptions = new SortDescriptionCollection();
            SortDescriptions.CollectionChanged += (s, e) => { if (view != null) view.Refresh(); };
        }

        private CollectionView view;

        public object Source
        {
            get { return source; }
            set
            {
                source = value;
                view = new CollectionView((IEnumerable)value, SortDescriptions);
            }
        }

        public ICollectionView View
        {
            get { return view; }
        }

        public SortDescriptionCollection SortDescriptions { get; private set; }
    }

    internal class CollectionView : ICollectionView
    {
        private readonly IEnumerable source;
        private readonly SortDescriptionCollection sorts;
        private List<object> items;

        public CollectionView(IEnumerable source, SortDescriptionCollection sorts)
        {
            this.source = source;
            this.sorts = sorts;
            if (source is INotifyCollectionChanged) ((INotifyCollectionChanged)source).CollectionChanged += (s, e) => Refresh();
            Refresh();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// In this stub the current item is always the first item in sorted order, or null when the
        /// view is empty, because it keeps no current position. Silverlight's ICollectionView has a
        /// current position that the MoveCurrentTo methods can change.
        /// </summary>
        public object CurrentItem
        {
            get { return items.FirstOrDefault(); }
        }

        public void Refresh()
        {
            IEnumerable<object> all = source.Cast<object>();
            IOrderedEnumerable<object> sorted = null;
            foreach (SortDescription sd in sorts)
            {
                Func<object, object> key = o => o.GetType().GetProperty(sd.PropertyName).GetValue(o, null);
                if (sorted == null) sorted = sd.Direction == ListSortDirection.Ascending ? all.OrderBy(key, Comparer<object>.Default) : all.OrderByDescending(key, Comparer<object>.Default);
                else sorted = sd.Direction == ListSortDirection.Ascending ? sorted.ThenBy(key, Comparer<object>.Default) : sorted.ThenByDescending(key, Comparer<object>.Default);
            }
            items = (sorted ?? all).ToList();
            // Each source or sort change is reported here as a single Reset. Silverlight's
            // collection views report single adds and removes as Add and Remove changes with their
            // positions.
            if (CollectionChanged != null) CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}

namespace System.ComponentModel
{
    public interface ICollectionView : IEnumerable, INotifyCollectionChanged
    {
        object CurrentItem { get; }
    }

    public struct SortDescription
    {
        public SortDescription(string propertyName, ListSortDirection direction) : this()
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; private set; }
        public ListSortDirection Direction { get; private set; }
    }

    public class SortDescriptionCollection : ObservableCollection<SortDescription>
    {
    }
}

namespace System.Windows
{
    /// <summary>Keeps its XAML and builds a new tree from it for each item.</summary>
    public class DataTemplate : DependencyObject
    {
        internal XElement Markup;
        internal object Root;
        internal List<ResourceDictionary> Scope;

        public DependencyObject LoadContent()
        {
            return Markup == null ? null : (DependencyObject)Xaml.XamlLoader.LoadTemplate(this);
        }
    }
}
