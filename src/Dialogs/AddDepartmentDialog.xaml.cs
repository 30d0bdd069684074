/*
 * Shows a window that collects a department name, either for a new department or for renaming an
 * existing one. The window binds to itself, so its properties drive the title, the button text and
 * the valid state. Callers get it from CreateAddDialog or CreateEditDialog, show it, check
 * DialogResult, and then read the name through GetDepartmentName. Each setter raises
 * PropertyChanged so that bindings refresh.
 */
using System.ComponentModel;
using System.Windows;

namespace VacationPlannerWPF.Dialogs
{
    public partial class AddDepartmentDialog : Window, INotifyPropertyChanged
    {
        private string _departmentName = string.Empty;

        public string DepartmentName
        {
            get => _departmentName;
            set
            {
                _departmentName = value;
                OnPropertyChanged(nameof(DepartmentName));
                // CanAdd has no setter of its own, so this notification is what makes bindings
                // re-evaluate it whenever the name changes.
                OnPropertyChanged(nameof(CanAdd));
            }
        }

        private string _dialogTitle = "Добавить новый отдел";
        public string DialogTitle
        {
            get => _dialogTitle;
            set
            {
                _dialogTitle = value;
                OnPropertyChanged(nameof(DialogTitle));
            }
        }

        private string _actionButtonText = "Добавить";
        public string ActionButtonText
        {
            get => _actionButtonText;
            set
            {
                _actionButtonText = value;
                OnPropertyChanged(nameof(ActionButtonText));
            }
        }

        private bool _isEditMode = false;
        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                _isEditMode = value;
                OnPropertyChanged(nameof(IsEditMode));
            }
        }

        /// <summary>
        /// True for any name containing a non-whitespace character, so "   " or an empty string
        /// gives false.
        /// </summary>
        public bool CanAdd => !string.IsNullOrWhiteSpace(DepartmentName);

        public AddDepartmentDialog()
        {
            InitializeComponent();
            // The window serves as its own binding source, so the bound properties below live on
            // the dialog itself.
            DataContext = this;
            // Focus is set on Loaded, once the visual tree exists, and the null-conditional skips
            // it when the text box is absent.
            Loaded += (s, e) => DepartmentNameTextBox?.Focus();
        }

        // Фабричный метод для создания диалога добавления
        public static AddDepartmentDialog CreateAddDialog()
        {
            return new AddDepartmentDialog();
        }

        public static AddDepartmentDialog CreateEditDialog(string currentName)
        {
            var dialog = new AddDepartmentDialog();
            dialog.SetEditMode(currentName);
            return dialog;
        }

        /// <summary>
        /// Sets both the bound DialogTitle and the window's own Title, so the caption bar and the
        /// in-window heading both switch to edit wording.
        /// </summary>
        private void SetEditMode(string name)
        {
            IsEditMode = true;
            DepartmentName = name;
            DialogTitle = "Редактировать отдел";
            ActionButtonText = "Сохранить";
            Title = "Редактировать отдел";
        }

        // Метод для установки имени для редактирования
        public void SetDepartmentName(string name)
        {
            // Passing a name here also switches the dialog into edit mode, not just its text.
            SetEditMode(name);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is checked again at click time, and on a blank name the dialog stays open
            // with focus returned to the input.
            if (!CanAdd)
            {
                MessageBox.Show("Введите название отдела", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                DepartmentNameTextBox?.Focus();
                return;
            }

            // A true DialogResult tells the caller that DepartmentName holds a non-blank value
            // ready to read.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // Метод для получения названия отдела
        public string GetDepartmentName()
        {
            return DepartmentName;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
