using System.Windows;

namespace RealEstatePOS.Controls
{
    /// <summary>Asks for a whole number: Text is the question, Value the number (its start value too).</summary>
    public partial class MessageBoxNumericInput : Window
    {
        public MessageBoxNumericInput()
        {
            InitializeComponent();
            Loaded += (s, e) => txtValue.Text = Value.ToString();
        }

        public string Text { get; set; }

        public int Value { get; set; }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(txtValue.Text, out int value) || value <= 0)
            {
                MessageBox.Show("יש להזין מספר חיובי");
                return;
            }
            Value = value;
            DialogResult = true;
        }
    }
}
