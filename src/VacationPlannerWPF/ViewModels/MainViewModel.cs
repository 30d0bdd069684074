/*
 * Holds the state and commands behind the vacation planner's screens: it reads departments,
 * employees, vacations, holidays, monthly percentages and company data from DatabaseService into
 * observable collections the views bind to, and its command handlers open modal dialogs, write the
 * result back and reload what changed. Department, position, shift, search and year selections
 * cascade through their setters, rebuilding the dependent filter lists and re-querying the
 * database for the employee and vacation lists. Adding or editing a vacation parses a
 * comma-separated day breakdown and checks it against the employee's main and additional limits,
 * once-a-year travel days and overlapping dates before saving. A LicenseManager caps the demo at
 * 20 listed or added employees and gates the export, which writes the T-7 vacation schedule as an
 * xlsx workbook on a fixed cell grid. A few public methods also read and write per-year usage
 * directly over an SQLite connection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using VacationPlannerWPF.Models;
using VacationPlannerWPF.Services;
using VacationPlannerWPF.Dialogs;
using VacationPlannerWPF.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Text;
using System.IO;

namespace VacationPlannerWPF.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Shared data source for every load, save and filter here. The filter methods re-query it
        /// on each change instead of narrowing the bound collections, so a filter change starts
        /// from the full stored data and never compounds with an earlier one.
        /// </summary>
        private readonly DatabaseService _databaseService;
        /// <summary>
        /// Asked on each demo decision: the employee cap at construction and after every employee
        /// load, the cap inside FilterEmployees, the pre-check in AddEmployee, and both the export
        /// command's CanExecute and the export's own guard.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        // Ограничения демо-версии
        private const int DEMO_EMPLOYEE_LIMIT = 20;

        /// <summary>
        /// Order of steps: commands exist before any data loads; LoadData fills the collections
        /// and, through InitializeYears and InitializeHolidayYears, sets the two year selections
        /// whose setters already run vacation and holiday filtering; InitializeFilteredCollections
        /// then builds the filter lists; the license cap runs last on the resulting Employees list.
        /// </summary>
        public MainViewModel()
        {
            _databaseService = new DatabaseService();
            _licenseManager = new LicenseManager();
            InitializeCommands();
            LoadData();
            // On this first call the three filter strings already hold their 'all' defaults, so
            // the resets inside change nothing, SetProperty returns false and no filtering cascade
            // runs; later calls after a user picked a filter do cascade.
            InitializeFilteredCollections();
            // The cap is applied once more after all initialization, so whichever step last filled
            // Employees, a demo session starts with at most 20 rows.
            CheckLicenseAndApplyRestrictions();
        }

        // Проверка лицензии и применение ограничений
        private void CheckLicenseAndApplyRestrictions()
        {
            // Trims only without a valid license and with more than 20 rows; the first 20 in
            // current order are kept. Example: 25 loaded employees leave items 0 to 19. The
            // collection is cleared and refilled rather than replaced, so the Employees reference
            // held by bindings stays the same and they receive change notifications.
            if (!_licenseManager.IsLicenseValid() && _employees.Count > DEMO_EMPLOYEE_LIMIT)
            {
                // ToList copies the first 20 before Clear runs; a lazy Take would enumerate the
                // already cleared collection and restore nothing.
                var limitedEmployees = _employees.Take(DEMO_EMPLOYEE_LIMIT).ToList();
                _employees.Clear();
                foreach (var employee in limitedEmployees)
                {
                    _employees.Add(employee);
                }
            }
        }

        #region Properties для отображения в DataGrid

        /// <summary>
        /// Bound employee list. Its content is replaced in place by LoadEmployees, FilterEmployees
        /// and the demo cap, so at any time it may hold a filtered and capped subset of the stored
        /// employees rather than all of them; the export and the info report work from this subset.
        /// </summary>
        private ObservableCollection<Employee> _employees = new();
        public ObservableCollection<Employee> Employees
        {
            get => _employees;
            set => SetProperty(ref _employees, value);
        }

        /// <summary>
        /// All stored departments with their Positions collections. Dialogs get a List copy of it,
        /// while the filter-list methods read departments from the database again instead of from
        /// here.
        /// </summary>
        private ObservableCollection<Department> _departments = new();
        public ObservableCollection<Department> Departments
        {
            get => _departments;
            set => SetProperty(ref _departments, value);
        }

        /// <summary>
        /// Content depends on which method ran last: LoadVacations adds every stored vacation with
        /// usable dates, while FilterVacations and RefreshVacationsOnly replace it with the
        /// department, position, shift and year restricted set. GetEmployeesWithVacations, the info
        /// report and the export read vacations from here.
        /// </summary>
        private ObservableCollection<Vacation> _vacations = new();
        public ObservableCollection<Vacation> Vacations
        {
            get => _vacations;
            set => SetProperty(ref _vacations, value);
        }

        /// <summary>
        /// Holiday list restricted to SelectedHolidayYear by LoadHolidays and FilterHolidays; a
        /// null or 0 year shows holidays of all years.
        /// </summary>
        private ObservableCollection<Holiday> _holidays = new();
        public ObservableCollection<Holiday> Holidays
        {
            get => _holidays;
            set => SetProperty(ref _holidays, value);
        }

        /// <summary>
        /// Kept in calendar month order by LoadVacationPercentages; after a successful edit it is
        /// reloaded and VacationPercentagesChanged is raised.
        /// </summary>
        private ObservableCollection<VacationPercentage> _vacationPercentages = new();
        public ObservableCollection<VacationPercentage> VacationPercentages
        {
            get => _vacationPercentages;
            set => SetProperty(ref _vacationPercentages, value);
        }

        // Properties for selection
        private Employee? _selectedEmployee;
        public Employee? SelectedEmployee
        {
            get => _selectedEmployee;
            set => SetProperty(ref _selectedEmployee, value);
        }

        private Department? _selectedDepartment;
        /// <summary>
        /// Selecting a department replaces Positions with a new collection built from that
        /// department's Positions, so adding or removing items in Positions does not change the
        /// department; clearing the selection gives an empty list. SelectedPosition is left as it
        /// was.
        /// </summary>
        public Department? SelectedDepartment
        {
            get => _selectedDepartment;
            set
            {
                if (SetProperty(ref _selectedDepartment, value))
                {
                    // Обновляем коллекцию должностей при смене отдела
                    Positions = value != null
                        ? new ObservableCollection<Position>(value.Positions)
                        : new ObservableCollection<Position>();
                }
            }
        }

        private Position? _selectedPosition;
        /// <summary>
        /// Same pattern one level down: Shifts is rebuilt from the chosen position's Shifts, or
        /// emptied when the selection becomes null.
        /// </summary>
        public Position? SelectedPosition
        {
            get => _selectedPosition;
            set
            {
                if (SetProperty(ref _selectedPosition, value))
                {
                    // Обновляем коллекцию смен при смене должности
                    Shifts = value != null
                        ? new ObservableCollection<Shift>(value.Shifts)
                        : new ObservableCollection<Shift>();
                }
            }
        }

        private ObservableCollection<Position> _positions = new();
        public ObservableCollection<Position> Positions
        {
            get => _positions;
            set => SetProperty(ref _positions, value);
        }

        private ObservableCollection<Shift> _shifts = new();
        public ObservableCollection<Shift> Shifts
        {
            get => _shifts;
            set => SetProperty(ref _shifts, value);
        }

        // Boolean properties for Tab visibility
        private bool _isCompanyView;
        public bool IsCompanyView
        {
            get => _isCompanyView;
            set => SetProperty(ref _isCompanyView, value);
        }

        private bool _isStaffView;
        public bool IsStaffView
        {
            get => _isStaffView;
            set => SetProperty(ref _isStaffView, value);
        }

        private bool _isEmployeesView = true;
        /// <summary>
        /// Of the three view flags only IsEmployeesView starts true; this class never assigns any
        /// of them afterwards, so whatever switches views has to keep them consistent.
        /// </summary>
        public bool IsEmployeesView
        {
            get => _isEmployeesView;
            set => SetProperty(ref _isEmployeesView, value);
        }

        // Фильтры для BaseDataView
        private ObservableCollection<string> _departmentsForFilter = new();
        /// <summary>
        /// The first entry is the sentinel "Все отделы", which every filter method treats as no
        /// restriction; the remaining entries are distinct department names.
        /// </summary>
        public ObservableCollection<string> DepartmentsForFilter
        {
            get => _departmentsForFilter;
            set => SetProperty(ref _departmentsForFilter, value);
        }

        private ObservableCollection<string> _positionsForFilter = new();
        /// <summary>
        /// Starts with "Все должности"; rebuilt by InitializePositionFilters with all positions and
        /// by UpdateFilteredPositions with the selected department's positions. Names are
        /// deduplicated, so positions sharing a name in different departments appear once and
        /// filter together.
        /// </summary>
        public ObservableCollection<string> PositionsForFilter
        {
            get => _positionsForFilter;
            set => SetProperty(ref _positionsForFilter, value);
        }

        private ObservableCollection<string> _shiftsForFilter = new();
        /// <summary>
        /// Starts with "Все смены" followed by distinct shift names. Matching is by name, so
        /// same-named shifts of different positions form one entry.
        /// </summary>
        public ObservableCollection<string> ShiftsForFilter
        {
            get => _shiftsForFilter;
            set => SetProperty(ref _shiftsForFilter, value);
        }

        private string _selectedDepartmentFilter = "Все отделы";
        /// <summary>
        /// A department change cascades in this order: positions list narrowed, shift list narrowed
        /// using the possibly reset position filter, then employees and vacations re-filtered.
        /// UpdateFilteredPositions may itself assign SelectedPositionFilter, whose setter runs its
        /// own shift update and re-filtering first, so one change can query the database several
        /// times.
        /// </summary>
        public string SelectedDepartmentFilter
        {
            get => _selectedDepartmentFilter;
            set
            {
                if (SetProperty(ref _selectedDepartmentFilter, value))
                {
                    // Positions must be updated before shifts, because UpdateFilteredShifts reads
                    // SelectedPositionFilter, which the position update may have just reset.
                    UpdateFilteredPositions();
                    UpdateFilteredShifts();
                    FilterEmployees();
                    FilterVacations();
                }
            }
        }

        private string _selectedPositionFilter = "Все должности";
        /// <summary>
        /// Narrows the shift list to the matching position, then re-filters both grids; the
        /// department filter is left untouched.
        /// </summary>
        public string SelectedPositionFilter
        {
            get => _selectedPositionFilter;
            set
            {
                if (SetProperty(ref _selectedPositionFilter, value))
                {
                    UpdateFilteredShifts();
                    FilterEmployees();
                    FilterVacations();
                }
            }
        }

        private string _selectedShiftFilter = "Все смены";
        /// <summary>
        /// Only the two grids depend on the shift, so no filter list is rebuilt.
        /// </summary>
        public string SelectedShiftFilter
        {
            get => _selectedShiftFilter;
            set
            {
                if (SetProperty(ref _selectedShiftFilter, value))
                {
                    FilterEmployees();
                    FilterVacations();
                }
            }
        }
        #endregion

        #region Calendar Board Properties

        /// <summary>
        /// Holds the five years from two before to two after the current one, filled by
        /// InitializeYears.
        /// </summary>
        private ObservableCollection<int> _years = new();
        public ObservableCollection<int> Years
        {
            get => _years;
            set => SetProperty(ref _years, value);
        }

        private int? _selectedYear;
        /// <summary>
        /// Controls the vacation grid, the employees' UsedDays and the export. A non-null value
        /// re-filters vacations, search text included, and reloads UsedDays of every displayed
        /// employee for that year; null lists vacations of all years without search text and leaves
        /// UsedDays as they were.
        /// </summary>
        public int? SelectedYear
        {
            get => _selectedYear;
            set
            {
                if (SetProperty(ref _selectedYear, value))
                {
                    // Фильтруем отпуска и обновляем использованные дни
                    if (value.HasValue)
                    {
                        FilterVacations();
                        UpdateEmployeesUsedDays();
                    }
                    else
                    {
                        // Если год не выбран, просто обновляем отпуска
                        RefreshVacationsOnly();
                    }
                }
            }
        }

        /// <summary>
        /// Each change re-queries holidays and keeps those of the chosen year;
        /// InitializeHolidayYears sets it to next year at startup.
        /// </summary>
        private int? _selectedHolidayYear;
        public int? SelectedHolidayYear
        {
            get => _selectedHolidayYear;
            set
            {
                if (SetProperty(ref _selectedHolidayYear, value))
                {
                    FilterHolidays();
                }
            }
        }

        /// <summary>
        /// Holds the current year minus one through plus three, filled by InitializeHolidayYears.
        /// </summary>
        private ObservableCollection<int> _availableHolidayYears = new ObservableCollection<int>();
        public ObservableCollection<int> AvailableHolidayYears
        {
            get => _availableHolidayYears;
            set => SetProperty(ref _availableHolidayYears, value);
        }

        /// <summary>
        /// CalendarDays is computed on read, so this setter raises its notification to make the
        /// view fetch a freshly generated month grid. Starts at today's year.
        /// </summary>
        private int _selectedCalendarYear = DateTime.Now.Year;
        public int SelectedCalendarYear
        {
            get => _selectedCalendarYear;
            set
            {
                if (SetProperty(ref _selectedCalendarYear, value))
                {
                    OnPropertyChanged(nameof(CalendarDays));
                }
            }
        }

        /// <summary>
        /// 1-based month, 1 to 12, as the DateTime constructor expects; PreviousMonth and NextMonth
        /// keep it in range by changing the year at the wrap.
        /// </summary>
        private int _selectedCalendarMonth = DateTime.Now.Month;
        public int SelectedCalendarMonth
        {
            get => _selectedCalendarMonth;
            set
            {
                if (SetProperty(ref _selectedCalendarMonth, value))
                {
                    OnPropertyChanged(nameof(CalendarDays));
                }
            }
        }

        /// <summary>
        /// Dates picked on the month grid and later stored by AddSelectedHolidays. They survive
        /// month navigation because GenerateCalendarDays marks each day as selected by looking its
        /// date up here.
        /// </summary>
        private ObservableCollection<DateTime> _selectedHolidays = new();
        public ObservableCollection<DateTime> SelectedHolidays
        {
            get => _selectedHolidays;
            set => SetProperty(ref _selectedHolidays, value);
        }

        /// <summary>
        /// One comment shared by every date stored in a single AddSelectedHolidays call; emptied
        /// after it.
        /// </summary>
        private string _newHolidayComment = string.Empty;
        public string NewHolidayComment
        {
            get => _newHolidayComment;
            set => SetProperty(ref _newHolidayComment, value);
        }

        /// <summary>
        /// Loaded by LoadCompanyData and written back by SaveCompanyData; the export reads Name,
        /// DirectorPosition and Director from it.
        /// </summary>
        private CompanyData _companyData = new();
        public CompanyData CompanyData
        {
            get => _companyData;
            set => SetProperty(ref _companyData, value);
        }

        // Properties for calendar days and filters
        public ObservableCollection<CalendarDay> CalendarDays => GenerateCalendarDays();
        /// <summary>
        /// Built anew on each read: five years, from the current year minus one to plus three,
        /// independent of Years.
        /// </summary>
        public ObservableCollection<int> AvailableYears => new ObservableCollection<int>
        {
            DateTime.Now.Year - 1,
            DateTime.Now.Year,
            DateTime.Now.Year + 1,
            DateTime.Now.Year + 2,
            DateTime.Now.Year + 3
        };

        /// <summary>
        /// Index 0 is January while SelectedCalendarMonth is 1-based, so a list index and a month
        /// number differ by one. The same names in the same order sort the percentages in
        /// LoadVacationPercentages.
        /// </summary>
        public ObservableCollection<string> AvailableMonths => new ObservableCollection<string>
        {
            "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь",
            "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь"
        };

        private string _searchText = string.Empty;
        /// <summary>
        /// Only FilterEmployees runs on a search change. FilterVacations also reads SearchText but
        /// runs on filter and year changes, so the vacation list picks up a new search only when
        /// one of those changes follows.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    FilterEmployees();
                }
            }
        }

        #endregion

        #region Commands

        // Commands
        public IRelayCommand<Employee> EditEmployeeCommand { get; private set; }
        /// <summary>
        /// Every command is created once in InitializeCommands; the generic ones receive the
        /// clicked row item as command parameter.
        /// </summary>
        public IRelayCommand<Employee> DeleteEmployeeCommand { get; private set; }
        public IRelayCommand RefreshCommand { get; private set; }
        public IRelayCommand AddEmployeeCommand { get; private set; }
        public IRelayCommand AddVacationCommand { get; private set; }
        public IRelayCommand<Vacation> EditVacationCommand { get; private set; }
        public IRelayCommand<Vacation> DeleteVacationCommand { get; private set; }
        public IRelayCommand<CalendarDay> ToggleDateCommand { get; private set; }
        public IRelayCommand AddHolidaysCommand { get; private set; }
        public IRelayCommand ClearSelectionCommand { get; private set; }
        public IRelayCommand PreviousMonthCommand { get; private set; }
        public IRelayCommand NextMonthCommand { get; private set; }
        public IRelayCommand<Holiday> DeleteHolidayCommand { get; private set; }
        public IRelayCommand AddHolidayCommand { get; private set; }
        public IRelayCommand<Holiday> EditHolidayCommand { get; private set; }
        public IRelayCommand<VacationPercentage> EditVacationPercentageCommand { get; private set; }
        public IRelayCommand SaveCompanyDataCommand { get; private set; }
        public IRelayCommand AddDepartmentCommand { get; private set; }
        public IRelayCommand<Department> DeleteDepartmentCommand { get; private set; }
        public IRelayCommand<Department> AddPositionCommand { get; private set; }
        public IRelayCommand<Position> DeletePositionCommand { get; private set; }
        public IRelayCommand<Department> EditDepartmentCommand { get; private set; }
        public IRelayCommand<Position> EditPositionCommand { get; private set; }
        /// <summary>
        /// The only command with a CanExecute predicate; RefreshLicenseStatus raises
        /// NotifyCanExecuteChanged so a license change enables or disables it.
        /// </summary>
        public IRelayCommand ExportToT7Command { get; private set; }

        /// <summary>
        /// Raised only after a percentage was saved and the list reloaded, with EventArgs.Empty.
        /// </summary>
        public event EventHandler? VacationPercentagesChanged;

        #endregion

        #region Initialization and Command Setup

        private void InitializeCommands()
        {
            RefreshCommand = new RelayCommand(RefreshData);
            EditEmployeeCommand = new RelayCommand<Employee>(EditEmployee);
            DeleteEmployeeCommand = new RelayCommand<Employee>(DeleteEmployee);
            AddEmployeeCommand = new RelayCommand(AddEmployee);
            AddVacationCommand = new RelayCommand(AddVacation);
            EditVacationCommand = new RelayCommand<Vacation>(EditVacation);
            DeleteVacationCommand = new RelayCommand<Vacation>(DeleteVacation);
            ToggleDateCommand = new RelayCommand<CalendarDay>(ToggleDateSelection);
            AddHolidaysCommand = new RelayCommand(AddSelectedHolidays);
            ClearSelectionCommand = new RelayCommand(ClearSelection);
            PreviousMonthCommand = new RelayCommand(PreviousMonth);
            NextMonthCommand = new RelayCommand(NextMonth);
            DeleteHolidayCommand = new RelayCommand<Holiday>(DeleteHoliday);
            AddHolidayCommand = new RelayCommand(AddHoliday);
            EditHolidayCommand = new RelayCommand<Holiday>(EditHoliday);
            EditVacationPercentageCommand = new RelayCommand<VacationPercentage>(EditVacationPercentage);
            SaveCompanyDataCommand = new RelayCommand(SaveCompanyData);
            AddDepartmentCommand = new RelayCommand(AddDepartment);
            DeleteDepartmentCommand = new RelayCommand<Department>(DeleteDepartment);
            AddPositionCommand = new RelayCommand<Department>(AddPositionToDepartment);
            DeletePositionCommand = new RelayCommand<Position>(DeletePosition);
            EditDepartmentCommand = new RelayCommand<Department>(EditDepartment);
            EditPositionCommand = new RelayCommand<Position>(EditPosition);
            ExportToT7Command = new RelayCommand(ExportToT7, CanExportToT7);
        }

        /// <summary>
        /// The toolkit's RelayCommand re-evaluates this only when NotifyCanExecuteChanged is
        /// called, which happens in RefreshLicenseStatus.
        /// </summary>
        private bool CanExportToT7()
        {
            return _licenseManager.IsLicenseValid();
        }

        /// <summary>
        /// Departments load first; employees next, whose UsedDays use SelectedYear, which on the
        /// very first call is still null, so next year is used. Holidays load before
        /// InitializeHolidayYears, so at startup they are first unfiltered and then re-filtered by
        /// the year setter. InitializeYears sets SelectedYear, which re-filters vacations and
        /// reloads UsedDays when the value changes.
        /// </summary>
        private void LoadData()
        {
            LoadDepartments();
            LoadEmployees();
            LoadVacations();
            LoadHolidays();
            LoadVacationPercentages();
            LoadCompanyData();
            InitializeYears();
            InitializeHolidayYears();
        }

        /// <summary>
        /// Cleared and refilled in place so the Departments reference bound by views stays the
        /// same.
        /// </summary>
        internal void LoadDepartments()
        {
            Departments.Clear();
            var departments = _databaseService.GetDepartments();
            foreach (var department in departments)
            {
                Departments.Add(department);
            }
        }

        /// <summary>
        /// Обновляет использованные дни отпуска для всех сотрудников
        /// </summary>
        private void UpdateEmployeesUsedDays()
        {
            // Falls back to next year when no year is selected, the same rule as LoadEmployees.
            // One database call per displayed employee, so only employees currently in the
            // possibly filtered list are updated.
            var vacationYear = SelectedYear ?? DateTime.Now.Year + 1;

            foreach (var employee in Employees)
            {
                employee.UsedDays = _databaseService.GetEmployeeUsedVacationDays(employee.Id, vacationYear);
            }
        }

        /// <summary>
        /// Loads all stored employees, fills a missing PositionShiftCount from the position, sets
        /// UsedDays for the selected or next year and then applies the demo cap.
        /// </summary>
        internal void LoadEmployees()
        {
            Employees.Clear();
            var employees = _databaseService.GetEmployees();
            var vacationYear = SelectedYear ?? DateTime.Now.Year + 1;

            foreach (var employee in employees)
            {
                // Устанавливаем PositionShiftCount из должности
                if (employee.PositionShiftCount == 0)
                {
                    // PositionShiftCount 0 counts as unset; when the position cannot be found, for
                    // example a PositionId with no stored position, 1 is used.
                    var position = _databaseService.GetPosition(employee.PositionId);
                    employee.PositionShiftCount = position?.ShiftCount ?? 1;
                }

                // Загружаем использованные дни отпуска
                employee.UsedDays = _databaseService.GetEmployeeUsedVacationDays(employee.Id, vacationYear);
                Employees.Add(employee);
            }
            // The cap runs after all employees are added, so in demo mode the first 20 in the
            // order the database returned remain.
            CheckLicenseAndApplyRestrictions();
        }

        /// <summary>
        /// Applies no department, position, shift or year restriction; it only drops records whose
        /// start or end equals DateTime.MinValue or DateTime.MaxValue, and reports each skipped Id
        /// and the final count on the console.
        /// </summary>
        internal void LoadVacations()
        {
            Vacations.Clear();

            var vacations = _databaseService.GetVacations();

            // Фильтруем и обрабатываем отпуска
            foreach (var vacation in vacations)
            {
                if (vacation.StartDate > DateTime.MinValue && vacation.StartDate < DateTime.MaxValue &&
                    vacation.EndDate > DateTime.MinValue && vacation.EndDate < DateTime.MaxValue)
                {
                    Vacations.Add(vacation);
                }
                else
                {
                    System.Console.WriteLine($"Пропущен отпуск с некорректными датами: ID={vacation.Id}");
                }
            }

            System.Console.WriteLine($"Загружено {Vacations.Count} валидных отпусков");
        }

        /// <summary>
        /// The year filter uses GetValueOrDefault, so null and 0 both mean every year. All
        /// exceptions are swallowed and nothing is shown to the user.
        /// </summary>
        private void LoadHolidays()
        {
            try
            {
                // The query runs before Clear, so if it throws the previous list stays; a failure
                // while adding leaves a partial list.
                var holidays = _databaseService.GetHolidays();
                Holidays.Clear();

                // Фильтруем по выбранному году
                var filteredHolidays = SelectedHolidayYear.GetValueOrDefault() != 0
                    ? holidays.Where(h => h.Date.Year == SelectedHolidayYear)
                    : holidays;

                foreach (var holiday in filteredHolidays)
                {
                    Holidays.Add(holiday);
                }
            }
            catch
            {
                // Игнорируем ошибки при загрузке праздников
                // В случае ошибки коллекция останется пустой
            }
        }

        /// <summary>
        /// Percentages are ordered by their Month's index in the month list; a Month not in the
        /// list gets IndexOf −1 and sorts before January. Example: Март, Январь and an unknown name
        /// come out as unknown, Январь, Март. Query and sort run before Clear, so a failing query
        /// keeps the previous list.
        /// </summary>
        private void LoadVacationPercentages()
        {
            try
            {
                var percentages = _databaseService.GetVacationPercentages();

                // Сортируем по порядку месяцев
                var monthOrder = new List<string>
                {
                    "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь",
                    "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь"
                };

                var sortedPercentages = percentages
                    .OrderBy(p => monthOrder.IndexOf(p.Month))
                    .ToList();

                VacationPercentages.Clear();
                foreach (var percentage in sortedPercentages)
                {
                    VacationPercentages.Add(percentage);
                }
            }
            catch
            {
                // Игнорируем ошибки при загрузке процентов
                // В случае ошибки коллекция останется пустой
            }
        }

        /// <summary>
        /// On any exception a newly constructed CompanyData replaces the current one, discarding
        /// previously loaded values.
        /// </summary>
        private void LoadCompanyData()
        {
            try
            {
                CompanyData = _databaseService.GetCompanyData(); // Это вызовет PropertyChanged
            }
            catch
            {
                // Если не удалось загрузить, устанавливаем новый пустой объект
                CompanyData = new CompanyData();
            }
        }
        /// <summary>
        /// With current year Y the list is Y−2 to Y+2 and Y+1 is selected. The setter runs
        /// FilterVacations and UpdateEmployeesUsedDays only if Y+1 differs from the previous
        /// selection; RefreshData saves the selection before this runs and restores it afterwards.
        /// </summary>
        private void InitializeYears()
        {
            Years.Clear();
            var currentYear = DateTime.Now.Year;

            // Добавляем года: два прошлых, текущий и два следующих
            for (int i = -2; i <= 2; i++)
            {
                Years.Add(currentYear + i);
            }

            // Выбираем следующий год по умолчанию (i=1 = currentYear+1)
            if (Years.Any())
            {
                SelectedYear = currentYear + 1; // Следующий год
            }
            else
            {
                SelectedYear = currentYear; // Текущий год как fallback
            }
        }

        /// <summary>
        /// With current year Y the list is Y−1 to Y+3 and Y+1 is selected; the setter re-queries
        /// holidays when the value changes.
        /// </summary>
        private void InitializeHolidayYears()
        {
            AvailableHolidayYears.Clear();

            var currentYear = DateTime.Now.Year;

            // Добавляем года: прошлый, текущий, следующий и далее
            for (int i = -1; i <= 3; i++)
            {
                AvailableHolidayYears.Add(currentYear + i);
            }

            // Выбираем следующий год по умолчанию (i=1 = currentYear+1)
            SelectedHolidayYear = currentYear + 1; // Следующий календарный год
        }

        #endregion

        #region Employee Management

        /// <summary>
        /// The demo limit counts stored employees, not the filtered grid, so a filter hiding rows
        /// does not make room for more. After a successful insert RefreshData reloads everything,
        /// which also resets the filters to 'all'.
        /// </summary>
        private async void AddEmployee()
        {
            // Проверяем лицензию на ограничения демо-версии
            if (!_licenseManager.IsLicenseValid() && _databaseService.GetEmployees().Count >= DEMO_EMPLOYEE_LIMIT)
            {
                await ShowMessage("Ограничение демо-версии", 
                    $"Демо-версия позволяет добавлять не более {DEMO_EMPLOYEE_LIMIT} сотрудников.\n\n" +
                    "Для снятия ограничений приобретите полную версию.");
                return;
            }

            try
            {
                var dialog = new AddEmployeeDialog(Departments.ToList());

                // GetParentWindow decides whether the dialog appears at all: with no active window
                // the condition is false and the method ends silently. The dialog is shown without
                // an Owner.
                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        // A fresh Employee is built from the dialog's values rather than storing
                        // the dialog's object; UsedDays starts at 0 and PositionShiftCount comes
                        // from the chosen position, 1 if it is not found.
                        var addedEmployee = dialog.GetEmployee();

                        // Создаем объект с правильными данными для БД
                        var employee = new Employee
                        {
                            PersonnelNumber = addedEmployee.PersonnelNumber,
                            Name = addedEmployee.Name,
                            DepartmentId = addedEmployee.DepartmentId,
                            PositionId = addedEmployee.PositionId,
                            ShiftId = addedEmployee.ShiftId,
                            Department = addedEmployee.Department, // Код для удобства
                            Position = addedEmployee.Position,     // Название для удобства
                            Shift = addedEmployee.Shift,           // Название для удобства
                            VacationDays = addedEmployee.VacationDays,
                            UsedDays = 0,
                            // Устанавливаем PositionShiftCount из должности
                            PositionShiftCount = _databaseService.GetPosition(addedEmployee.PositionId)?.ShiftCount ?? 1,
                            AdditionalVacations = addedEmployee.AdditionalVacations
                        };

                        if (_databaseService.AddEmployee(employee))
                        {
                            // The reload runs before the success message so the list already shows
                            // the new employee while the message is open.
                            RefreshData();
                            await ShowMessage("Успех", $"Сотрудник {employee.Name} успешно добавлен");
                        }
                        else
                        {
                            await ShowMessage("Ошибка", "Ошибка при добавлении сотрудника в базу данных");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", $"Ошибка при добавлении сотрудника: {ex.Message}");
            }
        }

        private async void EditEmployee(Employee employee)
        {
            if (employee == null) return;

            try
            {
                var dialog = new EditEmployeeDialog();

                // Загружаем смены для должности сотрудника или для первой должности
                List<Shift> shifts = new List<Shift>();

                // Shift choices: the employee's position's shifts when that position exists;
                // otherwise the first position of the employee's department; if that department is
                // missing or has no positions, the first position of the first department; when
                // that one has none either, the list stays empty.
                if (null != _databaseService.GetPosition(employee.PositionId))
                {
                    // Загружаем смены для должности сотрудника
                    shifts = _databaseService.GetShiftsByPosition(employee.PositionId);
                }
                else
                {
                    // Если у сотрудника нет должности, загружаем смены для первой должности
                    var departments = Departments.ToList();
                    var employeeDepartment = departments.FirstOrDefault(d => d.Id == employee.DepartmentId);
                    if (employeeDepartment != null && employeeDepartment.Positions.Any())
                    {
                        var firstPosition = employeeDepartment.Positions.First();
                        shifts = _databaseService.GetShiftsByPosition(firstPosition.Id);
                    }
                    else if (departments.Any())
                    {
                        var firstDepartment = departments.First();
                        if (firstDepartment.Positions.Any())
                        {
                            var firstPosition = firstDepartment.Positions.First();
                            shifts = _databaseService.GetShiftsByPosition(firstPosition.Id);
                        }
                    }
                }

                dialog.SetData(employee, Departments.ToList(), shifts);

                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        // Dialog values are written onto the shown employee object before the
                        // database update, and AdditionalVacations is cleared and refilled in
                        // place so the object keeps its collection instance.
                        var result = dialog.GetEmployee();
                        employee.PersonnelNumber = result.PersonnelNumber;
                        employee.Name = result.Name;
                        employee.DepartmentId = result.DepartmentId;
                        employee.PositionId = result.PositionId;
                        employee.ShiftId = result.ShiftId;
                        employee.Department = result.Department; // Код для удобства
                        employee.Position = result.Position;     // Название для удобства
                        employee.Shift = result.Shift;           // Название для удобства
                        employee.VacationDays = result.VacationDays;
                        employee.UsedDays = result.UsedDays;

                        // Обновляем дополнительные отпуска
                        employee.AdditionalVacations.Clear();
                        foreach (var av in result.AdditionalVacations)
                        {
                            employee.AdditionalVacations.Add(av);
                        }

                        // Обновляем PositionShiftCount из выбранной должности
                        var selectedPosition = _databaseService.GetPosition(result.PositionId);
                        // PositionShiftCount follows the newly chosen position, 1 when it is not
                        // found.
                        employee.PositionShiftCount = selectedPosition?.ShiftCount ?? 1;

                        // On success RefreshData replaces all employee objects with freshly loaded
                        // ones, recomputing UsedDays from the database.
                        if (_databaseService.UpdateEmployee(employee))
                        {
                            RefreshData();
                            await ShowMessage("Успех", "Сотрудник успешно обновлен");
                        }
                        else
                        {
                            await ShowMessage("Ошибка", "Ошибка при обновлении сотрудника в базе данных");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", $"Ошибка при редактировании сотрудника: {ex.Message}");
            }
        }

        private async void DeleteEmployee(Employee employee)
        {
            // A null employee and a failed delete lead to the same error message. On success only
            // this object leaves Employees; vacations and other collections are not reloaded here.
            if (employee != null && _databaseService.DeleteEmployee(employee.Id))
            {
                Employees.Remove(employee);
            }
            else
            {
                await ShowMessage("Ошибка", "Ошибка при удалении сотрудника");
            }
        }

        #endregion

        #region Vacation Management

        /// <summary>
        /// Requires at least one displayed employee and one department. The dialog gets the
        /// displayed employees, all holidays, the departments, SelectedYear and all stored
        /// vacations; its result is checked again by ProcessVacationCreation before anything is
        /// saved.
        /// </summary>
        private async void AddVacation()
        {
            try
            {
                // Проверяем, есть ли данные для создания отпуска
                if (!Employees.Any() || !Departments.Any())
                {
                    await ShowMessage("Ошибка", "Добавьте сотрудников и отделы перед созданием отпусков.");
                    return;
                }

                var dialog = new AddVacationDialog(Employees.ToList(), _databaseService.GetHolidays(), Departments.ToList(), SelectedYear, _databaseService.GetVacations());

                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        var result = dialog.GetVacation();
                        if (result != null)
                        {
                            // Awaited inside this try, but ProcessVacationCreation catches its own
                            // exceptions first and shows its own message.
                            await ProcessVacationCreation(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", $"Не удалось добавить отпуск: {ex.Message}");
            }
        }

        /// <summary>
        /// Steps: find the employee among the displayed ones (ends silently if absent), parse the
        /// breakdown, fall back to Duration when it has no main or additional part, total what the
        /// employee already used in the vacation's start year, reject with a message on any limit,
        /// travel or overlap violation, rewrite the breakdown and save. The year comes from
        /// StartDate, so a vacation crossing New Year counts wholly against its start year.
        /// </summary>
        private async Task ProcessVacationCreation(Vacation result)
        {
            try
            {
                var employee = Employees.FirstOrDefault(e => e.Id == result.EmployeeId);
                if (employee == null) return;

                var vacationYear = result.StartDate.Year;

                int mainDays = 0;
                int travelDays = 0;
                var additionalDays = new Dictionary<int, int>();

                // Breakdown parts are comma-separated: M:days for main, T:days for travel,
                // A:id:days[:name] for an additional vacation. Example: "M:14,A:3:5:X,T:2" gives
                // mainDays 14, additionalDays {3→5}, travelDays 2. A repeated M or T keeps the
                // last value, a repeated A id its last days; a non-numeric value makes int.Parse
                // throw, which ends in the catch below.
                if (!string.IsNullOrEmpty(result.Breakdown))
                {
                    foreach (var part in result.Breakdown.Split(','))
                    {
                        var tokens = part.Split(':');
                        if (tokens.Length >= 2)
                        {
                            if (tokens[0] == "M") mainDays = int.Parse(tokens[1]);
                            else if (tokens[0] == "T") travelDays = int.Parse(tokens[1]);
                            else if (tokens[0] == "A" && tokens.Length >= 3) additionalDays[int.Parse(tokens[1])] = int.Parse(tokens[2]);
                        }
                    }
                }

                // Резервный фоллбэк, если вдруг данные пришли без разбивки
                if (mainDays == 0 && additionalDays.Count == 0 && result.Duration > 0)
                {
                    // Reached when there is no breakdown or it held only T parts. Main puts the
                    // whole Duration into main days; Additional files it under
                    // AdditionalVacationId, 0 when null, named by Reason; other types leave all
                    // counts at zero. Example: Main with Duration 14 and no breakdown gets
                    // Breakdown "M:14".
                    if (result.Type == VacationType.Main)
                    {
                        mainDays = result.Duration;
                        result.Breakdown = $"M:{result.Duration}";
                    }
                    else if (result.Type == VacationType.Additional)
                    {
                        var addId = result.AdditionalVacationId ?? 0;
                        var addName = result.Reason ?? "Дополнительный";
                        additionalDays[addId] = result.Duration;
                        result.Breakdown = $"A:{addId}:{result.Duration}:{addName}";
                    }
                }

                // Проверяем лимиты раздельно
                var employeeVacations = _databaseService.GetVacations().Where(v => v.EmployeeId == employee.Id).ToList();
                // Usage is totalled from the employee's stored vacations that start in the same
                // year, read fresh from the database rather than from the filtered grid; the
                // overlap check below uses all of the employee's vacations in any year.
                var yearVacations = employeeVacations.Where(v => v.StartDate.Year == vacationYear).ToList();

                int usedMain = 0;
                Dictionary<int, int> usedAdditional = new Dictionary<int, int>();
                // Records without a breakdown count by Type and Duration; records with one count
                // their M and A parts, and T parts never count toward a limit. Example: an
                // existing "M:10" plus a 7-day Main record without breakdown give usedMain 17.
                foreach (var v in yearVacations)
                {
                    if (string.IsNullOrEmpty(v.Breakdown))
                    {
                        if (v.Type == VacationType.Main) usedMain += v.Duration;
                        else if (v.AdditionalVacationId != null)
                            usedAdditional[v.AdditionalVacationId.Value] = usedAdditional.GetValueOrDefault(v.AdditionalVacationId.Value) + v.Duration;
                    }
                    else
                    {
                        foreach (var part in v.Breakdown.Split(','))
                        {
                            var tokens = part.Split(':');
                            if (tokens.Length >= 2)
                            {
                                if (tokens[0] == "M") usedMain += int.Parse(tokens[1]);
                                else if (tokens[0] == "A" && tokens.Length >= 3)
                                    usedAdditional[int.Parse(tokens[1])] = usedAdditional.GetValueOrDefault(int.Parse(tokens[1])) + int.Parse(tokens[2]);
                            }
                        }
                    }
                }

                // Example: VacationDays 28, usedMain 17 and a 14-day request make 31 > 28, so it
                // is rejected and 11 days are reported available. A request with no main days
                // skips this check.
                if (mainDays > 0 && (usedMain + mainDays) > employee.VacationDays)
                {
                    await ShowMessage("Ошибка лимита", $"Недостаточно дней основного отпуска. Доступно: {employee.VacationDays - usedMain} дн.");
                    return;
                }

                foreach (var kvp in additionalDays)
                {
                    // Each additional part must name an AdditionalVacation the employee has, and
                    // that entry's own Days cap applies separately. Example: Days 5, 3 used, 3
                    // requested make 6 > 5, rejected with 2 available. The first failing entry
                    // stops the whole creation.
                    var av = employee.AdditionalVacations.FirstOrDefault(a => a.Id == kvp.Key);
                    if (av == null) { await ShowMessage("Ошибка", $"Дополнительный отпуск с ID {kvp.Key} не найден у сотрудника."); return; }

                    int usedForAv = usedAdditional.GetValueOrDefault(kvp.Key);
                    if ((usedForAv + kvp.Value) > av.Days)
                    { await ShowMessage("Ошибка лимита", $"Недостаточно дней по доп. отпуску '{av.Name}'. Доступно: {av.Days - usedForAv} дн."); return; }
                }

                // Travel days are allowed once per employee and start year: any stored vacation of
                // that year with IncludesTravelDays blocks a new T part. The flag on the records
                // is read, not their breakdowns.
                if (travelDays > 0 && yearVacations.Any(v => v.IncludesTravelDays))
                { await ShowMessage("Ошибка", "Дни на дорогу уже использованы в этом году."); return; }

                // Check for overlap with other vacations
                var conflictingVacations = employeeVacations
                    .Where(v =>
                        // New vacation start falls within existing one
                        (result.StartDate >= v.StartDate && result.StartDate <= v.EndDate) ||
                        // New vacation end falls within existing one
                        (result.EndDate >= v.StartDate && result.EndDate <= v.EndDate) ||
                        // New vacation completely contains existing one
                        (result.StartDate <= v.StartDate && result.EndDate >= v.EndDate))
                    .ToList();

                // The three conditions together catch every overlap and treat dates as inclusive,
                // so touching ranges conflict: an existing vacation from day 1 to 10 and a new one
                // from day 10 to 15 are rejected.
                if (conflictingVacations.Any())
                {
                    await ShowMessage("Конфликт отпусков", "Выбранный период пересекается с существующим отпуском сотрудника.");
                    return;
                }

                // The breakdown is rewritten in a fixed order, M, then A parts, then T, with names
                // taken from the employee's AdditionalVacations or "Дополнительный". Example:
                // "T:2,A:3:5:X,M:14" becomes "M:14,A:3:5:<stored name of 3>,T:2".
                if (!string.IsNullOrEmpty(result.Breakdown))
                {
                    var adjParts = new List<string>();
                    if (mainDays > 0) adjParts.Add($"M:{mainDays}");
                    foreach (var kvp in additionalDays)
                    {
                        var avName = employee.AdditionalVacations.FirstOrDefault(a => a.Id == kvp.Key)?.Name ?? "Дополнительный";
                        adjParts.Add($"A:{kvp.Key}:{kvp.Value}:{avName}");
                    }
                    if (travelDays > 0) adjParts.Add($"T:{travelDays}");

                    if (adjParts.Any()) result.Breakdown = string.Join(",", adjParts);
                }

                // After a successful insert the travel flag is set in the database and on the
                // object when T days were requested; only vacations are refreshed, then this
                // employee's UsedDays is reloaded for the vacation's start year, which may differ
                // from SelectedYear.
                if (_databaseService.AddVacation(result))
                {
                    if (travelDays > 0)
                    {
                        _databaseService.UpdateEmployeeTravelDaysUsed(employee.Id, true);
                        employee.TravelDaysUsed = true;
                    }

                    RefreshVacationsOnly();

                    employee.UsedDays = _databaseService.GetEmployeeUsedVacationDays(employee.Id, vacationYear);

                    await ShowMessage("Успех",
                        $"Отпуск успешно добавлен!\nПериод: {result.StartDate:dd.MM.yyyy} - {result.EndDate:dd.MM.yyyy}\nДлительность: {result.Duration} дней");
                }
                else
                {
                    await ShowMessage("Ошибка", "Не удалось добавить отпуск в базу данных.");
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", $"Не удалось обработать создание отпуска: {ex.Message}");
            }
        }

        /// <summary>
        /// Exceptions inside ProcessVacationUpdate are handled there; this catch covers creating
        /// and showing the dialog and reports no details.
        /// </summary>
        private async void EditVacation(Vacation vacation)
        {
            if (vacation == null) return;

            try
            {
                var dialog = new EditVacationDialog(vacation, Employees.ToList(), _databaseService.GetHolidays(), _databaseService.GetVacations());

                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        var result = dialog.GetVacation();
                        await ProcessVacationUpdate(vacation, result);
                    }
                }
            }
            catch
            {
                await ShowMessage("Ошибка", "Не удалось обновить отпуск");
            }
        }

        /// <summary>
        /// Mirrors ProcessVacationCreation with two differences: the edited record itself, matched
        /// by Id, is left out of the usage, travel and overlap checks so its old days are not
        /// counted against it, and after saving the travel flag is recomputed from stored vacations
        /// instead of only being set.
        /// </summary>
        private async Task ProcessVacationUpdate(Vacation vacation, Vacation result)
        {
            try
            {
                var employee = Employees.FirstOrDefault(e => e.Id == result.EmployeeId);
                if (employee == null) return;

                int vacationYear = result.StartDate.Year;

                int mainDays = 0;
                int travelDays = 0;
                var additionalDays = new Dictionary<int, int>();

                if (!string.IsNullOrEmpty(result.Breakdown))
                {
                    foreach (var part in result.Breakdown.Split(','))
                    {
                        var tokens = part.Split(':');
                        if (tokens.Length >= 2)
                        {
                            if (tokens[0] == "M") mainDays = int.Parse(tokens[1]);
                            else if (tokens[0] == "T") travelDays = int.Parse(tokens[1]);
                            else if (tokens[0] == "A" && tokens.Length >= 3) additionalDays[int.Parse(tokens[1])] = int.Parse(tokens[2]);
                        }
                    }
                }

                // Same fallback as on creation: a breakdown holding no main or additional part is
                // rebuilt from Type and Duration.
                if (mainDays == 0 && additionalDays.Count == 0 && result.Duration > 0)
                {
                    if (result.Type == VacationType.Main)
                    {
                        mainDays = result.Duration;
                        result.Breakdown = $"M:{result.Duration}";
                    }
                    else if (result.Type == VacationType.Additional)
                    {
                        var addId = result.AdditionalVacationId ?? 0;
                        var addName = result.Reason ?? "Дополнительный";
                        additionalDays[addId] = result.Duration;
                        result.Breakdown = $"A:{addId}:{result.Duration}:{addName}";
                    }
                }

                // Leaving out v.Id == result.Id is what lets an unchanged vacation pass its own
                // overlap check; it requires the dialog to return the edited vacation's Id.
                var employeeVacations = _databaseService.GetVacations().Where(v => v.EmployeeId == employee.Id && v.Id != result.Id).ToList();
                var yearVacations = employeeVacations.Where(v => v.StartDate.Year == vacationYear)
                    .ToList();

                int usedMain = 0;
                Dictionary<int, int> usedAdditional = new Dictionary<int, int>();
                foreach (var v in yearVacations)
                {
                    if (string.IsNullOrEmpty(v.Breakdown))
                    {
                        if (v.Type == VacationType.Main) usedMain += v.Duration;
                        else if (v.AdditionalVacationId != null)
                            usedAdditional[v.AdditionalVacationId.Value] = usedAdditional.GetValueOrDefault(v.AdditionalVacationId.Value) + v.Duration;
                    }
                    else
                    {
                        foreach (var part in v.Breakdown.Split(','))
                        {
                            var tokens = part.Split(':');
                            if (tokens.Length >= 2)
                            {
                                if (tokens[0] == "M") usedMain += int.Parse(tokens[1]);
                                else if (tokens[0] == "A" && tokens.Length >= 3)
                                    usedAdditional[int.Parse(tokens[1])] = usedAdditional.GetValueOrDefault(int.Parse(tokens[1])) + int.Parse(tokens[2]);
                            }
                        }
                    }
                }

                // Same main-day rule as on creation, with the edited record excluded. Example: 28
                // allowed and this record being the only one with 14 days gives usedMain 0, so a
                // 14-day edit passes.
                if (mainDays > 0 && (usedMain + mainDays) > employee.VacationDays)
                { await ShowMessage("Ошибка лимита", $"Недостаточно дней основного отпуска. Доступно: {employee.VacationDays - usedMain} дн."); return; }

                foreach (var kvp in additionalDays)
                {
                    var av = employee.AdditionalVacations.FirstOrDefault(a => a.Id == kvp.Key);
                    if (av == null) { await ShowMessage("Ошибка", $"Дополнительный отпуск с ID {kvp.Key} не найден у сотрудника."); return; }

                    int usedForAv = usedAdditional.GetValueOrDefault(kvp.Key);
                    if ((usedForAv + kvp.Value) > av.Days)
                    { await ShowMessage("Ошибка лимита", $"Недостаточно дней по доп. отпуску '{av.Name}'. Доступно: {av.Days - usedForAv} дн."); return; }
                }

                // Only other vacations of the start year are considered, so the edited vacation
                // may keep or gain travel days when no other one has them.
                bool travelUsedByOthers = yearVacations.Any(v => v.IncludesTravelDays);
                if (travelDays > 0 && travelUsedByOthers)
                { await ShowMessage("Ошибка", "Дни на дорогу уже использованы в другом отпуске."); return; }

                var conflictingVacations = employeeVacations
                    .Where(v =>
                        (result.StartDate >= v.StartDate && result.StartDate <= v.EndDate) ||
                        (result.EndDate >= v.StartDate && result.EndDate <= v.EndDate) ||
                        (result.StartDate <= v.StartDate && result.EndDate >= v.EndDate))
                    .ToList();

                if (conflictingVacations.Any())
                { await ShowMessage("Конфликт отпусков", "Выбранный период пересекается с существующим отпуском сотрудника."); return; }

                // Same canonical rewrite as on creation: M, then A parts with stored names, then
                // T.
                if (!string.IsNullOrEmpty(result.Breakdown))
                {
                    var adjParts = new List<string>();
                    if (mainDays > 0) adjParts.Add($"M:{mainDays}");
                    foreach (var kvp in additionalDays)
                    {
                        var avName = employee.AdditionalVacations.FirstOrDefault(a => a.Id == kvp.Key)?.Name ?? "Дополнительный";
                        adjParts.Add($"A:{kvp.Key}:{kvp.Value}:{avName}");
                    }
                    if (travelDays > 0) adjParts.Add($"T:{travelDays}");

                    if (adjParts.Any()) result.Breakdown = string.Join(",", adjParts);
                }

                // Copied onto the original object only after every check passed, so a rejected
                // edit leaves the shown vacation unchanged; the original object is the one saved.
                vacation.StartDate = result.StartDate;
                vacation.EndDate = result.EndDate;
                vacation.Duration = result.Duration;
                vacation.Type = result.Type;
                vacation.Reason = result.Reason;
                vacation.IncludesTravelDays = result.IncludesTravelDays;
                vacation.AdditionalVacationId = result.AdditionalVacationId;
                vacation.Breakdown = result.Breakdown;

                if (_databaseService.UpdateVacation(vacation))
                {
                    // UpdateTravelDaysUsed recomputes the flag from all stored vacations of that
                    // start year, so moving travel days onto or off this vacation sets or clears
                    // it.
                    UpdateTravelDaysUsed(employee, vacationYear);

                    RefreshVacationsOnly();
                    employee.UsedDays = _databaseService.GetEmployeeUsedVacationDays(employee.Id, vacationYear);

                    await ShowMessage("Успех", "Отпуск успешно обновлен.");
                }
                else
                {
                    await ShowMessage("Ошибка", "Не удалось обновить отпуск в базе данных.");
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", $"Не удалось обработать обновление отпуска: {ex.Message}");
            }
        }

        // Дни на дорогу пересчитываем по отпускам сотрудника за год: в базе и в списке сотрудников
        private void UpdateTravelDaysUsed(Employee employee, int year)
        {
            // The flag is true when at least one stored vacation of the employee starting in the
            // given year has IncludesTravelDays, and is written as false otherwise, clearing an
            // earlier true. Both the database and the in-memory employee are updated.
            bool travelDaysUsed = _databaseService.GetVacations()
                .Any(v => v.EmployeeId == employee.Id && v.IncludesTravelDays && v.StartDate.Year == year);
            _databaseService.UpdateEmployeeTravelDaysUsed(employee.Id, travelDaysUsed);
            employee.TravelDaysUsed = travelDaysUsed;
        }

        /// <summary>
        /// Asks for confirmation first. After a successful delete only vacations are refreshed,
        /// then UsedDays and the travel flag are recomputed for the deleted vacation's start year,
        /// so deleting the vacation that held the travel days clears the flag.
        /// </summary>
        private async void DeleteVacation(Vacation vacation)
        {
            if (vacation == null) return;

            try
            {
                // Show confirmation dialog
                var confirmDialog = new ConfirmDialog(
                    "Удаление отпуска",
                    $"Вы уверены, что хотите удалить отпуск сотрудника {vacation.EmployeeName}?\n" +
                    $"Период: {vacation.StartDate:dd.MM.yyyy} - {vacation.EndDate:dd.MM.yyyy}\n" +
                    $"Длительность: {vacation.Duration} дней");

                if (GetParentWindow() != null ? confirmDialog.ShowDialog() == true : false)
                {
                    if (confirmDialog.DialogResult == true)
                    {
                        // Delete vacation from database
                        if (_databaseService.DeleteVacation(vacation.Id))
                        {
                            // ПРОСТО обновляем только отпуска без полной перерисовки
                            RefreshVacationsOnly();

                            // Обновляем использованные дни для этого сотрудника
                            var vacationYear = vacation.StartDate.Year;
                            // Only an employee present in the displayed list gets its UsedDays and
                            // travel flag refreshed here.
                            var employee = Employees.FirstOrDefault(e => e.Id == vacation.EmployeeId);
                            if (employee != null)
                            {
                                employee.UsedDays = _databaseService.GetEmployeeUsedVacationDays(employee.Id, vacationYear);
                                UpdateTravelDaysUsed(employee, vacationYear);
                            }

                            await ShowMessage("Успех", $"Отпуск сотрудника {vacation.EmployeeName} успешно удален.");
                        }
                        else
                        {
                            await ShowMessage("Ошибка", "Не удалось удалить отпуск из базы данных.");
                        }
                    }
                }
            }
            catch
            {
                await ShowMessage("Ошибка", "Не удалось удалить отпуск");
            }
        }

        #endregion

        #region Calendar Operations

        /// <summary>
        /// Empty padding cells are ignored. The date is toggled in SelectedHolidays and the result
        /// mirrored on the day; raising CalendarDays then makes the view rebuild the grid, whose
        /// new days take IsSelected from SelectedHolidays again.
        /// </summary>
        private void ToggleDateSelection(CalendarDay day)
        {
            if (day == null || day.IsEmpty) return;

            if (SelectedHolidays.Contains(day.Date))
            {
                SelectedHolidays.Remove(day.Date);
            }
            else
            {
                SelectedHolidays.Add(day.Date);
            }

            day.IsSelected = SelectedHolidays.Contains(day.Date);
            OnPropertyChanged(nameof(CalendarDays));
        }

        /// <summary>
        /// Nothing happens with no selected dates. Each date is stored as its own Holiday with the
        /// shared comment; a date the database rejects is skipped without message.
        /// </summary>
        private void AddSelectedHolidays()
        {
            if (!SelectedHolidays.Any())
            {
                return;
            }
            // A blank comment is replaced before the loop so every stored holiday has one.
            if (string.IsNullOrWhiteSpace(NewHolidayComment))
            {
                NewHolidayComment = "Праздничный день";
            }

            // Добавляем каждый выбранный день с общим комментарием
            foreach (var selectedDate in SelectedHolidays)
            {
                var newHoliday = new Holiday
                {
                    Date = selectedDate,
                    Comment = NewHolidayComment
                };

                if (_databaseService.AddHoliday(newHoliday))
                {
                    Holidays.Add(newHoliday);
                }
            }
            // Replaces the items just added with the stored holidays of SelectedHolidayYear, so a
            // date in another year is saved but disappears from the list.
            LoadHolidays();

            // Selection and comment are cleared even when some inserts were rejected.
            ClearSelection();
            NewHolidayComment = string.Empty;
        }

        private void ClearSelection()
        {
            // Raising CalendarDays regenerates the grid with no day marked.
            SelectedHolidays.Clear();
            OnPropertyChanged(nameof(CalendarDays));
        }

        private void PreviousMonth()
        {
            // Example: month 1 of year Y becomes month 12 of Y−1. Each of the two setters raises
            // its own CalendarDays notification.
            if (SelectedCalendarMonth == 1)
            {
                SelectedCalendarMonth = 12;
                SelectedCalendarYear--;
            }
            else
            {
                SelectedCalendarMonth--;
            }
        }

        private void NextMonth()
        {
            // Example: month 12 of year Y becomes month 1 of Y+1.
            if (SelectedCalendarMonth == 12)
            {
                SelectedCalendarMonth = 1;
                SelectedCalendarYear++;
            }
            else
            {
                SelectedCalendarMonth++;
            }
        }

        private void DeleteHoliday(Holiday holiday)
        {
            // The row leaves Holidays only after the database delete succeeds; a failed or null
            // delete does nothing visible.
            if (holiday != null && _databaseService.DeleteHoliday(holiday.Id))
            {
                Holidays.Remove(holiday);
            }
        }

        /// <summary>
        /// The stored holiday is built from the dialog's date and comment; after a successful
        /// insert the year-filtered list is reloaded, so a holiday outside SelectedHolidayYear is
        /// saved but not shown.
        /// </summary>
        private async void AddHoliday()
        {
            try
            {
                var dialog = new AddHolidayDialog();
                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        var result = dialog.GetHoliday();
                        var holiday = new Holiday
                        {
                            Date = result.Date,
                            Comment = result.Comment
                        };

                        if (_databaseService.AddHoliday(holiday))
                        {
                            LoadHolidays();
                        }
                        else
                        {
                            await ShowMessage("Ошибка", "Ошибка при добавлении праздника в базу данных");
                        }
                    }
                }
            }
            catch
            {
                await ShowMessage("Ошибка", "Ошибка при добавлении праздника");
            }
        }

        /// <summary>
        /// Dialog values are put on the bound holiday before saving. Both outcomes reload from the
        /// database, so after a failed update the list again shows the stored values. Exceptions
        /// are swallowed without a message.
        /// </summary>
        private async void EditHoliday(Holiday holiday)
        {
            if (holiday == null) return;

            try
            {
                var dialog = new EditHolidayDialog(holiday);

                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        var result = dialog.GetHoliday();
                        holiday.Date = result.Date;
                        holiday.Comment = result.Comment;

                        if (_databaseService.UpdateHoliday(holiday))
                        {
                            LoadHolidays();
                        }
                        else
                        {
                            LoadHolidays(); // Возвращаем сохранённые дату и комментарий
                            await ShowMessage("Ошибка", "Ошибка при обновлении праздника в базе данных");
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors when editing holidays
            }
        }

        private async void EditVacationPercentage(VacationPercentage percentage)
        {
            if (percentage == null) return;

            // This returns before creating the dialog when no window is active. The dialog shows
            // the month for context and returns only the new percentage.
            if (GetParentWindow() == null) return;

            var dialog = new EditPercentageDialog(percentage.Month, percentage.Percentage);

            if (dialog.ShowDialog() == true)
            {
                if (dialog.DialogResult == true)
                {
                    // Получаем только процент
                    var newPercentage = dialog.GetPercentage();

                    // Обновляем только процент, название месяца остается неизменным
                    percentage.Percentage = newPercentage;

                    // The new percentage is set on the bound item before saving; on success the
                    // list is reloaded in month order and listeners are notified.
                    if (_databaseService.UpdateVacationPercentage(percentage))
                    {
                        LoadVacationPercentages();
                        // Уведомляем VacationBoard об изменении процентов
                        VacationPercentagesChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        await ShowMessage("Ошибка", "Ошибка при обновлении процента отпусков");
                    }
                }
            }
        }


        private void SaveCompanyData()
        {
            try
            {
                // This handler is not async, so the message task is discarded. ShowMessage blocks
                // inside ShowDialog before its first await, so the message still appears before
                // this method returns.
                if (!_databaseService.SaveCompanyData(CompanyData))
                {
                    _ = ShowMessage("Ошибка", "Ошибка при сохранении данных предприятия");
                }
            }
            catch
            {
                _ = ShowMessage("Ошибка", "Ошибка при сохранении данных предприятия");
            }
        }

        /// <summary>
        /// A blank name is ignored without message. On success the department is appended and the
        /// filter lists rebuilt, which resets all three filter selections to 'all'.
        /// </summary>
        private async void AddDepartment()
        {
            try
            {
                var dialog = new AddDepartmentDialog();
                if (GetParentWindow() != null ? dialog.ShowDialog() == true : false)
                {
                    if (dialog.DialogResult == true)
                    {
                        var departmentName = dialog.GetDepartmentName();
                        if (!string.IsNullOrWhiteSpace(departmentName))
                        {
                            var department = new Department
                            {
                                Name = departmentName,
                                Positions = new ObservableCollection<Position>()
                            };

                            if (_databaseService.AddDepartment(department))
                            {
                                Departments.Add(department);
                                InitializeFilteredCollections();
                            }
                            else
                            {
                                await ShowMessage("Ошибка", "Ошибка при добавлении отдела в базу данных");
                            }
                        }
                    }
                }
            }
            catch
            {
                await ShowMessage("Ошибка", "Ошибка при добавлении отдела");
            }
        }

        private async void AddPositionToDepartment(Department department)
        {
            // The department arrives as command parameter; null is logged and the method returns.
            // This dialog is shown even when no window is active, with a null Owner. Console
            // output traces each branch.
            System.Console.WriteLine("=== AddPositionToDepartment вызван ===");
            System.Console.WriteLine("Department: " + (department != null ? department.Name : "NULL"));

            if (department == null)
            {
                System.Console.WriteLine("Department is NULL!");
                return;
            }

            try
            {
                var dialog = new AddPositionDialog();
                dialog.Owner = GetParentWindow();

                if (dialog.ShowDialog() == true)
                {
                    if (dialog.DialogResult == true)
                    {
                        var result = dialog.GetPosition();

                        System.Console.WriteLine("Создаем должность: " + result.Name);
                        var position = new Position
                        {
                            Name = result.Name,
                            VacationDays = result.VacationDays,
                            DepartmentId = department.Id,
                            ShiftCount = result.ShiftCount
                        };

                        if (_databaseService.AddPosition(position))
                        {
                            // Appending to the department's own Positions updates views bound to
                            // it without a full reload; the filter lists are rebuilt so the new
                            // name can be filtered on.
                            department.Positions.Add(position);
                            InitializeFilteredCollections();
                            await ShowMessage("Успех", "Должность '" + result.Name + "' добавлена");
                            System.Console.WriteLine("Должность добавлена!");
                        }
                        else
                        {
                            System.Console.WriteLine("Ошибка при добавлении в БД!");
                            await ShowMessage("Ошибка", "Ошибка при добавлении должности в базу данных");
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("Диалог отменен");
                    }
                }
                else
                {
                    System.Console.WriteLine("Диалог отменен");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Исключение: " + ex.Message);
                await ShowMessage("Ошибка", "Ошибка при добавлении должности: " + ex.Message);
            }
        }

        private async void DeleteDepartment(Department department)
        {
            if (department == null) return;

            // The confirmation result alone decides. On success the department leaves Departments
            // and the filter lists are rebuilt; employees and vacations already loaded are not
            // reloaded.
            var confirmDialog = new ConfirmDialog(
                "Удаление отдела",
                "Вы уверены, что хотите удалить отдел '" + department.Name + "'?\nВсе должности в этом отделе также будут удалены.");

            confirmDialog.Owner = GetParentWindow();

            if (confirmDialog.ShowDialog() == true)
            {
                if (_databaseService.DeleteDepartment(department.Id))
                {
                    Departments.Remove(department);
                    InitializeFilteredCollections();
                    await ShowMessage("Успех", "Отдел '" + department.Name + "' удален");
                }
                else
                {
                    await ShowMessage("Ошибка", "Не удалось удалить отдел");
                }
            }
        }

        private async void DeletePosition(Position position)
        {
            // Null is logged and ignored. After a confirmed, successful delete the position is
            // removed from the first department whose Positions contains this object, and the
            // search stops there.
            System.Console.WriteLine("DeletePosition вызван! Position: " + position?.Name);

            if (position == null)
            {
                System.Console.WriteLine("Position is null!");
                return;
            }

            var confirmDialog = new ConfirmDialog(
                "Удаление должности",
                "Вы уверены, что хотите удалить должность '" + position.Name + "'?");

            confirmDialog.Owner = GetParentWindow();

            if (confirmDialog.ShowDialog() == true)
            {
                if (_databaseService.DeletePosition(position.Id))
                {
                    foreach (var department in Departments)
                    {
                        if (department.Positions.Contains(position))
                        {
                            department.Positions.Remove(position);
                            break;
                        }
                    }
                    InitializeFilteredCollections();
                    await ShowMessage("Успех", "Должность '" + position.Name + "' удалена");
                    System.Console.WriteLine("Должность '" + position.Name + "' удалена");
                }
                else
                {
                    await ShowMessage("Ошибка", "Не удалось удалить должность");
                    System.Console.WriteLine("Ошибка при удалении должности");
                }
            }
            else
            {
                System.Console.WriteLine("Удаление отменено пользователем");
            }
        }

        private async void EditDepartment(Department department)
        {
            if (department == null) return;

            try
            {
                // A blank new name does nothing, an unchanged one shows an information message.
                // The name is set on the object before the update so the service receives it.
                var dialog = AddDepartmentDialog.CreateEditDialog(department.Name);
                var parentWindow = GetParentWindow();
                if (parentWindow != null)
                {
                    dialog.Owner = parentWindow;
                }

                if (dialog.ShowDialog() == true)
                {
                    if (dialog.DialogResult == true)
                    {
                        var newName = dialog.GetDepartmentName();
                        if (!string.IsNullOrWhiteSpace(newName) && newName != department.Name)
                        {
                            var oldName = department.Name;
                            department.Name = newName;

                            if (_databaseService.UpdateDepartment(department))
                            {
                                // A successful rename reloads everything, including the filter
                                // lists built from department names.
                                RefreshData();
                                await ShowMessage("Успех", "Отдел успешно переименован в '" + newName + "'");
                            }
                            else
                            {
                                // Имя не сохранено: показываем прежнее
                                department.Name = oldName;
                                await ShowMessage("Ошибка", "Не удалось обновить отдел в базе данных");
                            }
                        }
                        else if (newName == department.Name)
                        {
                            await ShowMessage("Информация", "Название отдела не изменилось");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", "Ошибка при редактировании отдела: " + ex.Message);
            }
        }

        private async void EditPosition(Position position)
        {
            if (position == null) return;

            try
            {
                // Old name, vacation days and shift count are kept to restore the object when the
                // update fails. After a successful update the position's Shifts are reloaded from
                // the database, and if ShiftCount changed, every stored employee of the position
                // gets the new PositionShiftCount before the full reload.
                var dialog = new AddPositionDialog();
                dialog.Title = "Редактировать должность";
                dialog.SetPositionData(position.Name, position.VacationDays, position.ShiftCount);

                var parentWindow = GetParentWindow();
                if (parentWindow != null)
                {
                    dialog.Owner = parentWindow;
                }

                if (dialog.ShowDialog() == true)
                {
                    if (dialog.DialogResult == true)
                    {
                        var result = dialog.GetPosition();

                        var oldName = position.Name;
                        var oldVacationDays = position.VacationDays;
                        var oldShiftCount = position.ShiftCount;

                        position.Name = result.Name;
                        position.VacationDays = result.VacationDays;
                        position.ShiftCount = result.ShiftCount;

                        if (_databaseService.UpdatePosition(position))
                        {
                            // ВАЖНО: обновляем смены для должности - перезагружаем их из БД
                            var updatedShifts = _databaseService.GetShiftsByPosition(position.Id);
                            position.Shifts.Clear();
                            foreach (var shift in updatedShifts)
                            {
                                position.Shifts.Add(shift);
                            }

                            // ВАЖНО: обновляем PositionShiftCount для всех сотрудников этой должности
                            if (oldShiftCount != position.ShiftCount)
                            {
                                // Employees are taken from the database rather than the filtered
                                // grid, so hidden employees are updated too.
                                var employees = _databaseService.GetEmployees().Where(e => e.PositionId == position.Id).ToList();
                                foreach (var employee in employees)
                                {
                                    employee.PositionShiftCount = position.ShiftCount;
                                    _databaseService.UpdateEmployee(employee);
                                }
                            }

                            // RefreshData reloads all collections and filter lists;
                            // UpdateVacationBoardFilters then calls RefreshData on a VacationBoard
                            // found in the main window.
                            RefreshData();
                            InitializeFilteredCollections();

                            // Обновляем фильтры в VacationBoard если смены изменились
                            UpdateVacationBoardFilters();

                            await ShowMessage("Успех", "Должность '" + position.Name + "' успешно обновлена");
                        }
                        else
                        {
                            position.Name = oldName;
                            position.VacationDays = oldVacationDays;
                            position.ShiftCount = oldShiftCount;

                            await ShowMessage("Ошибка", "Не удалось обновить должность в базе данных");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", "Ошибка при редактировании должности: " + ex.Message);
            }
        }

        /// <summary>
        /// Обновляет фильтры VacationBoard после изменения должности
        /// </summary>
        private void UpdateVacationBoardFilters()
        {
            // Takes the first open MainWindow and searches its visual tree for a VacationBoard;
            // when either is missing nothing happens, and an exception is only written to the
            // console.
            try
            {
                var mainWindow = System.Windows.Application.Current.Windows
                    .OfType<MainWindow>()
                    .FirstOrDefault();

                if (mainWindow != null)
                {
                    var vacationBoard = FindVisualChild<VacationBoard>(mainWindow);
                    if (vacationBoard != null)
                    {
                        vacationBoard.RefreshData();
                        System.Console.WriteLine("VacationBoard обновлен после изменения должности");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("UpdateVacationBoardFilters error: " + ex.Message);
            }
        }

        // Поиск дочернего элемента заданного типа в визуальном дереве
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first pre-order search: each child is tested before its descendants, so the
            // first match in tree order wins; null when nothing matches.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    return found;
                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        internal void InitializeFilteredCollections()
        {
            // Rebuilds the three filter lists from the database and resets each selection to its
            // 'all' value. The department reset comes first; if it changes the value, its setter
            // cascades into the position and shift lists and both grids before those lists are
            // rebuilt again here.
            InitializeDepartmentFilters();
            InitializePositionFilters();
            InitializeShiftFilters();
        }

        private void InitializeDepartmentFilters()
        {
            // The list keeps its instance and gets the sentinel first; duplicate department names
            // are added once.
            DepartmentsForFilter.Clear();
            DepartmentsForFilter.Add("Все отделы");

            var departments = _databaseService.GetDepartments();
            foreach (var department in departments)
            {
                if (!DepartmentsForFilter.Contains(department.Name))
                {
                    DepartmentsForFilter.Add(department.Name);
                }
            }
            // Коллекция пересоздана, сбрасываем фильтр в "Все отделы"
            SelectedDepartmentFilter = "Все отделы";

            System.Console.WriteLine($"InitializeDepartmentFilters: loaded {DepartmentsForFilter.Count} departments, Selected = {SelectedDepartmentFilter}");
        }

        private void InitializePositionFilters()
        {
            PositionsForFilter.Clear();
            PositionsForFilter.Add("Все должности");

            // Positions keep the order the database returned; only the shift list below is sorted.
            var allPositions = _databaseService.GetPositions();
            foreach (var position in allPositions)
            {
                if (!PositionsForFilter.Contains(position.Name))
                {
                    PositionsForFilter.Add(position.Name);
                }
            }
            // Сбрасываем выбор на "Все должности"
            SelectedPositionFilter = "Все должности";

            System.Console.WriteLine($"InitializePositionFilters: loaded {PositionsForFilter.Count} positions, Selected = {SelectedPositionFilter}");
        }

        private void InitializeShiftFilters()
        {
            ShiftsForFilter.Clear();
            ShiftsForFilter.Add("Все смены");

            var allShifts = _databaseService.GetShifts();
            // Shift names are made distinct and sorted with the default string comparer before
            // they follow the sentinel.
            var uniqueShifts = allShifts
                .Select(s => s.Name)
                .Distinct()
                .OrderBy(name => name);

            foreach (var shiftName in uniqueShifts)
            {
                if (!ShiftsForFilter.Contains(shiftName))
                {
                    ShiftsForFilter.Add(shiftName);
                }
            }
            // Сбрасываем выбор на "Все смены"
            SelectedShiftFilter = "Все смены";

            System.Console.WriteLine($"InitializeShiftFilters: loaded {ShiftsForFilter.Count} shifts, Selected = {SelectedShiftFilter}");
        }

        private void UpdateFilteredPositions()
        {
            // With a specific department, its positions come from the departments read fresh from
            // the database and matched by name; an unknown name leaves only the sentinel. If the
            // current position filter is missing from the new list it is reset, and that setter
            // runs its own shift update and re-filtering.
            PositionsForFilter.Clear();
            PositionsForFilter.Add("Все должности");

            // Получаем должности для выбранного отдела
            IEnumerable<Position> positionsToAdd;
            if (SelectedDepartmentFilter == "Все отделы" || string.IsNullOrEmpty(SelectedDepartmentFilter))
            {
                positionsToAdd = _databaseService.GetPositions();
            }
            else
            {
                var department = _databaseService.GetDepartments().FirstOrDefault(d => d.Name == SelectedDepartmentFilter);
                positionsToAdd = department?.Positions ?? new ObservableCollection<Position>();
            }

            foreach (var position in positionsToAdd)
            {
                if (!PositionsForFilter.Contains(position.Name))
                {
                    PositionsForFilter.Add(position.Name);
                }
            }

            // Сбрасываем выбор должности если выбранная должность не входит в новый список
            if (!PositionsForFilter.Contains(SelectedPositionFilter))
            {
                SelectedPositionFilter = "Все должности";
            }
        }

        private void UpdateFilteredShifts()
        {
            // Narrows in two stages: first to shifts whose PositionId belongs to the selected
            // department, then to the position whose name matches the position filter. Example: a
            // department with positions 4 and 7 and a filter naming 7 leaves only the shifts of 7.
            // Names are deduplicated but not sorted here.
            ShiftsForFilter.Clear();
            ShiftsForFilter.Add("Все смены");

            // Получаем смены для выбранного отдела и должности
            IEnumerable<Shift> shiftsToAdd = _databaseService.GetShifts();

            // Если выбран конкретный отдел, фильтруем смены по должностям этого отдела
            if (SelectedDepartmentFilter != "Все отделы" && !string.IsNullOrEmpty(SelectedDepartmentFilter))
            {
                var department = _databaseService.GetDepartments().FirstOrDefault(d => d.Name == SelectedDepartmentFilter);
                if (department != null)
                {
                    var positionIds = department.Positions.Select(p => p.Id);
                    shiftsToAdd = shiftsToAdd.Where(s => positionIds.Contains(s.PositionId));
                }
            }

            // Если выбрана конкретная должность, фильтруем по ней
            if (SelectedPositionFilter != "Все должности" && !string.IsNullOrEmpty(SelectedPositionFilter))
            {
                // Found by name among all positions, so with duplicate names the first one the
                // database returns is used, whatever its department.
                var position = _databaseService.GetPositions().FirstOrDefault(p => p.Name == SelectedPositionFilter);
                if (position != null)
                {
                    shiftsToAdd = shiftsToAdd.Where(s => s.PositionId == position.Id);
                }
            }

            foreach (var shift in shiftsToAdd.Select(s => s.Name).Distinct())
            {
                if (!ShiftsForFilter.Contains(shift))
                {
                    ShiftsForFilter.Add(shift);
                }
            }

            // Сбрасываем выбор смены если выбранная смена не входит в новый список
            if (!ShiftsForFilter.Contains(SelectedShiftFilter))
            {
                // Resetting here runs the shift setter, which re-filters both grids once more.
                SelectedShiftFilter = "Все смены";
            }
        }

        private void FilterEmployees()
        {
            // Starts from all stored employees and narrows by department, position and shift via
            // equality with the employee's display strings, then by a case-insensitive name
            // search. In demo mode the cap of 20 is taken after filtering, so up to 20 matching
            // employees show. This sets neither UsedDays nor PositionShiftCount as LoadEmployees
            // does.
            var allEmployees = _databaseService.GetEmployees().AsEnumerable();

            // Применяем фильтр по выбранному отделу
            if (!string.IsNullOrEmpty(SelectedDepartmentFilter) && SelectedDepartmentFilter != "Все отделы")
            {
                allEmployees = allEmployees.Where(e => e.Department == SelectedDepartmentFilter);
            }

            // Применяем фильтр по выбранной должности
            if (!string.IsNullOrEmpty(SelectedPositionFilter) && SelectedPositionFilter != "Все должности")
            {
                allEmployees = allEmployees.Where(e => e.Position == SelectedPositionFilter);
            }

            // Применяем фильтр по выбранной смене
            if (!string.IsNullOrEmpty(SelectedShiftFilter) && SelectedShiftFilter != "Все смены")
            {
                allEmployees = allEmployees.Where(e => e.Shift == SelectedShiftFilter);
            }

            // Применяем поиск по имени
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                allEmployees = allEmployees.Where(e =>
                    e.Name != null && e.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Проверяем лицензию - если нет лицензии, ограничиваем количество сотрудников
            if (!_licenseManager.IsLicenseValid())
            {
                // Ограничиваем отображение 20 сотрудниками в демо-версии
                allEmployees = allEmployees.Take(DEMO_EMPLOYEE_LIMIT);
            }

            // Обновляем коллекцию Employees
            Employees.Clear();
            // The query is lazy; it runs here while Employees is refilled, reading the current
            // filter values.
            foreach (var employee in allEmployees)
            {
                Employees.Add(employee);
            }
        }

        private void FilterVacations()
        {
            // Search text is lower-cased invariantly and matched against personnel number, name,
            // position, department and shift; a null field never matches. Department, position and
            // shift filters then compare the vacation's display strings.
            var allVacations = _databaseService.GetVacations().AsEnumerable();

            // Применяем поиск по тексту
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var searchLower = SearchText.ToLowerInvariant();
                allVacations = allVacations.Where(v =>
                    (v.EmployeePersonnelNumber?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                    (v.EmployeeName?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                    (v.Position?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                    (v.Department?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                    (v.Shift?.ToLowerInvariant().Contains(searchLower) ?? false));
            }

            // Применяем фильтр по отделу
            if (!string.IsNullOrEmpty(SelectedDepartmentFilter) && SelectedDepartmentFilter != "Все отделы")
            {
                allVacations = allVacations.Where(v => v.Department == SelectedDepartmentFilter);
            }

            // Применяем фильтр по должности
            if (!string.IsNullOrEmpty(SelectedPositionFilter) && SelectedPositionFilter != "Все должности")
            {
                allVacations = allVacations.Where(v => v.Position == SelectedPositionFilter);
            }

            // Применяем фильтр по смене
            if (!string.IsNullOrEmpty(SelectedShiftFilter) && SelectedShiftFilter != "Все смены")
            {
                allVacations = allVacations.Where(v => v.Shift == SelectedShiftFilter);
                System.Console.WriteLine($"Фильтр по смене: '{SelectedShiftFilter}', найдено {allVacations.Count()} записей");
            }

            // Применяем фильтр по году
            if (SelectedYear.GetValueOrDefault() != 0)
            {
                // A vacation is kept when its start or end year equals the selected one or it
                // spans that year. Example: a vacation starting in Y and ending in Y+1 shows for
                // both Y and Y+1.
                allVacations = allVacations.Where(v =>
                    (v.StartDate.Year == SelectedYear) ||
                    (v.EndDate.Year == SelectedYear) ||
                    (v.StartDate.Year <= SelectedYear && v.EndDate.Year >= SelectedYear));
            }

            // Обновляем коллекцию Vacations
            Vacations.Clear();
            foreach (var vacation in allVacations)
            {
                Vacations.Add(vacation);
            }
        }

        private void FilterHolidays()
        {
            // Same year rule as LoadHolidays but without a catch, so a database error propagates
            // to the setter that called it.
            IEnumerable<Holiday> allHolidays = _databaseService.GetHolidays();

            // Применяем фильтр по году
            if (SelectedHolidayYear.GetValueOrDefault() != 0)
            {
                allHolidays = allHolidays.Where(h => h.Date.Year == SelectedHolidayYear);
            }

            // Обновляем коллекцию Holidays
            Holidays.Clear();
            foreach (var holiday in allHolidays)
            {
                Holidays.Add(holiday);
            }
        }

        internal void RefreshVacationsOnly()
        {
            // Same filtering as FilterVacations except that SearchText is ignored. It runs after a
            // vacation is added, edited or deleted and when SelectedYear is cleared, so a search
            // typed earlier no longer narrows the list after those actions.
            var allVacations = _databaseService.GetVacations().AsEnumerable();

            // Применяем текущие фильтры
            if (!string.IsNullOrEmpty(SelectedDepartmentFilter) && SelectedDepartmentFilter != "Все отделы")
            {
                allVacations = allVacations.Where(v => v.Department == SelectedDepartmentFilter);
            }

            if (!string.IsNullOrEmpty(SelectedPositionFilter) && SelectedPositionFilter != "Все должности")
            {
                allVacations = allVacations.Where(v => v.Position == SelectedPositionFilter);
            }

            // Применяем фильтр по смене
            if (!string.IsNullOrEmpty(SelectedShiftFilter) && SelectedShiftFilter != "Все смены")
            {
                allVacations = allVacations.Where(v => v.Shift == SelectedShiftFilter);
                System.Console.WriteLine($"RefreshVacationsOnly - фильтр по смене: '{SelectedShiftFilter}', найдено {allVacations.Count()} записей");
            }

            if (SelectedYear.GetValueOrDefault() != 0)
            {
                allVacations = allVacations.Where(v =>
                    (v.StartDate.Year == SelectedYear) ||
                    (v.EndDate.Year == SelectedYear) ||
                    (v.StartDate.Year <= SelectedYear && v.EndDate.Year >= SelectedYear));
            }

            // Обновляем коллекцию Vacations
            Vacations.Clear();
            foreach (var vacation in allVacations)
            {
                Vacations.Add(vacation);
            }
        }

        private void RefreshData()
        {
            // Сохраняем текущий выбранный год перед обновлением
            var currentSelectedYear = SelectedYear;

            // LoadData resets SelectedYear to next year, so the current value is saved first and
            // restored afterwards; the restore re-filters vacations and reloads UsedDays only when
            // it differs. InitializeFilteredCollections then resets all filters to 'all'.
            LoadData();
            InitializeFilteredCollections();

            // Восстанавливаем выбранный год после обновления данных
            SelectedYear = currentSelectedYear;

            // Обновляем PositionShiftCount для всех сотрудников после загрузки
            foreach (var employee in Employees)
            {
                // PositionShiftCount of every displayed employee is overwritten from its current
                // position, 1 when the position is not found, even when the stored value was
                // non-zero.
                var position = _databaseService.GetPosition(employee.PositionId);
                employee.PositionShiftCount = position?.ShiftCount ?? 1;
            }
        }

        #endregion

        #region Calendar Generation

        private ObservableCollection<CalendarDay> GenerateCalendarDays()
        {
            // Builds a Sunday-first grid: DayOfWeek is 0 for Sunday, so a month starting on a
            // Wednesday gets 3 empty cells before day 1. The month's days follow with no trailing
            // padding. Runs on each read of CalendarDays, so every notification yields new
            // CalendarDay objects.
            var days = new ObservableCollection<CalendarDay>();

            var firstDayOfMonth = new DateTime(SelectedCalendarYear, SelectedCalendarMonth, 1);
            // The first day of the next month minus one day gives the month length, e.g. 28 or 29
            // for February.
            var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);

            // Добавляем пустые дни в начале
            int startDay = (int)firstDayOfMonth.DayOfWeek;
            for (int i = 0; i < startDay; i++)
            {
                days.Add(new CalendarDay { IsEmpty = true });
            }

            // Добавляем дни текущего месяца
            for (int day = 1; day <= lastDayOfMonth.Day; day++)
            {
                var date = new DateTime(SelectedCalendarYear, SelectedCalendarMonth, day);
                // IsSelected is looked up in SelectedHolidays so picks survive regeneration;
                // Saturday and Sunday are flagged as weekend.
                days.Add(new CalendarDay
                {
                    Date = date,
                    IsSelected = SelectedHolidays.Contains(date),
                    IsWeekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday
                });
            }

            return days;
        }
        #endregion

        #region Helper Methods

        private async Task ShowMessage(string title, string message)
        {
            // Completes synchronously: with an active window a modal MessageDialog owned by it is
            // shown, otherwise a standard MessageBox; the await on a completed task only makes the
            // method awaitable, and callers resume after the user closes the message.
            var dialog = new MessageDialog(title, message);

            var parent = GetParentWindow();
            if (parent != null)
            {
                dialog.Owner = parent;
                dialog.ShowDialog(); // ← Синхронный показ в контексте окна
            }
            else
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }

            await Task.CompletedTask;
        }

        private Window? GetParentWindow()
        {
            // Returns the first open window that currently has focus, or null when the application
            // is in the background; most handlers then skip their dialog.
            return Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.IsActive);
        }

        #endregion

        #region Excel Export Methods

        private async void ExportToT7()
        {
            // Sequence: license guard for direct calls that bypass CanExecute, collect employees
            // with vacations in the selected year, show the summary that can cancel, ask for a
            // path (null on cancel), write the workbook, then offer to open it through the shell.
            if (!_licenseManager.IsLicenseValid())
            {
                await ShowMessage("Ограничение демо-версии", 
                    "Экспорт в форму Т-7 доступен только в полной версии.\n\n" +
                    "Для снятия ограничений приобретите лицензию.");
                return;
            }

            try
            {
                var employeesWithVacations = GetEmployeesWithVacations();
                if (!employeesWithVacations.Any())
                {
                    await ShowMessage("Информация", "Нет сотрудников с запланированными отпусками для экспорта.");
                    return;
                }
                // A cancelled summary or file dialog ends the export without any further message.
                if (!await ShowVacationInfoDialog(employeesWithVacations))
                {
                    return; // Пользователь отменил экспорт
                }

                var filePath = await SaveFileDialog();
                if (string.IsNullOrEmpty(filePath))
                    return;

                // Any exception while building or saving the workbook reaches the outer catch and
                // is shown with its message.
                await CreateT7ExcelFile(filePath, employeesWithVacations);

                // A plain MessageBox is used here because a Yes/No answer is needed and
                // ShowMessage offers only OK.
                var result = MessageBox.Show(
                    "Форма Т-7 успешно сохранена:\n" +
                    Path.GetFileName(filePath) + "\n\n" +
                    "Открыть документ?",
                    "Успех",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute lets the operating system open the .xlsx with its
                        // associated program; a failure only shows a warning.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = filePath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "Не удалось открыть файл: " + ex.Message,
                            "Ошибка",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Ошибка", "Не удалось создать форму Т-7: " + ex.Message);
            }
        }

        private List<Employee> GetEmployeesWithVacations()
        {
            // Works on the displayed Employees and Vacations, so current filters and the demo cap
            // limit the export. An employee qualifies when one of its vacations starts or ends in
            // SelectedYear; with no year selected nothing qualifies and the export reports that
            // there is nothing to export.
            var currentYear = SelectedYear;
            return Employees.Where(employee =>
                Vacations.Any(v => v.EmployeeId == employee.Id &&
                    ((currentYear.HasValue && v.StartDate.Year == currentYear.Value) ||
                     (currentYear.HasValue && v.EndDate.Year == currentYear.Value))))
                .ToList();
        }

        private async Task<string> SaveFileDialog()
        {
            // Suggests a file name containing the selected year; returns null on cancel or any
            // exception. It contains no await and runs synchronously.
            try
            {
                var saveFileDialog = new SaveFileDialog
                {
                    Title = "Сохранить форму Т-7",
                    Filter = "Excel файлы (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = $"График_отпусков_Т-7_{SelectedYear}"
                };

                return saveFileDialog.ShowDialog() == true ? saveFileDialog.FileName : null;
            }
            catch
            {
                return null;
            }
        }

        private async Task<bool> ShowVacationInfoDialog(List<Employee> employeesWithVacations)
        {
            // Builds a text report for the selected year: employees with no vacation, those with
            // days left, those over their limit, and totals, then lets the user continue or
            // cancel. Any exception returns true, so the export goes on without the report.
            try
            {
                var currentYear = SelectedYear;

                // Формируем подробную информацию
                var infoBuilder = new StringBuilder();
                // With no year selected the null year interpolates as an empty string in the
                // heading.
                infoBuilder.AppendLine($"Информация об отпусках за {currentYear} год:");
                infoBuilder.AppendLine();

                // 1. Сотрудники БЕЗ отпусков
                var employeesWithoutVacations = Employees.Where(e => !employeesWithVacations.Contains(e)).ToList();
                if (employeesWithoutVacations.Any())
                {
                    infoBuilder.AppendLine("❌ Сотрудники БЕЗ запланированных отпусков:");
                    // Listings are capped at 15 names with a count of the rest; the over-limit
                    // list below shows at most 10 and no count.
                    foreach (var emp in employeesWithoutVacations.Take(15))
                    {
                        infoBuilder.AppendLine($"   • {emp.Name} ({emp.Department} - {emp.Position})");
                    }
                    if (employeesWithoutVacations.Count > 15)
                        infoBuilder.AppendLine($"   ... и еще {employeesWithoutVacations.Count - 15} сотрудников");
                    infoBuilder.AppendLine();
                }

                // 2. Сотрудники, которые использовали НЕ ВСЕ дни отпуска
                var employeesWithUnusedVacation = new List<(Employee employee, int usedDays, int totalDays, int remainingDays)>();
                foreach (var employee in employeesWithVacations)
                {
                    // Used days sum the whole Duration of each vacation starting or ending in the
                    // year; a vacation crossing the year boundary counts fully in both years.
                    var usedDays = Vacations
                        .Where(v => v.EmployeeId == employee.Id &&
                            ((currentYear.HasValue && v.StartDate.Year == currentYear.Value) ||
                             (currentYear.HasValue && v.EndDate.Year == currentYear.Value)))
                        .Sum(v => v.Duration);

                    // Example: VacationDays 28 and additional vacations of 3 and 4 give 35; with
                    // 30 used, 5 remain and the employee is listed.
                    var totalAvailable = employee.VacationDays + employee.AdditionalVacations.Sum(a => a.Days);
                    var remainingDays = totalAvailable - usedDays;

                    if (remainingDays > 0)
                    {
                        employeesWithUnusedVacation.Add((employee, usedDays, totalAvailable, remainingDays));
                    }
                }

                if (employeesWithUnusedVacation.Any())
                {
                    infoBuilder.AppendLine("⚠️ Сотрудники, которые использовали НЕ ВСЕ дни отпуска:");
                    foreach (var item in employeesWithUnusedVacation.Take(15))
                    {
                        infoBuilder.AppendLine($"   • {item.employee.Name} ({item.employee.Department}): {item.usedDays}/{item.totalDays} дней (осталось {item.remainingDays} дней)");
                    }
                    if (employeesWithUnusedVacation.Count > 15)
                        infoBuilder.AppendLine($"   ... и еще {employeesWithUnusedVacation.Count - 15} сотрудников");
                    infoBuilder.AppendLine();
                }

                // 3. Сотрудники, которые ПРЕВЫСИЛИ лимит
                var employeesOverLimit = new List<(Employee employee, int usedDays, int totalDays, int overDays)>();
                foreach (var employee in employeesWithVacations)
                {
                    var usedDays = Vacations
                        .Where(v => v.EmployeeId == employee.Id &&
                            ((currentYear.HasValue && v.StartDate.Year == currentYear.Value) ||
                             (currentYear.HasValue && v.EndDate.Year == currentYear.Value)))
                        .Sum(v => v.Duration);

                    var totalAvailable = employee.VacationDays + employee.AdditionalVacations.Sum(a => a.Days);
                    // Same totals, reversed: 40 used of 35 gives 5 days over.
                    var overDays = usedDays - totalAvailable;

                    if (overDays > 0)
                    {
                        employeesOverLimit.Add((employee, usedDays, totalAvailable, overDays));
                    }
                }

                if (employeesOverLimit.Any())
                {
                    infoBuilder.AppendLine("🚨 Сотрудники, которые ПРЕВЫСИЛИ лимит дней отпуска:");
                    foreach (var item in employeesOverLimit.Take(10))
                    {
                        infoBuilder.AppendLine($"   • {item.employee.Name} ({item.employee.Department}): {item.usedDays}/{item.totalDays} дней (превышение {item.overDays} дней)");
                    }
                    infoBuilder.AppendLine();
                }

                // Статистика всего
                var totalEmployeesWithVacations = employeesWithVacations.Count;
                // Totals are taken only over employees that have vacations, so the available-days
                // sum and the remainder leave out employees without any vacation.
                var totalVacations = employeesWithVacations.Sum(e => Vacations.Count(v => v.EmployeeId == e.Id &&
                    ((currentYear.HasValue && v.StartDate.Year == currentYear.Value) ||
                     (currentYear.HasValue && v.EndDate.Year == currentYear.Value))));

                var totalUsedDays = employeesWithVacations.Sum(e => Vacations
                    .Where(v => v.EmployeeId == e.Id &&
                        ((currentYear.HasValue && v.StartDate.Year == currentYear.Value) ||
                         (currentYear.HasValue && v.EndDate.Year == currentYear.Value)))
                    .Sum(v => v.Duration));

                var totalAvailableDays = employeesWithVacations.Sum(e => e.VacationDays + e.AdditionalVacations.Sum(a => a.Days));

                infoBuilder.AppendLine("📊 ОБЩАЯ СТАТИСТИКА:");
                infoBuilder.AppendLine($"   • Всего сотрудников в системе: {Employees.Count}");
                infoBuilder.AppendLine($"   • Сотрудников с отпусками: {totalEmployeesWithVacations}");
                infoBuilder.AppendLine($"   • Сотрудников БЕЗ отпусков: {employeesWithoutVacations.Count}");
                infoBuilder.AppendLine($"   • Сотрудников с неиспользованными днями: {employeesWithUnusedVacation.Count}");
                infoBuilder.AppendLine($"   • Сотрудников с превышением лимита: {employeesOverLimit.Count}");
                infoBuilder.AppendLine($"   • Всего запланированных отпусков: {totalVacations}");
                infoBuilder.AppendLine($"   • Использовано дней отпуска: {totalUsedDays}");
                infoBuilder.AppendLine($"   • Всего доступных дней: {totalAvailableDays}");
                infoBuilder.AppendLine($"   • Остаток дней: {totalAvailableDays - totalUsedDays}");
                infoBuilder.AppendLine();

                if (employeesWithoutVacations.Any() || employeesWithUnusedVacation.Any() || employeesOverLimit.Any())
                {
                    infoBuilder.AppendLine("💡 ВНИМАНИЕ: Перед экспортом рекомендуется:");
                    if (employeesWithoutVacations.Any())
                        infoBuilder.AppendLine("   • Запланировать отпуска для сотрудников без отпусков");
                    if (employeesWithUnusedVacation.Any())
                        infoBuilder.AppendLine("   • Использовать оставшиеся дни отпуска");
                    if (employeesOverLimit.Any())
                        infoBuilder.AppendLine("   • Исправить превышение лимита дней отпуска");
                    infoBuilder.AppendLine();
                }

                infoBuilder.AppendLine("Продолжить экспорт в Excel?");

                // Показываем кастомный диалог
                var dialog = new VacationInfoDialog(infoBuilder.ToString());
                var parent = GetParentWindow();
                if (parent != null)
                {
                    dialog.Owner = parent;
                    // With an owner window the custom dialog has to return true; without one, Yes
                    // in a standard MessageBox continues.
                    return dialog.ShowDialog() == true && dialog.DialogResult == true;
                }
                else
                {
                    return MessageBox.Show(
                        infoBuilder.ToString(),
                        "Информация об отпусках",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
            }
            catch
            {
                return true;
            }
        }

        private async Task CreateT7ExcelFile(string filePath, List<Employee> employeesWithVacations)
        {
            // Lays the form out on a grid of 167 narrow columns, A to FK (F is 6, K is 11, 6 × 26
            // + 11 = 167), and builds each field by merging a range of them. Rows 1 to 12 hold the
            // codes, organization, approval and document block, rows 15 to 17 the table header,
            // row 18 column numbers, data from row 19 and the signatures two rows below the last
            // data row. Nothing is awaited before the end, so it runs synchronously.
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("График отпусков");

            // Landscape at 100 percent scale with narrow side margins.
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.AdjustTo(100);
            worksheet.PageSetup.Margins.Top = 0.75;
            worksheet.PageSetup.Margins.Bottom = 0.75;
            worksheet.PageSetup.Margins.Left = 0.25;
            worksheet.PageSetup.Margins.Right = 0.25;
            worksheet.PageSetup.Margins.Header = 0.3;
            worksheet.PageSetup.Margins.Footer = 0.3;

            // Ширина узких колонок сетки формы (167 колонок)
            double columnWidth = 1.2 * 0.105;

            // Устанавливаем ширину всех 167 колонок
            for (int i = 1; i <= 167; i++)
            {
                worksheet.Column(i).Width = columnWidth;
            }

            // ЗАГОЛОВОК В ПРАВОМ УГЛУ
            var topHeader = worksheet.Range("DV1:FK1");
            topHeader.Merge();
            topHeader.Value = "Унифицированная форма № Т-7\nУтверждена Постановлением Госкомстата России от 05.01.2004 № 1";
            topHeader.Style.Font.FontName = "Times New Roman";
            topHeader.Style.Font.FontSize = 8;
            topHeader.Style.Alignment.WrapText = true;
            topHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            worksheet.Row(1).Height = 30;
            worksheet.Row(2).Height = 15;

            var kodHeader = worksheet.Range("EU3:FK3");
            kodHeader.Merge();
            kodHeader.Value = "Код";
            kodHeader.Style.Font.FontName = "Times New Roman";
            kodHeader.Style.Font.FontSize = 10;
            kodHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            kodHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ApplyBorder(kodHeader);

            var okudCodeHeader = worksheet.Range("EU4:FK4");
            okudCodeHeader.Merge();
            okudCodeHeader.Value = "0301017"; // Код ОКУД для формы Т-7
            okudCodeHeader.Style.Font.FontName = "Times New Roman";
            okudCodeHeader.Style.Font.FontSize = 10;
            okudCodeHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            okudCodeHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ApplyBorder(okudCodeHeader);

            // Empty bordered box in the code column, on the same row as the "по ОКПО" label to its
            // left.
            var codeEmptyCell = worksheet.Range("EU5:FK5");
            codeEmptyCell.Merge();
            ApplyBorder(codeEmptyCell);

            var okudHeader = worksheet.Range("ED4:ES4");
            okudHeader.Merge();
            okudHeader.Value = "Форма по ОКУД";
            okudHeader.Style.Font.FontName = "Times New Roman";
            okudHeader.Style.Font.FontSize = 10;
            okudHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            okudHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var okpoHeader = worksheet.Range("EK5:ES5");
            okpoHeader.Merge();
            okpoHeader.Value = "по ОКПО";
            okpoHeader.Style.Font.FontName = "Times New Roman";
            okpoHeader.Style.Font.FontSize = 10;
            okpoHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            okpoHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // ORGANIZATION Name
            var orgName = worksheet.Range("A5:EG5");
            orgName.Merge();
            // The placeholder is used only when CompanyData or its Name is null; an empty Name
            // leaves the line blank above its label.
            orgName.Value = CompanyData?.Name ?? "Название организации";
            orgName.Style.Font.FontName = "Times New Roman";
            orgName.Style.Font.FontSize = 12; // +2 к стандартному размеру 10 или 11
            orgName.Style.Font.Bold = true;
            orgName.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            orgName.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            orgName.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            var orgNameSub = worksheet.Range("A6:EG6");
            orgNameSub.Merge();
            orgNameSub.Value = "(наименование организации)";
            orgNameSub.Style.Font.FontName = "Times New Roman";
            orgNameSub.Style.Font.FontSize = 10;
            orgNameSub.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            orgNameSub.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Шапка "Мнение выборного профсоюзного органа"
            var unionOpinion = worksheet.Range("A8:AL8");
            unionOpinion.Merge();
            unionOpinion.Value = "Мнение выборного профсоюзного органа";
            unionOpinion.Style.Font.FontName = "Times New Roman";
            unionOpinion.Style.Font.FontSize = 10;

            // Шапка "УТВЕРЖДАЮ" вверху справа
            var approval = worksheet.Range("DM8:EA8");
            approval.Merge();
            approval.Value = "УТВЕРЖДАЮ";
            approval.Style.Font.FontName = "Times New Roman";
            approval.Style.Font.FontSize = 10;
            approval.Style.Font.Bold = true;

            // "от "
            worksheet.Range("A9:D9").Merge();
            // Row 9 composes the union-opinion reference line from small merged pieces: literal
            // text cells alternate with bottom-bordered blanks for day, month, year digits and
            // number, to be filled in by hand.
            worksheet.Cell("A9").Value = "от \"";
            // Дата
            var dateForm = worksheet.Range("E9:H9");
            dateForm.Merge();
            dateForm.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            worksheet.Range("I9:J9").Merge();
            worksheet.Cell("I9").Value = "\"";
            var dateValue = worksheet.Range("K9:Z9");
            dateValue.Merge();
            dateValue.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            worksheet.Range("AA9:AC9").Merge();
            worksheet.Cell("AA9").Value = "20";
            var yearEnd = worksheet.Range("AD9:AF9");
            yearEnd.Merge();
            yearEnd.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            worksheet.Range("AG9:AK9").Merge();
            worksheet.Cell("AG9").Value = "г.  №";
            var numberForm = worksheet.Range("AL9:AT9");
            numberForm.Merge();
            numberForm.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            worksheet.Range("AU9:BA9").Merge();
            worksheet.Cell("AU9").Value = "учтено";

            // Руководитель
            var headOfDept = worksheet.Range("DM9:DZ9");
            headOfDept.Merge();
            headOfDept.Value = "Руководитель";
            headOfDept.Style.Font.FontName = "Times New Roman";
            headOfDept.Style.Font.FontSize = 10;
            headOfDept.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headOfDept.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Должность руководителя - По умолчанию стандартное название+стандартный размер
            var headPosition = worksheet.Range("EA9:FK9");
            headPosition.Merge();
            // Same null-only fallback as the organization name; DirectorPosition and Director fill
            // rows 9 and 11 on the right.
            headPosition.Value = CompanyData?.DirectorPosition ?? "Должность руководителя";
            headPosition.Style.Font.FontName = "Times New Roman";
            headPosition.Style.Font.FontSize = 10;
            headPosition.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headPosition.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            headPosition.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            // Подпись должности руководителя
            var headPosSub = worksheet.Range("EA10:FK10");
            headPosSub.Merge();
            headPosSub.Value = "(должность)";
            headPosSub.Style.Font.FontName = "Times New Roman";
            headPosSub.Style.Font.FontSize = 8;
            headPosSub.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headPosSub.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Document Number
            var docNumber = worksheet.Range("BP11:CH11");
            // Rows 11 and 12 form a bordered grid: labels in row 11 and values below in row 12 for
            // number, date and year, of which only the year is filled.
            docNumber.Merge();
            docNumber.Value = "Номер документа";
            docNumber.Style.Font.FontName = "Times New Roman";
            docNumber.Style.Font.FontSize = 10;
            docNumber.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            docNumber.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ApplyBorder(docNumber);

            var compileDate = worksheet.Range("CI11:DA11");
            compileDate.Merge();
            compileDate.Value = "Дата составления";
            compileDate.Style.Font.FontName = "Times New Roman";
            compileDate.Style.Font.FontSize = 10;
            compileDate.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            compileDate.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ApplyBorder(compileDate);

            var yearHeader = worksheet.Range("DB11:DK11");
            yearHeader.Merge();
            yearHeader.Value = "На год";
            yearHeader.Style.Font.FontName = "Times New Roman";
            yearHeader.Style.Font.FontSize = 10;
            yearHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            yearHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ApplyBorder(yearHeader);

            var directorSignatureLine = worksheet.Range("DN11:EC11");
            directorSignatureLine.Merge();
            directorSignatureLine.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            var inChargeValue = worksheet.Range("EG11:FK11");
            inChargeValue.Merge();
            inChargeValue.Value = CompanyData?.Director ?? "Руководитель";
            inChargeValue.Style.Font.FontName = "Times New Roman";
            inChargeValue.Style.Font.FontSize = 10;
            inChargeValue.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            inChargeValue.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            inChargeValue.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            // ТАБЛИЦА

            // Заголовок таблицы
            var tableHeader = worksheet.Range("AN12:BN12");
            tableHeader.Merge();
            tableHeader.Value = "ГРАФИК ОТПУСКОВ"; // +2 к стандартному размеру 10 или 11
            tableHeader.Style.Font.FontName = "Times New Roman";
            tableHeader.Style.Font.FontSize = 12;
            tableHeader.Style.Font.Bold = true;
            tableHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            tableHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Номер документа
            var formNumber = worksheet.Range("BP12:CH12");
            formNumber.Merge();
            ApplyBorder(formNumber);

            var formDate = worksheet.Range("CI12:DA12");
            formDate.Merge();
            ApplyBorder(formDate);

            var formYear = worksheet.Range("DB12:DK12");
            formYear.Merge();
            // The only value in this grid, taken from SelectedYear; number and compile date stay
            // empty.
            formYear.Value = SelectedYear;
            formYear.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            formYear.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ApplyBorder(formYear);

            var chargeSignature = worksheet.Range("DN12:EC12");
            chargeSignature.Merge();
            chargeSignature.Value = "(личная подпись)";
            chargeSignature.Style.Font.FontName = "Times New Roman";
            chargeSignature.Style.Font.FontSize = 8;
            chargeSignature.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            chargeSignature.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var chargeName = worksheet.Range("EG12:FK12");
            chargeName.Merge();
            chargeName.Value = "(расшифровка подписи)";
            chargeName.Style.Font.FontName = "Times New Roman";
            chargeName.Style.Font.FontSize = 8;
            chargeName.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            chargeName.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Заголовки таблицы
            var nHeader = worksheet.Range("A15:T17");
            // The column spans set here are reused by row 18 and every data row: A–T number, U–AN
            // position, AO–CB name, CC–CM days, CN–CZ travel days, DA–DK planned date, DL–DV
            // actual date, DW–EI basis, EJ–EW postponed date, EX–FK note.
            nHeader.Merge();
            nHeader.Value = "№ п.п.";
            nHeader.Style.Font.FontName = "Times New Roman";
            nHeader.Style.Font.FontSize = 10;
            nHeader.Style.Font.Bold = true;
            nHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            nHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            nHeader.Style.Alignment.WrapText = true;
            ApplyBorder(nHeader);

            var posHeaderCell = worksheet.Range("U15:AN17");
            posHeaderCell.Merge();
            posHeaderCell.Value = "Должность (специальность, профессия)\nпо штатному расписанию";
            posHeaderCell.Style.Font.FontName = "Times New Roman";
            posHeaderCell.Style.Font.FontSize = 10;
            posHeaderCell.Style.Font.Bold = true;
            posHeaderCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            posHeaderCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            posHeaderCell.Style.Alignment.WrapText = true;
            ApplyBorder(posHeaderCell);

            var nameHeaderCell = worksheet.Range("AO15:CB17");
            nameHeaderCell.Merge();
            nameHeaderCell.Value = "Фамилия, имя, отчество";
            nameHeaderCell.Style.Font.FontName = "Times New Roman";
            nameHeaderCell.Style.Font.FontSize = 10;
            nameHeaderCell.Style.Font.Bold = true;
            nameHeaderCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            nameHeaderCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            nameHeaderCell.Style.Alignment.WrapText = true;
            ApplyBorder(nameHeaderCell);

            var daysHeader = worksheet.Range("CC15:CM17");
            daysHeader.Merge();
            daysHeader.Value = "Количество дней";
            daysHeader.Style.Font.FontName = "Times New Roman";
            daysHeader.Style.Font.FontSize = 10;
            daysHeader.Style.Font.Bold = true;
            daysHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            daysHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            daysHeader.Style.Alignment.WrapText = true;
            ApplyBorder(daysHeader);

            var journeyHeader = worksheet.Range("CN15:CZ17");
            journeyHeader.Merge();
            journeyHeader.Value = "Количество дней на проезд";
            journeyHeader.Style.Font.FontName = "Times New Roman";
            journeyHeader.Style.Font.FontSize = 10;
            journeyHeader.Style.Font.Bold = true;
            journeyHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            journeyHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            journeyHeader.Style.Alignment.WrapText = true;
            ApplyBorder(journeyHeader);

            // Header rows nest: ОТПУСК spans DA–EW in row 15, splits into date and postponement in
            // row 16, and into four sub-columns in row 17.
            var vacationHeader = worksheet.Range("DA15:EW15");
            vacationHeader.Merge();
            vacationHeader.Value = "ОТПУСК";
            vacationHeader.Style.Font.FontName = "Times New Roman";
            vacationHeader.Style.Font.FontSize = 10;
            vacationHeader.Style.Font.Bold = true;
            vacationHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            vacationHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            vacationHeader.Style.Alignment.WrapText = true;
            ApplyBorder(vacationHeader);

            var dateHeader = worksheet.Range("DA16:DV16");
            dateHeader.Merge();
            dateHeader.Value = "дата";
            dateHeader.Style.Font.FontName = "Times New Roman";
            dateHeader.Style.Font.FontSize = 10;
            dateHeader.Style.Font.Bold = true;
            dateHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            dateHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            dateHeader.Style.Alignment.WrapText = true;
            ApplyBorder(dateHeader);

            var postponeHeader = worksheet.Range("DW16:EW16");
            postponeHeader.Merge();
            postponeHeader.Value = "перенесение отпуска";
            postponeHeader.Style.Font.FontName = "Times New Roman";
            postponeHeader.Style.Font.FontSize = 10;
            postponeHeader.Style.Font.Bold = true;
            postponeHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            postponeHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            postponeHeader.Style.Alignment.WrapText = true;
            ApplyBorder(postponeHeader);

            var foresightHeader = worksheet.Range("DA17:DK17");
            foresightHeader.Merge();
            foresightHeader.Value = "запланированная без учета дней на проезд";
            foresightHeader.Style.Font.FontName = "Times New Roman";
            foresightHeader.Style.Font.FontSize = 10;
            foresightHeader.Style.Font.Bold = true;
            foresightHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            foresightHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            foresightHeader.Style.Alignment.WrapText = true;
            ApplyBorder(foresightHeader);

            var actualHeader = worksheet.Range("DL17:DV17");
            actualHeader.Merge();
            actualHeader.Value = "фактическая";
            actualHeader.Style.Font.FontName = "Times New Roman";
            actualHeader.Style.Font.FontSize = 10;
            actualHeader.Style.Font.Bold = true;
            actualHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            actualHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            actualHeader.Style.Alignment.WrapText = true;
            ApplyBorder(actualHeader);

            var reasonHeader = worksheet.Range("DW17:EI17");
            reasonHeader.Merge();
            reasonHeader.Value = "основание (документ)";
            reasonHeader.Style.Font.FontName = "Times New Roman";
            reasonHeader.Style.Font.FontSize = 10;
            reasonHeader.Style.Font.Bold = true;
            reasonHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            reasonHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            reasonHeader.Style.Alignment.WrapText = true;
            ApplyBorder(reasonHeader);

            var plannedHeader = worksheet.Range("EJ17:EW17");
            plannedHeader.Merge();
            plannedHeader.Value = "дата предполагаемого отпуска";
            plannedHeader.Style.Font.FontName = "Times New Roman";
            plannedHeader.Style.Font.FontSize = 10;
            plannedHeader.Style.Font.Bold = true;
            plannedHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            plannedHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            plannedHeader.Style.Alignment.WrapText = true;
            ApplyBorder(plannedHeader);

            var noteHeader = worksheet.Range("EX15:FK17");
            noteHeader.Merge();
            noteHeader.Value = "Примечание";
            noteHeader.Style.Font.FontName = "Times New Roman";
            noteHeader.Style.Font.FontSize = 10;
            noteHeader.Style.Font.Bold = true;
            noteHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            noteHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            noteHeader.Style.Alignment.WrapText = true;
            ApplyBorder(noteHeader);

            // Увеличиваем высоту строки 17 (заголовки колонок)
            worksheet.Row(17).Height = 50; // Увеличенная высота для вертикального центрирования

            // Номера колонок (18-я строка)
            var columnNumbers = new (string range, string value)[] {
                    ("A18:T18", "1"), ("U18:AN18", "2"), ("AO18:CB18", "3"),
                    ("CC18:CM18", "4"), ("CN18:CZ18", "5"), ("DA18:DK18", "6"),
                    ("DL18:DV18", "7"), ("DW18:EI18", "8"), ("EJ18:EW18", "9"),
                    ("EX18:FK18", "10")
                };

            // Each pair merges one number cell in row 18 using the same span as the header column
            // above it.
            foreach (var (range, value) in columnNumbers)
            {
                var cell = worksheet.Range(range);
                cell.Merge();
                cell.Value = value;
                cell.Style.Font.FontName = "Times New Roman";
                cell.Style.Font.FontSize = 10;
                cell.Style.Font.Bold = true;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                ApplyBorder(cell);
            }
            // Data rows start below the numbering row. rowNumber counts employees, not rows, so
            // all vacations of one employee share a number.
            int currentRow = 19;
            int rowNumber = 0;
            int previousEmployeeId = 0;

            // Сортируем по ФИО
            var sortedEmployees = employeesWithVacations.OrderBy(e => e.Name).ToList();

            // Employees are ordered by name; for each, vacations from Vacations starting or ending
            // in SelectedYear are ordered by start date and each gets its own row.
            foreach (var employee in sortedEmployees)
            {
                // Получаем отпуска сотрудника, сортируем по StartDate из отпуска (актуальные данные)
                var employeeVacations = Vacations
                    .Where(v => v.EmployeeId == employee.Id && ((SelectedYear.HasValue && v.StartDate.Year == SelectedYear.Value) || (SelectedYear.HasValue && v.EndDate.Year == SelectedYear.Value)))
                    .OrderBy(v => v.StartDate)
                    .ToList();

                // Увеличиваем только для разных сотрудников
                if (employee.Id != previousEmployeeId)
                {
                    // Every employee appears once in the list, so this increments once per
                    // employee. Example: two vacations of the first employee fill rows 19 and 20,
                    // both numbered 1.
                    rowNumber++;
                    previousEmployeeId = employee.Id;
                }

                // Для каждого отпуска создаем одну строку
                foreach (var vacation in employeeVacations)
                {
                    int mainDays = 0;
                    int travelDays = 0;
                    var additionalParts = new List<string>();

                    // Example: "M:14,A:3:5:X,T:2" gives the days cell lines "14 - осн.," and "5 -
                    // X.," and travel "2". Without a breakdown, Main shows its Duration and travel
                    // 1 when IncludesTravelDays is set, while Additional shows "<Reason>: n дн.".
                    if (!string.IsNullOrEmpty(vacation.Breakdown))
                    {
                        foreach (var part in vacation.Breakdown.Split(','))
                        {
                            var tokens = part.Split(':');
                            if (tokens.Length >= 2)
                            {
                                switch (tokens[0])
                                {
                                    case "M": mainDays = int.Parse(tokens[1]); break;
                                    case "T": travelDays = int.Parse(tokens[1]); break;
                                    case "A":
                                        if (tokens.Length >= 3)
                                        {
                                            var avDays = int.Parse(tokens[2]);
                                            var avName = tokens.Length >= 4 ? tokens[3] : "Дополнительный";
                                            additionalParts.Add($"{avDays} - {avName}.,");
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    else if (vacation.Type == VacationType.Main)
                    {
                        mainDays = vacation.Duration;
                        if (vacation.IncludesTravelDays) travelDays = 1;
                    }
                    else if (vacation.Type == VacationType.Additional)
                    {
                        var avName = vacation.Reason ?? "Дополнительный";
                        additionalParts.Add($"{avName}: {vacation.Duration} дн.");
                    }

                    var cellParts = new List<string>();
                    if (mainDays > 0) cellParts.Add($"{mainDays} - осн.,");
                    foreach (var part in additionalParts) cellParts.Add(part);

                    // The parts are stacked one per line in the wrapped days cell; no parts give
                    // an empty cell.
                    string daysBreakdown = cellParts.Any() ? string.Join("\n", cellParts) : "";
                    string journeyValue = travelDays > 0 ? $"{travelDays}" : "";

                    // № п/п
                    var rowNumberCell = worksheet.Range($"A{currentRow}:T{currentRow}");
                    rowNumberCell.Merge();
                    rowNumberCell.Value = rowNumber.ToString();
                    ApplyCellStyle(rowNumberCell);

                    // Должность
                    var positionCell = worksheet.Range($"U{currentRow}:AN{currentRow}");
                    positionCell.Merge();
                    positionCell.Value = employee.Position;
                    ApplyCellStyle(positionCell);

                    // ФИО сотрудника
                    var nameCell = worksheet.Range($"AO{currentRow}:CB{currentRow}");
                    nameCell.Merge();
                    nameCell.Value = employee.Name;
                    ApplyCellStyle(nameCell);

                    // кол-во дней в чем отпуска
                    var daysCell = worksheet.Range($"CC{currentRow}:CM{currentRow}");
                    daysCell.Merge();
                    daysCell.Value = daysBreakdown;
                    daysCell.Style.Alignment.WrapText = true;
                    daysCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                    daysCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    ApplyCellStyle(daysCell);

                    // Добавить ячейку с количеством дней проезда
                    var journeyDaysCell = worksheet.Range($"CN{currentRow}:CZ{currentRow}");
                    journeyDaysCell.Merge();
                    journeyDaysCell.Value = journeyValue;
                    ApplyCellStyle(journeyDaysCell);

                    // Начало отпуска
                    var fromCell = worksheet.Range($"DA{currentRow}:DK{currentRow}");
                    fromCell.Merge();
                    // A MinValue start date leaves the cell blank; this cell gets a slightly
                    // smaller font and no ApplyCellStyle call.
                    fromCell.Value = vacation.StartDate != null && vacation.StartDate != DateTime.MinValue ? vacation.StartDate.ToString("dd.MM.yyyy") : "";
                    fromCell.Style.Font.FontName = "Times New Roman";
                    fromCell.Style.Font.FontSize = 9.8;  // Уменьшенный размер шрифта
                    fromCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    fromCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                    // Фактически
                    var factualCell = worksheet.Range($"DL{currentRow}:DV{currentRow}");
                    factualCell.Merge();
                    factualCell.Value = "";
                    ApplyCellStyle(factualCell);

                    // Обоснование
                    var reasonCell = worksheet.Range($"DW{currentRow}:EI{currentRow}");
                    reasonCell.Merge();
                    reasonCell.Value = "";
                    ApplyCellStyle(reasonCell);

                    // Перенесенный отпуск
                    var transferCell = worksheet.Range($"EJ{currentRow}:EW{currentRow}");
                    transferCell.Merge();
                    transferCell.Value = "";
                    ApplyCellStyle(transferCell);

                    // Примечание
                    var noteCell = worksheet.Range($"EX{currentRow}:FK{currentRow}");
                    noteCell.Merge();
                    noteCell.Value = "";
                    ApplyCellStyle(noteCell);

                    // Устанавливаем высоту строки по числу строк текста
                    int lineCount = cellParts.Count > 0 ? cellParts.Count : 1;
                    // Height follows the line count of the days cell: one or two lines give 30,
                    // three give 48, four give 64.
                    worksheet.Row(currentRow).Height = Math.Max(30, lineCount * 16); // Минимум 30, по 16 на строку

                    // Границы для всех колонок в строке
                    for (int col = 1; col <= 167; col++)
                    {
                        // Each of the 167 single cells gets its own thin outline, so every merged
                        // data field, including the start date that was not bordered above, ends
                        // up framed on all sides.
                        var colCell = worksheet.Cell(currentRow, col);

                        // Консолидированное оформление границ для устранения конфликтов в многоячеечных строках данных.
                        ApplyBorder(colCell.AsRange());
                    }

                    currentRow++;
                }
            }

            // Example: a last data row of 24 leaves currentRow at 25, so the signature lines sit
            // on row 27 and their labels on row 28.
            int rowsEnd = currentRow + 2;

            // === ПОДПИСИ ВНИЗУ ===
            var headOfDepartment = worksheet.Range($"A{rowsEnd}:AF{rowsEnd}");
            headOfDepartment.Merge();
            headOfDepartment.Value = "Руководитель кадровой службы";
            headOfDepartment.Style.Font.FontName = "Times New Roman";
            headOfDepartment.Style.Font.FontSize = 10;

            var positionLine = worksheet.Range($"AH{rowsEnd}:CI{rowsEnd}");
            positionLine.Merge();
            positionLine.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            var signatureLine = worksheet.Range($"CN{rowsEnd}:DJ{rowsEnd}");
            signatureLine.Merge();
            signatureLine.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            var fullNameLine = worksheet.Range($"DO{rowsEnd}:FK{rowsEnd}");
            fullNameLine.Merge();
            fullNameLine.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

            var positionLabel = worksheet.Range($"AH{rowsEnd + 1}:CI{rowsEnd + 1}");
            positionLabel.Merge();
            positionLabel.Value = "(должность)";
            positionLabel.Style.Font.FontName = "Times New Roman";
            positionLabel.Style.Font.FontSize = 8;
            positionLabel.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            positionLabel.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var personalSignature = worksheet.Range($"CN{rowsEnd + 1}:DJ{rowsEnd + 1}");
            personalSignature.Merge();
            personalSignature.Value = "(личная подпись)";
            personalSignature.Style.Font.FontName = "Times New Roman";
            personalSignature.Style.Font.FontSize = 8;
            personalSignature.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            personalSignature.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var fullNameLabel = worksheet.Range($"DO{rowsEnd + 1}:FK{rowsEnd + 1}");
            fullNameLabel.Merge();
            fullNameLabel.Value = "(расшифровка подписи)";
            fullNameLabel.Style.Font.FontName = "Times New Roman";
            fullNameLabel.Style.Font.FontSize = 8;
            fullNameLabel.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            fullNameLabel.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // The workbook is written to the chosen path and disposed by the using declaration
            // when the method ends.
            workbook.SaveAs(filePath);
            await Task.CompletedTask;
        }

        private void ApplyBorder(IXLRange range)
        {
            // Thin outline around the whole range; borders between the cells inside are not set.
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        private void ApplyCellStyle(IXLRange cell)
        {
            // Shared data-cell style: Times New Roman 10, centered both ways, with wrapping.
            cell.Style.Font.FontName = "Times New Roman";
            cell.Style.Font.FontSize = 10;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Alignment.WrapText = true;
        }

        #endregion
        #region Additional Vacation Methods

        /// <summary>
        /// Получает количество использованных дней отпуска сотрудника за указанный год
        /// </summary>
        public int GetEmployeeUsedVacationDays(int employeeId, int year)
        {
            // Reads one per-year total from the vacation_usage table over a separate SQLite
            // connection, independent of the stored vacation records. No matching row makes
            // ExecuteScalar return null and the result 0; any exception also yields 0.
            try
            {
                using var connection = new Microsoft.Data.Sqlite.SqliteConnection(_databaseService.GetConnectionString());
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = @"
            SELECT COALESCE(used_days, 0) 
            FROM vacation_usage 
            WHERE employee_id = @employeeId AND year = @year";
                
                // Parameters keep the ids out of the SQL text.
                command.Parameters.AddWithValue("@employeeId", employeeId);
                command.Parameters.AddWithValue("@year", year);

                var result = command.ExecuteScalar();
                return result != null ? System.Convert.ToInt32(result) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Обновляет количество использованных дней отпуска для сотрудника
        /// </summary>
        public bool UpdateEmployeeUsedVacationDays(int employeeId, int year, int usedDays)
        {
            // Two-step upsert on one connection: count rows for the employee and year, then UPDATE
            // or INSERT. The same figure is then written into employees.used_days whatever the
            // year, so that column holds the last year written. Any exception returns false,
            // possibly after some of the writes ran.
            try
            {
                using var connection = new Microsoft.Data.Sqlite.SqliteConnection(_databaseService.GetConnectionString());
                connection.Open();

                // Проверяем, есть ли уже запись для этого сотрудника и года
                var checkCommand = connection.CreateCommand();
                checkCommand.CommandText = "SELECT COUNT(*) FROM vacation_usage WHERE employee_id = @employeeId AND year = @year";
                checkCommand.Parameters.AddWithValue("@employeeId", employeeId);
                checkCommand.Parameters.AddWithValue("@year", year);

                var exists = System.Convert.ToInt32(checkCommand.ExecuteScalar()) > 0;

                if (exists)
                {
                    // Обновляем существующую запись
                    var updateCommand = connection.CreateCommand();
                updateCommand.CommandText = @"
                UPDATE vacation_usage 
                SET used_days = @usedDays 
                WHERE employee_id = @employeeId AND year = @year";
                    
                    updateCommand.Parameters.AddWithValue("@employeeId", employeeId);
                    updateCommand.Parameters.AddWithValue("@year", year);
                    updateCommand.Parameters.AddWithValue("@usedDays", usedDays);
                    
                    updateCommand.ExecuteNonQuery();
                }
                else
                {
                    // Создаем новую запись
                    var insertCommand = connection.CreateCommand();
                insertCommand.CommandText = @"
                INSERT INTO vacation_usage (employee_id, year, used_days)
                VALUES (@employeeId, @year, @usedDays)";
                    
                    insertCommand.Parameters.AddWithValue("@employeeId", employeeId);
                    insertCommand.Parameters.AddWithValue("@year", year);
                    insertCommand.Parameters.AddWithValue("@usedDays", usedDays);
                    
                    insertCommand.ExecuteNonQuery();
                }

                // Обновляем общее количество использованных дней сотрудника
                var updateEmployeeCommand = connection.CreateCommand();
                updateEmployeeCommand.CommandText = "UPDATE employees SET used_days = @usedDays WHERE id = @id";
                updateEmployeeCommand.Parameters.AddWithValue("@usedDays", usedDays);
                updateEmployeeCommand.Parameters.AddWithValue("@id", employeeId);
                
                updateEmployeeCommand.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Возвращает количество доступных дней отпуска сотрудника за указанный год
        /// </summary>
        public int GetEmployeeAvailableVacationDays(int employeeId, int year)
        {
            try
            {
                // Available days are VacationDays plus all additional vacation days minus the
                // vacation_usage total; the result can be negative. Example: 28 + 7 − 40 = −5. An
                // unknown employee or any exception yields 0.
                var employee = _databaseService.GetEmployee(employeeId);
                if (employee == null) return 0;

                var usedDays = GetEmployeeUsedVacationDays(employeeId, year);
                var totalAvailable = employee.VacationDays + employee.AdditionalVacations.Sum(a => a.Days);
                
                return totalAvailable - usedDays;
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        #region License Management Methods

        /// <summary>
        /// Обновляет статус лицензии и перезагружает данные при необходимости
        /// </summary>
        public void RefreshLicenseStatus()
        {
            // Re-reads the license, re-evaluates the export command and reloads all data, so a new
            // license lifts the 20-row cap and an expired one applies it on the reloaded lists.
            _licenseManager.RefreshLicense();
            
            // Обновляем состояние команды экспорта
            ExportToT7Command.NotifyCanExecuteChanged();
            
            // Перезагружаем данные для применения ограничений
            RefreshData();
            
            System.Console.WriteLine($"License refreshed - Valid: {_licenseManager.IsLicenseValid()}, Type: {_licenseManager.GetLicenseInfo().LicenseType}");
        }

        #endregion
    }

}
