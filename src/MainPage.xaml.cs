/*
 * Queries the wallpaper service for each of the listed markets on the selected day and shows the
 * distinct pictures found. Each market's state per day sits in _downloadedCountries (1 while a
 * request is pending, 2 when answered, 0 after a failure), and the pictures themselves go into a
 * wholeDayPictures for that day. Responses arrive on background threads, and every change to
 * shared collections or controls is sent through Invoke to the UI thread. Changing the day starts
 * GetAllPics. Each answer and each finished image load recalculates the progress text, and a
 * double-tap hands the selected picture to the App and opens the zoom page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WingPaper;
using System.Net.NetworkInformation;


namespace WingPaper
{
    public partial class MainPage : PhoneApplicationPage
    {
        //Bing markets to query
        string[] countries = new string[] {"en-US","en-GB","ja-JP","zh-CN","fr-FR","en-CA","en-AU","de-DE",
"ru-RU","zh-TW","cs-CZ","da-DK","nl-NL","fi-FI","el-GR","hu-HU","it-IT","ko-KR","nb-NO","pl-PL","pt-BR","pt-PT","es-ES","sv-SE" };
        // Pictures for each day
        private List<wholeDayPictures> _wholeDayPictures;
        /// <summary>
        /// One dictionary per day, keyed by market code, holding 1 (request sent), 2 (answered) or
        /// 0 (failed, to be retried).
        /// </summary>
        private List<Dictionary<string, int>> _downloadedCountries;
        // Index of a day. 
        private int _selectedDay;
        //Estimated downloads for a current index of a day
        private int estimated_download;
        /// <summary>
        /// Set after the first failed request so that later failures show no further message box.
        /// GetAllPics clears it at the start of each round.
        /// </summary>
        private bool networkUnavailable;
        private static readonly Dispatcher myDispatcher = System.Windows.Deployment.Current.Dispatcher;

        // Constructor
        public MainPage()
        {
            InitializeComponent();
            List<string> daynames = new List<string> { "today", "yesterday", "2 days ago",
                "3 days ago", "4 days ago","5 days ago","6 days ago" };
            _wholeDayPictures = new List<wholeDayPictures>(daynames.Count);
            _downloadedCountries = new List<Dictionary<string, int>>();
            for (int i = 0; i < daynames.Count; i++)
            {
                _wholeDayPictures.Add(new wholeDayPictures());
                _downloadedCountries.Add(new Dictionary<string, int>());
            }
            ImgList.DataContext = _wholeDayPictures[_selectedDay].myDayOC; // Connect collection we display to ImgList
            ListPicker_DaySelect.ItemsSource = daynames; // Set selected day array
        }

        //Retrive picture info for selected day
        private void GetAllPics()
        {
            string bingFmt = "http://appserver.m.bing.net/BackgroundImageService/TodayImageService.svc/GetTodayImage?dateOffset=-{0}&urlEncodeHeaders=true&osName=wince&osVersion=7.10&orientation=480x800&deviceName=WP7Device&mkt={1}"; //The URL to get Bing backgrounds list
            estimated_download = countries.Count();
            networkUnavailable = false;

            foreach (string _imgLoc in countries)
            {
                // A market is requested if it was never tried for this day or if it failed (value
                // 0). Markets that are pending or done only refresh the progress.
                if (!_downloadedCountries[_selectedDay].ContainsKey(_imgLoc) || _downloadedCountries[_selectedDay][_imgLoc] < 1)
                {
                    // These are copies because the lambda below runs later, after the loop
                    // variable and _selectedDay may have moved on. For example, the user may pick
                    // another day before the answer arrives.
                    string _myloc = _imgLoc;
                    int _myday = _selectedDay;
                    // The day index becomes a negative offset: day 2 gives dateOffset=-2 for that
                    // market.
                    string bingUrl = string.Format(bingFmt, _selectedDay, _imgLoc);
                    // A market retried after a failure keeps its 0 here until a successful answer
                    // sets it to 2.
                    if (!_downloadedCountries[_selectedDay].ContainsKey(_imgLoc)) _downloadedCountries[_selectedDay].Add(_imgLoc, 1);
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(bingUrl);
                    request.Method = "GET";
                    request.UserAgent = "Windows Phone Search (Windows Phone OS 7.10;Microsoft;XDeviceEmulator;7.10;7720)"; // Imitating Bing
                    request.Headers["Referer"] = new Uri(bingUrl).Host; //Imitating Bing
                    // Asks for only the first byte, because the picture's metadata comes in the
                    // response headers and the image itself is loaded later from the same URL.
                    request.Headers["Range"] = "bytes=0-0"; // I dont want to download pictures here, so cut dat shit!
                    request.BeginGetResponse(result => { responseHandler(result, request, _myday, _myloc, bingUrl); }, null);
                }
                else
                {
                    updateProgress();
                }
            }
        }


        //Anyway: A recipe for stupidest way to calculate progress >_<
        public void updateProgress()
        {
            // The indicator is shown again whenever it is hidden and the network has not failed.
            if (!networkUnavailable && this.LoadingState.Visibility == System.Windows.Visibility.Collapsed)
            {
                this.LoadingState.Visibility = System.Windows.Visibility.Visible;
                this.progressBar.Visibility = System.Windows.Visibility.Visible;
                this.progressBar.IsIndeterminate = true;
            }
            int done_files = 0;
            foreach (string _imgLoc in _downloadedCountries[_selectedDay].Keys)
            {
                if (_downloadedCountries[_selectedDay][_imgLoc] == 2) done_files++;
            }
            // Answered markets supply the first half of the progress. For example, 12 of 24
            // answered gives 12/24*50 = 25.
            int _progress = (int)(done_files / (float)countries.Length * 50);
            // Loaded images supply the second half, measured against the known pictures plus one
            // for each unanswered market. For example, 3 loaded of 5 known with 12 markets pending
            // gives 3/17*50 = 8, for a total of 33. Once every market has answered and every
            // picture is loaded, the total reaches 100 and the indicator hides.
            if (_wholeDayPictures[_selectedDay].myDay.Count != 0) _progress += (int)(_wholeDayPictures[_selectedDay].myDayOC.Count / (float)(_wholeDayPictures[_selectedDay].myDay.Count + (countries.Length - done_files)) * 50);
            _progress = (int)(_progress / 100f * 100); //I'm sure there is a better way...
            if (_progress >= 100)
            {
                this.progressBar.IsIndeterminate = false;
                this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                this.LoadingState.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            LoadingState.Text = "Loading: " + _progress + "%";
        }

        private void updateProgress2(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            updateProgress();
        }

        private void responseHandler(IAsyncResult asyncResult, HttpWebRequest request, int myday, string myloc, string _imgUri)
        {
            HttpWebResponse response;
            try
            {
                // EndGetResponse throws on network errors, which take the failure path below.
                response = (HttpWebResponse)request.EndGetResponse(asyncResult);
            }
            catch(Exception ex)
            {
                if (!networkUnavailable)
                {
                    Invoke(new Action(() =>
                   {
                       MessageBox.Show("Unable to connect to server. Please check internet connection.", "Error", MessageBoxButton.OK);
                       this.progressBar.IsIndeterminate = false;
                       this.progressBar.Visibility = System.Windows.Visibility.Collapsed;
                       this.LoadingState.Visibility = System.Windows.Visibility.Collapsed;
                       return;
                   }));
                }
                estimated_download = 0;
                networkUnavailable = true;
                // Resetting to 0 on the UI thread lets the next GetAllPics for this day request
                // the market again.
                Invoke(new Action(() => { _downloadedCountries[myday][myloc] = 0; }));
                return;
            }
            if (request.HaveResponse)
            {
                List<string> _hotspots = new List<string>(); // Stores hotspot info
                string _etag = ""; //Used as picture id
                string _imgTitle = "";
                //Get info from headers
                foreach (string item in response.Headers.AllKeys)
                {
                    string itemValue = response.Headers[item];
                    if (item.Contains("Image-Info-Credit"))
                    {
                        _imgTitle = HttpUtility.UrlDecode(itemValue);
                    }
                    else if (item.Contains("ETag"))
                    {
                        _etag = itemValue;
                    }
                    else if (item.Contains("Image-Info-Hotspot-"))
                    {
                        _hotspots.Add(HttpUtility.UrlDecode(itemValue));
                    }
                }
                // The day's collections are bound to the list and are read by updateProgress, so
                // they are changed only on the UI thread.
                Invoke(new Action(() =>
                {
                    // A response without an ETag is still counted as answered, but it adds no
                    // picture.
                    if (_etag != "")
                    {
                        _wholeDayPictures[myday].Add(_etag, myloc, _imgTitle, _imgUri); // Add Picture to the list
                        // At this point the UI thread is running, so Add created the entry
                        // synchronously. The handler recalculates progress when the picture's
                        // image finishes opening.
                        _wholeDayPictures[myday].myDay[_etag].PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(updateProgress2);
                    }
                    _downloadedCountries[myday][myloc] = 2; // Downloaded picture for this location
                    updateProgress();                
                }));
            }
            response.Close();
            estimated_download--;
        }

        /// <summary>
        /// Runs the action at once when already on the UI thread, otherwise queues it there.
        /// Because of this, queued work can run after the caller returns.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (myDispatcher.CheckAccess()) action.Invoke();
            else myDispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Only recalculates and shows the current progress. It starts no downloads.
        /// </summary>
        private void BGetData_Click(object sender, RoutedEventArgs e)
        {
            updateProgress();

        }

        //Selected day has been changed. Do all we need to this!
        private void ListPicker_DaySelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list is rebound to the new day's collection, so pictures already fetched for
            // that day appear at once. GetAllPics then requests only the markets not yet answered.
            _selectedDay = this.ListPicker_DaySelect.SelectedIndex;
            ImgList.DataContext = _wholeDayPictures[_selectedDay].myDayOC; // Connect collection we display to ImgList
            if (!networkUnavailable)
            {
                this.progressBar.IsIndeterminate = true;
                this.progressBar.Visibility = System.Windows.Visibility.Visible;
                this.LoadingState.Text = "Loading: 0%";
                this.LoadingState.Visibility = System.Windows.Visibility.Visible;
                updateProgress();
            }
            GetAllPics();
        }

        private void ImgList_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            pictureInfo _picture = (pictureInfo)ImgList.SelectedItem;
            if (_picture != null)
            {
                App app = Application.Current as App;
                app.zoomImage = _picture.image;
                app.zoomImageUri = _picture.image.UriSource;
                // The name is the current time in the form yyyyMMdd-HHmm-, followed by the
                // picture's first market code and .jpg. The zoom page later adds an orientation
                // prefix.
                app.zoomImageFileName = DateTime.Now.ToString("yyyyMMdd-HHmm-") + _picture.countryCode[0] + ".jpg";
                NavigationService.Navigate(new Uri("/Zoom.xaml", UriKind.Relative));
            }
        }
    }
}
