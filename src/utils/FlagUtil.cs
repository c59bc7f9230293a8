/*
 * Turns a country name into a flag image under ../img, falling back to dft.png when the image
 * cannot be created.
 */
using System;
using System.Windows.Media.Imaging;

namespace WpfApp.utils
{
    class FlagUtil
    {
  
        public static BitmapImage getFlag(string country)
        {
            Uri uriSource = new Uri("../img/" + country + ".png", UriKind.Relative);
            BitmapImage bitmapImage=null;
            try
            {
            bitmapImage = new BitmapImage(uriSource);

            }catch (Exception e)
            {
                bitmapImage = new BitmapImage(new Uri("../img/dft.png", UriKind.Relative));

            }
            return bitmapImage;
        }

        public static string getFlagPath(string country)
        {
            // Returns the relative path actually used, e.g. "../img/us.png", or "../img/dft.png"
            // after the fallback.
            return getFlag(country).UriSource.OriginalString;
        }


    }
}
