/*
 * A modal prompt that shows the given text and lets the caller go on or stop: Continue closes with
 * DialogResult true, Cancel with false.
 */
using System.Windows;

namespace VacationPlannerWPF.Dialogs
{
    public partial class VacationInfoDialog : Window
    {
        public VacationInfoDialog(string text)
        {
            InitializeComponent();
            InfoText.Text = text;
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
