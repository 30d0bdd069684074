/*
 * A modal window for entering or editing a position's name, vacation days (default "28") and shift
 * count (1 to 10). SetPositionData prefills the fields and switches the labels to edit mode.
 * GetPosition returns a PositionResult after the dialog closes with success.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace VacationPlannerWPF.Dialogs
{
    public partial class AddPositionDialog : Window, INotifyPropertyChanged
    {
        private string _positionName = string.Empty;
        /// <summary>
        /// Kept as text for binding; the setter lets through only integers or empty text.
        /// </summary>
        private string _vacationDays = "28";
        private int _selectedShiftCount = 1;

        public string PositionName
        {
            get => _positionName;
            set { _positionName = value; OnPropertyChanged(nameof(PositionName)); OnPropertyChanged(nameof(CanAdd)); }
        }

        public string VacationDays
        {
            get => _vacationDays;
            set 
            { 
                // Rejected text leaves the old value: "35" or "" is accepted, while "3a" is
                // ignored. "0" and "-5" pass here, but CanAdd rejects them.
                if (string.IsNullOrEmpty(value) || int.TryParse(value, out _))
                {
                    _vacationDays = value; 
                    OnPropertyChanged(nameof(VacationDays)); 
                    OnPropertyChanged(nameof(CanAdd)); 
                }
            }
        }

        public int SelectedShiftCount
        {
            get => _selectedShiftCount;
            set 
            { 
                _selectedShiftCount = value; 
                OnPropertyChanged(nameof(SelectedShiftCount)); 
                OnPropertyChanged(nameof(CanAdd)); 
            }
        }

        /// <summary>
        /// A new list of 1 to 10 is built on each read.
        /// </summary>
        public List<int> AvailableShiftCounts => new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        /// <summary>
        /// The shift count is not part of this check.
        /// </summary>
        public bool CanAdd => 
            !string.IsNullOrWhiteSpace(PositionName) && 
            int.TryParse(VacationDays, out int days) && 
            days > 0;

        public AddPositionDialog()
        {
            InitializeComponent();
            DataContext = this;
            
            // Фокус на поле названия при открытии
            Loaded += (s, e) => PositionNameTextBox?.Focus();
        }

        /// <summary>
        /// Call after construction and before showing the dialog. Missing named controls are
        /// skipped because FindName returns null and the type pattern fails.
        /// </summary>
        public void SetPositionData(string name, int vacationDays, int shiftCount)
        {
            PositionName = name;
            VacationDays = vacationDays.ToString();
            SelectedShiftCount = shiftCount;
            
            // Меняем заголовок для редактирования
            Title = "Редактировать должность";
            if (FindName("HeaderTextBlock") is System.Windows.Controls.TextBlock headerText)
            {
                headerText.Text = "Редактировать должность";
            }
            if (FindName("ActionButton") is System.Windows.Controls.Button actionButton)
            {
                actionButton.Content = "Сохранить";
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (CanAdd)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // Lists each failing condition, so a blank name and "0" days yield two lines.
                string errorMessage = "";
                if (string.IsNullOrWhiteSpace(PositionName))
                    errorMessage += "• Введите название должности\n";
                if (!int.TryParse(VacationDays, out int days) || days <= 0)
                    errorMessage += "• Введите корректное количество дней отпуска (положительное число)";
                
                MessageBox.Show($"Заполните все поля корректно:\n\n{errorMessage}", 
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public PositionResult GetPosition()
        {
            return new PositionResult
            {
                Name = PositionName.Trim(),
                VacationDays = int.TryParse(VacationDays, out int days) ? days : 28,
                ShiftCount = SelectedShiftCount
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Default values match the dialog's initial 28 days and 1 shift.
    /// </summary>
    public class PositionResult
    {
        public string Name { get; set; } = string.Empty;
        public int VacationDays { get; set; } = 28;
        public int ShiftCount { get; set; } = 1;
    }
}
