/*
 * Main window with a four-entry side menu that swaps pages in mainFrame, a tray icon, and start-up
 * registration. The constructor hooks App.HandleMessages into the window once its handle exists,
 * builds the tray icon and the menu table, and calls StartAutoRegistering. That method shows a
 * loading modal, registers the device unless a username and token are stored, and caches the
 * location list. It then opens the accelerate page or shows a retry modal. Closing asks whether to
 * hide to the tray or quit, and quitting disconnects the VPN before shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfApp.http;
using WpfApp.model;
using WpfApp.pages;
using WpfApp.utils;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor and disposed in Window_Closing, which takes it out of the
        /// tray.
        /// </summary>
        System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// One side-menu entry: the page to navigate to, the label and image that show it, and the
        /// image paths for its selected and unselected states.
        /// </summary>
        class Menu
        {
            public string page { get; set; }
            public Label labelView { get; set; }
            public Image imgView { get; set; }
            public string imgOn { get; set; }
            public string imgOff { get; set; }
            public Menu(string page, Image imgView, Label labelView, string imgOn, string imgOff)
            {
                this.page = page;
                this.imgView = imgView;
                this.labelView = labelView;
                this.imgOn = imgOn;
                this.imgOff = imgOff;
            }
        }
        /// <summary>
        /// Keyed by the names OpenPage takes; Add throws on a duplicate key, so each key is added
        /// once in the constructor.
        /// </summary>
        Dictionary<string, Menu> allMenus = new Dictionary<string, Menu>();
        public MainWindow()
        {
            Trace.WriteLine("Construct MainWindow");
          
            InitializeComponent();
            Closing += Window_Closing;
            // The window handle exists only from SourceInitialized on, so the hook cannot be added
            // earlier in the constructor.
            SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(((App)Application.Current).HandleMessages);
            BuildNotifyIcon();
            allMenus.Add("accelerate", new Menu("pages/Accelerate.xaml", AccelerateImg, Accelerate, "img/accelerateOn.png", "img/accelerateOff.png"));
            allMenus.Add("recharge", new Menu("pages/Recharge.xaml", RechargeImg, Recharge, "img/rechargeOn.png", "img/rechargeOff.png"));
            allMenus.Add("questions", new Menu("pages/Questions.xaml", QuestionsImg, Questions, "img/questionOn.png", "img/questionOff.png"));
            allMenus.Add("about", new Menu("pages/About.xaml", AboutImg, About, "img/aboutOn.png", "img/aboutOff.png"));

            // async void: runs inside the constructor until its first unfinished await. With
            // stored credentials and a cached location list it can open the first page before the
            // constructor returns.
            StartAutoRegistering();
            WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Gives the entry whose key equals name an orange label and its on-image, and navigates
        /// mainFrame to its page; every other entry gets a white label and its off-image. An
        /// unknown name leaves all entries unselected and does not navigate.
        /// </summary>
        public void OpenPage(string name)
        {
            foreach (string key in allMenus.Keys)
            {
                Menu m = allMenus[key];
                if (key.Equals(name))
                {
                    m.labelView.Foreground = new SolidColorBrush(Color.FromRgb(234, 132, 0));
                    m.imgView.Source = new BitmapImage(new Uri(m.imgOn, UriKind.Relative));
                    mainFrame.Navigate(new Uri(m.page, UriKind.Relative));
                }
                else
                {
                    m.labelView.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                    m.imgView.Source = new BitmapImage(new Uri(m.imgOff, UriKind.Relative));
                }

            }


        }
        /// <summary>
        /// Also runs again from the retry button. An exception from either step, such as the
        /// SkyException HttpUtil throws when every root fails, is logged and counts as failure, so
        /// the failed modal is shown.
        /// </summary>
        private async void StartAutoRegistering()
        {
            LogUtil.Log("StartAutoRegistering");
            LoadingUserModal.Visibility = Visibility.Visible;
            LoadingUserFailedModal.Visibility = Visibility.Collapsed;
            bool registerSuccess = false;
            bool locationCacheSuccess = false;
            try
            {
                // Both results must be true to go on; a throw in the first call skips the second.
                registerSuccess = await AutoRegister();
                locationCacheSuccess = await LoadLocationForCache();

            }
            catch (System.Exception ex)
            {
                LogUtil.Log("StartAutoRegistering exception:" + ex.Message);
                Trace.WriteLine(ex);
            }

            if (registerSuccess && locationCacheSuccess)
            {
                LoadingUserModal.Visibility = Visibility.Collapsed;
                LoadingUserFailedModal.Visibility = Visibility.Collapsed;
                // A blocked user has the account data cleared and the application shut down
                // without any page being opened.
                if (ConfigUtil.locationWrapper.user.isBlocked())
                {
                    MessageBox.Show("系统错误，请重新打开程序");
                    ConfigUtil.ClearBlockedUser();
                    Application.Current.Shutdown();
                    return;
                }
                OpenPage("accelerate");
            }
            else
            {
                LoadingUserModal.Visibility = Visibility.Collapsed;
                LoadingUserFailedModal.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 检查是否自动注册
        /// </summary>
        /// <returns></returns>
        private async System.Threading.Tasks.Task<bool> AutoRegister()
        {

            string username = ConfigUtil.Username;
            string secret = ConfigUtil.Token;
            // Registration is skipped only when both a username and a token are already stored.
            if (StringUtil.isNotBlank(username) && StringUtil.isNotBlank(secret))
            {
                return true;
            }
            string imsi = ConfigUtil.Imsi;
            string deviceName = Environment.MachineName;
            // The secret is derived from the stored username, which may be blank here, and the
            // IMSI; the same IMSI value is sent as both deviceId and imsi.
            string password = User.hashSecret(username, imsi);
            string data = await HttpUtil.ApiGetAsync(
                new FeedUrl("/api/autoRegister.json")
                    .add("username", username)
                    .add("secret", password)
                    .add("deviceId", imsi)
                    .add("deviceName", deviceName)
                    .add("imsi", imsi)
                    .url());
            ApiResult<User> respResult = new ApiResult<User>(data);
            if (!respResult.isSuccess())
            {
                LogUtil.Log("AutoRegister," + respResult.msg);
                MessageBox.Show("自动注册：" + respResult.msg);
                return false;
            }
            User user = respResult.data;
            // Saving the username and token makes the check above return true on later starts.
            ConfigUtil.SaveUserInfo(user.username, user.token);
            return true;
        }

        /// <summary>
        /// 读取节点列表并保存到本地
        /// </summary>
        /// <returns></returns>
        private async System.Threading.Tasks.Task<bool> LoadLocationForCache()
        {
            // The list is fetched only when no cache exists, using the credentials AutoRegister
            // saved, so AutoRegister must run first.
            if (!ConfigUtil.IsLocationCached())
            {
                string data = await HttpUtil.ApiGetAsync(
                    new FeedUrl("/api/locations.json")
                    .add("username", ConfigUtil.Username)
                    .add("token", ConfigUtil.Token)
                    .url());
                ApiResult<LocationWrapper> respResult = new ApiResult<LocationWrapper>(data);
                if (!respResult.isSuccess())
                {
                    MessageBox.Show(respResult.msg);
                    return false;
                }
                LocationWrapper wrapper = respResult.data;
                ConfigUtil.SaveLocationCache(wrapper);
            }
            return true;

        }
        /// <summary>
        /// 加速
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Accelerate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenPage("accelerate");
        }
        /// <summary>
        /// 充值
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Recharge_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenPage("recharge");
        }
        private void Questions_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenPage("questions");
        }
        private void About_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenPage("about");
        }


        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by pressing on this grid; DragMove throws when the left
            // button is no longer down, so the exception is only printed.
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    DragMove();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

            }
        }

        private void Close_MouseDown(object sender, MouseButtonEventArgs e)
        {
         

            HideOrQuitDialog dialog = new HideOrQuitDialog();
            var result = dialog.ShowDialog();
            // A null or false dialog result, meaning the dialog closed without a choice, does
            // nothing; on true, DoQuit decides between quitting and hiding.
            if (result == true)
            {
                if(dialog.DoQuit)
                {
                    QuitApp();
                }    else
                {
                    HideToIcon();

                }
            }  
        }


        /// <summary>
        /// mini
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Minimize_MouseDown(object sender, MouseButtonEventArgs e)
        {

            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Only hides the window; the tray icon stays, and a click on the icon, its menu or a later
        /// start's broadcast shows the window again.
        /// </summary>
        private void HideToIcon()
        {
            this.Hide();
        }
        private void BuildNotifyIcon()
        {
            #region 绑定托盘图标

            System.Windows.Forms.ContextMenuStrip p_ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();//创建一个托盘右键菜单的上下文容器
            System.Windows.Forms.ToolStripMenuItem DisplayMain = new System.Windows.Forms.ToolStripMenuItem();//右键菜单的选项
            DisplayMain.Click += new EventHandler(DisplayMain_MouseDown);//菜单选项绑定单击事件
     
            DisplayMain.Text = "显示主面板";//菜单选项举例
            System.Windows.Forms.ToolStripMenuItem Quit = new System.Windows.Forms.ToolStripMenuItem();//右键菜单的选项
            Quit.Text = "退出";
            Quit.Click += new EventHandler(QuitMenu_MouseDown);
            p_ContextMenuStrip.Items.Add(DisplayMain);
            p_ContextMenuStrip.Items.Add(Quit);//添加菜单选项

            notifyIcon = new System.Windows.Forms.NotifyIcon();//创建新的托盘图标
            notifyIcon.BalloonTipText = "Brateto";//托盘图标气泡显示的消息
            notifyIcon.Text = "Brateto";
            // Loads the icon from an embedded resource named relative to this type's namespace.
            notifyIcon.Icon = new System.Drawing.Icon(this.GetType(), "bitbug_favicon.ico");//根据图表路径导入图片，并设置托盘图标
            notifyIcon.Visible = true;
            // MouseClick fires for any button, so the right click that opens the menu also
            // restores the window.
            notifyIcon.MouseClick += OnNotifyIconClick;
            notifyIcon.ContextMenuStrip = p_ContextMenuStrip;//将托盘右键菜单绑定到托盘图表
            #endregion
        }

        private void QuitMenu_MouseDown(object sender, EventArgs e)
        {
            QuitApp();
        }

        private void DisplayMain_MouseDown(object sender, EventArgs e)
        {
            // Restores the window first, so a window hidden while minimized does not come back
            // minimized.
            WindowState = WindowState.Normal;
            this.Show();
        }

        // 退出APP需要做的事情
        private void QuitApp()
        {
            // Disconnects while the application is still running, before Shutdown starts.
            DisconnectWhenExit();
            Application.Current.Shutdown(); //终止程序
        }
        /// <summary>
        ///  处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnNotifyIconClick(object sender, EventArgs e)
        {
            //还原
            WindowState = WindowState.Normal;
            this.Show();

        }
        /// <summary>
        /// 退出时，若已属于连接状态则主动断开
        /// </summary>
        private void DisconnectWhenExit()
        {
            // Failures are only traced, so quitting always goes on to Shutdown.
            try
            {
                LogUtil.Log("退出时断开连接(如果有)");
                ConnState.DisconnectVPN();
                ConnState.DeleteVPNQuiet();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        private void AutoRegisterAgain_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Trace.WriteLine("AutoRegisterAgain_MouseDown");
            StartAutoRegistering();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unsubscribing and disposing here takes the icon out of the tray whenever the window
            // closes; the field is null afterwards.
            notifyIcon.MouseClick -= OnNotifyIconClick;//解除绑定单击事件
            notifyIcon.Dispose();
            notifyIcon = null;

        }
    }
}
