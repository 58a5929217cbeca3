using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PDFSigningApp.Classes;
using PDFSigningApp.Interfaces;

namespace PDFSigningApp
{
    /// <summary>
    /// The operator's signing dialog: a signature is drawn here with the mouse or pen, or comes
    /// from the client (tablet or local ink window), whose strokes are mirrored while it signs. It
    /// is hidden, never closed, so it can be shown again.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class ServerSigWindow : Window
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("ServerSigWindow");

        /// <summary>Held while a signature is being taken.</summary>
        public SemaphoreSlim SigWindowInUse { get; } = new SemaphoreSlim(1, 1);

        public DResult SigResult { get; private set; } = DResult.CANCEL;

        public BitmapSource SigImage { get; private set; }

        /// <summary>The pen data of the signature (strokes in ink serialized format, Base64).</summary>
        public string SigBioData { get; private set; }

        public ServerSigWindow(IClientSig clientSig)
        {
            InitializeComponent();
            inkCanvas.DefaultDrawingAttributes.Width = 4;
            inkCanvas.DefaultDrawingAttributes.Height = 4;
            if (clientSig == null)
                return;
            clientSig.IClientSig_OkButtonClicked += (image, bioData) => Dispatcher.Invoke(() => Done(image == null ? DResult.CANCEL : DResult.OK, image, bioData));
            clientSig.IClientSig_CancelButtonClicked += () => Dispatcher.Invoke(() => Done(DResult.CANCEL, null, null));
            clientSig.IClientSig_OnCanvasUpdated += (line, rect) =>
            {
                // The client's line belongs to the thread that raised it: its ends are read there,
                // and the stroke is drawn on this window's thread.
                var ends = line == null ? null : new[] { line.X1, line.Y1, line.X2, line.Y2 };
                Dispatcher.Invoke(() =>
                {
                    if (ends == null)
                        clientLines.Children.Clear();
                    else
                        clientLines.Children.Add(new Line { X1 = ends[0], Y1 = ends[1], X2 = ends[2], Y2 = ends[3], Stroke = Brushes.Black, StrokeThickness = 3 });
                });
            };
        }

        /// <summary>Starts empty: no strokes, no result.</summary>
        public void Reset()
        {
            inkCanvas.Strokes.Clear();
            clientLines.Children.Clear();
            SigImage = null;
            SigBioData = null;
            SigResult = DResult.CANCEL;
        }

        public void SetSignatureBackground(BitmapSource background)
        {
            if (background == null)
                inkCanvas.Background = Brushes.White;
            else
                inkCanvas.Background = new ImageBrush(background) { Stretch = Stretch.Uniform, TileMode = TileMode.None };
        }

        /// <summary>Ends the dialog: hiding a modal window returns from ShowDialog.</summary>
        private void Done(DResult result, BitmapSource image, string bioData)
        {
            log.Debug($"Signature dialog done: {result}");
            SigResult = result;
            SigImage = image;
            SigBioData = bioData;
            Hide();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            string bioData = null;
            if (inkCanvas.Strokes.Count > 0)
            {
                using (var ms = new MemoryStream())
                {
                    inkCanvas.Strokes.Save(ms);
                    bioData = Convert.ToBase64String(ms.ToArray());
                }
            }
            var background = inkCanvas.Background;
            var image = ClientSigWindowInk.ConvertToBitmap(inkCanvas);
            inkCanvas.Background = background;
            Done(image == null ? DResult.CANCEL : DResult.OK, image, bioData);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Done(DResult.CANCEL, null, null);

        private void BtnClear_Click(object sender, RoutedEventArgs e) => inkCanvas.Strokes.Clear();

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Done(DResult.CANCEL, null, null);
        }
    }
}
