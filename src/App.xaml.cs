/*
 * Keeps one copy of the app per session and runs it with administrator rights. OnStartup creates a
 * named mutex. If the mutex already exists and another process with this name is running, it
 * broadcasts a registered window message, brings that process's window forward and exits.
 * Otherwise it starts itself again through the elevation prompt when not an administrator, then
 * loads MainWindow.xaml. The running copy receives the broadcast in HandleMessages, which
 * MainWindow hooks onto its window, and OnExit releases the mutex this process owns.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace WpfApp
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application, IDisposable
    {
        [DllImport("user32", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string message);
        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, uint Msg);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Owned only by the copy that created it; set to null in a copy that found another one
        /// running, so OnExit skips releasing it.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Id of the window message registered under the mutex name; every process that registers
        /// the same string gets the same id, so the new copy and the running copy agree on it.
        /// </summary>
        private int m_Message;
        public const int HwndBroadcast = 0xFFFF;
        [DllImport("user32", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hwnd, Int32 msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32", CharSet = CharSet.Unicode)]
        public static extern bool SendMessage(IntPtr hwnd, Int32 msg, IntPtr wparam, IntPtr lparam);
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [DllImport("user32.dll")]
        private static extern bool ChangeWindowMessageFilter(int msg, uint flags);
        /// <summary>
        /// When the current user is not in the Administrators role, starts this executable again
        /// with the runas verb, which asks for elevation. This process then ends with exit code 0
        /// whether the start worked or threw, for example when the prompt is declined.
        /// </summary>
        private void CheckAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                processInfo.UseShellExecute = true;
                processInfo.Verb = "runas";
                try
                {
                    Process.Start(processInfo);
                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                }
                Environment.Exit(0);
            }

        }
        protected override void OnStartup(StartupEventArgs e)
        {
            System.Reflection.Assembly binAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            bool isOnlyInstance = false;
            // Doubled braces are literal, so for the assembly name WpfApp the result is
            // Local\{guid}{WpfApp}; the Local prefix scopes the mutex to the current session.
            string mutexName = string.Format(CultureInfo.InvariantCulture, "Local\\{{{0}}}{{{1}}}", new object[] { binAssembly.GetType().GUID, binAssembly.GetName().Name });
            // isOnlyInstance is true only when this call created the mutex, and only then does
            // this process own it.
            mutex = new Mutex(true, mutexName, out isOnlyInstance);
            m_Message = RegisterWindowMessage(mutexName);
            // 1 = MSGFLT_ADD: the broadcast of a later, unelevated start may reach this elevated one.
            ChangeWindowMessageFilter(m_Message, 1);
            if (!isOnlyInstance)
            {
                Process instance = GetExistProcess();
                if (instance != null)
                {
                    // A mutex that was opened rather than created is not owned here, and releasing
                    // it in OnExit would throw.
                    mutex = null;
                    //使用非阻塞消息机制
                    PostMessage(
                        (IntPtr)HwndBroadcast,
                        m_Message, IntPtr.Zero, IntPtr.Zero);

                    Application.Current.Shutdown();
                    // The broadcast reaches the running copy even when its window is hidden;
                    // SetForeground only helps when that window is visible.
                    SetForeground(instance);
                    Environment.Exit(0);
                    return;
                }
            }
            base.OnStartup(e);
            // Runs after the single-instance check, so only the copy that owns the mutex is
            // started again elevated.
            CheckAdministrator();
            StartupUri = new Uri("MainWindow.xaml", UriKind.RelativeOrAbsolute);
          
        }
        /// <summary>
        /// Returns the first process that shares this process's name and has a different Id, or
        /// null when there is none.
        /// </summary>
        private static Process GetExistProcess()
        {
            Process current = Process.GetCurrentProcess();
            Process[] arrProcess = Process.GetProcessesByName(current.ProcessName);

            foreach (Process process in arrProcess)
            {
                if (process.Id != current.Id &&
                    System.Reflection.Assembly.GetExecutingAssembly().Location
                    ==
                    current.MainModule.FileName)
                {
                    return process;
                }
            }
            return null;
        }
        private static void SetForeground(Process instance)
        {
            // MainWindowHandle is zero when the other copy has no visible main window, for example
            // when it is hidden to the tray; then nothing is done here.
            IntPtr hWnd = instance.MainWindowHandle;
            if (hWnd != IntPtr.Zero)
            {
                // 1 is SW_SHOWNORMAL: shows and restores the window before it is moved to the
                // foreground.
                ShowWindow(hWnd, 1);
                SetForegroundWindow(hWnd);
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            //不加判null提示报异常
            if (mutex != null)
            {
                mutex.ReleaseMutex();

                mutex.Close();
                mutex = null;
            }
            this.Dispose();
            base.OnExit(e);
            // Ends the process even if other foreground threads are still running.
            Environment.Exit(0);
        }
        public void Dispose()
        {
            // Frees nothing; it only suppresses finalization.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Hooked on the main window by MainWindow; a later start's broadcast shows it again, even
        /// when it is hidden to the tray.
        /// </summary>
        internal IntPtr HandleMessages(IntPtr handle, int message, IntPtr wParameter, IntPtr lParameter, ref bool handled)
        {
            if (message == m_Message)
            {
                this.MainWindow.Show();
                if (this.MainWindow.WindowState == WindowState.Minimized)
                {
                    this.MainWindow.WindowState = WindowState.Normal;
                }
                // Setting Topmost to true and back raises the window above the others without
                // leaving it pinned on top.
                bool topMost = this.MainWindow.Topmost;
                this.MainWindow.Topmost = true;
                this.MainWindow.Topmost = topMost;
            }
            // handled stays false, so the message still goes on to the window's default
            // processing.
            return IntPtr.Zero;
        }
    }
}
