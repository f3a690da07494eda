//  Stand-in for the Windows Runtime XAML surface that src calls (Windows.UI.Xaml, its Controls,
//  Windows.UI.Core) and for the window, which is a console here: each line of standard input
//  presses the button it names, or types the rest of the line into the text box it names; every
//  change of a text block's or text box's text is written to standard output after its name.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;

namespace Windows.ApplicationModel.Activation
{
    public sealed class LaunchActivatedEventArgs
    {
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Normal
    }

    //  The UI thread: presses, ticks and dispatched work run on it one at a time.
    public sealed class CoreDispatcher : SynchronizationContext
    {
        internal static readonly CoreDispatcher Current = new CoreDispatcher();
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private bool running = true;

        public Task RunAsync(CoreDispatcherPriority priority, Action agileCallback)
        {
            var work = new Task(agileCallback);
            queue.Add(() => work.RunSynchronously());
            return work;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        internal void Run(Action first)
        {
            SetSynchronizationContext(this);
            queue.Add(first);
            while (running)
            {
                queue.Take()();
            }
        }

        internal void End()
        {
            Post(_ => running = false, null);
        }
    }
}

namespace Windows.UI.Xaml
{
    public class RoutedEventArgs
    {
    }

    public sealed class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            Timer started = null;
            started = timer = new Timer(_ => CoreDispatcher.Current.Post(__ =>
            {
                if (timer == started) Tick?.Invoke(this, null);
            }, null), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public Application()
        {
            Current = this;
        }

        //  Creates the application on the UI thread and launches it; returns at the end of input.
        public static void Start(Action<object> callback)
        {
            CoreDispatcher.Current.Run(() =>
            {
                // The callback receives null here, where Windows passes an
                // ApplicationInitializationCallbackParams object.
                callback(null);
                Current.OnLaunched(new LaunchActivatedEventArgs());
            });
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        public object Content { get; set; }

        public void Activate()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(' ', 2);
                    CoreDispatcher.Current.Post(_ => Enter(words), null);
                }
                CoreDispatcher.Current.End();
            }) { IsBackground = true }.Start();
        }

        private void Enter(string[] words)
        {
            var control = ((Page)Content).FindName(words[0]);
            if (control is Button button)
            {
                button.Press();
            }
            else if (control is TextBox box)
            {
                box.Text = words.Length > 1 ? words[1] : "";
            }
        }
    }

    public class FrameworkElement
    {
        public string Name { get; set; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Page : FrameworkElement
    {
        public CoreDispatcher Dispatcher
        {
            get { return CoreDispatcher.Current; }
        }

        public object FindName(string name)
        {
            // Looks up a private instance field of the page's class by this name, not the XAML
            // name scope that Windows searches, and gives null when the field is missing or is not
            // a FrameworkElement.
            return GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this) as FrameworkElement;
        }
    }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }

        public event EventHandler<RoutedEventArgs> Click;

        internal void Press()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class TextBlock : FrameworkElement
    {
        private string text = "";

        public string Text
        {
            get { return text; }
            set
            {
                if (value == text) return;
                text = value;
                Console.WriteLine(Name + ": " + text.Replace("\n", " | "));
            }
        }
    }

    /// <summary>
    /// Here TextBox inherits TextBlock's text and its console echo; in Windows, TextBox derives
    /// from Control and is unrelated to TextBlock.
    /// </summary>
    public class TextBox : TextBlock
    {
    }
}

namespace Windows.ApplicationModel.Core { }
namespace Windows.UI.Xaml.Navigation { }
namespace Windows.UI.Xaml.Media { }
namespace System.Runtime.InteropServices.WindowsRuntime { }
