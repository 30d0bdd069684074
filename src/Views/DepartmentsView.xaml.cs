/*
 * Code-behind for a departments screen that drives a MainViewModel held in DataContext. Three
 * navigation buttons switch its IsCompanyView, IsStaffView and IsEmployeesView flags and mirror
 * them with the NavButton and NavButtonActive styles. A per-row button toggles a department's
 * IsExpanded, and clickable column headers re-sort the Employees collection in place. Sort state
 * lives in two fields shared by ToggleSort, ApplySort and UpdateSortIndicators, which each header
 * handler calls in that order so the headers show the column and direction just applied. On load,
 * Console lines report the data context type and the department count.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VacationPlannerWPF.ViewModels;

namespace VacationPlannerWPF.Views
{
    public partial class DepartmentsView : UserControl
    {
        /// <summary>
        /// Cached references to the named XAML buttons, filled on Loaded; UpdateActiveButtons skips
        /// any that are still null.
        /// </summary>
        private Button _companyButton;
        private Button _staffButton;
        private Button _employeesButton;
        /// <summary>
        /// Column key of the last sort, matched against the case labels in ApplySort and
        /// UpdateSortIndicators; empty means no sort yet, so no header gets an arrow.
        /// </summary>
        private string _currentSortColumn = "";
        /// <summary>
        /// Direction for _currentSortColumn; ToggleSort flips it on a repeated click and resets it
        /// to true on a new column.
        /// </summary>
        private bool _isAscending = true;
        /// <summary>
        /// Keeps repeated Loaded events from attaching the PropertyChanged handler again; it is set
        /// only once a MainViewModel was found, so a later Loaded retries if the DataContext was
        /// not ready.
        /// </summary>
        private bool _isSubscribed;

        public DepartmentsView()
        {
            // Button lookup and styling are deferred to Loaded, which fires after the control
            // joins the element tree.
            InitializeComponent();
            
            // Находим кнопки после инициализации
            this.Loaded += DepartmentsView_Loaded;
        }

        private void DepartmentsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Buttons must be cached before UpdateActiveButtons runs, otherwise it finds them null
            // and styles nothing.
            FindButtonsAndSubscribe();
            UpdateActiveButtons();
            
            Console.WriteLine("=== DEPARTMENTS VIEW ===");
            Console.WriteLine($"DataContext: {DataContext?.GetType()}");
            
            if (DataContext is MainViewModel viewModel)
            {
                Console.WriteLine($"Departments count: {viewModel.Departments.Count}");
            }
        }

        private void FindButtonsAndSubscribe()
        {
            _companyButton = this.CompanyButton;
            _staffButton = this.StaffButton;
            _employeesButton = this.EmployeesButton;

            // Подписываемся на изменения ViewModel один раз (Loaded приходит при каждом возврате на вкладку)
            if (DataContext is MainViewModel viewModel && !_isSubscribed)
            {
                _isSubscribed = true;
                // Only the three view flags restyle the buttons; other property changes on the
                // view model are ignored.
                viewModel.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(MainViewModel.IsCompanyView) ||
                        args.PropertyName == nameof(MainViewModel.IsStaffView) ||
                        args.PropertyName == nameof(MainViewModel.IsEmployeesView))
                    {
                        UpdateActiveButtons();
                    }
                };
            }
        }

        /// <summary>
        /// Resets all three buttons to NavButton, then gives NavButtonActive to the first set flag
        /// in the order company, staff, employees, so at most one button looks active and with no
        /// flag set none does. FindResource throws if a style key cannot be resolved.
        /// </summary>
        private void UpdateActiveButtons()
        {
            if (!(DataContext is MainViewModel viewModel)) return;

            // Сбрасываем все кнопки на обычный стиль
            if (_companyButton != null)
                _companyButton.Style = (System.Windows.Style)FindResource("NavButton");
            if (_staffButton != null)
                _staffButton.Style = (System.Windows.Style)FindResource("NavButton");
            if (_employeesButton != null)
                _employeesButton.Style = (System.Windows.Style)FindResource("NavButton");

            // Устанавливаем активный стиль для текущей кнопки
            if (viewModel.IsCompanyView && _companyButton != null)
                _companyButton.Style = (System.Windows.Style)FindResource("NavButtonActive");
            else if (viewModel.IsStaffView && _staffButton != null)
                _staffButton.Style = (System.Windows.Style)FindResource("NavButtonActive");
            else if (viewModel.IsEmployeesView && _employeesButton != null)
                _employeesButton.Style = (System.Windows.Style)FindResource("NavButtonActive");
        }

        /// <summary>
        /// Each click sets one flag and clears the other two; the direct UpdateActiveButtons call
        /// restyles even when no PropertyChanged subscription was made.
        /// </summary>
        private void CompanyButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.IsCompanyView = true;
                viewModel.IsStaffView = false;
                viewModel.IsEmployeesView = false;
                UpdateActiveButtons();
            }
        }

        private void StaffButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.IsCompanyView = false;
                viewModel.IsStaffView = true;
                viewModel.IsEmployeesView = false;
                UpdateActiveButtons();
            }
        }

        private void EmployeesButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.IsCompanyView = false;
                viewModel.IsStaffView = false;
                viewModel.IsEmployeesView = true;
                UpdateActiveButtons();
            }
        }

        /// <summary>
        /// The department comes from the button's Tag; a sender that is not a Button, or whose Tag
        /// is not a Department, is ignored.
        /// </summary>
        private void DepartmentExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is Models.Department department)
            {
                department.IsExpanded = !department.IsExpanded;
            }
        }

        /// <summary>
        /// Every header handler runs the same three steps; ApplySort and UpdateSortIndicators both
        /// read the state ToggleSort just updated.
        /// </summary>
        private void SortByPersonnelNumber(object sender, RoutedEventArgs e)
        {
            ToggleSort("PersonnelNumber");
            ApplySort();
            UpdateSortIndicators();
        }

        private void SortByName(object sender, RoutedEventArgs e)
        {
            ToggleSort("Name");
            ApplySort();
            UpdateSortIndicators();
        }

        private void SortByDepartment(object sender, RoutedEventArgs e)
        {
            ToggleSort("Department");
            ApplySort();
            UpdateSortIndicators();
        }

        private void SortByPosition(object sender, RoutedEventArgs e)
        {
            ToggleSort("Position");
            ApplySort();
            UpdateSortIndicators();
        }

        private void SortByShift(object sender, RoutedEventArgs e)
        {
            ToggleSort("Shift");
            ApplySort();
            UpdateSortIndicators();
        }

        /// <summary>
        /// Clicking the same column flips direction, and a new column starts ascending: clicking
        /// Name, Name, Shift gives Name ascending, Name descending, Shift ascending.
        /// </summary>
        private void ToggleSort(string columnName)
        {
            if (_currentSortColumn == columnName)
            {
                _isAscending = !_isAscending;
            }
            else
            {
                _currentSortColumn = columnName;
                _isAscending = true;
            }
        }

        private void ApplySort()
        {
            if (!(DataContext is MainViewModel viewModel)) return;

            // The ordering below is deferred until the foreach, which runs after Employees is
            // cleared, so it must enumerate this snapshot; ordering the live collection would
            // yield nothing.
            var employees = viewModel.Employees.ToList();
            
            IOrderedEnumerable<Models.Employee> sortedEmployees;
            
            switch (_currentSortColumn)
            {
                case "PersonnelNumber":
                    // Personnel numbers sort numerically, so "9" comes before "10". Values that do
                    // not parse get int.MaxValue ascending and int.MinValue descending, which puts
                    // them last either way: 9, 10, abc ascending and 10, 9, abc descending.
                    sortedEmployees = _isAscending 
                        ? employees.OrderBy(e => { return int.TryParse(e.PersonnelNumber, out int num) ? num : int.MaxValue; })
                        : employees.OrderByDescending(e => { return int.TryParse(e.PersonnelNumber, out int num) ? num : int.MinValue; });
                    break;
                    
                case "Name":
                    // The remaining columns use the default comparer of each property's type;
                    // OrderBy is stable, so equal keys keep their current relative order.
                    sortedEmployees = _isAscending 
                        ? employees.OrderBy(e => e.Name)
                        : employees.OrderByDescending(e => e.Name);
                    break;
                    
                case "Department":
                    sortedEmployees = _isAscending 
                        ? employees.OrderBy(e => e.Department)
                        : employees.OrderByDescending(e => e.Department);
                    break;
                    
                case "Position":
                    sortedEmployees = _isAscending 
                        ? employees.OrderBy(e => e.Position)
                        : employees.OrderByDescending(e => e.Position);
                    break;
                    
                case "Shift":
                    sortedEmployees = _isAscending 
                        ? employees.OrderBy(e => e.Shift)
                        : employees.OrderByDescending(e => e.Shift);
                    break;
                    
                default:
                    // An unknown column key leaves the collection untouched.
                    return;
            }

            // The same collection instance is refilled rather than replaced, so anything bound to
            // viewModel.Employees keeps its reference and sees the new order.
            viewModel.Employees.Clear();
            foreach (var employee in sortedEmployees)
            {
                viewModel.Employees.Add(employee);
            }
        }

        private void UpdateSortIndicators()
        {
            // Clearing every header first keeps only one arrow on screen when the sort column
            // changes.
            ResetSortIndicators();

            // The arrow carries a leading space so ResetSortIndicators can strip exactly this
            // suffix.
            string indicator = _isAscending ? " ▲" : " ▼";
            
            switch (_currentSortColumn)
            {
                case "PersonnelNumber":
                    PersonnelNumberHeader.Content = "Таб. номер" + indicator;
                    break;
                case "Name":
                    NameHeader.Content = "ФИО" + indicator;
                    break;
                case "Department":
                    DepartmentHeader.Content = "Отдел" + indicator;
                    break;
                case "Position":
                    PositionHeader.Content = "Должность" + indicator;
                    break;
                case "Shift":
                    ShiftHeader.Content = "Смена" + indicator;
                    break;
            }
        }

        /// <summary>
        /// Strips any arrow suffix from all five headers; a null Content falls back to the default
        /// label text, and non-string content is replaced by its ToString text.
        /// </summary>
        private void ResetSortIndicators()
        {
            string content;
            
            content = PersonnelNumberHeader.Content?.ToString() ?? "Таб. номер";
            PersonnelNumberHeader.Content = content.Replace(" ▲", "").Replace(" ▼", "");
            
            content = NameHeader.Content?.ToString() ?? "ФИО";
            NameHeader.Content = content.Replace(" ▲", "").Replace(" ▼", "");
            
            content = DepartmentHeader.Content?.ToString() ?? "Отдел";
            DepartmentHeader.Content = content.Replace(" ▲", "").Replace(" ▼", "");
            
            content = PositionHeader.Content?.ToString() ?? "Должность";
            PositionHeader.Content = content.Replace(" ▲", "").Replace(" ▼", "");
            
            content = ShiftHeader.Content?.ToString() ?? "Смена";
            ShiftHeader.Content = content.Replace(" ▲", "").Replace(" ▼", "");
        }
    }
}
