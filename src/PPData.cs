/*
 * Groups one day's pictures by ETag so that the same image served to several markets appears once
 * and gathers their country codes and flags. wholeDayPictures keeps every known picture in a
 * dictionary. It moves a picture into the observable collection shown by the list only when that
 * picture's image raises PropertyChanged after opening. pictureInfo starts loading its image in
 * the constructor and raises that event from the ImageOpened handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace WingPaper
{
    public class wholeDayPictures
    {
        /// <summary>
        /// All pictures known for the day, whether or not their image has opened, keyed by ETag.
        /// </summary>
        public Dictionary<string, pictureInfo> myDay;
        /// <summary>
        /// Bound to the list on the main page. It receives a picture each time that picture raises
        /// PropertyChanged.
        /// </summary>
        public ObservableCollection<pictureInfo> myDayOC;

        public void Add(string ETag, string _countryCode, string _imgTitle, string _imgUri)
        {
            // A repeated ETag means another market serves the same image, so only the market code
            // and flag are added.
            if (myDay.ContainsKey(ETag)) //This picture has already been included to the list! Just add the country to it!
            {
                myDay[ETag].addCountry(_countryCode);
                return;
            }
            MainPage.Invoke(new Action(() =>
                {
                    myDay[ETag] = new pictureInfo(_countryCode,_imgTitle,_imgUri,ETag);
                    myDay[ETag].PropertyChanged += new PropertyChangedEventHandler(listUpdated);
                }));
        }

        /// <summary>
        /// Looks the picture up by its etag and appends that dictionary entry to the displayed
        /// collection.
        /// </summary>
        private void listUpdated(Object sender, PropertyChangedEventArgs e)
        {
            pictureInfo _p = (pictureInfo)sender;
            myDayOC.Add(myDay[_p.etag]);  
        }

        public wholeDayPictures()
        {
            myDay = new Dictionary<string, pictureInfo>();
            myDayOC = new ObservableCollection<pictureInfo>();
        }

    }

    //This class describes picture info in the list
    public class pictureInfo
    {
        public string imgTitle { get; private set; }
        public BitmapImage image { get; private set; }
        public List<string> countryCode { get; private set; }
        public ObservableCollection<BitmapImage> flags { get; private set; }
        public int arrayIndex;
        public bool isLoaded = false;
        public string etag; //Way to find unique picture
            
        /// <summary>
        /// The ImageOpened handler is attached before UriSource is set, so the event is not missed.
        /// BackgroundCreation decodes the image off the UI thread.
        /// </summary>
        public pictureInfo(string _countryCode,string _imgTitle,string _imgUri,string _etag)
        {
            imgTitle = _imgTitle;
            image = new BitmapImage();
            image.ImageOpened += new EventHandler<RoutedEventArgs>(wallLoaded);
            image.UriSource = new Uri(_imgUri);
            image.CreateOptions = BitmapCreateOptions.BackgroundCreation;
            countryCode = new List<string>();
            flags = new ObservableCollection<BitmapImage>();
            addCountry(_countryCode);
            etag = _etag;
        }
        private void wallLoaded(object sender, RoutedEventArgs e)
        {
            isLoaded = true;
            if (PropertyChanged != null) PropertyChanged(this,new PropertyChangedEventArgs("isLoaded")); //Notify listeners that the picture is loaded
        }

        public void addCountry(string code)
        {
            countryCode.Add(code);
            // Only the first six markets get a flag image, while countryCode keeps every code.
            if(flags.Count<6)flags.Add(getFlag(code));
        }

        public static BitmapImage getFlag(string code)
        {
            // Takes the two letters after the hyphen: "en-GB" becomes "gb" and loads flags/gb.png.
            // With no hyphen, IndexOf returns -1, so the first two characters are used.
            string subcode = code.Substring(code.IndexOf('-') + 1,2).ToLower();
            string url = "flags/"+subcode+".png";
            return new BitmapImage(new Uri(url,UriKind.Relative));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
