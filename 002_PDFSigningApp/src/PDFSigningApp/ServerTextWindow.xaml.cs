/*
 * A WPF text dialog that can mirror its text to a second window reached through the IClientText
 * interface. Local edits are pushed to that window, and text arriving from it is written back
 * here. Either side's OK or Cancel sets TxtResult and closes this window. The Closing handler
 * cancels the close and only hides the window, so the instance stays usable and TxtResult can be
 * read afterwards.
 */
using log4net;
using PDFSigningApp.Interfaces;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PDFSigningApp
{
    /// <summary>
    /// ServerTextWindow.xaml 的交互逻辑
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class ServerTextWindow : Window
    {
        #region defination part
        /// <summary>
        /// Defaults to CANCEL, so a close that no button caused reports a cancel.
        /// </summary>
        public DResult TxtResult { get; set; } = DResult.CANCEL;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("ServerTextWindow");
        public Interfaces.IClientText m_clientTextWindow = null;
        #endregion
        #region constructor part
        public ServerTextWindow()
        {
            InitializeComponent();
            //注册文本更改事件
            TxtContent.TextChanged += TxtContent_TextChanged;
            this.IsVisibleChanged += ServerTextWindow_IsVisibleChanged;
        }
        private void ServerTextWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Focus is queued on the dispatcher rather than set during the visibility change
                // itself.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.TxtContent.Focus();
                }));
            }
        }
        #endregion
        public void SetText(string text)
        {
            TxtContent.Text = text;
        }
        public string GetText()
        {
            return TxtContent.Text;
        }
        public void SetClientTextWindow(IClientText window)
        {
            m_clientTextWindow = window;
            // Each call adds the handlers again, so repeating it with the same window runs every
            // handler twice per event.
            m_clientTextWindow.IClientText_OKButtonClicked += m_clientTextWindow_OkButtonClicked;
            m_clientTextWindow.IClientText_CancelButtonClicked += m_clientTextWindow_CancelButtonClicked;
            m_clientTextWindow.IClientText_OnText += m_clientTextWindow_OnText;
        }
        private void m_clientTextWindow_OnText(string text)
        {
            // Detaching the handler keeps the incoming text from being sent straight back to the
            // client window.
            TxtContent.TextChanged -= TxtContent_TextChanged;
            TxtContent.Text = text;
            TxtContent.TextChanged += TxtContent_TextChanged;
        }
        private void m_clientTextWindow_CancelButtonClicked()
        {
            // BeginInvoke runs the UI changes on this window's dispatcher, whichever thread raised
            // the event.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtResult = DResult.CANCEL;
                m_clientTextWindow.Hide();
                this.Close();
            }));
        }
        private void m_clientTextWindow_OkButtonClicked(string text)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtResult = DResult.OK;
                m_clientTextWindow?.Hide();
                // This assignment fires TextChanged, which passes the accepted text back to the
                // client window.
                TxtContent.Text = text;
                this.Close();
            }));
        }
        /// <summary>
        /// Only the two dialog buttons are handled, and any other sender is ignored.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            if (sender == this.btnOK)
            {
                TxtResult = DResult.OK;
                m_clientTextWindow?.Hide();
                this.Close();
            }
            else if (sender == this.btnCancel)
            {
                TxtResult = DResult.CANCEL;
                m_clientTextWindow?.Hide();
                this.Close();
            }
        }
        private void TxtContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null-conditional, so the dialog also works with no client window attached.
            m_clientTextWindow?.SetText(TxtContent.Text);
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            log.Debug($"Closing server text window, hide instead of disposing...");
            //阻止窗口关闭
            e.Cancel = true;
            //隐藏窗口
            this.Visibility = Visibility.Hidden;
            // Every close attempt also closes the client window, even though this window is only
            // hidden.
            m_clientTextWindow?.Close();
        }
    }
}
