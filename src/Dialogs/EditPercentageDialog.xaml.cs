/*
 * A modal editor for one month's percentage value. The constructor stores the month, binds the
 * window to itself and seeds Percentage, so the XAML reads both through DataContext. Save accepts
 * only 0 to 100 and closes with DialogResult true, while Cancel closes with false. Callers read
 * the value through Percentage or GetPercentage after ShowDialog returns.
 */
using System.ComponentModel;
using System.Windows;

namespace VacationPlannerWPF.Dialogs
{
    public partial class EditPercentageDialog : Window, INotifyPropertyChanged
    {
        public string Month { get; }

        private int _percentage;
        public int Percentage
        {
            get => _percentage;
            set { _percentage = value; OnPropertyChanged(nameof(Percentage)); }
        }

        public EditPercentageDialog(string month, int percentage)
        {
            // Month raises no change notification, so it is assigned before the bindings are set
            // up.
            Month = month;

            InitializeComponent();
            DataContext = this;

            // Assigned after DataContext, so the change notification pushes the starting value to
            // the bound controls.
            Percentage = percentage;

            // Selecting all the text once the window is shown lets typing replace the old value.
            Loaded += (s, e) =>
            {
                PercentageTextBox.Focus();
                PercentageTextBox.SelectAll();
            };
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The bounds are inclusive. A value of 120 shows the warning and leaves the dialog
            // open with DialogResult unset.
            if (Percentage < 0 || Percentage > 100)
            {
                MessageBox.Show("Процент должен быть от 0 до 100", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public int GetPercentage()
        {
            return Percentage;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
