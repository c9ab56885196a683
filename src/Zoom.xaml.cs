/*
 * Shows the picture chosen on the main page and saves it in both orientations. Saving sends two
 * full downloads: the stored portrait URI, and a copy of it with "480x800" replaced by "800x480".
 * Each finished download is written to isolated storage and to the media library. Its callback
 * then sets its orientation flag under a lock on the timer. The callback that sees both flags set
 * shows "Saved OK" and starts a three-second timer, and the timer's tick hides the loading block.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework.Media;
using System.Windows.Threading;

namespace WingPaper
{
    public partial class Zoom : PhoneApplicationPage
    {
        /// <summary>
        /// Set by the horizontal and vertical download callbacks. Both must be true before saving
        /// counts as complete.
        /// </summary>
        bool savedWide = false;
        bool savedPortrait = false;
        private static readonly Dispatcher myDispatcher = System.Windows.Deployment.Current.Dispatcher;
        /// <summary>
        /// Besides delaying the hiding of the loading block, this object serves as the lock shared
        /// by the two download callbacks.
        /// </summary>
        private DispatcherTimer dt = new DispatcherTimer();
        // Constructor
        public Zoom()
        {
            InitializeComponent();
            App app = Application.Current as App;
            ZoomImage.Source = app.zoomImage;
        }
        
        public static void Invoke(Action action)
        {
            if (myDispatcher.CheckAccess()) action.Invoke();
            else myDispatcher.BeginInvoke(action);
        }

        private void SaveBtn_Click(object sender, EventArgs e)
        {
            loadingBar.IsIndeterminate = true;
            loadingBlock.Visibility = System.Windows.Visibility.Visible;
            this.loadingText.Text = "Saving...";
            App app = Application.Current as App;
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(app.zoomImageUri);
            request.Method = "GET";
            request.UserAgent = "Windows Phone Search (Windows Phone OS 7.10;Microsoft;XDeviceEmulator;7.10;7720)";
            request.Headers["Referer"] = app.zoomImageUri.Host;
            request.BeginGetResponse(result => { responseHandler(result, request,"v"); }, null);
            // The landscape request differs only in the swapped size inside the URI. No Range
            // header is set, so whole images are downloaded.
            Uri hoz_uri = new Uri(app.zoomImageUri.ToString().Replace("480x800","800x480"));
            HttpWebRequest request2 = (HttpWebRequest)HttpWebRequest.Create(hoz_uri);
            request2.Method = "GET";
            request2.UserAgent = "Windows Phone Search (Windows Phone OS 7.10;Microsoft;XDeviceEmulator;7.10;7720)";
            request2.Headers["Referer"] = app.zoomImageUri.Host;
            request2.BeginGetResponse(result => { responseHandler(result, request2, "h"); }, null);
        }

        private void responseHandler(IAsyncResult asyncResult, HttpWebRequest request,string orientation)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.EndGetResponse(asyncResult);
            }
            catch (Exception)
            {
                Invoke(new Action(() =>
                {
                    // The loading block is still visible only for the first failure, so the error
                    // box shows once when both requests fail.
                    if (loadingBlock.Visibility == System.Windows.Visibility.Visible)
                    {
                        loadingBar.IsIndeterminate = false;
                        loadingBlock.Visibility = System.Windows.Visibility.Collapsed;
                        MessageBox.Show("Unable to connect to server. Please check internet connection.", "Error", MessageBoxButton.OK);
                    }
                }));
                return;
            }
            App app = Application.Current as App;
            Stream respStream = response.GetResponseStream();
            if (request.HaveResponse)
            {
                // The prefix keeps the two orientations apart, for example v20xx…-en-US.jpg and
                // h20xx…-en-US.jpg.
                var _imgFile = orientation + app.zoomImageFileName;
                using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // An existing file is not written again, but the orientation below still
                    // counts as saved.
                    if (!userStore.FileExists(_imgFile))
                    {
                        IsolatedStorageFileStream isofile = userStore.CreateFile(_imgFile);
                        MediaLibrary mediaLibrary = new MediaLibrary();
                        var len = respStream.Length;
                        var imageData = new byte[len];
                        // A single Read sized to the stream length fills the buffer that is then
                        // written to the file and to the media library.
                        respStream.Read(imageData, 0, (int)len);
                        isofile.Write(imageData, 0, (int)len);
                        mediaLibrary.SavePicture(_imgFile, imageData);
                        isofile.Close();
                    }
                    // Setting a flag and testing both happen together under the lock, so only the
                    // second callback to enter sees both set and runs whenOk.
                    lock (dt)
                    {
                        string ch_text = "";
                        if (orientation == "v")
                        {
                            this.savedPortrait = true;
                            ch_text = "Vertical: OK";
                        }
                        else
                        {
                            this.savedWide = true;
                            ch_text = "Horizontal: OK";
                        }
                        Invoke(new Action(() => { loadingText.Text = ch_text; }));
                        Action whenOk = new Action(() => 
                            {
                                loadingText.Text = "Saved OK";
                                loadingBar.IsIndeterminate = false;
                                this.ApplicationBar.IsVisible = false;
                                // The "Saved OK" text stays for three seconds before dt_Tick hides
                                // the loading block.
                                dt.Interval = new TimeSpan(0, 0, 0, 3, 0);
                                dt.Tick += new EventHandler(dt_Tick);
                                dt.Start();
                        });
                        if (savedWide && savedPortrait) Invoke(whenOk);
                    }
                }
            }
            respStream.Close();
            response.Close();
        }

        void dt_Tick(object sender, EventArgs e)
        {
            whenSaved();
            // The timer is stopped after its first tick, so whenSaved runs once per save.
            dt.Stop();
        }

        private void whenSaved()
        {
            this.ApplicationBar.IsVisible = false;
            loadingBar.IsIndeterminate = false;
            loadingBlock.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void InfoBtn_Click(object sender, EventArgs e)
        {
        }

    }
}
