/*
 * Modal yes/no window. The caller reads the bool DialogResult, which the confirm or cancel handler
 * sets before closing the window.
 */
using System.Windows;

namespace VacationPlannerWPF.Dialogs
{
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
            // Устанавливаем начальные размеры, но позволяем диалогу растягиваться
            Height = double.NaN; // Автоматическая высота
            // Height follows the content but stays between 150 and 600, so a long message grows
            // the window up to that cap.
            SizeToContent = SizeToContent.Height; // Автоматическое определение высоты
            MinHeight = 150;
            MaxHeight = 600;
            Width = 450;
        }

        public ConfirmDialog(string title, string message) : this()
        {
            Title = title;
            MessageText.Text = message;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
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
