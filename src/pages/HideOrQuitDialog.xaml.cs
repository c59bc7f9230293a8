/*
 * Borderless confirm dialog for closing: DialogResult tells the caller confirm versus cancel, and
 * DoQuit tells it whether to quit or only hide.
 */
using System.Windows;
using System.Windows.Input;
using WpfApp.utils;

namespace WpfApp.pages
{
    /// <summary>
    /// HideOrQuitDialog.xaml 的交互逻辑
    /// </summary>
    public partial class HideOrQuitDialog : Window
    {
        public bool DoQuit { get; set; }

        public HideOrQuitDialog()
        {
            InitializeComponent();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is held.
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

        private void QuitConfirm_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A null or unchecked hide box counts as quit.
            DoQuit = hide.IsChecked != true;
            DialogResult = true;
        }
    }
}
