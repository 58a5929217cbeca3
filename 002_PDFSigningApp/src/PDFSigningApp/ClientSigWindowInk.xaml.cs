/*
 * Shows a window in which the signer draws with ink and hands the drawing back as a bitmap through
 * events. The constructor builds an InkCanvas in code, puts it in mainGrid and wires OK and
 * Cancel. Both buttons clear the strokes and hide the window before raising their event, and OK
 * first renders the strokes through ConvertToBitmap. Each time the window becomes visible it is
 * placed inside the primary screen's working area, scaled by desktop DPI, and given the background
 * stored by SetSignatureBackground. Queries for size and visibility answer by raising events, and
 * ClearEventHandlers removes every subscriber from each event.
 */
using log4net;
using PDFSigningApp.Interfaces;
using System;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;



using System.Windows.Shapes;
using PDFSigningApp.Classes;
using System.Globalization;
using System.Windows.Controls;

namespace PDFSigningApp
{
    /// <summary>
    /// Interaction logic for ClientSigWindowInk.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class ClientSigWindowInk : Window, IClientSig
    {

        private static readonly log4net.ILog log = LogManager.GetLogger("ClientSigWindowInk");
        /// <summary>
        /// The canvas is created in the constructor rather than in XAML, so every reference to it
        /// goes through this property.
        /// </summary>
        private InkCanvas StandaloneInkCanvas { get; set; }
        #region IClientSig events

        public event Action<BitmapSource, string> IClientSig_OkButtonClicked;
        public event Action IClientSig_CancelButtonClicked;

        public event Action<Line, Rectangle> IClientSig_OnCanvasUpdated;
        #endregion
        public ClientSigWindowInk()
        {
            InitializeComponent();
            this.IsVisibleChanged += ClientSigWindow_IsVisibleChanged;
            StandaloneInkCanvas = new InkCanvas()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brushes.White,
                Opacity = 1.0
            };
                // New strokes are 8 device-independent units wide; strokes already on the canvas
                // keep their own attributes.
                StandaloneInkCanvas.DefaultDrawingAttributes.Width = 8;
            Grid.SetColumn(StandaloneInkCanvas, 0);
            Grid.SetRow(StandaloneInkCanvas, 0);
            mainGrid.Children.Add(StandaloneInkCanvas);
            btnOK.Click += (sender, args) =>
            {
                // The bitmap is made before Hide, while the canvas is still in the window's
                // visual tree. The event is raised without a null check, so OK throws if nothing
                // has subscribed.
                var bitmap = ConvertToBitmap(this.StandaloneInkCanvas);
                // Clearing happens after the bitmap is taken, so the next signature starts on an
                // empty canvas even though the window object is reused.
                this.StandaloneInkCanvas.Strokes.Clear();
                this.Hide();
                IClientSig_OkButtonClicked(bitmap, null);
            };
            // Cancel discards the strokes without rendering them, and the Cancel event is raised
            // without a null check.
            btnCancel.Click += (sender, args) =>
            {
                this.StandaloneInkCanvas.Strokes.Clear();
                this.Hide();
                IClientSig_CancelButtonClicked();
            };
            // AppSettingsData.ClientBorderThickness is applied uniformly to all four sides.
            this.BorderThickness = new Thickness(AppSettingsData.ClientBorderThickness);
        }

