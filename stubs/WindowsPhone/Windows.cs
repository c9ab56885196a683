// Stand-in for the phone's Silverlight runtime (System.Windows and its threading, navigation, input and
// network parts): the members that WingPaper calls, plus the XAML loader behind Application.LoadComponent.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
            Net.WebRequest.RegisterPrefix("http://", new PhoneWebRequests());
        }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            Xaml.Fill(component, Xaml.Read(component.GetType().Assembly, path.Substring(path.IndexOf("component/") + 10)), component);
        }
    }

    // The phone reads every response whole before handing it on.
    class PhoneWebRequests : Net.IWebRequestCreate
    {
        public Net.WebRequest Create(Uri uri)
        {
            Net.HttpWebRequest request = (Net.HttpWebRequest)Net.WebRequest.CreateDefault(uri);
            request.AllowReadStreamBuffering = true;
            return request;
        }
    }

    static class Xaml
    {
        public static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static XElement Read(Assembly assembly, string name)
        {
            return XDocument.Load(assembly.GetManifestResourceStream(name)).Root;
        }

        // Sets the element's attributes and children on o; names, events and bindings go to the component.
        public static void Fill(object o, XElement e, object component)
        {
            Type type = o.GetType();
            foreach (XAttribute a in e.Attributes())
            {
                string name = a.Name.LocalName;
                EventInfo ev = type.GetEvent(name);
                PropertyInfo p = type.GetProperty(name);
                if (a.Name == X + "Name")
                    ((FrameworkElement)component).Names[a.Value] = o;
                else if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None)
                    continue;
                else if (ev != null)
                    ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, component, a.Value));
                else if (name == "ItemsSource" && a.Value == "{Binding}")
                    ((ItemsControl)o).FollowsDataContext = true;
                else if (p != null && p.CanWrite && !a.Value.StartsWith("{"))
                    p.SetValue(o, p.PropertyType == typeof(Uri) ? new Uri(a.Value, UriKind.RelativeOrAbsolute)
                        : p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, a.Value)
                        : Convert.ChangeType(a.Value, p.PropertyType, CultureInfo.InvariantCulture));
            }
            foreach (XElement child in e.Elements())
            {
                string name = child.Name.LocalName;
                if (!name.Contains('.'))
                {
                    object made = Make(child, component);
                    if (made != null && o is IApplicationBar)
                        ((IApplicationBar)o).Buttons.Add(made);
                    continue;
                }
                PropertyInfo p = type.GetProperty(name.Substring(name.IndexOf('.') + 1));
                IList list = p == null ? null : p.GetValue(o) as IList;
                foreach (object made in p == null ? new object[0] : child.Elements().Select(k => Make(k, component)).Where(k => k != null))
                {
                    if (list != null)
                        list.Add(made);
                    else if (p.CanWrite)
                        p.SetValue(o, made);
                }
            }
        }

        // Makes the element by its type name, or skips it with all inside where the stand-in lacks its type.
        static object Make(XElement e, object component)
        {
            string space = e.Name.NamespaceName;
            Assembly runtime = typeof(Application).Assembly;
            Type type = space.StartsWith("clr-namespace:")
                ? runtime.GetType(space.Substring(14).Split(';')[0] + "." + e.Name.LocalName)
                : runtime.GetType("System.Windows.Controls." + e.Name.LocalName) ?? runtime.GetType("System.Windows." + e.Name.LocalName);
            if (type == null)
                return null;
            object made = Activator.CreateInstance(type);
            Fill(made, e, component);
            return made;
        }
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        // The component's name table, in XAML order.
        public Dictionary<string, object> Names { get; } = new Dictionary<string, object>();
        /// <summary>
        /// A plain value here: unlike Silverlight, it is not inherited from a parent element, so
        /// ItemsSource="{Binding}" sees only a DataContext set on that control itself.
        /// </summary>
        public object DataContext { get; set; }

        public object FindName(string name)
        {
            object found;
            Names.TryGetValue(name, out found);
            return found;
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class DataTemplate
    {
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
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // Prints the box and returns OK at once, where the phone shows a modal box and waits
            // for the user.
            Console.WriteLine(caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Threading
{
    // The UI thread's queue: the thread that runs Run() owns it.
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread thread;

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        public void Run()
        {
            // Silverlight's Dispatcher has no Run. Here the calling thread becomes the UI thread
            // and runs the queued actions in order. It never returns, because the queue is never
            // completed, and CheckAccess stays false until Run starts.
            thread = Thread.CurrentThread;
            foreach (Action a in queue.GetConsumingEnumerable())
                a();
        }
    }

    public class DispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() => Tick?.Invoke(this, EventArgs.Empty)), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationService
    {
        internal Microsoft.Phone.Controls.PhoneApplicationFrame Frame;

        public bool Navigate(Uri source)
        {
            return Frame.Navigate(source);
        }
    }

    public class NavigationEventArgs : EventArgs
    {
    }

    public class NavigationFailedEventArgs : EventArgs
    {
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }
    }
}
