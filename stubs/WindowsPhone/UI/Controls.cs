// Stand-in for Silverlight's controls (System.Windows.Controls): panels, text, buttons, lists, sliders.
// Text is measured with a fixed-pitch model: half the font size per character, the full font size for
// wide (CJK) characters, wrapping at spaces; a line is LineHeight or 4/3 of the font size high.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Reg("FontSize", typeof(double), typeof(Control), 20.0, measure: true, inherits: true);
        public static readonly DependencyProperty FontFamilyProperty = DependencyProperty.Reg("FontFamily", typeof(FontFamily), typeof(Control), new FontFamily("Segoe WP"), measure: true, inherits: true);
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Reg("FontWeight", typeof(FontWeight), typeof(Control), FontWeights.Normal, inherits: true);
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Reg("Foreground", typeof(Brush), typeof(Control), new SolidColorBrush(Colors.White), inherits: true);
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Reg("Background", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Reg("BorderBrush", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Reg("BorderThickness", typeof(Thickness), typeof(Control), new Thickness(), measure: true);
        public static readonly DependencyProperty PaddingProperty = DependencyProperty.Reg("Padding", typeof(Thickness), typeof(Control), new Thickness(), measure: true);
        public static readonly DependencyProperty HorizontalContentAlignmentProperty = DependencyProperty.Reg("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(Control), HorizontalAlignment.Stretch);
        public static readonly DependencyProperty VerticalContentAlignmentProperty = DependencyProperty.Reg("VerticalContentAlignment", typeof(VerticalAlignment), typeof(Control), VerticalAlignment.Stretch);
        /// <summary>
        /// Any change raises IsEnabledChanged, but a disabled control still receives Focus and its
        /// OnClick paths run; Silverlight does not let a disabled control take focus.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Reg("IsEnabled", typeof(bool), typeof(Control), true, callback: (d, e) => ((Control)d).OnIsEnabledChanged(e));

        internal static Control Focused;

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public FontFamily FontFamily
        {
            get { return (FontFamily)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public FontWeight FontWeight
        {
            get { return (FontWeight)GetValue(FontWeightProperty); }
            set { SetValue(FontWeightProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public Brush BorderBrush
        {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        public Thickness BorderThickness
        {
            get { return (Thickness)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        public HorizontalAlignment HorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
            set { SetValue(HorizontalContentAlignmentProperty, value); }
        }

        public VerticalAlignment VerticalContentAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalContentAlignmentProperty); }
            set { SetValue(VerticalContentAlignmentProperty, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        private void OnIsEnabledChanged(DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabledChanged != null) IsEnabledChanged(this, e);
        }

        /// <summary>
        /// Focus always moves focus here and returns true, even when IsEnabled is false or the
        /// control is not in the visual tree; Silverlight returns false and leaves focus where it
        /// was in those cases.
        /// </summary>
        public bool Focus()
        {
            if (Focused == this) return true;
            Control old = Focused;
            Focused = this;
            if (old != null) old.RaiseLostFocus();
            RaiseGotFocus();
            return true;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Reg("Content", typeof(object), typeof(ContentControl), null, callback: (d, e) => ((ContentControl)d).UpdateContent());
        public static readonly DependencyProperty ContentTemplateProperty = DependencyProperty.Reg("ContentTemplate", typeof(DataTemplate), typeof(ContentControl), null, callback: (d, e) => ((ContentControl)d).UpdateContent());

        private UIElement presenter;

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public DataTemplate ContentTemplate
        {
            get { return (DataTemplate)GetValue(ContentTemplateProperty); }
            set { SetValue(ContentTemplateProperty, value); }
        }

        private void UpdateContent()
        {
            RemoveVisualChild(presenter);
            object content = Content;
            if (content is UIElement)
            {
                presenter = (UIElement)content;
            }
            else if (ContentTemplate != null)
            {
                presenter = ContentTemplate.LoadContent() as UIElement;
                FrameworkElement fe = presenter as FrameworkElement;
                if (fe != null) fe.DataContext = content;
            }
            else
            {
                presenter = content == null ? null : new TextBlock { Text = content.ToString() };
            }
            AddVisualChild(presenter);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Thickness p = Padding;
            Size s = base.MeasureOverride(new Size(Math.Max(0, availableSize.Width - p.Left - p.Right), Math.Max(0, availableSize.Height - p.Top - p.Bottom)));
            return new Size(s.Width + p.Left + p.Right, s.Height + p.Top + p.Bottom);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Thickness p = Padding;
            foreach (UIElement c in VisualChildren)
            {
                c.Arrange(new Rect(p.Left, p.Top, Math.Max(0, finalSize.Width - p.Left - p.Right), Math.Max(0, finalSize.Height - p.Top - p.Bottom)));
            }
            return finalSize;
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Host: the user tapped it.</summary>
        internal virtual void OnClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class Button : ButtonBase
    {
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Reg("IsChecked", typeof(bool?), typeof(ToggleButton), false, callback: (d, e) => ((ToggleButton)d).OnIsCheckedChanged());

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        internal virtual void OnIsCheckedChanged()
        {
            // A null IsChecked raises Unchecked in this stub; Silverlight raises its separate
            // Indeterminate event for null.
            RoutedEventHandler h = IsChecked == true ? Checked : Unchecked;
            if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal override void OnClick()
        {
            // IsChecked only alternates between true and false here, from null going to true, as
            // Silverlight does when IsThreeState is false; there is no IsThreeState to make clicks
            // cycle through null.
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        /// <summary>
        /// Unlike Silverlight, a tap on a RadioButton here never raises Click, because base.OnClick
        /// is not called; it only sets IsChecked.
        /// </summary>
        internal override void OnClick()
        {
            IsChecked = true;
        }

        internal override void OnIsCheckedChanged()
        {
            // Grouping looks only at siblings under the same visual parent, whatever GroupName
            // holds; in Silverlight a named group spans every radio button under the same visual
            // root, and only unnamed buttons are grouped by parent.
            if (IsChecked == true && VisualParent != null)
            {
                foreach (UIElement sibling in VisualParent.VisualChildren)
                {
                    RadioButton r = sibling as RadioButton;
                    if (r != null && r != this && r.GroupName == GroupName) r.IsChecked = false;
                }
            }
            base.OnIsCheckedChanged();
        }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(TextBlock), "", measure: true);
        public static readonly DependencyProperty FontSizeProperty = Control.FontSizeProperty;
        public static readonly DependencyProperty FontFamilyProperty = Control.FontFamilyProperty;
        public static readonly DependencyProperty FontWeightProperty = Control.FontWeightProperty;
        public static readonly DependencyProperty ForegroundProperty = Control.ForegroundProperty;
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Reg("TextWrapping", typeof(TextWrapping), typeof(TextBlock), TextWrapping.NoWrap, measure: true);
        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Reg("TextAlignment", typeof(TextAlignment), typeof(TextBlock), TextAlignment.Left);
        public static readonly DependencyProperty LineHeightProperty = DependencyProperty.Reg("LineHeight", typeof(double), typeof(TextBlock), 0.0, measure: true);
        public static readonly DependencyProperty LineStackingStrategyProperty = DependencyProperty.Reg("LineStackingStrategy", typeof(LineStackingStrategy), typeof(TextBlock), LineStackingStrategy.MaxHeight, measure: true);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public FontFamily FontFamily
        {
            get { return (FontFamily)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public FontWeight FontWeight
        {
            get { return (FontWeight)GetValue(FontWeightProperty); }
            set { SetValue(FontWeightProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        public double LineHeight
        {
            get { return (double)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        public LineStackingStrategy LineStackingStrategy
        {
            get { return (LineStackingStrategy)GetValue(LineStackingStrategyProperty); }
            set { SetValue(LineStackingStrategyProperty, value); }
        }

        private double LineSpacing
        {
            get
            {
                double natural = FontSize * 4 / 3;
                return LineHeight > 0 ? (LineStackingStrategy == LineStackingStrategy.BlockLineHeight ? LineHeight : Math.Max(LineHeight, natural)) : natural;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            List<string> lines = TextLayout.Lines(Text, FontSize, TextWrapping == TextWrapping.Wrap ? availableSize.Width : double.PositiveInfinity);
            double widest = 0;
            foreach (string line in lines) widest = Math.Max(widest, TextLayout.Width(line, FontSize));
            return new Size(Math.Min(widest, availableSize.Width), lines.Count * LineSpacing);
        }

        /// <summary>The lines that fit in the space the text was given.</summary>
        internal List<string> ShownLines()
        {
            List<string> lines = TextLayout.Lines(Text, FontSize, TextWrapping == TextWrapping.Wrap ? ActualWidth : double.PositiveInfinity);
            int fit = (int)Math.Floor(ActualHeight / LineSpacing + 0.001);
            return lines.GetRange(0, Math.Min(lines.Count, fit));
        }
    }

    /// <summary>The fixed-pitch text model the phone stand-in measures with.</summary>
    internal static class TextLayout
    {
        public static bool IsWide(char c)
        {
            return c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6));
        }

        public static double Width(string s, double fontSize)
        {
            double w = 0;
            foreach (char c in s) w += IsWide(c) ? fontSize : fontSize / 2;
            return w;
        }

        /// <summary>Breaks text into the lines it takes at this width: at line breaks, at spaces, and anywhere in a word that can't fit.</summary>
        public static List<string> Lines(string text, double fontSize, double width)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                StringBuilder line = new StringBuilder();
                double used = 0;
                int i = 0;
                while (i < paragraph.Length)
                {
                    int end = i + 1;
                    if (paragraph[i] != ' ' && !IsWide(paragraph[i]))
                    {
                        while (end < paragraph.Length && paragraph[end] != ' ' && !IsWide(paragraph[end])) end++;
                    }
                    string word = paragraph.Substring(i, end - i);
                    double w = Width(word, fontSize);
                    if (used + w > width && line.Length > 0 && word != " ")
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                        used = 0;
                    }
                    if (w > width && word.Length > 1)
                    {
                        int fit = 1;
                        while (fit < word.Length && Width(word.Substring(0, fit + 1), fontSize) <= width) fit++;
                        lines.Add(word.Substring(0, fit));
                        i += fit;
                        continue;
                    }
                    line.Append(word);
                    used += w;
                    i = end;
                }
                lines.Add(line.ToString());
            }
            return lines;
        }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Reg("Text", typeof(string), typeof(TextBox), "", measure: true, callback: (d, e) => ((TextBox)d).OnTextChanged());
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Reg("TextWrapping", typeof(TextWrapping), typeof(TextBox), TextWrapping.NoWrap, measure: true);

        private int selectionStart;
        private int selectionLength;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            // Null is stored as the empty string, so Text never reads back as null and the
            // selection clamping below can use Text.Length.
            set { SetValue(TextProperty, value ?? ""); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public bool IsReadOnly { get; set; }

        public int SelectionStart
        {
            get { return selectionStart; }
            set { Select(value, 0); }
        }

        public int SelectionLength
        {
            get { return selectionLength; }
            set { Select(selectionStart, value); }
        }

        public string SelectedText
        {
            get { return Text.Substring(selectionStart, selectionLength); }
        }

        public event RoutedEventHandler SelectionChanged;

        private void OnTextChanged()
        {
            selectionStart = Math.Min(selectionStart, Text.Length);
            selectionLength = Math.Min(selectionLength, Text.Length - selectionStart);
        }

        /// <summary>
        /// Negative or too-large arguments are clamped into the text here; Silverlight's
        /// TextBox.Select throws ArgumentOutOfRangeException for a negative start or length.
        /// </summary>
        public void Select(int start, int length)
        {
            start = Math.Max(0, Math.Min(start, Text.Length));
            length = Math.Max(0, Math.Min(length, Text.Length - start));
            if (start == selectionStart && length == selectionLength) return;
            selectionStart = start;
            selectionLength = length;
            if (SelectionChanged != null) SelectionChanged(this, new RoutedEventArgs { OriginalSource = this });
        }

        public void SelectAll()
        {
            Select(0, Text.Length);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = TextWrapping == TextWrapping.Wrap ? availableSize.Width : double.PositiveInfinity;
            int lines = Math.Max(1, TextLayout.Lines(Text, FontSize, width).Count);
            return new Size(availableSize.Width, lines * FontSize * 4 / 3 + 24);
        }
    }

    public class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Reg("Password", typeof(string), typeof(PasswordBox), "");

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value ?? ""); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(availableSize.Width, FontSize * 4 / 3 + 24);
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Insert into the collection, attach as visual child, then move the child to the same
        /// index among VisualChildren, so panels lay out children in collection order.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.AddVisualChild(item);
            owner.VisualChildren.Remove(item);
            owner.VisualChildren.Insert(index, item);
        }

        protected override void RemoveItem(int index)
        {
            owner.RemoveVisualChild(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (UIElement e in this) owner.RemoveVisualChild(e);
            base.ClearItems();
        }

        protected override void SetItem(int index, UIElement item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Reg("Background", typeof(Brush), typeof(Panel), null);

        private UIElementCollection children;

        public UIElementCollection Children
        {
            get { return children ?? (children = new UIElementCollection(this)); }
        }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }
    }

    public class RowDefinition : DependencyObject
    {
        public RowDefinition()
        {
            Height = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// A plain property, so changing Height after layout does not make the Grid measure again;
        /// in Silverlight it is a dependency property that invalidates the grid.
        /// </summary>
        public GridLength Height { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star);
        }

        public GridLength Width { get; set; }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.Reg("Row", typeof(int), typeof(Grid), 0);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.Reg("Column", typeof(int), typeof(Grid), 0);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.Reg("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.Reg("ColumnSpan", typeof(int), typeof(Grid), 1);

        static Grid()
        {
            RowProperty.AffectsParentMeasure = ColumnProperty.AffectsParentMeasure = RowSpanProperty.AffectsParentMeasure = ColumnSpanProperty.AffectsParentMeasure = true;
        }

        private double[] autoWidths = new double[0];
        private double[] autoHeights = new double[0];

        /// <summary>
        /// Plain lists: adding or removing definitions does not trigger a new layout pass, unlike
        /// Silverlight's definition collections.
        /// </summary>
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();

        public static void SetRow(UIElement element, int value) { element.SetValue(RowProperty, value); }
        public static int GetRow(UIElement element) { return (int)element.GetValue(RowProperty); }
        public static void SetColumn(UIElement element, int value) { element.SetValue(ColumnProperty, value); }
        public static int GetColumn(UIElement element) { return (int)element.GetValue(ColumnProperty); }
        public static void SetRowSpan(UIElement element, int value) { element.SetValue(RowSpanProperty, value); }
        public static void SetColumnSpan(UIElement element, int value) { element.SetValue(ColumnSpanProperty, value); }

        private GridLength[] Cols()
        {
            if (ColumnDefinitions.Count == 0) return new[] { new GridLength(1, GridUnitType.Star) };
            return ColumnDefinitions.ConvertAll(c => c.Width).ToArray();
        }

        private GridLength[] Rows()
        {
            if (RowDefinitions.Count == 0) return new[] { new GridLength(1, GridUnitType.Star) };
            return RowDefinitions.ConvertAll(r => r.Height).ToArray();
        }

        private static int Clamp(int i, int n)
        {
            return Math.Max(0, Math.Min(i, n - 1));
        }

        /// <summary>Sizes of the cells along one axis: pixels, autos from the content, stars sharing what is left.</summary>
        private static double[] Sizes(GridLength[] defs, double[] autos, double available)
        {
            double[] sizes = new double[defs.Length];
            double used = 0, stars = 0;
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].GridUnitType == GridUnitType.Pixel) sizes[i] = defs[i].Value;
                else if (defs[i].GridUnitType == GridUnitType.Auto) sizes[i] = i < autos.Length ? autos[i] : 0;
                else stars += defs[i].Value;
                used += sizes[i];
            }
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].GridUnitType == GridUnitType.Star)
                {
                    sizes[i] = double.IsInfinity(available) ? (i < autos.Length ? autos[i] : 0) : Math.Max(0, available - used) * defs[i].Value / stars;
                }
            }
            return sizes;
        }

        private static double Span(double[] sizes, int start, int span)
        {
            double s = 0;
            for (int i = start; i < Math.Min(sizes.Length, start + span); i++) s += sizes[i];
            return s;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            GridLength[] cols = Cols(), rows = Rows();
            autoWidths = new double[cols.Length];
            autoHeights = new double[rows.Length];
            foreach (UIElement c in VisualChildren)
            {
                int col = Clamp(GetColumn(c), cols.Length), row = Clamp(GetRow(c), rows.Length);
                double w = cols[col].GridUnitType == GridUnitType.Pixel ? cols[col].Value : cols[col].GridUnitType == GridUnitType.Auto ? double.PositiveInfinity : availableSize.Width;
                double h = rows[row].GridUnitType == GridUnitType.Pixel ? rows[row].Value : rows[row].GridUnitType == GridUnitType.Auto ? double.PositiveInfinity : availableSize.Height;
                c.Measure(new Size(w, h));
                if ((int)c.GetValue(ColumnSpanProperty) == 1) autoWidths[col] = Math.Max(autoWidths[col], c.DesiredSize.Width);
                if ((int)c.GetValue(RowSpanProperty) == 1) autoHeights[row] = Math.Max(autoHeights[row], c.DesiredSize.Height);
            }
            double[] widths = Sizes(cols, autoWidths, availableSize.Width), heights = Sizes(rows, autoHeights, availableSize.Height);
            foreach (UIElement c in VisualChildren)
            {
                c.Measure(new Size(Span(widths, Clamp(GetColumn(c), cols.Length), (int)c.GetValue(ColumnSpanProperty)), Span(heights, Clamp(GetRow(c), rows.Length), (int)c.GetValue(RowSpanProperty))));
            }
            // stars share the space in arrange; measured, they want no more than their content wants
            return new Size(Math.Min(Span(widths, 0, widths.Length), Span(Sizes(cols, autoWidths, double.PositiveInfinity), 0, cols.Length)),
                Math.Min(Span(heights, 0, heights.Length), Span(Sizes(rows, autoHeights, double.PositiveInfinity), 0, rows.Length)));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            GridLength[] cols = Cols(), rows = Rows();
            double[] widths = Sizes(cols, autoWidths, finalSize.Width), heights = Sizes(rows, autoHeights, finalSize.Height);
            foreach (UIElement c in VisualChildren)
            {
                int col = Clamp(GetColumn(c), cols.Length), row = Clamp(GetRow(c), rows.Length);
                c.Arrange(new Rect(Span(widths, 0, col), Span(heights, 0, row), Span(widths, col, (int)c.GetValue(ColumnSpanProperty)), Span(heights, row, (int)c.GetValue(RowSpanProperty))));
            }
            return finalSize;
        }
    }

    public class StackPanel : Panel
    {
        /// <summary>
        /// Not a dependency property here, so switching Orientation does not re-measure the panel
        /// by itself, unlike Silverlight.
        /// </summary>
        public Orientation Orientation { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size size = new Size();
            foreach (UIElement c in VisualChildren)
            {
                if (Orientation == Orientation.Vertical)
                {
                    c.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                    size.Width = Math.Max(size.Width, c.DesiredSize.Width);
                    size.Height += c.DesiredSize.Height;
                }
                else
                {
                    c.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                    size.Height = Math.Max(size.Height, c.DesiredSize.Height);
                    size.Width += c.DesiredSize.Width;
                }
            }
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double at = 0;
            foreach (UIElement c in VisualChildren)
            {
                if (Orientation == Orientation.Vertical)
                {
                    c.Arrange(new Rect(0, at, finalSize.Width, c.DesiredSize.Height));
                    at += c.DesiredSize.Height;
                }
                else
                {
                    c.Arrange(new Rect(at, 0, c.DesiredSize.Width, finalSize.Height));
                    at += c.DesiredSize.Width;
                }
            }
            return finalSize;
        }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.Reg("Left", typeof(double), typeof(Canvas), 0.0);
        public static readonly DependencyProperty TopProperty = DependencyProperty.Reg("Top", typeof(double), typeof(Canvas), 0.0);

        static Canvas()
        {
            LeftProperty.AffectsParentMeasure = TopProperty.AffectsParentMeasure = true;
        }

        public static void SetLeft(UIElement element, double length) { element.SetValue(LeftProperty, length); }
        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetTop(UIElement element, double length) { element.SetValue(TopProperty, length); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement c in VisualChildren) c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement c in VisualChildren)
            {
                c.Arrange(new Rect(GetLeft(c), GetTop(c), c.DesiredSize.Width, c.DesiredSize.Height));
            }
            return finalSize;
        }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Reg("Background", typeof(Brush), typeof(Border), null);
        public static readonly DependencyProperty PaddingProperty = DependencyProperty.Reg("Padding", typeof(Thickness), typeof(Border), new Thickness(), measure: true);

        private UIElement child;

        public UIElement Child
        {
            get { return child; }
            set
            {
                RemoveVisualChild(child);
                child = value;
                AddVisualChild(child);
            }
        }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public Brush BorderBrush { get; set; }

        /// <summary>
        /// BorderBrush and BorderThickness are only stored: measure and arrange use Padding alone,
        /// while Silverlight's Border also reserves BorderThickness around the child.
        /// </summary>
        public Thickness BorderThickness { get; set; }

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Thickness p = Padding;
            Size s = base.MeasureOverride(new Size(Math.Max(0, availableSize.Width - p.Left - p.Right), Math.Max(0, availableSize.Height - p.Top - p.Bottom)));
            return new Size(s.Width + p.Left + p.Right, s.Height + p.Top + p.Bottom);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Thickness p = Padding;
            if (child != null) child.Arrange(new Rect(p.Left, p.Top, Math.Max(0, finalSize.Width - p.Left - p.Right), Math.Max(0, finalSize.Height - p.Top - p.Bottom)));
            return finalSize;
        }
    }

    public class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Reg("Source", typeof(ImageSource), typeof(Image), null);

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Stretch Stretch { get; set; }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            // Content is measured with unlimited height and the result capped to the space given;
            // there is no scroll offset, so content past the viewport is never moved into view.
            Size s = base.MeasureOverride(new Size(availableSize.Width, double.PositiveInfinity));
            return new Size(s.Width, Math.Min(s.Height, availableSize.Height));
        }
    }

    public class RangeBase : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Reg("Value", typeof(double), typeof(RangeBase), 0.0, callback: (d, e) => ((RangeBase)d).OnValueChanged((double)e.OldValue, (double)e.NewValue));

        /// <summary>
        /// Minimum and Maximum are plain properties: changing them does not coerce Value into the
        /// new range as Silverlight's RangeBase does, and Value is only clamped when it is set.
        /// </summary>
        public double Minimum { get; set; }

        public double Maximum { get; set; } = 1;

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, Math.Max(Minimum, Math.Min(Maximum, value))); }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        private void OnValueChanged(double oldValue, double newValue)
        {
            if (ValueChanged != null) ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(oldValue, newValue));
        }
    }

    public class Slider : RangeBase
    {
        public Slider()
        {
            Maximum = 10;
        }

        // the phone's slider template: a track the finger can reach
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(0, 84);
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ItemContainerGenerator
    {
        private readonly ItemsControl owner;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        public DependencyObject ContainerFromItem(object item)
        {
            int i = owner.IndexOf(item);
            return i < 0 ? null : ContainerFromIndex(i);
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < owner.Containers.Count ? owner.Containers[index] : null;
        }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Reg("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), null, callback: (d, e) => ((ItemsControl)d).OnItemsSourceChanged((IEnumerable)e.OldValue, (IEnumerable)e.NewValue));
        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Reg("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), null, callback: (d, e) => ((ItemsControl)d).Regenerate());

        private readonly Panel panel;
        internal readonly List<ContentControl> Containers = new List<ContentControl>();

        public ItemsControl()
        {
            panel = CreatePanel();
            Items = new ObservableCollection<object>();
            ((ObservableCollection<object>)Items).CollectionChanged += (s, e) => { if (ItemsSource == null) Regenerate(); };
            ItemContainerGenerator = new ItemContainerGenerator(this);
            AddVisualChild(panel);
        }

        public IList<object> Items { get; private set; }

        public ItemContainerGenerator ItemContainerGenerator { get; private set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        internal List<object> CurrentItems()
        {
            List<object> items = new List<object>();
            foreach (object o in ItemsSource ?? (IEnumerable)Items) items.Add(o);
            return items;
        }

        internal int IndexOf(object item)
        {
            return CurrentItems().IndexOf(item);
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Regenerate();
        }

        internal virtual void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged) ((INotifyCollectionChanged)oldValue).CollectionChanged -= OnSourceCollectionChanged;
            if (newValue is INotifyCollectionChanged) ((INotifyCollectionChanged)newValue).CollectionChanged += OnSourceCollectionChanged;
            Regenerate();
        }

        internal virtual Panel CreatePanel()
        {
            return new StackPanel();
        }

        internal virtual ContentControl CreateContainer()
        {
            return new ContentControl();
        }

        internal virtual void Regenerate()
        {
            panel.Children.Clear();
            Containers.Clear();
            foreach (object item in CurrentItems())
            {
                // An item that is already a ContentControl serves as its own container, without
                // DataContext or template, as Silverlight does for items that are their own
                // containers.
                ContentControl container = item as ContentControl ?? CreateContainer();
                if (container != item)
                {
                    container.DataContext = item;
                    container.ContentTemplate = ItemTemplate;
                    container.Content = item;
                }
                Containers.Add(container);
                panel.Children.Add(container);
            }
        }
    }

    public class Selector : ItemsControl
    {
        private object selectedItem;

        public object SelectedItem
        {
            get { return selectedItem; }
            set { Select(value); }
        }

        public int SelectedIndex
        {
            get { return selectedItem == null ? -1 : IndexOf(selectedItem); }
            set
            {
                List<object> items = CurrentItems();
                Select(value >= 0 && value < items.Count ? items[value] : null);
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        internal void Select(object item)
        {
            // Selecting an item that is not among the current items throws
            // InvalidOperationException in this stub.
            if (item != null && IndexOf(item) < 0) throw new InvalidOperationException("The item is not in the list.");
            if (Equals(item, selectedItem)) return;
            object old = selectedItem;
            selectedItem = item;
            foreach (ContentControl c in Containers)
            {
                ListBoxItem li = c as ListBoxItem;
                // Containers are matched by DataContext, and a container that is its own item
                // keeps a null DataContext, so such a ListBoxItem is never marked selected here.
                if (li != null) li.IsSelected = Equals(c.DataContext, item);
            }
            if (SelectionChanged != null)
            {
                SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, item == null ? new object[0] : new[] { item }));
            }
        }

        internal override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            selectedItem = null;
            base.OnItemsSourceChanged(oldValue, newValue);
            ICollectionView view = newValue as ICollectionView;
            if (view != null && view.CurrentItem != null) Select(view.CurrentItem);
        }

        internal override void Regenerate()
        {
            if (selectedItem != null && IndexOf(selectedItem) < 0) selectedItem = null;
            base.Regenerate();
        }
    }

    public class ListBoxItem : ContentControl
    {
        /// <summary>
        /// Only reflects the selection; setting IsSelected directly does not change the owning
        /// list's SelectedItem or raise SelectionChanged, which Silverlight's ListBoxItem does.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    public class ListBox : Selector
    {
        internal override ContentControl CreateContainer()
        {
            return new ListBoxItem();
        }

        // The stand-in does not scroll lists: every item is where layout put it.
        public void ScrollIntoView(object item)
        {
        }
    }
}