        /// <summary>
        /// Holds the image set by SetSignatureBackground; null means the canvas gets no image
        /// background.
        /// </summary>
        private BitmapSource m_signatureBackground = null;
        private void ClientSigWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // WinForms screen coordinates are in physical pixels, so dividing by this factor
            // converts them to WPF units.
            var scalingFactor = GetScalingFactor();
            // Only the transition to visible does any work; hiding the window leaves it untouched.
            if ((bool)e.NewValue)
            {
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    if (screen.Primary)
                    {
                        // With ClientSigSizeFactor 10 and a 1920x1040 working area at 1.25
                        // scaling, the area is 1536x832 units, so Left is 153.6 and Top is 83.2.
                        // Width becomes 1536 × 0.8 = 1228.8 and Height 665.6, leaving a margin of
                        // one tenth on each side.
                        this.Left = screen.WorkingArea.Left / scalingFactor + (screen.WorkingArea.Width / scalingFactor) / AppSettingsData.ClientSigSizeFactor;
                        this.Top = (screen.WorkingArea.Top / scalingFactor) + (screen.WorkingArea.Height / scalingFactor) / AppSettingsData.ClientSigSizeFactor;
                        this.Height = (screen.WorkingArea.Height / scalingFactor) * (1 - 2f / AppSettingsData.ClientSigSizeFactor);
                        this.Width = (screen.WorkingArea.Width / scalingFactor) * (1 - 2f / AppSettingsData.ClientSigSizeFactor);
                        log.Debug($"Visibility chaged, setting client window size, left: {Left}, top: {Top}, width: {Width}, height: {Height}");
                        // The background is reapplied here on every show because ConvertToBitmap
                        // sets the canvas background to null when OK is pressed.
                        if (m_signatureBackground != null)
                        {
                            ImageBrush imgBrush = new ImageBrush(m_signatureBackground)
                            {
                                TileMode = TileMode.None,
                                Stretch = Stretch.Uniform,
                            };
                            this.StandaloneInkCanvas.Background = imgBrush;
                        }
                        else
                        {
                            // ClearValue removes the local brush, including the white one set in
                            // the constructor, so the canvas falls back to its default or styled
                            // background.
                            this.StandaloneInkCanvas.ClearValue(Panel.BackgroundProperty);
                        }
                    }
                }
                // Forces a fresh render, arrange and measure after the size and background changes
                // above.
                this.InvalidateVisual();
                this.InvalidateArrange();
                this.InvalidateMeasure();
            }
        }

        private void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
        {
            // Hiding lets the window be placed again by the visibility handler the next time it is
            // shown.
            this.Hide();
        }


        public void CleanSigWindow()
        {
            // Subscribers receive null for both the line and the rectangle; the ink strokes on
            // this canvas are not changed.
            this.IClientSig_OnCanvasUpdated?.Invoke(null, null);
        }

       

        internal static BitmapSource ConvertToBitmap(InkCanvas element)
        {
            // An empty canvas yields null, which the OK handler passes on unchanged in its event.
            if (element.Strokes.Count == 0)
            {
                return null;
            }
            // The bitmap is cropped to the strokes plus 5 units of padding on each side. For
            // bounds Left 100, Top 50, Width 300, Height 80, the strokes move by (-95, -45) and
            // the bitmap is 310x90.
            Rect strokesRect = element.Strokes.GetBounds();
            Point topLeft = new Point(strokesRect.Left, strokesRect.Top);



            Matrix m = new Matrix();
            m.Translate(-topLeft.X + 5, -topLeft.Y + 5);
            // The strokes are moved in place on the canvas itself, because Render draws the
            // element from its own origin.
            element.Strokes.Transform(m, false);
            // At 96 dpi one WPF unit is one pixel, so the padded stroke bounds give the pixel size
            // directly.
            int dpi = 96;
            // Removing the background keeps it, such as a background image, out of the rendered
            // signature.
            element.Background = null;
            // Layout is brought up to date so Render sees the moved strokes and the removed
            // background.
            element.UpdateLayout();
            int width = Convert.ToInt32(strokesRect.Width + 10);
            int height = Convert.ToInt32(strokesRect.Height + 10);
            var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(element);

            // Pbgra32 uses 4 bytes per pixel in blue, green, red, alpha order, and rows are packed
            // with no extra padding.
            var stride = width * 4;
            var pixels = new byte[height * stride];
            bitmap.CopyPixels(pixels, stride, 0);

            // These parse to 0 and 255.
            var oldByte = byte.Parse("0", CultureInfo.InvariantCulture);
            var newByte = byte.Parse("255", CultureInfo.InvariantCulture);
            var arrLength = width * height;
            for (var i = 0; i < arrLength; i++)
            {
                var p1 = pixels[i * 4];
                var p2 = pixels[i * 4 + 1];
                var p3 = pixels[i * 4 + 2];
                var p4 = pixels[i * 4 + 3];
                // Only fully opaque pure white pixels are replaced with all zeros, which is fully
                // transparent in premultiplied format. Anti-aliased edge pixels are kept.
                if (p1 == newByte && p2 == newByte && p3 == newByte && p4 == newByte)
                {
                    pixels[i * 4] = oldByte;
                    pixels[i * 4 + 1] = oldByte;
                    pixels[i * 4 + 2] = oldByte;
                    pixels[i * 4 + 3] = oldByte;
                }
            }
            var wbitmap = new WriteableBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32, BitmapPalettes.Halftone256Transparent);
            wbitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
            // Freezing makes the bitmap immutable so event subscribers can hold it and use it
            // across threads.
            wbitmap.Freeze();
            return wbitmap;

        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Same placement arithmetic as the visibility handler, run once when the window first
            // loads, but without touching the background.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var scalingFactor = GetScalingFactor();
                if (screen.Primary)
                {
                    log.Debug($"screen bounds, left: {screen.WorkingArea.Left}, top: {screen.WorkingArea.Top}, width: {screen.WorkingArea.Width}, height: {screen.WorkingArea.Height}");
                    this.Left = screen.WorkingArea.Left / scalingFactor + (screen.WorkingArea.Width / scalingFactor) / AppSettingsData.ClientSigSizeFactor;
                    this.Top = (screen.WorkingArea.Top / scalingFactor) + (screen.WorkingArea.Height / scalingFactor) / AppSettingsData.ClientSigSizeFactor;
                    this.Height = (screen.WorkingArea.Height / scalingFactor) * (1 - 2f / AppSettingsData.ClientSigSizeFactor);
                    this.Width = (screen.WorkingArea.Width / scalingFactor) * (1 - 2f / AppSettingsData.ClientSigSizeFactor);
                    log.Debug($"window size: left: {Left}, top: {Top}, height: {Height}, width: {Width}, scalingFactor: {scalingFactor}");

                }
            }
        }

        /// <summary>
        /// This reads the horizontal desktop DPI from the screen device context and divides it by
        /// 96; e.g. 120 dpi gives 1.25.
        /// </summary>
        private float GetScalingFactor()
        {
            using System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            float desktopDpi = g.DpiX;
            return desktopDpi / 96;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// GetInvocationList returns a separate array, so removing handlers while looping over it
        /// does not disturb the loop.
        /// </summary>
        public void ClearEventHandlers()
        {
            if (IClientSig_OnGetWidth != null)
            {
                var eventHandlers = IClientSig_OnGetWidth.GetInvocationList();
                foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_OnGetWidth -= (Action<double>)eventHandler;
                }
            }

            if (IClientSig_OnGetHeight != null)
            {
                var eventHandlers = IClientSig_OnGetHeight.GetInvocationList();
                foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_OnGetHeight -= (Action<double>)eventHandler;
                }
            }

            if (IClientSig_OnIsVisible != null)
            {
                var eventHandlers = IClientSig_OnIsVisible.GetInvocationList();
                foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_OnIsVisible -= (Action<bool>)eventHandler;
                }
            }

            if (IClientSig_OnGetSigCanvasData != null)
            {
                var eventHandlers = IClientSig_OnGetSigCanvasData.GetInvocationList();
                foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_OnGetSigCanvasData -= (Action<BitmapSource, string>)eventHandler;
                }
            }
            if (IClientSig_OkButtonClicked != null)
            {
                var eventHandlers = IClientSig_OkButtonClicked.GetInvocationList();
                foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_OkButtonClicked -= (Action<BitmapSource, string>)eventHandler;
                }
            }

            if (IClientSig_CancelButtonClicked != null)
            {
                var eventHandlers = IClientSig_CancelButtonClicked.GetInvocationList();
                foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_CancelButtonClicked -= (Action)eventHandler;
                }
            }

            if (IClientSig_OnCanvasUpdated != null)
            {
                var eventHandlers = IClientSig_OnCanvasUpdated.GetInvocationList(); foreach (var eventHandler in eventHandlers)
                {
                    IClientSig_OnCanvasUpdated -= (Action<Line, Rectangle>)eventHandler;
                }
            }
        }





        public event Action<double> IClientSig_OnGetWidth;
        /// <summary>
        /// The width is delivered through the event synchronously before this returns; if nobody
        /// has subscribed, nothing happens.
        /// </summary>
        public void GetWidthAsync()
        {
            IClientSig_OnGetWidth?.Invoke(this.Width);
        }

        public event Action<double> IClientSig_OnGetHeight;
        public void GetHeightAsync()
        {
            IClientSig_OnGetHeight?.Invoke(this.Height);
        }

        public event Action<bool> IClientSig_OnIsVisible;
        public void IsVisibleAsync()
        {
            // Reports the WPF IsVisible value, which is false while the window is hidden by OK,
            // Cancel or Hide.
            IClientSig_OnIsVisible?.Invoke(this.IsVisible);
        }

        public void SetSignatureBackground(BitmapSource sigBackground)
        {
            // The image is only applied when the window next becomes visible, not while it is
            // already showing.
            m_signatureBackground = sigBackground;
        }

        public void SetSignatureForField(Guid sigId, BitmapSource sigBackground)
        {
        }

        #region IClientSig events

        public event Action<BitmapSource, string> IClientSig_OnGetSigCanvasData;


        public void GetSigCanvasDataAsync()
        {
            if (IClientSig_OnGetSigCanvasData != null)
            {
            }
        }




        #endregion
        void IClientSig.Show(Guid sigId)
        {
            // The Guid is ignored; showing the window triggers the visibility handler, which sizes
            // and places it.
            this.Show();
        }

        void IClientSig.ClientSigOpened()
        {

        }

        /// <summary>The signature is done or cancelled: the window goes.</summary>
        void IClientSig.ClientSigClosed() => this.Hide();

        /// <summary>
        /// Hide keeps the window reusable, whereas after Close a WPF window cannot be shown again.
        /// </summary>
        void IClientSig.Hide() => this.Hide();

        void IClientSig.Close() => this.Close();
    }






}
