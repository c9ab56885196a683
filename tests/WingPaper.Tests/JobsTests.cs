/*
 * Drives the whole app from tests, on one UI thread that every test shares. The static constructor
 * runs the shared Dispatcher on a background thread. OnUi sends work to that thread and blocks
 * until the result is back, and Until polls a condition there. Service starts the image service
 * replacement and points the global WebRequest proxy at it, so the app's web requests and the
 * tests' own Get calls both reach it. Tests launch through Phone.Start, act through Phone.Do
 * commands and read page state by name through FindName. The proxy and Console output are
 * process-wide, so each test resets the ones it depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace WingPaper.Tests
{
    // The app as the phone joins it, on a UI thread of its own, against the image service's replacement.
    public class JobsTests
    {
        static readonly Dispatcher ui = Deployment.Current.Dispatcher;

        static JobsTests()
        {
            // Run never returns, so the thread is marked background to let the test process exit;
            // all tests then share this UI thread and Application.Current.
            new Thread(ui.Run) { IsBackground = true }.Start();
        }

        static T OnUi<T>(Func<T> f)
        {
            // A nested call, such as Launch inside the OnUi of the picking test, is already on the
            // UI thread, and queuing it there would deadlock while that thread waits on itself.
            if (ui.CheckAccess())
                return f();
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            ui.BeginInvoke(() =>
            {
                try
                {
                    done.SetResult(f());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            // Blocks the test thread; an exception thrown by f comes back wrapped in an
            // AggregateException.
            return done.Task.Result;
        }

        static void OnUi(Action a)
        {
            OnUi(() =>
            {
                a();
                return 0;
            });
        }

        static void Until(Func<bool> done)
        {
            // Up to 200 checks 100 ms apart, about 20 seconds, then a final check that fails the
            // test if the condition is still false.
            for (int i = 0; i < 200 && !OnUi(done); i++)
                Thread.Sleep(100);
            Assert.True(OnUi(done));
        }

        static WebApplication Service()
        {
            // Port 0 lets the system pick a free port, and Urls then reports the real one;
            // silencing logging keeps Console free for tests that compare printed text.
            WebApplication service = ImageService.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "None" });
            service.StartAsync().Wait();
            // A global proxy sends requests for any host to the service, so the app's real image
            // addresses are served locally.
            WebRequest.DefaultWebProxy = new WebProxy(service.Urls.First());
            return service;
        }

        static HttpResponseMessage Get(string address)
        {
            return new HttpClient(new HttpClientHandler { Proxy = WebRequest.DefaultWebProxy }).GetAsync(address).Result;
        }

        static MainPage Launch()
        {
            // The stub frame navigates synchronously, so Content is already the MainPage when
            // Start returns.
            return OnUi(() => (MainPage)Phone.Start().RootFrame.Content);
        }

        static object Shown()
        {
            return OnUi(() => ((App)Application.Current).RootFrame.Content);
        }

        static T Named<T>(FrameworkElement page, string name)
        {
            return (T)page.FindName(name);
        }

        static List<pictureInfo> Pictures(MainPage page)
        {
            return OnUi(() => Named<ListBox>(page, "ImgList").ItemsSource.Cast<pictureInfo>().ToList());
        }

        static bool Loaded(MainPage page)
        {
            // Loading counts as finished once 19 pictures are listed and LoadingState is
            // collapsed.
            return Pictures(page).Count == 19 && Named<TextBlock>(page, "LoadingState").Visibility == Visibility.Collapsed;
        }

        [Fact]
        public void LaunchListsTodaysPicturesOnceEachWithTheirMarkets()
        {
            using WebApplication service = Service();
            MainPage page = Launch();
            Until(() => Loaded(page));
            List<pictureInfo> pictures = Pictures(page);
            // Every entry has a different two-letter language, so markets that share a language
            // share one picture; for example, en-US, en-GB, en-CA and en-AU all fall into one
            // entry.
            Assert.Equal(19, pictures.Select(p => p.countryCode[0].Substring(0, 2)).Distinct().Count());
            pictureInfo en = pictures.Single(p => p.countryCode.Contains("en-US"));
            Assert.Equal(new[] { "en-AU", "en-CA", "en-GB", "en-US" }, en.countryCode.OrderBy(c => c));
            Assert.Equal(new[] { "flags/au.png", "flags/ca.png", "flags/gb.png", "flags/us.png" }, en.flags.Select(f => f.UriSource.ToString()).OrderBy(f => f));
            foreach (pictureInfo picture in pictures)
                Assert.Equal(Uri.UnescapeDataString(Get(picture.image.UriSource.ToString()).Headers.GetValues("Image-Info-Credit").Single()), picture.imgTitle);
            Assert.Equal(Visibility.Collapsed, Named<ProgressBar>(page, "progressBar").Visibility);
        }

        [Fact]
        public void PickingADayListsItsOwnPicturesAndADayLoadedIsNotAskedAgain()
        {
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            WebApplication service = Service();
            MainPage page = OnUi(() =>
            {
                MainPage launched = Launch();
                // This runs in the same UI turn as Launch, so the pick lands before any first-day
                // result is handled.
                Phone.Do("pick 3");
                return launched;
            });
            // The service's ETag is a quote followed by day-language, where day is -dateOffset, so
            // a leading "3- marks pictures served for day 3.
            Until(() => Loaded(page) && Pictures(page).All(p => p.etag.StartsWith("\"3-")));
            OnUi(() => Phone.Do("pick 0"));
            Until(() => Loaded(page) && Pictures(page).All(p => p.etag.StartsWith("\"0-")));
            // Days 3 and 0 are both loaded by now; the second pick 0 runs after the service has
            // stopped, so it can only keep 19 day-0 pictures if it makes no new request.
            OnUi(() => Phone.Do("pick 3"));
            service.DisposeAsync().AsTask().Wait();
            OnUi(() => Phone.Do("pick 0"));
            Thread.Sleep(1000);
            Assert.Equal(19, Pictures(page).Count(p => p.etag.StartsWith("\"0-")));
            // The stub MessageBox prints to Console, as does a failing Phone.Do, so empty output
            // means no error box and no failed command.
            Assert.Equal("", OnUi(() => printed.ToString()));
        }

        [Fact]
        public void WithoutNetworkTheErrorShowsAndTheProgressHides()
        {
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            // Nothing listens on loopback port 1, so every connection is refused.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            MainPage page = Launch();
            // The stub MessageBox prints caption and text as "caption: text", so this waits for a
            // box captioned Error.
            Until(() => printed.ToString().Contains("Error: Unable to connect to server. Please check internet connection.")
                && Named<ProgressBar>(page, "progressBar").Visibility == Visibility.Collapsed
                && Named<TextBlock>(page, "LoadingState").Visibility == Visibility.Collapsed);
        }

        [Fact]
        public void DoubleTapOpensTheSelectedPictureFullScreen()
        {
            using WebApplication service = Service();
            MainPage page = Launch();
            Until(() => Loaded(page));
            // With nothing selected, a double tap must leave MainPage shown; tap 2 then selects
            // item 2 and double taps.
            OnUi(() => Named<ListBox>(page, "ImgList")).RaiseDoubleTap();
            Assert.Same(page, Shown());
            OnUi(() => Phone.Do("tap 2"));
            Zoom zoom = (Zoom)Shown();
            // Zoom must show the same ImageSource object as the list entry, not a newly made one.
            Assert.Same(Pictures(page)[2].image, Named<Image>(zoom, "ZoomImage").Source);
            Assert.Equal(Visibility.Collapsed, Named<Border>(zoom, "loadingBlock").Visibility);
        }

        [Fact]
        public void SaveKeepsThePictureInBothOrientations()
        {
            WebApplication service = Service();
            MainPage page = Launch();
            Until(() => Loaded(page));
            OnUi(() => Phone.Do("tap 0"));
            Zoom zoom = (Zoom)Shown();
            App app = (App)Application.Current;
            using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            // The earlier files are removed so that this save has to write both of them again.
            store.DeleteFile("v" + app.zoomImageFileName);
            store.DeleteFile("h" + app.zoomImageFileName);
            // The text is read in the same UI turn as the press, so it is what the click set
            // before any download finished.
            Assert.Equal("Saving...", OnUi(() =>
            {
                Phone.Do("press save");
                return Named<TextBlock>(zoom, "loadingText").Text;
            }));
            // The bar stays hidden until "Saved OK" shows; the loading block collapses only after
            // that.
            Until(() => Named<TextBlock>(zoom, "loadingText").Text == "Saved OK" && !zoom.ApplicationBar.IsVisible);
            Until(() => Named<Border>(zoom, "loadingBlock").Visibility == Visibility.Collapsed);
            // The first letter names the kept file and the rest the orientation: v480x800 fetches
            // the address unchanged, and h800x480 swaps 480x800 for 800x480.
            foreach (string orientation in new[] { "v480x800", "h800x480" })
            {
                string file = orientation[0] + app.zoomImageFileName;
                byte[] served = Get(app.zoomImageUri.ToString().Replace("480x800", orientation.Substring(1))).Content.ReadAsByteArrayAsync().Result;
                MemoryStream kept = new MemoryStream();
                using (Stream stored = store.OpenFile(file, FileMode.Open))
                    stored.CopyTo(kept);
                Assert.Equal(served, kept.ToArray());
                // The MediaLibrary stub writes under SavedPictures, so the album copy must match
                // the served bytes too.
                Assert.Equal(served, File.ReadAllBytes(Path.Combine("SavedPictures", file)));
            }
            // The same picture opened again in the same minute: its files are kept already.
            zoom = OnUi(() => Reopened(app));
            Until(() => Named<TextBlock>(zoom, "loadingText").Text == "Saved OK");
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            // With the service stopped, another reopen and save must print the connection error,
            // collapse the block and show the app bar again.
            service.DisposeAsync().AsTask().Wait();
            zoom = OnUi(() => Reopened(app));
            Until(() => printed.ToString().Contains("Error: Unable to connect to server. Please check internet connection.")
                && Named<Border>(zoom, "loadingBlock").Visibility == Visibility.Collapsed && zoom.ApplicationBar.IsVisible);
        }

        /// <summary>
        /// Each Navigate builds a new Zoom page; save is pressed in the same UI turn, and the new
        /// page is returned.
        /// </summary>
        static Zoom Reopened(App app)
        {
            app.RootFrame.Navigate(new Uri("/Zoom.xaml", UriKind.Relative));
            Phone.Do("press save");
            return (Zoom)app.RootFrame.Content;
        }

        [Fact]
        public void APictureShowsAtMostSixFlags()
        {
            // Seven markets are added in all: countryCode keeps every one of them, while flags
            // stops at six.
            pictureInfo picture = new pictureInfo("en-US", "title", "http://127.0.0.1:1/none", "\"0-en\"");
            foreach (string code in new[] { "en-GB", "en-CA", "en-AU", "fr-FR", "de-DE", "it-IT" })
                picture.addCountry(code);
            Assert.Equal(7, picture.countryCode.Count);
            Assert.Equal(6, picture.flags.Count);
        }
    }
}
