/*
 * Shows one ticket by making it the page's DataContext, so the XAML bindings read its fields; the
 * back control leaves only when there is a page to return to.
 */
using System.Windows.Controls;
using System.Windows.Input;
using WpfApp.model;

namespace WpfApp.pages
{
    /// <summary>
    /// QuestionsDetail.xaml 的交互逻辑
    /// </summary>
    public partial class QuestionsDetail : Page
    {
        public QuestionsDetail(Ticket ticket)
        {
            InitializeComponent();
            DataContext = ticket;
        }

        private void Back_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
