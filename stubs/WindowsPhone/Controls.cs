// Stand-in for the phone's Silverlight controls and pictures: state only, no layout and no drawing.
using System.Collections;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace System.Windows.Controls
{
    public class Grid : FrameworkElement
    {
    }

    public class StackPanel : FrameworkElement
    {
    }

    public class Border : FrameworkElement
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class ProgressBar : FrameworkElement
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Image : FrameworkElement
    {
        public Media.ImageSource Source { get; set; }
    }

    public class ItemsControl : FrameworkElement
    {
        IEnumerable itemsSource;
        // Set by ItemsSource="{Binding}".
        internal bool FollowsDataContext;

        public IEnumerable ItemsSource
        {
            get { return FollowsDataContext ? DataContext as IEnumerable : itemsSource; }
            set
            {
                itemsSource = value;
                OnItemsChanged();
            }
        }

        internal virtual void OnItemsChanged()
        {
        }
    }

    public class ListBox : ItemsControl
    {
        /// <summary>
        /// A plain property in this stub: setting it raises no SelectionChanged, which
        /// Silverlight's ListBox raises when its selection changes.
        /// </summary>
        public object SelectedItem { get; set; }
        public event EventHandler<Input.GestureEventArgs> DoubleTap;

        // The phone's touch.
        public void RaiseDoubleTap()
        {
            DoubleTap?.Invoke(this, new Input.GestureEventArgs());
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace System.Windows.Media
{
    public class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None,
        DelayCreation,
        BackgroundCreation
    }

    public class BitmapImage : ImageSource
    {
        Uri uriSource;

        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public BitmapCreateOptions CreateOptions { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;

        // Loads the picture in the background: an absolute address from the network, a relative one from the app's folder.
        public Uri UriSource
        {
            get { return uriSource; }
            set
            {
                uriSource = value;
                // Each set starts a load whatever CreateOptions says, and a failed fetch raises
                // nothing, where Silverlight raises ImageFailed.
                Task.Run(async () =>
                {
                    if (value.IsAbsoluteUri)
                        (await WebRequest.Create(value).GetResponseAsync()).Close();
                    else
                        await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, value.OriginalString));
                    Deployment.Current.Dispatcher.BeginInvoke(() => ImageOpened?.Invoke(this, new RoutedEventArgs()));
                });
            }
        }
    }
}
