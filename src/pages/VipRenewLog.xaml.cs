/*
 * Page listing the signed-in user's membership renewals: the constructor starts a request to
 * /api/vipRenewLogs.json with the stored username and token, shows the server's message or the
 * exception text in a message box on failure, and otherwise binds the returned list to renewLogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfApp.http;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.pages
{
    /// <summary>
    /// VipRenewLog.xaml 的交互逻辑
    /// </summary>
    public partial class VipRenewLog : Page
    {
        public VipRenewLog()
        {
            InitializeComponent();
            UpdateUI();
        }

        /// <summary>
        /// async void lets the constructor start the request without waiting; every exception is
        /// caught inside, so none escapes to the UI thread, and the finally hides the overlay after
        /// success, failure or the early return.
        /// </summary>
        private async void UpdateUI()
        {
            LoadingData.Visibility = Visibility.Visible;
            try
            {
                ApiResult<RenewLogWrapper> apiResult = new ApiResult<RenewLogWrapper>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/vipRenewLogs.json")
                    .add("username", ConfigUtil.Username)
                    .add("token", ConfigUtil.Token)
                    .url()));
                if (!apiResult.isSuccess())
                {
                    MessageBox.Show(apiResult.msg);
                    return;
                }
                renewLogs.ItemsSource = apiResult.data.vipRenewLogs;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                LoadingData.Visibility = Visibility.Hidden;
            }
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
