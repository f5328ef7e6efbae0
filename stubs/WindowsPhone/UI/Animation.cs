// Stand-in for Silverlight's storyboards (System.Windows.Media.Animation): a storyboard sets its start
// values when it begins and its end values when its duration has passed on the UI clock, then raises
// Completed; FillBehavior Stop hands the properties back to their own values, and a value set after the
// end replaces the one held. Nothing in between.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows.Media.Animation
{
    public enum FillBehavior
    {
        HoldEnd,
        Stop
    }

    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }

        public static KeyTime FromTimeSpan(TimeSpan timeSpan)
        {
            return new KeyTime { TimeSpan = timeSpan };
        }
    }

    public abstract class Timeline : DependencyObject
    {
        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;
        public Duration Duration { get; set; }
        public FillBehavior FillBehavior { get; set; }

        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }

        /// <summary>A key-frame animation's frames: when, and what value.</summary>
        internal virtual IEnumerable<KeyValuePair<TimeSpan, object>> Frames
        {
            get { return null; }
        }

        internal virtual TimeSpan Length
        {
            get { return Duration.HasTimeSpan ? Duration.TimeSpan : Frames == null ? TimeSpan.FromSeconds(1) : Frames.Select(f => f.Key).DefaultIfEmpty().Max(); }
        }

        internal virtual object StartValue(object current)
        {
            return Frames == null ? current : Frames.Where(f => f.Key == TimeSpan.Zero).Select(f => f.Value).DefaultIfEmpty(current).First();
        }

        internal virtual object EndValue(object current)
        {
            return Frames.OrderBy(f => f.Key).Select(f => f.Value).DefaultIfEmpty(current).Last();
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }

        internal override object StartValue(object current)
        {
            return From.HasValue ? From.Value : current;
        }

        internal override object EndValue(object current)
        {
            return To.HasValue ? To.Value : current;
        }
    }

    public abstract class DoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public double Value { get; set; }
    }

    public class EasingDoubleKeyFrame : DoubleKeyFrame
    {
    }

    [ContentProperty("KeyFrames")]
    public class DoubleAnimationUsingKeyFrames : Timeline
    {
        public List<DoubleKeyFrame> KeyFrames { get; } = new List<DoubleKeyFrame>();

        internal override IEnumerable<KeyValuePair<TimeSpan, object>> Frames
        {
            get { return KeyFrames.Select(k => new KeyValuePair<TimeSpan, object>(k.KeyTime.TimeSpan, k.Value)); }
        }
    }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public object Value { get; set; }
    }

    public class DiscreteObjectKeyFrame : ObjectKeyFrame
    {
    }

    [ContentProperty("KeyFrames")]
    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        public List<ObjectKeyFrame> KeyFrames { get; } = new List<ObjectKeyFrame>();

        internal override IEnumerable<KeyValuePair<TimeSpan, object>> Frames
        {
            get { return KeyFrames.Select(k => new KeyValuePair<TimeSpan, object>(k.KeyTime.TimeSpan, k.Value)); }
        }
    }

    [ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.Reg("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.Reg("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);
        private static readonly DependencyProperty TargetProperty = DependencyProperty.Reg("Target", typeof(DependencyObject), typeof(Storyboard), null);

        private DispatcherTimer timer;
        private readonly List<KeyValuePair<DependencyObject, DependencyProperty>> animating = new List<KeyValuePair<DependencyObject, DependencyProperty>>();

        /// <summary>Where the storyboard's TargetNames are looked up (set when it is loaded from XAML).</summary>
        internal FrameworkElement NameScopeOwner;

        public List<Timeline> Children { get; } = new List<Timeline>();

        internal bool IsRunning
        {
            get { return timer != null; }
        }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.SetValue(TargetProperty, target); }
        public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }
        public static string GetTargetName(Timeline element) { return (string)element.GetValue(TargetNameProperty); }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.SetValue(TargetPropertyProperty, path); }
        public static PropertyPath GetTargetProperty(Timeline element) { return (PropertyPath)element.GetValue(TargetPropertyProperty); }

        internal override object EndValue(object current)
        {
            return current;
        }

        private KeyValuePair<DependencyObject, DependencyProperty> Resolve(Timeline t)
        {
            DependencyObject target = (DependencyObject)t.GetValue(TargetProperty);
            string name = GetTargetName(t);
            if (target == null && name != null && NameScopeOwner != null) target = NameScopeOwner.FindName(name) as DependencyObject;
            PropertyPath path = GetTargetProperty(t);
            if (target == null || path == null) throw new InvalidOperationException("Cannot resolve the animation's target " + name);
            if (path.Parameter is DependencyProperty) return new KeyValuePair<DependencyObject, DependencyProperty>(target, (DependencyProperty)path.Parameter);
            string[] segments = path.Path.Replace(").(", ")|(").Split('|');
            DependencyProperty dp = null;
            for (int i = 0; i < segments.Length; i++)
            {
                if (i > 0) target = (DependencyObject)target.GetValue(dp);
                string s = segments[i].Trim('(', ')');
                int dot = s.LastIndexOf('.');
                Type owner = dot < 0 ? target.GetType() : typeof(Storyboard).Assembly.GetTypes().First(ty => ty.Name == s.Substring(0, dot));
                dp = DependencyProperty.Find(owner, s.Substring(dot + 1));
            }
            return new KeyValuePair<DependencyObject, DependencyProperty>(target, dp);
        }

        internal override TimeSpan Length
        {
            get { return Duration.HasTimeSpan ? Duration.TimeSpan : Children.Select(c => (c.BeginTime ?? TimeSpan.Zero) + c.Length).DefaultIfEmpty().Max(); }
        }

        public void Begin()
        {
            Stop();
            List<KeyValuePair<Timeline, KeyValuePair<DependencyObject, DependencyProperty>>> targets = Children.Select(c => new KeyValuePair<Timeline, KeyValuePair<DependencyObject, DependencyProperty>>(c, Resolve(c))).ToList();
            foreach (var t in targets)
            {
                // Each child's start value is set at Begin even if the child has a BeginTime;
                // Silverlight leaves the property alone until that child begins.
                object start = t.Key.StartValue(t.Value.Key.GetValue(t.Value.Value));
                Set(t.Value, start);
            }
            // The storyboard's own BeginTime is not waited for here, unlike Silverlight, which
            // delays the whole storyboard by it.
            timer = new DispatcherTimer { Interval = Length };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer = null;
                foreach (var t in targets) Set(t.Value, t.Key.EndValue(t.Value.Key.GetValue(t.Value.Value)));
                // Only the storyboard's FillBehavior is read and each child's own is ignored,
                // whereas Silverlight applies every child's FillBehavior.
                if (FillBehavior == FillBehavior.Stop) Release();
                RaiseCompleted();
            };
            timer.Start();
        }

        private void Set(KeyValuePair<DependencyObject, DependencyProperty> target, object value)
        {
            target.Key.SetAnimatedValue(target.Value, Xaml.XamlLoader.ConvertValue(value, target.Value.PropertyType), this);
            if (!animating.Contains(target)) animating.Add(target);
        }

        private void Release()
        {
            foreach (var t in animating) t.Key.ClearAnimatedValue(t.Value, this);
            animating.Clear();
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
            Release();
        }

        /// <summary>
        /// Does nothing in this stub, so a running storyboard still ends on time and raises
        /// Completed; Silverlight's Pause freezes it until Resume.
        /// </summary>
        public void Pause()
        {
        }
    }
}
