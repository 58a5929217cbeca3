/*
 * Hosts a bar that creates its own FileControlBarViewModel as its DataContext, replacing any
 * context inherited from its parent.
 */
using RealEstatePOS.ViewModels;
using System.Windows.Controls;


namespace RealEstatePOS.Controls
{
    /// <summary>
    /// Interaction logic for FileControlBar.xaml
    /// </summary>
    public partial class FileControlBar : UserControl
    {
        public FileControlBar()
        {
            InitializeComponent();
            DataContext = new FileControlBarViewModel();
        }
    }
}
