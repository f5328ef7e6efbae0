/*
 * A content control wrapping a single TextBlock that shows only as much of Text as fits the space
 * it is given in layout. On each measure pass it binary-searches for the longest prefix (bottom
 * trimming) or suffix (top trimming) that fits, measuring each candidate through the inner
 * TextBlock. It then drops a partial word at the cut edge. The results go into FormattedText (what
 * is shown), RawText (the unformatted slice) and ActualTextLengthInBytes, and
 * TextRenderingCompleted is raised once they are set. A change to Text invalidates measure, while
 * the other dependency properties are copied straight onto the inner TextBlock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TXTReader.Reader;

namespace TXTReader.Controls
{
    public class BoundedTextBlock : ContentControl
    {
        public delegate void TextRenderingCompletedHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised at the end of MeasureOverride, after RawText, FormattedText and
        /// ActualTextLengthInBytes have been updated, so handlers can read the fitted slice.
        /// </summary>
        public event TextRenderingCompletedHandler TextRenderingCompleted;
        
        /// <summary>
        /// The only child; it renders the result and is also used to measure every candidate slice
        /// during the search.
        /// </summary>
        private TextBlock textBlock;

        /// <summary>
        /// Text as displayed after formatting and trimming; set only by MeasureOverride.
        /// </summary>
        public String FormattedText { get; private set; }
        /// <summary>
        /// The slice of Text chosen to fit, before formatting; it is trimmed by the same
        /// partial-word rule as FormattedText.
        /// </summary>
        public String RawText { get; private set; }
        /// <summary>
        /// Size of RawText in FileHelper's default encoding, or 0 when the conversion returns null.
        /// </summary>
        public int ActualTextLengthInBytes { get; set; }

        /// <summary>
        /// Not a dependency property, so changing it does not schedule a new measure. It defaults
        /// to BOTTOM, the enum's zero value.
        /// </summary>
        public TXTReader.Model.TrimmingSideType TrimmingSide { get; set; }
        /// <summary>
        /// When false, exactly one character is dropped at the cut edge instead of a whole partial
        /// word.
        /// </summary>
        public Boolean IsTrimPartialWordEnabled { get; set; }
        /// <summary>
        /// Passed to the TxtReaderUtilities formatting calls for each candidate slice.
        /// </summary>
        public Boolean IsAutoFormatOn { get; set; }

        #region dependency properties

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", 
            typeof(String), 
            typeof(BoundedTextBlock), 
            new PropertyMetadata(String.Empty, OnTextChanged));

        public String Text
        {
            get { return (String)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BoundedTextBlock)d).OnTextChanged(e);
        }

        protected virtual void OnTextChanged(DependencyPropertyChangedEventArgs e)
        {
            // A new Text only schedules a new measure; all trimming happens in MeasureOverride.
            InvalidateMeasure();
        }

        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping",
            typeof(TextWrapping),
            typeof(BoundedTextBlock),
            new PropertyMetadata(TextWrapping.NoWrap,
                OnTextWrappingChanged));

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        private static void OnTextWrappingChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BoundedTextBlock)d).OnTextWrappingChanged(e);
        }

        protected virtual void OnTextWrappingChanged(DependencyPropertyChangedEventArgs e)
        {
            // Forwarded to the inner TextBlock; only the Wrap value also switches MeasureOverride
            // to height-bounded measuring.
            this.textBlock.TextWrapping = (TextWrapping)e.NewValue;
        }

        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register("TextAlignment",
            typeof(TextAlignment),
            typeof(BoundedTextBlock),
            new PropertyMetadata(TextAlignment.Left,
                OnTextAlignmentChanged));

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        private static void OnTextAlignmentChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BoundedTextBlock)d).OnTextAlignmentChanged(e);
        }

        protected virtual void OnTextAlignmentChanged(DependencyPropertyChangedEventArgs e)
        {
            this.textBlock.TextAlignment = (TextAlignment)e.NewValue;
        }

        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight",
            typeof(double),
            typeof(BoundedTextBlock),
            new PropertyMetadata((double)(0),
                OnLineHeightChanged));

        public double LineHeight
        {
            get { return (double)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        private static void OnLineHeightChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BoundedTextBlock)d).OnLineHeightChanged(e);
        }

        protected virtual void OnLineHeightChanged(DependencyPropertyChangedEventArgs e)
        {
            // Reads the property rather than e.NewValue; both hold the same value inside the
            // callback.
            this.textBlock.LineHeight = this.LineHeight;
        }

        public static readonly DependencyProperty LineStackingStrategyProperty =
            DependencyProperty.Register("LineStackingStrategy",
            typeof(LineStackingStrategy),
            typeof(BoundedTextBlock),
            new PropertyMetadata(LineStackingStrategy.BlockLineHeight,
                OnLineStackingStrategyChanged));

        public LineStackingStrategy LineStackingStrategy
        {
            get { return (LineStackingStrategy)GetValue(LineStackingStrategyProperty); }
            set { SetValue(LineStackingStrategyProperty, value); }
        }

        private static void OnLineStackingStrategyChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BoundedTextBlock)d).OnLineStackingStrategyChanged(e);
        }

        protected virtual void OnLineStackingStrategyChanged(DependencyPropertyChangedEventArgs e)
        {
            this.textBlock.LineStackingStrategy = (LineStackingStrategy)e.NewValue;
        }

        #endregion

        public BoundedTextBlock()
        {
            // Property-changed callbacks fire only on a change, so until a property is set the
            // inner TextBlock keeps its own defaults rather than this control's metadata defaults.
            this.textBlock = new TextBlock();
            this.Content = this.textBlock;

            // Default setting.
            this.IsTrimPartialWordEnabled = true;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Only TextWrapping.Wrap counts as wrapping: then the width stays bounded and the
            // needed height is compared, otherwise the width is unbounded and the single-line
            // width is compared.
            Boolean isWrapByWord = this.TextWrapping == TextWrapping.Wrap;
            Size adjustedAvailableSize = isWrapByWord ?
                new Size(availableSize.Width, Double.PositiveInfinity) :
                new Size(Double.PositiveInfinity, availableSize.Height);

            TxtReaderUtilities.ShowDebugInfoWithTime("Trim Start");

            if (this.TrimmingSide == Model.TrimmingSideType.BOTTOM) // Trim from bottom
            {
                // Start from the whole text so that an empty Text, which skips the loop, still
                // leaves consistent values.
                RawText = Text;
                this.textBlock.Text = RawText;

                // Searches for the longest prefix Text[0..mid] that fits; right is kept on an
                // overflowing length (right = mid, not mid - 1) so the loop ends on the first
                // length that overflows.
                int left = 0, right = Text.Length - 1, mid;  // inclusive range

                while (left <= right)
                {
                    mid = (left + right) / 2;
                                      
                    RawText = this.Text.Substring(0, mid + 1);
                    this.textBlock.Text = TxtReaderUtilities.FormatTextWithTailingSpaces(RawText, IsAutoFormatOn);
                    // Only the chosen branch runs, so each iteration measures the inner TextBlock
                    // once.
                    if (isWrapByWord ?
                        base.MeasureOverride(adjustedAvailableSize).Height > availableSize.Height :
                        base.MeasureOverride(adjustedAvailableSize).Width > availableSize.Width)
                    {
                        // shrink the search space.
                        if (right == mid) break;
                        right = mid;
                    }
                    else
                    {
                        // abandon the left side that won't be used.
                        left = mid + 1;
                    }
                }

                // left stays inside the text only when some prefix overflowed, and then the inner
                // TextBlock still holds that overflowing prefix. Example with 10 characters of
                // which 6 fit: mid 4 fits (left 5), mid 7 overflows (right 7), mid 6 overflows
                // (right 6), mid 5 fits (left 6), mid 6 overflows and breaks with a 7-character
                // prefix, from which at least one character is cut. If everything fits, left ends
                // at Text.Length and nothing is cut.
                if (left <= Text.Length - 1)
                {
                    // Formatted and raw text are cut independently by the same rule.
                    textBlock.Text = trimPartialWordAtEnd(textBlock.Text, IsTrimPartialWordEnabled);
                    RawText = trimPartialWordAtEnd(RawText, IsTrimPartialWordEnabled);
                }

                // Trim the trailing spaces after clipping partial word.
                textBlock.Text = TxtReaderUtilities.TrimTailingSpaces(textBlock.Text);
                // Captured after the final trim so it matches what is displayed.
                FormattedText = textBlock.Text;

                byte[] _bytes = FileHelper.StrToByteArray(RawText, FileHelper.GetDefaultEncoding());
                ActualTextLengthInBytes = (_bytes != null ? _bytes.Length : 0);
            }
            else  // Trim from top
            {
                RawText = this.Text;
                this.textBlock.Text = RawText;

                // Searches for the smallest start index whose suffix fits; left is kept on an
                // overflowing start, and a fitting start moves right below it to try a longer
                // suffix.
                int left = 0, right = Text.Length - 1, mid;  // inclusive range

                while (left <= right)
                {
                    mid = (left + right + 1 /* Need even length (upper middle) when left = right - 1 to avoid dead loop */) / 2;
                    
                    RawText = this.Text.Substring(mid, this.Text.Length - mid);
                    this.textBlock.Text = TxtReaderUtilities.FormatTextWithLeadingSpaces(RawText, IsAutoFormatOn);
                    if (isWrapByWord ?
                        base.MeasureOverride(adjustedAvailableSize).Height > availableSize.Height :
                        base.MeasureOverride(adjustedAvailableSize).Width > availableSize.Width)
                    {
                        // shrink the search space.
                        if (left == mid) break;
                        left = mid;
                    }
                    else
                    {
                        // abandon the right side that won't be used.
                        right = mid - 1;
                    }
                }

                // right drops below 0 only when the whole text fits; otherwise the loop broke on
                // an overflowing suffix. Example with 10 characters where the suffix from index 4
                // fits but the one from 3 does not: mid 5 fits (right 4), mid 2 overflows (left
                // 2), mid 3 overflows (left 3), mid 4 fits (right 3), mid 3 overflows and breaks,
                // leaving the 7-character suffix to be cut at its start.
                if (right >= 0)
                {
                    textBlock.Text = trimPartialWordAtStart(textBlock.Text, IsTrimPartialWordEnabled);
                    RawText = trimPartialWordAtStart(RawText, IsTrimPartialWordEnabled);
                }

                // Trim the leading spaces after clipping partial word.
                textBlock.Text = TxtReaderUtilities.TrimLeadingSpace(textBlock.Text);
                FormattedText = textBlock.Text;

                byte[] _bytes = FileHelper.StrToByteArray(RawText, FileHelper.GetDefaultEncoding());
                ActualTextLengthInBytes = (_bytes != null ? _bytes.Length : 0);
            }

            // Raised on every measure pass, even when nothing was cut.
            if (TextRenderingCompleted != null)
                TextRenderingCompleted(this, EventArgs.Empty);

            TxtReaderUtilities.ShowDebugInfoWithTime("Trim End");

            // Measures the final text again against the real constraint, which gives this
            // control's desired size.
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Drops the trailing partial word of an overflowing slice. With trimming off, only the
        /// last character goes. Otherwise a trailing space or three-plus-byte character is removed
        /// alone; if there is none, it scans back for the nearest such character and keeps
        /// everything up to and including it, so "ab cd" becomes "ab ". With no such character
        /// anywhere, the text is returned unchanged.
        /// </summary>
        private static String trimPartialWordAtEnd(String text, Boolean isTrimWordEnabled)
        {
            if (isTrimWordEnabled == false)
            {
                text = text.Substring(0, text.Length - 1);
            }
            else
            {
                char lastChar = text[text.Length - 1];
                // Three-plus-byte characters count as word boundaries, so text without spaces can
                // still be cut between them.
                if (FileHelper.isSpace(lastChar) || FileHelper.isThreePlusBytesChar(lastChar))
                {
                    text = text.Substring(0, text.Length - 1);
                }
                else
                {
                    for (int c = 2; c <= text.Length; c++)
                    {
                        char ch = text[text.Length - c];
                        if (FileHelper.isSpace(ch) || FileHelper.isThreePlusBytesChar(ch))
                        {
                            text = text.Substring(0, text.Length - c + 1 /* exclude space */);
                            break;
                        }
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Mirrors trimPartialWordAtEnd at the start. With trimming off, the first character goes;
        /// a leading space or three-plus-byte character is removed alone. Otherwise everything
        /// before the first such character from index 1 on is dropped, keeping that character, so
        /// "ab cd" becomes " cd", whose space TrimLeadingSpace then removes. With no such character
        /// the text is unchanged.
        /// </summary>
        private static String trimPartialWordAtStart(String text, Boolean isTrimWordEnabled)
        {
            if (isTrimWordEnabled == false)
            {
                text = text.Substring(1, text.Length - 1);
            }
            else
            {
                char firstChar = text[0];
                if (FileHelper.isSpace(firstChar) || FileHelper.isThreePlusBytesChar(firstChar))
                {
                    text = text.Substring(1, text.Length - 1);
                }
                else
                {
                    for (int c = 1; c < text.Length; c++)
                    {
                        char ch = text[c];
                        if (FileHelper.isSpace(ch) || FileHelper.isThreePlusBytesChar(ch))
                        {
                            text = text.Substring(c /* exclude space */);
                            break;
                        }
                    }
                }
            }

            return text;
        }
    }
}
