/*
 * Builds a block of <var name="…">value</var> lines, one per Add click, from the selected name and
 * the typed value, and exposes the text gathered so far through ResponseText. The dialog opens
 * over the application's main window.
 */
using System.Security;
using System.Windows;

namespace RouterControl
{
    /// <summary>
    /// Interaction logic for SetConfiguration.xaml
    /// </summary>
    public partial class SetConfiguration : Window
    {
        public SetConfiguration()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        public string ResponseText
        {
            get { return ConfigBox.Text; }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the value is XML-escaped; a typed "a<b" is appended as "a&lt;b". The name is
            // whatever ToString of the selected item gives.
            ConfigBox.Text += string.Format("<var name=\"{0}\">{1}</var>\n", ConfigSelect.SelectedItem, SecurityElement.Escape(ValueBox.Text));
            ValueBox.Text = string.Empty;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Emptying the text means a caller reading ResponseText after a cancel gets an empty
            // string.
            ConfigBox.Text = string.Empty;
            DialogResult = false;
            Close();
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigBox.Text = string.Empty;
        }
    }
}
