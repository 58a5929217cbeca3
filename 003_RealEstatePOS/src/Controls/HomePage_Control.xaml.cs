/*
 * A WPF user control whose constructor only loads its XAML-defined content.
 */
namespace RealEstatePOS.Controls
{
    public partial class HomePage_Control : System.Windows.Controls.UserControl
    {
        public HomePage_Control()
        {
            InitializeComponent();
        }
    }
}
