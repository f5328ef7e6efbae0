// Stand-in for the phone's UI thread (Silverlight's Dispatcher, DispatcherTimer and Deployment).
// One dispatcher runs the app's UI work on one thread; other threads post to it. Timers run on a
// clock that follows real time and that the phone host can move forward (its `wait` command).
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
    }

    public sealed class Dispatcher
    {
        private static Dispatcher current;
        private static readonly object currentLock = new object();

        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TimeSpan skipped;
        private Thread thread;
        private bool waiting;
        private long posted;

        /// <summary>The phone's one UI dispatcher.</summary>
        public static Dispatcher Current
        {
            get
            {
                lock (currentLock)
                {
                    return current ?? (current = new Dispatcher());
                }
            }
        }

        /// <summary>Host: forget the dispatcher (a new app run gets a new UI thread).</summary>
        public static void Reset()
        {
            lock (currentLock)
            {
                current = null;
            }
        }

        /// <summary>Exceptions that escaped the app's UI work, newest last.</summary>
        public List<Exception> UnhandledExceptions { get; } = new List<Exception>();

        /// <summary>The clock timers run on: real time since start plus what `Wait` skipped.</summary>
        public TimeSpan Now
        {
            get { lock (gate) { return clock.Elapsed + skipped; } }
        }

        public bool CheckAccess()
        {
            return thread == null || thread == Thread.CurrentThread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            lock (gate)
            {
                queue.Enqueue(a);
                posted++;
                Monitor.PulseAll(gate);
            }
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() => d.DynamicInvoke(args));
        }

        internal void AddTimer(DispatcherTimer timer)
        {
            lock (gate)
            {
                if (!timers.Contains(timer)) timers.Add(timer);
                Monitor.PulseAll(gate);
            }
        }

        internal void RemoveTimer(DispatcherTimer timer)
        {
            lock (gate)
            {
                timers.Remove(timer);
            }
        }

        /// <summary>Host: the calling thread becomes the UI thread.</summary>
        public void Attach()
        {
            thread = Thread.CurrentThread;
        }

        /// <summary>Host: runs what is queued and the timers that are due; true if anything ran.</summary>
        public bool RunPending()
        {
            bool any = false;
            while (true)
            {
                Action next = null;
                DispatcherTimer due = null;
                lock (gate)
                {
                    if (queue.Count > 0)
                    {
                        next = queue.Dequeue();
                    }
                    else
                    {
                        TimeSpan now = clock.Elapsed + skipped;
                        foreach (DispatcherTimer t in timers)
                        {
                            if (t.Due <= now && (due == null || t.Due < due.Due)) due = t;
                        }
                        if (due != null) due.Due = now + (due.Interval > TimeSpan.Zero ? due.Interval : TimeSpan.FromMilliseconds(1));
                    }
                }
                if (next == null && due == null) return any;
                any = true;
                Run(next ?? due.RaiseTick);
            }
        }

        private void Run(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
                UnhandledExceptions.Add(e);
                Console.Error.WriteLine("unhandled: " + e);
                Application app = Application.Current;
                if (app != null) app.RaiseUnhandledException(e);
            }
        }

        /// <summary>Host: runs the UI loop until <paramref name="done"/> answers true (nested loops make modal dialogs).</summary>
        public void PushFrame(Func<bool> done)
        {
            while (!done())
            {
                if (RunPending()) continue;
                lock (gate)
                {
                    if (queue.Count > 0 || done()) continue;
                    TimeSpan wait = TimeSpan.FromMilliseconds(200);
                    TimeSpan now = clock.Elapsed + skipped;
                    foreach (DispatcherTimer t in timers)
                    {
                        if (t.Due - now < wait) wait = t.Due - now;
                    }
                    if (wait <= TimeSpan.Zero) continue;
                    waiting = true;
                    Monitor.Wait(gate, wait);
                    waiting = false;
                }
            }
        }

        /// <summary>Host: moves the timers' clock forward by <paramref name="span"/>, firing what falls due on the way
        /// and letting the other threads' answers arrive in between.</summary>
        public void Wait(TimeSpan span)
        {
            TimeSpan end = Now + span;
            while (true)
            {
                Settle();
                TimeSpan next = end;
                lock (gate)
                {
                    foreach (DispatcherTimer t in timers)
                    {
                        if (t.Due < next) next = t.Due;
                    }
                    TimeSpan now = clock.Elapsed + skipped;
                    if (next > now) skipped += next - now;
                }
                if (next >= end)
                {
                    Settle();
                    return;
                }
            }
        }

        /// <summary>Runs the UI work until nothing new has arrived for a short while.</summary>
        public void Settle()
        {
            do
            {
                RunPending();
                Thread.Sleep(30);
            }
            while (RunPending());
        }

        /// <summary>Host, from another thread: true when the UI thread waits for input with nothing queued,
        /// and nothing was posted for <paramref name="quiet"/>.</summary>
        public bool WaitForIdle(TimeSpan quiet, TimeSpan timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (thread != null && !thread.IsAlive) return true;
                long before;
                lock (gate)
                {
                    before = posted;
                }
                Thread.Sleep(quiet);
                lock (gate)
                {
                    if (waiting && queue.Count == 0 && posted == before) return true;
                }
            }
            return false;
        }
    }

    public class DispatcherTimer
    {
        internal TimeSpan Due;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            Due = Dispatcher.Current.Now + Interval;
            IsEnabled = true;
            Dispatcher.Current.AddTimer(this);
        }

        public void Stop()
        {
            IsEnabled = false;
            Dispatcher.Current.RemoveTimer(this);
        }

        internal void RaiseTick()
        {
            if (Tick != null) Tick(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows
{
    public class Deployment
    {
        private static readonly Deployment current = new Deployment();

        public static Deployment Current
        {
            get { return current; }
        }

        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get { return System.Windows.Threading.Dispatcher.Current; }
        }
    }
}
