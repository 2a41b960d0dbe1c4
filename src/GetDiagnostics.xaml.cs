/*
 * Builds a text list of `<var name="..."/>` lines, one for each chosen DiagValues member, in a
 * modal dialog owned by the main window. The opener reads the list through ResponseText after
 * Done. Cancel clears the text before closing, so a cancelled dialog leaves ResponseText empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RouterControl
{
    /// <summary>
    /// Interaction logic for GetDiagnostics.xaml
    /// </summary>
    public partial class GetDiagnostics : Window
    {
        public GetDiagnostics()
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
            string s = ConfigSelect.SelectedItem.ToString();
            // The selected item's text must match a DiagValues member name exactly for Enum.Parse
            // to succeed.
            DiagValues option = (DiagValues)Enum.Parse(typeof(DiagValues), s);

            // All expands to one line for every other member, in Enum.GetValues order. Lines pile
            // up across clicks, so adding a member twice lists it twice.
            if (DiagValues.All == option)
            {
                foreach (DiagValues val in Enum.GetValues(typeof(DiagValues)))
                {
                    if (DiagValues.All == val)
                    {
                        continue;
                    }
                    ConfigBox.Text += string.Format("<var name=\"{0}\"/>\n", val);
                }
            }
            else
                ConfigBox.Text += string.Format("<var name=\"{0}\"/>\n", option);            
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigBox.Text = string.Empty;
            DialogResult = false;
            Close();
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it and hands true
            // back to the caller.
            DialogResult = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigBox.Text = string.Empty;
        }

    }
}
