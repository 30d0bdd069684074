/*
 * A modal window for choosing a holiday date and an optional comment. It opens on January 1 of the
 * next year, allows closing with success only when a date is selected, and returns the choice
 * through GetHoliday as a HolidayResult.
 */
using System.Windows;
using System.ComponentModel;

namespace VacationPlannerWPF.Dialogs
{
    public partial class AddHolidayDialog : Window, INotifyPropertyChanged
    {
        private DateTime? _selectedDate;
        private string _comment = string.Empty;
        /// <summary>
        /// The month the calendar shows, separate from the selected date.
        /// </summary>
        private DateTime _displayDate;

        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set { _selectedDate = value; OnPropertyChanged(nameof(SelectedDate)); }
        }

        public string Comment
        {
            get => _comment;
            set { _comment = value; OnPropertyChanged(nameof(Comment)); }
        }

        public DateTime DisplayDate
        {
            get => _displayDate;
            set { _displayDate = value; OnPropertyChanged(nameof(DisplayDate)); }
        }

        public AddHolidayDialog()
        {
            InitializeComponent();
            DataContext = this;
            
            // Устанавливаем дату на 1 января следующего года при открытии диалога
            var nextYear = DateTime.Today.Year + 1;
            DisplayDate = new DateTime(nextYear, 1, 1);
            SelectedDate = new DateTime(nextYear, 1, 1);
            
            // Фокус на поле ввода комментария при открытии
            Loaded += (s, e) => 
            {
                CommentTextBox?.Focus();
                // The same date is set again directly on the picker once the window has loaded, in
                // addition to the bound properties.
                HolidayDatePicker.DisplayDate = new DateTime(nextYear, 1, 1);
                HolidayDatePicker.SelectedDate = new DateTime(nextYear, 1, 1);
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The comment may be left empty; only the date is required.
            if (SelectedDate.HasValue)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Пожалуйста, выберите дату", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public HolidayResult GetHoliday()
        {
            // Falls back to today's date if no date is selected.
            return new HolidayResult
            {
                Date = SelectedDate ?? DateTime.Today,
                Comment = Comment
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Carries the dialog's date and comment back to the caller.
    /// </summary>
    public class HolidayResult
    {
        public DateTime Date { get; set; }
        public string Comment { get; set; } = string.Empty;
    }
}
