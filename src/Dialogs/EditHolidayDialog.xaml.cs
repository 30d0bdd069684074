/*
 * Edits the date and comment of one Holiday passed to the constructor, exposing both as bindable
 * properties with this window as DataContext. Save closes with a true DialogResult only when a
 * date is chosen. GetHoliday then writes the values back into that same Holiday instance and
 * returns it.
 */
using System;
using System.Windows;
using System.ComponentModel;
using VacationPlannerWPF.Models;

namespace VacationPlannerWPF.Dialogs
{
    public partial class EditHolidayDialog : Window, INotifyPropertyChanged
    {
        private string _comment = string.Empty;
        public string Comment
        {
            get => _comment;
            set { _comment = value; OnPropertyChanged(nameof(Comment)); }
        }

        private DateTime? _selectedDate;
        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set { _selectedDate = value; OnPropertyChanged(nameof(SelectedDate)); }
        }
        
        private DateTime _displayDate;
        public DateTime DisplayDate
        {
            get => _displayDate;
            set { _displayDate = value; OnPropertyChanged(nameof(DisplayDate)); }
        }

        private readonly Holiday _holiday;

        public EditHolidayDialog(Holiday holiday)
        {
            InitializeComponent();
            DataContext = this;

            // A null holiday throws before anything is read. A null comment becomes an empty
            // string.
            _holiday = holiday ?? throw new ArgumentNullException(nameof(holiday));
            SelectedDate = holiday.Date;
            Comment = holiday.Comment ?? string.Empty;

            // DisplayDate starts on the holiday's own date.
            DisplayDate = holiday.Date;
            
            // Устанавливаем фокус на поле комментария
            Loaded += (s, e) => CommentTextBox?.Focus();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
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
        
        public Holiday GetHoliday()
        {
            // The DateTime.Today fallback applies only when no date is selected. Saving already
            // requires a date, and calling this changes the passed Holiday object.
            _holiday.Date = SelectedDate ?? DateTime.Today;
            _holiday.Comment = Comment;
            return _holiday;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
