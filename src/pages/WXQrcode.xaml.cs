/*
 * Shows a product's payment screen: the product name, plus either a QR code of the charge's pay
 * URL or, for link-type charges, a clickable link that opens that URL. The constructor stores the
 * product and the charge before calling BuildQrcode, which reads both.
 */
using QRCoder;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfApp.model;
using WpfApp.utils;
using Color = System.Windows.Media.Color;

namespace WpfApp.pages
{
    /// <summary>
    /// WXQrcode.xaml 的交互逻辑
    /// </summary>
    public partial class WXQrcode : Window
    {
        Product product;
        Charge charge;
        public WXQrcode(Product product,Charge charge)
        {
            InitializeComponent();
            this.product = product;
            this.charge = charge;
            this.BuildQrcode();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws if the left button is no longer pressed; the exception is only
                // written to the console, so the window stays open.
                try
                {
                    DragMove();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("异常" + ex.Message);
                }
            }
        }

        private void OnClosing(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
        private void Link_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the pay URL to Process.Start so the system opens it.
            Process.Start(charge.payUrl);
        }

        private void BuildQrcode()
        {
            this.ProductNameLabel.Content = product.name;
            string value = charge.payUrl;
            // Only the exact string "link" selects the link view; any other type, null included,
            // is drawn as a QR code.
            if(charge.type == "link") {
                this.QrcodeImgView.Visibility = Visibility.Collapsed;
                this.PaymentLink.Visibility = Visibility.Visible;
            } else {
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // ECC level Q lets roughly a quarter of the code be damaged and still scan.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
                QRCode qrCode = new QRCode(qrCodeData);
                // Draws 5 pixels per module, black on white, with no icon, so the 15 and 6 icon
                // size and border values have no effect; false leaves out the quiet-zone margin.
                Bitmap bitmapImage = qrCode.GetGraphic(5, System.Drawing.Color.Black, System.Drawing.Color.White, null, 15, 6, false);
                // The GDI+ bitmap is turned into a WPF BitmapSource through an HBITMAP handle,
                // because the Image control needs a WPF image source.
                IntPtr ip = bitmapImage.GetHbitmap();
                BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                this.QrcodeImgView.Source = bitmapSource;
                this.QrcodeImgView.Visibility = Visibility.Visible;
                this.PaymentLink.Visibility = Visibility.Collapsed;
            }
           
            
        }

    }
}
