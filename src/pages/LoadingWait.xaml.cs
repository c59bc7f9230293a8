using System.Windows.Controls;

namespace WpfApp.pages
{
    /// <summary>
    /// Dimmed overlay that pages show by Visibility while a request runs.
    /// </summary>
    public partial class LoadingWait : UserControl
    {
        public LoadingWait()
        {
            InitializeComponent();
        }
    }
}
