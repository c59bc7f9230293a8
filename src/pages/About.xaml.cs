/*
 * Shows the about page and, on construction, fills its version label from ConfigUtil's version
 * string.
 */
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.pages
{
    public partial class About : Page
    {

        public About()
        {
            InitializeComponent();
            this.version.Content = ConfigUtil.VersionStr;
        }


    }
}
