/*
 * A modal window that collects a new employee's personnel number, name, department, position and
 * shift, plus a list of named additional vacation entries; once it closes with DialogResult true,
 * the caller reads the result through GetEmployee. The pickers cascade: changing the department
 * clears the position and shift, and choosing a position selects its first shift. Adding a
 * vacation entry also stores it as a template through DatabaseService, unless a template with the
 * same name (ignoring case) and day count is already listed. A toggled panel lists the templates:
 * clicking one prefills the input fields, and one can be deleted after confirmation. The window is
 * its own DataContext, so derived properties such as CanAdd are announced by hand from each setter
 * they depend on.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using VacationPlannerWPF.Models;
using VacationPlannerWPF.Services;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace VacationPlannerWPF.Dialogs
{
    public partial class AddEmployeeDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raw personnel number text; CanAdd does not check it, so it can still be empty when the
        /// dialog closes successfully.
        /// </summary>
        private string _personnelNumber = string.Empty;
        private string _employeeName = string.Empty;
        private Department? _selectedDepartment;
        private Position? _selectedPosition;
        private Shift? _selectedShift;
        /// <summary>
        /// Input for the next additional vacation entry; the day count is kept as text so that
        /// CanAddAdditionalVacation can validate it with TryParse.
        /// </summary>
        private string _newAdditionalVacationName = string.Empty;
        private string _newAdditionalVacationDays = string.Empty;
        /// <summary>
        /// Entries added in this dialog; GetEmployee copies them into the new Employee.
        /// </summary>
        private ObservableCollection<AdditionalVacation> _additionalVacations = new ObservableCollection<AdditionalVacation>();
        
        /// <summary>
        /// Filled from the database in the constructor, then kept in step locally after each
        /// successful template add or delete.
        /// </summary>
        private ObservableCollection<AdditionalVacationTemplate> _templates = 
            new ObservableCollection<AdditionalVacationTemplate>();
        
        private bool _showTemplates;
        /// <summary>
        /// Created in the constructor; used only to load, add and delete templates.
        /// </summary>
        private readonly DatabaseService _databaseService;

        public string PersonnelNumber
        {
            get => _personnelNumber;
            // CanAdd is computed and has no notification of its own, so each input it reads
            // announces it from its setter.
            set { _personnelNumber = value; OnPropertyChanged(nameof(PersonnelNumber)); OnPropertyChanged(nameof(CanAdd)); }
        }

        public string EmployeeName
        {
            get => _employeeName;
            set { _employeeName = value; OnPropertyChanged(nameof(EmployeeName)); OnPropertyChanged(nameof(CanAdd)); }
        }

        public Department? SelectedDepartment
        {
            get => _selectedDepartment;
            // Positions is announced so the position list rebinds. Clearing SelectedPosition
            // already clears the shift through its else branch, and the next line sets it to null
            // again.
            set
            {
                _selectedDepartment = value;
                OnPropertyChanged(nameof(SelectedDepartment));
                OnPropertyChanged(nameof(Positions));
                OnPropertyChanged(nameof(CanAdd));
                SelectedPosition = null; // Сбрасываем позицию при смене отдела
                SelectedShift = null;    // Сбрасываем смену
            }
        }

        public Position? SelectedPosition
        {
            get => _selectedPosition;
            // Picking a position picks its first shift: a position with shifts A and B selects A,
            // and a position with no shifts, or null Shifts, leaves SelectedShift null. Each read
            // of AvailableShifts builds a fresh list, so the count check and the index read work
            // on separate copies.
            set
            {
                _selectedPosition = value;
                OnPropertyChanged(nameof(SelectedPosition));
                OnPropertyChanged(nameof(AvailableShifts));
                OnPropertyChanged(nameof(CanAdd));
                
                // Автоматически выбираем первую доступную смену
                if (_selectedPosition != null && AvailableShifts.Count > 0)
                {
                    SelectedShift = AvailableShifts[0];
                }
                else
                {
                    SelectedShift = null;
                }
            }
        }

        public Shift? SelectedShift
        {
            get => _selectedShift;
            set
            {
                _selectedShift = value;
                OnPropertyChanged(nameof(SelectedShift));
                OnPropertyChanged(nameof(CanAdd));
            }
        }

        public string NewAdditionalVacationName
        {
            get => _newAdditionalVacationName;
            set { _newAdditionalVacationName = value; OnPropertyChanged(nameof(NewAdditionalVacationName)); OnPropertyChanged(nameof(CanAddAdditionalVacation)); }
        }

        public string NewAdditionalVacationDays
        {
            get => _newAdditionalVacationDays;
            set { _newAdditionalVacationDays = value; OnPropertyChanged(nameof(NewAdditionalVacationDays)); OnPropertyChanged(nameof(CanAddAdditionalVacation)); }
        }

        public ObservableCollection<AdditionalVacation> AdditionalVacations
        {
            get => _additionalVacations;
            // Only replacing the whole collection announces the totals here; in-place adds and
            // removes raise them in AddAdditionalVacation and RemoveAdditionalVacation.
            set { _additionalVacations = value; OnPropertyChanged(nameof(AdditionalVacations)); OnPropertyChanged(nameof(TotalAdditionalDays)); OnPropertyChanged(nameof(HasAdditionalVacations)); }
        }

        public ObservableCollection<AdditionalVacationTemplate> Templates
        {
            get => _templates;
            set { _templates = value; OnPropertyChanged(nameof(Templates)); }
        }

        /// <summary>
        /// Besides notifying, the setter shows or hides TemplatesPanel directly in code.
        /// </summary>
        public bool ShowTemplates
        {
            get => _showTemplates;
            set 
            { 
                _showTemplates = value; 
                OnPropertyChanged(nameof(ShowTemplates));
                UpdateTemplatesVisibility();
            }
        }

        /// <summary>
        /// Recomputed on each read, e.g. entries of 3 and 5 days give 8.
        /// </summary>
        public int TotalAdditionalDays => AdditionalVacations.Sum(a => a.Days);

        public bool HasAdditionalVacations => AdditionalVacations.Any();

        /// <summary>
        /// True only for non-blank name text and a day count that parses to a positive int; "0",
        /// "-2", "abc" and "" all fail.
        /// </summary>
        public bool CanAddAdditionalVacation => 
            !string.IsNullOrWhiteSpace(NewAdditionalVacationName) && 
            int.TryParse(NewAdditionalVacationDays, out int days) && 
            days > 0;

        /// <summary>
        /// Returns a new copy of the selected position's shifts, or an empty list when there is no
        /// position or its Shifts is null.
        /// </summary>
        public List<Shift> AvailableShifts
        {
            get
            {
                if (SelectedPosition?.Shifts == null)
                    return new List<Shift>();
                
                return SelectedPosition.Shifts.ToList();
            }
        }

        /// <summary>
        /// Checked by AddButton_Click before the dialog closes with success.
        /// </summary>
        public bool CanAdd => 
            !string.IsNullOrWhiteSpace(EmployeeName) && 
            SelectedDepartment != null && 
            SelectedPosition != null &&
            SelectedShift != null;

        /// <summary>
        /// Supplied by the caller; null becomes an empty list.
        /// </summary>
        public List<Department> Departments { get; }
        /// <summary>
        /// Rebuilt from the selected department on each read; empty when no department is selected.
        /// </summary>
        public List<Position> Positions => SelectedDepartment?.Positions?.ToList() ?? new List<Position>();

        public ICommand AddAdditionalVacationCommand { get; }
        public ICommand RemoveAdditionalVacationCommand { get; }
        public ICommand RemoveTemplateCommand { get; }

        /// <summary>
        /// Named controls such as TemplatesToggleButton exist only after InitializeComponent, so
        /// the event hookups below must come after it.
        /// </summary>
        public AddEmployeeDialog(List<Department> departments)
        {
            _databaseService = new DatabaseService();
            Departments = departments ?? new List<Department>();
            InitializeComponent();
            
            DataContext = this;
            
            // Команды
            AddAdditionalVacationCommand = new RelayCommand(() => AddAdditionalVacation(), () => CanAddAdditionalVacation);
            // Both remove commands receive the item as the command parameter; a parameter of
            // another type arrives as null and the handlers ignore it.
            RemoveAdditionalVacationCommand = new RelayCommand<AdditionalVacation>(RemoveAdditionalVacation);
            RemoveTemplateCommand = new RelayCommand<AdditionalVacationTemplate>(RemoveTemplate);
            
            // Загружаем шаблоны
            LoadTemplates();
            
            // Подписываемся на события кнопки шаблонов
            TemplatesToggleButton.Checked += (s, e) => ShowTemplates = true;
            // The toggle button drives ShowTemplates, which in turn collapses or shows the panel.
            TemplatesToggleButton.Unchecked += (s, e) => ShowTemplates = false;
            
            // Фокус на первое поле при открытии
            Loaded += (s, e) => 
            {
                // Focus is deferred to Loaded, when the window is shown.
                PersonnelNumberTextBox?.Focus();
            };
        }

        /// <summary>
        /// Clears, then refills from the database; called once, from the constructor.
        /// </summary>
        private void LoadTemplates()
        {
            Templates.Clear();
            var templates = _databaseService.GetAdditionalVacationTemplates();
            foreach (var template in templates)
            {
                Templates.Add(template);
            }
        }

        private void UpdateTemplatesVisibility()
        {
            TemplatesPanel.Visibility = ShowTemplates ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddAdditionalVacation()
        {
            // Guards direct calls; the command's CanExecute already uses the same rule.
            if (!CanAddAdditionalVacation) return;

            // Parses again to get the day value, since CanAddAdditionalVacation does not expose
            // it.
            if (int.TryParse(NewAdditionalVacationDays, out int days) && days > 0)
            {
                var newVacation = new AdditionalVacation
                {
                    Name = NewAdditionalVacationName.Trim(),
                    Days = days
                };
                
                AdditionalVacations.Add(newVacation);
                
                // Сохраняем как шаблон
                SaveTemplateAutomatically(NewAdditionalVacationName.Trim(), days);
                
                // Очищаем поля
                NewAdditionalVacationName = string.Empty;
                // Clearing the inputs makes CanAddAdditionalVacation false, so the add command
                // disables until new text is typed.
                NewAdditionalVacationDays = string.Empty;
                
                // Adding to the collection does not raise PropertyChanged for these derived
                // properties, so they are raised here.
                OnPropertyChanged(nameof(TotalAdditionalDays));
                OnPropertyChanged(nameof(HasAdditionalVacations));
                
                // Фокус обратно на поле ввода названия
                AdditionalVacationNameTextBox.Focus();
            }
        }

        /// <summary>
        /// Skips duplicates. With "Study"/5 already listed, "study"/5 is skipped but "Study"/7 is
        /// saved. The template joins the local list only if the database call returns true.
        /// </summary>
        private void SaveTemplateAutomatically(string name, int days)
        {
            // Проверяем, не существует ли уже такой шаблон
            var existingTemplate = Templates.FirstOrDefault(t => 
                string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && t.Days == days);
            
            if (existingTemplate == null)
            {
                var template = new AdditionalVacationTemplate
                {
                    Name = name,
                    Days = days
                };
                
                if (_databaseService.AddAdditionalVacationTemplate(template))
                {
                    Templates.Add(template);
                }
            }
        }

        /// <summary>
        /// Null arrives when the command parameter is missing or of the wrong type.
        /// </summary>
        private void RemoveAdditionalVacation(AdditionalVacation? vacation)
        {
            if (vacation == null) return;
            
            AdditionalVacations.Remove(vacation);
            OnPropertyChanged(nameof(TotalAdditionalDays));
            OnPropertyChanged(nameof(HasAdditionalVacations));
        }

        /// <summary>
        /// Only prefills the input fields; the user still has to add the entry, and then
        /// SaveTemplateAutomatically finds the template already listed and skips it.
        /// </summary>
        private void ApplyTemplate(AdditionalVacationTemplate? template)
        {
            if (template == null) return;
            
            NewAdditionalVacationName = template.Name;
            NewAdditionalVacationDays = template.Days.ToString();
            ShowTemplates = false;
            // Unchecking the toggle keeps the button in step with the collapsed panel; its
            // Unchecked handler sets ShowTemplates to false again.
            TemplatesToggleButton.IsChecked = false;
            
            // Фокус на поле названия
            AdditionalVacationNameTextBox.Focus();
            // Selecting the prefilled name lets typing replace it at once.
            AdditionalVacationNameTextBox.SelectAll();
        }
        
        // Обработчик клика по шаблону
        private void TemplateItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The template comes from the clicked Grid's Tag; clicks from any other sender are
            // ignored.
            if (sender is Grid grid && grid.Tag is AdditionalVacationTemplate template)
            {
                ApplyTemplate(template);
            }
        }

        /// <summary>
        /// Needs a Yes answer, and the local list changes only if the database delete reports
        /// success.
        /// </summary>
        private void RemoveTemplate(AdditionalVacationTemplate? template)
        {
            if (template == null) return;
            
            var result = MessageBox.Show(
                $"Удалить шаблон '{template.Name}'?",
                "Подтверждение удаления",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                if (_databaseService.DeleteAdditionalVacationTemplate(template.Id))
                {
                    Templates.Remove(template);
                }
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (CanAdd)
            {
                // Setting DialogResult ends the modal ShowDialog; the caller then calls
                // GetEmployee.
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Заполните все обязательные поля", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Trims the text fields, maps a missing selection to id 0 and an empty name, and falls
        /// back to 28 vacation days when no position is selected. UsedDays starts at 0.
        /// </summary>
        public Employee GetEmployee()
        {
            var employee = new Employee
            {
                PersonnelNumber = PersonnelNumber.Trim(),
                Name = EmployeeName.Trim(),
                DepartmentId = SelectedDepartment?.Id ?? 0,
                PositionId = SelectedPosition?.Id ?? 0,
                ShiftId = SelectedShift?.Id ?? 0,
                Department = SelectedDepartment?.Name ?? string.Empty,
                Position = SelectedPosition?.Name ?? string.Empty,
                Shift = SelectedShift?.Name ?? string.Empty,
                VacationDays = SelectedPosition?.VacationDays ?? 28,
                UsedDays = 0,
                AdditionalVacations = new ObservableCollection<AdditionalVacation>()
            };

            // New AdditionalVacation objects are created, so the Employee holds its own entry
            // instances, separate from this dialog's list.
            foreach (var vacation in AdditionalVacations)
            {
                employee.AdditionalVacations.Add(new AdditionalVacation
                {
                    Name = vacation.Name,
                    Days = vacation.Days
                });
            }

            return employee;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Parameterless command. CanExecuteChanged is forwarded to
        /// CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own triggers; the
        /// command never raises the event itself.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool>? _canExecute;

            public RelayCommand(Action execute, Func<bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            /// <summary>
            /// With no predicate, the command is always executable.
            /// </summary>
            public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
            public void Execute(object? parameter) => _execute();
            
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Generic variant: the parameter is cast with "as", so a value of the wrong type reaches
        /// the delegates as null.
        /// </summary>
        private class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T?> _execute;
            private readonly Func<T?, bool>? _canExecute;

            public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter as T) ?? true;
            public void Execute(object? parameter) => _execute(parameter as T);
            
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
