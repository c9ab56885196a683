/*
 * Sets up the application's root frame and shares the picture chosen for zooming between pages.
 * The constructor hooks unhandled exceptions, then builds the frame, which becomes the visible
 * root only after its first navigation completes. When a debugger is attached, failures break into
 * it and the frame-rate counter is shown.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WingPaper
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by the main page just before it navigates to the zoom page, which reads them in its
        /// constructor and save handler.
        /// </summary>
        public BitmapImage zoomImage;
        public Uri zoomImageUri;
        public string zoomImageFileName;
        public PhoneApplicationFrame RootFrame { get; private set; }
        public App()
        {
            UnhandledException += Application_UnhandledException;
            InitializeComponent();
            InitializePhoneApplication();
            // Only under a debugger: shows the frame-rate counter and keeps the phone from locking
            // while idle.
            if (Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        private bool phoneApplicationInitialized = false;
        private void InitializePhoneApplication()
        {
            // The flag makes a repeated call return early, so the frame and its handlers are
            // created once.
            if (phoneApplicationInitialized)
                return;
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            phoneApplicationInitialized = true;
        }
        /// <summary>
        /// Showing the frame only after its first navigation keeps it from appearing before the
        /// start page has content. The handler removes itself so it runs just once.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
    }
}
