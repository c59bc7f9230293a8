/*
 * Lists purchasable products and runs a payment for the one clicked. Products come from the
 * location data cached in ConfigUtil; a click reads the payment channel from the clicked element's
 * Tag and the product from its list item, requests a charge, and shows the QR code dialog modally.
 * Once it closes, the location data is fetched again and replaces the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xaml;
using WpfApp.http;
using WpfApp.model;
using WpfApp.utils;

namespace WpfApp.pages
{
    /// <summary>
    /// recharge.xaml 的交互逻辑
    /// </summary>
    public partial class Recharge : Page
    {
        public Recharge()
        {
            InitializeComponent();

            InitUI();
        }

        private void InitUI()
        {
            // The product list is read once at construction; a later replacement of
            // ConfigUtil.locationWrapper does not rebind this list box.
            List<Product> productList = ConfigUtil.locationWrapper.products;

            rechargeListBox.ItemsSource = productList;

        }



        private void PayBtn_MouseDown(object sender, MouseButtonEventArgs e)
        {

            String payMethod = (string)((Grid)sender).Tag;

            // ContainerFromElement walks up from the clicked grid to its ListBoxItem, whose
            // Content is the bound Product.
            Product product = (Product)((ListBoxItem)rechargeListBox.ContainerFromElement((Grid)sender)).Content;

            charge(product, payMethod);
        }

   
        private async void charge(Product product, String payMethod)
        {

            LoadingView.Visibility = Visibility.Visible;

            try
            {

                ApiResult<Charge> apiResult = new ApiResult<Charge>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/payment/pcCharge.json")
                    .add("username", ConfigUtil.Username)
                    .add("token", ConfigUtil.Token)
                    .add("productId", product.id)
                    .add("paymentChannel", payMethod)
                    .url()));

                if (!apiResult.isSuccess())
                {
                    MessageBox.Show(apiResult.msg);
                    return;
                }

                WXQrcode wXQrcode = new WXQrcode(product,apiResult.data);
                // ShowDialog blocks until the dialog closes, so the location reload below starts
                // only after the user is done with the QR code.
                wXQrcode.ShowDialog();

                    await paymentCheck(apiResult.data);

            }
            finally
            {
                LoadingView.Visibility = Visibility.Hidden;
            }
        }

        private async Task<Boolean> paymentCheck(Charge charge)
        {
            try
            {
                // The charge argument is not used; any exception is only traced, a failed status
                // leaves the cache unchanged, and the method returns true in every case.
                ApiResult<LocationWrapper> result = new ApiResult<LocationWrapper>(await HttpUtil.ApiGetAsync(new FeedUrl("/api/locations.json")
                    .add("username", ConfigUtil.Username)
                    .add("token", ConfigUtil.Token)
                    .url()));
                if (result.isSuccess())
                {
                    ConfigUtil.locationWrapper = result.data;
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            
            return true;
        }
    }
}
