// Stand-in for the Windows Phone Toolkit (gestures, context menus, toggle switches, list pickers, tilt),
// Tomers' NotificationBox, the PickerBoxDialog, and the Microsoft Advertising control (which shows no ad).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Phone;

namespace Microsoft.Phone.Controls
{
    public static class TiltEffect
    {
        public static readonly List<Type> TiltableItems = new List<Type>();

        /// <summary>
        /// The value is dropped, so nothing tilts, whereas the toolkit sets the attached
        /// IsTiltEnabled property, which tilts an element while it is pressed.
        /// </summary>
        public static void SetIsTiltEnabled(DependencyObject source, bool value) { }
    }

    public class GestureEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class DragStartedGestureEventArgs : GestureEventArgs
    {
    }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }
    }

    public class DragCompletedGestureEventArgs : GestureEventArgs
    {
        public double HorizontalVelocity { get; internal set; }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public double VerticalVelocity { get; internal set; }
        public Orientation Direction { get; internal set; }
    }

    public class GestureListener : DependencyObject
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<DragStartedGestureEventArgs> DragStarted;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<FlickGestureEventArgs> Flick;

        internal bool Has(string gesture)
        {
            return gesture == "Tap" ? Tap != null : gesture == "Hold" ? Hold != null : DragStarted != null || Flick != null;
        }

        internal void RaiseTap(object sender) { if (Tap != null) Tap(sender, new GestureEventArgs()); }
        internal void RaiseHold(object sender) { if (Hold != null) Hold(sender, new GestureEventArgs()); }

        /// <summary>A swipe: a drag of the given size, then a flick.</summary>
        internal void RaiseSwipe(object sender, double dx, double dy)
        {
            Orientation dir = Math.Abs(dx) >= Math.Abs(dy) ? Orientation.Horizontal : Orientation.Vertical;
            if (DragStarted != null) DragStarted(sender, new DragStartedGestureEventArgs());
            if (DragDelta != null) DragDelta(sender, new DragDeltaGestureEventArgs { HorizontalChange = dx });
            // Both velocities are four times the given offset, not measured from touch movement as
            // they are in the toolkit.
            if (DragCompleted != null) DragCompleted(sender, new DragCompletedGestureEventArgs { HorizontalVelocity = dx * 4 });
            if (Flick != null) Flick(sender, new FlickGestureEventArgs { VerticalVelocity = dy * 4, Direction = dir });
        }
    }

    public static class GestureService
    {
        public static readonly DependencyProperty GestureListenerProperty = DependencyProperty.Reg("GestureListener", typeof(GestureListener), typeof(GestureService), null);

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            GestureListener l = (GestureListener)obj.GetValue(GestureListenerProperty);
            if (l == null) obj.SetValue(GestureListenerProperty, l = new GestureListener());
            return l;
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            obj.SetValue(GestureListenerProperty, value);
        }
    }

    public class MenuItem : ButtonBase
    {
        public object Header { get; set; }
    }

    /// <summary>Opens on a long press (Loaded), runs the chosen item, then closes (Unloaded).</summary>
    public class ContextMenu : ItemsControl
    {
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.Reg("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), null);

        public static ContextMenu GetContextMenu(DependencyObject element) { return (ContextMenu)element.GetValue(ContextMenuProperty); }
        public static void SetContextMenu(DependencyObject element, ContextMenu value) { element.SetValue(ContextMenuProperty, value); }
    }

    public class ToggleSwitch : ToggleButton
    {
        public object Header { get; set; }

        // Its header above the switch: two lines of text.
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(availableSize.Width, FontSize * 8 / 3 + 24);
        }
    }

    public class ListPickerItem : ContentControl
    {
    }

    public class ListPicker : Selector
    {
        public object Header { get; set; }
        public DataTemplate FullModeItemTemplate { get; set; }

        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (value == null || IndexOf(value) < 0) throw new InvalidOperationException("SelectedItem must always be set to a valid value.");
                base.SelectedItem = value;
            }
        }

        internal override void Regenerate()
        {
            base.Regenerate();
            if (base.SelectedItem == null && CurrentItems().Count > 0) SelectedIndex = 0;
        }

        // Closed, it shows one item in one box: its items lie on top of each other.
        internal override Panel CreatePanel()
        {
            return new Grid();
        }
    }
}

namespace Tomers.Phone.Controls
{
    public class NotificationBoxCommand
    {
        public NotificationBoxCommand(string content, Action execute)
        {
            Content = content;
            Execute = execute;
        }

        public string Content { get; private set; }

        internal Action Execute { get; private set; }
    }

    /// <summary>A message over the page with one button per command; it does not block its caller.</summary>
    public static class NotificationBox
    {
        public static void Show(string title, string message, params NotificationBoxCommand[] commands)
        {
            Dialogs.Show(title, message, commands.Select(c => c.Content).ToList(), i => commands[i].Execute());
        }
    }
}

namespace Phone.Controls
{
    /// <summary>A full-screen list to pick one item from; the host's `pick N` chooses, `back` closes it unchosen.</summary>
    public class PickerBoxDialog
    {
        public IEnumerable ItemSource { get; set; }
        public string Title { get; set; }
        public int SelectedIndex { get; set; }

        public event EventHandler Closed;

        public void Show()
        {
            List<string> items = ItemSource.Cast<object>().Select((o, i) => (i == SelectedIndex ? "* " : "") + o).ToList();
            Dialogs.Show(Title, "pick one", items, i =>
            {
                SelectedIndex = i;
                if (Closed != null) Closed(this, EventArgs.Empty);
            }, true);
        }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    public enum AdModel
    {
        Contextual
    }

    /// <summary>Shows no ad; it only says which ad unit it would show.</summary>
    public class AdControl : Control
    {
        /// <summary>
        /// The ad model and the auto-refresh flag are not kept, and no ad is ever requested, unlike
        /// the Microsoft Advertising control.
        /// </summary>
        public AdControl(string applicationId, string adUnitId, AdModel adModel, bool isAutoRefreshEnabled)
        {
            ApplicationId = applicationId;
            AdUnitId = adUnitId;
        }

        public static bool TestMode { get; set; }
        public string ApplicationId { get; private set; }
        public string AdUnitId { get; private set; }

        public override string ToString()
        {
            return "ad " + AdUnitId;
        }
    }
}
