/*
 * Edits one employee's personnel number, name, department, position, shift, vacation day counts
 * and extra vacation entries, and keeps a list of extra-vacation templates stored through
 * DatabaseService. The window is its own DataContext and raises PropertyChanged for each bound
 * property and for the computed ones, such as CanSave, RemainingDays and TotalAdditionalDays.
 * Picking a department resets the position, and picking a position refills the shifts and vacation
 * days. While SetData fills the form, the _isInitializing flag suppresses these cascades.
 * GetEmployee then builds a fresh Employee from the current selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VacationPlannerWPF;
using VacationPlannerWPF.Models;
using VacationPlannerWPF.Services;

namespace VacationPlannerWPF.Dialogs
{
    public partial class EditEmployeeDialog : Window, INotifyPropertyChanged
    {
        private string _personnelNumber = string.Empty;
        public string PersonnelNumber
        {
            get => _personnelNumber;
            // Each change also raises CanSave, because saving needs a non-blank personnel number
            // and name.
            set { _personnelNumber = value; OnPropertyChanged(nameof(PersonnelNumber)); OnPropertyChanged(nameof(CanSave)); }
        }

        private string _employeeName = string.Empty;
        public string EmployeeName
        {
            get => _employeeName;
            set { _employeeName = value; OnPropertyChanged(nameof(EmployeeName)); OnPropertyChanged(nameof(CanSave)); }
        }

        private Department? _selectedDepartment;
        public Department? SelectedDepartment
        {
            get => _selectedDepartment;
            set 
            { 
                // Without the equality check, re-selecting the same department would wipe the
                // chosen position and shift list.
                if (_selectedDepartment != value)
                {
                    _selectedDepartment = value; 
                    OnPropertyChanged(nameof(SelectedDepartment));
                    // Positions is computed from the department, so bindings must be told it
                    // changed too.
                    OnPropertyChanged(nameof(Positions));

                    // When the user picks a department, the position is cleared and the shift list
                    // emptied. During SetData this is skipped, so the employee's stored position
                    // can be restored next. Clearing the department to null resets nothing.
                    if (!_isInitializing && value != null)
                    {
                        SelectedPosition = null;
                        AvailableShifts = new List<Shift>();

                        // Автоматический выбор единственной должности
                        if (Positions.Count == 1)
                        {
                            // A department with exactly one position gets it selected. Through the
                            // position setter, this also fills the shifts, picks the first shift
                            // and copies the position's vacation days.
                            SelectedPosition = Positions[0];
                        }
                    }

                    OnPropertyChanged(nameof(CanSave));
                }
            }
        }

        private Position? _selectedPosition;
        public Position? SelectedPosition
        {
            get => _selectedPosition;
            set
            {
                if (_selectedPosition != value)
                {
                    _selectedPosition = value;
                    OnPropertyChanged(nameof(SelectedPosition));

                    if (!_isInitializing && value != null)
                    {
                        // A position whose Shifts is null gives an empty list, so SelectedShift
                        // becomes null and CanSave turns false.
                        var shifts = value.Shifts?.ToList() ?? new List<Shift>();
                        AvailableShifts = shifts;

                        // Автоматический выбор первой смены
                        SelectedShift = shifts.FirstOrDefault();

                        // Автоматическая установка дней отпуска из должности
                        VacationDays = value.VacationDays;
                    }

                    // Raised even when the position is cleared to null, so the shift list binding
                    // refreshes in every case.
                    OnPropertyChanged(nameof(AvailableShifts));
                    OnPropertyChanged(nameof(CanSave));
                }
            }
        }

        private Shift? _selectedShift;
        public Shift? SelectedShift
        {
            get => _selectedShift;
            set
            {
                if (_selectedShift != value)
                {
                    _selectedShift = value;
                    OnPropertyChanged(nameof(SelectedShift));
                    OnPropertyChanged(nameof(CanSave));
                }
            }
        }

        private string _newAdditionalVacationName = string.Empty;
        public string NewAdditionalVacationName
        {
            get => _newAdditionalVacationName;
            // CanAddAdditionalVacation depends on both input fields, so each setter raises it.
            set { _newAdditionalVacationName = value; OnPropertyChanged(nameof(NewAdditionalVacationName)); OnPropertyChanged(nameof(CanAddAdditionalVacation)); }
        }

        private string _newAdditionalVacationDays = string.Empty;
        public string NewAdditionalVacationDays
        {
            get => _newAdditionalVacationDays;
            set { _newAdditionalVacationDays = value; OnPropertyChanged(nameof(NewAdditionalVacationDays)); OnPropertyChanged(nameof(CanAddAdditionalVacation)); }
        }

        private ObservableCollection<AdditionalVacation> _additionalVacations = new();
        public ObservableCollection<AdditionalVacation> AdditionalVacations
        {
            get => _additionalVacations;
            // The computed totals are raised only when the whole collection is replaced. Add,
            // Remove and Clear elsewhere raise them by hand.
            set { _additionalVacations = value; OnPropertyChanged(nameof(AdditionalVacations)); OnPropertyChanged(nameof(TotalAdditionalDays)); OnPropertyChanged(nameof(HasAdditionalVacations)); }
        }

        private ObservableCollection<AdditionalVacationTemplate> _templates = new();
        public ObservableCollection<AdditionalVacationTemplate> Templates
        {
            get => _templates;
            set
            {
                _templates = value;
                OnPropertyChanged(nameof(Templates));
            }
        }

        private bool _showTemplates;

        public bool ShowTemplates
        {
            get => _showTemplates;
            set
            {
                _showTemplates = value;
                OnPropertyChanged(nameof(ShowTemplates));
                // Visibility is set directly on the panel control, not through binding.
                UpdateTemplatesVisibility();
            }
        }

        /// <summary>
        /// Recomputed on each read: entries of 3 and 5 days give 8. An empty list gives 0.
        /// </summary>
        public int TotalAdditionalDays => AdditionalVacations.Sum(a => a.Days);
        public bool HasAdditionalVacations => AdditionalVacations.Any();
        /// <summary>
        /// The name must be non-blank and the days text must parse to a positive int. "7" enables
        /// the add command, while "0", "-2", "abc" or an empty string disable it.
        /// </summary>
        public bool CanAddAdditionalVacation => !string.IsNullOrWhiteSpace(NewAdditionalVacationName) &&
                                               int.TryParse(NewAdditionalVacationDays, out int days) && days > 0;

        private List<Shift> _availableShifts = new();

        public List<Shift> AvailableShifts
        {
            get => _availableShifts;
            // Only the position setter and SetData replace this list.
            private set
            {
                _availableShifts = value;
                OnPropertyChanged(nameof(AvailableShifts));
            }
        }

        private int _vacationDays;
        public int VacationDays
        {
            get => _vacationDays;
            set
            {
                _vacationDays = value;
                OnPropertyChanged(nameof(VacationDays));
                OnPropertyChanged(nameof(RemainingDays));
            }
        }

        private int _usedDays;
        public int UsedDays
        {
            get => _usedDays;
            set
            {
                _usedDays = value;
                OnPropertyChanged(nameof(UsedDays));
                OnPropertyChanged(nameof(RemainingDays));
            }
        }

        /// <summary>
        /// Can go negative when UsedDays exceeds VacationDays, e.g. 28 - 30 = -2.
        /// </summary>
        public int RemainingDays => VacationDays - UsedDays;

        // Команды
        public ICommand AddAdditionalVacationCommand { get; }
        public ICommand RemoveAdditionalVacationCommand { get; }
        public ICommand RemoveTemplateCommand { get; }

        private readonly DatabaseService _databaseService;
        private Employee? _originalEmployee;
        /// <summary>
        /// True only inside SetData's try block. The department and position setters check it to
        /// skip auto-selection.
        /// </summary>
        private bool _isInitializing = false;

        /// <summary>
        /// All five selections or texts must be present. Vacation day counts and extra vacations
        /// are not checked.
        /// </summary>
        public bool CanSave
        {
            get
            {
                bool hasPersonnelNumber = !string.IsNullOrWhiteSpace(PersonnelNumber);
                bool hasName = !string.IsNullOrWhiteSpace(EmployeeName);
                bool hasDepartment = SelectedDepartment != null;
                bool hasPosition = SelectedPosition != null;
                bool hasShift = SelectedShift != null;

                return hasPersonnelNumber && hasName && hasDepartment && hasPosition && hasShift;
            }
        }

        private List<Department> _departments = new();
        public List<Department> Departments
        {
            get => _departments;
            set
            {
                _departments = value;
                OnPropertyChanged(nameof(Departments));
            }
        }

        /// <summary>
        /// A new list is built on each read, so Count and indexes always reflect the current
        /// department. With no department, the list is empty.
        /// </summary>
        public List<Position> Positions => SelectedDepartment?.Positions?.ToList() ?? new List<Position>();

        public EditEmployeeDialog()
        {
            // Used to load, add and delete extra-vacation templates.
            _databaseService = new DatabaseService();
            
            InitializeComponent();
            DataContext = this;
            
            // Инициализация команд
            AddAdditionalVacationCommand = new RelayCommand(AddAdditionalVacation, () => CanAddAdditionalVacation);
            // No predicate is given, so both remove commands are always enabled. A null parameter
            // is handled by the target methods returning early.
            RemoveAdditionalVacationCommand = new RelayCommand<AdditionalVacation>(RemoveAdditionalVacation, null);
            RemoveTemplateCommand = new RelayCommand<AdditionalVacationTemplate>(RemoveTemplate, null);
            
            // Загружаем шаблоны
            LoadTemplates();

            // Настройка событий для TemplatesToggleButton
            TemplatesToggleButton.Checked += (s, e) => ShowTemplates = true;
            // The toggle button's state drives ShowTemplates, which expands or collapses the
            // templates panel.
            TemplatesToggleButton.Unchecked += (s, e) => ShowTemplates = false;

            // Устанавливаем фокус на первое поле ввода
            Loaded += (s, e) => PersonnelNumberTextBox?.Focus();
        }

        /// <summary>
        /// Clearing and re-adding keeps the same collection instance that bindings already hold.
        /// </summary>
        private void LoadTemplates()
        {
            Templates.Clear();
            foreach (var template in _databaseService.GetAdditionalVacationTemplates())
            {
                Templates.Add(template);
            }
        }

        private void UpdateTemplatesVisibility()
        {
            TemplatesPanel.Visibility = ShowTemplates
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Without a shift list, shifts come from the employee's position.
        /// </summary>
        public void SetData(Employee employee, List<Department> departments)
        {
            SetData(employee, departments, null);
        }

        public void SetData(Employee employee, List<Department> departments, List<Shift>? availableShifts)
        {
            // The flag is set before any property is assigned so the setters skip their resets.
            // The finally block clears it even if a lookup throws.
            _isInitializing = true;
            
            try
            {
                _originalEmployee = employee;
                Departments = departments;

                PersonnelNumber = employee.PersonnelNumber;
                EmployeeName = employee.Name;
                VacationDays = employee.VacationDays;
                UsedDays = employee.UsedDays;

                // Загрузка дополнительных отпусков
                AdditionalVacations.Clear();
                // Each entry is copied into a new AdditionalVacation, so adding or removing
                // entries here leaves the employee's collection untouched.
                if (employee.AdditionalVacations != null)
                {
                    foreach (var avac in employee.AdditionalVacations)
                    {
                        AdditionalVacations.Add(new AdditionalVacation
                        {
                            Id = avac.Id,
                            Name = avac.Name,
                            Days = avac.Days
                        });
                    }
                }

                // Add and Clear on the collection do not raise these computed properties, so they
                // are raised by hand.
                OnPropertyChanged(nameof(TotalAdditionalDays));
                OnPropertyChanged(nameof(HasAdditionalVacations));

                // Находим отдел сотрудника
                var employeeDepartment = departments.FirstOrDefault(d => d.Id == employee.DepartmentId);
                
                // If the employee's DepartmentId is not among the departments, the department,
                // position and shift stay unselected and CanSave stays false.
                if (employeeDepartment != null)
                {
                    // Устанавливаем отдел
                    SelectedDepartment = employeeDepartment;
                    
                    // Находим должность сотрудника
                    var employeePosition = employeeDepartment.Positions.FirstOrDefault(p => p.Id == employee.PositionId);
                    
                    // A PositionId not found in the department leaves the position and shift
                    // empty.
                    if (employeePosition != null)
                    {
                        // Устанавливаем должность
                        SelectedPosition = employeePosition;
                        
                        // Устанавливаем смены из параметра, если они доступны
                        if (availableShifts != null && availableShifts.Any())
                        {
                            AvailableShifts = availableShifts;
                        }
                        else
                        {
                            AvailableShifts = employeePosition.Shifts?.ToList() ?? new List<Shift>();
                        }

                        // Находим смену сотрудника
                        var employeeShift = AvailableShifts.FirstOrDefault(s => s.Id == employee.ShiftId);
                        
                        // If the stored shift is missing, the first available shift is picked.
                        // With no shifts at all, SelectedShift stays null.
                        if (employeeShift != null)
                        {
                            SelectedShift = employeeShift;
                        }
                        else if (AvailableShifts.Any())
                        {
                            // Если смена не найдена, выбираем первую
                            SelectedShift = AvailableShifts.First();
                        }
                    }
                }
            }
            finally
            {
                _isInitializing = false;
            }
        }

        private void AddAdditionalVacation()
        {
            // The same rule as the command's CanExecute is checked again, because the command may
            // run before WPF re-queries it.
            if (!CanAddAdditionalVacation)
                return;

            if (int.TryParse(NewAdditionalVacationDays, out int days) && days > 0)
            {
                var newVacation = new AdditionalVacation
                {
                    Name = NewAdditionalVacationName.Trim(),
                    Days = days
                };

                AdditionalVacations.Add(newVacation);

                // Автоматически добавляем шаблон
                SaveTemplateAutomatically(NewAdditionalVacationName.Trim(), days);

                // Clearing the inputs turns CanAddAdditionalVacation false until new text is
                // typed.
                NewAdditionalVacationName = string.Empty;
                NewAdditionalVacationDays = string.Empty;
                OnPropertyChanged(nameof(TotalAdditionalDays));
                OnPropertyChanged(nameof(HasAdditionalVacations));
                // Focus returns to the name box, ready for the next entry.
                AdditionalVacationNameTextBox.Focus();
            }
        }

        private void SaveTemplateAutomatically(string name, int days)
        {
            // Проверяем, существует ли шаблон с таким названием и количеством дней
            var exists = Templates.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && t.Days == days);
            
            if (!exists)
            {
                var template = new AdditionalVacationTemplate
                {
                    Name = name,
                    Days = days
                };

                // The template joins the local list only when the database call returns true. The
                // vacation entry itself was already added either way.
                if (_databaseService.AddAdditionalVacationTemplate(template))
                {
                    Templates.Add(template);
                }
            }
        }

        private void RemoveAdditionalVacation(AdditionalVacation vacation)
        {
            if (vacation == null)
                return;

            // Removal matches the exact object passed as the command parameter.
            AdditionalVacations.Remove(vacation);

            OnPropertyChanged(nameof(TotalAdditionalDays));
            OnPropertyChanged(nameof(HasAdditionalVacations));
        }

        /// <summary>
        /// Only prefills the input fields. The user still has to run the add command.
        /// </summary>
        private void ApplyTemplate(AdditionalVacationTemplate template)
        {
            if (template == null)
                return;

            NewAdditionalVacationName = template.Name;
            NewAdditionalVacationDays = template.Days.ToString();
            ShowTemplates = false;
            // Unchecking the button also fires its Unchecked handler, which sets ShowTemplates to
            // false again with no further effect.
            TemplatesToggleButton.IsChecked = false;
            AdditionalVacationNameTextBox.Focus();
            // Selecting all the text lets the prefilled name be overwritten by typing.
            AdditionalVacationNameTextBox.SelectAll();
        }

        private void TemplateItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The template is read from the clicked Grid's Tag. Any other sender or Tag is
            // ignored.
            if (sender is Grid grid && grid.Tag is AdditionalVacationTemplate template)
            {
                ApplyTemplate(template);
            }
        }

        private void RemoveTemplate(AdditionalVacationTemplate template)
        {
            if (template == null)
                return;

            var result = MessageBox.Show($"Удалить шаблон '{template.Name}'?",
                "Подтверждение удаления",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The template is removed from the list only if the user answers Yes and the database
            // delete returns true.
            if (result == MessageBoxResult.Yes)
            {
                if (_databaseService.DeleteAdditionalVacationTemplate(template.Id))
                {
                    Templates.Remove(template);
                }
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here because the Save button is not bound to CanSave in this code.
            if (!CanSave)
            {
                MessageBox.Show("Заполните все поля", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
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

        /// <summary>
        /// Returns a new Employee with trimmed texts. A missing selection gives Id 0 and an empty
        /// name, and the Id is 0 when SetData was never given an employee.
        /// </summary>
        public Employee GetEmployee()
        {
            var employee = new Employee
            {
                Id = _originalEmployee?.Id ?? 0,
                PersonnelNumber = PersonnelNumber.Trim(),
                Name = EmployeeName.Trim(),
                DepartmentId = SelectedDepartment?.Id ?? 0,
                PositionId = SelectedPosition?.Id ?? 0,
                ShiftId = SelectedShift?.Id ?? 0,
                Department = SelectedDepartment?.Name ?? string.Empty,
                Position = SelectedPosition?.Name ?? string.Empty,
                Shift = SelectedShift?.Name ?? string.Empty,
                VacationDays = this.VacationDays,
                UsedDays = this.UsedDays,
                AdditionalVacations = new ObservableCollection<AdditionalVacation>()
            };

            // Явная копия выбранных дополнительных отпусков
            foreach (var vac in AdditionalVacations)
            {
                // Copying the entries keeps the returned employee from sharing objects with the
                // dialog's collection.
                employee.AdditionalVacations.Add(new AdditionalVacation
                {
                    Id = vac.Id,
                    Name = vac.Name,
                    Days = vac.Days
                });
            }

            return employee;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Простая реализация ICommand
        private class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool>? _canExecute;

            /// <summary>
            /// A null execute action throws at once, so Execute never has to check for it.
            /// </summary>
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
                // WPF re-evaluates CanExecute on CommandManager's own requery events, not when a
                // property changes.
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }

        private class RelayCommand<T> : ICommand where T : class
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool>? _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            {
                _execute = execute ?? throw new ArgumentNullException(nameof(execute));
                _canExecute = canExecute;
            }

            /// <summary>
            /// A parameter that is not a T arrives as null, which the target methods return early
            /// on.
            /// </summary>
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
