// Stand-in for the phone itself: starts the app on its UI thread, navigates it to its start page (or a
// tile's page), takes the user's touches as commands, and prints the screen. The phone host
// (stubs/Phone) calls it by reflection, with strings only, one app run per load context.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace Microsoft.Phone
{
    /// <summary>
    /// Runs a phone app for text-driven use and lets a caller act as its user. Launch points
    /// isolated storage at a folder, takes the start page from the app's WMAppManifest.xml when no
    /// URI is given, and starts a background UI thread. That thread loads the app assembly into
    /// this class's load context, creates its Application subclass and navigates the frame. Launch
    /// waits for this and rethrows any startup exception. Do queues one command on the dispatcher,
    /// waits until it is idle, then builds the screen text on the UI thread with an "error:" line
    /// first if the command failed. Screen prints named elements, buttons, lists, the application
    /// bar, open dialogs, phone events and crashes; reportedErrors keeps each crash from being
    /// printed twice. The closing flag ends the UI thread's frame, and settings are saved once the
    /// app closes through Do or Quit.
    /// </summary>
    public static class PhoneRuntime
    {
        private static Dispatcher dispatcher;
        private static Thread uiThread;
        private static bool closing;
        private static int reportedErrors;

        public static bool Running
        {
            get { return uiThread != null && !closing; }
        }

        /// <summary>Starts the app in <paramref name="appAssemblyPath"/> with its isolated storage in <paramref name="storageRoot"/>,
        /// at <paramref name="uri"/> (null: the start page its manifest names).</summary>
        public static string Launch(string appAssemblyPath, string storageRoot, string uri)
        {
            IsolatedStorageFile.RootPath = storageRoot;
            Directory.CreateDirectory(storageRoot);
            if (uri == null)
            {
                XDocument manifest = XDocument.Load(Path.Combine(Path.GetDirectoryName(appAssemblyPath), "Properties", "WMAppManifest.xml"));
                uri = manifest.Descendants("DefaultTask").First().Attribute("NavigationPage").Value;
            }
            dispatcher = Dispatcher.Current;
            Exception failed = null;
            using (ManualResetEvent started = new ManualResetEvent(false))
            {
                uiThread = new Thread(() =>
                {
                    dispatcher.Attach();
                    try
                    {
                        Assembly app = AssemblyLoadContext.GetLoadContext(typeof(PhoneRuntime).Assembly).LoadFromAssemblyPath(appAssemblyPath);
                        Type appType = app.GetTypes().First(t => typeof(Application).IsAssignableFrom(t));
                        Application application = (Application)Activator.CreateInstance(appType);
                        if (application.RootVisual == null) application.RootVisual = PhoneApplicationFrame.Current;
                        PhoneApplicationFrame.Current.Navigate(new Uri(uri, UriKind.Relative));
                    }
                    catch (Exception e)
                    {
                        failed = e;
                    }
                    started.Set();
                    if (failed == null) dispatcher.PushFrame(() => closing);
                });
                uiThread.IsBackground = true;
                uiThread.Start();
                started.WaitOne();
            }
            if (failed != null) throw failed;
            return Do("wait 0.5");
        }

        /// <summary>Runs one command of the user's (see the README) and returns the screen after it.</summary>
        public static string Do(string command)
        {
            if (!Running) return "(the app is not running)";
            string error = null;
            dispatcher.BeginInvoke(() =>
            {
                try
                {
                    Run(command.Trim());
                }
                catch (Exception e)
                {
                    if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    error = e is CommandException ? e.Message : e.ToString();
                }
                if (PhoneApplicationFrame.Current.Closed) closing = true;
                else dispatcher.Wait(TimeSpan.FromSeconds(0.5));
            });
            dispatcher.WaitForIdle(TimeSpan.FromMilliseconds(60), TimeSpan.FromSeconds(60));
            if (closing)
            {
                Save();
                return (error == null ? "" : "error: " + error + "\n") + "(the app closed)";
            }
            string screen = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                dispatcher.BeginInvoke(() =>
                {
                    screen = Screen();
                    done.Set();
                });
                done.WaitOne();
            }
            return (error == null ? "" : "error: " + error + "\n") + screen;
        }

        /// <summary>The app closes as the phone closes it: Closing, then its settings are saved.</summary>
        public static void Quit()
        {
            if (!Running) return;
            dispatcher.BeginInvoke(() => closing = true);
            uiThread.Join(TimeSpan.FromSeconds(10));
            Save();
        }

        private static void Save()
        {
            IsolatedStorageSettings.ApplicationSettings.Save();
            IsolatedStorageSettings.Reset();
        }

        /// <summary>The tiles on the start screen, one a line: "index title uri".</summary>
        public static string Tiles()
        {
            return string.Join("\n", ShellTile.ActiveTiles.Select((t, i) => i + " " + t.Title + " " + t.NavigationUri.OriginalString));
        }

        private class CommandException : Exception
        {
            public CommandException(string message) : base(message) { }
        }

        private static PhoneApplicationPage Page
        {
            get { return PhoneApplicationFrame.Current.Page; }
        }

        /// <summary>
        /// Unlike a real touch screen, commands are not hit-tested by position: each one names its
        /// target by element name, by item index as LIST[i], or by shown text, and the target's
        /// handlers are raised directly.
        /// </summary>
        private static void Run(string command)
        {
            string[] w = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string verb = w[0], arg = w.Length > 1 ? w[1] : null;
            string rest = w.Length > 2 ? command.Substring(command.IndexOf(w[2], command.IndexOf(w[1], StringComparison.Ordinal) + w[1].Length, StringComparison.Ordinal)) : null;
            switch (verb)
            {
                case "screen":
                    return;
                case "wait":
                    dispatcher.Wait(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                    return;
                case "dialog":
                    if (Dialogs.Open.Count == 0) throw new CommandException("no dialog is open");
                    Dialogs.Answer(int.Parse(arg));
                    return;
                case "back":
                    if (Dialogs.Open.Count > 0) Dialogs.Back();
                    else if (PhotoChooserTask.Waiting != null) PhotoChooserTask.Waiting.Complete(null);
                    else PhoneApplicationFrame.Current.BackKey();
                    return;
                case "choose":
                    if (PhotoChooserTask.Waiting == null) throw new CommandException("nothing asks for a picture");
                    PhotoChooserTask.Waiting.Complete(command.Substring(7).Trim());
                    return;
                case "rotate":
                    PhoneApplicationFrame.Current.DeviceLandscape = !PhoneApplicationFrame.Current.DeviceLandscape;
                    PhoneApplicationFrame.Current.UpdateOrientation();
                    return;
                case "appbar":
                    AppBar(command.Substring(7).Trim());
                    return;
                case "pick":
                    if (rest == null)
                    {
                        if (Dialogs.Open.Count == 0) throw new CommandException("no list is open");
                        Dialogs.Answer(int.Parse(arg));
                    }
                    else
                    {
                        Selector picker = Find<Selector>(arg);
                        picker.SelectedIndex = int.Parse(rest);
                    }
                    return;
            }
            if (Dialogs.Open.Count > 0) throw new CommandException("a dialog is open: answer it with `dialog N` or `back`");
            switch (verb)
            {
                case "tap":
                    Tap(command.Substring(verb.Length).Trim());
                    return;
                case "menu":
                    Menu(arg, rest);
                    return;
                case "type":
                    Type(arg, rest ?? "");
                    return;
                case "key":
                    Find<UIElement>(arg).RaiseKeyDown((Key)Enum.Parse(typeof(Key), rest, true));
                    return;
                case "select":
                    string[] range = rest.Split(' ');
                    Find<TextBox>(arg).Select(int.Parse(range[0]), int.Parse(range[1]));
                    return;
                case "toggle":
                    ToggleButton toggle = Find<ToggleButton>(arg);
                    Hittable(toggle);
                    toggle.OnClick();
                    return;
                case "slide":
                    Slide(Find<Slider>(arg), double.Parse(rest, CultureInfo.InvariantCulture));
                    return;
                case "swipe":
                    Swipe(arg, rest);
                    return;
                case "hold":
                    UIElement held = Find<UIElement>(arg);
                    Hittable(held);
                    foreach (KeyValuePair<UIElement, GestureListener> l in Listeners(held, "Hold")) l.Value.RaiseHold(l.Key);
                    return;
            }
            throw new CommandException("unknown command: " + verb);
        }

        private static void AppBar(string text)
        {
            IApplicationBar bar = Page.ApplicationBar;
            if (bar == null || !bar.IsVisible) throw new CommandException("the application bar is hidden");
            ApplicationBarMenuItem item = bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>())
                .FirstOrDefault(i => string.Equals(i.Text, text, StringComparison.OrdinalIgnoreCase));
            if (item == null) throw new CommandException("no application bar item " + text);
            if (!item.IsEnabled) throw new CommandException(text + " is disabled");
            item.PerformClick();
        }

        /// <summary>Finds a shown element by name (LIST[i] is item i of a list, LIST[i].NAME an element in it) or by its text.</summary>
        private static T Find<T>(string name) where T : class
        {
            UIElement scope = PhoneApplicationFrame.Current;
            int dot = name.IndexOf("].", StringComparison.Ordinal);
            if (dot > 0)
            {
                scope = Item(name.Substring(0, dot + 1));
                name = name.Substring(dot + 2);
            }
            else if (name.EndsWith("]", StringComparison.Ordinal))
            {
                T item = Item(name) as T;
                if (item != null) return item;
            }
            List<UIElement> all = Walk(scope).Where(Shown).ToList();
            T found = all.OfType<FrameworkElement>().Where(e => e.Name == name).OfType<T>().FirstOrDefault()
                ?? all.Where(e => string.Equals(OwnText(e), name, StringComparison.OrdinalIgnoreCase)).Select(e => Up(e).OfType<T>().FirstOrDefault()).FirstOrDefault(e => e != null);
            if (found == null) throw new CommandException("nothing called " + name + " on the screen");
            return found;
        }

        private static ContentControl Item(string reference)
        {
            int open = reference.IndexOf('[');
            ItemsControl list = Find<ItemsControl>(reference.Substring(0, open));
            int index = int.Parse(reference.Substring(open + 1, reference.Length - open - 2));
            if (index < 0 || index >= list.Containers.Count) throw new CommandException(reference + ": the list has " + list.Containers.Count + " items");
            return list.Containers[index];
        }

        private static IEnumerable<UIElement> Walk(UIElement e)
        {
            yield return e;
            foreach (UIElement c in e.VisualChildren.ToArray())
            {
                foreach (UIElement d in Walk(c)) yield return d;
            }
        }

        private static IEnumerable<UIElement> Up(UIElement e)
        {
            for (; e != null; e = e.VisualParent) yield return e;
        }

        private static Point Position(UIElement e)
        {
            double x = 0, y = 0;
            foreach (UIElement a in Up(e))
            {
                x += a.Offset.X;
                y += a.Offset.Y;
            }
            return new Point(x, y);
        }

        /// <summary>Visible, not transparent, and at least partly on the screen.</summary>
        private static bool Shown(UIElement e)
        {
            foreach (UIElement a in Up(e))
            {
                if (a.Visibility != Visibility.Visible || a.Opacity <= 0) return false;
                if (a.VisualParent != null && a.VisualParent.VisualChildren.Skip(a.VisualParent.VisualChildren.IndexOf(a) + 1).Any(Covers)) return false;
            }
            FrameworkElement fe = e as FrameworkElement;
            if (fe == null) return true;
            Point p = Position(e);
            Size screen = LayoutManager.ScreenSize;
            return fe.ActualWidth > 0 && fe.ActualHeight > 0 && p.X < screen.Width && p.Y < screen.Height && p.X + fe.ActualWidth > 0 && p.Y + fe.ActualHeight > 0;
        }

        private static void Hittable(UIElement e)
        {
            foreach (UIElement a in Up(e))
            {
                Control c = a as Control;
                if (!a.IsHitTestVisible || (c != null && !c.IsEnabled)) throw new CommandException(Describe(e) + " does not respond now");
            }
        }

        private static string Describe(UIElement e)
        {
            FrameworkElement fe = e as FrameworkElement;
            return fe != null && !string.IsNullOrEmpty(fe.Name) ? fe.Name : e.GetType().Name;
        }

        private static List<KeyValuePair<UIElement, GestureListener>> Listeners(UIElement e, string gesture)
        {
            return Up(e).Select(a => new KeyValuePair<UIElement, GestureListener>(a, (GestureListener)a.GetValue(GestureService.GestureListenerProperty)))
                .Where(l => l.Value != null && l.Value.Has(gesture)).ToList();
        }

        /// <summary>
        /// A tap raises mouse down and up only on the first element with mouse handlers below any
        /// enclosing button. It then focuses an enclosing text or password box, clicks the button
        /// and raises Tap on every gesture listener up the tree, all in that order on one element.
        /// Naming a list item as LIST[i] only selects it.
        /// </summary>
        private static void Tap(string name)
        {
            UIElement e = Find<UIElement>(name);
            if (name.EndsWith("]", StringComparison.Ordinal) && e is ContentControl && ((ContentControl)e).VisualParent != null)
            {
                Hittable(e);
                Selector list = Up(e).OfType<Selector>().First();
                list.SelectedIndex = list.Containers.IndexOf((ContentControl)e);
                return;
            }
            Hittable(e);
            ButtonBase button = Up(e).OfType<ButtonBase>().FirstOrDefault();
            foreach (UIElement a in Up(e).TakeWhile(a => a != button))
            {
                if (a.HasMouseHandlers) { e.RaiseMouseDown(); e.RaiseMouseUp(); break; }
            }
            Control focus = Up(e).OfType<Control>().FirstOrDefault(c => c is TextBox || c is PasswordBox);
            if (focus != null) focus.Focus();
            if (button != null) button.OnClick();
            foreach (KeyValuePair<UIElement, GestureListener> l in Listeners(e, "Tap")) l.Value.RaiseTap(l.Key);
        }

        private static void Menu(string item, string text)
        {
            UIElement owner = Walk(Find<UIElement>(item)).FirstOrDefault(x => x.GetValue(ContextMenuService.ContextMenuProperty) != null);
            if (owner == null) throw new CommandException(item + " has no menu");
            ContextMenu menu = ContextMenuService.GetContextMenu(owner);
            menu.DataContext = ((FrameworkElement)owner).DataContext;
            menu.RaiseLoaded();
            MenuItem chosen = menu.Items.OfType<MenuItem>().FirstOrDefault(m => string.Equals(Convert.ToString(m.Header), text, StringComparison.OrdinalIgnoreCase));
            if (chosen != null) chosen.OnClick();
            menu.RaiseUnloaded();
            if (chosen == null) throw new CommandException("the menu has " + string.Join(", ", menu.Items.OfType<MenuItem>().Select(m => m.Header)));
        }

        private static void Type(string name, string text)
        {
            Control box = Find<Control>(name);
            Hittable(box);
            box.Focus();
            if (box is PasswordBox) ((PasswordBox)box).Password = text;
            else
            {
                ((TextBox)box).Text = text;
                ((TextBox)box).Select(text.Length, 0);
            }
        }

        private static void Slide(Slider slider, double value)
        {
            Hittable(slider);
            slider.RaiseMouse("Enter", new MouseEventArgs());
            slider.Value = value;
            slider.RaiseMouse("Capture", new MouseEventArgs());
            slider.RaiseMouse("Leave", new MouseEventArgs());
        }

        private static void Swipe(string direction, string name)
        {
            UIElement e = Find<UIElement>(name);
            Hittable(e);
            double dx = direction == "left" ? -300 : direction == "right" ? 300 : 0, dy = direction == "up" ? -300 : direction == "down" ? 300 : 0;
            if (e is Panorama && dy == 0)
            {
                ((Panorama)e).Move(dx < 0 ? 1 : -1);
                return;
            }
            List<KeyValuePair<UIElement, GestureListener>> listeners = Listeners(e, "Swipe");
            if (listeners.Count == 0) throw new CommandException(name + " does not take swipes");
            foreach (KeyValuePair<UIElement, GestureListener> l in listeners) l.Value.RaiseSwipe(l.Key, dx, dy);
        }

        /// <summary>The text an element shows itself (not its children's).</summary>
        private static string OwnText(UIElement e)
        {
            TextBlock tb = e as TextBlock;
            if (tb != null) return tb.Text;
            ContentControl cc = e as ContentControl;
            if (cc != null && cc.Content is string) return (string)cc.Content;
            MenuItem mi = e as MenuItem;
            if (mi != null) return Convert.ToString(mi.Header);
            return null;
        }

        private static bool Named(UIElement e)
        {
            FrameworkElement fe = e as FrameworkElement;
            return fe != null && !string.IsNullOrEmpty(fe.Name);
        }

        private static bool IsList(UIElement e)
        {
            return e is ItemsControl && !(e is ListPicker) && !(e is Panorama);
        }

        /// <summary>An opaque element that fills its parent hides what is under it.</summary>
        private static bool Covers(UIElement e)
        {
            FrameworkElement fe = e as FrameworkElement, parent = e.VisualParent as FrameworkElement;
            if (fe == null || parent == null || fe.Opacity < 1 || fe.ActualWidth < parent.ActualWidth - 1 || fe.ActualHeight < parent.ActualHeight - 1) return false;
            foreach (UIElement x in new[] { e }.Concat(e.VisualChildren.Take(1)))
            {
                object background = x is Panel ? ((Panel)x).Background : x is Control ? ((Control)x).Background : x is Border ? ((Border)x).Background : null;
                if (background is ImageBrush || (background is SolidColorBrush && ((SolidColorBrush)background).Color.A == 255)) return Shown(e);
            }
            return false;
        }

        private static IEnumerable<UIElement> Uncovered(UIElement e)
        {
            int top = e.VisualChildren.FindLastIndex(c => Covers(c));
            return e.VisualChildren.Skip(Math.Max(0, top));
        }

        /// <summary>What the user sees of an element: its text and state, with its unnamed parts' texts.</summary>
        private static string Text(UIElement e, bool top, bool inItem)
        {
            if (!Shown(e) || (!top && !inItem && (Named(e) || IsList(e) || e is ButtonBase || e is WebBrowser || e is Microsoft.Advertising.Mobile.UI.AdControl))) return "";
            List<string> parts = new List<string>();
            TextBox box = e as TextBox;
            if (e is TextBlock) parts.Add(string.Join("\n    ", ((TextBlock)e).ShownLines()));
            else if (box != null) parts.Add("[" + box.Text + "]" + (box.SelectionLength > 0 ? " selected: \"" + box.SelectedText + "\"" : ""));
            else if (e is PasswordBox) parts.Add("[" + new string('*', ((PasswordBox)e).Password.Length) + "]");
            else if (e is Slider) parts.Add("slider " + ((Slider)e).Value.ToString("0.##", CultureInfo.InvariantCulture));
            else if (e is ProgressBar) parts.Add("(working)");
            else if (e is WebBrowser) parts.Add("browser " + ((WebBrowser)e).Source + ": " + ((WebBrowser)e).PageText);
            else if (e is Microsoft.Advertising.Mobile.UI.AdControl) parts.Add(e.ToString());
            else if (e is ToggleSwitch) parts.Add(Convert.ToString(((ToggleSwitch)e).Header));
            else if (e is ListPicker) parts.Add(((ListPicker)e).Header + ": " + Text(((ListPicker)e).Containers[Math.Max(0, ((ListPicker)e).SelectedIndex)], true, true));
            if (!(e is ListPicker))
            {
                foreach (UIElement c in Uncovered(e))
                {
                    string t = Text(c, false, inItem);
                    if (t.Length > 0) parts.Add(t);
                }
            }
            ToggleButton toggle = e as ToggleButton;
            if (toggle != null) parts.Add(toggle.IsChecked == true ? "(on)" : "(off)");
            Control control = e as Control;
            if (control != null && !control.IsEnabled) parts.Add("(disabled)");
            return string.Join(" | ", parts.Where(p => p.Length > 0));
        }

        private static void Print(UIElement e, StringBuilder s)
        {
            if (!Shown(e)) return;
            FrameworkElement fe = e as FrameworkElement;
            if (e is Panorama)
            {
                Panorama p = (Panorama)e;
                s.Append("Panorama: ").Append(p.Title).Append(" | ").Append(((PanoramaItem)p.Containers[p.SelectedIndex]).Header).Append(" (").Append(p.SelectedIndex + 1).Append('/').Append(p.Containers.Count).Append(")\n");
            }
            else if (IsList(e))
            {
                ItemsControl list = (ItemsControl)e;
                s.Append(Named(e) ? fe.Name : "list").Append(": ").Append(list.Containers.Count).Append(" items\n");
                for (int i = 0; i < list.Containers.Count; i++)
                {
                    if (Shown(list.Containers[i])) s.Append("  [").Append(i).Append("] ").Append(Text(list.Containers[i], true, true)).Append('\n');
                }
                return;
            }
            else if (Named(e) || e is ButtonBase || e is WebBrowser || e is Microsoft.Advertising.Mobile.UI.AdControl)
            {
                string t = Text(e, true, false);
                if (t.Length == 0 && e is ButtonBase && Named(e)) t = "(button)";
                if (t.Length == 0 && e is Image && e.HasMouseHandlers) t = "(image)";
                if (t.Length > 0) s.Append(Named(e) ? fe.Name + ": " : e is ButtonBase ? "button: " : "").Append(t).Append('\n');
                if (e is ListPicker) return;
            }
            foreach (UIElement c in Uncovered(e)) Print(c, s);
        }

        /// <summary>The screen: the page, its shown named elements and buttons with their text, lists, the application bar, dialogs, and what happened outside the app.</summary>
        private static string Screen()
        {
            StringBuilder s = new StringBuilder();
            PhoneApplicationPage page = Page;
            s.Append("== ").Append(page == null ? "(no page)" : page.GetType().Name).Append(" (").Append(LayoutManager.ScreenSize.Width > LayoutManager.ScreenSize.Height ? "landscape" : "portrait").Append(") ==\n");
            if (page != null)
            {
                Print(page, s);
                IApplicationBar bar = page.ApplicationBar;
                if (bar != null && bar.IsVisible)
                {
                    s.Append("appbar:");
                    foreach (ApplicationBarMenuItem b in bar.Buttons) s.Append(" [").Append(b.Text).Append(b.IsEnabled ? "" : " (disabled)").Append(']');
                    if (bar.MenuItems.Count > 0) s.Append(" menu: ").Append(string.Join(", ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(m => m.Text)));
                    s.Append('\n');
                }
            }
            foreach (Dialog d in Dialogs.Open) s.Append(d).Append('\n');
            foreach (string line in PhoneEvents.TakeAll()) s.Append(line).Append('\n');
            List<Exception> errors = dispatcher.UnhandledExceptions;
            for (; reportedErrors < errors.Count; reportedErrors++) s.Append("crash: ").Append(errors[reportedErrors].GetType().Name).Append(": ").Append(errors[reportedErrors].Message).Append('\n');
            return s.ToString();
        }
    }
}
