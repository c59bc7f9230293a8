/*
 * Restores a user's VIP status from a merchant order number entered in this borderless window. The
 * click handler sends the stored username, token and order number to the recovery endpoint, then
 * uses the returned user's credentials to fetch location data. Only when both requests succeed are
 * the credentials and location cache saved and the window closed. Each request helper shows its
 * own error and returns null, so the handler just stops on null.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WpfApp.http;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.pages
{
    public partial class VipRecover : Window
    {
        public VipRecover()
        {
            InitializeComponent();
            versionLabel.Content = ConfigUtil.VersionStr;
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts a drag, since DragMove requires the left button to
            // be held down.
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    DragMove();
                    break;
            }
        }

        private void OnClosing(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private async System.Threading.Tasks.Task<User> DoVipRecover(string paymentId)
        {
            // Stays null on any failure, after the error has already been shown to the user.
            User user = null;
            try
            {
                var result = new ApiResult<User>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/vipRecover.json").add("username", ConfigUtil.Username).add("token", ConfigUtil.Token).add("paymentId", paymentId).url()));
                if (result.isSuccess())
                {
                    user = result.data;
                }
                else
                {
                    MessageBox.Show(result.msg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return user;
        }

        private async System.Threading.Tasks.Task<LocationWrapper> RefreshLocationData(User user)
        {
            LocationWrapper wrapper = null;
            try
            {
                // Uses the credentials returned by recovery rather than the stored ones, because
                // the new ones are not saved until later.
                var result = new ApiResult<LocationWrapper>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/locations.json").add("username", user.username).add("token", user.token).url()));
                if (result.isSuccess())
                {
                    wrapper = result.data;
                }
                else
                {
                    MessageBox.Show(result.msg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return wrapper;
        }

        private async void Recover_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var paymentId = BusinessNum.Text;
            // Blank input is rejected before the loading overlay appears.
            if (StringUtil.isBlank(paymentId))
            {
                MessageBox.Show("请输入商户单号");
                return;
            }

            LoadingView.Visibility = Visibility.Visible;
            try
            {
                var user = await DoVipRecover(paymentId);
                if (user != null)
                {
                    var wrapper = await RefreshLocationData(user);
                    if (wrapper != null)
                    {
                        // Saving waits until both calls succeed, so a failure leaves the
                        // previously stored credentials and cache unchanged.
                        ConfigUtil.SaveUserInfo(user.username, user.token);
                        ConfigUtil.SaveLocationCache(wrapper);
                        Close();
                    }
                }
            }
            finally
            {
                // Hides the overlay on every path, including an exception thrown while saving.
                LoadingView.Visibility = Visibility.Hidden;
            }
        }
    }
}
