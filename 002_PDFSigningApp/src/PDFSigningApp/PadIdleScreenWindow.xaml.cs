/*
 * Runs an idle display on a secondary monitor, showing either a web page or a shuffled slideshow
 * of images from a folder. A caller chooses the mode with InitWebBrowser or InitSlideShow, and
 * Window_Loaded then reads that mode: with fewer than two screens it hides the window, otherwise
 * it moves the window over the first non-primary screen and, in image mode, plays one transition
 * and starts the timer. Each timer tick swaps two image controls as front and back buffers and
 * runs storyboards from the window resources. Display changes hide the window, and it is shown
 * again after a delay once exactly two screens are present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using log4net;
using Timer = System.Windows.Threading.DispatcherTimer;
using System.IO;

namespace PDFSigningApp
{
    /// <summary>
    /// Interaction logic for PadIdleScreenWindow.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class PadIdleScreenWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private enum IDLE_MODE { BROWSER = 0, IMAGES };


        /// <summary>
        /// Created only by InitSlideShow, so it stays null in browser mode.
        /// </summary>
        private Timer timerImageChange;
        private IDLE_MODE m_currentMode = IDLE_MODE.BROWSER;
        /// <summary>
        /// Filled by LoadImageFolder in random order, with each image decoded and frozen.
        /// </summary>
        private readonly List<ImageSource> Images = new List<ImageSource>();
        private static readonly string[] ValidImageExtensions = {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif"
        };

        /// <summary>
        /// PlaySlideShow builds resource keys from these names, e.g. "Fade" looks up "FadeOut" and
        /// "FadeIn".
        /// </summary>
        private static readonly string[] TransitionEffects = {
            "Fade"
        };

        /// <summary>
        /// Two controls that swap roles on each tick, one fading out while the other fades in.
        /// </summary>
        private Image[] ImageControls;

        private string TransitionType;
        private string strImagePath = "";


        // use a back buffer to cache the next image
        private int CurrentSourceIndex = 0;
        // use a front buffer to show current image 
        private int CurrentCtrlIndex = 0;
        /// <summary>
        /// Index into TransitionEffects; with a single entry only 0 is valid.
        /// </summary>
        private int EffectIndex = 0;

        /// <summary>
        /// Seconds between slides.
        /// </summary>
        private int IntervalTimer = 1;

        public PadIdleScreenWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the timer but does not start it; Window_Loaded enables it, so this must run
        /// before the window loads. Any failure is logged and the mode stays IMAGES.
        /// </summary>
        public void InitSlideShow(int interval, string imagesFolder)
        {
            m_currentMode = IDLE_MODE.IMAGES;
            try
            {
                browser.Visibility = System.Windows.Visibility.Hidden;
                IntervalTimer = interval;
                strImagePath = imagesFolder;
                ImageControls = new[] { myImage, myImage2 };

                timerImageChange = new Timer();
                // Whole seconds only, e.g. an interval of 5 gives one slide change every five
                // seconds.
                timerImageChange.Interval = new TimeSpan(0, 0, IntervalTimer);
                timerImageChange.Tick += TimerImageChange_Tick;

                LoadImageFolder(strImagePath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// The Navigated handler is attached after Navigate and re-applies silent mode after every
        /// completed navigation; each call to this method adds another handler.
        /// </summary>
        public void InitWebBrowser(string url)
        {
            m_currentMode = IDLE_MODE.BROWSER;
            this.myImage.Visibility = System.Windows.Visibility.Hidden;
            this.myImage2.Visibility = System.Windows.Visibility.Hidden;
            this.browser.Visibility = System.Windows.Visibility.Visible;
            this.browser.Navigate(url);

            this.browser.Navigated += (a, b) =>
            {
                BrowserHandler.SetSilent(browser, true); // make it silent
            };

        }
        
        /// <summary>
        /// A relative folder is resolved against the current directory, e.g. "Images" becomes
        /// CurrentDirectory\Images. A missing folder only shows the error text and leaves Images
        /// unchanged.
        /// </summary>
        private void LoadImageFolder(string folder)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            
            var stopwatch = Stopwatch.StartNew();

            if (!Path.IsPathRooted(folder))
                folder = Path.Combine(Environment.CurrentDirectory, folder);

            if (!Directory.Exists(folder))
            {
                ErrorText.Text = "The specified folder does not exist: " + Environment.NewLine + folder;
                ErrorText.Visibility = Visibility.Visible;
            }
            else
            {
                // Random.Shared may be called from the parallel query's threads.
                var random = Random.Shared;
                // The extension test ignores case, so ".JPG" matches. Ordering by a random key
                // shuffles the files. The query is deferred and only runs inside AddRange, after
                // Clear, so if a file fails to decode the exception reaches InitSlideShow's catch
                // with Images already cleared.
                var packets =
                from file in new DirectoryInfo(folder).GetFiles().AsParallel()
                where ValidImageExtensions.Contains(file.Extension, StringComparer.InvariantCultureIgnoreCase)
                orderby random.Next()
                select CreateImageSource(file.FullName, true);
                Images.Clear();
                Images.AddRange(packets);
                stopwatch.Stop();
                Console.WriteLine("Total time to load {0} images: {1}ms", Images.Count, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// OnLoad makes EndInit read and decode the whole file at once. Freeze lets an image
        /// created on a parallel query thread be used later by the UI thread. The other branch
        /// leaves loading to WPF's default caching.
        /// </summary>
        private ImageSource CreateImageSource(string file, bool forcePreLoad)
        {
            if (forcePreLoad)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(file, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze(); // just save some memory :)
                return bitmap;
            }
            else
            {
                var imageSource = new BitmapImage(new Uri(file, UriKind.Absolute));
                imageSource.Freeze(); // just save some memory :)
                return imageSource;
            }
        }

        private void TimerImageChange_Tick(object sender, EventArgs e)
        {
            PlaySlideShow();
        }

        /// <summary>
        /// The first call moves the control from 0 to 1 and the source from 0 to 1, so with three
        /// images the sources run 1, 2, 0, 1 while the controls alternate 1, 0, 1. With one image
        /// the source stays 0.
        /// </summary>
        private void PlaySlideShow()
        {
            try
            {
                // An empty list, from a missing folder or no matching files, makes every tick do
                // nothing.
                if (Images.Count == 0) return;

                var frontBufferCtrl = this.ImageControls[this.CurrentCtrlIndex];

                // switch index
                this.CurrentCtrlIndex = (this.CurrentCtrlIndex + 1) % 2;

                // switch image
                this.CurrentSourceIndex = (this.CurrentSourceIndex + 1) % this.Images.Count;

                var backBufferCtrl = this.ImageControls[this.CurrentCtrlIndex];
                var backBuffer = this.Images[this.CurrentSourceIndex];
                backBufferCtrl.Source = backBuffer;

                TransitionType = TransitionEffects[EffectIndex].ToString();
                // A copy of the Out storyboard is started on the old control, while the In
                // storyboard is started directly from resources. A missing resource key gives null
                // here, and the exception that follows is logged.
                var sbOut = (this.Resources["" + TransitionType.ToString() + "Out"] as Storyboard).Clone();
                sbOut.Begin(frontBufferCtrl);
                var sbIn = (this.Resources["" + TransitionType.ToString() + "In"] as Storyboard);
                sbIn.Begin(backBufferCtrl);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// With a single screen the window hides, the timer is never started and the display-change
        /// handlers are never attached.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.Screen.AllScreens.Count() < 2)
            {
                Hide();
            }
            else
            {
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    // For primary screen, the work area is the screen's 
                    // bounds minus the taskbar and any appbars.
                    // For non-primary screens, the work area is the 
                    // screen's bounds.
                    if (!screen.Primary)
                    {
                        // With more than two screens, the first non-primary screen in AllScreens
                        // order is used.
                        this.Left = screen.Bounds.Left;
                        this.Top = screen.Bounds.Top;
                        this.Height = screen.Bounds.Height;
                        this.Width = screen.Bounds.Width;
                        break;
                    }

                }

                // This relies on InitSlideShow having created timerImageChange; the first slide is
                // shown at once instead of after one interval.
                if (m_currentMode == IDLE_MODE.IMAGES)
                {
                    PlaySlideShow();
                    timerImageChange.IsEnabled = true;
                }

                // SystemEvents are static, so they keep a reference to this window until OnClosed
                // removes the handlers.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanging += SystemEvents_DisplaySettingsChanging;
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            }
        }

        /// <summary>
        /// Removing handlers that were never added, as in the single-screen case, is a no-op.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanging -= SystemEvents_DisplaySettingsChanging;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            base.OnClosed(e);
        }

        private void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
        {
            Debug.WriteLine("Hiding PadIdleScreenWindow");
            this.Hide();
        }


        /// <summary>
        /// Only exactly two screens bring the window back. For any other count it stays hidden
        /// after the preceding Changing event. Every change starts a new four-second timer.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (System.Windows.Forms.Screen.AllScreens.Count() == 2)
            {
                System.Windows.Threading.DispatcherTimer dtimer = new System.Windows.Threading.DispatcherTimer();
                dtimer.Tick += new EventHandler(((object o, EventArgs ev) =>
                {
                    // Disabling the timer first makes each tick handler run only once.
                    dtimer.IsEnabled = false;
                    this.Show();

                    // The handle is read after Show, and Screen.FromHandle uses it to find the
                    // screen that holds most of the window.
                    IntPtr hWnd = new WindowInteropHelper(this).Handle;
                    foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                    {
                        if (!screen.Primary)
                        {
                            this.Left = screen.Bounds.Left;
                            this.Top = screen.Bounds.Top;
                            this.Height = screen.Bounds.Height;
                            this.Width = screen.Bounds.Width;
                            break;
                        }

                    }
                    // If the window still landed on the primary screen after being moved, it is
                    // hidden again.
                    if (System.Windows.Forms.Screen.FromHandle(hWnd).Equals(System.Windows.Forms.Screen.PrimaryScreen))
                    {
                        Debug.WriteLine("Not the right screen.");
                        this.Hide();
                    }
                    else
                        Debug.WriteLine("Showing PadIdleScreenWindow");
                }));

                dtimer.Interval = TimeSpan.FromSeconds(4);
                dtimer.Start();
            }
        }

        /// <summary>
        /// Declares the COM IServiceProvider interface with its fixed interface ID, so the
        /// WebBrowser document can be queried for the browser object behind it.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("6d5140c1-7436-11ce-8034-00aa006009fa")]
        public interface IOleServiceProvider
        {
            [PreserveSig]
            int QueryService([In] ref Guid guidService, [In] ref Guid riid,
                [MarshalAs(UnmanagedType.IDispatch)] out object ppvObject);
        }

        internal static class BrowserHandler
        {
            private const string IWebBrowserAppGUID = "0002DF05-0000-0000-C000-000000000046";
            private const string IWebBrowser2GUID = "D30C1661-CDAF-11d0-8A3E-00C04FC9E26E";

            public static void SetSilent(System.Windows.Controls.WebBrowser browser, bool silent)
            {
                if (browser == null)
                    MessageBox.Show("No Internet Connection");

                // The as-cast yields null when there is no document or it lacks the interface, and
                // the method then does nothing.
                IOleServiceProvider serviceProvider = browser.Document as IOleServiceProvider;

                if (serviceProvider != null)
                {
                    Guid webBrowserAppGUID = new Guid(IWebBrowserAppGUID);
                    Guid webBrowser2GUID = new Guid(IWebBrowser2GUID);

                    object webBrowser;
                    // The returned HRESULT is not checked; only a non-null result leads to the
                    // property being set.
                    serviceProvider.QueryService(ref webBrowserAppGUID, ref webBrowser2GUID, out webBrowser);

                    if (webBrowser != null)
                    {
                        // Sets the IWebBrowser2 Silent property through late-bound IDispatch,
                        // which stops the browser from showing dialog boxes such as script errors.
                        webBrowser.GetType().InvokeMember("Silent", BindingFlags.Instance
                             | BindingFlags.Public | BindingFlags.PutDispProperty, null, webBrowser, new object[] { silent });
                    }
                }
            }
        }
    }
}
