/*
 * Switches the main window's content between two shared control instances, and both must be
 * assigned before either switch method is called. Switching to the PDF view hides the status-bar
 * credits, reloads its tabs, broadcasts connection and signature-status messages, then forces a
 * re-layout.
 */
using CommunityToolkit.Mvvm.Messaging;
using RealEstatePOS.Controls;
using RealEstatePOS.ViewModels.Messages;
using System.Windows;

namespace RealEstatePOS
{
    static class ControlSwitcher
    {
        public static ShowPDF_Control ShowPDF_ControlInstance { get; set; }
        public static HomePage_Control HomePage_ControlInstance { get; set; }


        public static void SwitchTo_ShowPDF_Control()
        {
            var main = (Main)Application.Current.MainWindow;
            main.StatusBarCredits.Visibility = Visibility.Hidden;
            main.SetControl(ShowPDF_ControlInstance);

            ShowPDF_ControlInstance.LoadTabs();

            WeakReferenceMessenger.Default.Send(new InitConnectionMsg(true));
            WeakReferenceMessenger.Default.Send(new LoadSignatureStatusMsg(true));

            ShowPDF_ControlInstance.InvalidateArrange();
        }

        public static void SwitchTo_HomePage_Control()
        {
            var main = (Main)Application.Current.MainWindow;
            // The credits hidden by SwitchTo_ShowPDF_Control are not made visible again here.
            main.SetControl(HomePage_ControlInstance);
        }

    }
}
