// Stand-in for the phone's own parts: pages and their frame, the toolkit's ListPicker, the shell's
// application service and app bar, and the media library's Saved Pictures album.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : FrameworkElement
    {
        public NavigationService NavigationService { get; internal set; }
        public Shell.IApplicationBar ApplicationBar { get; set; }
    }

    public class PhoneApplicationFrame : FrameworkElement
    {
        public object Content { get; private set; }
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        // Makes the page that the .xaml's x:Class names.
        public bool Navigate(Uri source)
        {
            // Silverlight's frame navigates asynchronously and keeps a back stack; this one builds
            // the page and raises Navigated before it returns, keeps no history and never raises
            // NavigationFailed.
            Assembly app = Application.Current.GetType().Assembly;
            string page = (string)Xaml.Read(app, source.OriginalString.TrimStart('/')).Attribute(Xaml.X + "Class");
            PhoneApplicationPage content = (PhoneApplicationPage)Activator.CreateInstance(app.GetType(page));
            content.NavigationService = new NavigationService { Frame = this };
            Content = content;
            Navigated?.Invoke(this, new NavigationEventArgs());
            return true;
        }
    }

    public class ListPicker : ItemsControl
    {
        int selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex)
                    return;
                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        // Like the toolkit's, it selects its first item when it gets items.
        internal override void OnItemsChanged()
        {
            SelectedIndex = 0;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        /// <summary>
        /// This stub never raises any of these events, whereas the phone raises Launching,
        /// Activated, Deactivated and Closing as the app's lifetime changes.
        /// </summary>
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        IList Buttons { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public IList Buttons { get; } = new List<object>();
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }
        public Uri IconUri { get; set; }
        public event EventHandler Click;

        // The phone's touch.
        public void RaiseClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary
    {
        // The phone's Saved Pictures album: SavedPictures/ in the working directory.
        public void SavePicture(string name, byte[] imageBuffer)
        {
            Directory.CreateDirectory("SavedPictures");
            File.WriteAllBytes(Path.Combine("SavedPictures", name), imageBuffer);
        }
    }
}
