/*
 * A simple modal message box whose title and text come from the constructor; OK closes it with
 * DialogResult true.
 */
using System.Windows;

namespace VacationPlannerWPF.Dialogs
{
    public partial class MessageDialog : Window
    {
        public MessageDialog(string title, string message)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
