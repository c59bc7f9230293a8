/*
 * Dialog that switches smart routing on or off: the constructor checks one of the two options from
 * the stored setting, and confirm saves the choice and sets DialogResult, which closes a window
 * opened with ShowDialog and tells the caller it was accepted.
 */
using System.Windows;
using System.Windows.Input;
using WpfApp.utils;

namespace WpfApp.pages
{
    /// <summary>
    /// SmartRouteDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SmartRouteDialog : Window
    {
        public SmartRouteDialog()
        {
            InitializeComponent();
            bool smartRouteOn = ConfigUtil.IsSmartRouteOn();
            smartOn.IsChecked = smartRouteOn;
            smartOff.IsChecked = !smartRouteOn;
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void OnClosing(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void Confirm_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only an explicit check on smartOn counts as on; an unchecked or null state saves
            // off.
            ConfigUtil.setSmartRouteOn(smartOn.IsChecked == true);
            DialogResult = true;
        }
    }
}
