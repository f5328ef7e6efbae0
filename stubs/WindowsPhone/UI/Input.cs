// Stand-in for Silverlight's input events (System.Windows.Input): keys and mouse (touch) events.
namespace System.Windows.Input
{
    /// <summary>
    /// Only four keys exist here; Silverlight's Key has many more.
    /// </summary>
    public enum Key
    {
        None = 0,
        Back = 1,
        Enter = 3,
        Space = 9
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        /// <summary>Where the finger is: the stand-in's touches land in the middle of the element.</summary>
        public Point GetPosition(UIElement relativeTo)
        {
            FrameworkElement fe = relativeTo as FrameworkElement;
            return fe == null ? new Point() : new Point(fe.ActualWidth / 2, fe.ActualHeight / 2);
        }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}
